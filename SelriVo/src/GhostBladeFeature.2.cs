/*
 * Throttles Ghost Blade spawns and refreshes on the host by hooking both game methods and calling
 * the original only when Allow grants a slot. Spawns and refreshes share one counter over a fixed
 * one-second window, and skipped calls are counted in Diag.GhostBladesSkipped. _maxValue mirrors
 * the config through SettingChanged, so the hooks don't read the config entry on every call.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using On.RoR2.Items;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SelriVo;

/// <summary>
/// Caps how many Ghost Blades the game spawns or refreshes per second, summed over all
/// carriers. Server-side fixed one-second window: once the cap is reached, further spawns and
/// refreshes are skipped for the rest of the window. 0 disables the cap.
/// </summary>
public sealed class GhostBladeFeature : Feature
{
    private readonly ConfigEntry<int> _max;
    private int _maxValue;
    private float _windowStart;
    private int _windowCount;

    public GhostBladeFeature(Cfg cfg, ManualLogSource log)
        : base("GhostBlades", cfg, log, "Limita quantas Lâminas Fantasmas (item Curse do DLC4) o jogo gera/renova por segundo, para não encher o jogo de projéteis. Só no host.", true)
    {
        _max = cfg.Bind("GhostBlades", "MaxPerSecond", 10,
            "Máximo de gerações/renovações de lâminas por segundo (somadas, todos os jogadores). O jogo chegava a ~700/s; com 100 ficava sempre no teto (2,8 mil projéteis por 30 s). 0 = sem teto.");
        _maxValue = _max.Value;
        _max.SettingChanged += (_, _) => _maxValue = _max.Value;
    }

    protected override void OnEnable()
    {
        Track("GhostBladesBehavior.SpawnGhostBlade", () => GhostBladesBehavior.SpawnGhostBlade += OnSpawn);
        Track("GhostBladesBehavior.RefreshOldestGhostBlade", () => GhostBladesBehavior.RefreshOldestGhostBlade += OnRefresh);
    }

    protected override void OnDisable()
    {
        GhostBladesBehavior.SpawnGhostBlade -= OnSpawn;
        GhostBladesBehavior.RefreshOldestGhostBlade -= OnRefresh;
    }

    /// <summary>
    /// With both values zeroed, the next allowed call opens a fresh window.
    /// </summary>
    public override void ResetRunState()
    {
        _windowStart = 0f;
        _windowCount = 0;
    }

    /// <summary>
    /// A cap of 10 lets calls 1 to 10 in a window through and skips the rest until Time.time
    /// reaches the window start plus one second. The window also restarts if the clock reads
    /// earlier than the stored start. With a cap of 0 or less, or off the server, everything
    /// passes.
    /// </summary>
    private bool Allow()
    {
        if (_maxValue <= 0 || !NetworkServer.active)
            return true;
        float now = Time.time;
        if (now - _windowStart >= 1f || now < _windowStart)
        {
            _windowStart = now;
            _windowCount = 0;
        }
        if (++_windowCount <= _maxValue)
            return true;
        SelriVo.Diag.GhostBladesSkipped++;
        return false;
    }

    private void OnSpawn(GhostBladesBehavior.orig_SpawnGhostBlade orig, RoR2.Items.GhostBladesBehavior self)
    {
        if (Allow()) orig(self);
    }

    private void OnRefresh(GhostBladesBehavior.orig_RefreshOldestGhostBlade orig, RoR2.Items.GhostBladesBehavior self)
    {
        if (Allow()) orig(self);
    }
}
