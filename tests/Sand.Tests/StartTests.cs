// The game started as the host starts it: front page, demo, FPS counter, more games, errors.
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Sand.Components;
using Silverlight;
using Xunit;

namespace Sand.Tests
{
    public class StartTests
    {
        [Fact]
        public void FrontPageShowsThePlayerOrGuestAndStoresTheInstance()
        {
            // The file is deleted again so that the path is unique and storage starts with no
            // file.
            string storage = Path.GetTempFileName();
            File.Delete(storage);
            // With no user name, the login shows Guest, and an empty storage counts as a first
            // play.
            MainPage page = Game.Start(null, storage);
            Assert.Equal("Guest", page.Find<TextBlock>("userLogin").Text);
            Assert.True(Common.IsFirstPlay);
            // The instance ID saved by the first start is kept so it can be compared after the
            // restart.
            string instance = (string)IsolatedStorageSettings.ApplicationSettings["InstanceID"];

            // The second start reuses the same storage file, so the stored instance ID and the
            // played flag are found.
            page = Game.Start("bob", storage);

            Assert.Equal("bob", page.Find<TextBlock>("userLogin").Text);
            Assert.False(Common.IsFirstPlay);
            Assert.Equal(instance, Common.InstanceID);
        }

        [Fact]
        public void DemoSandFallsOverTheFrontPage()
        {
            MainPage page = Game.Start();
            Canvas demo = page.Find<Canvas>("DemoContainer");
            // Frames run until the demo container has its one child, for at most 10 frames.
            Game.FramesUntil(() => demo.Children.Count == 1, 10);
            // Children[2] of the demo canvas is the sand image. The Pixels array is held without
            // copying, so later frames show up in it, while the clone below freezes an earlier
            // state.
            int[] sand = ((WriteableBitmap)((Image)((Canvas)demo.Children[0]).Children[2]).Source).Pixels;

            Game.Frames(120);
            int[] before = (int[])sand.Clone();
            Game.Frames(100);

            Assert.Contains(before, p => p != 0);
            Assert.Contains(sand, p => p != 0);
            Assert.NotEqual(before, sand);
        }

        [Fact]
        public void DemoLogosAndEmptiedPipesFadeOutAndComeBack()
        {
            MainPage page = Game.Start();
            Image logo = page.Find<Image>("LogoTopImage");
            Canvas demo = page.Find<Canvas>("DemoContainer");
            Game.FramesUntil(() => demo.Children.Count == 1, 10);
            // The demo's overlay holds the images of its three pipes.
            Canvas pipes = (Canvas)((Canvas)demo.Children[0]).Children[3];
            UIElement first = pipes.Children[0];

            // Each wait is capped at a frame count: first the pipe fades below half opacity, then
            // it is removed.
            Game.FramesUntil(() => first.Opacity < 0.5, 1000);
            Game.FramesUntil(() => !pipes.Children.Contains(first), 60);
            // Back at three children after the removal, so another pipe image has been added.
            Assert.Equal(3, pipes.Children.Count);
            // The logo fades fully out and then fully back in.
            Game.FramesUntil(() => logo.Opacity <= 0, 1500);
            Game.FramesUntil(() => logo.Opacity >= 1, 300);
        }

        [Fact]
        public void NumPad9TogglesTheFpsCounter()
        {
            MainPage page = Game.Start();
            Game.Frames(2);

            Plugin.KeyDown(Key.NumPad9);
            // The counter's text is checked only after more than a second of real time and two
            // more frames.
            Thread.Sleep(1100);
            Game.Frames(2);
            Assert.EndsWith("FPS", page.Find<TextBlock>("fps").Text);

            Plugin.KeyDown(Key.NumPad9);
            // A second NumPad9 turns the counter off again.
            Assert.False(Common.ShowFPS);
        }

        [Fact]
        public void MoreGamesSendsTheBrowserToTheGamesPage()
        {
            MainPage page = Game.Start();
            List<string> calls = new List<string>();
            Action<string, string> record = (call, argument) => calls.Add(call + " " + argument);
            // The handler is removed in finally so that it records nothing after this test, even
            // if the click throws.
            Plugin.BrowserCall += record;
            try
            {
                Plugin.Click(page.Find<Button>("moreGames"));
            }
            finally
            {
                Plugin.BrowserCall -= record;
            }
            // Exactly one browser call is made, and it is a Navigate.
            Assert.Equal(new[] { "Navigate http://www.games.example/games.aspx" }, calls);
        }

        [Fact]
        public void AnUnhandledErrorIsReportedToThePage()
        {
            MainPage page = Game.Start();
            // A second Click handler that throws is added beside the button's own.
            page.Find<Button>("startGame").Click += delegate { throw new InvalidOperationException("broken \"tile\""); };
            List<string> evals = new List<string>();
            Action<string, string> record = (call, argument) => { if (call == "Eval") evals.Add(argument); };
            Plugin.BrowserCall += record;
            try
            {
                Plugin.Click(page.Find<Button>("startGame"));
                // Two frames run after the click before the calls are checked.
                Game.Frames(2);
            }
            finally
            {
                Plugin.BrowserCall -= record;
            }
            Assert.Single(evals);
            // The double quotes in the message come out as single quotes inside the double-quoted
            // script string passed to Eval.
            Assert.StartsWith("throw new Error(\"Unhandled Error in Silverlight Application broken 'tile'", evals[0]);
        }
    }
}
