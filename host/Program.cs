/*
 * The host example: plays the game's part for the mod folders named on the command line. It loads
 * each folder's Assemblies/*.dll, sets the Multiplayer stand-in's session flag and the game tick,
 * runs the class constructors of the types marked [StaticConstructorOnStartup] (this starts the
 * mod's Bootstrap), then calls each patched target that is present, twice where a repeat shows
 * seeding, and prints what came back. Last it saves a desync report when Multiplayer is loaded.
 * Usage: Host <modFolder>... [--mp] [--tick N] [--report PATH]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using HarmonyLib;
using RimWorld;
using Verse;

namespace Host
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var folders = new List<string>();
            bool multiplayer = false;
            int tick = 0;
            // Default report path. HostRuns gives each run its own TMPDIR, and on Unix
            // Path.GetTempPath reads TMPDIR, so separate runs don't share this file.
            string report = Path.Combine(Path.GetTempPath(), "desync-report.txt");
            for (int index = 0; index < args.Length; index++)
            {
                if (args[index] == "--mp")
                {
                    multiplayer = true;
                }
                else if (args[index] == "--tick")
                {
                    // Each value flag consumes the next argument through ++index, so the loop
                    // skips over it. A trailing --tick with no value throws
                    // IndexOutOfRangeException, and a non-number makes int.Parse throw
                    // FormatException.
                    tick = int.Parse(args[++index]);
                }
                else if (args[index] == "--report")
                {
                    report = args[++index];
                }
                else
                {
                    // Every other argument is taken as a mod folder, including the "." that
                    // HostRuns passes first.
                    folders.Add(args[index]);
                }
            }

            // Set before any mod assembly loads, so class constructors and every later call read
            // this tick, including the desync report's details.
            Find.TickManager = new TickManager { TicksGame = tick };
            // A mod's assembly that references another mod's finds it among those already loaded.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) => AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(assembly => assembly.GetName().Name == new AssemblyName(e.Name).Name);
            // Folders load in command-line order, and each must contain an Assemblies folder or
            // Directory.GetFiles throws DirectoryNotFoundException. ToList makes every load happen
            // before any type is scanned, so the resolve handler above can find a referenced
            // assembly among those already loaded.
            var loaded = folders
                .SelectMany(folder => Directory.GetFiles(Path.Combine(folder, "Assemblies"), "*.dll"))
                .Select(Assembly.LoadFrom)
                .ToList();
            // The flag has to be set before the class constructors below run, so startup code sees
            // the session state. When no loaded assembly defines the Multiplayer type, ?. skips
            // the call and the flag is left unset.
            AccessTools.TypeByName("Multiplayer.Client.Multiplayer")?.GetProperty("IsInMultiplayer").SetValue(null, multiplayer);
            foreach (var type in loaded.SelectMany(assembly => assembly.GetTypes()))
            {
                // With inherit set to false, only types that carry the attribute themselves count.
                // RunClassConstructor runs a type's static constructor at most once.
                if (type.IsDefined(typeof(StaticConstructorOnStartupAttribute), false))
                {
                    RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                }
            }

            // Pawn 7 with def Human has ThingID "Human7", the name the job tests look for. The
            // kindless pawn has no kind def, so RJW's sexualizer refuses it with
            // ArgumentException.
            var pawn = Make(new Pawn { kindDef = new PawnKindDef { defName = "Colonist" }, Faction = new Faction { loadID = 3 } }, 7, "Human");
            var kindless = Make(new Pawn(), 8, "Human");

            // Each block runs only when some loaded assembly defines the target type, so a mod set
            // that leaves a mod out just has no lines for it.
            if (Has("Rimatomics.Building_WeaponsBench"))
            {
                var bench = Make((Thing)New("Rimatomics.Building_WeaponsBench"), 101, "WeaponsBench");
                // Tick returns nothing, so the roll is read back from the bench's report field. A
                // second, identical tick shows whether the roll is seeded.
                Show("bench tick", () => { Call(bench, "Tick"); return Traverse.Create(bench).Field("report").GetValue(); });
                Show("bench tick again", () => { Call(bench, "Tick"); return Traverse.Create(bench).Field("report").GetValue(); });
                // With a null def, Tick draws Rand.Value and then throws NullReferenceException
                // from ThingID, which is the case RandKept checks.
                var broken = Make((Thing)New("Rimatomics.Building_WeaponsBench"), 102, null);
                Show("caller's Rand kept around a throwing bench tick", () => RandKept(() => Call(broken, "Tick")));
            }

            if (Has("Milira.IncidentWorker_Milian_SmallCluster_SingleTurret"))
            {
                Show("milira worker", () => New("Milira.IncidentWorker_Milian_SmallCluster_SingleTurret"));
                Show("milira worker again", () => New("Milira.IncidentWorker_Milian_SmallCluster_SingleTurret"));
            }

            if (Has("SimpleSidearms.rimworld.JobGiver_RetrieveWeapon"))
            {
                Show("retrieve job", () => Call(New("SimpleSidearms.rimworld.JobGiver_RetrieveWeapon"), "TryGiveJob", pawn));
                Show("retrieve job static", () => CallStatic("SimpleSidearms.rimworld.JobGiver_RetrieveWeapon", "TryGiveJobStatic", pawn, true));
            }

            // The intercept is preferred. The generator is called directly only when the
            // intercept's assembly is absent, as in the Fallbacks run.
            if (Has("PeteTimesSix.SimpleSidearms.Intercepts.PawnGenerator_GenerateGearFor_Postfix"))
            {
                Show("sidearm generation by GenerateGearFor", () => CallStatic("PeteTimesSix.SimpleSidearms.Intercepts.PawnGenerator_GenerateGearFor_Postfix", "GenerateGearFor", pawn));
            }
            else if (Has("SimpleSidearms.rimworld.PawnSidearmsGenerator"))
            {
                Show("sidearm generation by TryGenerateSidearmFor", () => CallStatic("SimpleSidearms.rimworld.PawnSidearmsGenerator", "TryGenerateSidearmFor", pawn));
            }

            if (Has("rjw.Patch_PawnGenerator_GenerateNewPawnInternal"))
            {
                // The cast makes the params array hold one null element. A bare null would be
                // passed as the array itself.
                Show("rjw postfix with null pawn", () => CallStatic("rjw.Patch_PawnGenerator_GenerateNewPawnInternal", "Postfix", (Pawn)null));
                Show("rjw postfix with kindless pawn", () => CallStatic("rjw.Patch_PawnGenerator_GenerateNewPawnInternal", "Postfix", kindless));
            }

            if (Has("rjw.CompRJW"))
            {
                // CompRJW reaches the sexualizer through its parent, so parent must be set before
                // Sexualize. Without RJWComp, sexualize_pawn is called directly in the branch
                // below.
                var comp = (ThingComp)New("rjw.CompRJW");
                comp.parent = pawn;
                Show("rjw sexualize by CompRJW", () => Call(comp, "Sexualize"));
                Show("rjw sexualize by CompRJW again", () => Call(comp, "Sexualize"));
            }
            else if (Has("rjw.Sexualizer"))
            {
                Show("rjw sexualize by sexualize_pawn", () => CallStatic("rjw.Sexualizer", "sexualize_pawn", pawn));
                Show("rjw sexualize by sexualize_pawn again", () => CallStatic("rjw.Sexualizer", "sexualize_pawn", pawn));
            }

            if (Has("MapPreview.MapPreviewGenerator"))
            {
                // Asks for 24 cells, the row length the tests match with their regex.
                Show("map preview", () => Call(New("MapPreview.MapPreviewGenerator"), "GeneratePreview", 24));
            }

            // Both books get the same author and date, so any difference between their titles
            // comes from the book itself.
            var book = Make(new Book(), 301, "TextBook");
            var otherBook = Make(new Book(), 302, "TextBook");
            Show("book", () => { Call(book, "GenerateBook", pawn, (long?)123456L); return book.title; });
            Show("book again", () => { Call(book, "GenerateBook", pawn, (long?)123456L); return book.title; });
            Show("other book", () => { Call(otherBook, "GenerateBook", pawn, (long?)123456L); return otherBook.title; });

            // With two arguments, null is the item. Unpatched, item.def throws
            // NullReferenceException.
            Show("can use null item", () => CallStatic("Verse.AI.GenAI", "CanUseItemForWork", pawn, null));
            Show("can use item", () => CallStatic("Verse.AI.GenAI", "CanUseItemForWork", pawn, book));

            // A fresh net each time starts every battery at zero. Distribute hands out 100 in four
            // chunks of 25, so the three batteries print something like "50 25 25", always summing
            // to 100.
            Show("power net", () => Distribute(MakePowerNet()));
            Show("power net again", () => Distribute(MakePowerNet()));

            // Runs only with Multiplayer loaded. The second save targets a folder that is never
            // created, so File.WriteAllText throws DirectoryNotFoundException and Show prints it.
            if (Has("Multiplayer.Client.Desyncs.SaveableDesyncInfo"))
            {
                Show("desync save", () => { Call(New("Multiplayer.Client.Desyncs.SaveableDesyncInfo", report), "Save"); return "saved " + report; });
                var unwritable = Path.Combine(report + ".missing", "report.txt");
                Show("desync save to a missing folder", () => { Call(New("Multiplayer.Client.Desyncs.SaveableDesyncInfo", unwritable), "Save"); return "saved " + unwritable; });
            }
        }

        private static bool Has(string typeName)
        {
            // AccessTools.TypeByName searches the loaded assemblies and gives null when no type
            // has this full name.
            return AccessTools.TypeByName(typeName) != null;
        }

        private static object New(string typeName, params object[] args)
        {
            // Activator picks the constructor matching args. Callers check Has first, since a null
            // type makes CreateInstance throw.
            return Activator.CreateInstance(AccessTools.TypeByName(typeName), args);
        }

        private static T Make<T>(T thing, int id, string defName) where T : Thing
        {
            thing.thingIDNumber = id;
            // A null defName leaves def null, which makes ThingID throw when it is read.
            thing.def = defName == null ? null : new ThingDef { defName = defName };
            return thing;
        }

        /// <summary>
        /// Calls through reflection, as the game's own callers reach the patched code, and lets the
        /// target's own exception through.
        /// </summary>
        private static object Call(object instance, string method, params object[] args)
        {
            return Invoke(instance.GetType(), instance, method, args);
        }

        private static object CallStatic(string typeName, string method, params object[] args)
        {
            return Invoke(AccessTools.TypeByName(typeName), null, method, args);
        }

        private static object Invoke(Type type, object instance, string method, object[] args)
        {
            try
            {
                // AccessTools.Method finds the method by name, public or not.
                return AccessTools.Method(type, method).Invoke(instance, args);
            }
            catch (TargetInvocationException ex)
            {
                // Rethrowing the inner exception keeps its type and stack trace, so Show reports,
                // for example, NullReferenceException rather than TargetInvocationException. The
                // throw after it never runs; C# needs the catch block not to fall through.
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        /// <summary>
        /// Prints one "label: result" line in the format HostRuns.Line reads back. A null result
        /// prints "null", and an exception prints "threw " with its type name, so one failing
        /// target doesn't stop the rest.
        /// </summary>
        private static void Show(string label, Func<object> call)
        {
            string result;
            try
            {
                result = call()?.ToString() ?? "null";
            }
            catch (Exception ex)
            {
                result = "threw " + ex.GetType().Name;
            }
            Console.WriteLine(label + ": " + result);
        }

        /// <summary>
        /// Whether the caller's Rand sequence goes on after the call as it would have without it.
        /// </summary>
        private static bool RandKept(Action call)
        {
            // First reads the value that seed 42 gives first, then restores the host's own state.
            Rand.PushState(42);
            float expected = Rand.Value;
            Rand.PopState();
            // Restarts the same seed, runs the call and reads the next value, swallowing any
            // exception so a throwing call can still be checked. If the call drew from Rand and
            // left that state in place, this is a later draw and the result is False. It is True
            // when the call drew nothing or restored the caller's state.
            Rand.PushState(42);
            try
            {
                call();
            }
            catch (Exception)
            {
            }
            float actual = Rand.Value;
            Rand.PopState();
            return expected == actual;
        }

        private static PowerNet MakePowerNet()
        {
            // The net has three batteries with IDs 401 to 403, one conduit with ID 410, and a map
            // with ID 1.
            var net = new PowerNet { map = new Map { uniqueID = 1 } };
            for (int id = 401; id < 404; id++)
            {
                net.batteryComps.Add(new CompPowerBattery { parent = Make(new Thing(), id, "Battery") });
            }
            net.transmitters.Add(new ThingComp { parent = Make(new Thing(), 410, "PowerConduit") });
            return net;
        }

        private static string Distribute(PowerNet net)
        {
            Call(net, "DistributeEnergyAmongBatteries", 100f);
            // Stored energies are joined in list order, separated by spaces.
            return string.Join(" ", net.batteryComps.Select(battery => battery.storedEnergy));
        }
    }
}
