// Playing a level through the page as a player does: select, start, sand, finish, next.
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Liquid;
using Sand.Components;
using Silverlight;
using Xunit;

namespace Sand.Tests
{
    public class LevelJobsTests
    {
        private static Level LevelOf(MainPage page)
        {
            return (Level)page.Find<Canvas>("LevelContainer").Children[0];
        }

        private static string Text(MainPage page, string name)
        {
            return page.Find<TextBlock>(name).Text;
        }

        /// <summary>
        /// A player's part made in code: a pot as wide as the level at its bottom, white walls
        /// around a fill of the given colour, that holds the sand.
        /// </summary>
        private static void PlacePot(MainPage page, uint fill)
        {
            WriteableBitmap bitmap = new WriteableBitmap(528, 148);
            for (int y = 0; y < 148; y++)
            {
                for (int x = 0; x < 528; x++)
                {
                    bool wall = x < 2 || x > 525 || y > 145;
                    bitmap.Pixels[y * 528 + x] = unchecked((int)(wall ? 0xFFFFFFFF : fill));
                }
            }
            LevelOf(page).Add(new Platform(bitmap, 0, 380, false));
        }

        [Fact]
        public void OnlyUnlockedLevelsCanBeChosenAndTheBackTileReturns()
        {
            MainPage page = Game.Start();
            Plugin.Click(page.Find<Button>("startGame"));
            Game.Frames(40);
            Canvas levelSelect = page.Find<Canvas>("levelSelect");
            Assert.Equal(Visibility.Visible, levelSelect.Visibility);
            Assert.Equal(1, levelSelect.Opacity);

            Plugin.Click(page.Find<Button>("LevelSelect_2"));
            Game.Frames(60);
            Assert.False(page.Find<Dialog>("preGameDialog").IsOpen);
            Assert.Equal(Visibility.Collapsed, page.Find<Canvas>("GameCanvas").Visibility);

            Plugin.Click(page.Find<Button>("LevelSelect_16"));
            Assert.Equal(Visibility.Collapsed, levelSelect.Visibility);

            Dialog preGame = Game.OpenLevel(page, 1);
            Assert.Equal("Level 1", preGame.Title);
        }

        [Fact]
        public void PreGameDialogShowsBestScoresStartsAndQuits()
        {
            MainPage page = Game.Start();
            Dialog preGame = Game.OpenLevel(page, 1);
            Assert.Equal("Level 1", preGame.Title);
            Assert.Equal("000000", Text(page, "userBestScore"));
            Assert.Equal("000000 by alex", Text(page, "alltimeBestScore"));
            Assert.True(Common.DisableInteraction);

            Game.Choose(preGame, "ok");
            Assert.False(Common.DisableInteraction);

            Plugin.Click(page.Find<Button>("menu"));
            Plugin.Click(page.Find<Button>("restartGame"));
            Assert.True(preGame.IsOpen);
            Game.Choose(preGame, "quit");
            Game.Frames(40);
            Game.AssertOnFrontPage(page);
        }

        [Fact]
        public void CountdownRunsUntilBeginNowWhichGivesTheEarlyStartBonus()
        {
            MainPage page = Game.Start();
            Game.Choose(Game.OpenLevel(page, 1), "ok");
            Game.Frames(10);
            string countdown = Text(page, "ElementStartTime");
            Game.Frames(60);
            Assert.Equal("09.83", countdown);
            Assert.Equal("08.83", Text(page, "ElementStartTime"));
            Assert.Equal("", Text(page, "ElementEndTime"));
            Assert.Equal(Visibility.Visible, page.Find<Button>("beginNow").Visibility);

            Plugin.Click(page.Find<Button>("beginNow"));
            Game.Frames(2);

            Assert.Equal(530, LevelOf(page).EarlyStartTime);
            Assert.Equal("", Text(page, "ElementStartTime"));
            Assert.Equal("59.98", Text(page, "ElementEndTime"));
            Assert.Equal(Visibility.Visible, page.Find<Button>("endNow").Visibility);
        }

