/*
 * Stand-in for the Rimatomics mod (it can't be had here): a weapons bench whose Tick rolls a
 * research roll and reports it under the bench's ThingID.
 */
using Verse;

namespace Rimatomics
{
    public class Building_WeaponsBench : Thing
    {
        public string report;

        public void Tick()
        {
            float roll = Rand.Value;
            report = ThingID + " rolled " + roll;
        }
    }
}
