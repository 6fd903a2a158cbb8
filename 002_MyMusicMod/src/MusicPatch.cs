/*
 * Hooks several game methods with Harmony postfixes so that, after the game's own code runs, the
 * current track is cut off and a chosen SongDef is started through the music manager's private
 * StartNewSong method, which is looked up by reflection. One postfix runs on every music update
 * and keeps static flags so that the menu, rain and deadly-danger songs fire once on entering each
 * state rather than on every update. The other postfixes react to a colonist's death, a received
 * letter, a successful incident and a successful mental break; the last one hands a name-to-weight
 * table to MusicHelper, which draws one song. Song names not found in the def database are skipped
 * with no error.
 */
using Verse;
using RimWorld;
using HarmonyLib;
using System.Reflection;
using System.Collections.Generic;
using System;

namespace MyMusicMod
{
    // ==========================================
    // 核心启动：Harmony 补丁管理器
    // ==========================================
    [StaticConstructorOnStartup]
    public static class MusicPatchMain
    {
        static MusicPatchMain()
        {
            var harmony = new Harmony("YourName.MyMusicMod");
            // PatchAll scans this assembly for HarmonyPatch classes, so every patch class below is
            // applied once, when this static constructor runs at startup.
            harmony.PatchAll();
        }
    }

    // ==========================================
    // 原版状态切换与动态触发
    // ==========================================
    [HarmonyPatch(typeof(MusicManagerPlay), "MusicUpdate")]
    public static class Patch_MusicWatcher
    {
        /// <summary>
        /// Null if the method cannot be found; every caller checks it before invoking, so a missing
        /// method only turns the forced songs off.
        /// </summary>
        private static readonly MethodInfo startNewSongMethod = AccessTools.Method(typeof(MusicManagerPlay), "StartNewSong");
        
        /// <summary>
        /// True while the game sits at the entry screen; it is cleared once any other program state
        /// is seen, so going back to the menu plays the song again.
        /// </summary>
        private static bool isMainMenu = false;
        /// <summary>
        /// Start tick of the rainy weather that last got its song; -1 means no rain is being
        /// tracked.
        /// </summary>
        private static int lastRainWeatherTick = -1;
        /// <summary>
        /// Edge flag for deadly danger: the song starts on the update where danger becomes deadly,
        /// not on the updates after it.
        /// </summary>
        private static bool isRaiding = false;

        public static void Postfix(MusicManagerPlay __instance)
        {
            // A. 监听主菜单：强制播放 BenFu
            if (Current.ProgramState == ProgramState.Entry)
            {
                if (!isMainMenu)
                {
                    isMainMenu = true;
                    ForcePlaySong(__instance, "BenFu");
                }
                return;
            }

            isMainMenu = false; // 离开主菜单

            // B. 游戏中逻辑
            if (Current.ProgramState == ProgramState.Playing)
            {
                Map map = Find.CurrentMap;
                if (map != null)
                {
                    // 1. 天气变化检测 (如：雨天)
                    if (map.weatherManager.curWeather.rainRate > 0f)
                    {
                        // Subtracting the weather's age from the game tick gives the tick this
                        // weather began, which stays fixed for one weather spell; for example,
                        // tick 10000 with age 2500 and later tick 10600 with age 3100 both give
                        // 7500, so the song starts only once.
                        int weatherStartTick = Find.TickManager.TicksGame - map.weatherManager.curWeatherAge;
                        
                        // 如果进入了一个全新的下雨天气周期
                        if (lastRainWeatherTick != weatherStartTick)
                        {
                            lastRainWeatherTick = weatherStartTick;
                            ForcePlaySong(__instance, "BGM_ShiMoGeZhe");
                        }
                    }
                    else
                    {
                        // Clearing the tick lets the next rainy spell trigger its song again.
                        lastRainWeatherTick = -1; // 晴天重置锁定
                    }

                    // 2. 遭遇袭击检测
                    bool isDangerDeadly = map.dangerWatcher.DangerRating == StoryDanger.Deadly;
                    if (isDangerDeadly && !isRaiding)
                    {
                        isRaiding = true;
                        ForcePlaySong(__instance, "Chen");
                    }
                    else if (!isDangerDeadly)
                    {
                        // The flag is cleared only when danger drops below deadly, so a new deadly
                        // threat restarts the song.
                        isRaiding = false;
                    }
                }
            }
        }

