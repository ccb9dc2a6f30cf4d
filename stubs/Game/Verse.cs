/*
 * Stand-in for the game's Verse namespace (the game can't be had here): only the types and members
 * that the mod and the other stand-ins use. Log writes to the console, Rand is a seeded generator
 * with a state stack, Find.TickManager is set by the host, and Book.GenerateBook rolls its book's
 * quality and title from Rand.
 */
using System;
using System.Collections.Generic;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartupAttribute : Attribute
    {
    }

    public static class Log
    {
        public static void Message(string text)
        {
            Console.WriteLine(text);
        }

        public static void Warning(string text)
        {
            Console.WriteLine("Warning: " + text);
        }
    }

    public static class Rand
    {
        private static ulong state = (ulong)DateTime.Now.Ticks;
        private static readonly Stack<ulong> States = new Stack<ulong>();

        public static float Value
        {
            get
            {
                // xorshift64*: the top 24 bits of the product give a float in [0, 1).
                state ^= state >> 12;
                state ^= state << 25;
                state ^= state >> 27;
                return ((state * 0x2545F4914F6CDD1DUL) >> 40) / (float)(1 << 24);
            }
        }

        public static int Range(int min, int max)
        {
            return min + (int)(Value * (max - min));
        }

        public static void PushState(int seed)
        {
            States.Push(state);
            state = ((ulong)(uint)seed << 32 | (uint)seed) ^ 0x9E3779B97F4A7C15UL;
        }

        public static void PopState()
        {
            state = States.Pop();
        }
    }

    public static class Gen
    {
        public static int HashCombineInt(int seed, int value)
        {
            return unchecked(seed ^ (value + (int)0x9E3779B9 + (seed << 6) + (seed >> 2)));
        }
    }

    public class TickManager
    {
        public int TicksGame;
    }

    public static class Find
    {
        public static TickManager TickManager { get; set; }
    }

    public class ThingDef
    {
        public string defName;
    }

    public class PawnKindDef
    {
        public string defName;
    }

    public class Thing
    {
        public int thingIDNumber;
        public ThingDef def;

        public string ThingID
        {
            get { return def.defName + thingIDNumber; }
        }
    }

    public class Pawn : Thing
    {
        public PawnKindDef kindDef;

        public RimWorld.Faction Faction { get; set; }
    }

    public class ThingComp
    {
        public Thing parent;
    }

    public class Map
    {
        public int uniqueID;
    }

    public class Book : Thing
    {
        public string title;

        public void GenerateBook(Pawn author, long? fixedDate)
        {
            title = "quality " + Rand.Range(0, 7) + ", subject " + Rand.Range(0, 1000) + ", by " + author.ThingID + " in " + fixedDate;
        }
    }
}