        [Fact]
        public void SandPoursFromTheEmittersOnceTheLevelStarts()
        {
            MainPage page = Game.Start();
            Game.Choose(Game.OpenLevel(page, 1), "ok");
            int[] sand = ((WriteableBitmap)((Image)LevelOf(page).Children[2]).Source).Pixels;
            Game.Frames(30);
            Assert.DoesNotContain(sand, p => p != 0);

            Plugin.Click(page.Find<Button>("beginNow"));
            Game.Frames(30);

            Assert.Contains(sand, p => p != 0);
            Assert.True(LevelOf(page).ReleasedSand >= 0);
        }

        [Fact]
        public void SettledSandFailsTheLevelWithRetryAndQuit()
        {
            MainPage page = Game.Start();
            Game.Choose(Game.OpenLevel(page, 1), "ok");
            Plugin.Click(page.Find<Button>("beginNow"));
            Dialog failed = page.Find<Dialog>("levelFailedDialog");

            // The blank art holds no sand: it falls through, and the level ends once it has settled.
            Game.FramesUntil(() => failed.IsOpen, 3000);

            Assert.Equal("You failed, you needed 10000 units or more.", Text(page, "levelFailedTextLine1"));
            Assert.Equal("0 (0%) Units", Text(page, "levelFailedTextLine2"));
            Assert.True(LevelOf(page).LevelTimer > 0);
            Game.Choose(failed, "retry");
            Assert.True(page.Find<Dialog>("preGameDialog").IsOpen);
            Assert.Equal(0, LevelOf(page).ReleasedSand);

            Game.Choose(page.Find<Dialog>("preGameDialog"), "quit");
            Game.Frames(40);
            Game.AssertOnFrontPage(page);
        }

        [Fact]
        public void LevelTimerCountsDownUntilEndNowWhichGivesTheEarlyFinishBonus()
        {
            MainPage page = Game.Start();
            Game.Choose(Game.OpenLevel(page, 1), "ok");
            Plugin.Click(page.Find<Button>("beginNow"));
            Game.Frames(61);
            Assert.Equal("59.00", Text(page, "ElementEndTime"));
            int timerLeft = LevelOf(page).LevelTimer;

            Plugin.Click(page.Find<Button>("endNow"));
            Game.Frames(2);

            Assert.True(page.Find<Dialog>("levelFailedDialog").IsOpen);
            Assert.Equal(timerLeft, LevelOf(page).EarlyFinishTime);
        }

        [Fact]
        public void WinningUnlocksTheNextLevelForGoodAndCountsTheScoreUp()
        {
            string storage = Path.GetTempFileName();
            File.Delete(storage);
            MainPage page = Game.Start(null, storage);
            Game.Choose(Game.OpenLevel(page, 1), "ok");
            PlacePot(page, 0xFF808080);
            Plugin.Click(page.Find<Button>("beginNow"));
            Dialog complete = page.Find<Dialog>("levelCompleteDialog");

            Game.FramesUntil(() => complete.IsOpen, 3000);

            Level level = LevelOf(page);
            Assert.True(level.LevelTimer > 0);
            Assert.True(level.FinishTotalCollected >= 10000);
            Assert.StartsWith(level.FinishTotalCollected + " (", Text(page, "levelCompleteTextLine1"));
            Assert.EndsWith("%) Units!", Text(page, "levelCompleteTextLine1"));
            Assert.Equal((level.EarlyStartTime * 5).ToString().PadLeft(6, '0'), Text(page, "ElementEarlyStartBonus"));
            Assert.Equal((level.EarlyFinishTime * 5).ToString().PadLeft(6, '0'), Text(page, "ElementEarlyFinishBonus"));
            Assert.Equal((level.FinishTotalCollected * 2).ToString().PadLeft(6, '0'), Text(page, "ElementSandBonus"));
            int score = (level.EarlyStartTime + level.EarlyFinishTime) * 5 + level.FinishTotalCollected * 2;
            Assert.Equal("000500", Text(page, "ElementSandScore"));
            Game.Frames(score / 500);
            Assert.Equal(score.ToString().PadLeft(6, '0'), Text(page, "ElementSandScore"));
            Assert.Equal(new[] { "retry", "ok" }, complete.Buttons.Select(b => (string)b.Tag));
            Assert.Equal("NEXT LEVEL", ((TextBlock)complete.Buttons[1].Content).Text);

            Game.Choose(complete, "ok");
            Assert.Equal("Level 2", page.Find<Dialog>("preGameDialog").Title);
            Assert.Equal(score, Common.TotalScore);

            page = Game.Start(null, storage);
            Plugin.Click(page.Find<Button>("startGame"));
            Assert.True(page.Find<Button>("LevelSelect_2").IsEnabled);
            Assert.False(page.Find<Button>("LevelSelect_3").IsEnabled);
        }

