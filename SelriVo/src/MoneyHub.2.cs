using System;
using System.Diagnostics;
using RoR2;

namespace SelriVo;

/// <summary>
/// Único detour de <c>CharacterMaster.GiveMoney(uint, bool)</c> que o mod mantém.
///
/// Cada mecanismo assina um campo próprio: um antes do pagamento, que pode
/// alterar o valor, e um depois, que recebe o valor original. O hook só fica
/// registrado enquanto houver assinante.
/// </summary>
internal static class MoneyHub
{
    // Um campo estático por subscriber: um ANTES e um DEPOIS do pagamento.
    private static System.Func<CharacterMaster, uint, uint> _before;
    private static System.Action<CharacterMaster, uint> _after;
    private static bool _hooked;

    public static void SetBefore(System.Func<CharacterMaster, uint, uint> f) { _before = f; Sync(); }
    public static void SetAfter(System.Action<CharacterMaster, uint> f) { _after = f; Sync(); }

    /// <summary>
    /// The hook is added or removed only when the "anyone needed" state flips, so repeated setters
    /// never stack a second OnGiveMoney.
    /// </summary>
    private static void Sync()
    {
        var needed = _before != null || _after != null;
        if (needed == _hooked)
        {
            return;
        }
        if (needed)
        {
            On.RoR2.CharacterMaster.GiveMoney_uint_bool += OnGiveMoney;
        }
        else
        {
            On.RoR2.CharacterMaster.GiveMoney_uint_bool -= OnGiveMoney;
        }
        _hooked = needed;
    }

    /// <summary>
    /// Calls counts every payment, sampled or not, and is never reset here.
    /// </summary>
    public static long Calls;
    // Amostragem do custo do trabalho do mod: cronometra-se 1 em cada 16 chamadas,
    // com o orig fora da medida.
    private static long _sampleTicks;
    private static long _samples;

    /// <summary>
    /// Converts ticks to microseconds per sample. For example, 160 ticks at 10,000,000 ticks/s over
    /// 2 samples gives 8 µs.
    /// </summary>
    public static double AverageMicros =>
        _samples == 0 ? 0 : _sampleTicks * 1_000_000.0 / Stopwatch.Frequency / _samples;

    private static void OnGiveMoney(On.RoR2.CharacterMaster.orig_GiveMoney_uint_bool orig,
                                    CharacterMaster self, uint amount, bool bypassStatManager)
    {
        // The after-subscriber always gets the amount from before the before-subscriber changed
        // it, not the amount actually paid.
        var pre = amount;
        // The mask 15 picks every 16th call, so Calls = 16, 32, 48 are the ones timed.
        var sample = ((++Calls) & 15) == 0;
        var t0 = sample ? Stopwatch.GetTimestamp() : 0;
        var before = _before;
        if (before != null)
        {
            amount = before(self, amount);
        }

        var t1 = sample ? Stopwatch.GetTimestamp() : 0;
        orig(self, amount, bypassStatManager);
        var t2 = sample ? Stopwatch.GetTimestamp() : 0;
        _after?.Invoke(self, pre);
        if (sample)
        {
            // Only the mod's own work is summed; the time spent inside orig, from t1 to t2, is
            // left out.
            _sampleTicks += (t1 - t0) + (Stopwatch.GetTimestamp() - t2);
            _samples++;
        }
    }
}
