// The tool panel, placing and taking back parts, bombs and the in-game menu, played through
// MainPage as the host joins it.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Liquid;
using Sand.Components;
using Silverlight;
using Xunit;

namespace Sand.Tests
{
    public class ToolsTests : IDisposable
    {
        /// <summary>
        /// In levels 3 and 4 the bomb is the tenth tile, at index 9.
        /// </summary>
        private const int BombTile = 9;

        /// <summary>
        /// Anything raised through Plugin.Unhandled during a test ends up here, and Dispose fails
        /// the test if the list is not empty.
        /// </summary>
        private readonly List<Exception> _errors = new List<Exception>();
        /// <summary>
        /// GetTempFileName creates an empty file. EnterLevel overwrites it, and Dispose deletes it.
        /// </summary>
        private readonly string _storage = Path.GetTempFileName();

        public ToolsTests()
        {
            Plugin.Unhandled += _errors.Add;
        }

        public void Dispose()
        {
            // The handler is removed before the assertion, so it is gone even when the assertion
            // throws.
            Plugin.Unhandled -= _errors.Add;
            File.Delete(_storage);
            Assert.Empty(_errors);
        }

        // Unlocks the level in storage, picks it on the level select and starts it.
        private MainPage EnterLevel(int levelNo)
        {
            // For level 4 this writes {"LevelSelect_3":true}, which replaces whatever the file
            // held before.
            File.WriteAllText(_storage, "{\"LevelSelect_" + (levelNo - 1) + "\":true}");
            MainPage page = Game.Start(null, _storage);
            // The dialog returned by OpenLevel is answered with its "ok" choice.
            Game.Choose(Game.OpenLevel(page, levelNo), "ok");
            return page;
        }

        private static SelectorItem Tile(MainPage page, int index)
        {
            // The tiles are the panel's children, in the order of the level's tools.
            return (SelectorItem)page.Find<Canvas>("ElementBuildItemsPanel").Children[index];
        }

        private static TextBlock Count(SelectorItem tile)
        {
            // The count text is the fourth child of the tile's grid. The first child is the
            // background image.
            return (TextBlock)((Grid)tile.Children[0]).Children[3];
        }

        private static Canvas LevelContainer(MainPage page)
        {
            return page.Find<Canvas>("LevelContainer");
        }

        // The preview of the part being placed: the one Grid MainPage adds beside the Level.
        private static Grid Preview(MainPage page)
        {
            // This returns null when no tool is selected, and throws if more than one Grid were
            // present.
            return LevelContainer(page).Children.OfType<Grid>().SingleOrDefault();
        }

        // The level's overlay canvas, which holds placed parts' images and explosions.
        private static Canvas Overlay(MainPage page)
        {
            // Index 0 of the level container is the Level, and the overlay is the Level's fourth
            // child.
            return (Canvas)((Level)LevelContainer(page).Children[0]).Children[3];
        }

        private static object Brush(string key)
        {
            // Brushes are taken from the application resources so that tests can compare them by
            // reference with Assert.Same.
            return Application.Current.Resources[key];
        }

        // A player moves onto the spot, then presses there.
        private static void MoveAndPress(MainPage page, double x, double y)
        {
            Plugin.Move(LevelContainer(page), new Point(x, y));
            Plugin.Press(LevelContainer(page), new Point(x, y));
        }

        [Fact]
        public void ToolPanelListsTheLevelsToolsWithCountsDisabledAtZero()
        {
            MainPage page = EnterLevel(4);

            Canvas panel = page.Find<Canvas>("ElementBuildItemsPanel");
            // Level 4 offers ten tools. The bomb tile, last in the list, has a count of 0.
            Assert.Equal(new[] { "6", "6", "3", "2", "2", "10", "10", "4", "4", "0" },
                panel.Children.Cast<SelectorItem>().Select(t => Count(t).Text));

            Image firstBack = (Image)((Grid)Tile(page, 0).Children[0]).Children[0];
            Image bombBack = (Image)((Grid)Tile(page, BombTile).Children[0]).Children[0];
            Assert.EndsWith("tool-back.png", ((BitmapImage)firstBack.Source).UriSource.OriginalString);
            // A tool with a count of 0 shows the disabled background.
            Assert.EndsWith("tool-back-disable.png", ((BitmapImage)bombBack.Source).UriSource.OriginalString);
            Assert.Equal(1, Count(Tile(page, 0)).Opacity);
            // The count of a tool with none left is drawn at half opacity.
            Assert.Equal(0.5, Count(Tile(page, BombTile)).Opacity);
        }

        [Fact]
        public void ClickingATileSelectsItAndClickingItAgainUnselectsIt()
        {
            MainPage page = EnterLevel(4);

            Plugin.Click(Tile(page, 0));
            // A preview appears only while a tool is selected.
            Assert.NotNull(Preview(page));

            Plugin.Click(Tile(page, 0));
            Assert.Null(Preview(page));
        }

