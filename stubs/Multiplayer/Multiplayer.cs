/*
 * Stand-in for the Multiplayer mod (it can't be had here): the session flag, which the host sets,
 * and the desync report, whose Save writes its details to a file and fails as a write does.
 */
using System.IO;
using Verse;

namespace Multiplayer.Client
{
    public static class Multiplayer
    {
        public static bool IsInMultiplayer { get; set; }
    }
}

namespace Multiplayer.Client.Desyncs
{
    public class SaveableDesyncInfo
    {
        private readonly string path;

        public SaveableDesyncInfo(string path)
        {
            this.path = path;
        }

        public string GetDesyncDetails()
        {
            return "Desync report\nTick: " + Find.TickManager.TicksGame + "\nFile: " + path;
        }

        public void Save()
        {
            File.WriteAllText(path, GetDesyncDetails());
        }
    }
}
