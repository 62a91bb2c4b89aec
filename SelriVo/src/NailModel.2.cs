using System.Collections.Generic;
using UnityEngine;

namespace SelriVo;

internal static class NailModel
{
    // Pilha de três pregos: o mesmo perfil torneado três vezes, cada um torto num ângulo.
    // Perfil: ponta (estreito) -> corpo fino -> cabeça larga.
    // Eixo ao longo de Y; 12 lados.
    // rust/spots escolhem uma banda; emission preto = sem brilho (pickup comum).
    private const int Sides = 12;
    /// <summary>
    /// Profile points are (radius, height) pairs running from the tip at y = -0.5 to the head top
    /// at y = 0.5; a zero radius at each end closes the lathe into a point.
    /// </summary>
    private static readonly Vector2[] Profile =
    {
        new(0f, -0.5f), new(0.03f, -0.38f),
        new(0.03f, 0.44f), new(0.1f, 0.44f),
        new(0.1f, 0.5f), new(0f, 0.5f),
    };
    // u ao longo do metal: 0 ponta, 0.94 saída do corpo, 1 topo da cabeça
    private const float U0 = 0f, U1 = 0.12f, U2 = 0.94f, U3 = 0.94f, U4 = 1f, U5 = 1f;
    /// <summary>
    /// One texture coordinate per profile point, so V must keep the same length and order as
    /// Profile; the repeated values give the sharp head edge no texture stretch.
    /// </summary>
    private static readonly float[] V = { U0, U1, U2, U3, U4, U5 };

    public static GameObject Build(string name, Color32 rust, Color32 spots, Color emission, BepInEx.Logging.ManualLogSource log)
    {
        // All three nails are written into these shared lists, so the finished model is one mesh.
        var verts = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();
        const float ax = -0.1f;                         // primeiro prego deslocado no eixo
        const float rx = 12f, ry = 30f, rz = -20f;

        // Primeiro prego: levemente inclinado.
        ProcModel.AddLathe(Profile, V, Sides,
            Matrix4x4.TRS(new Vector3(ax, 0f, 0f), Quaternion.Euler(0f, 0f, 14f), Vector3.one),
            verts, uvs, tris);

        // Segundo prego: cruzado sobre o primeiro, um pouco mais curto.
        ProcModel.AddLathe(Profile, V, Sides,
            Matrix4x4.TRS(new Vector3(0.1f, -0.04f, 0.05f), Quaternion.Euler(rx, ry, rz), new Vector3(1f, 0.9f, 1f)),
            verts, uvs, tris);

        // Terceiro prego: deitado na base da pilha.
        ProcModel.AddLathe(Profile, V, Sides,
            Matrix4x4.TRS(new Vector3(0f, -0.42f, -0.05f), Quaternion.Euler(0f, -25f, 85f), new Vector3(1f, 0.8f, 1f)),
            verts, uvs, tris);

        // The caller falls back to the stock pickup model when this returns null.
        return ProcModel.Build(name, verts, uvs, tris,
            ProcModel.Bands("SelriVoRust", (rust, spots)), 0.15f, emission, log);
    }
}