        [Fact]
        public void PreviewFollowsTheMouseGreenWhereThePartFitsRedAtTheLevelsLeftEdge()
        {
            MainPage page = EnterLevel(4);
            Plugin.Click(Tile(page, 0));

            // The 64x48 ledge is centred on the mouse and snapped to the 8-pixel grid.
            Plugin.Move(LevelContainer(page), new Point(200, 200));
            Grid preview = Preview(page);
            Assert.Equal(Visibility.Visible, preview.Visibility);
            // Centred on (200, 200), the 64x48 ledge starts at 200 - 32 = 168 and 200 - 24 = 176.
            // Both are multiples of 8, so snapping leaves them where they are.
            Assert.Equal(new Thickness(168, 176, 0, 0), preview.Margin);
            Assert.Same(Brush("RangerBorderGreen"), preview.Background);

            Plugin.Move(LevelContainer(page), new Point(0, 200));
            // At x = 0 the centred part would reach past the level's left edge, so the preview
            // turns red.
            Assert.Same(Brush("RangerBorderRed"), preview.Background);
        }

        [Fact]
        public void PressPlacesThePartAndPressOnItTakesItBack()
        {
            MainPage page = EnterLevel(4);
            int before = Overlay(page).Children.Count;
            Plugin.Click(Tile(page, 0));

            MoveAndPress(page, 200, 200);
            // Placing a ledge uses one from the tile (6 to 5) and adds its image to the overlay at
            // the preview's position.
            Assert.Equal("5", Count(Tile(page, 0)).Text);
            Assert.Equal(before + 1, Overlay(page).Children.Count);
            UIElement placed = Overlay(page).Children.Last();
            Assert.Equal(168, Canvas.GetLeft(placed));
            Assert.Equal(176, Canvas.GetTop(placed));

            // The tool stays selected; over its placed part the preview turns blue.
            Plugin.Move(LevelContainer(page), new Point(200, 200));
            Assert.Same(Brush("RangerBorderBlue"), Preview(page).Background);

            // Pressing on the placed part takes it back: the count returns to 6 and the image
            // leaves the overlay.
            Plugin.Press(LevelContainer(page), new Point(200, 200));
            Assert.Equal("6", Count(Tile(page, 0)).Text);
            Assert.DoesNotContain(placed, Overlay(page).Children);
        }

        [Fact]
        public void BombExplodesWherePressedAndIsRefusedOutsideTheLevel()
        {
            MainPage page = EnterLevel(3);
            // Level 3 starts with four bombs.
            Assert.Equal("4", Count(Tile(page, BombTile)).Text);
            Plugin.Click(Tile(page, BombTile));

            // gridX = gridY = (200 - 16) / 8 = 23; the blast is drawn 16 pixels up and left of it.
            MoveAndPress(page, 200, 200);
            Assert.Equal("3", Count(Tile(page, BombTile)).Text);
            Explosion explosion = Overlay(page).Children.OfType<Explosion>().Single();
            // 23 * 8 - 16 = 168 on each axis.
            Assert.Equal(23 * 8 - 16, explosion.x);
            Assert.Equal(23 * 8 - 16, explosion.y);

            // gridX 63 is past the right bound (62).
            MoveAndPress(page, 520, 200);
            Assert.Same(Brush("RangerBorderRed"), Preview(page).Background);
            Assert.Equal("3", Count(Tile(page, BombTile)).Text);
            // The refused press adds no explosion and uses no bomb, so the first explosion is
            // still the only one.
            Assert.Single(Overlay(page).Children.OfType<Explosion>());
        }

        [Fact]
        public void MainMenuPausesTheGameAndContinueResumesIt()
        {
            MainPage page = EnterLevel(4);
            TextBlock timer = page.Find<TextBlock>("ElementStartTime");
            Game.Frames(5);
            string running = timer.Text;
            Game.Frames(5);
            // While the game runs, the timer text changes from frame to frame.
            Assert.NotEqual(running, timer.Text);

            // Pressing the main menu border opens the game menu and pauses the game.
            Plugin.Press(page.Find<Border>("mainMenu"), new Point(5, 5));
            Assert.True(page.Find<Dialog>("gameMenuDialog").IsOpen);
            Assert.True(Common.IsPaused);
            string paused = timer.Text;
            Game.Frames(10);
            // Ten frames while paused leave the timer text unchanged.
            Assert.Equal(paused, timer.Text);

            Plugin.Click(page.Find<Button>("continueGame"));
            Assert.False(page.Find<Dialog>("gameMenuDialog").IsOpen);
            Assert.False(Common.IsPaused);
            Game.Frames(5);
            // After Continue, frames advance the timer again.
            Assert.NotEqual(paused, timer.Text);
        }

