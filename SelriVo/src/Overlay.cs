using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2;
using UnityEngine;

namespace SelriVo;

// Overlay: banner e marcadores na tela. Cada marcador projeta a posição no mundo na tela;
// se estiver atrás da câmera, espelha a projeção e prende na borda, para apontar pro lado certo.
internal sealed class Overlay : MonoBehaviour
{
    /// <summary>
    /// Static state is shared, so one component serves every caller.
    /// </summary>
    private static Overlay _instance;
    private static readonly List<Marker> Markers = new List<Marker>();
    private static string _banner;
    private static float _bannerUntil;
    private static GUIStyle _style;

    public static void Install(GameObject host)
    {
        if (!_instance) _instance = host.AddComponent<Overlay>();
    }

    public static void Banner(string text, float seconds = 8f)
    {
        _banner = text;
        // Uses unscaled time, so pausing or time scale doesn't stretch the banner.
        _bannerUntil = Time.unscaledTime + seconds;
    }

    public static void Mark(object key, Vector3 position, string label, Color color, int size = 18)
        => Add(key, position, null, label, color, size);

    public static void Mark(object key, Transform follow, string label, Color color, int size = 18)
        => Add(key, Vector3.zero, follow, label, color, size);

    /// <summary>
    /// Keys are compared by reference. A boxed value type passed again is a new object and won't
    /// match.
    /// </summary>
    public static void Unmark(object key) => Markers.RemoveAll(m => m.Key == key);

    public static void Clear() => Markers.Clear();

    private static void Add(object key, Vector3 position, Transform follow, string label, Color color, int size)
    {
        // One marker per key. Marking the same key again replaces the old marker.
        Unmark(key);
        Markers.Add(new Marker { Key = key, Position = position, Follow = follow, Label = label, Color = color, Size = size });
    }

    // Câmera da cena do primeiro CameraRigController ativo; sem nenhum, cai na Camera.main.
    // Consultada a cada frame.
    private static Camera SceneCamera()
    {
        ReadOnlyCollection<CameraRigController> list = CameraRigController.readOnlyInstancesList;
        for (int i = 0; i < list.Count; i++)
            if (list[i] && list[i].sceneCam && list[i].sceneCam.enabled) return list[i].sceneCam;
        return Camera.main;
    }

    private void OnGUI()
    {
        bool banner = _banner != null && Time.unscaledTime < _bannerUntil;
        if (!banner && Markers.Count == 0) return;

        // GUI.skin is only available inside OnGUI, so the style is created lazily here.
        if (_style == null)
            _style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 18, fontStyle = FontStyle.Bold, wordWrap = false };

        if (banner) DrawText(new Rect(0, Screen.height * 0.12f, Screen.width, 40), _banner, new Color(1f, 0.90f, 0.40f), 18);
        if (Markers.Count == 0) return;

        Camera cam = SceneCamera();
        if (!cam) return;

        // Iterates backwards so RemoveAt doesn't skip the next marker.
        for (int i = Markers.Count - 1; i >= 0; i--)
        {
            Marker m = Markers[i];
            // A destroyed Follow is false under Unity's check but not a true null. Such markers
            // are dropped. Position-only markers have a real null and stay.
            if (!ReferenceEquals(m.Follow, null) && !m.Follow) { Markers.RemoveAt(i); continue; }
            Vector3 world = (m.Follow ? m.Follow.position : m.Position) + Vector3.up * 2f;
            Vector3 sp = cam.WorldToScreenPoint(world);
            // Behind the camera the projection is mirrored, so both axes are flipped. On a
            // 1920-wide screen, x 100 becomes 1820. The point is then pushed out from the centre
            // (straight down when it is dead behind), so the clamp puts it on the edge.
            if (sp.z < 0)
            {
                sp.x = Screen.width - sp.x; sp.y = Screen.height - sp.y;
                float dx = sp.x - Screen.width / 2f, dy = sp.y - Screen.height / 2f, len = Mathf.Sqrt(dx * dx + dy * dy);
                if (len < 1f) { dx = 0f; dy = -1f; len = 1f; }
                sp.x = Screen.width / 2f + dx / len * Screen.width; sp.y = Screen.height / 2f + dy / len * Screen.width;
            }
            // Keeps a 60 px margin. Inside it the arrow is shown; clamped to the edge, the diamond
            // is shown.
            bool onScreen = sp.z >= 0 && sp.x > 60 && sp.x < Screen.width - 60 && sp.y > 60 && sp.y < Screen.height - 60;
            float x = Mathf.Clamp(sp.x, 60f, Screen.width - 60f);
            float y = Mathf.Clamp(sp.y, 60f, Screen.height - 60f);
            float dist = Vector3.Distance(cam.transform.position, world);
            string text = (onScreen ? "▼ " : "◆ ") + m.Label + string.Format(" ({0:F0} m)", dist);
            float h = m.Size * 2f;
            // Screen y grows upward while GUI y grows downward, hence Screen.height - y. The 600
            // px box is centered on x.
            DrawText(new Rect(x - 300f, Screen.height - y - h / 2f, 600f, h), text, m.Color, m.Size);
        }
    }

    private static void DrawText(Rect r, string text, Color color, int size)
    {
        // The style is shared, so the size is set on every call.
        _style.fontSize = size;
        Color prev = GUI.color;
        GUI.color = Color.black;
        // A black copy offset by 1.5 px is drawn first as a shadow.
        GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), text, _style);
        GUI.color = color;
        GUI.Label(r, text, _style);
        // Restores the color so other OnGUI drawing isn't tinted.
        GUI.color = prev;
    }

    private sealed class Marker
    {
        public object Key;
        public Vector3 Position;
        public Transform Follow;
        public string Label;
        public Color Color;
        public int Size;
    }
}
