/*
 * Stand-in for Simple Sidearms' pawn generation intercept (it can't be had here), in an assembly
 * of its own: after the game generates a pawn's gear, it generates the pawn's sidearm.
 */
using SimpleSidearms.rimworld;
using Verse;

namespace PeteTimesSix.SimpleSidearms.Intercepts
{
    public static class PawnGenerator_GenerateGearFor_Postfix
    {
        public static void GenerateGearFor(Pawn pawn)
        {
            PawnSidearmsGenerator.TryGenerateSidearmFor(pawn);
        }
    }
}
