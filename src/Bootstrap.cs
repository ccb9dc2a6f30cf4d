/*
 * Registers the compatibility patches once at game startup. The static constructor creates one
 * Harmony instance and passes it to each Patch* method in turn. Each method looks up its target
 * type and member by name through AccessTools. When the target mod is not loaded, the lookup
 * yields null, Diagnostics.WarnMissing is called and that method returns without patching. When a
 * target is found, it is patched with prefixes and finalizers from the patch classes and reported
 * through Diagnostics.Applied. The Method helper turns a patch class and method name into the
 * HarmonyMethod that Harmony.Patch expects.
 */
using System;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;

namespace Light.MultiplayerCompatibilityFixPack
{
    /// <summary>
    /// StaticConstructorOnStartup makes the game run the static constructor below during startup,
    /// and that call is what applies every patch in this class.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class Bootstrap
    {
        static Bootstrap()
        {
            // Every Patch* method below receives this same instance, so all patches from this
            // assembly share one Harmony ID.
            var harmony = new Harmony("light.mpdesyncfix");
            Log.Message("[Compatibility Fix Pack] Loading. Save cleanup is diagnostic only; unresolved references and missing think nodes are not automatically modified.");

            // Each call handles its own missing target by warning and returning, so an absent mod
            // only skips its own patch while the following calls still run.
            PatchRimatomicsWeaponsBench(harmony);
            PatchMiliraIncidentConstructor(harmony);
            PatchSimpleSidearmsRetrieve(harmony);
            PatchSimpleSidearmsPawnGeneration(harmony);
            PatchRjwNullPawnGuard(harmony);
            PatchRjwSexualizer(harmony);
            PatchMapPreview(harmony);
            PatchBookGeneration(harmony);
            PatchGenAINullWorkItemGuard(harmony);
            PatchPowerNetBatteryDistribution(harmony);
            PatchMultiplayerDesyncDiagnostics(harmony);

            Log.Message("[Compatibility Fix Pack] Loaded. Desync diagnostics will dump patch counters and recent guarded events when Multiplayer saves a desync.");
        }

        /// <summary>
        /// The prefix pushes a seeded RNG state and the finalizer pops it. Harmony runs finalizers
        /// even when the original throws, so the push and pop stay paired if Tick fails.
        /// </summary>
        private static void PatchRimatomicsWeaponsBench(Harmony harmony)
        {
            var type = AccessTools.TypeByName("Rimatomics.Building_WeaponsBench");
            // The ternary skips the member lookup when the type lookup already returned null,
            // leaving method null for the check below.
            var method = type == null ? null : AccessTools.Method(type, "Tick");
            if (method == null)
            {
                Diagnostics.WarnMissing("Rimatomics.Building_WeaponsBench.Tick");
                return;
            }

            harmony.Patch(
                method,
                prefix: Method(typeof(RimatomicsWeaponsBenchPatch), nameof(RimatomicsWeaponsBenchPatch.Prefix)),
                finalizer: Method(typeof(RimatomicsWeaponsBenchPatch), nameof(RimatomicsWeaponsBenchPatch.Finalizer)));
            Diagnostics.Applied("Rimatomics.Building_WeaponsBench.Tick");
        }

        private static void PatchMiliraIncidentConstructor(Harmony harmony)
        {
            var type = AccessTools.TypeByName("Milira.IncidentWorker_Milian_SmallCluster_SingleTurret");
            // The empty parameter list selects only the parameterless constructor. The false
            // argument asks AccessTools for an instance constructor, not the static one.
            var ctor = type == null ? null : AccessTools.Constructor(type, Type.EmptyTypes, false);
            if (ctor == null)
            {
                Diagnostics.WarnMissing("Milira.IncidentWorker_Milian_SmallCluster_SingleTurret..ctor");
                return;
            }

            harmony.Patch(
                ctor,
                prefix: Method(typeof(MiliraIncidentCtorPatch), nameof(MiliraIncidentCtorPatch.Prefix)),
                finalizer: Method(typeof(MiliraIncidentCtorPatch), nameof(MiliraIncidentCtorPatch.Finalizer)));
            Diagnostics.Applied("Milira.IncidentWorker_Milian_SmallCluster_SingleTurret..ctor");
        }

        /// <summary>
        /// Both retrieval entry points get the same prefix. Each is looked up, patched and reported
        /// on its own, so finding only one of them still patches that one.
        /// </summary>
        private static void PatchSimpleSidearmsRetrieve(Harmony harmony)
        {
            var type = AccessTools.TypeByName("SimpleSidearms.rimworld.JobGiver_RetrieveWeapon");
            if (type == null)
            {
                Diagnostics.WarnMissing("SimpleSidearms.rimworld.JobGiver_RetrieveWeapon");
                return;
            }

            // Exact parameter lists are used, so overloads with other signatures are not matched
            // and are reported as missing.
            var tryGiveJob = AccessTools.Method(type, "TryGiveJob", new Type[] { typeof(Pawn) });
            var tryGiveJobStatic = AccessTools.Method(type, "TryGiveJobStatic", new Type[] { typeof(Pawn), typeof(bool) });
            var prefix = Method(typeof(SimpleSidearmsRetrievePatch), nameof(SimpleSidearmsRetrievePatch.Prefix));

            if (tryGiveJob != null)
            {
                harmony.Patch(tryGiveJob, prefix: prefix);
                Diagnostics.Applied("SimpleSidearms.rimworld.JobGiver_RetrieveWeapon.TryGiveJob");
            }
            else
            {
                Diagnostics.WarnMissing("SimpleSidearms.rimworld.JobGiver_RetrieveWeapon.TryGiveJob");
            }

            if (tryGiveJobStatic != null)
            {
                harmony.Patch(tryGiveJobStatic, prefix: prefix);
                Diagnostics.Applied("SimpleSidearms.rimworld.JobGiver_RetrieveWeapon.TryGiveJobStatic");
            }
            else
            {
                Diagnostics.WarnMissing("SimpleSidearms.rimworld.JobGiver_RetrieveWeapon.TryGiveJobStatic");
            }
        }

        /// <summary>
        /// The GenerateGearFor method is tried first and the method returns right after patching
        /// it. TryGenerateSidearmFor is therefore patched only when GenerateGearFor is not found,
        /// and both paths use the same skipping prefix.
        /// </summary>
        private static void PatchSimpleSidearmsPawnGeneration(Harmony harmony)
        {
            var postfixType = AccessTools.TypeByName("PeteTimesSix.SimpleSidearms.Intercepts.PawnGenerator_GenerateGearFor_Postfix");
            var gearMethod = postfixType == null ? null : AccessTools.Method(postfixType, "GenerateGearFor");
            if (gearMethod != null)
            {
                harmony.Patch(
                    gearMethod,
                    prefix: Method(typeof(SimpleSidearmsPawnGenerationPatch), nameof(SimpleSidearmsPawnGenerationPatch.Prefix)));
                Diagnostics.Applied("PeteTimesSix.SimpleSidearms.Intercepts.PawnGenerator_GenerateGearFor_Postfix.GenerateGearFor");
                return;
            }
            else
            {
                Diagnostics.WarnMissing("PeteTimesSix.SimpleSidearms.Intercepts.PawnGenerator_GenerateGearFor_Postfix.GenerateGearFor");
            }

            var directType = AccessTools.TypeByName("SimpleSidearms.rimworld.PawnSidearmsGenerator");
            var directMethod = directType == null ? null : AccessTools.Method(directType, "TryGenerateSidearmFor");
            if (directMethod != null)
            {
                harmony.Patch(
                    directMethod,
                    prefix: Method(typeof(SimpleSidearmsPawnGenerationPatch), nameof(SimpleSidearmsPawnGenerationPatch.Prefix)));
                Diagnostics.Applied("SimpleSidearms.rimworld.PawnSidearmsGenerator.TryGenerateSidearmFor");
            }
            else
            {
                Diagnostics.WarnMissing("SimpleSidearms.rimworld.PawnSidearmsGenerator.TryGenerateSidearmFor");
            }
        }

        /// <summary>
        /// Only a finalizer is attached here. It runs after the Postfix method finishes or throws,
        /// which is where the NullReferenceException can be swallowed.
        /// </summary>
        private static void PatchRjwNullPawnGuard(Harmony harmony)
        {
            var type = AccessTools.TypeByName("rjw.Patch_PawnGenerator_GenerateNewPawnInternal");
            var method = type == null ? null : AccessTools.Method(type, "Postfix");
            if (method == null)
            {
                Diagnostics.WarnMissing("rjw.Patch_PawnGenerator_GenerateNewPawnInternal.Postfix");
                return;
            }

            harmony.Patch(
                method,
                finalizer: Method(typeof(RjwNullPawnGuardPatch), nameof(RjwNullPawnGuardPatch.Finalizer)));
            Diagnostics.Applied("rjw.Patch_PawnGenerator_GenerateNewPawnInternal.Postfix");
        }

        /// <summary>
        /// This follows the same fallback order as the sidearm generation patch: CompRJW.Sexualize
        /// is preferred and returns early. Sexualizer.sexualize_pawn is patched only when Sexualize
        /// is missing.
        /// </summary>
        private static void PatchRjwSexualizer(Harmony harmony)
        {
            var compRjwType = AccessTools.TypeByName("rjw.CompRJW");
            var sexualizeMethod = compRjwType == null ? null : AccessTools.Method(compRjwType, "Sexualize");
            if (sexualizeMethod != null)
            {
                harmony.Patch(
                    sexualizeMethod,
                    prefix: Method(typeof(RjwCompSexualizePatch), nameof(RjwCompSexualizePatch.Prefix)),
                    finalizer: Method(typeof(RjwCompSexualizePatch), nameof(RjwCompSexualizePatch.Finalizer)));
                Diagnostics.Applied("rjw.CompRJW.Sexualize");
                return;
            }
            else
            {
                Diagnostics.WarnMissing("rjw.CompRJW.Sexualize");
            }

            var sexualizerType = AccessTools.TypeByName("rjw.Sexualizer");
            var sexualizePawn = sexualizerType == null ? null : AccessTools.Method(sexualizerType, "sexualize_pawn");
            if (sexualizePawn != null)
            {
                harmony.Patch(
                    sexualizePawn,
                    prefix: Method(typeof(RjwSexualizerStaticPatch), nameof(RjwSexualizerStaticPatch.Prefix)),
                    finalizer: Method(typeof(RjwSexualizerStaticPatch), nameof(RjwSexualizerStaticPatch.Finalizer)));
                Diagnostics.Applied("rjw.Sexualizer.sexualize_pawn");
            }
            else
            {
                Diagnostics.WarnMissing("rjw.Sexualizer.sexualize_pawn");
            }
        }

        /// <summary>
        /// Every method declared directly on MapPreviewGenerator whose name matches a candidate
        /// gets the same prefix. This includes all overloads, static or instance, public or not.
        /// </summary>
        private static void PatchMapPreview(Harmony harmony)
        {
            var type = AccessTools.TypeByName("MapPreview.MapPreviewGenerator");
            if (type == null)
            {
                Diagnostics.WarnMissing("MapPreview.MapPreviewGenerator");
                return;
            }

            var candidateNames = new[]
            {
                "DoThreadWork",
                "GeneratePreview",
                "GenerateContentsIntoPreview"
            };

            // patched counts methods rather than names, so two overloads of GeneratePreview add 2.
            // It stays 0 only when no candidate name exists at all, which produces one combined
            // warning.
            int patched = 0;
            foreach (var name in candidateNames)
            {
                // DeclaredOnly leaves inherited methods out. The same list is fetched again for
                // each candidate name.
                var methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                foreach (var method in methods)
                {
                    if (method.Name != name)
                    {
                        continue;
                    }

                    harmony.Patch(
                        method,
                        prefix: Method(typeof(MapPreviewGuardPatch), nameof(MapPreviewGuardPatch.Prefix)));
                    Diagnostics.Applied("MapPreview.MapPreviewGenerator." + name);
                    patched++;
                }
            }

            if (patched == 0)
            {
                Diagnostics.WarnMissing("MapPreview.MapPreviewGenerator.DoThreadWork/GeneratePreview/GenerateContentsIntoPreview");
            }
        }

        /// <summary>
        /// The exact GenerateBook(Pawn, long?) overload is looked up first. If that signature is
        /// not found, the first instance method named GenerateBook that takes two parameters is
        /// used, whatever their types.
        /// </summary>
        private static void PatchBookGeneration(Harmony harmony)
        {
            var type = AccessTools.TypeByName("Verse.Book");
            MethodInfo method = null;
            if (type != null)
            {
                method = AccessTools.Method(type, "GenerateBook", new Type[] { typeof(Pawn), typeof(long?) });
                if (method == null)
                {
                    // Static is not among the flags, so a static GenerateBook is never picked.
                    // When several two-parameter overloads exist, the order GetMethods returns
                    // decides which one wins.
                    foreach (var candidate in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (candidate.Name != "GenerateBook")
                        {
                            continue;
                        }

                        if (candidate.GetParameters().Length == 2)
                        {
                            method = candidate;
                            break;
                        }
                    }
                }
            }

            if (method == null)
            {
                Diagnostics.WarnMissing("Verse.Book.GenerateBook");
                return;
            }

            harmony.Patch(
                method,
                prefix: Method(typeof(BookGenerationPatch), nameof(BookGenerationPatch.Prefix)),
                finalizer: Method(typeof(BookGenerationPatch), nameof(BookGenerationPatch.Finalizer)));
            Diagnostics.Applied("Verse.Book.GenerateBook");
        }

        /// <summary>
        /// The prefix runs before CanUseItemForWork(Pawn, Thing) and can return false itself when
        /// either argument is null, so the original never sees a null.
        /// </summary>
        private static void PatchGenAINullWorkItemGuard(Harmony harmony)
        {
            var type = AccessTools.TypeByName("Verse.AI.GenAI");
            var method = type == null ? null : AccessTools.Method(type, "CanUseItemForWork", new Type[] { typeof(Pawn), typeof(Thing) });
            if (method == null)
            {
                Diagnostics.WarnMissing("Verse.AI.GenAI.CanUseItemForWork");
                return;
            }

            harmony.Patch(
                method,
                prefix: Method(typeof(GenAINullWorkItemGuardPatch), nameof(GenAINullWorkItemGuardPatch.Prefix)));
            Diagnostics.Applied("Verse.AI.GenAI.CanUseItemForWork");
        }

        /// <summary>
        /// Only the overload taking a single float is patched. The prefix reads that float from the
        /// argument array to build the seed.
        /// </summary>
        private static void PatchPowerNetBatteryDistribution(Harmony harmony)
        {
            var type = AccessTools.TypeByName("RimWorld.PowerNet");
            var method = type == null ? null : AccessTools.Method(type, "DistributeEnergyAmongBatteries", new Type[] { typeof(float) });
            if (method == null)
            {
                Diagnostics.WarnMissing("RimWorld.PowerNet.DistributeEnergyAmongBatteries");
                return;
            }

            harmony.Patch(
                method,
                prefix: Method(typeof(PowerNetBatteryDistributionPatch), nameof(PowerNetBatteryDistributionPatch.Prefix)),
                finalizer: Method(typeof(PowerNetBatteryDistributionPatch), nameof(PowerNetBatteryDistributionPatch.Finalizer)));
            Diagnostics.Applied("RimWorld.PowerNet.DistributeEnergyAmongBatteries");
        }

        /// <summary>
        /// The prefix and finalizer wrap SaveableDesyncInfo.Save. An entry is logged whenever a
        /// desync report starts saving, and another one if saving throws.
        /// </summary>
        private static void PatchMultiplayerDesyncDiagnostics(Harmony harmony)
        {
            var type = AccessTools.TypeByName("Multiplayer.Client.Desyncs.SaveableDesyncInfo");
            var method = type == null ? null : AccessTools.Method(type, "Save");
            if (method == null)
            {
                Diagnostics.WarnMissing("Multiplayer.Client.Desyncs.SaveableDesyncInfo.Save");
                return;
            }

            harmony.Patch(
                method,
                prefix: Method(typeof(MpDesyncSaveDiagnosticsPatch), nameof(MpDesyncSaveDiagnosticsPatch.Prefix)),
                finalizer: Method(typeof(MpDesyncSaveDiagnosticsPatch), nameof(MpDesyncSaveDiagnosticsPatch.Finalizer)));
            Diagnostics.Applied("Multiplayer.Client.Desyncs.SaveableDesyncInfo.Save");
        }

        /// <summary>
        /// The lookup resolves a patch method by name on one of this assembly's patch classes. The
        /// callers pass the name with nameof, so renaming a patch method fails at compile time
        /// instead of reaching AccessTools as an unknown name.
        /// </summary>
        private static HarmonyMethod Method(Type type, string name)
        {
            return new HarmonyMethod(AccessTools.Method(type, name));
        }
    }
}
