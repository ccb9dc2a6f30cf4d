/*
 * Provides the shared helpers for the patch classes. MpState reads the Multiplayer client's
 * IsInMultiplayer flag by reflection, so the game runs whether or not that assembly is loaded.
 * StableSeed builds RNG seeds only from values held alike on every client: thing ID numbers, def
 * name hashes, faction load IDs, the map's uniqueID and the game tick. Prefixes call MpState first
 * and, in multiplayer, pass a StableSeed result to Rand.PushState.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using Verse;

namespace Light.MultiplayerCompatibilityFixPack
{
    public static class MpState
    {
        /// <summary>
        /// Resolved once, when the class is first used. It is null when the Multiplayer assembly is
        /// absent, and then both checks below return false.
        /// </summary>
        private static readonly Type MultiplayerType = AccessTools.TypeByName("Multiplayer.Client.Multiplayer");

        private static readonly PropertyInfo IsInMultiplayerProperty = MultiplayerType == null
            ? null
            : AccessTools.Property(MultiplayerType, "IsInMultiplayer");

        /// <summary>
        /// A missing property, a non-bool value or an exception all count as not in multiplayer. An
        /// exception is logged once under a fixed key rather than on every call.
        /// </summary>
        public static bool IsInMultiplayer()
        {
            if (IsInMultiplayerProperty == null)
            {
                return false;
            }

            try
            {
                var value = IsInMultiplayerProperty.GetValue(null, null);
                return value is bool && (bool)value;
            }
            catch (Exception ex)
            {
                Diagnostics.WarnOnce("mp-state-failed", "[Compatibility Fix Pack] Could not read Multiplayer.IsInMultiplayer: " + ex.GetType().Name);
                return false;
            }
        }

        /// <summary>
        /// Preview generation is blocked in a multiplayer session. When the Multiplayer assembly is
        /// present, it is also blocked once a loaded game has passed tick 0, even outside a
        /// session. With a null TickManager or TicksGame of 0, previews stay allowed.
        /// </summary>
        public static bool ShouldBlockMapPreview()
        {
            if (IsInMultiplayer())
            {
                return true;
            }

            if (MultiplayerType == null)
            {
                return false;
            }

            try
            {
                return Find.TickManager != null && Find.TickManager.TicksGame > 0;
            }
            catch (Exception ex)
            {
                Diagnostics.WarnOnce("mp-map-preview-state-failed", "[Compatibility Fix Pack] Could not read loaded game state for Map Preview guard: " + ex.GetType().Name);
                return false;
            }
        }
    }

    public static class StableSeed
    {
        /// <summary>
        /// The salt is mixed with a fixed constant, then with the pawn's ID number, def name hash,
        /// kind def name hash and faction load ID. A null pawn gives a seed that depends on the
        /// salt alone, and a pawn without a faction uses -1 in place of a load ID.
        /// </summary>
        public static int ForPawn(Pawn pawn, int salt)
        {
            var seed = Gen.HashCombineInt(salt, 0x587A9CD9);
            if (pawn == null)
            {
                return Gen.HashCombineInt(seed, 0);
            }

            seed = Gen.HashCombineInt(seed, pawn.thingIDNumber);
            seed = Gen.HashCombineInt(seed, StableStringHash(pawn.def == null ? null : pawn.def.defName));
            seed = Gen.HashCombineInt(seed, StableStringHash(pawn.kindDef == null ? null : pawn.kindDef.defName));
            seed = Gen.HashCombineInt(seed, pawn.Faction == null ? -1 : pawn.Faction.loadID);
            return seed;
        }

        /// <summary>
        /// Computes hash = hash*33 ^ c from 5381, and unchecked lets the value wrap. For example,
        /// "A" (65) gives 5381*33 = 177573, and 177573 ^ 65 = 177636. Null and empty strings both
        /// give 0.
        /// </summary>
        public static int StableStringHash(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return 0;
            }

            unchecked
            {
                int hash = 5381;
                for (int i = 0; i < value.Length; i++)
                {
                    hash = ((hash << 5) + hash) ^ value[i];
                }
                return hash;
            }
        }

        /// <summary>
        /// A null thing adds nothing here. Masking the date ticks with 0x7fffffff keeps the low 31
        /// bits, so 0x100000005 becomes 5, and a null date adds 0, the same as a date of 0. Mixing
        /// in the tick gives the same thing and pawn a different seed on another tick.
        /// </summary>
        public static int ForThingAndPawn(Thing thing, Pawn pawn, long? fixedDateTicks, int salt)
        {
            var seed = Gen.HashCombineInt(salt, 0x587A9CD9);
            if (thing != null)
            {
                seed = Gen.HashCombineInt(seed, thing.thingIDNumber);
                seed = Gen.HashCombineInt(seed, StableStringHash(thing.def == null ? null : thing.def.defName));
            }
            seed = Gen.HashCombineInt(seed, ForPawn(pawn, 0x0BADF00D));
            seed = Gen.HashCombineInt(seed, fixedDateTicks.HasValue ? (int)(fixedDateTicks.Value & 0x7fffffff) : 0);

            int tick = 0;
            if (Find.TickManager != null)
            {
                tick = Find.TickManager.TicksGame;
            }
            seed = Gen.HashCombineInt(seed, tick);
            return seed;
        }

        /// <summary>
        /// The seed mixes the salt, the raw bits of the energy delta, the tick, the map's uniqueID,
        /// and up to 12 entries each from the battery and transmitter lists. If reading the map
        /// throws, the empty catch leaves the seed unchanged, while a null map or null field adds
        /// 0.
        /// </summary>
        public static int ForPowerNet(object powerNet, float storedEnergyDelta, FieldInfo batteryCompsField, FieldInfo transmittersField, FieldInfo mapField, int salt)
        {
            var seed = Gen.HashCombineInt(salt, 0x587A9CD9);
            seed = Gen.HashCombineInt(seed, FloatBits(storedEnergyDelta));

            int tick = 0;
            if (Find.TickManager != null)
            {
                tick = Find.TickManager.TicksGame;
            }
            seed = Gen.HashCombineInt(seed, tick);

            try
            {
                var map = mapField == null ? null : mapField.GetValue(powerNet) as Map;
                seed = Gen.HashCombineInt(seed, map == null ? 0 : map.uniqueID);
            }
            catch
            {
            }

            seed = Gen.HashCombineInt(seed, SeedFromThingCompList(powerNet, batteryCompsField, 12));
            seed = Gen.HashCombineInt(seed, SeedFromThingCompList(powerNet, transmittersField, 12));
            return seed;
        }

        /// <summary>
        /// Reinterprets the float's IEEE 754 bits as an int, so 1.0f gives 0x3F800000 and close
        /// values still give distinct ints.
        /// </summary>
        private static int FloatBits(float value)
        {
            return BitConverter.ToInt32(BitConverter.GetBytes(value), 0);
        }

        /// <summary>
        /// Each ThingComp adds its parent's ID and def name hash, and any other non-null item adds
        /// its GetHashCode. Null items are counted but add no hash, and the count is mixed in last.
        /// With 20 batteries and maxItems 12, only the first 12 are hashed. Null inputs, a
        /// non-enumerable value or any exception give 0.
        /// </summary>
        private static int SeedFromThingCompList(object instance, FieldInfo field, int maxItems)
        {
            if (instance == null || field == null)
            {
                return 0;
            }

            try
            {
                var list = field.GetValue(instance) as IEnumerable;
                if (list == null)
                {
                    return 0;
                }

                int seed = 0;
                int count = 0;
                foreach (var item in list)
                {
                    var comp = item as ThingComp;
                    if (comp != null && comp.parent != null)
                    {
                        seed = Gen.HashCombineInt(seed, comp.parent.thingIDNumber);
                        seed = Gen.HashCombineInt(seed, StableStringHash(comp.parent.def == null ? null : comp.parent.def.defName));
                    }
                    else if (item != null)
                    {
                        seed = Gen.HashCombineInt(seed, item.GetHashCode());
                    }

                    count++;
                    if (count >= maxItems)
                    {
                        break;
                    }
                }

                seed = Gen.HashCombineInt(seed, count);
                return seed;
            }
            catch
            {
                return 0;
            }
        }
    }
}
