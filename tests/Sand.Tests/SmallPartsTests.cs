// Tests of the small parts: LevelComponent, PathFindingMap, Highscore, Common, StorageHandler.
using Sand.Components;
using Xunit;

namespace Sand.Tests
{
    public class SmallPartsTests
    {
        [Fact]
        public void LevelComponentContentRowsBecomeAColumnFirstGrid()
        {
            // Rows are comma-separated; only a lowercase 'x' is an object.
            LevelComponent component = new LevelComponent("icon.png", ComponentType.Vertical, "Part", 16, 8, "xx.,.Xx");

            // The content "xx.,.Xx" splits into the rows "xx." and ".Xx": width is the row length
            // (3) and height is the row count (2).
            Assert.Equal(3, component.ContentWidth);
            Assert.Equal(2, component.ContentHeight);
            // The grid is indexed [x, y]. Column 1 reads 'x' then 'X', which gives Object then
            // Empty. Column 2 reads '.' then 'x', which gives Empty then Object.
            Assert.Equal(new GridElement[,]
            {
                { GridElement.Object, GridElement.Empty },
                { GridElement.Object, GridElement.Empty },
                { GridElement.Empty, GridElement.Object },
            }, component.Content);
        }

        [Fact]
        public void PathFindingMapIsAWallOutsideItsThirtyThreeCells()
        {
            PathFindingMap map = new PathFindingMap();

            // Both corners of the valid range, 0 and 32, can be set, so each axis has 33 cells.
            map.Set(32, 32, GridElement.Object);
            map.Set(0, 5, GridElement.Object);
            Assert.Equal(GridElement.Object, map.Get(32, 32));
            Assert.Equal(GridElement.Object, map.Get(0, 5));
            Assert.Equal(GridElement.Empty, map.Get(31, 32));

            // Each coordinate here is one step outside the range. Set there is ignored without
            // throwing, and Get there reads Object.
            foreach ((int x, int y) in new[] { (-1, 0), (33, 0), (0, -1), (0, 33) })
            {
                map.Set(x, y, GridElement.Empty);
                Assert.Equal(GridElement.Object, map.Get(x, y));
            }
        }

        [Fact]
        public void FormatScorePadsWithZerosAndNeverCuts()
        {
            Highscore score = new Highscore() { Score = 42 };
            // With no argument the width is 8 digits.
            Assert.Equal("00000042", score.FormatScore());
            Assert.Equal("000042", score.FormatScore(6));

            score.Score = 1234567;
            // Seven digits is more than the asked width of 6, and the number comes back whole.
            Assert.Equal("1234567", score.FormatScore(6));
        }

        [Fact]
        public void NormalizeAngleWrapsByOneTurn()
        {
            Game.Start();

            // Only one turn is added or taken away: -30 + 360 = 330, and 370 - 360 = 10.
            Assert.Equal(330, Common.NormalizeAngle(-30));
            Assert.Equal(10, Common.NormalizeAngle(370));
            // 360 maps to 0, so 360 itself is never returned for an input within one turn.
            Assert.Equal(0, Common.NormalizeAngle(360));
            Assert.Equal(0, Common.NormalizeAngle(0));
            Assert.Equal(359.5, Common.NormalizeAngle(359.5));
            // -400 + 360 = -40 is still negative, because only a single turn is added.
            Assert.Equal(-40, Common.NormalizeAngle(-400));
        }

        [Fact]
        public void StorageHandlerReadsNullForAMissingKeyAndKeepsTheLastSetAcrossStarts()
        {
            // GetTempFileName creates the file. Deleting it leaves a unique path with no file, so
            // storage starts empty.
            string file = Path.GetTempFileName();
            File.Delete(file);
            try
            {
                Game.Start(null, file);
                // A key that was never set reads as null rather than throwing.
                Assert.Null(StorageHandler.Get(StorageHandler.Level3Complete));

                StorageHandler.Set(StorageHandler.Level3Complete, false);
                // The later Set replaces the earlier value for the same key.
                StorageHandler.Set(StorageHandler.Level3Complete, true);
                StorageHandler.Set("Name", "first");
                StorageHandler.Set("Name", "second");
                Assert.Equal(true, StorageHandler.Get(StorageHandler.Level3Complete));
                Assert.Equal("second", StorageHandler.Get("Name"));

                // Starting again on the same file loads what was saved, while Level4Complete,
                // never set, stays null.
                Game.Start(null, file);
                Assert.Equal(true, StorageHandler.Get(StorageHandler.Level3Complete));
                Assert.Equal("second", StorageHandler.Get("Name"));
                Assert.Null(StorageHandler.Get(StorageHandler.Level4Complete));
            }
            finally
            {
                // The file is removed even if an assertion fails.
                File.Delete(file);
            }
        }
    }
}
