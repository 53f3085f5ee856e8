// The game's high scores against the score service stand-in, started on a free loopback port.
using System.Windows.Controls;
using System.Xml.Linq;
using Liquid;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Sand.Components;
using ScoreServer;
using Silverlight;
using Xunit;

namespace Sand.Tests
{
    public class HighscoreJobsTests : IDisposable
    {
        private readonly WebApplication _service;
        private readonly int _port;
        private readonly HttpClient _client = new HttpClient();

        public HighscoreJobsTests()
        {
            _service = Game.StartScoreService(out _port);
        }

        public void Dispose()
        {
            _client.Dispose();
            _service.StopAsync().GetAwaiter().GetResult();
        }

        private string Post(string action, params string[] pairs)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            for (int i = 0; i < pairs.Length; i += 2) form.Add(pairs[i], pairs[i + 1]);
            HttpResponseMessage response = _client.PostAsync("http://127.0.0.1:" + _port + "/game-actions/" + action, new FormUrlEncodedContent(form)).Result;
            return response.Content.ReadAsStringAsync().Result;
        }

        private List<string> Totals()
        {
            return XElement.Parse(Post("FetchSandmaniaTotalScores", "level", "-1")).Elements("s").Select(s => s.Attribute("user").Value + " " + s.Attribute("score").Value).ToList();
        }

        private static Grid Rows(MainPage page)
        {
            Highscores table = (Highscores)page.Find<Border>("highscoresTableContainer").Child;
            return (Grid)table.FindName("Items");
        }

        private static int EndLevelOneEarly(MainPage page)
        {
            Game.Choose(Game.OpenLevel(page, 1), "ok");
            Plugin.Click(page.Find<Button>("beginNow"));
            Game.Frames(1);
            Plugin.Click(page.Find<Button>("endNow"));
            Game.FramesUntil(() => page.Find<Dialog>("levelFailedDialog").IsOpen, 5);
            Level level = (Level)page.Find<Canvas>("LevelContainer").Children[0];
            return (level.EarlyStartTime + level.EarlyFinishTime) * 5;
        }

        [Fact]
        public void FrontPageShowsTheHighScoreTableFromTheSite()
        {
            MainPage page = Game.Start("alice", null, _port);
            Game.FramesUntil(() => page.Find<Border>("highscoresTableContainer").Child != null);
            Assert.Empty(Rows(page).Children);

            Post("RegisterHighscore", "username", "carol", "score", "400", "key", ((400 * 25) >> 3).ToString(), "level", "2");
            page = Game.Start("alice", null, _port);
            Game.FramesUntil(() => page.Find<Border>("highscoresTableContainer").Child != null);

            Assert.Equal(new[] { "1", "carol", "00000400" }, Rows(page).Children.OfType<TextBlock>().Select(t => t.Text));
            // Each cell's background fades in under its text.
            Game.Frames(70);
            Assert.Equal(new[] { 0.5, 0.5, 0.5 }, Rows(page).Children.OfType<Border>().Select(b => b.Opacity));
            Assert.IsType<Border>(Rows(page).Children[0]);
        }

        [Fact]
        public void StartingAGameRecordsAPlayForPlayerAndGuest()
        {
            ScoreStore store = _service.Services.GetRequiredService<ScoreStore>();
            MainPage page = Game.Start("alice", null, _port);
            Plugin.Click(page.Find<Button>("startGame"));
            Game.FramesUntil(() => store.Plays.Count == 1);
            Assert.Equal(new GamePlay("alice", "GAME_PAGE_ID", Common.InstanceID), store.Plays[0]);

            page = Game.Start(null, null, _port);
            Plugin.Click(page.Find<Button>("startGame"));
            Game.FramesUntil(() => store.Plays.Count == 2);
            Assert.Equal("", store.Plays[1].Username);
        }

        [Fact]
        public void FinishingALevelRegistersThePlayersScoreAsHerBestAndTheAllTimeBest()
        {
            MainPage page = Game.Start("alice", null, _port);
            Game.FramesUntil(() => page.Find<Border>("highscoresTableContainer").Child != null);

            int score = EndLevelOneEarly(page);

            Assert.True(score > 0);
            Assert.StartsWith("Your score has been submitted!", page.Find<TextBlock>("levelFailedTextLine3").Text);
            Game.FramesUntil(() => Rows(page).Children.Count == 6);
            Assert.Equal("alice", Rows(page).Children.OfType<TextBlock>().ElementAt(1).Text);
            Assert.Equal(new[] { "alice " + score }, Totals());

            Game.Choose(page.Find<Dialog>("levelFailedDialog"), "retry");
            Assert.Equal(score.ToString().PadLeft(6, '0'), page.Find<TextBlock>("userBestScore").Text);
            Assert.Equal(score.ToString().PadLeft(6, '0') + " by alice", page.Find<TextBlock>("alltimeBestScore").Text);

            page = Game.Start("alice", null, _port);
            // The level and user bests come from the site at the start, beside the total list.
            Game.FramesUntil(() => page.Find<Border>("highscoresTableContainer").Child != null);
            Thread.Sleep(200);
            Game.Frames(2);
            Plugin.Click(page.Find<Button>("startGame"));
            Game.Frames(40);
            Plugin.Click(page.Find<Button>("LevelSelect_1"));
            Assert.Equal(score.ToString().PadLeft(6, '0') + " by alice", page.Find<TextBlock>("alltimeBestScore").Text);
            Assert.Equal(score.ToString().PadLeft(6, '0'), page.Find<TextBlock>("userBestScore").Text);
        }

        [Fact]
        public void AGuestsScoreIsNotSent()
        {
            MainPage page = Game.Start(null, null, _port);

            Assert.True(EndLevelOneEarly(page) > 0);
            Game.Frames(30);
            Thread.Sleep(200);
            Game.Frames(30);

            Assert.StartsWith("Please login to save your scores.", page.Find<TextBlock>("levelFailedTextLine3").Text);
            Assert.Empty(Totals());
        }
    }
}
