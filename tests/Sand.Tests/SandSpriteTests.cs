// Tests of SandSprite: grains falling and resting, captured sand, Remove, placement and stamping.
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Sand.Components;
using Xunit;

namespace Sand.Tests
{
    public class SandSpriteTests
    {
        /// <summary>
        /// Opaque white as a signed pixel value; Draw writes it for 'W', and the asserts compare
        /// sand pixels against it.
        /// </summary>
        private const int Wall = unchecked((int)0xFFFFFFFF);

        public SandSpriteTests()
        {
            // BlitAndStore draws on Common.Random, whose static constructor needs the App.
            Game.Start();
        }

        // One character a pixel: '.' the platforms' mask (opaque black), 'W' wall, '1' to '7' the
        // fills (grey, red, green, blue, black, white, magenta), any other letter a grain colour.
        private static Sprite Draw(params string[] rows)
        {
            // Indexed by c - '1', so '1' is grey and '7' magenta; the capture test expects fill n
            // to be counted under id n.
            int[] fills = { unchecked((int)0xFF808080), unchecked((int)0xFFFF0000), unchecked((int)0xFF00FF00),
                unchecked((int)0xFF0000FF), unchecked((int)0xFF202020), unchecked((int)0xFFF0F0F0), unchecked((int)0xFFFF00FF) };
            Sprite sprite = new Sprite(rows[0].Length, rows.Length);
            for (int y = 0; y < rows.Length; y++)
            {
                for (int x = 0; x < rows[0].Length; x++)
                {
                    char c = rows[y][x];
                    // The checks run in order, so '.', 'W' and the digits are taken before a
                    // character falls through to Grain.
                    sprite.Bitmap.Pixels[y * rows[0].Length + x] = c == '.' ? unchecked((int)0xFF000000)
                        : c == 'W' ? Wall
                        : c >= '1' && c <= '7' ? fills[c - '1']
                        : Grain(c);
                }
            }
            return sprite;
        }

        private static int Grain(char c)
        {
            // Opaque, with the character code in the green byte: 'a' is 0x61, giving 0xFF006100.
            // Red and blue stay zero and letters keep green below 0x80, so no letter grain equals
            // the mask, the wall or a fill.
            return unchecked((int)0xFF000000) | (c << 8);
        }

        // 17 rows: the drawn scene and free rows below it.
        private static SandSprite Scene(params string[] rows)
        {
            return Scene(17, rows);
        }

        private static SandSprite Scene(int height, params string[] rows)
        {
            SandSprite sand = new SandSprite(rows[0].Length, height);
            sand.Setup(0, Colors.Green);
            sand.BlitAndStore(0, 0, Draw(rows), Sprite.BitmapMaskColor, Sprite.NonMaskColor);
            return sand;
        }

        private static int At(Sprite s, int x, int y)
        {
            return s.Bitmap.Pixels[y * s.Width + x];
        }

        /// <summary>
        /// Returns every pixel exactly equal to the grain's colour in row-major order, so asserts
        /// on several hits depend on that order.
        /// </summary>
        private static List<(int X, int Y)> Find(SandSprite sand, char grain)
        {
            List<(int X, int Y)> found = new List<(int X, int Y)>();
            for (int i = 0; i < sand.Bitmap.Pixels.Length; i++)
            {
                if (sand.Bitmap.Pixels[i] == Grain(grain))
                {
                    found.Add((i % sand.Width, i / sand.Width));
                }
            }
            return found;
        }

