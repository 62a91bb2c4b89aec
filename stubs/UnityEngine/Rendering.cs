// Stand-in for the Unity engine (UnityEngine): assets and scene parts that are only data here
// (Texture/Texture2D/Sprite/Mesh/Material/Shader, renderers, camera), box colliders with a real
// ray query over their bounds (Physics.Raycast), and Rigidbody as velocity data. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    /// <summary>A pixel array. After Apply(makeNoLongerReadable: true) the pixels can no longer be written.</summary>
    public sealed class Texture2D : Texture
    {
        private Color32[] _pixels;
        private bool _readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The format and mipChain arguments are ignored in this stub: pixels are always kept as
        /// Color32 and no mip levels exist.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height;
            _pixels = new Color32[width * height];
        }

        private void CheckReadable() { if (!_readable) throw new UnityException($"Texture '{name}' is not readable."); }
        public void SetPixels32(Color32[] colors) { CheckReadable(); if (colors.Length != _pixels.Length) throw new UnityException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data"); Array.Copy(colors, _pixels, colors.Length); }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { CheckReadable(); if (makeNoLongerReadable) _readable = false; }
        internal void Load(int w, int h, Color32[] px, bool markNonReadable)
        {
            width = w; height = h; _pixels = px;
            _readable = !markNonReadable;
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Reads a PNG: the texture takes the image's width and height (from the PNG header) and
        /// 8-bit RGB/RGBA non-interlaced images are decoded into its pixels. Returns false for data that is not a PNG.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Only PNG data is accepted here, while Unity also loads JPG. A PNG whose bit depth,
            // color type or interlacing Png.Decode cannot handle still returns true here with a
            // blank pixel array, where Unity decodes the image.
            if (tex == null || data == null || data.Length < 24) return false;
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            for (int i = 0; i < 8; i++) if (data[i] != sig[i]) return false;
            int w = BE(data, 16), h = BE(data, 20);
            if (w <= 0 || h <= 0) return false;
            Color32[] px = Png.Decode(data, w, h) ?? new Color32[w * h];
            tex.Load(w, h, px, markNonReadable);
            return true;
        }
        private static int BE(byte[] d, int o) => (d[o] << 24) | (d[o + 1] << 16) | (d[o + 2] << 8) | d[o + 3];

        private static class Png
        {
            public static Color32[] Decode(byte[] data, int w, int h)
            {
                try
                {
                    int depth = data[24], type = data[25], interlace = data[28];
                    if (depth != 8 || interlace != 0 || (type != 2 && type != 6)) return null;
                    int bpp = type == 6 ? 4 : 3;
                    var idat = new System.IO.MemoryStream();
                    for (int o = 8; o + 8 <= data.Length;)
                    {
                        int len = BE(data, o);
                        string kind = System.Text.Encoding.ASCII.GetString(data, o + 4, 4);
                        if (kind == "IDAT") idat.Write(data, o + 8, len);
                        if (kind == "IEND") break;
                        o += 12 + len;
                    }
                    idat.Position = 2; // zlib header
                    var raw = new System.IO.MemoryStream();
                    using (var z = new System.IO.Compression.DeflateStream(idat, System.IO.Compression.CompressionMode.Decompress)) z.CopyTo(raw);
                    byte[] b = raw.ToArray();
                    int stride = w * bpp;
                    var prev = new byte[stride]; var cur = new byte[stride];
                    var px = new Color32[w * h];
                    for (int y = 0; y < h; y++)
                    {
                        int f = b[y * (stride + 1)];
                        Array.Copy(b, y * (stride + 1) + 1, cur, 0, stride);
                        for (int x = 0; x < stride; x++)
                        {
                            int a = x >= bpp ? cur[x - bpp] : 0, up = prev[x], c = x >= bpp ? prev[x - bpp] : 0;
                            int add = f switch { 1 => a, 2 => up, 3 => (a + up) / 2, 4 => Paeth(a, up, c), _ => 0 };
                            cur[x] = (byte)(cur[x] + add);
                        }
                        for (int x = 0; x < w; x++)
                            px[(h - 1 - y) * w + x] = new Color32(cur[x * bpp], cur[x * bpp + 1], cur[x * bpp + 2], bpp == 4 ? cur[x * bpp + 3] : (byte)255); // row 0 is the bottom
                        (prev, cur) = (cur, prev);
                    }
                    return px;
                }
                catch { return null; }
            }
            private static int Paeth(int a, int b, int c) { int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c); return pa <= pb && pa <= pc ? a : pb <= pc ? b : c; }
        }
    }

    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, default);
        /// <summary>
        /// The rect, pivot, pixelsPerUnit, extrude, meshType and border arguments are all ignored
        /// in this stub, and the sprite keeps only the texture and its name.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => texture == null ? null : new Sprite { texture = texture, name = texture.name };
    }

    public sealed class Shader : Object
    {
        /// <summary>A shader with that name (the game stand-in makes them for its asset registry).</summary>
        public Shader(string name) { this.name = name; }
    }

    /// <summary>A shader plus named properties.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, object> _props = new();
        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public Shader shader { get; }
        public void SetColor(string n, Color v) => _props[n] = v;
        public void SetFloat(string n, float v) => _props[n] = v;
        public void SetTexture(string n, Texture v) => _props[n] = v;
    }

    /// <summary>Vertices, uvs, triangles; normals and bounds are computed for real.</summary>
    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();
        private Vector3[] _normals = Array.Empty<Vector3>();
        private Vector2[] _uv = Array.Empty<Vector2>();
        private int[] _triangles = Array.Empty<int>();
        internal Bounds bounds { get; private set; }

        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
        /// <summary>
        /// UV channels other than 0 are dropped silently in this stub, whereas Unity keeps channels
        /// 0 to 7.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) _uv = uvs.ToArray(); }
        /// <summary>
        /// The submesh argument is ignored, and bounds are not recomputed here. Unity's
        /// SetTriangles recalculates bounds by default, but in this stub RecalculateBounds must be
        /// called or Renderer.bounds sees the old bounds.
        /// </summary>
        public void SetTriangles(List<int> tris, int submesh)
        {
            if (tris.Count % 3 != 0) throw new UnityException("Mesh.SetTriangles: the number of supplied triangle indices must be a multiple of 3.");
            foreach (int i in tris) if (i < 0 || i >= _vertices.Length) throw new UnityException("Mesh.SetTriangles: some indices are referencing out of bounds vertices.");
            _triangles = tris.ToArray();
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            for (int t = 0; t + 2 < _triangles.Length; t += 3)
            {
                int a = _triangles[t], b = _triangles[t + 1], c = _triangles[t + 2];
                Vector3 fn = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                n[a] += fn; n[b] += fn; n[c] += fn;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>A renderer: enabled flag, material and world bounds (from the mesh filter, else a point at the transform).</summary>
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Bounds bounds
        {
            get
            {
                MeshFilter mf = GetComponent<MeshFilter>();
                if (mf && mf.sharedMesh) return WorldBounds(transform, mf.sharedMesh.bounds);
                return new Bounds(transform.position, Vector3.zero);
            }
        }
        internal static Bounds WorldBounds(Transform t, Bounds local)
        {
            Vector3 mn = local.min, mx = local.max;
            var b = new Bounds(t.TransformPoint(mn), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(t.TransformPoint(new Vector3((i & 1) != 0 ? mx.x : mn.x, (i & 2) != 0 ? mx.y : mn.y, (i & 4) != 0 ? mx.z : mn.z)));
            return b;
        }
    }
    public sealed class MeshRenderer : Renderer { }
    public sealed class ParticleSystemRenderer : Renderer { }

    /// <summary>A perspective camera (vertical field of view, screen aspect) that projects world points.</summary>
    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// The field of view is fixed in this stub, while Unity's is settable through fieldOfView
        /// (its default is also 60).
        /// </summary>
        private const float FieldOfView = 60f; // vertical, in degrees
        private static float Aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;

        /// <summary>The enabled camera tagged MainCamera (else the first enabled camera) on an active object.</summary>
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (Camera c in Object.FindAll(typeof(Camera), false).Cast<Camera>())
                {
                    if (!c.enabled) continue;
                    if (c.gameObject.tag == "MainCamera") return c;
                    // This stub falls back to the first enabled camera, unlike Unity, which
                    // returns null when no camera is tagged MainCamera.
                    first ??= c;
                }
                return first;
            }
        }

        /// <summary>Pixels from the bottom-left; z is the depth in front of the camera (negative behind).</summary>
        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 v = Quaternion.Inverse(transform.rotation) * (world - transform.position);
            float t = Mathf.Tan(FieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = v.z;
            float d = Mathf.Abs(z) < 1e-6f ? 1e-6f : z;
            float nx = v.x / (d * t * Aspect), ny = v.y / (d * t);
            return new Vector3((nx * 0.5f + 0.5f) * Screen.width, (ny * 0.5f + 0.5f) * Screen.height, z);
        }
    }

    /// <summary>Velocity data; no simulation steps it.</summary>
    public sealed class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
    }

    // ---- colliders and queries ----

    public struct LayerMask
    {
        private int _mask;
        public static implicit operator int(LayerMask m) => m._mask;
        public static implicit operator LayerMask(int i) => new() { _mask = i };
    }

    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
    }

    /// <summary>A collider; its world bounds decide what a ray hits.</summary>
    public class Collider : Component
    {
        internal virtual Bounds bounds => new(transform.position, Vector3.zero);

        /// <summary>Distance along the ray (unit direction) to the bounds, if it enters them within max.</summary>
        internal bool IntersectRay(Vector3 origin, Vector3 dir, float max, out float dist)
        {
            Bounds b = bounds;
            dist = 0;
            // Because tmin starts at 0, a ray whose origin lies inside a box hits that box at
            // distance 0 in this stub, whereas Unity's raycasts do not detect colliders that
            // contain the origin.
            float tmin = 0f, tmax = max;
            for (int i = 0; i < 3; i++)
            {
                float o = origin[i], d = dir[i], lo = b.min[i], hi = b.max[i];
                if (Mathf.Abs(d) < 1e-8f) { if (o < lo || o > hi) return false; continue; }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tmin) tmin = t1;
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            dist = tmin;
            return true;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds bounds => Renderer.WorldBounds(transform, new Bounds(Vector3.zero, size));
    }

    /// <summary>Ray queries over the colliders of active objects, by layer mask.</summary>
    public static class Physics
    {
        /// <summary>
        /// The queryTriggerInteraction argument is ignored in this stub, and the hit carries only
        /// the point, not the distance or the collider as Unity's does.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 dir = direction.normalized;
            hitInfo = default;
            float best = float.PositiveInfinity;
            foreach (Collider c in Object.FindAll(typeof(Collider), false).Cast<Collider>())
            {
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.IntersectRay(origin, dir, maxDistance, out float d) && d < best)
                {
                    best = d;
                    hitInfo = new RaycastHit { point = origin + dir * d };
                }
            }
            return best < float.PositiveInfinity;
        }
    }
}
