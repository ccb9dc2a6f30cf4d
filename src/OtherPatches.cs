/*
 * Holds three multiplayer guards, each doing nothing outside multiplayer. Book generation and
 * battery distribution run under a StableSeed seed, and a finalizer restores the RNG state
 * afterwards. CanUseItemForWork is answered with false instead of running when its pawn or item is
 * null.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Verse;
using Verse.AI;

namespace Light.MultiplayerCompatibilityFixPack
{
    public static class BookGenerationPatch
    {
        public static void Prefix(object __instance, object[] __args, ref bool __state)
        {
            __state = false;
            if (!MpState.IsInMultiplayer())
            {
                return;
            }

            var thing = __instance as Thing;
            var pawn = Diagnostics.FindPawn(__args);
            var fixedDate = Diagnostics.FindLong(__args);
            // The seed combines the book's ID and def, the pawn, the fixed date found in the
            // arguments and the current tick. Two books generated on the same tick therefore still
            // differ by their ID.
            int seed = StableSeed.ForThingAndPawn(thing, pawn, fixedDate, 0x14E34B58);
            Rand.PushState(seed);
            __state = true;
            Diagnostics.RecordLimited("book-generation-rng-isolated", 24, "Isolated book generation RNG during multiplayer.", Diagnostics.DescribeThing(thing) + " " + Diagnostics.DescribePawn(pawn) + " fixedDateTicks=" + (fixedDate.HasValue ? fixedDate.Value.ToString() : "null") + " seed=" + seed);
        }

        public static Exception Finalizer(bool __state, Exception __exception)
        {
            if (__state)
            {
                Rand.PopState();
            }
            return __exception;
        }
    }

    public static class GenAINullWorkItemGuardPatch
    {
        /// <summary>
        /// Harmony binds p and item to the target's arguments by name, so these names have to match
        /// the target's parameter names.
        /// </summary>
        public static bool Prefix(Pawn p, Thing item, ref bool __result)
        {
            if (!MpState.IsInMultiplayer())
            {
                return true;
            }

            // With both arguments present, the original decides. Only a null pawn or item is
            // answered here.
            if (p != null && item != null)
            {
                return true;
            }

            __result = false;
            Diagnostics.RecordLimited(
                "genai-null-work-item-guarded",
                24,
                "Guarded null work item in GenAI.CanUseItemForWork during multiplayer.",
                Diagnostics.DescribePawn(p) + " " + Diagnostics.DescribeThing(item));
            return false;
        }
    }

    public static class PowerNetBatteryDistributionPatch
    {
        /// <summary>
        /// These fields are resolved once. A missing field stays null, and StableSeed then leaves
        /// that part out or adds 0.
        /// </summary>
        private static readonly FieldInfo BatteryCompsField = AccessTools.Field(AccessTools.TypeByName("RimWorld.PowerNet"), "batteryComps");
        private static readonly FieldInfo TransmittersField = AccessTools.Field(AccessTools.TypeByName("RimWorld.PowerNet"), "transmitters");
        private static readonly FieldInfo MapField = AccessTools.Field(AccessTools.TypeByName("RimWorld.PowerNet"), "map");

        public static void Prefix(object __instance, object[] __args, ref bool __state)
        {
            __state = false;
            if (!MpState.IsInMultiplayer())
            {
                return;
            }

            float energyDelta = Diagnostics.FindFloat(__args);
            int seed = StableSeed.ForPowerNet(__instance, energyDelta, BatteryCompsField, TransmittersField, MapField, 0x2990BCDB);
            Rand.PushState(seed);
            __state = true;

            int tick = 0;
            if (Find.TickManager != null)
            {
                tick = Find.TickManager.TicksGame;
            }

            // The record is made only on ticks divisible by 250, such as 250 or 500, rather than
            // on every distribution call. With no TickManager the tick is 0, so the call is
            // recorded.
            if (tick % 250 == 0)
            {
                Diagnostics.RecordLimited(
                    "powernet-battery-rng-isolated",
                    8,
                    "Isolated PowerNet battery distribution RNG during multiplayer.",
                    "seed=" + seed + " energyDelta=" + energyDelta);
            }
        }

        public static Exception Finalizer(bool __state, Exception __exception)
        {
            if (__state)
            {
                Rand.PopState();
            }
            return __exception;
        }
    }
}
