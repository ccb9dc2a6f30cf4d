/*
 * One test per job in shared/JOBS.md, each reading the host example's output for the mod sets that
 * show it: every mod in and out of a session, the fallback layout, and the Map Preview cases.
 */
using System.Text.RegularExpressions;
using Xunit;
using static Light.MultiplayerCompatibilityFixPack.Tests.HostRuns;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Light.MultiplayerCompatibilityFixPack.Tests
{
    /// <summary>
    /// HostRuns caches each run's output by its argument string, so every test reading Multiplayer,
    /// Offline or Fallbacks shares one host process per mod set.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void StartupAppliesEachFoundTargetAndWarnsForEachMissingOne()
        {
            Assert.Contains("[Compatibility Fix Pack] Loading.", Multiplayer);
            // The full multiplayer run expects exactly 14 "Applied patch: " lines.
            Assert.Equal(14, Regex.Matches(Multiplayer, "Applied patch: ").Count);
            Assert.Contains("[Compatibility Fix Pack] Loaded.", Multiplayer);
            // Fallbacks leaves out Rimatomics and RJWComp, so their targets are reported as
            // missing there.
            Assert.Contains("Warning: [Compatibility Fix Pack] Target not found: Rimatomics.Building_WeaponsBench.Tick", Fallbacks);
            Assert.Contains("Target not found: rjw.CompRJW.Sexualize", Fallbacks);
            Assert.DoesNotContain("Target not found", Multiplayer);
        }

        [Fact]
        public void WeaponsBenchTickRepeatsInMultiplayerAndKeepsTheCallersRandWhenItThrows()
        {
            // In a session, two ticks of the same bench must roll the same. Offline they differ
            // because Rand just moves on.
            Assert.Equal(Line(Multiplayer, "bench tick"), Line(Multiplayer, "bench tick again"));
            // "True" is the bool RandKept returns, printed by Show.
            Assert.Equal("True", Line(Multiplayer, "caller's Rand kept around a throwing bench tick"));
            Assert.NotEqual(Line(Offline, "bench tick"), Line(Offline, "bench tick again"));
        }

        [Fact]
        public void MiliraWorkerRollsTheSameInMultiplayer()
        {
            Assert.Equal(Line(Multiplayer, "milira worker"), Line(Multiplayer, "milira worker again"));
            Assert.NotEqual(Line(Offline, "milira worker"), Line(Offline, "milira worker again"));
        }

        [Fact]
        public void WeaponRetrievalGivesNoJobInMultiplayer()
        {
            Assert.Equal("null", Line(Multiplayer, "retrieve job"));
            Assert.Equal("null", Line(Multiplayer, "retrieve job static"));
            // count=2 because the host asks for a retrieval job twice, once per method.
            Assert.Contains("Disabled Simple Sidearms automatic weapon retrieval during multiplayer. context=jobResult=null count=2", Multiplayer);
            // Offline, the job shows the pawn's ThingID, built from ID 7 and def Human.
            Assert.Equal("RetrieveWeapon -> Human7", Line(Offline, "retrieve job"));
            Assert.Equal("RetrieveWeaponInCombat -> Human7", Line(Offline, "retrieve job static"));
        }

        [Fact]
        public void SidearmGenerationIsSkippedInMultiplayerByEitherTarget()
        {
            Assert.Contains("[Simple Sidearms] Generated sidearm", Offline);
            Assert.DoesNotContain("[Simple Sidearms] Generated sidearm", Multiplayer);
            Assert.Contains("Skipped Simple Sidearms random sidearm generation", Multiplayer);
            // In Fallbacks the generator is called directly, and the test expects False here even
            // though the unpatched method returns true.
            Assert.Equal("False", Line(Fallbacks, "sidearm generation by TryGenerateSidearmFor"));
            Assert.Contains("Applied patch: SimpleSidearms.rimworld.PawnSidearmsGenerator.TryGenerateSidearmFor", Fallbacks);
            // With the intercept present, the generator is never named in the full multiplayer
            // output.
            Assert.DoesNotContain("PawnSidearmsGenerator", Multiplayer);
        }

        [Fact]
        public void RjwNullPawnExceptionIsSwallowedOnlyInMultiplayer()
        {
            // Postfix returns nothing, so "null" means the NullReferenceException did not escape.
            // The kindless pawn still throws ArgumentException, so only that one exception type is
            // expected to be suppressed.
            Assert.Equal("null", Line(Multiplayer, "rjw postfix with null pawn"));
            Assert.Contains("Suppressed RJW pawn generation NullReferenceException during multiplayer.", Multiplayer);
            Assert.Equal("threw ArgumentException", Line(Multiplayer, "rjw postfix with kindless pawn"));
            Assert.Equal("threw NullReferenceException", Line(Offline, "rjw postfix with null pawn"));
        }

        [Fact]
        public void SexualizerRollsDependOnThePawnAloneByEitherPath()
        {
            // The anchored multiline pattern picks out whole log lines for pawn Human7. The two
            // lines come from the two Sexualize calls, and matching the Fallbacks line shows that
            // the CompRJW path and the direct path roll alike.
            var rolls = Regex.Matches(Multiplayer, @"^\[RJW\] Human7 .*$", RegexOptions.Multiline);
            var fallbackRolls = Regex.Matches(Fallbacks, @"^\[RJW\] Human7 .*$", RegexOptions.Multiline);
            Assert.Equal(2, rolls.Count);
            Assert.Equal(rolls[0].Value, rolls[1].Value);
            Assert.Equal(rolls[0].Value, fallbackRolls[0].Value);
            Assert.Contains("Applied patch: rjw.Sexualizer.sexualize_pawn", Fallbacks);
        }

        [Fact]
        public void MapPreviewIsBlockedInMultiplayerAndOnceAGameWithMultiplayerLoadedHasStarted()
        {
            Assert.Equal("null", Line(Multiplayer, "map preview"));
            Assert.Contains("Blocked Map Preview generation thread during active multiplayer-compatible game. context=MapPreview.MapPreviewGenerator.GeneratePreview thread=", Multiplayer);
            // Run with Multiplayer loaded at tick 600 but without --mp, the preview is still
            // blocked. With Multiplayer left out at the same tick, it fills all 24 cells.
            Assert.Equal("null", Line(Run("--tick 600"), "map preview"));
            Assert.Matches("^[#.]{24}$", Line(Offline, "map preview"));
            Assert.Matches("^[#.]{24}$", Line(Run("--tick 600", "Multiplayer"), "map preview"));
        }

        [Fact]
        public void BookRollsRepeatForTheSameBookAndDifferForAnother()
        {
            Assert.Equal(Line(Multiplayer, "book"), Line(Multiplayer, "book again"));
            Assert.NotEqual(Line(Multiplayer, "book"), Line(Multiplayer, "other book"));
            // TextBook301 is the first book's ThingID: def TextBook, ID 301.
            Assert.Contains("Isolated book generation RNG during multiplayer. context=thing=TextBook301", Multiplayer);
        }

        [Fact]
        public void NullWorkItemAnswersFalseInMultiplayer()
        {
            Assert.Equal("False", Line(Multiplayer, "can use null item"));
            Assert.Equal("True", Line(Multiplayer, "can use item"));
            Assert.Contains("Guarded null work item in GenAI.CanUseItemForWork during multiplayer.", Multiplayer);
            // Offline, the null item makes item.def throw.
            Assert.Equal("threw NullReferenceException", Line(Offline, "can use null item"));
        }

        [Fact]
        public void BatteryDistributionRepeatsInMultiplayerAndIsRecordedOnEvery250thTick()
        {
            Assert.Equal(Line(Multiplayer, "power net"), Line(Multiplayer, "power net again"));
            Assert.Contains("Isolated PowerNet battery distribution RNG during multiplayer.", Multiplayer);
            Assert.Equal(Line(Fallbacks, "power net"), Line(Fallbacks, "power net again"));
            // Fallbacks runs at tick 600, while Multiplayer runs at 500. Following the test name's
            // every-250th-tick rule, 500 divides by 250 and 600 leaves 100, so only the tick-500
            // run has the log line, yet both repeat.
            Assert.DoesNotContain("Isolated PowerNet", Fallbacks);
        }

        [Fact]
        public void DesyncSaveDumpsDiagnosticsAndStillFailsWhenTheWriteFails()
        {
            Assert.Contains("Warning: [Compatibility Fix Pack] Multiplayer desync diagnostics start. tick=500 thread=", Multiplayer);
            // The report's newlines are expected to appear as spaces in the logged details.
            Assert.Matches("diagnostics start\\. tick=500 thread=\\d+ details=Desync report Tick: 500 File: ", Multiplayer);
            Assert.Contains("Patch counters: simple-sidearms-retrieve-disabled=2; ", Multiplayer);
            // Recent events are joined by " || ", each carrying its tick, key, count and context.
            Assert.Contains("Recent guarded events: tick=500 simple-sidearms-retrieve-disabled#1 jobResult=null || ", Multiplayer);
            Assert.StartsWith("saved ", Line(Multiplayer, "desync save"));
            // The failed write is expected to be logged as a diagnostics exception and still reach
            // Show as the original DirectoryNotFoundException.
            Assert.Matches("diagnostics exception\\. tick=500 thread=\\d+ exception=DirectoryNotFoundException: ", Multiplayer);
            Assert.Equal("threw DirectoryNotFoundException", Line(Multiplayer, "desync save to a missing folder"));
        }
    }
}
