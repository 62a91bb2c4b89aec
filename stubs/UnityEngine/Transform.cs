// Stand-in for the Unity engine (UnityEngine): Transform and RectTransform. Positions, rotations
// and scales are kept local to the parent and combined for real (world = parent * local).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform _parent;
        internal List<Transform> _children = new();
        internal Vector3 _localPosition = Vector3.zero;
        internal Quaternion _localRotation = Quaternion.identity;
        internal Vector3 _localScale = Vector3.one;

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Vector3 position
        {
            get => _parent ? _parent.TransformPoint(_localPosition) : _localPosition;
            set => _localPosition = _parent ? _parent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => _parent ? _parent.rotation * _localRotation : _localRotation;
            set => _localRotation = _parent ? Quaternion.Inverse(_parent.rotation) * value : value;
        }
        internal Vector3 lossyScale => _parent ? Vector3.Scale(_parent.lossyScale, _localScale) : _localScale;
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;

        internal Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale;
            Vector3 v = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x != 0 ? v.x / s.x : 0, s.y != 0 ? v.y / s.y : 0, s.z != 0 ? v.z / s.z : 0);
        }

        public Transform parent => _parent;
        public Transform root { get { Transform t = this; while (t._parent) t = t._parent; return t; } }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == _parent) return;
            for (Transform t = p; t; t = t._parent) if (t == this) return; // no cycles
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            _parent?._children.Remove(this);
            _parent = p ? p : null;
            _parent?._children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                Vector3 ps = _parent ? _parent.lossyScale : Vector3.one;
                _localScale = new Vector3(ps.x != 0 ? ws.x / ps.x : 0, ps.y != 0 ? ws.y / ps.y : 0, ps.z != 0 ? ws.z / ps.z : 0);
            }
            bool nowActive = gameObject.activeInHierarchy;
            if (!wasActive && nowActive) gameObject.WakeTree();
            else if (wasActive && !nowActive) gameObject.SleepTree();
        }
    }

    /// <summary>A transform of a UI element: anchors, pivot and size are kept as set; the rect is
    /// sizeDelta around the pivot, and anchoredPosition is the local position.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get => new Vector2(_localPosition.x, _localPosition.y); set => _localPosition = new Vector3(value.x, value.y, _localPosition.z); }

        /// <summary>The rect's corners in world space: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            // The rect here is sizeDelta alone, with anchors and the parent rect ignored, unlike
            // Unity, where the size equals sizeDelta only when anchorMin equals anchorMax.
            float x0 = -pivot.x * sizeDelta.x, y0 = -pivot.y * sizeDelta.y, x1 = x0 + sizeDelta.x, y1 = y0 + sizeDelta.y;
            // A null array or one shorter than four throws here, while Unity logs an error and
            // returns without writing.
            corners[0] = TransformPoint(new Vector3(x0, y0, 0f)); corners[1] = TransformPoint(new Vector3(x0, y1, 0f));
            corners[2] = TransformPoint(new Vector3(x1, y1, 0f)); corners[3] = TransformPoint(new Vector3(x1, y0, 0f));
        }
    }
}
