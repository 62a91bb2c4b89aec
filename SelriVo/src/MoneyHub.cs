using System;
using System.Diagnostics;
using RoR2;

namespace SelriVo;

/// <summary>
/// Hook único de CharacterMaster.GiveMoney, compartilhado pelo "Capitalismo de merda" e pela "Taxade"
/// (medição do dinheiro que cada um ganhou). Cada feature registra a metade dela aqui em vez de hookar
/// GiveMoney por conta própria. A chamada real ao orig(...) fica aqui, entre os dois callbacks.
/// </summary>
internal static class MoneyHub
{
    /// <summary>
    /// One callback per side. Setting a side replaces the previous callback, and passing null
    /// removes it.
    /// </summary>
    private static Func<CharacterMaster, uint, uint> _before;
    private static Action<CharacterMaster, uint> _after;
    private static bool _hooked;
    public static long Calls;

    // Telemetria por amostragem do custo do caminho (before + after, 1 de cada 16 chamadas).
    private static long _sampleTicks, _samples;
    public static double AverageMicros => _samples == 0 ? 0 : _sampleTicks * 1e6 / Stopwatch.Frequency / _samples;

    public static void SetBefore(Func<CharacterMaster, uint, uint> f) { _before = f; Sync(); }
    public static void SetAfter(Action<CharacterMaster, uint> f) { _after = f; Sync(); }

    private static void Sync()
    {
        bool need = _before != null || _after != null;
        // The hook is added on the first callback and removed only when both sides are null, so it
        // is never registered twice.
        if (need == _hooked) return;
        if (need) On.RoR2.CharacterMaster.GiveMoney_uint_bool += OnGiveMoney;
        else On.RoR2.CharacterMaster.GiveMoney_uint_bool -= OnGiveMoney;
        _hooked = need;
    }

    private static void OnGiveMoney(On.RoR2.CharacterMaster.orig_GiveMoney_uint_bool orig,
        CharacterMaster self, uint amount, bool bypassStatManager)
    {
        // The after callback receives the amount before the before callback changed it.
        uint original = amount;
        // Samples every 16th call, e.g. calls 16, 32, 48.
        bool sample = (++Calls & 15) == 0;
        long t0 = sample ? Stopwatch.GetTimestamp() : 0;
        Func<CharacterMaster, uint, uint> b = _before;
        if (b != null) amount = b(self, amount);
        long t1 = sample ? Stopwatch.GetTimestamp() : 0;
        orig(self, amount, bypassStatManager);
        long t2 = sample ? Stopwatch.GetTimestamp() : 0;
        _after?.Invoke(self, original);
        // Time spent in orig is excluded. Only the before and after segments are summed.
        if (sample) { _sampleTicks += (t1 - t0) + (Stopwatch.GetTimestamp() - t2); _samples++; }
    }
}
