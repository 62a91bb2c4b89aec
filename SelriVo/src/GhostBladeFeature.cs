/*
 * Rate-limits Ghost Blade spawning and refreshing on the host by hooking both methods and calling
 * the original only while a shared one-second counter is under the configured maximum. Spawns and
 * refreshes from all players draw on the same budget. Calls over the cap are dropped and counted
 * in Diag.
 */
using RoR2;

namespace SelriVo
{
    /// <summary>
    /// Limita quantas Lâminas Fantasmas (item Curse do DLC4) o jogo gera/renova por segundo. Com a
    /// maré cheia de inimigos o jogo chegava a ~700 criações/s - 2,8 mil projéteis por 30 s, e o
    /// vanilla não tem teto. Só no host.
    /// </summary>
    public sealed class GhostBladeFeature : Feature
    {
        private readonly BepInEx.Configuration.ConfigEntry<int> _max;
        private int _maxValue;   // cópia do config, atualizada no SettingChanged

        public GhostBladeFeature(Cfg cfg, BepInEx.Logging.ManualLogSource log)
            : base("GhostBlades", cfg, log,
                "Limits how many Ghost Blades (DLC4 Curse item) the game spawns/renews per second, so the game isn't flooded with projectiles. Host only.",
                "Limita quantas Lâminas Fantasmas (item Curse do DLC4) o jogo gera/renova por segundo, para não encher o jogo de projéteis. Só no host.", true)
        {
            _max = cfg.Bind("GhostBlades", "MaxPerSecond", 10,
                "Maximum blade spawns/renewals per second (combined, all players). The game reached ~700/s; with 100 it was always at the cap (2.8k projectiles per 30 s). 0 = no cap.",
                "Máximo de gerações/renovações de lâminas por segundo (somadas, todos os jogadores). O jogo chegava a ~700/s; com 100 ficava sempre no teto (2,8 mil projéteis por 30 s). 0 = sem teto.");
            // Cached once and refreshed on change, so Allow avoids a config read per call.
            _maxValue = _max.Value;
            _max.SettingChanged += delegate { _maxValue = _max.Value; };
        }

        protected override void OnEnable()
        {
            Track("GhostBladesBehavior.SpawnGhostBlade", () => On.RoR2.Items.GhostBladesBehavior.SpawnGhostBlade += OnSpawn);
            Track("GhostBladesBehavior.RefreshOldestGhostBlade", () => On.RoR2.Items.GhostBladesBehavior.RefreshOldestGhostBlade += OnRefresh);
        }

        protected override void OnDisable()
        {
            On.RoR2.Items.GhostBladesBehavior.SpawnGhostBlade -= OnSpawn;
            On.RoR2.Items.GhostBladesBehavior.RefreshOldestGhostBlade -= OnRefresh;
        }

        public override void ResetRunState()
        {
            _windowStart = 0f;
            _windowCount = 0;
        }

        // janela de um segundo: conta gerações e renovações juntas
        private float _windowStart;
        /// <summary>
        /// Reset with the window start on run reset, so the first call of a run opens a fresh
        /// window.
        /// </summary>
        private int _windowCount;

        private bool Allow()
        {
            int max = _maxValue;
            // A cap of zero or less, or running off the server, lets every call through without
            // counting.
            if (max <= 0 || !UnityEngine.Networking.NetworkServer.active) return true;
            float now = UnityEngine.Time.time;
            // This is a fixed window, not a sliding one. A new window opens once a full second has
            // passed since its start, or when the clock reads below the stored start.
            if (now - _windowStart >= 1f || now < _windowStart) { _windowStart = now; _windowCount = 0; }
            // With max = 10, calls 1 to 10 in a window pass, and the 11th and later are skipped
            // until the window rolls over.
            if (++_windowCount <= max) return true;
            Diag.GhostBladesSkipped++;
            return false;
        }

        private void OnSpawn(On.RoR2.Items.GhostBladesBehavior.orig_SpawnGhostBlade orig, RoR2.Items.GhostBladesBehavior self)
        {
            // Skipping orig means no blade is created for this call.
            if (Allow()) orig(self);
        }

        private void OnRefresh(On.RoR2.Items.GhostBladesBehavior.orig_RefreshOldestGhostBlade orig, RoR2.Items.GhostBladesBehavior self)
        {
            // A skipped call leaves the oldest blade unrenewed.
            if (Allow()) orig(self);
        }
    }
}
