/*
 * Unit tests for the Director ladder and the run score. LadderRules sets how many levels exist and
 * how far the spawn multiplier may rise. Next moves a level after a run, and Serialize and Parse
 * keep the level and run count as key=value text. RunScore.Compute splits a finished run into four
 * parts, each of the form par / (par + measured). Summary turns the stats, the score, the old and
 * new level and the multiplier into the end-of-run text. Every test calls the static methods with
 * fixed inputs and checks the results against hand-worked numbers.
 */
using SelriVo.Core.Progression;
using Xunit;

namespace SelriVo.Tests.Core
{
    public class ProgressionTests
    {
        /// <summary>
        /// The first value acts as the score threshold for climbing: a win scoring 0.6 moves up and
        /// one scoring 0.4 does not. The other two give a 0.25 step and a cap of 3.
        /// </summary>
        static readonly LadderRules Rules = new LadderRules(0.5f, 0.25f, 3f);

        [Fact]
        public void Ladder_levels_and_multiplier()
        {
            // (3 - 1) / 0.25 = 8 levels; level 4 gives 2.0, never above 3.
            Assert.Equal(8, ProgressionLadder.MaxLevel(Rules));
            // One step per level: 1 + 4 × 0.25 = 2.
            Assert.Equal(2f, ProgressionLadder.Multiplier(4, Rules));
            // Level 20 would give 6, but the multiplier is held at the cap of 3.
            Assert.Equal(3f, ProgressionLadder.Multiplier(20, Rules));
            // Level 0 gives the neutral multiplier.
            Assert.Equal(1f, ProgressionLadder.Multiplier(0, Rules));
            // A win scoring above the 0.5 threshold moves up exactly one level.
            Assert.Equal(4, ProgressionLadder.Next(3, 0.6f, true, Rules));
            Assert.Equal(3, ProgressionLadder.Next(3, 0.4f, true, Rules));
            // A NaN score fails the comparison and the level holds.
            Assert.Equal(3, ProgressionLadder.Next(3, float.NaN, true, Rules));
            // A loss drops one level whatever the score.
            Assert.Equal(2, ProgressionLadder.Next(3, 1f, false, Rules));
            // At the top level (8) a win cannot climb further.
            Assert.Equal(8, ProgressionLadder.Next(8, 1f, true, Rules));
            // A negative level is treated as 0, so a loss from there stays at 0.
            Assert.Equal(0, ProgressionLadder.Next(-5, 1f, false, Rules));
        }

        [Fact]
        public void Ladder_max_level_edges()
        {
            // 2 / 0.15 is 13.33, and the level count rounds up to 14. The last step therefore
            // overshoots the cap, which Multiplier then clamps.
            Assert.Equal(14, ProgressionLadder.MaxLevel(new LadderRules(0.5f, 0.15f, 3f)));
            // 1.2 / 0.2 in float is 6.00000015: the epsilon keeps it at 6.
            Assert.Equal(6, ProgressionLadder.MaxLevel(new LadderRules(0.5f, 0.2f, 2.2f)));
            // A NaN step leaves no levels at all.
            Assert.Equal(0, ProgressionLadder.MaxLevel(new LadderRules(0.5f, float.NaN, 3f)));
            // An infinite cap gives no levels rather than an unbounded count.
            Assert.Equal(0, ProgressionLadder.MaxLevel(new LadderRules(0.5f, 0.25f, float.PositiveInfinity)));
            // A 1e-6 step would give two million levels, but the count is capped at 10000.
            Assert.Equal(10000, ProgressionLadder.MaxLevel(new LadderRules(0.5f, 1e-6f, 3f)));
            // A zero step gives a ladder with no levels, so a win at level 0 stays there.
            Assert.Equal(0, ProgressionLadder.Next(0, 1f, true, new LadderRules(0.5f, 0f, 3f)));
            // A cap below 1 never pulls the multiplier under the neutral 1.
            Assert.Equal(1f, ProgressionLadder.Multiplier(4, new LadderRules(0.5f, 0.25f, 0.5f)));
        }

