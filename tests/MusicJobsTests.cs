/*
 * Checks, through the example program's typed commands, which song the loaded mod makes the host
 * play after each game event. A static constructor loads the mod once; each test's constructor
 * then resets the shared static state to playing with no fallout, rain or danger and runs an
 * update. Helpers run command sequences and repeat them to measure random picks by share.
 */
using System;
using System.IO;
using System.Linq;
using MyMusicMod.Example;
using Verse;
using Xunit;

namespace MyMusicMod.Tests
{
    // The example loads both mod assemblies and runs their startup classes, as the host does.
    public class MusicJobsTests
    {
        /// <summary>
        /// Load appends to the static def list, so running it per test would register every song
        /// again; a static constructor runs it once.
        /// </summary>
        static MusicJobsTests() => Program.Load();

        // A music update while playing, with no fallout, rain or danger, clears the patches' flags.
        public MusicJobsTests() => Play("playing", "fallout off", "rain off", "danger none", "update");

        /// <summary>
        /// Runs every line in order and keeps only the report after the last one.
        /// </summary>
        private static string Play(params string[] lines) => lines.Select(Program.Run).ToArray().Last();

        /// <summary>
        /// Repeats the whole sequence count times and collects each final report, for checks on
        /// random choices.
        /// </summary>
        private static string[] Draws(int count, params string[] lines) => Enumerable.Range(0, count).Select(i => Play(lines)).ToArray();

        /// <summary>
        /// end clears the song so each update has to choose; under fallout all 20 choices must be
        /// the same song.
        /// </summary>
        [Fact]
        public void FalloutChoosesShiMoGeZhe() =>
            Assert.All(Draws(20, "fallout on", "end", "update"), song => Assert.Equal("playing: BGM_ShiMoGeZhe", song));

        [Fact]
        public void NoMapOrNoFalloutLetsTheHostChoose()
        {
            Assert.Contains(Draws(30, "end", "update"), song => song != "playing: BGM_ShiMoGeZhe");
            // Fallout is on here, but entry sets no current map, so the choice is expected to go
            // back to the host.
            Play("fallout on", "entry", "update");
            Assert.Contains(Draws(30, "end", "update"), song => song != "playing: BGM_ShiMoGeZhe");
        }

        [Fact]
        public void EntryPlaysBenFuOncePerVisit()
        {
            Assert.Equal("playing: BenFu", Play("entry", "update"));
            Assert.Equal("playing: BGM_RenLeiQiDao", Play("kill colonist", "update"));
            // Going to playing and back to entry starts a new visit, so the song plays again.
            Assert.Equal("playing: BenFu", Play("playing", "update", "entry", "update"));
        }

        [Fact]
        public void RainPlaysShiMoGeZheOncePerSpell()
        {
            // Tick minus age gives when the rain began: 10000 − 2500 and 10600 − 3100 both give
            // 7500, one spell with no replay, while 20000 − 100 gives 19900, a new spell.
            Assert.Equal("playing: BGM_ShiMoGeZhe", Play("rain on 10000 2500", "update"));
            Assert.Equal("playing: BGM_RenLeiQiDao", Play("kill colonist", "rain on 10600 3100", "update"));
            Assert.Equal("playing: BGM_ShiMoGeZhe", Play("rain on 20000 100", "update"));
        }

        [Fact]
        public void DeadlyDangerPlaysChenAgainOnlyAfterItDropped()
        {
            Assert.Equal("playing: Chen", Play("danger deadly", "update"));
            Assert.Equal("playing: BGM_RenLeiQiDao", Play("kill colonist", "update"));
            // Danger must fall to none before a new deadly rating plays the song again.
            Assert.Equal("playing: Chen", Play("danger none", "update", "danger deadly", "update"));
        }

        [Fact]
        public void ColonistDeathPlaysRenLeiQiDao() => Assert.Equal("playing: BGM_RenLeiQiDao", Play("kill colonist"));

        [Fact]
        public void BabyBornLetterPlaysRenLeiQiuSheng() => Assert.Equal("playing: BGM_RenLeiQiuSheng", Play("letter BabyBorn"));

        [Theory]
        [InlineData("Anomaly")]
        [InlineData("Entity")]
        public void AnomalyOrEntityIncidentPlaysUnderTides(string category) =>
            Assert.Equal("playing: UnderTides", Play("incident " + category + " ran"));

        /// <summary>
        /// kill colonist first sets a known song; each of these lines must leave it in place.
        /// </summary>
        [Theory]
        [InlineData("kill other")]
        [InlineData("letter ThreatBig")]
        [InlineData("incident Anomaly failed")]
        [InlineData("incident ThreatBig ran")]
        [InlineData("break other")]
        public void OtherEventsChangeNothing(string line) =>
            Assert.Equal("playing: BGM_RenLeiQiDao", Play("kill colonist", line));

        [Fact]
        public void ColonistBreakDrawsMiaoByWeight()
        {
            string[] songs = Draws(3000, "break colonist");
            // 3000 draws should land near 40, 30 and 30 percent.
            Assert.InRange(songs.Count(s => s == "playing: Miao1") / 3000.0, 0.35, 0.45);
            Assert.InRange(songs.Count(s => s == "playing: Miao2") / 3000.0, 0.25, 0.35);
            Assert.InRange(songs.Count(s => s == "playing: Miao3") / 3000.0, 0.25, 0.35);
        }

        [Fact]
        public void MissingSongsAreSkippedWithNoError()
        {
            var errors = new StringWriter();
            TextWriter stderr = Console.Error;
            Console.SetError(errors);
            // Renaming two defs makes lookups by their real names fail; the mod must skip them
            // without writing to standard error, which is captured here.
            DefDatabase<SongDef>.GetNamed("Miao3").defName = "Miao3Missing";
            DefDatabase<SongDef>.GetNamed("Chen").defName = "ChenMissing";
            try
            {
                string[] songs = Draws(3000, "break colonist");
                Assert.DoesNotContain("playing: Miao3", songs);
                // With Miao3 gone, the 40 and 30 percent shares of the earlier test rescale to 40
                // / 70 ≈ 57 percent for Miao1.
                Assert.InRange(songs.Count(s => s == "playing: Miao1") / 3000.0, 0.52, 0.62);
                // Chen is missing too, so deadly danger leaves the song that kill colonist set.
                Assert.Equal("playing: BGM_RenLeiQiDao", Play("kill colonist", "danger deadly", "update"));
                Assert.Equal("", errors.ToString());
            }
            finally
            {
                // Names and standard error are restored because the def list and the console are
                // shared static state that other tests use.
                DefDatabase<SongDef>.GetNamed("Miao3Missing").defName = "Miao3";
                DefDatabase<SongDef>.GetNamed("ChenMissing").defName = "Chen";
                Console.SetError(stderr);
            }
        }
    }
}
