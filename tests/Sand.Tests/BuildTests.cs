// The page and its user controls as their XAML builds them.
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Sand.Components;
using Xunit;

namespace Sand.Tests
{
    public class BuildTests
    {
        [Fact]
        public void HighscoresShowTenRowsInRankOrderWithThePlayersRowsBold()
        {
            Game.Start();
            Common.Username = "bob";
            List<Highscore> scores = new List<Highscore>();
            for (int i = 0; i < 12; i++)
            {
                scores.Add(new Highscore() { Username = i % 4 == 1 ? "bob" : "user" + i, Score = 1000 - i });
            }
            Highscores table = new Highscores();

            table.Build(scores);

            List<TextBlock> items = ((Grid)table.FindName("Items")).Children.OfType<TextBlock>().ToList();
            Assert.Equal(30, items.Count);
            for (int row = 0; row < 10; row++)
            {
                TextBlock rank = items[row * 3];
                TextBlock name = items[row * 3 + 1];
                Assert.Equal((row + 1).ToString(), rank.Text);
                Assert.Equal(scores[row].Username, name.Text);
                Assert.Equal((1000 - row).ToString().PadLeft(8, '0'), items[row * 3 + 2].Text);
                Assert.Equal(name.Text == "bob" ? FontWeights.Bold : FontWeights.Normal, name.FontWeight);
            }
            Assert.Equal(3, ((Grid)table.FindName("Header")).Children.OfType<TextBlock>().Count());
        }

        [Fact]
        public void LevelSelectItemSwitchesBetweenItsNumberAndItsLock()
        {
            Game.Start();
            LevelSelectItem item = new LevelSelectItem() { LevelNo = 12 };
            StackPanel text = (StackPanel)item.FindName("text");
            Image locked = (Image)item.FindName("locked");
            Assert.Equal(2, text.Children.Count);

            item.SetEnabledState(false);
            Assert.Equal(Visibility.Collapsed, text.Visibility);
            Assert.Equal(Visibility.Visible, locked.Visibility);

            item.SetEnabledState(true);
            Assert.Equal(Visibility.Visible, text.Visibility);
            Assert.Equal(Visibility.Collapsed, locked.Visibility);
        }

        [Fact]
        public void MainPageLoadsFromItsXamlWithEveryNamedFieldFilled()
        {
            MainPage page = Game.Start();

            // The XAML build step's fields are the page's internal ones.
            FieldInfo[] named = typeof(MainPage).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(f => f.IsAssembly).ToArray();
            Assert.True(named.Length > 60);
            Assert.All(named, f => Assert.NotNull(f.GetValue(page)));
            Assert.Equal(16, page.Find<Canvas>("levelSelectButtons").Children.Count);
            Assert.Equal(-1, ((LevelSelectItem)page.Find<Button>("LevelSelect_16").Content).LevelNo);
        }
    }
}
