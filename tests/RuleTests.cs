/*
 * The rules the jobs rest on, called in-process on the mod's built DLL: StableSeed's hashing and
 * its limits, and Diagnostics' counting, log limit, history of 24, Shorten and WarnOnce.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Verse;
using Xunit;

namespace Light.MultiplayerCompatibilityFixPack.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Loads the built mod from the root Assemblies folder into the test process, so its calls
        /// run against the Verse types the tests reference.
        /// </summary>
        private static readonly Assembly Mod = Assembly.LoadFrom(Path.Combine(HostRuns.Root, "Assemblies", "MultiplayerCompatibilityFixPack.dll"));

        /// <summary>
        /// Net only needs a batteryComps field, which ForPowerNet receives together with its
        /// FieldInfo.
        /// </summary>
        private class Net
        {
            public List<ThingComp> batteryComps = new List<ThingComp>();
        }

        private static object Call(string type, string method, params object[] args)
        {
            // Only public static methods are found, and the type name is prefixed with the mod's
            // namespace.
            return Mod.GetType("Light.MultiplayerCompatibilityFixPack." + type).GetMethod(method).Invoke(null, args);
        }

        /// <summary>
        /// Log writes to the console, so output is captured by swapping Console.Out. The finally
        /// block restores it even when the action throws.
        /// </summary>
        private static string Logged(Action action)
        {
            var writer = new StringWriter();
            var console = Console.Out;
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return writer.ToString();
        }

        private static string Dump()
        {
            // The dump carries the patch counters and the recent events. Each test uses its own
            // key so its counts stand apart in this text.
            return Logged(() => Call("Diagnostics", "LogDesyncSave", "probe", null, null));
        }

        [Fact]
        public void StableStringHashIsDjb2XorWithNullAndEmptyGivingZero()
        {
            Assert.Equal(177636, Call("StableSeed", "StableStringHash", "A"));
            // "AB" takes the value for "A" through one more step: multiply by 33, then xor with
            // 'B'.
            Assert.Equal(unchecked(177636 * 33 ^ 'B'), Call("StableSeed", "StableStringHash", "AB"));
            Assert.Equal(0, Call("StableSeed", "StableStringHash", (string)null));
            Assert.Equal(0, Call("StableSeed", "StableStringHash", ""));
        }

        [Fact]
        public void SeedsTakeNullPawnsAndThingsAndMaskTheDateTo31Bits()
        {
            Assert.NotEqual(Call("StableSeed", "ForPawn", null, 1), Call("StableSeed", "ForPawn", null, 2));
            // Masking to 31 bits drops bit 32 of 0x100000005, leaving 5, so it must match date 5
            // and differ from date 6. A null date must match 0.
            var masked = Call("StableSeed", "ForThingAndPawn", null, null, (long?)0x100000005L, 1);
            Assert.Equal(Call("StableSeed", "ForThingAndPawn", null, null, (long?)5L, 1), masked);
            Assert.NotEqual(Call("StableSeed", "ForThingAndPawn", null, null, (long?)6L, 1), masked);
            Assert.Equal(Call("StableSeed", "ForThingAndPawn", null, null, (long?)0L, 1), Call("StableSeed", "ForThingAndPawn", null, null, null, 1));
        }

        [Fact]
        public void PowerNetSeedHashesAtMost12Batteries()
        {
            var field = typeof(Net).GetField("batteryComps");
            Func<int, object> seedFor = count =>
            {
                var net = new Net();
                for (int id = 0; id < count; id++)
                {
                    net.batteryComps.Add(new ThingComp { parent = new Thing { thingIDNumber = id } });
                }
                return Call("StableSeed", "ForPowerNet", net, 1f, field, null, null, 1);
            };
            // If 12 batteries seed the same as 20, only the first 12 are hashed. 11 versus 12
            // shows the twelfth one still counts.
            Assert.Equal(seedFor(12), seedFor(20));
            Assert.NotEqual(seedFor(11), seedFor(12));
        }

        [Fact]
        public void RecordLimitedCountsEveryCallButWarnsOnlyWithinItsLimit()
        {
            var log = Logged(() =>
            {
                for (int call = 0; call < 3; call++)
                {
                    Call("Diagnostics", "RecordLimited", "limited", 2, "message", "context");
                }
            });
            // Three calls with a limit of 2 give two warnings, count=1 and count=2, while the dump
            // still counts all 3.
            Assert.Equal(new[] { "count=1", "count=2" }, Regex.Matches(log, "count=\\d+").Select(match => match.Value));
            Assert.Contains("limited=3", Dump());
        }

        [Fact]
        public void RecentEventsKeepThe24Newest()
        {
            Logged(() =>
            {
                for (int call = 0; call < 30; call++)
                {
                    // With limit 0, no warnings are expected to print, but each call still joins
                    // the history.
                    Call("Diagnostics", "RecordLimited", "history", 0, "message", "context");
                }
            });
            var events = Dump();
            // Thirty events with 24 kept leave numbers 7 through 30, since 30 - 24 + 1 = 7.
            Assert.Contains("history#7 context || ", events);
            Assert.Contains("history#30 context", events);
            Assert.DoesNotContain("history#6 ", events);
        }

        [Fact]
        public void LongMessagesAreCutTo900CharactersAndWarnOnceWarnsOncePerKey()
        {
            var log = Logged(() => Call("Diagnostics", "RecordLimited", "long", 1, "m", new string('x', 1000)));
            // "m context=" is 10 characters, plus 890 x's makes 900 before "...", and the count
            // follows.
            Assert.Equal("Warning: [Compatibility Fix Pack] m context=" + new string('x', 890) + "... count=1", log.Trim());
            log = Logged(() =>
            {
                Call("Diagnostics", "WarnOnce", "once", "first");
                Call("Diagnostics", "WarnOnce", "once", "second");
            });
            // The second call with the same key "once" prints nothing.
            Assert.Equal("Warning: first", log.Trim());
        }
    }
}