        [Fact]
        public void AfterLevel15TheGameCompleteDialogShowsTheTotal()
        {
            string storage = Path.GetTempFileName();
            File.WriteAllText(storage, "{\"LevelSelect_14\":true}");
            MainPage page = Game.Start(null, storage);
            Game.Choose(Game.OpenLevel(page, 15), "ok");
            PlacePot(page, 0xFF202020);
            Plugin.Click(page.Find<Button>("beginNow"));
            // Bombs are left, so the level ends only by its timer or "end now".
            Game.Frames(1600);
            Plugin.Click(page.Find<Button>("endNow"));
            Dialog complete = page.Find<Dialog>("levelCompleteDialog");
            Game.FramesUntil(() => complete.IsOpen, 5);
            Assert.Equal("GAME COMPLETE", ((TextBlock)complete.Buttons[1].Content).Text);

            Game.Choose(complete, "ok");

            Dialog gameComplete = page.Find<Dialog>("gameCompleteDialog");
            Assert.True(gameComplete.IsOpen);
            Assert.Equal(Common.TotalScore.ToString().PadLeft(8, '0'), Text(page, "gameCompleteTextLine2"));
            Assert.True(Common.TotalScore > 0);
            Assert.Equal("Please login to save your scores.", Text(page, "gameCompleteTextLine3"));
            Game.Choose(gameComplete, "ok");
            Game.Frames(40);
            Game.AssertOnFrontPage(page);
        }

        [Fact]
        public void GameMusicFadesInWithALevelAndOutAtItsEndWhileTheFrontMusicMakesWay()
        {
            MainPage page = Game.Start();
            MediaElement front = page.Find<MediaElement>("ElementFrontMusic");
            MediaElement music = page.Find<MediaElement>("ElementGameMusic");
            Game.Frames(2);
            Assert.Equal(MediaElementState.Playing, front.CurrentState);

            Game.Choose(Game.OpenLevel(page, 1), "ok");
            Assert.InRange(music.Volume, 0.2, 0.4);
            Assert.InRange(front.Volume, 0.1, 0.3);
            Game.Frames(30);
            Assert.Equal(MediaElementState.Stopped, front.CurrentState);
            Game.Frames(70);
            Assert.Equal(0.5, music.Volume, 3);
            Assert.Equal(MediaElementState.Playing, music.CurrentState);

            Plugin.Click(page.Find<Button>("beginNow"));
            Plugin.Click(page.Find<Button>("endNow"));
            Game.Frames(50);
            Assert.InRange(music.Volume, 0.0, 0.1);
            Game.Frames(60);
            Assert.Equal(MediaElementState.Stopped, music.CurrentState);

            Game.Choose(page.Find<Dialog>("levelFailedDialog"), "quit");
            Game.Frames(1);
            Assert.Equal(MediaElementState.Playing, front.CurrentState);
            Assert.Equal(0.5, front.Volume, 3);
        }
    }
}
