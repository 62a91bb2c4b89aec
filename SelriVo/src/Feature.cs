/*
 * Gives each mod feature a common on/off lifecycle around the game hooks it installs. Enable runs
 * the subclass OnEnable, normally through Track calls that record each hook's outcome. The feature
 * is marked enabled only if OnEnable returns, and any throw rolls back through OnDisable. Fail
 * counts runtime errors; once Cfg.MaxFailures is reached, it disables the feature and blocks
 * further Enable calls. Enabled tracks whether hooks are live, while ConfigEnabled reflects the
 * user's setting.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace SelriVo;

public abstract class Feature
{
    /// <summary>
    /// May be null when the second constructor is given null, and ConfigEnabled then reads as true.
    /// </summary>
    private readonly ConfigEntry<bool> _enabledEntry;
    private int _failureCount;
    /// <summary>
    /// Nothing here clears this flag, so once it is set Enable returns at its first check from then
    /// on.
    /// </summary>
    private bool _shutdownByFailures;

    protected Feature(string name, Cfg cfg, ManualLogSource log, string summaryEn, string summaryPt,
        bool defaultEnabled = false)
        : this(name, cfg, log, cfg.BindEnabled(name, summaryEn, summaryPt, defaultEnabled)) { }

    protected Feature(string name, Cfg cfg, ManualLogSource log, ConfigEntry<bool> enabledEntry)
    {
        Name = name;
        Cfg = cfg;
        Log = log;
        _enabledEntry = enabledEntry;
    }

    public string Name { get; }
    public bool Enabled { get; private set; }
    public bool ConfigEnabled => _enabledEntry == null || _enabledEntry.Value;
    internal ConfigEntry<bool> EnabledEntry => _enabledEntry;
    public int FailureCount => _failureCount;
    public bool ShutdownByFailures => _shutdownByFailures;
    public IReadOnlyList<string> HookResults => _hookResults;
    protected Cfg Cfg { get; }
    protected ManualLogSource Log { get; }

    public void Enable()
    {
        if (Enabled || _shutdownByFailures)
            return;

        // Cleared on each attempt so HookResults shows only the outcome of the latest Enable.
        _hookResults.Clear();
        try
        {
            OnEnable();
            Enabled = true;
            Log.LogInfo($"{Name}: hooks registrados");
        }
        catch (Exception e)
        {
            Log.LogError($"{Name}: falha ao registrar hooks, feature desligada: {e}");
            // Undoes any hooks OnEnable added before it threw, and Enabled stays false.
            RemoveHooksQuietly();
        }
    }

    public void Disable()
    {
        if (!Enabled)
            return;
        // Cleared before OnDisable so the feature counts as off even if hook removal throws.
        Enabled = false;
        RemoveHooksQuietly();
    }

    public virtual void ResetRunState() { }

    internal void ResetRunStateSafe()
    {
        try
        {
            ResetRunState();
        }
        catch (Exception e)
        {
            // Only a reset error from an enabled feature counts toward the shutdown limit.
            if (Enabled)
                Fail(e);
            else
                Log.LogError($"{Name}: falha em ResetRunState (feature desligada, não contada): {e}");
        }
    }

    protected abstract void OnEnable();
    protected abstract void OnDisable();

    // Registra com rastreio: se registrar lança, a feature não começa com hooks faltando
    // silenciosamente - o Enable falha e ela cai no caminho de falha normal.
    private readonly List<string> _hookResults = [];

    protected void Track(string hookName, Action register)
    {
        try
        {
            register();
            _hookResults.Add($"{hookName}: ok");
        }
        catch (Exception e)
        {
            _hookResults.Add($"{hookName}: FALHA ({e.GetType().Name}: {e.Message})");
            throw;
        }
    }

    protected void Fail(Exception e)
    {
        if (_shutdownByFailures)
            return;
        // With MaxFailures at 3, the third call sets the flag and disables the feature. Later
        // calls stop at the first check and are not counted.
        _failureCount++;
        Diag.Exceptions++;
        Log.LogError($"{Name}: falha {_failureCount}/{Cfg.MaxFailures}: {e}");
        // N falhas => desliga a feature ate o proximo start.
        if (_failureCount >= Cfg.MaxFailures && !_shutdownByFailures)
        {
            _shutdownByFailures = true;
            Disable();
            Log.LogWarning($"{Name}: desligada após {_failureCount} falhas.");
        }
    }

    private void RemoveHooksQuietly()
    {
        try
        {
            OnDisable();
        }
        catch (Exception e)
        {
            Log.LogError($"{Name}: falha ao remover hooks: {e}");
        }
    }
}
