/*
 * Stand-in for the Milira mod (it can't be had here): an incident worker whose constructor rolls
 * its points and delay.
 */
using Verse;

namespace Milira
{
    public class IncidentWorker_Milian_SmallCluster_SingleTurret
    {
        public int points;
        public int delayTicks;

        public IncidentWorker_Milian_SmallCluster_SingleTurret()
        {
            points = Rand.Range(100, 1000);
            delayTicks = Rand.Range(0, 2500);
        }

        public override string ToString()
        {
            return "points=" + points + " delayTicks=" + delayTicks;
        }
    }
}
