// Tests of Platform: moving between MinX and MaxX, the automatic fade-out, eroding by a stamp.
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Sand.Components;
using Xunit;

namespace Sand.Tests
{
    public class PlatformTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so Game.Start runs before each one.
        /// </summary>
        public PlatformTests()
        {
            Game.Start();
        }

        /// <summary>
        /// A two-by-one platform with both pixels opaque white, the value the sand tests use for
        /// walls; it gives Update something to stamp while only position and events are checked.
        /// </summary>
        private static Platform Block(int x, int y)
        {
            WriteableBitmap bmp = new WriteableBitmap(2, 1);
            bmp.Pixels[0] = bmp.Pixels[1] = unchecked((int)0xFFFFFFFF);
            return new Platform(bmp, x, y, false);
        }

        private static SandSprite Sand()
        {
            SandSprite sand = new SandSprite(40, 17);
            sand.Setup(0, Colors.Green);
            return sand;
        }

        [Fact]
        public void MovingPlatformTurnsAtMinXAndMaxX()
        {
            SandSprite sand = Sand();
            Platform platform = Block(10, 5);
            platform.MinX = 4;
            platform.MaxX = 16;
            platform.DirX = 4;

            // The first update only stamps the platform into the sand.
            platform.Update(sand);
            Assert.Equal(10, platform.X);

            List<(int, int)> steps = new List<(int, int)>();
            for (int k = 0; k < 7; k++)
            {
                platform.Update(sand);
                steps.Add((platform.X, platform.DirX));
            }

            // From X 10 with DirX 4: 14, then 18 would pass MaxX, so X is held at 16 and DirX
            // flips. Then 12 and 8, then 4 equals MinX exactly and DirX stays -4. The next step to
            // 0 is held at 4 and flips DirX, then 8.
            Assert.Equal(new[] { (14, 4), (16, -4), (12, -4), (8, -4), (4, -4), (4, 4), (8, 4) }, steps);
            // Only DirX was set, so Y keeps its starting value.
            Assert.Equal(5, platform.Y);
        }

        [Fact]
        public void AutoFadeoutRaisesFadeoutThenFadedoutOnceAfterTheFade()
        {
            SandSprite sand = Sand();
            Platform platform = Block(10, 5);
            // Fadeout is expected on the third update and not before.
            platform.AutoFadeout = 3;
            int fadeouts = 0;
            int fadedouts = 0;
            platform.Fadeout += (s, e) => fadeouts++;
            platform.Fadedout += (s, e) => fadedouts++;

            platform.Update(sand);
            platform.Update(sand);
            Assert.Equal(0, fadeouts);
            platform.Update(sand);
            Assert.Equal(1, fadeouts);

            // The fade takes 1.0 / 0.02 = 50 updates, counting the one that started it.
            for (int k = 0; k < 48; k++)
            {
                platform.Update(sand);
            }
            // Forty-nine updates of the fade, counting the third, leave it one short of done.
            Assert.Equal(0, fadedouts);
            for (int k = 0; k < 30; k++)
            {
                platform.Update(sand);
            }
            // Thirty more run well past the end; Fadedout is counted once and Fadeout is not
            // raised again.
            Assert.Equal(1, fadedouts);
            Assert.Equal(1, fadeouts);
        }

        [Fact]
        public void RemoveErodesOnlyUnderNonMaskStampPixelsAndSkipsThoseOutside()
        {
            // The placeholder images are 1x1, so the platform has a single pixel at (0, 0).
            Platform platform = new Platform("Sand;component/images/pot7.png", "Sand;component/images/pot7x.png",
                "Sand;component/images/pot7y.png", 0, 0);
            int[] image = ((WriteableBitmap)platform.Image.Source).Pixels;
            int[] underlay = ((WriteableBitmap)platform.Underlay.Source).Pixels;
            // The single pixel starts set in both bitmaps, so clearing it can be seen.
            Assert.NotEqual(0, image[0]);
            Assert.NotEqual(0, underlay[0]);

            // Placed at (-2, -1), stamp pixel (2, 1) covers the platform's pixel; all others lie
            // outside it.
            const uint mask = 0xFF000000;
            const uint solid = 0xFFFFFFFF;
            // Index 6 of the row-major four-by-two stamp is column 2 of row 1, here the mask
            // colour, so nothing on the platform is eroded.
            platform.Remove(-2, -1, Stamp(solid, solid, solid, solid, solid, solid, mask, solid), 528);
            Assert.NotEqual(0, image[0]);
            Assert.NotEqual(0, underlay[0]);

            // Now only index 6 is solid, so the pixel is cleared to 0 in both the image and the
            // underlay.
            platform.Remove(-2, -1, Stamp(mask, mask, mask, mask, mask, mask, solid, mask), 528);
            Assert.Equal(0, image[0]);
            Assert.Equal(0, underlay[0]);
        }

        /// <summary>
        /// Fills a four-by-two sprite row by row from the given values, cast to int.
        /// </summary>
        private static Sprite Stamp(params uint[] pixels)
        {
            Sprite stamp = new Sprite(4, 2);
            for (int i = 0; i < pixels.Length; i++)
            {
                stamp.Bitmap.Pixels[i] = unchecked((int)pixels[i]);
            }
            return stamp;
        }
    }
}
