// Does the host game's part for the mod on the stand-in in stubs/: loads the mod's songs and
// assemblies, runs its startup classes, then drives the host from typed lines.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using RimWorld;
using Verse;
using Verse.AI;

namespace MyMusicMod.Example
{
    public static class Program
    {
        /// <summary>
        /// Returned by Run for an unknown command, a missing word, a choice word outside its pair
        /// or a number that does not parse, so it doubles as the error reply.
        /// </summary>
        public const string Usage = "usage: entry | playing | update | end | fallout on|off | rain on <tick> <age> | rain off"
            + " | danger deadly|none | kill colonist|other | letter <defName> | incident <category> ran|failed | break colonist|other";

        /// <summary>
        /// One map is shared by every command: fallout, rain and danger set on it persist between
        /// lines, and entry only detaches it from Find.CurrentMap without clearing them.
        /// </summary>
        private static readonly Map map = new Map();

        /// <summary>
        /// Load must run before the first line so the songs and the mod's startup code are in
        /// place; the loop ends when input ends and ReadLine gives null.
        /// </summary>
        public static void Main()
        {
            Load();
            Console.WriteLine(Usage);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine(Run(line));
            }
        }

        /// <summary>Loads the mod from the folder above this program that holds About/.</summary>
        public static void Load()
        {
            // Climbs from the program's folder one parent at a time and stops at the first folder
            // holding About, which is taken as the mod root with Defs and Assemblies beside it.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "About")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            foreach (string file in Directory.GetFiles(Path.Combine(root, "Defs"), "*.xml"))
            {
                var doc = new XmlDocument();
                doc.Load(file);
                // Only the defName of each SongDef directly under a Defs root is kept; every other
                // field in the files is ignored.
                foreach (XmlNode name in doc.SelectNodes("/Defs/SongDef/defName"))
                {
                    DefDatabase<SongDef>.Add(new SongDef { defName = name.InnerText });
                }
            }
            // Songs are registered before any mod code runs, so a startup class that looks a song
            // up by name finds it. Only files whose names end in _MyMusicMod.dll load, and each
            // type marked with the startup attribute has its static constructor forced to run.
            foreach (string file in Directory.GetFiles(Path.Combine(root, "Assemblies"), "*_MyMusicMod.dll"))
            {
                foreach (Type type in Assembly.LoadFrom(file).GetTypes().Where(t => t.IsDefined(typeof(StaticConstructorOnStartupAttribute))))
                {
                    RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                }
            }
            // The music manager and the Entry state are set after the startup classes ran, so the
            // first line starts in Entry with no song chosen.
            Find.MusicManagerPlay = new MusicManagerPlay();
            Current.ProgramState = ProgramState.Entry;
        }

        /// <summary>Runs one typed line and tells the song playing after it, or the usage line.</summary>
        public static string Run(string line)
        {
            // Splitting drops repeated spaces; an empty line gives no words, so words[0] throws
            // IndexOutOfRangeException and the usage line comes back.
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (words[0])
                {
                    case "entry":
                        Current.ProgramState = ProgramState.Entry;
                        Find.CurrentMap = null;
                        break;
                    case "playing":
                        Current.ProgramState = ProgramState.Playing;
                        Find.CurrentMap = map;
                        break;
                    case "update":
                        Find.MusicManagerPlay.MusicUpdate();
                        break;
                    case "end":
                        Find.MusicManagerPlay.currentSong = null;
                        break;
                    case "fallout":
                        // Removing first keeps at most one fallout entry, so repeating fallout on
                        // adds no duplicate.
                        map.gameConditionManager.activeConditions.Remove(GameConditionDefOf.ToxicFallout);
                        if (Is(words[1], "on", "off"))
                        {
                            map.gameConditionManager.activeConditions.Add(GameConditionDefOf.ToxicFallout);
                        }
                        break;
                    case "rain":
                        bool raining = Is(words[1], "on", "off");
                        if (raining)
                        {
                            // For rain on 10000 2500 the game tick becomes 10000 and the weather's
                            // age 2500; rain off sets only the rain rate to 0 and leaves tick and
                            // age as they were.
                            Find.TickManager.TicksGame = int.Parse(words[2]);
                            map.weatherManager.curWeatherAge = int.Parse(words[3]);
                        }
                        map.weatherManager.curWeather.rainRate = raining ? 1f : 0f;
                        break;
                    case "danger":
                        map.dangerWatcher.DangerRating = Is(words[1], "deadly", "none") ? StoryDanger.Deadly : StoryDanger.None;
                        break;
                    case "kill":
                        NewPawn(words[1]).Kill();
                        break;
                    case "letter":
                        new LetterStack().ReceiveLetter(new Letter { def = new LetterDef { defName = words[1] } });
                        break;
                    case "incident":
                        // incident Anomaly ran builds a def named TypedAnomaly in category
                        // Anomaly; failed swaps in the worker whose TryExecuteWorker gives false,
                        // so TryExecute reports that the incident did not run.
                        IncidentWorker worker = Is(words[2], "ran", "failed") ? new IncidentWorker() : new FailedIncidentWorker();
                        worker.def = new IncidentDef { defName = "Typed" + words[1], category = new IncidentCategoryDef { defName = words[1] } };
                        worker.TryExecute();
                        break;
                    case "break":
                        new MentalStateHandler(NewPawn(words[1])).TryStartMentalState();
                        break;
                    default:
                        return Usage;
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is OverflowException)
            {
                return Usage;
            }
            // Only update and end touch currentSong in this program; a change after any other
            // command comes from the loaded mod assemblies.
            return "playing: " + (Find.MusicManagerPlay.currentSong?.defName ?? "nothing");
        }

        private static Pawn NewPawn(string kind)
        {
            // colonist gives a pawn of the player's faction with IsColonist set; other gives one
            // with no faction, and any other word throws FormatException.
            bool colonist = Is(kind, "colonist", "other");
            return new Pawn { Faction = colonist ? Faction.OfPlayer : null, IsColonist = colonist };
        }

        /// <summary>
        /// Accepts only the two given words and answers whether it is the first, e.g. Is("off",
        /// "on", "off") is false; anything else throws FormatException, which Run reports as usage.
        /// </summary>
        private static bool Is(string word, string yes, string no)
        {
            if (word != yes && word != no)
            {
                throw new FormatException();
            }
            return word == yes;
        }

        private class FailedIncidentWorker : IncidentWorker
        {
            protected override bool TryExecuteWorker() => false;
        }
    }
}
