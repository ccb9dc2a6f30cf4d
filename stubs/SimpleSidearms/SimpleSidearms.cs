/*
 * Stand-in for the Simple Sidearms mod (it can't be had here): a job giver that hands a pawn a
 * retrieval job, and a generator that gives a pawn a sidearm picked by Rand.
 */
using Verse;
using Verse.AI;

namespace SimpleSidearms.rimworld
{
    public class JobGiver_RetrieveWeapon
    {
        public Job TryGiveJob(Pawn pawn)
        {
            return TryGiveJobStatic(pawn, false);
        }

        public static Job TryGiveJobStatic(Pawn pawn, bool inCombat)
        {
            return new Job(inCombat ? "RetrieveWeaponInCombat" : "RetrieveWeapon", pawn);
        }
    }

    public static class PawnSidearmsGenerator
    {
        private static readonly string[] Sidearms = { "Knife", "Pistol", "Club" };

        public static bool TryGenerateSidearmFor(Pawn pawn)
        {
            Log.Message("[Simple Sidearms] Generated sidearm " + Sidearms[Rand.Range(0, Sidearms.Length)] + " for " + pawn.ThingID);
            return true;
        }
    }
}