        [Fact]
        public void Ladder_state_round_trip_and_bad_lines()
        {
            // A negative level is written as 0. Each key sits on its own line ending in \n.
            Assert.Equal("level=0\nruns=7\n", ProgressionLadder.Serialize(-2, 7));
            ProgressionLadder.Parse(ProgressionLadder.Serialize(5, 9), out var level, out var runs);
            Assert.Equal((5, 9), (level, runs));
            // Parsing accepts CRLF endings. It skips the unparsable runs=x, the empty key and the
            // unknown foo, and a later level line overrides an earlier one. runs ends at 0 because
            // -1 is not kept.
            ProgressionLadder.Parse("level=3\r\nruns=x\n=5\nfoo=9\nlevel=4\nruns=-1", out level, out runs);
            Assert.Equal((4, 0), (level, runs));
            // Null text leaves both values at 0.
            ProgressionLadder.Parse(null, out level, out runs);
            Assert.Equal((0, 0), (level, runs));
        }

        [Fact]
        public void Run_score_parts_and_summary()
        {
            // 2 players, 10 min, 2 charged stages in 240 s, 0 deaths, 600 kills, 30 bars lost.
            var stats = new RunStats(2, 600, 2, 240, 0, 600, 30, true);
            // Each part is par / (par + measured). Speed: 240 s over 2 charged stages is 120 s
            // each. Damage: 30 bars over 2 players and 10 minutes is 1.5. Kills: 600 over 10
            // minutes is 60.
            var score = RunScore.Compute(stats, new ScorePars(240f, 1f, 0.5f, 20f));
            Near.Eq(240.0 / 360, score.Speed);       // 240 / (240 + 120)
            Near.Eq(1, score.Survival);              // 1 / (1 + 0)
            Near.Eq(0.25, score.Damage);             // 0.5 / (0.5 + 1.5)
            Near.Eq(0.75, score.Kills);              // 60 / (60 + 20)
            // The total is the plain mean of the four parts: (0.667 + 1 + 0.25 + 0.75) / 4 ≈
            // 0.667. The summary shows this as 67/100.
            Near.Eq(2.6666667 / 4, score.Total);
            // In the English summary each part is shown as a whole number out of 100. The last
            // line uses the levels and multiplier passed in, not values computed from the score.
            Assert.Equal(
                "<color=#e5c07b>SelriVo</color> victory in 10.0 min | score 67/100\n" +
                "speed 67 · survival 100 · damage taken 25 · kills 75\n" +
                "600 kills, 0 deaths, 30.0 health bars of damage taken\n" +
                "Director goes up: level 3 -> 4 (spawn budget x2.00 next run)",
                ProgressionLadder.Summary(stats, score, 3, 4, 2f, english: true));
            // The same stats marked as a loss. Without english: true, Summary writes the
            // Portuguese text.
            var lost = new RunStats(2, 600, 2, 240, 0, 600, 30, false);
            Assert.EndsWith("Diretor desce: nível 3 -> 2 (orçamento de spawn x1.50 na próxima run)",
                ProgressionLadder.Summary(lost, score, 3, 2, 1.5f));
        }

        [Fact]
        public void Run_score_empty_run_is_neutral()
        {
            // No time and no charged stage: neutral parts; zero players count as one.
            var s = RunScore.Compute(new RunStats(0, 0, 0, 0, 1, 0, 0, false), new ScorePars(240f, 1f, 0.5f, 20f));
            // With no time and no charged stage, every part falls back to 0.5. Zero players
            // counted as one.
            Assert.Equal((0.5f, 0.5f, 0.5f, 0.5f), (s.Speed, s.Survival, s.Damage, s.Kills));
            // Invalid par is neutral too.
            Assert.Equal(0.5f, RunScore.Compute(new RunStats(1, 600, 1, 10, 0, 0, 0, true), new ScorePars(float.NaN, 1f, 0.5f, 20f)).Speed);
        }
    }
}
