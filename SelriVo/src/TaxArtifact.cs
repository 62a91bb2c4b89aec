/*
 * Registers the Taxade artifact and tells whether it is enabled in the current run. Register fills
 * a static definition, and IsEnabled checks that definition against the run's artifact manager.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SelriVo
{
    /// <summary>
    /// Artefato "Taxade": toda compra paga com ouro custa vida ao jogador.
    /// Aqui ficam o registro do artefato e a consulta se ele está ligado na run.
    /// </summary>
    public static class TaxArtifact
    {
        public const string Name = "SelriVoTax";
        public const string Token = "SELRIVO_ARTIFACT_TAX";

        /// <summary>
        /// Stays null when registration is refused or throws, which makes IsEnabled false for the
        /// whole session.
        /// </summary>
        private static ArtifactDef _def;

        public static void Register(ManualLogSource log)
        {
            try
            {
                _def = ScriptableObject.CreateInstance<ArtifactDef>();
                _def.cachedName = Name;
                _def.nameToken = "SELRIVO_ARTIFACT_TAX_NAME";
                _def.descriptionToken = "SELRIVO_ARTIFACT_TAX_DESC";
                _def.smallIconSelectedSprite = TitheArtifact.LoadIcon("taxade_selecionado.png", new Color32(190, 40, 40, 255));
                _def.smallIconDeselectedSprite = TitheArtifact.LoadIcon("taxade_desmarcado.png", new Color32(90, 90, 90, 255));
                Loc.Add("SELRIVO_ARTIFACT_TAX_NAME", "Artifact of Taxade", "Artefato Taxade");
                Loc.Add("SELRIVO_ARTIFACT_TAX_DESC", "Every purchase paid with gold (chests, shrines, drones...) costs the player health (30% of max health by default).", "Toda compra paga com ouro (baús, santuários, drones...) custa vida ao jogador (30% da vida máxima por padrão).");
                if (!ContentAddition.AddArtifactDef(_def))
                {
                    log.LogError("Tax: ContentAddition recusou o artefato.");
                    _def = null;
                }
                else log.LogInfo($"Tax: artefato '{Name}' registrado.");
            }
            catch (Exception e)
            {
                log.LogError($"Tax: falha ao registrar o artefato (o plugin segue sem ele): {e}");
                _def = null;
            }
        }

        /// <summary>
        /// False when the artifact was not registered or when no RunArtifactManager exists, so
        /// callers can check it at any time.
        /// </summary>
        public static bool IsEnabled()
        {
            RunArtifactManager m = RunArtifactManager.instance;
            return _def && m && m.IsArtifactEnabled(_def);
        }
    }
}
