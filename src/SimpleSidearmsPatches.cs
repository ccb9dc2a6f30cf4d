/*
 * Both prefixes act only in multiplayer and otherwise return true, leaving the original untouched.
 * The retrieval prefix makes the job giver produce no job. The generation prefix skips sidearm
 * generation, and it looks up the pawn only to describe it in the diagnostic record.
 */
using HarmonyLib;
using Verse;
using Verse.AI;

namespace Light.MultiplayerCompatibilityFixPack
{
    public static class SimpleSidearmsRetrievePatch
    {
        public static bool Prefix(ref Job __result)
        {
            if (!MpState.IsInMultiplayer())
            {
                return true;
            }

            // Setting __result and returning false skips the original, so the caller receives a
            // null job.
            __result = null;
            Diagnostics.RecordLimited(
                "simple-sidearms-retrieve-disabled",
                4,
                "Disabled Simple Sidearms automatic weapon retrieval during multiplayer.",
                "jobResult=null");
            return false;
        }
    }

    public static class SimpleSidearmsPawnGenerationPatch
    {
        public static bool Prefix(object[] __args)
        {
            if (!MpState.IsInMultiplayer())
            {
                return true;
            }

            var pawn = Diagnostics.FindPawn(__args);
            Diagnostics.RecordLimited(
                "simple-sidearms-pawn-generation-disabled",
                12,
                "Skipped Simple Sidearms random sidearm generation for generated pawns during multiplayer.",
                Diagnostics.DescribePawn(pawn));
            return false;
        }
    }
}
