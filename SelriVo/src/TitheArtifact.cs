/*
 * Registers the Tithe artifact, with localized name and description tokens and two small icons,
 * through R2API ContentAddition. GoldFeature asks IsEnabled on each money event; if registration
 * failed, the def is null and IsEnabled returns false. LoadIcon reads an embedded PNG into a
 * texture and falls back to MakeIcon, which paints a solid square with a dark border.
 */
using System.IO;
using BepInEx.Logging;
using R2API;
using RoR2;
using UnityEngine;

namespace SelriVo
{
    // The "Artifact of Tithe": enabled in the lobby, every gold a player earns also feeds the
    // Director. Rule only counts while the artifact is active; without it, the vanilla game is untouched.
    public static class TitheArtifact
    {
        public const string Name = "SelriVoTithe";
        public const string Token = "SELRIVO_ARTIFACT_TITHE";

        static ArtifactDef _def;

        // If ContentAddition refuses or registration fails, the mod keeps running without the artifact.
        public static void Register(ManualLogSource log)
        {
            try
            {
                _def = ScriptableObject.CreateInstance<ArtifactDef>();
                _def.cachedName = Name;
                _def.nameToken = Token + "_NAME";
                _def.descriptionToken = Token + "_DESC";
                _def.smallIconSelectedSprite = LoadIcon("dizimo_selecionado.png", new Color32(230, 180, 30, 255));
                _def.smallIconDeselectedSprite = LoadIcon("dizimo_desmarcado.png", new Color32(90, 90, 90, 255));

                Loc.Add(Token + "_NAME", "Artifact of Tithe", "Artefato do Dízimo");
                Loc.Add(Token + "_DESC",
                    "All gold earned by the players is also added to the Director's spawn credit (10%).",
                    "Todo ouro ganho pelos jogadores também é adicionado ao crédito de spawn do Diretor (10%).");

                // A refused def is dropped so that IsEnabled stays false for the rest of the
                // session.
                if (!ContentAddition.AddArtifactDef(_def))
                {
                    log.LogError("Tithe: ContentAddition recusou o artefato.");
                    _def = null;
                    return;
                }
                log.LogInfo($"Tithe: artefato '{Name}' registrado.");
            }
            catch (System.Exception e)
            {
                log.LogError($"Tithe: falha ao registrar o artefato (o plugin segue sem ele): {e}");
                _def = null;
            }
        }

        public static bool IsEnabled()
        {
            var ram = RunArtifactManager.instance;
            // Needs a registered def, a live RunArtifactManager and the artifact selected for this
            // run.
            return _def && ram && ram.IsArtifactEnabled(_def);
        }

        // Icon embedded in the DLL. No resource (should not happen): solid colour.
        internal static Sprite LoadIcon(string resource, Color32 fallback = default)
        {
            try
            {
                using var stream = typeof(TitheArtifact).Assembly.GetManifestResourceStream(resource);
                if (stream != null)
                {
                    // Read may return fewer bytes than asked for, so it loops; a return of 0 stops
                    // it on a short stream.
                    var data = new byte[stream.Length];
                    var read = 0;
                    while (read < data.Length)
                    {
                        var n = stream.Read(data, read, data.Length - read);
                        if (n <= 0) break;
                        read += n;
                    }
                    // The 2x2 size is only a placeholder, since LoadImage replaces it with the
                    // image's own size; LoadImage's last argument marks the texture non-readable.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.DontUnloadUnusedAsset };
                    if (ImageConversion.LoadImage(tex, data, true))
                        return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                }
            }
            catch (System.Exception) { }
            // Reached with a missing resource, an image that will not decode, or any exception,
            // which is swallowed.
            return MakeIcon(fallback);
        }

        internal static Sprite MakeIcon(Color32 fill)
        {
            const int size = 128;
            const int border = 8;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: false)
            {
                hideFlags = HideFlags.DontUnloadUnusedAsset,
            };
            var border_col = new Color32(40, 40, 40, 255);
            var px = new Color32[size * size];
            for (var y = 0; y < size; y++)
                for (var x = 0; x < size; x++)
                    px[y * size + x] = (x < border || y < border || x >= size - border || y >= size - border) ? border_col : fill;
            tex.SetPixels32(px);
            // Uploads the pixels without mipmaps and releases the CPU-side copy, so the pixels
            // cannot be read back.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }
    }
}
