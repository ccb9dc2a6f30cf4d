/*
 * In multiplayer, pushes a seed built from the bench's ID number, the current tick and a fixed
 * constant before Tick runs, and pops it afterwards. __state is true only when a push happened, so
 * the finalizer never pops a state it did not push.
 */
using System;
using Verse;

namespace Light.MultiplayerCompatibilityFixPack
{
    public static class RimatomicsWeaponsBenchPatch
    {
        public static void Prefix(object __instance, ref bool __state)
        {
            __state = false;
            if (!MpState.IsInMultiplayer())
            {
                return;
            }

            var thing = __instance as Thing;
            if (thing == null)
            {
                return;
            }

            int tick = 0;
            if (Find.TickManager != null)
            {
                tick = Find.TickManager.TicksGame;
            }

            var seed = Gen.HashCombineInt(thing.thingIDNumber, tick);
            seed = Gen.HashCombineInt(seed, 0x6a09e667);
            Rand.PushState(seed);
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
