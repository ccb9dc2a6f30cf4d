/*
 * The first patch is a finalizer that swallows NullReferenceException from the pawn generation
 * postfix in multiplayer. The other two are prefix and finalizer pairs that run the sexualizer
 * under a StableSeed.ForPawn seed sharing one salt. The instance and static paths differ only in
 * how they find the pawn: from the comp's parent or from the argument list. The same pawn
 * therefore gets the same seed by either path.
 */
using System;
using HarmonyLib;
using Verse;

namespace Light.MultiplayerCompatibilityFixPack
{
    public static class RjwNullPawnGuardPatch
    {
        public static Exception Finalizer(Exception __exception)
        {
            if (__exception is NullReferenceException && MpState.IsInMultiplayer())
            {
                Diagnostics.RecordLimited(
                    "rjw-null-pawn-suppressed",
                    8,
                    "Suppressed RJW pawn generation NullReferenceException during multiplayer.",
                    "exception=NullReferenceException");
                // Returning null marks the exception as handled, so the caller carries on as if
                // the postfix had finished. Any other exception type, or any exception outside
                // multiplayer, is rethrown unchanged.
                return null;
            }

            return __exception;
        }
    }

    public static class RjwCompSexualizePatch
    {
        public static void Prefix(object __instance, ref bool __state)
        {
            __state = false;
            if (!MpState.IsInMultiplayer())
            {
                return;
            }

            var pawn = Diagnostics.PawnFromThingComp(__instance);
            int seed = StableSeed.ForPawn(pawn, 0x5A5A5A5A);
            Rand.PushState(seed);
            __state = true;
            Diagnostics.RecordLimited("rjw-sexualizer-rng-isolated", 12, "Isolated RJW pawn sexualizer RNG during multiplayer.", Diagnostics.DescribePawn(pawn) + " seed=" + seed);
        }

        /// <summary>
        /// Pops only when Prefix pushed, which keeps the RNG stack balanced even when Sexualize
        /// throws.
        /// </summary>
        public static Exception Finalizer(bool __state, Exception __exception)
        {
            if (__state)
            {
                Rand.PopState();
            }
            return __exception;
        }
    }

    public static class RjwSexualizerStaticPatch
    {
        public static void Prefix(object[] __args, ref bool __state)
        {
            __state = false;
            if (!MpState.IsInMultiplayer())
            {
                return;
            }

            var pawn = Diagnostics.FindPawn(__args);
            int seed = StableSeed.ForPawn(pawn, 0x5A5A5A5A);
            Rand.PushState(seed);
            __state = true;
            Diagnostics.RecordLimited("rjw-sexualizer-rng-isolated", 12, "Isolated RJW pawn sexualizer RNG during multiplayer.", Diagnostics.DescribePawn(pawn) + " seed=" + seed);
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
