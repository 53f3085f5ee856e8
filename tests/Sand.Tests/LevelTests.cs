// Tests of Level: timer texts, success per level, captured sand per colour code, when a level ends.
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Sand.Components;
using Xunit;

namespace Sand.Tests
{
    public class LevelTests
    {
        private const int Wall = unchecked((int)0xFFFFFFFF);

        public LevelTests()
        {
            Game.Start();
        }

        // The sources are private and have no public path; their own properties are public.
        private static List<SandSource> Sources(Level level)
        {
            return (List<SandSource>)typeof(Level).GetField("_sandSources", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(level);
        }

        // A level as the pre-game dialog's START leaves it, with the start countdown skipped.
        private static Level Started(int levelNo)
        {
            Level level = new Level(levelNo);
            Common.DisableInteraction = false;
            level.TicksTillGameStart = 0;
            return level;
        }

        // A pot across the level at rows 20 to 59: walls at the sides and bottom, and a wall at
        // column 264 between a left and a right fill.
        private static Platform Pot(uint leftFill, uint rightFill)
        {
            WriteableBitmap bmp = new WriteableBitmap(528, 40);
            for (int y = 0; y < 40; y++)
            {
                for (int x = 0; x < 528; x++)
                {
                    bmp.Pixels[y * 528 + x] = y == 39 || x == 0 || x == 264 || x == 527 ? Wall
                        : unchecked((int)(x < 264 ? leftFill : rightFill));
                }
            }
            return new Platform(bmp, 0, 20, false);
        }

        [Fact]
        public void TimerTextsConvertTicksToSecondsAndHundredths()
        {
            Level level = new Level(1);

            // 125 ticks are 2083 ms (truncated): 2 seconds and 8 hundredths.
            level.TicksTillGameStart = 125;
            Assert.Equal(2083, level.MillisecondsTillGameStart);
            Assert.Equal(2, level.SecondsTillGameStart);
            Assert.Equal(8, level.RemainderTillGameStart);

            Assert.Equal(3600, level.LevelTimer);
            Assert.Equal(60000, level.MillisecondsTillGameEnd);
            Assert.Equal(60, level.SecondsTillGameEnd);
            Assert.Equal(0, level.RemainderTillGameEnd);

            // 100 ticks are 1666 ms: 1 second and 66 hundredths.
            level.LevelTimer = 100;
            Assert.Equal(1666, level.MillisecondsTillGameEnd);
            Assert.Equal(1, level.SecondsTillGameEnd);
            Assert.Equal(66, level.RemainderTillGameEnd);
        }

        [Fact]
        public void IsSuccessNeedsEachLevelsAmountOverAllItsSources()
        {
            int[] needed = { 10000, 16000, 13000, 19500, 20000, 23000, 13000, 23500, 29000, 23000, 26500, 23000, 17500, 28500, 16900 };
            for (int levelNo = 1; levelNo <= 15; levelNo++)
            {
                Level level = new Level(levelNo);
                List<SandSource> sources = Sources(level);
                // One grain short: each source holds a part of the needed amount.
                for (int i = 0; i < sources.Count; i++)
                {
                    sources[i].Captured = i == 0 ? needed[levelNo - 1] - sources.Count : 1;
                    sources[i].Released = 100 * (i + 1);
                }

                Assert.False(level.IsSuccess(), "level " + levelNo);
                Assert.Equal(needed[levelNo - 1], level.FinishTotalNeeded);
                Assert.Equal(needed[levelNo - 1] - 1, level.FinishTotalCollected);
                Assert.Equal(50 * sources.Count * (sources.Count + 1), level.FinishTotalReleased);

                sources[sources.Count - 1].Captured++;
                Assert.True(level.IsSuccess(), "level " + levelNo);
            }
        }

        [Fact]
        public void CapturedSandGoesToTheFirstSourceOfEachColourCode()
        {
            // Level 9: sources 0 and 1 have code 2 (red) and pour left of column 264, sources 2
            // and 3 code 3 (green) and pour right of it.
            Level level = Started(9);
            List<SandSource> sources = Sources(level);
            Assert.Equal(new[] { 2, 2, 3, 3 }, sources.Select(s => s.ColorCode));
            Platform pot = Pot(0xFFFF0000, 0xFF00FF00);
            // Grains of a colour no source has, which the red fill holds but no source captures.
            for (int x = 100; x < 110; x++)
            {
                pot.Bitmap.Pixels[5 * 528 + x] = unchecked((int)0xFF123456);
            }
            level.Add(pot);

            for (int k = 0; k < 120; k++)
            {
                level.Update();
            }
            level.LevelTimer = 1;
            level.Update();
            Assert.True(level.IsFinished);

            int[] sand = ((WriteableBitmap)((Image)level.Children[2]).Source).Pixels;
            int red = 0, green = 0;
            for (int y = 20; y < 59; y++)
            {
                for (int x = 1; x < 527; x++)
                {
                    if (x < 264 && sources[0].Colors.Contains(sand[y * 528 + x]))
                    {
                        red++;
                    }
                    if (x > 264 && sources[2].Colors.Contains(sand[y * 528 + x]))
                    {
                        green++;
                    }
                }
            }
            Assert.True(red > 0 && green > 0);
            Assert.Equal(new[] { red, 0, green, 0 }, sources.Select(s => s.Captured));
        }

        [Fact]
        public void FinishesEightyQuietUpdatesAfterTheSandSettlesOnceAllSourcesAreActiveAndNoBombsRemain()
        {
            // Level 6 has two sources over the pot; the second has a start delay.
            Level level = Started(6);
            List<SandSource> sources = Sources(level);
            level.Add(Pot(0xFF808080, 0xFF808080));
            sources[0].Particles = 64;
            sources[1].Particles = 64;
            sources[1].StartDelay = 100000;
            int finishedAt = -1;
            int timerAtFinish = -1;
            int updates = 0;
            level.Finished += (s, e) =>
            {
                finishedAt = updates;
                timerAtFinish = level.LevelTimer;
            };

            // The first source's sand settles while the second source is not yet active.
            while (updates < 200)
            {
                updates++;
                level.Update();
            }
            Assert.True(level.CollectedSand > 0);
            Assert.Equal(0, sources[1].Released);
            Assert.Equal(-1, finishedAt);

            // The second source's sand settles while a bomb remains.
            sources[1].StartDelay = 0;
            level.BombsRemaining = 1;
            while (updates < 400)
            {
                updates++;
                level.Update();
            }
            Assert.Equal(128, sources[0].Released + sources[1].Released);
            Assert.Equal(-1, finishedAt);

            // More sand, no bombs: the level ends 80 updates after the counts last changed,
            // counting the update that changed them.
            level.BombsRemaining = 0;
            sources[1].Particles = 128;
            int lastChange = 0;
            (int, int) counts = (level.CollectedSand, level.UncollectedSand);
            while (finishedAt < 0 && updates < 800)
            {
                updates++;
                level.Update();
                if ((level.CollectedSand, level.UncollectedSand) != counts)
                {
                    lastChange = updates;
                    counts = (level.CollectedSand, level.UncollectedSand);
                }
            }
            Assert.Equal(192, sources[0].Released + sources[1].Released);
            Assert.True(lastChange > 400);
            Assert.Equal(lastChange + 79, finishedAt);
            // The timer left is kept as the early finish time.
            Assert.True(timerAtFinish > 0);
            Assert.Equal(timerAtFinish, level.EarlyFinishTime);
        }

        [Fact]
        public void FinishesWhenTheTimerRunsOutKeepingAnEndNowTime()
        {
            Level level = Started(1);
            bool finished = false;
            level.Finished += (s, e) => finished = true;
            level.LevelTimer = 3;
            level.Update();
            level.Update();
            Assert.False(finished);
            level.Update();
            Assert.True(finished);
            Assert.Equal(0, level.EarlyFinishTime);

            // As the "end now" button does.
            level = Started(1);
            level.EarlyFinishTime = level.LevelTimer;
            level.LevelTimer = 1;
            level.EarlyFinishClicked = true;
            level.Update();
            Assert.True(level.IsFinished);
            Assert.Equal(3600, level.EarlyFinishTime);
        }
    }
}
