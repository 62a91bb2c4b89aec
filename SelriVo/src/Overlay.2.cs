using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2;
using UnityEngine;

namespace SelriVo;

/// <summary>
/// Marcadores de posições do mundo projetados na HUD, mais um aviso no topo da
/// tela. Instalado uma única vez num objeto hospedeiro.
/// </summary>
internal sealed class Overlay : MonoBehaviour
{
    private sealed class Marker
    {
        /// <summary>
        /// Keys are compared by reference (==), so a boxed value-type key never matches on Unmark
        /// or when re-marking.
        /// </summary>
        public object Key;
        public Vector3 Position;
        public Transform Follow;
        public string Label;
        public Color Color;
        public int Size;
    }

    private static readonly List<Marker> Markers = new List<Marker>();
    private static Overlay _instance;
    private static string _banner;
    private static float _bannerUntil;
    private static GUIStyle _style;

    public static void Install(GameObject host)
    {
        if (_instance != null)
        {
            return;
        }

        // The overlay only draws while this component lives on host; destroying the host ends
        // drawing, but _instance then compares equal to null, so Install can run again.
        _instance = host.AddComponent<Overlay>();
    }

    /// <summary>Aviso no topo da tela; some sozinho após <paramref name="seconds"/>.</summary>
    public static void Banner(string text, float seconds = 8f)
    {
        _banner = text;
        _bannerUntil = Time.unscaledTime + seconds;
    }

    /// <summary>Marca uma posição fixa do mundo até trocar a chave ou desmarcar.</summary>
    public static void Mark(object key, Vector3 position, string label, Color color, int size = 18)
    {
        Add(key, position, null, label, color, size);
    }

    /// <summary>Marca um alvo em movimento: a seta acompanha o Transform.</summary>
    public static void Mark(object key, Transform follow, string label, Color color, int size = 18)
    {
        Add(key, Vector3.zero, follow, label, color, size);
    }

    public static void Unmark(object key)
    {
        Markers.RemoveAll(m => m.Key == key);
    }

    public static void Clear()
    {
        Markers.Clear();
    }

    private static void Add(object key, Vector3 position, Transform follow, string label, Color color, int size)
    {
        // Any existing marker with the same key is removed first, so one key holds at most one
        // marker.
        for (var i = Markers.Count - 1; i >= 0; i--)
        {
            if (Markers[i].Key == key)
            {
                Markers.RemoveAt(i);
            }
        }

        Markers.Add(new Marker { Key = key, Position = position, Follow = follow, Label = label, Color = color, Size = size });
    }

    private static Camera SceneCamera()
    {
        ReadOnlyCollection<CameraRigController> rigs = CameraRigController.readOnlyInstancesList;
        for (var i = 0; i < rigs.Count; i++)
        {
            // The first enabled scene camera is used; with none, the code falls back to
            // Camera.main, which can also be null.
            if (rigs[i] != null && rigs[i].sceneCam != null && rigs[i].sceneCam.enabled)
            {
                return rigs[i].sceneCam;
            }
        }
        return Camera.main;
    }

    private void OnGUI()
    {
        var banner = _banner != null && Time.unscaledTime < _bannerUntil;
        if (!banner && Markers.Count == 0)
        {
            return;
        }

        if (_style == null)
        {
            _style = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 18,
                fontStyle = FontStyle.Bold,
                wordWrap = false
            };
        }

        if (banner)
        {
            DrawText(new Rect(0f, Screen.height * 0.12f, Screen.width, 40f), _banner, new Color(1f, 0.9f, 0.4f), 18);
        }

        if (Markers.Count == 0)
        {
            return;
        }

        var cam = SceneCamera();
        if (cam == null)
        {
            return;
        }

        for (var i = Markers.Count - 1; i >= 0; i--)
        {
            var m = Markers[i];
            // A destroyed Unity object is not a true null but compares equal to null and is false
            // in Unity's bool check, so only a reference check catches a followed target that was destroyed.
            if (!ReferenceEquals(m.Follow, null) && !m.Follow)
            {
                Markers.RemoveAt(i);
                continue;
            }

            // Two metres up puts the arrow above the object instead of at its base.
            var target = (m.Follow != null ? m.Follow.position : m.Position) + Vector3.up * 2f;
            var p = cam.WorldToScreenPoint(target);
            // A negative z means the point is behind the camera, and its projected screen position
            // is mirrored. Flipping x and y makes the edge arrow point the right way; pushing it
            // out from the centre (straight down when dead behind) puts it on the edge.
            var behind = p.z < 0f;
            if (behind)
            {
                p.x = Screen.width - p.x;
                p.y = Screen.height - p.y;
                float dx = p.x - Screen.width / 2f, dy = p.y - Screen.height / 2f, len = Mathf.Sqrt(dx * dx + dy * dy);
                if (len < 1f) { dx = 0f; dy = -1f; len = 1f; }
                p.x = Screen.width / 2f + dx / len * Screen.width;
                p.y = Screen.height / 2f + dy / len * Screen.width;
            }

            // There is a 60 px margin. On a 1920-wide screen, x must be between 60 and 1860 to
            // count as on screen; otherwise it is clamped to that edge.
            var onScreen = !behind && p.x > 60f && p.x < Screen.width - 60f && p.y > 60f && p.y < Screen.height - 60f;
            var x = Mathf.Clamp(p.x, 60f, Screen.width - 60f);
            var y = Mathf.Clamp(p.y, 60f, Screen.height - 60f);
            var dist = Vector3.Distance(cam.transform.position, target);
            var text = (onScreen ? "▼ " : "◆ ") + m.Label + $" ({dist:F0} m)";
            var height = m.Size * 2f;
            // WorldToScreenPoint uses a bottom-left origin while GUI uses top-left, hence
            // Screen.height - y. The 600 px rect is centered on x.
            DrawText(new Rect(x - 300f, Screen.height - y - height / 2f, 600f, height), text, m.Color, m.Size);
        }
    }

    private static void DrawText(Rect r, string text, Color color, int size)
    {
        // This sets the shared style's font size, so each call sets its own size before drawing.
        _style.fontSize = size;
        var old = GUI.color;
        GUI.color = Color.black;
        // The black copy offset by 1.5 px is drawn first and acts as a drop shadow under the
        // colored text.
        GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), text, _style);
        GUI.color = color;
        GUI.Label(r, text, _style);
        GUI.color = old;
    }
}
