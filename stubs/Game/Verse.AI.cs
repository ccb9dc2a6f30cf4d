/*
 * Stand-in for the game's Verse.AI namespace (the game can't be had here): a job that names what it
 * does, and GenAI.CanUseItemForWork answering from its pawn and item, throwing on a null one as
 * the game would.
 */
namespace Verse.AI
{
    public class Job
    {
        public string def;
        public Thing targetA;

        public Job(string def, Thing targetA)
        {
            this.def = def;
            this.targetA = targetA;
        }

        public override string ToString()
        {
            return def + " -> " + targetA.ThingID;
        }
    }

    public static class GenAI
    {
        public static bool CanUseItemForWork(Pawn p, Thing item)
        {
            return item.def != null && p.thingIDNumber != item.thingIDNumber;
        }
    }
}
