/*
 * In multiplayer, the parameterless constructor runs under one fixed seed, so its rolls repeat on
 * every client and every construction. __state pairs the PopState with the PushState even when the
 * constructor throws.
 */
using System;
using Verse;

namespace Light.MultiplayerCompatibilityFixPack
{
    public static class MiliraIncidentCtorPatch
    {
        public static void Prefix(ref bool __state)
        {
            __state = false;
            if (!MpState.IsInMultiplayer())
            {
                return;
            }

            Rand.PushState(0x4D494E45);
            __state = true;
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
