/*
 * Stand-in for the game's RimWorld namespace (the game can't be had here): factions, batteries and
 * a power net whose DistributeEnergyAmongBatteries hands its energy out in four chunks to batteries
 * picked by Rand.
 */
using System.Collections.Generic;
using Verse;

namespace RimWorld
{
    public class Faction
    {
        public int loadID;
    }

    public class CompPowerBattery : ThingComp
    {
        public float storedEnergy;
    }

    public class PowerNet
    {
        public List<CompPowerBattery> batteryComps = new List<CompPowerBattery>();
        public List<ThingComp> transmitters = new List<ThingComp>();
        public Map map;

        public void DistributeEnergyAmongBatteries(float energy)
        {
            for (int chunk = 0; chunk < 4; chunk++)
            {
                batteryComps[Rand.Range(0, batteryComps.Count)].storedEnergy += energy / 4;
            }
        }
    }
}
