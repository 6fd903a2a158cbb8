// Stand-in for the host game (namespaces Verse and Verse.AI): only the members the mod's two parts
// call, written from their callers, so that the mod builds and runs without the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartupAttribute : Attribute { }

    public enum ProgramState { Entry, Playing }

    public static class Current
    {
        public static ProgramState ProgramState;
    }

    public static class Find
    {
        public static Map CurrentMap;
        public static TickManager TickManager = new TickManager();
        public static MusicManagerPlay MusicManagerPlay;
    }

    public class TickManager
    {
        public int TicksGame;
    }

    public class Map
    {
        public GameConditionManager gameConditionManager = new GameConditionManager();
        public WeatherManager weatherManager = new WeatherManager();
        public DangerWatcher dangerWatcher = new DangerWatcher();
    }

    public class WeatherManager
    {
        public WeatherDef curWeather = new WeatherDef();
        public int curWeatherAge;
    }

    public class Def
    {
        public string defName;
    }

    public class SongDef : Def { }

    public class WeatherDef : Def
    {
        public float rainRate;
    }

    public class LetterDef : Def { }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defs = new List<T>();

        public static IEnumerable<T> AllDefs => defs;

        /// <summary>How the host adds a def it loaded.</summary>
        public static void Add(T def) => defs.Add(def);

        public static T GetNamed(string defName, bool errorOnFail = true)
        {
            T def = defs.FirstOrDefault(d => d.defName == defName);
            if (def == null && errorOnFail)
            {
                Log.Error("Failed to find " + typeof(T).Name + " named " + defName);
            }
            return def;
        }
    }

    public class MusicManagerPlay
    {
        /// <summary>The song playing; null when none is.</summary>
        public SongDef currentSong;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MusicUpdate()
        {
            if (currentSong == null)
            {
                StartNewSong(ChooseNextSong());
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private SongDef ChooseNextSong() => DefDatabase<SongDef>.AllDefs.RandomElementByWeight(song => 1f);

        private void StartNewSong(SongDef song)
        {
            currentSong = song;
            Log.Message("Now playing " + song?.defName);
        }
    }

    public class Pawn
    {
        public Faction Faction;
        public bool IsColonist;

        /// <summary>
        /// Kill does nothing in this stub, unlike the game, where it kills the pawn.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Kill() { }
    }

    public class Letter
    {
        public LetterDef def;
    }

    public class LetterStack
    {
        /// <summary>
        /// ReceiveLetter ignores its letter in this stub, unlike the game, which adds it to the
        /// letter stack.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveLetter(Letter let, string debugInfo = null) { }
    }

    public static class Log
    {
        public static void Message(string text) => Console.WriteLine(text);

        public static void Error(string text) => Console.Error.WriteLine(text);
    }

    public static class GenCollection
    {
        private static readonly Random random = new Random();

        public static T RandomElementByWeight<T>(this IEnumerable<T> source, Func<T, float> weightSelector)
        {
            List<T> items = source.ToList();
            float roll = (float)random.NextDouble() * items.Sum(weightSelector);
            foreach (T item in items)
            {
                roll -= weightSelector(item);
                if (roll < 0f)
                {
                    return item;
                }
            }
            return items.LastOrDefault();
        }
    }
}

namespace Verse.AI
{
    public class MentalStateHandler
    {
        private readonly Pawn pawn;

        public MentalStateHandler(Pawn pawn)
        {
            this.pawn = pawn;
        }

        /// <summary>
        /// Here it takes no mental state and returns true without changing the pawn, unlike the
        /// game's, which starts a given state and can fail.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryStartMentalState() => true;
    }
}
