/*
 * Static helpers that log patch outcomes, count guarded events and dump a desync summary.
 * RecordLimited increments a per-key counter and appends a timestamped entry to a rolling history
 * of the newest 24 events, both under the Gate lock. It only writes a warning while the count
 * stays within the caller's limit. LogDesyncSave takes a snapshot of that shared state under the
 * same lock, adds details read by reflection from the desync object, and writes three warnings.
 * The remaining helpers pick the first Pawn, long or float out of an argument array and build
 * short identifying strings for pawns and things.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Threading;
using HarmonyLib;
using Verse;

namespace Light.MultiplayerCompatibilityFixPack
{
    public static class Diagnostics
    {
        /// <summary>
        /// Guards Counters and RecentEvents; the methods ending in Locked read them without
        /// locking, so callers must already hold this.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Keys already warned by WarnOnce; nothing removes entries, so each key warns at most once
        /// for the life of the static class.
        /// </summary>
        private static readonly HashSet<string> OnceKeys = new HashSet<string>();
        /// <summary>
        /// Running total of RecordLimited calls per key; nothing resets it.
        /// </summary>
        private static readonly Dictionary<string, int> Counters = new Dictionary<string, int>();
        private static readonly List<string> RecentEvents = new List<string>();
        private const int MaxRecentEvents = 24;

        public static void Applied(string target)
        {
            Log.Message("[Compatibility Fix Pack] Applied patch: " + target);
        }

        public static void WarnMissing(string target)
        {
            Log.Warning("[Compatibility Fix Pack] Target not found: " + target);
        }

        public static void WarnOnce(string key, string message)
        {
            // HashSet.Add returns false for a key already present, so a repeat key logs nothing
            // even when its message differs.
            if (OnceKeys.Add(key))
            {
                Log.Warning(message);
            }
        }

        /// <summary>
        /// Every call is counted and kept in the history, but only calls whose count is at most
        /// logLimit are logged; with logLimit 3, calls 1 to 3 warn and the fourth only counts. A
        /// limit of 0 or less never logs.
        /// </summary>
        public static void RecordLimited(string key, int logLimit, string message, string context)
        {
            int count;
            // The text is built and capped at 900 characters before the lock is taken.
            string shortMessage = Shorten(message + " context=" + context, 900);
            lock (Gate)
            {
                if (!Counters.TryGetValue(key, out count))
                {
                    count = 0;
                }

                count++;
                Counters[key] = count;

                // Entries look like "tick=1200 someKey#4 someContext".
                RecentEvents.Add(CurrentTickLabel() + " " + key + "#" + count + " " + context);
                // Dropping index 0 keeps the 24 newest entries in arrival order.
                if (RecentEvents.Count > MaxRecentEvents)
                {
                    RecentEvents.RemoveAt(0);
                }
            }

            // count is the value this call set inside the lock, so the decision to log uses this
            // call's own number even if other threads increment the counter afterwards.
            if (count <= logLimit)
            {
                Log.Warning("[Compatibility Fix Pack] " + shortMessage + " count=" + count);
            }
        }

        public static void LogDesyncSave(string phase, object saveableDesyncInfo, Exception exception)
        {
            string details = TryGetDesyncDetails(saveableDesyncInfo);
            string counters;
            string recentEvents;
            // Both strings are taken under one lock so the counters and history in the report
            // match each other.
            lock (Gate)
            {
                counters = FormatCountersLocked();
                recentEvents = FormatRecentEventsLocked();
            }

            StringBuilder builder = new StringBuilder();
            builder.Append("[Compatibility Fix Pack] Multiplayer desync diagnostics ");
            builder.Append(phase);
            builder.Append(". ");
            builder.Append(CurrentTickLabel());
            builder.Append(" thread=");
            builder.Append(Thread.CurrentThread.ManagedThreadId);
            if (exception != null)
            {
                builder.Append(" exception=");
                builder.Append(exception.GetType().Name);
                builder.Append(": ");
                builder.Append(exception.Message);
            }

            // details is empty when the info is null, has no GetDesyncDetails, or returns null; a
            // failed call still yields a "failed" text, which is included.
            if (!string.IsNullOrEmpty(details))
            {
                builder.Append(" details=");
                // Line breaks are flattened first so the details stay on the warning's line, then
                // cut to 1400 characters.
                builder.Append(Shorten(OneLine(details), 1400));
            }

            Log.Warning(builder.ToString());
            Log.Warning("[Compatibility Fix Pack] Patch counters: " + counters);
            Log.Warning("[Compatibility Fix Pack] Recent guarded events: " + recentEvents);
        }

        public static Pawn FindPawn(object[] args)
        {
            if (args == null)
            {
                return null;
            }

            for (int index = 0; index < args.Length; index++)
            {
                // The as cast also matches subclasses of Pawn; the first match wins.
                Pawn pawn = args[index] as Pawn;
                if (pawn != null)
                {
                    return pawn;
                }
            }

            return null;
        }

        public static long? FindLong(object[] args)
        {
            if (args == null)
            {
                return null;
            }

            for (int index = 0; index < args.Length; index++)
            {
                // Only a boxed long matches; a boxed int argument is skipped.
                if (args[index] is long)
                {
                    return (long)args[index];
                }
            }

            return null;
        }

        /// <summary>
        /// Returns 0f when nothing matches, which a caller cannot tell apart from a real 0
        /// argument; a boxed double does not match.
        /// </summary>
        public static float FindFloat(object[] args)
        {
            if (args == null)
            {
                return 0f;
            }

            for (int index = 0; index < args.Length; index++)
            {
                if (args[index] is float)
                {
                    return (float)args[index];
                }
            }

            return 0f;
        }

        public static Pawn PawnFromThingComp(object instance)
        {
            ThingComp comp = instance as ThingComp;
            if (comp == null)
            {
                return null;
            }

            // Returns null when the comp's parent is not a Pawn.
            return comp.parent as Pawn;
        }

        /// <summary>
        /// Optional parts are appended only when present, giving for example "pawn=X thingID=7
        /// def=Human kind=Colonist faction=3".
        /// </summary>
        public static string DescribePawn(Pawn pawn)
        {
            if (pawn == null)
            {
                return "pawn=null";
            }

            StringBuilder builder = new StringBuilder();
            builder.Append("pawn=");
            builder.Append(pawn.ThingID);
            builder.Append(" thingID=");
            builder.Append(pawn.thingIDNumber);
            if (pawn.def != null)
            {
                builder.Append(" def=");
                builder.Append(pawn.def.defName);
            }

            if (pawn.kindDef != null)
            {
                builder.Append(" kind=");
                builder.Append(pawn.kindDef.defName);
            }

            if (pawn.Faction != null)
            {
                builder.Append(" faction=");
                builder.Append(pawn.Faction.loadID);
            }

            return builder.ToString();
        }

        public static string DescribeThing(Thing thing)
        {
            if (thing == null)
            {
                return "thing=null";
            }

            StringBuilder builder = new StringBuilder();
            builder.Append("thing=");
            builder.Append(thing.ThingID);
            builder.Append(" thingID=");
            builder.Append(thing.thingIDNumber);
            if (thing.def != null)
            {
                builder.Append(" def=");
                builder.Append(thing.def.defName);
            }

            return builder.ToString();
        }

        private static string TryGetDesyncDetails(object saveableDesyncInfo)
        {
            if (saveableDesyncInfo == null)
            {
                return string.Empty;
            }

            try
            {
                // The method is looked up by name on the object's runtime type and invoked with no
                // arguments; any exception from lookup or call becomes a short text naming only
                // the exception type.
                MethodInfo method = AccessTools.Method(saveableDesyncInfo.GetType(), "GetDesyncDetails");
                if (method == null)
                {
                    return string.Empty;
                }

                object result = method.Invoke(saveableDesyncInfo, null);
                return result == null ? string.Empty : result.ToString();
            }
            catch (Exception exception)
            {
                return "GetDesyncDetails failed: " + exception.GetType().Name;
            }
        }

        /// <summary>
        /// Pairs appear in the dictionary's enumeration order, joined as "a=2; b=5".
        /// </summary>
        private static string FormatCountersLocked()
        {
            if (Counters.Count == 0)
            {
                return "none";
            }

            StringBuilder builder = new StringBuilder();
            bool first = true;
            foreach (KeyValuePair<string, int> pair in Counters)
            {
                if (!first)
                {
                    builder.Append("; ");
                }

                builder.Append(pair.Key);
                builder.Append("=");
                builder.Append(pair.Value);
                first = false;
            }

            return builder.ToString();
        }

        /// <summary>
        /// Each entry is cut to 300 characters and joined with " || "; 24 long entries can exceed
        /// 2200 characters, so the whole string is cut again.
        /// </summary>
        private static string FormatRecentEventsLocked()
        {
            if (RecentEvents.Count == 0)
            {
                return "none";
            }

            StringBuilder builder = new StringBuilder();
            for (int index = 0; index < RecentEvents.Count; index++)
            {
                if (index > 0)
                {
                    builder.Append(" || ");
                }

                builder.Append(Shorten(RecentEvents[index], 300));
            }

            return Shorten(builder.ToString(), 2200);
        }

        private static string CurrentTickLabel()
        {
            try
            {
                // Any exception while reading the tick manager falls through to the same
                // "tick=unknown" result as a null manager.
                if (Find.TickManager != null)
                {
                    return "tick=" + Find.TickManager.TicksGame;
                }
            }
            catch
            {
            }

            return "tick=unknown";
        }

        private static string OneLine(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // Each character is replaced separately, so "\r\n" becomes two spaces.
            return value.Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");
        }

        private static string Shorten(string value, int maxLength)
        {
            // Null or empty input is returned unchanged; a cut result is maxLength plus 3
            // characters long, so 1000 characters capped at 900 give 903.
            if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
            {
                return value;
            }

            return value.Substring(0, maxLength) + "...";
        }
    }
}
