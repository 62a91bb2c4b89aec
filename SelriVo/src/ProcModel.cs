using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace SelriVo
{
    /// <summary>
    /// Procedural models built at runtime from revolved profiles (a lathe
    /// around the local Y axis), never shipped as assets.
    /// </summary>
    internal static class ProcModel
    {
        // Every built model is parented under this holder, which stays
        // inactive and survives scene loads.
        private static GameObject _holder;

        /// <summary>
        /// Append the triangles of a radial cross-section profile revolved
        /// around the up (Y) axis, in the transform's local space.
        /// </summary>
        public static void AddLathe(Vector2[] profile, float[] v, int sides,
            Matrix4x4 transform, List<Vector3> verts, List<Vector2> uvs, List<int> tris)
        {
            // Each consecutive pair of profile points makes one band, so a profile with fewer than
            // two points adds nothing. v needs one entry per profile point.
            for (int p = 0; p < profile.Length - 1; p++)
            {
                Vector2 a = profile[p];
                Vector2 b = profile[p + 1];
                int seam = verts.Count;
                // This loop runs sides + 1 times. The last column repeats the first position with
                // u = 1, so the texture does not wrap back to u = 0 across the seam. With sides =
                // 8, each band adds 18 vertices.
                for (int i = 0; i <= sides; i++)
                {
                    float t = i * 2f * Mathf.PI / sides;
                    float cs = Mathf.Cos(t);
                    float sn = Mathf.Sin(t);
                    // The radius x lies in the XZ plane and the height is y, before transform is applied.
                    verts.Add(transform.MultiplyPoint3x4(new Vector3(a.x * cs, a.y, a.x * sn)));
                    verts.Add(transform.MultiplyPoint3x4(new Vector3(b.x * cs, b.y, b.x * sn)));
                    uvs.Add(new Vector2((float)i / sides, v[p]));
                    uvs.Add(new Vector2((float)i / sides, v[p + 1]));
                }
                for (int i = 0; i < sides; i++)
                {
                    // Vertices are interleaved per column: r is the a point of column i and r + 1
                    // is its b point. r + 2 and r + 3 are the same pair in the next column.
                    int r = seam + i * 2;
                    int aHere = r, bHere = r + 1, aNext = r + 2, bNext = r + 3;
                    // The axis rim (radius 0) is a point — only the rings
                    // with actual area get triangles, so no degenerates.
                    if (a.x > 0f) { tris.Add(aHere); tris.Add(bHere); tris.Add(aNext); }
                    if (b.x > 0f) { tris.Add(bHere); tris.Add(bNext); tris.Add(aNext); }
                }
            }
        }

        /// <summary>
        /// Assemble a mesh with a flat-tinted HGStandard material under an
        /// inactive holder. Returns null if anything fails.
        /// </summary>
        public static GameObject Build(string name, List<Vector3> verts, List<Vector2> uvs,
            List<int> tris, Texture2D tex, float smoothness, Color emission, ManualLogSource log)
        {
            try
            {
                // This blocks until the shader has loaded.
                Shader shader = Addressables.LoadAssetAsync<Shader>(
                        "RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
                if (!shader)
                {
                    log.LogWarning(name + ": shader HGStandard indisponível; mantendo o modelo do jogo.");
                    return null;
                }
                // Centre the mesh at its own bounds centre.
                Bounds bounds = new Bounds(verts[0], Vector3.zero);
                foreach (Vector3 v in verts)
                {
                    bounds.Encapsulate(v);
                }
                for (int i = 0; i < verts.Count; i++)
                {
                    verts[i] -= bounds.center;
                }
                Mesh mesh = new Mesh { name = name + "Mesh" };
                mesh.SetVertices(verts);
                mesh.SetUVs(0, uvs);
                // The mesh keeps Unity's default 16-bit index format, so only the first 65536
                // vertices can be indexed.
                mesh.SetTriangles(tris, 0);
                // Bands share no vertices, so normals are not blended across band edges or across
                // the seam.
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                Material mat = new Material(shader) { name = name + "Mat" };
                mat.SetColor("_Color", Color.white);
                mat.SetTexture("_MainTex", tex);
                mat.SetFloat("_Smoothness", smoothness);
                // Black emission leaves the emission properties unset.
                if (emission.maxColorComponent > 0f)
                {
                    mat.SetColor("_EmColor", emission);
                    mat.SetFloat("_EmPower", 1f);
                }
                if (!_holder)
                {
                    _holder = new GameObject("SelriVoModels");
                    // The holder is inactive, so the models under it never render or update there.
                    _holder.SetActive(false);
                    Object.DontDestroyOnLoad(_holder);
                }
                GameObject obj = new GameObject(name);
                obj.transform.SetParent(_holder.transform, false);
                obj.AddComponent<MeshFilter>().sharedMesh = mesh;
                obj.AddComponent<MeshRenderer>().sharedMaterial = mat;
                return obj;
            }
            catch (System.Exception e)
            {
                log.LogWarning(name + ": falha ao gerar o modelo (" + e.GetType().Name + "); mantendo o modelo do jogo.");
                return null;
            }
        }

        /// <summary>
        /// Colour bands stacked along the texture's height; each pixel is a
        /// random blend of its band's two colours.
        /// </summary>
        public static Texture2D Bands(string name, params (Color32 lo, Color32 hi)[] bands)
        {
            // Point filtering keeps the edges between bands hard when there is more than one band.
            Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = bands.Length > 1 ? FilterMode.Point : FilterMode.Bilinear,
            };
            // The seed is fixed, so every call and every run produces the same pixels.
            System.Random rnd = new System.Random(1);
            Color32[] px = new Color32[32 * 32];
            for (int y = 0; y < 32; y++)
            {
                // Row 0 is the bottom of the texture. With 3 bands, rows 0–10 use band 0, rows
                // 11–21 band 1 and rows 22–31 band 2. An empty bands array throws here.
                var band = bands[System.Math.Min(bands.Length - 1, y * bands.Length / 32)];
                for (int x = 0; x < 32; x++)
                {
                    px[y * 32 + x] = Color32.Lerp(band.lo, band.hi, (float)rnd.NextDouble());
                }
            }
            tex.SetPixels32(px);
            // No mipmaps are built and the CPU copy is released, so the pixels cannot be read or
            // changed afterwards.
            tex.Apply(false, true);
            return tex;
        }
    }
}
