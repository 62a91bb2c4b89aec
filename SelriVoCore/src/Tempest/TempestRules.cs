/*
 * Rules for the Tempest mode that do not depend on the game engine: clamping and parsing of config
 * values, stage-based reduction steps, enemy capacity, spawn gating, pressure and credit, swarm
 * cycles and final-stage locking. OverloadGovernor is the only stateful part. Each Update call
 * takes a frame time and its duration, enters Reduced after a sustained run of slow frames, and
 * moves to Recovering after a sustained run of fast ones. Level then ramps back to 1 before the
 * state returns to Normal. Every other method is a pure function of its arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SelriVo.Core.Tempest
{
    public enum OverloadState { Normal, Reduced, Recovering }

    /// <summary>Feedback control for synthetic Tempest spawns without changing timers or stage difficulty.</summary>
    public sealed class OverloadGovernor
    {
        public OverloadState State { get; private set; } = OverloadState.Normal;
        public float Level { get; private set; } = 1f;
        /// <summary>
        /// Defaults: enter after frames stay above 33 ms for 10 s, exit after they stay below 25 ms
        /// for 20 s, then recover over 30 s.
        /// </summary>
        public float EnterMs { get; private set; } = 33f;
        public float EnterSeconds { get; private set; } = 10f;
        public float ExitMs { get; private set; } = 25f;
        public float ExitSeconds { get; private set; } = 20f;
        public float RecoverySeconds { get; private set; } = 30f;
        /// <summary>
        /// Seconds of unbroken frames above EnterMs and below ExitMs, respectively.
        /// </summary>
        float _above, _below;

        public void Configure(float enterMs, float enterSeconds, float exitMs, float exitSeconds, float recoverySeconds)
        {
            EnterMs = enterMs;
            EnterSeconds = Math.Max(0f, enterSeconds);
            // ExitMs is kept below EnterMs so the two bands cannot overlap: enter 33 with exit 40
            // gives an exit of 24.75. Configure leaves State, Level and the timers as they are.
            ExitMs = exitMs < enterMs ? exitMs : enterMs * 0.75f;
            ExitSeconds = Math.Max(0f, exitSeconds);
            RecoverySeconds = Math.Max(0.001f, recoverySeconds);
        }

        /// <summary>
        /// Back to Normal at full Level with both timers cleared; thresholds set by Configure
        /// remain.
        /// </summary>
        public void Reset() { State = OverloadState.Normal; Level = 1f; _above = _below = 0f; }
        /// <summary>
        /// Returns true only on a call where State changed.
        /// </summary>
        public bool Update(float frameMs, float dt)
        {
            var old = State;
            // Any frame outside the band resets its timer, so only an unbroken run of slow or fast
            // frames counts. A timer at zero has seen no such frame, so a wait of 0 s still needs one.
            _above = frameMs > EnterMs ? _above + dt : 0f;
            _below = frameMs < ExitMs ? _below + dt : 0f;
            switch (State)
            {
                case OverloadState.Normal: if (_above > 0f && _above >= EnterSeconds) Enter(); break;
                // Leaving Reduced starts Recovering at Level 0 instead of jumping straight back to
                // Normal.
                case OverloadState.Reduced: if (_below > 0f && _below >= ExitSeconds) { State = OverloadState.Recovering; Level = 0f; } break;
                case OverloadState.Recovering:
                    if (_above > 0f && _above >= EnterSeconds) Enter();
                    else { Level = Math.Min(1f, Level + dt / RecoverySeconds); if (Level >= 1f) State = OverloadState.Normal; }
                    break;
            }
            return State != old;
        }
        void Enter() { State = OverloadState.Reduced; Level = 0f; _above = _below = 0f; }
    }

    /// <summary>Whole survival-time curve. No real-time term: censored runs do not look harder.</summary>
    public readonly struct TempestCurve
    {
        public TempestCurve(float perMinute, float perStage, float max) { PerMinute = perMinute; PerStage = perStage; Max = max; }
        public float PerMinute { get; }
        public float PerStage { get; }
        public float Max { get; }

        public float Evaluate(float minutes, int stagesCleared)
        {
            // Example: PerMinute 0.02 over 10 minutes plus PerStage 0.1 over 3 stages gives 1 +
            // 0.2 + 0.3 = 1.5. The result never drops below 1, and a Max below 1 is treated as 1.
            double raw = 1.0 + (double)PerMinute * Math.Max(0f, minutes) + (double)PerStage * Math.Max(0, stagesCleared);
            return (float)Math.Min(Math.Max(1f, Max), Math.Max(1.0, raw));
        }
    }

    /// <summary>Diegetic Tempest semantics that are independent of the game engine.</summary>
    public static class TempestRules
    {
        /// <summary>
        /// Reduction percents per cleared stage, non-decreasing and at most MaxReductionPercent,
        /// the same shape ParseSteps produces.
        /// </summary>
        public static readonly int[] DefaultSteps = { 20, 40, 55, 70, 90, 99 };
        public const int MinCapacity = 40;
        public const int MaxReductionPercent = 99;
        public const int MaxSteps = 20;

        public static float Clamp(float value, float defaultValue, float min, float max, out bool corrected)
        {
            // NaN or infinity falls back to defaultValue without clamping; corrected reports any
            // change.
            var v = float.IsNaN(value) || float.IsInfinity(value) ? defaultValue : Math.Min(max, Math.Max(min, value));
            corrected = v != value;
            return v;
        }

        public static int Clamp(int value, int min, int max, out bool corrected)
        {
            var v = Math.Min(max, Math.Max(min, value));
            corrected = v != value;
            return v;
        }

        public static int[] ParseSteps(string text, out bool corrected)
        {
            corrected = false;
            // Blank text yields no steps and is not marked corrected.
            if (string.IsNullOrWhiteSpace(text)) return Array.Empty<int>();
            var parts = text.Split(',');
            var list = new List<int>(parts.Length);
            int previous = 0;
            foreach (var raw in parts)
            {
                var part = raw.Trim();
                // Empty entries, as in "20,,40", are dropped.
                if (part.Length == 0) { corrected = true; continue; }
                if (!int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                {
                    corrected = true;
                    // One unparseable entry discards the whole list; the clone keeps callers from
                    // altering DefaultSteps.
                    return (int[])DefaultSteps.Clone();
                }
                // Forces a non-decreasing sequence capped at 99: "10,5,120" becomes 10, 10, 99 and
                // is marked corrected. Entries past MaxSteps are dropped.
                var kept = Math.Min(MaxReductionPercent, Math.Max(previous, n));
                if (kept != n) corrected = true;
                previous = kept;
                if (list.Count == MaxSteps) { corrected = true; break; }
                list.Add(kept);
            }

            return list.ToArray();
        }

        /// <summary>Step for the cleared stage count; beyond the list the last configured step holds.</summary>
        public static float Reduction(int stagesCleared, int[] steps)
        {
            if (stagesCleared <= 0 || steps == null || steps.Length == 0) return 0f;
            // Stages beyond the list reuse the last step: with DefaultSteps, 2 cleared stages give
            // 0.40 and 9 give 0.99.
            var index = Math.Min(stagesCleared, steps.Length) - 1;
            return steps[index] / 100f;
        }

        /// <summary>Same survival time, but under a stronger curve; the remaining fraction is divided by the multiplier factor.</summary>
        public static float Reduction(int stagesCleared, int[] steps, float multiplier, float exponent)
        {
            var baseReduction = Reduction(stagesCleared, steps);
            if (stagesCleared <= 0 || multiplier <= 1f || exponent <= 0f || float.IsNaN(multiplier) || float.IsNaN(exponent))
                return baseReduction;
            // The remaining fraction is divided by multiplier^exponent: base 0.4 with multiplier 2
            // and exponent 1 leaves 0.6 / 2 = 0.3, giving 0.7. The result is capped at 0.99.
            var missing = (1.0 - baseReduction) / MultiplierFactor(multiplier, exponent);
            return (float)Math.Min(0.99, 1.0 - missing);
        }

        public static float MultiplierFactor(float multiplier, float exponent)
        {
            if (multiplier <= 1f || exponent <= 0f || float.IsNaN(multiplier) || float.IsNaN(exponent)) return 1f;
            return (float)Math.Pow(multiplier, exponent);
        }

        /// <summary>Additional extra lives for a marked enemy. Bosses get none.</summary>
        public static int ExtraLives(bool boss, bool elite, int normalLives, int eliteLives)
        {
            if (boss) return 0;
            // Negative configured lives count as 0.
            return Math.Max(0, elite ? eliteLives : normalLives);
        }

        /// <summary>Curse stacks rounded away from bankers rounding, capped to its designed 99% range.</summary>
        public static int HealthStacks(float reduction) =>
            (int)Math.Round(Math.Min(0.99, Math.Max(0.0, reduction)) * 100.0, MidpointRounding.AwayFromZero);

        /// <summary>Power boost stacks: ten per whole multiplier step above one.</summary>
        public static int BoostStacks(float multiplier)
        {
            if (float.IsNaN(multiplier) || multiplier <= 1f) return 0;
            // Ten stacks per whole step above 1, rounded: a multiplier of 2.5 gives 15.
            return (int)Math.Min(int.MaxValue, Math.Round((multiplier - 1.0) * 10.0, MidpointRounding.AwayFromZero));
        }

        /// <summary>Inverse roll bias for an elite multiplier above one.</summary>
        public static float EliteBias(float eliteMultiplier)
        {
            if (float.IsNaN(eliteMultiplier) || eliteMultiplier <= 1f) return 1f;
            return 1f / eliteMultiplier;
        }

        public static int Capacity(int players, int baseCapacity, int perExtraPlayer, int maxCapacity)
        {
            var cap = Math.Max(MinCapacity, maxCapacity);
            // One player adds nothing, and each extra player adds perExtraPlayer, with negatives
            // counted as 0: base 60, 10 per player and 4 players give 90.
            long raw = baseCapacity + (long)Math.Max(0, perExtraPlayer) * (Math.Max(1, players) - 1);
            // The result is never below MinCapacity and never above maxCapacity, which is itself
            // raised to at least MinCapacity.
            return (int)Math.Min(cap, Math.Max(MinCapacity, raw));
        }

        public static float Gate(float previous, int capacity, int alive, int headroom, float rampSeconds, float dt)
        {
            // At least one unit of headroom is kept free below capacity; once the alive count
            // fills the rest, the gate drops to 0 at once.
            int allowance = capacity - Math.Max(1, headroom) - alive;
            if (allowance <= 0) return 0f;
            float target = rampSeconds > 0f ? previous + dt / rampSeconds : 1f;
            // Otherwise the gate ramps from previous by dt / rampSeconds, or goes straight to 1
            // with no ramp, but it cannot exceed allowance / headroom: capacity 80, headroom 10
            // and alive 65 cap it at 5 / 10 = 0.5.
            return Math.Min(1f, Math.Min(target, allowance / (float)Math.Max(1, headroom)));
        }

        public static float Pressure(float stageSeconds, float startSeconds, float perMinute, float max)
        {
            if (stageSeconds <= startSeconds || perMinute <= 0f || max <= 0f) return 0f;
            // Linear in minutes past startSeconds and capped at max: a start of 60 s, a time of
            // 180 s and 0.5 per minute give 1.
            return Math.Min(max, ((stageSeconds - startSeconds) / 60f) * perMinute);
        }

        public static float Credit(float perSecond, float difficultyCoefficient, int players, float spawn, float gate, float perf)
        {
            // Zero unless spawn is above 1, since only spawn - 1 scales the rate. The player term
            // gives 1 for one player and 2 for three.
            if (perSecond <= 0f || spawn <= 1f || gate <= 0f || perf <= 0f) return 0f;
            return perSecond *
                   (1f + 0.4f * Math.Max(0f, difficultyCoefficient)) *
                   (0.5f + 0.5f * Math.Max(1, players)) *
                   (spawn - 1f) *
                   Math.Min(1f, gate) *
                   Math.Min(1f, perf);
        }

        /// <summary>Cycles with no clock pause: regular batches, then a concentrated heavy-card attempt.</summary>
        public static bool IsSwarm(float stageSeconds, float swarmSeconds, float heavySeconds)
        {
            if (swarmSeconds <= 0f) return false;
            // Each period is swarmSeconds of swarm followed by heavySeconds of heavy phase: 40 and
            // 20 make a 60 s period, so 70 s falls in a swarm and 50 s does not.
            var period = swarmSeconds + Math.Max(0f, heavySeconds);
            if (stageSeconds < 0f) stageSeconds = 0f;
            return (stageSeconds % period) < swarmSeconds;
        }

        /// <summary>Rounds the final stage to the nearest multiple of five, never below five.</summary>
        public static int SanitizeFinalStage(int finalStage, out bool corrected)
        {
            // Rounds to the nearest multiple of five, halves away from zero, with a minimum of 5:
            // 12 becomes 10, 13 becomes 15 and 2 becomes 5.
            int value = Math.Max(5, ((int)Math.Round(finalStage / 5.0, MidpointRounding.AwayFromZero)) * 5);
            corrected = value != finalStage;
            return value;
        }

        /// <summary>The final stays locked until the stage right before it has been cleared.</summary>
        public static bool FinalLocked(int stagesCleared, int finalStage) => stagesCleared + 1 < finalStage;
    }
}