        private static void ForcePlaySong(MusicManagerPlay player, string songDefName)
        {
            // The false argument makes GetNamed return null instead of raising an error when no
            // def has this name, so a missing song is skipped.
            SongDef song = DefDatabase<SongDef>.GetNamed(songDefName, false);
            if (song != null && startNewSongMethod != null)
            {
                Log.Message($"[我的音乐包] 触发强制打断！正在淡入歌曲: {songDefName}");
                // StartNewSong takes the SongDef as its only argument; Invoke passes it in an
                // object array and calls the private method on this player.
                startNewSongMethod.Invoke(player, new object[] { song });
            }
        }
    }

    // ==========================================
    // 绑定角色死亡 (注射死亡BGM)
    // ==========================================
    [HarmonyPatch(typeof(Pawn), "Kill")]
    public static class Patch_PawnDeath_Music
    {
        private static readonly MethodInfo startNewSongMethod = AccessTools.Method(typeof(MusicManagerPlay), "StartNewSong");

        /// <summary>
        /// Runs after Kill has completed; the faction and colonist checks keep deaths of other
        /// pawns from changing the music.
        /// </summary>
        public static void Postfix(Pawn __instance)
        {
            // 确保是殖民者（自己的人）死亡
            if (__instance != null && __instance.Faction == Faction.OfPlayer && __instance.IsColonist)
            {
                SongDef sadSong = DefDatabase<SongDef>.GetNamed("BGM_RenLeiQiDao", false);
                
                // 如果音乐管理器正在运行
                if (sadSong != null && Find.MusicManagerPlay != null && startNewSongMethod != null)
                {
                    // 强制把现在的音乐打断，切入悲伤BGM
                    startNewSongMethod.Invoke(Find.MusicManagerPlay, new object[] { sadSong });
                }
            }
        }
    }

    // ==========================================
    // 绑定特殊信件 (例如：婴儿出生)
    // ==========================================
    [HarmonyPatch(typeof(LetterStack), "ReceiveLetter", new Type[] { typeof(Letter), typeof(string) })]
    public static class Patch_Letter_Music
    {
        private static readonly MethodInfo startNewSongMethod = AccessTools.Method(typeof(MusicManagerPlay), "StartNewSong");

        // Harmony binds this parameter by name, so it has to keep the patched method's parameter
        // name.
        public static void Postfix(Letter let)
        {
            if (let == null || Find.MusicManagerPlay == null) return;

            // 绑定婴儿出生 (defName通常是 BabyBorn)
            if (let.def.defName == "BabyBorn")
            {
                SongDef babySong = DefDatabase<SongDef>.GetNamed("BGM_RenLeiQiuSheng", false);
                if (babySong != null && startNewSongMethod != null)
                {
                    Log.Message("[我的音乐包] 哇哇哇！新生命降生，播放专属音乐！");
                    startNewSongMethod.Invoke(Find.MusicManagerPlay, new object[] { babySong });
                }
            }
        }
    }

    // ==========================================
    // 绑定灵异事件 (IncidentWorker)
    // ==========================================
    [HarmonyPatch(typeof(IncidentWorker), "TryExecute")]
    public static class Patch_Incident_Music
    {
        private static readonly MethodInfo startNewSongMethod = AccessTools.Method(typeof(MusicManagerPlay), "StartNewSong");

