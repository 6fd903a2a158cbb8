/*
 * Applies every Harmony patch in the assembly at startup; the one prefix here forces a fixed song
 * as the next track while toxic fallout is active on the current map.
 */
using HarmonyLib;
using RimWorld;
using Verse;

namespace MyMusicMod
{
    [StaticConstructorOnStartup]
    public static class MusicPatchMain
    {
        static MusicPatchMain()
        {
            var harmony = new Harmony("YourName.MyMusicMod");
            harmony.PatchAll();
        }
    }

    [HarmonyPatch(typeof(MusicManagerPlay), "ChooseNextSong")]
    public static class Patch_ChooseNextSong
    {
        /// <summary>
        /// Returning false skips the game's own ChooseNextSong and uses __result; returning true
        /// lets the original method choose, for example when no map is loaded.
        /// </summary>
        public static bool Prefix(ref SongDef __result)
        {
            var map = Find.CurrentMap;
            if (map != null)
            {
                if (map.gameConditionManager.ConditionIsActive(GameConditionDefOf.ToxicFallout))
                {
                    __result = DefDatabase<SongDef>.GetNamed("BGM_ShiMoGeZhe");
                    return false;
                }
            }
            return true;
        }
    }
}