        [Fact]
        public void RestartFromTheMenuButtonSetsTheLevelUpAgainBehindThePreGameDialog()
        {
            MainPage page = EnterLevel(4);
            Plugin.Click(Tile(page, 0));
            MoveAndPress(page, 200, 200);
            Assert.Equal("5", Count(Tile(page, 0)).Text);

            // The "menu" button opens the same game menu dialog as the main menu border.
            Plugin.Click(page.Find<Button>("menu"));
            Assert.True(page.Find<Dialog>("gameMenuDialog").IsOpen);

            Plugin.Click(page.Find<Button>("restartGame"));
            Assert.False(page.Find<Dialog>("gameMenuDialog").IsOpen);
            Assert.True(page.Find<Dialog>("preGameDialog").IsOpen);
            // Restart puts the ledge back (count 6) and leaves no tool selected, so there is no
            // preview.
            Assert.Equal("6", Count(Tile(page, 0)).Text);
            Assert.Null(Preview(page));
        }

        [Fact]
        public void HelpKeepsTheMenuOpenAndQuitFadesBackToTheFrontPage()
        {
            MainPage page = EnterLevel(4);
            Plugin.Click(page.Find<Button>("menu"));

            Plugin.Click(page.Find<Button>("helpGame"));
            // Help leaves the game menu open and the game paused.
            Assert.True(page.Find<Dialog>("gameMenuDialog").IsOpen);
            Assert.True(Common.IsPaused);

            Plugin.Click(page.Find<Button>("quitGame"));
            Assert.False(page.Find<Dialog>("gameMenuDialog").IsOpen);
            // Quit closes the menu at once, and the game canvas collapses within 120 frames before
            // the front-page checks run.
            Game.FramesUntil(() => page.Find<Canvas>("GameCanvas").Visibility == Visibility.Collapsed, 120);
            Game.AssertOnFrontPage(page);
        }

        [Fact]
        public void MainMenuBrightensUnderTheMouse()
        {
            MainPage page = EnterLevel(4);
            Border mainMenu = page.Find<Border>("mainMenu");

            Plugin.Enter(mainMenu, new Point(5, 5));
            // The main menu is fully opaque while the mouse is over it.
            Assert.Equal(1, mainMenu.Opacity);

            Plugin.Leave(mainMenu, new Point(-1, -1));
            // After the mouse leaves, it returns to 0.6 opacity.
            Assert.Equal(0.6, mainMenu.Opacity);
        }

        // Slip: SetPreview read the brush "RangerBorderGreen]", so a new preview had none.
        [Fact]
        public void FreshlySelectedToolsPreviewIsGreenBeforeAnyMove()
        {
            MainPage page = EnterLevel(4);

            Plugin.Click(Tile(page, 0));

            // The green background is present right after the tool is selected, with no mouse move
            // at all.
            Assert.Same(Brush("RangerBorderGreen"), Preview(page).Background);
        }

        // Slip: Platform.Visibility hid the part's Image, not the Preview that is on the page.
        [Fact]
        public void PreviewIsHiddenWhileTheMouseIsOffTheLevelAndShowsOnMove()
        {
            MainPage page = EnterLevel(4);
            Plugin.Click(Tile(page, 0));
            Grid preview = Preview(page);
            // The preview exists as soon as the tool is picked, but stays collapsed until the
            // mouse moves over the level.
            Assert.Equal(Visibility.Collapsed, preview.Visibility);

            Plugin.Move(LevelContainer(page), new Point(200, 200));
            Assert.Equal(Visibility.Visible, preview.Visibility);

            Plugin.Leave(LevelContainer(page), new Point(-1, 200));
            // Leaving the level collapses the preview, and moving back over it shows the preview
            // again.
            Assert.Equal(Visibility.Collapsed, preview.Visibility);

            Plugin.Move(LevelContainer(page), new Point(200, 200));
            Assert.Equal(Visibility.Visible, preview.Visibility);
        }

        // Slip: a bomb was refused only at gridX <= 0, though its crater reaches 2 cells left.
        [Fact]
        public void BombIsRefusedWhereItsCraterWouldCrossTheLeftEdge()
        {
            MainPage page = EnterLevel(3);
            Plugin.Click(Tile(page, BombTile));

            // gridX = (int)((mouseX - 16) / 8): 28 gives 1, 36 gives 2.
            MoveAndPress(page, 28, 200);
            // A refused press leaves the bomb count at 4 and draws no explosion.
            Assert.Equal("4", Count(Tile(page, BombTile)).Text);
            Assert.Empty(Overlay(page).Children.OfType<Explosion>());

            MoveAndPress(page, 36, 200);
            Assert.Equal("3", Count(Tile(page, BombTile)).Text);
            Assert.Single(Overlay(page).Children.OfType<Explosion>());
        }
    }
}
