using BepInEx.Logging;
using UnityEngine;

namespace SelriVo
{
    // Brasarix's Mass — the nails. Lathed with ProcModel: a thin shaft with a tapered point and a flat head,
    // three copies in a loose bunch, each at its own angle. The rust texture comes from ProcModel.Bands.
    internal static class NailModel
    {
        /// <summary>
        /// Segments around each nail's axis.
        /// </summary>
        private const int Sides = 12;

        // Profile (radius, height) from the point up to the head.
        private static readonly Vector2[] Profile =
        {
            new Vector2(0f, -0.50f),     // tip
            new Vector2(0.030f, -0.38f), // end of the taper
            new Vector2(0.030f, 0.44f),  // shaft
            new Vector2(0.10f, 0.44f),   // underside of the head
            new Vector2(0.10f, 0.50f),   // head rim
            new Vector2(0f, 0.50f),      // centre of the head
        };
        /// <summary>
        /// V coordinate for each profile point, same length as Profile. Over the tip and shaft, V
        /// equals height + 0.5, for example -0.38 → 0.12 and 0.44 → 0.94. The head maps to 0.94–1.
        /// </summary>
        private static readonly float[] V = { 0f, 0.12f, 0.94f, 0.94f, 1f, 1f };

        public static GameObject Build(string name, Color32 rust, Color32 spots, Color emission, ManualLogSource log)
        {
            var verts = new System.Collections.Generic.List<Vector3>();
            var uv = new System.Collections.Generic.List<Vector2>();
            var tris = new System.Collections.Generic.List<int>();
            ProcModel.AddLathe(Profile, V, Sides, Matrix4x4.TRS(new Vector3(-0.10f, 0f, 0f), Quaternion.Euler(0f, 0f, 14f), Vector3.one), verts, uv, tris);
            // Second nail is shortened to 0.9 height and tilted on all three axes.
            ProcModel.AddLathe(Profile, V, Sides, Matrix4x4.TRS(new Vector3(0.10f, -0.04f, 0.05f), Quaternion.Euler(12f, 30f, -20f), new Vector3(1f, 0.9f, 1f)), verts, uv, tris);
            // Third nail is shortened to 0.8, turned 85° so it lies almost flat, and lowered to
            // sit under the others.
            ProcModel.AddLathe(Profile, V, Sides, Matrix4x4.TRS(new Vector3(0f, -0.42f, -0.05f), Quaternion.Euler(0f, -25f, 85f), new Vector3(1f, 0.8f, 1f)), verts, uv, tris);

            return ProcModel.Build(name, verts, uv, tris,
                ProcModel.Bands("SelriVoRust", (rust, spots)),
                0.15f, emission, log);
        }
    }
}
