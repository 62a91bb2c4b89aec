/*
 * Builds the Tithe ArtifactDef at runtime, giving it a name, name and description tokens, and
 * selected/deselected lobby icons. It registers English text through LanguageAPI and hands the
 * definition to R2API's ContentAddition. The definition is kept only if registration succeeds.
 * IsEnabled reads it to tell whether the current run has the artifact turned on. Each icon comes
 * from an embedded PNG, or from a generated bordered square when the PNG cannot be read.
 */
using System;
using System.IO;
using BepInEx.Logging;
using R2API;
using RoR2;
using UnityEngine;

namespace SelriVo
{
    /// <summary>
    /// Registro do artefato do Dízimo no R2API, criado em runtime.
    /// </summary>
    public static class TitheArtifact
    {
        /// <summary>
        /// The cached name is also used in the success log.
        /// </summary>
        public const string Name = "SelriVoTithe";
        /// <summary>
        /// A prefix shared by both language keys, with "_NAME" and "_DESC" appended.
        /// </summary>
        public const string Token = "SELRIVO_ARTIFACT_TITHE";

        /// <summary>
        /// Null until registration succeeds, and reset to null on refusal or exception.
        /// </summary>
        private static ArtifactDef _def;

        /// <summary>Chamar em Awake, antes de qualquer conteúdo terminar de carregar.</summary>
        public static void Register(ManualLogSource log)
        {
            try
            {
                _def = ScriptableObject.CreateInstance<ArtifactDef>();
                _def.cachedName = Name;
                _def.nameToken = Token + "_NAME";
                _def.descriptionToken = Token + "_DESC";

                // Ícones do artefato no lobby (PNGs embutidos): ligado e desligado.
                _def.smallIconSelectedSprite = LoadIcon("dizimo_selecionado.png", new Color32(230, 180, 30, 255));
                // The gold fill is used for the selected icon and the grey fill for the deselected
                // one, but only when the matching PNG fails to load.
                _def.smallIconDeselectedSprite = LoadIcon("dizimo_desmarcado.png", new Color32(90, 90, 90, 255));

                LanguageAPI.Add(Token + "_NAME", "Artefato do Dízimo");
                LanguageAPI.Add(Token + "_DESC", "Todo ouro ganho pelos jogadores também é adicionado ao crédito de spawn do Diretor (10%).");

                // On refusal, the definition is dropped so that IsEnabled stays false.
                if (!ContentAddition.AddArtifactDef(_def))
                {
                    log.LogError("Tithe: ContentAddition recusou o artefato.");
                    _def = null;
                    return;
                }
                log.LogInfo("Tithe: artefato '" + Name + "' registrado.");
            }
            catch (Exception ex)
            {
                log.LogError("Tithe: falha ao registrar o artefato (o plugin segue sem ele): " + ex);
                _def = null;
            }
        }

        /// <summary>
        /// False before registration, after a failed registration, and outside a run where no
        /// RunArtifactManager exists.
        /// </summary>
        public static bool IsEnabled()
            => _def && RunArtifactManager.instance && RunArtifactManager.instance.IsArtifactEnabled(_def);

        /// <summary>PNG embutido como ícone do artefato; textura manual se o arquivo não carregar.</summary>
        internal static Sprite LoadIcon(string resource, Color32 fallback)
        {
            try
            {
                // The resource name must match the manifest name exactly, otherwise the stream is
                // null and the fallback is used.
                using (var s = typeof(TitheArtifact).Assembly.GetManifestResourceStream(resource))
                {
                    if (s != null)
                    {
                        var bytes = new byte[s.Length];
                        int n = 0;
                        // Read may return fewer bytes than requested, so the loop repeats until
                        // the buffer is full or the stream ends.
                        while (n < bytes.Length)
                        {
                            int r = s.Read(bytes, n, bytes.Length - n);
                            if (r <= 0) break;
                            n += r;
                        }
                        // The 2x2 size is a placeholder: LoadImage resizes the texture to the
                        // PNG's dimensions, and its true argument marks it non-readable.
                        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        if (ImageConversion.LoadImage(tex, bytes, true))
                            return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                    }
                }
            }
            catch (Exception) { /* recurso ausente: usa o fallback abaixo */ }

            // Also reached when the stream is null or LoadImage fails.
            return MakeIcon(fallback);
        }

        /// <summary>Ícone do artefato: sólido com borda escura.</summary>
        internal static Sprite MakeIcon(Color32 fill)
        {
            // A 128-pixel square with an 8-pixel border on every side.
            const int n = 128;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            var border = new Color32(40, 40, 40, 255);
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
                px[y * n + x] = (x < 8 || y < 8 || x >= n - 8 || y >= n - 8) ? border : fill;
            tex.SetPixels32(px);
            // No mipmaps are generated, and the CPU copy of the pixels is released after upload.
            tex.Apply(false, true);
            return Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f));
        }
    }
}
