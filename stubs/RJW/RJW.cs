/*
 * Stand-in for the RJW mod (it can't be had here): the pawn generation postfix hands the new pawn
 * to the sexualizer, which rolls and logs the pawn's traits; a null pawn throws the
 * NullReferenceException it causes, and a pawn without a kind def is refused.
 */
using System;
using Verse;

namespace rjw
{
    public static class Patch_PawnGenerator_GenerateNewPawnInternal
    {
        public static void Postfix(Pawn __result)
        {
            Sexualizer.sexualize_pawn(__result);
        }
    }

    public static class Sexualizer
    {
        public static void sexualize_pawn(Pawn pawn)
        {
            string id = pawn.ThingID;
            if (pawn.kindDef == null)
            {
                throw new ArgumentException("pawn " + id + " has no kind def");
            }

            Log.Message("[RJW] " + id + " orientation=" + Rand.Range(0, 7) + " drive=" + Rand.Value);
        }
    }
}
