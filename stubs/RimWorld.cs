// Stand-in for the host game (namespace RimWorld): only the members the mod's two parts call,
// written from their callers, so that the mod builds and runs without the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Verse;

namespace RimWorld
{
    public class GameConditionDef : Def { }

    public static class GameConditionDefOf
    {
        public static GameConditionDef ToxicFallout = new GameConditionDef { defName = "ToxicFallout" };
    }

    public class GameConditionManager
    {
        public List<GameConditionDef> activeConditions = new List<GameConditionDef>();

        public bool ConditionIsActive(GameConditionDef def) => activeConditions.Contains(def);
    }

    public enum StoryDanger { None, Deadly }

    public class DangerWatcher
    {
        public StoryDanger DangerRating;
    }

    public class Faction
    {
        public static Faction OfPlayer = new Faction();
    }

    public class IncidentCategoryDef : Def { }

    public class IncidentDef : Def
    {
        public IncidentCategoryDef category;
    }

    public class IncidentWorker
    {
        public IncidentDef def;

        /// <summary>True when the incident ran.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryExecute() => TryExecuteWorker();

        protected virtual bool TryExecuteWorker() => true;
    }
}