        /// <summary>
        /// __result is TryExecute's return value, so the song plays only when the incident actually
        /// ran.
        /// </summary>
        public static void Postfix(IncidentWorker __instance, bool __result)
        {
            if (__result && Find.MusicManagerPlay != null)
            {
                // 排除常规空投/天气事件，只针对 Category 极其具有灵异特征的事件
                string categoryName = __instance.def.category?.defName ?? "";
                
                // 简单判定：如果类别属于异常或实体
                if (categoryName.Contains("Anomaly") || categoryName.Contains("Entity"))
                {
                    // An incident with no category gets an empty name above, which contains
                    // neither word, so it never reaches this line; the match is case-sensitive.
                    SongDef creepySong = DefDatabase<SongDef>.GetNamed("UnderTides", false); // 给它播一段惊悚的
                    
                    if (creepySong != null && startNewSongMethod != null)
                    {
                        Log.Message($"[我的音乐包] 警报！发生异象事件 {__instance.def.defName}，切入惊悚BGM！");
                        startNewSongMethod.Invoke(Find.MusicManagerPlay, new object[] { creepySong });
                    }
                }
            }
        }
    }

    // ==========================================
    // 高级：权重池系统
    // ==========================================
    public static class MusicHelper
    {
        private static readonly MethodInfo startNewSongMethod = AccessTools.Method(typeof(MusicManagerPlay), "StartNewSong");

        /// <summary>
        /// Looks up each name, keeps those that exist together with their weights, and draws one of
        /// them by weight; if none exist, nothing is played.
        /// </summary>
        public static void ForcePlayRandomSong(Dictionary<string, float> songWeights)
        {
            if (Find.MusicManagerPlay == null || startNewSongMethod == null) return;

            // 1. 构建当前所有可用的歌曲库及其权重
            Dictionary<SongDef, float> weightedPool = new Dictionary<SongDef, float>();
            foreach (var kvp in songWeights)
            {
                SongDef song = DefDatabase<SongDef>.GetNamed(kvp.Key, false);
                if (song != null)
                {
                    // Weights are relative: with 40, 30 and 30 the first song comes up 40% of the
                    // time, and if the third name is missing the first rises to 40 of 70, about
                    // 57%.
                    weightedPool.Add(song, kvp.Value);
                }
            }

            // 2. 权重抽取逻辑
            if (weightedPool.Count > 0)
            {
                // 使用 RimWorld 原生的按权重抽取扩展方法
                // 从 KeyValuePair 中根据 Value(权重) 抽取
                SongDef chosenSong = weightedPool.RandomElementByWeight(kvp => kvp.Value).Key;
                
                Log.Message($"[我的音乐包] 权重生成池触发！抽中了: {chosenSong.defName}");
                
                // 打断强行播放
                startNewSongMethod.Invoke(Find.MusicManagerPlay, new object[] { chosenSong });
            }
        }
    }

    [HarmonyPatch(typeof(Verse.AI.MentalStateHandler), "TryStartMentalState")]
    public static class Patch_MentalBreak_Music
    {
        /// <summary>
        /// The triple-underscore parameter makes Harmony pass in the handler's private field named
        /// pawn.
        /// </summary>
        public static void Postfix(Verse.AI.MentalStateHandler __instance, bool __result, Pawn ___pawn)
        {
            if (__result && ___pawn != null && ___pawn.IsColonist && ___pawn.Faction == Faction.OfPlayer)
            {
                // 规则：发疯时有 40% 机会播放 Miao1，30% 播放 Miao2，30% 播放 Miao3
                Dictionary<string, float> madnessWeights = new Dictionary<string, float>()
                {
                    {"Miao1", 40f},
                    {"Miao2", 30f},
                    {"Miao3", 30f}
                };

                // A new table is built on every successful break and handed over; names that do
                // not resolve simply drop out of the draw.
                MusicHelper.ForcePlayRandomSong(madnessWeights);
            }
        }
    }
}
