// Test helpers: start the game as the host does (Plugin.Start with App), run frames, find elements.
using System.Net;
using System.Net.Sockets;
using System.Windows;
using Microsoft.AspNetCore.Builder;
using Sand.Components;
using Silverlight;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sand.Tests
{
    public static class Game
    {
        /// <summary>A loopback port nothing listens on, so the score service is out of reach.</summary>
        public static readonly int DeadPort = FreePort();

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Starts the game as the host does; the score service is looked for on the given port.
        /// Common's statics outlive a start, so each start resets those a fresh plug-in would have.
        /// </summary>
        public static MainPage Start(string user = null, string storageFile = null, int port = 0)
        {
            string site = "http://127.0.0.1:" + (port == 0 ? DeadPort : port) + "/";
            Plugin.Source = new System.Uri(site + "ClientBin/Sand.xap");
            Plugin.StorageFile = storageFile ?? Path.GetTempFileName();
            if (storageFile == null) File.Delete(Plugin.StorageFile);
            Dictionary<string, string> initParams = new Dictionary<string, string>();
            if (user != null) initParams.Add("un", user);
            if (Application.Current != null)
            {
                // Common's static constructor reads the site from the first application only.
                Common.WebsiteURL = site;
                Common.Username = string.Empty;
                Common.ShowFPS = false;
                Common.IsPaused = false;
            }
            return (MainPage)Plugin.Start(() => new App(), initParams).RootVisual;
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Plugin.RunFrame();
        }

        /// <summary>Runs frames until the condition holds; fails after the given number.</summary>
        public static void FramesUntil(Func<bool> condition, int max = 5000)
        {
            for (int i = 0; i < max && !condition(); i++)
            {
                Plugin.RunFrame();
                if (i % 10 == 0) Thread.Sleep(1);
            }
            Assert.True(condition(), "condition not reached in " + max + " frames");
        }

        /// <summary>From the front page, as a player: start, choose the level, wait for its dialog.</summary>
        public static Liquid.Dialog OpenLevel(MainPage page, int levelNo)
        {
            Plugin.Click(page.Find<System.Windows.Controls.Button>("startGame"));
            Frames(40);
            Plugin.Click(page.Find<System.Windows.Controls.Button>("LevelSelect_" + levelNo));
            Liquid.Dialog preGame = page.Find<Liquid.Dialog>("preGameDialog");
            FramesUntil(() => preGame.IsOpen, 100);
            return preGame;
        }

        public static void Choose(Liquid.Dialog dialog, string tag)
        {
            Plugin.Click(dialog.Buttons.Single(b => (string)b.Tag == tag));
        }

        /// <summary>After the fade out: the front page shows and the game's canvas is gone.</summary>
        public static void AssertOnFrontPage(MainPage page)
        {
            Assert.Equal(Visibility.Visible, page.Find<System.Windows.Controls.Canvas>("GameFront").Visibility);
            Assert.Equal(Visibility.Collapsed, page.Find<System.Windows.Controls.Canvas>("GameCanvas").Visibility);
        }

        public static T Find<T>(this MainPage page, string name)
        {
            return (T)page.FindName(name);
        }

        public static WebApplication StartScoreService(out int port)
        {
            port = FreePort();
            return ScoreServer.ScoreService.Start(port);
        }
    }
}
