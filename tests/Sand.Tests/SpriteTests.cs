// Tests of Sprite's pixel work: alpha removal, black-and-white, masked blit, distinct colours.
using System.Windows.Media.Imaging;
using Sand.Components;
using Xunit;

namespace Sand.Tests
{
    public class SpriteTests
    {
        /// <summary>
        /// The height is pixels.Length / width, so callers pass a whole number of rows. The uint
        /// literals are reinterpreted as int with unchecked, because values with the top bit set
        /// exceed int.MaxValue.
        /// </summary>
        private static Sprite Make(int width, params uint[] pixels)
        {
            Sprite sprite = new Sprite(new WriteableBitmap(width, pixels.Length / width));
            for (int i = 0; i < pixels.Length; i++)
            {
                sprite.Bitmap.Pixels[i] = unchecked((int)pixels[i]);
            }
            return sprite;
        }

        private static int[] Ints(params uint[] pixels)
        {
            // Expected arrays are built in the same signed form as Bitmap.Pixels so that they
            // compare equal.
            return pixels.Select(p => unchecked((int)p)).ToArray();
        }

        [Fact]
        public void AlphaPixelsTurnOpaqueBlackAndColouredPixelsTurnWhite()
        {
            Sprite alpha = Make(5, 0x00000000, 0x80FF0000, 0xFE123456, 0xFF123456, 0xFF000000);
            alpha.RemoveAllAlphaPixels();
            // Only the fully opaque 0xFF123456 keeps its colour. 0xFE123456, one step below full
            // alpha, turns opaque black like the transparent pixels.
            Assert.Equal(Ints(0xFF000000, 0xFF000000, 0xFF000000, 0xFF123456, 0xFF000000), alpha.Bitmap.Pixels);

            // Any colour becomes white with its alpha kept; black stays at any alpha.
            Sprite bw = Make(5, 0x80123456, 0xFF000001, 0x00010000, 0xFF000000, 0x40000000);
            bw.ConvertToBW();
            Assert.Equal(Ints(0x80FFFFFF, 0xFFFFFFFF, 0x00FFFFFF, 0xFF000000, 0x40000000), bw.Bitmap.Pixels);
        }

        [Fact]
        public void MaskedBlitPaintsTheNonMaskColourWhereTheSourceIsNotTheMask()
        {
            // The target is a 4x4 bitmap with every pixel set to 7.
            Sprite target = Make(4, Enumerable.Repeat(7u, 16).ToArray());
            // The third pixel differs from the mask in alpha only, so it counts as solid.
            Sprite source = Make(2,
                0x00000000, 0xFF00FF00,
                0x01000000, 0x00000000);

            // The source's top-left corner lands at target (1, 2), index 9, where the mask pixel
            // leaves 7. Source (1, 0) maps to index 10 and source (0, 1) to index 13, and both
            // take the non-mask colour, not the source's own green.
            target.Blit(1, 2, source, Sprite.MaskColor, Sprite.NonMaskColor);

            const uint red = 0xFFFF0000;
            Assert.Equal(Ints(
                7, 7, 7, 7,
                7, 7, 7, 7,
                7, 7, red, 7,
                7, red, 7, 7), target.Bitmap.Pixels);
        }

        [Fact]
        public void DistinctColoursComeInOrderOfFirstAppearance()
        {
            Sprite sprite = Make(3,
                0xFF000005, 0xFF000003, 0xFF000005,
                0x00000000, 0xFF000003, 0xFFFFFFFF);

            // The repeated 0xFF000005 and 0xFF000003 are listed once, at the place each first
            // appears.
            Assert.Equal(Ints(0xFF000005, 0xFF000003, 0x00000000, 0xFFFFFFFF), sprite.GetDistinctColors());
        }
    }
}