        [Fact]
        public void GrainFallsARowPerUpdateRestsOnAWallAndSlidesPastAnEdge()
        {
            // Grain a at (5, 1) lies above the wall run from column 2 to 10 on row 10; grain b at
            // (26, 1) lies above a single wall pixel at (26, 10).
            SandSprite sand = Scene(
                "........................................",
                ".....a....................b.............",
                "........................................",
                "........................................",
                "........................................",
                "........................................",
                "........................................",
                "........................................",
                "........................................",
                "........................................",
                "..WWWWWWWWW...............W.............");

            for (int k = 1; k <= 8; k++)
            {
                sand.Update(sand);
                // After k updates each grain is on row 1 + k, one row per update and never more;
                // after eight, both sit on row 9, just above row 10.
                Assert.Equal(new[] { (5, 1 + k) }, Find(sand, 'a'));
                Assert.Equal(new[] { (26, 1 + k) }, Find(sand, 'b'));
            }

            // b sits on a single wall pixel, so its next step is diagonally past the edge.
            sand.Update(sand);
            (int X, int Y) b = Assert.Single(Find(sand, 'b'));
            Assert.Equal(10, b.Y);
            // Either side is accepted, so the test does not fix which way the grain slides.
            Assert.Equal(1, Math.Abs(b.X - 26));

            for (int k = 0; k < 20; k++)
            {
                sand.Update(sand);
            }
            // Columns 4 to 6 of row 10 are all wall, so a has no way down and stays put through
            // twenty more updates.
            Assert.Equal(new[] { (5, 9) }, Find(sand, 'a'));
            Assert.Equal(Wall, At(sand, 5, 10));
        }

        [Fact]
        public void UpdateSkipsRowsAboveTheTopInItsLastPass()
        {
            // With 480 rows the last 16-row pass starts at row 13, so it reaches up to row -2.
            SandSprite sand = Scene(480, "........................................", ".....a..................................");

            // Exactly one row of movement for a grain on row 1 shows that the last pass neither
            // skips it nor moves it twice.
            sand.Update(sand);

            Assert.Equal(new[] { (5, 2) }, Find(sand, 'a'));
        }

