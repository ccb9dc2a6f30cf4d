/*
 * Runs the host example once per mod set and keeps its output, as the README starts it: the mod
 * folder first, then the stand-ins' mod folders. Lines read back are the host's "label: result".
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Light.MultiplayerCompatibilityFixPack.Tests
{
    public static class HostRuns
    {
        public static readonly string Root = FindRoot();
        private static readonly string[] AllMods = { "Multiplayer", "Rimatomics", "Milira", "SimpleSidearms", "SimpleSidearmsIntercepts", "RJW", "RJWComp", "MapPreview" };
        private static readonly ConcurrentDictionary<string, string> Outputs = new ConcurrentDictionary<string, string>();

        /// <summary>Every mod, in a multiplayer session at tick 500.</summary>
        public static string Multiplayer => Run("--mp --tick 500");

        /// <summary>Every mod, outside a session at tick 0.</summary>
        public static string Offline => Run("--tick 0");

        /// <summary>Without Rimatomics and the preferred Simple Sidearms and RJW assemblies, in a session at tick 600.</summary>
        public static string Fallbacks => Run("--mp --tick 600", "Rimatomics", "SimpleSidearmsIntercepts", "RJWComp");

        public static string Run(string options, params string[] leftOut)
        {
            var folders = AllMods.Except(leftOut).Select(mod => Path.Combine("stubs", mod));
            var arguments = "\"" + Path.Combine(Root, "host", "bin", new DirectoryInfo(AppContext.BaseDirectory).Name, "Host.dll") + "\" . " + string.Join(" ", folders) + " " + options;
            return Outputs.GetOrAdd(arguments, _ =>
            {
                var start = new ProcessStartInfo("dotnet", arguments) { WorkingDirectory = Root, RedirectStandardOutput = true };
                start.Environment["TMPDIR"] = Directory.CreateTempSubdirectory().FullName;
                using var process = Process.Start(start);
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            });
        }

        public static string Line(string output, string label)
        {
            var match = Regex.Match(output, "^" + Regex.Escape(label) + ": (.*)$", RegexOptions.Multiline);
            return match.Success ? match.Groups[1].Value.TrimEnd('\r') : "(no line " + label + ")";
        }

        private static string FindRoot()
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "MultiplayerCompatibilityFixPack.slnx")))
            {
                directory = directory.Parent;
            }
            return directory.FullName;
        }
    }
}
