/*
 * Builds pickup models at runtime without asset bundles. Bands makes a small noise texture, and
 * AddLathe appends surface-of-revolution geometry to caller-owned vertex, UV and triangle lists.
 * Build then centres those vertices in place, builds the mesh and an HGStandard material, and
 * parents the result under one hidden holder object. Callers fill the lists with one or more
 * AddLathe calls before passing them to Build.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace SelriVo;

/// <summary>
/// Modelos 3D dos novos mecanismos, gerados em runtime: malha montada em código,
/// material criado do shader HGStandard do jogo (carregado via Addressables) —
/// nada de bundle novo no mod.
/// </summary>
internal static class ProcModel
{
    /// <summary>
    /// Created on the first successful Build, then kept inactive and across scene loads, so every
    /// generated model stays hidden and loaded.
    /// </summary>
    private static GameObject _holder;

    /// <summary>
    /// Textura 32×32 em faixas horizontais, cada uma com ruído entre duas cores
    /// (semente fixa).
    /// </summary>
    public static Texture2D Bands(string name, params (Color32 A, Color32 B)[] bands)
    {
        // Several bands use point filtering, which keeps the edges between bands sharp; a single
        // band is smoothed bilinearly.
        var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false)
        {
            name = name,
            wrapMode = TextureWrapMode.Clamp,
            filterMode = bands.Length > 1 ? FilterMode.Point : FilterMode.Bilinear
        };
        // A fixed seed makes the same arguments always produce the same pixels.
        var random = new System.Random(1);
        var pixels = new Color32[32 * 32];
        for (var y = 0; y < 32; y++)
        {
            // Rows are split evenly among bands. With 3 bands, row 10 gives 30/32 = 0, row 11
            // gives 33/32 = 1 and row 31 gives 93/32 = 2. Math.Min keeps the last row in range.
            var band = bands[Math.Min(bands.Length - 1, y * bands.Length / 32)];
            for (var x = 0; x < 32; x++)
            {
                pixels[y * 32 + x] = Color32.Lerp(band.A, band.B, (float)random.NextDouble());
            }
        }
        tex.SetPixels32(pixels);
        // No mipmaps are generated, and the CPU-side pixel copy is released, so the texture can't
        // be read back later.
        tex.Apply(false, true);
        return tex;
    }

    /// <summary>Revolução em volta do eixo Y: cinto/coroa (círculos no plano XZ).</summary>
    public static void AddLathe(Vector2[] profile, float[] v, int sides, Matrix4x4 m,
                                List<Vector3> verts, List<Vector2> uvs, List<int> tris)
    {
        // Profile points are (radius, height) pairs. Each consecutive pair becomes one ring strip,
        // and v gives each point its V texture coordinate.
        for (var i = 0; i < profile.Length - 1; i++)
        {
            var a = profile[i];
            var b = profile[i + 1];
            var baseIndex = verts.Count;
            // Emits sides+1 columns. The last column repeats the first position with U = 1, so the
            // texture wraps around without a seam.
            for (var s = 0; s <= sides; s++)
            {
                var t = s * 2f * Mathf.PI / sides;
                var cos = Mathf.Cos(t);
                var sin = Mathf.Sin(t);
                verts.Add(m.MultiplyPoint3x4(new Vector3(a.x * cos, a.y, a.x * sin)));
                verts.Add(m.MultiplyPoint3x4(new Vector3(b.x * cos, b.y, b.x * sin)));
                uvs.Add(new Vector2((float)s / sides, v[i]));
                uvs.Add(new Vector2((float)s / sides, v[i + 1]));
            }
            for (var s = 0; s < sides; s++)
            {
                // o is the a-ring vertex of column s; o+1 is its b-ring partner, and o+2 and o+3
                // are the next column's pair.
                var o = baseIndex + s * 2;
                // A zero radius puts all of that ring's vertices on the axis. The triangle that
                // would collapse is skipped, leaving a cone tip.
                if (a.x > 0f) { tris.Add(o); tris.Add(o + 1); tris.Add(o + 2); }
                if (b.x > 0f) { tris.Add(o + 1); tris.Add(o + 3); tris.Add(o + 2); }
            }
        }
    }

    public static GameObject Build(string name, List<Vector3> verts, List<Vector2> uvs,
                                   List<int> tris, Texture2D tex, float smoothness, Color emission,
                                   ManualLogSource log)
    {
        try
        {
            var shader = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader")
                .WaitForCompletion();
            if (shader == null)
            {
                log.LogWarning(name + ": shader HGStandard indisponível; mantendo o modelo do jogo.");
                return null;
            }

            // The vertices are shifted so the bounding box is centred on the origin. This also
            // changes the caller's list: vertices spanning y 0..2 end up at -1..1.
            var bounds = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts)
            {
                bounds.Encapsulate(v);
            }
            for (var i = 0; i < verts.Count; i++)
            {
                verts[i] -= bounds.center;
            }

            var mesh = new Mesh { name = name + "Mesh" };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            var mat = new Material(shader) { name = name + "Mat" };
            mat.SetColor("_Color", Color.white);
            mat.SetTexture("_MainTex", tex);
            mat.SetFloat("_Smoothness", smoothness);
            // The emission properties are set only when some colour component is above zero.
            if (emission.maxColorComponent > 0f)
            {
                mat.SetColor("_EmColor", emission);
                mat.SetFloat("_EmPower", 1f);
            }

            if (_holder == null)
            {
                _holder = new GameObject("SelriVoModels");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }

            var go = new GameObject(name);
            // worldPositionStays false keeps the new object at its local origin under the holder.
            go.transform.SetParent(_holder.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }
        catch (Exception ex)
        {
            log.LogWarning(name + ": falha ao gerar o modelo (" + ex.GetType().Name + "); mantendo o modelo do jogo.");
            return null;
        }
    }
}
