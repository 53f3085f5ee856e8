// Tests of MainPage.EndGetHighscores: the service's answer read into its list, the table drawn, a level opened on a short list.
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Liquid;
using Liquid.Components;
using Sand.Components;
using Xunit;

namespace Sand.Tests
{
    public class HighscoreListTests
    {
        // The site's answer as Comms hands it to the page.
        private static void Answer(MainPage page, string xml, HighscoreType type)
        {
            typeof(MainPage).GetMethod("EndGetHighscores", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(page, new object[] { new HttpResponseCompleteEventArgs(xml, type) });
        }

        [Fact]
        public void AnswerIsReadIntoTheTaggedListAndOnlyTheTotalListDrawsTheTable()
        {
            MainPage page = Game.Start();
            Dictionary<HighscoreType, List<Highscore>> lists = (Dictionary<HighscoreType, List<Highscore>>)typeof(MainPage)
                .GetField("_highscores", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(page);
            Border container = page.Find<Border>("highscoresTableContainer");
            string xml = "<scores>"
                + "<s user=\"ann\" date=\"2024-05-01 10:20:30\" score=\"350\" level=\"3\"/>"
                + "<s user=\"bob\" date=\"2024-04-30\" score=\"120\" level=\"-1\"/>"
                + "</scores>";

            Answer(page, xml, HighscoreType.UserBest);
            Assert.Equal(new[] { ("ann", 350, 3, new DateTime(2024, 5, 1, 10, 20, 30)), ("bob", 120, -1, new DateTime(2024, 4, 30)) },
                lists[HighscoreType.UserBest].Select(h => (h.Username, h.Score, h.Level, h.Date)));
            // The other lists keep the 16 placeholders the page starts with.
            Assert.Equal(16, lists[HighscoreType.LevelBest].Count);
            Assert.Null(container.Child);

            Answer(page, "<scores><s user=\"cy\" date=\"2024-01-02\" score=\"7\" level=\"1\"/></scores>", HighscoreType.LevelBest);
            Assert.Equal(new[] { "cy" }, lists[HighscoreType.LevelBest].Select(h => h.Username));
            Assert.Equal(2, lists[HighscoreType.UserBest].Count);
            Assert.Null(container.Child);

            Answer(page, xml, HighscoreType.BestOfTotal);
            Assert.Equal(new[] { "ann", "bob" }, lists[HighscoreType.BestOfTotal].Select(h => h.Username));
            Assert.IsType<Highscores>(container.Child);
            Assert.Equal(Visibility.Visible, container.Visibility);
        }

        [Fact]
        public void ALevelOpensWhenTheSiteListsNoBestForIt()
        {
            MainPage page = Game.Start();
            Answer(page, "<scores></scores>", HighscoreType.LevelBest);

            Game.OpenLevel(page, 1);

            Assert.Single(page.Find<Canvas>("LevelContainer").Children.OfType<Level>());
            Assert.Equal("", page.Find<TextBlock>("alltimeBestScore").Text);
        }
    }
}