        [Fact]
        public void GrainsRestingOnEachFillAreCountedUnderThatFillsId()
        {
            // Seven pots, fills 1 to 7, and grain h on a bare wall.
            SandSprite sand = Scene(
                "........................................",
                "..a....b....c....d....e....f....g....h..",
                "........................................",
                "........................................",
                "........................................",
                "........................................",
                "........................................",
                "........................................",
                ".W1W..W2W..W3W..W4W..W5W..W6W..W7W......",
                ".W1W..W2W..W3W..W4W..W5W..W6W..W7W......",
                ".W1W..W2W..W3W..W4W..W5W..W6W..W7W......",
                ".W1W..W2W..W3W..W4W..W5W..W6W..W7W......",
                ".WWW..WWW..WWW..WWW..WWW..WWW..WWW..WWW.");

            // Each pot's fill column lies under its grain, at columns 2, 7, and so on to 32;
            // grains fall through the fill rows and rest on row 11 above the bottom wall after ten
            // updates.
            for (int k = 0; k < 20; k++)
            {
                sand.Update(sand);
            }

            Dictionary<int, List<int>> captured = sand.GetCapturedSand();
            // Keys are exactly ids 1 to 7: grain h rests on a bare wall with no fill under it and
            // adds no key.
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7 }, captured.Keys.OrderBy(k => k));
            for (int id = 1; id <= 7; id++)
            {
                Assert.Equal(new[] { Grain("abcdefg"[id - 1]) }, captured[id]);
            }
            Assert.Equal(new[] { (37, 11) }, Find(sand, 'h'));
        }

        [Fact]
        public void RemoveClearsTheStampedAreaItsIdsAndItsGrains()
        {
            SandSprite sand = Scene(
                "........................................",
                "............a...........................",
                "........................................",
                "........................................",
                "........................................",
                "........................................",
                "........................................",
                "........................................",
                "..........W11111W.......................",
                "..........W11111W.......................",
                "..........W11111W.......................",
                "..........W11111W.......................",
                "..........WWWWWWW.......................");
            // Grain a falls into the fill of id 1, between walls at columns 10 and 16, and rests
            // on row 11.
            for (int k = 0; k < 15; k++)
            {
                sand.Update(sand);
            }
            Assert.Equal(new[] { (12, 11) }, Find(sand, 'a'));

            // The stamp's 'W' pixels erode and its '.' is the mask. Placed at (10, 10), it covers
            // columns 10 to 12 of row 10 and 10 to 13 of row 11, taking wall, fill and grain a at
            // (12, 11).
            sand.Remove(10, 10, Draw(
                "WWW.",
                "WWWW"));

            foreach ((int x, int y) in new[] { (10, 10), (11, 10), (12, 10), (10, 11), (11, 11), (12, 11), (13, 11) })
            {
                // Under each eroding stamp pixel, both the sand pixel and the fill id are zeroed.
                Assert.Equal(0, At(sand, x, y));
                Assert.Equal(0, At(sand.PlatformSprite, x, y));
            }
            // Under the stamp's mask pixel and outside the stamp all stays.
            Assert.Equal(1, At(sand.PlatformSprite, 13, 10));
            Assert.Equal(1, At(sand.PlatformSprite, 14, 11));
            Assert.Equal(Wall, At(sand, 10, 9));
            Assert.Equal(Wall, At(sand, 12, 12));

            // The removed grain is no longer moved or counted.
            sand.Update(sand);
            Assert.Equal(0, sand.Count);
        }

        [Fact]
        public void PlatformCannotBePlacedOnAWallAFillOrPastTheEnd()
        {
            SandSprite sand = Scene(
                "....................",
                "....................",
                "....................",
                "....................",
                "....................",
                ".....W....1.........");
            // Solid at (0, 0), (0, 1) and (1, 1), mask at (1, 0). At (4, 4), solid (1, 1) lands on
            // the wall at (5, 5); at (9, 4) it lands on the fill at (10, 5); at (0, 16) the bottom
            // row would be row 17 of a 17-row sprite.
            Platform platform = new Platform(Draw(
                "W.",
                "WW").Bitmap, 0, 0, false);

            Assert.True(sand.CanPlatformBePlaced(platform, 0, 0));
            Assert.False(sand.CanPlatformBePlaced(platform, 4, 4));
            Assert.False(sand.CanPlatformBePlaced(platform, 9, 4));
            // Only the mask pixel lies on the wall.
            Assert.True(sand.CanPlatformBePlaced(platform, 4, 5));
            // The bottom row would lie below the last row.
            Assert.False(sand.CanPlatformBePlaced(platform, 0, 16));
        }

        [Fact]
        public void BlitAndStoreMakesGrainsOfAllButWallAndFillColours()
        {
            SandSprite sand = Scene(
                "....................",
                "....................",
                "..a.................");

            // Drawn at (2, 2): the mask lies over grain a, the wall at (3, 2), fill 1 at (4, 2),
            // and grain b at (5, 2).
            sand.BlitAndStore(2, 2, Draw(".W1b"), Sprite.BitmapMaskColor, Sprite.NonMaskColor);

            Assert.Equal(Grain('a'), At(sand, 2, 2));
            Assert.Equal(Wall, At(sand, 3, 2));
            // A wall goes into the sand bitmap and gets id 0; a fill goes in as id 1 with its sand
            // pixel left 0.
            Assert.Equal(0, At(sand.PlatformSprite, 3, 2));
            Assert.Equal(0, At(sand, 4, 2));
            Assert.Equal(1, At(sand.PlatformSprite, 4, 2));
            Assert.Equal(Grain('b'), At(sand, 5, 2));

            // Both grains fall; the wall and the fill stay where they are.
            sand.Update(sand);
            Assert.Equal(new[] { (2, 3) }, Find(sand, 'a'));
            Assert.Equal(new[] { (5, 3) }, Find(sand, 'b'));
            Assert.Equal(Wall, At(sand, 3, 2));
            // The fill does not fall: row 3 under it stays 0 and its id stays on row 2.
            Assert.Equal(0, At(sand, 4, 3));
            Assert.Equal(1, At(sand.PlatformSprite, 4, 2));
        }
    }
}
