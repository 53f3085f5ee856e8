/*
 * Wraps a WriteableBitmap with a position and edits its Pixels array directly, one int per pixel
 * in ARGB order with alpha in the top byte. Constructors either leave the bitmap null, create one
 * of a given size, decode an image resource, or adopt an existing bitmap. Clear and ClearArea fill
 * with a color, Blit copies another sprite, the masked Blit stamps one flat color wherever the
 * source differs from a mask color, and BlitErase writes a color at offsets listed in another
 * sprite's PixelIndices. None of the pixel methods clip, so callers must keep every target inside
 * the bitmap. The static colors form the palette that masks and level bitmaps are compared
 * against.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.IO;
using System.IO.IsolatedStorage;

namespace Sand.Components
{
    public class Sprite
    {
        /// <summary>
        /// Relative resource path prefix for images embedded in the Sand assembly.
        /// </summary>
        public const string EmbeddedImagePath = "Sand;component/images/";
        public const string ImagePath = "images/";
        /// <summary>
        /// Integer codes numbered 1 to 7 for the platform variants.
        /// </summary>
        public const int PlatformDefaultCode = 1;
        public const int PlatformRedCode = 2;
        public const int PlatformGreenCode = 3;
        public const int PlatformBlueCode = 4;
        public const int PlatformBlackCode = 5;
        public const int PlatformWhiteCode = 6;
        public const int PlatformMagentaCode = 7;

        /// <summary>
        /// Fully transparent black; packed as an ARGB int it is 0, so with this mask the masked
        /// Blit skips transparent source pixels.
        /// </summary>
        public static System.Windows.Media.Color MaskColor = System.Windows.Media.Color.FromArgb(0x00,
                                                                                    0x00,
                                                                                    0x00,
                                                                                    0x00);

        /// <summary>
        /// Opaque black, 0xFF000000, the same value RemoveAllAlphaPixels writes over pixels that
        /// are not fully opaque.
        /// </summary>
        public static System.Windows.Media.Color BitmapMaskColor = System.Windows.Media.Color.FromArgb(0xff,
                                                                                    0x00,
                                                                                    0x00,
                                                                                    0x00);

        /// <summary>
        /// Opaque red, the same packed value as BitmapFillRedColor and PlatformColor.
        /// </summary>
        public static System.Windows.Media.Color NonMaskColor = System.Windows.Media.Color.FromArgb(0xff,
                                                                                    0xff,
                                                                                    0x00,
                                                                                    0x00);

        /// <summary>
        /// Opaque green, identical to BitmapFillGreenColor, so a pixel comparison cannot tell the
        /// two apart.
        /// </summary>
        public static System.Windows.Media.Color BitmapSandColor = System.Windows.Media.Color.FromArgb(0xff,
                                                                                    0x00,
                                                                                    0xff,
                                                                                    0x00);

        public static System.Windows.Media.Color BitmapFillColor = System.Windows.Media.Color.FromArgb(0xff,
                                                                                    0x80,
                                                                                    0x80,
                                                                                    0x80);

        /// <summary>
        /// Opaque white, the same value as WallColor.
        /// </summary>
        public static System.Windows.Media.Color BitmapWallColor = System.Windows.Media.Color.FromArgb(0xff,
                                                                                    0xff,
                                                                                    0xff,
                                                                                    0xff);

        public static System.Windows.Media.Color BitmapFillRedColor = System.Windows.Media.Color.FromArgb(0xff,
                                                                                    0xff,
                                                                                    0x00,
                                                                                    0x00);

        public static System.Windows.Media.Color BitmapFillGreenColor = System.Windows.Media.Color.FromArgb(0xff,
                                                                                    0x00,
                                                                                    0xff,
                                                                                    0x00);

        public static System.Windows.Media.Color BitmapFillBlueColor = System.Windows.Media.Color.FromArgb(0xff,
                                                                                    0x00,
                                                                                    0x00,
                                                                                    0xff);

        public static System.Windows.Media.Color BitmapFillMagentaColor = System.Windows.Media.Color.FromArgb(0xff,
                                                                                    0xff,
                                                                                    0x00,
                                                                                    0xff);

        /// <summary>
        /// Near-black and near-white fills (0x20 and 0xF0) pack to values that compare unequal to
        /// BitmapMaskColor and BitmapWallColor.
        /// </summary>
        public static System.Windows.Media.Color BitmapFillBlackColor = System.Windows.Media.Color.FromArgb(0xff,
                                                                                    0x20,
                                                                                    0x20,
                                                                                    0x20);

        public static System.Windows.Media.Color BitmapFillWhiteColor = System.Windows.Media.Color.FromArgb(0xff,
                                                                                    0xf0,
                                                                                    0xf0,
                                                                                    0xf0);

        public static System.Windows.Media.Color WallColor = System.Windows.Media.Color.FromArgb(0xff,
                                                                            0xff,
                                                                            0xff,
                                                                            0xff);

        public static System.Windows.Media.Color PlatformColor = System.Windows.Media.Colors.Red;

        public static System.Windows.Media.Color DisappearColor = System.Windows.Media.Colors.Yellow;

        public int X { get; set; }
        public int Y { get; set; }
        public WriteableBitmap Bitmap { get; set; }
        /// <summary>
        /// Row-major offsets (y * width + x) into a Pixels array, read by BlitErase; null until
        /// assigned and cleared again by Dispose.
        /// </summary>
        public List<int> PixelIndices { get; set; }
        public String Source { get; set; }

        /// <summary>
        /// Width and Height throw NullReferenceException while Bitmap is null, as after the default
        /// constructor or Dispose.
        /// </summary>
        public int Width
        {
            get
            {
                return Bitmap.PixelWidth;
            }
        }

        public int Height
        {
            get
            {
                return Bitmap.PixelHeight;
            }
        }

        /// <summary>
        /// Leaves Bitmap null; it must be assigned before any pixel method or size property is
        /// used.
        /// </summary>
        public Sprite()
        {
            Source = "";

            X = 0;
            Y = 0;
        }

        public Sprite(int width, int height)
        {
            Source = "";

            X = 0;
            Y = 0;

            Bitmap = new WriteableBitmap(width, height);
        }

        /// <summary>
        /// The url is resolved as a relative application resource, for example EmbeddedImagePath
        /// followed by a file name.
        /// </summary>
        public Sprite(string url)
        {
            Source = "";

            // load bitmap
            BitmapImage img = new BitmapImage();
            // None replaces delayed creation so SetSource decodes at once, before the
            // WriteableBitmap below copies the pixels.
            img.CreateOptions = BitmapCreateOptions.None;

            Stream imageStream = Application.GetResourceStream(new Uri(url, UriKind.Relative)).Stream;
            img.SetSource(imageStream);

            Bitmap = new WriteableBitmap(img);
            // The stream is closed only after the WriteableBitmap has been built from the decoded
            // image.
            imageStream.Close();

            X = 0;
            Y = 0;
        }

        public Sprite(WriteableBitmap bmp)
        {
            Source = "";

            Bitmap = bmp;

            X = 0;
            Y = 0;
        }

        /// <summary>
        /// Turns every pixel whose alpha is not 255 into opaque black, whatever its color; for
        /// example 0x80FF0000 becomes 0xFF000000, while fully opaque pixels stay as they are.
        /// </summary>
        public void RemoveAllAlphaPixels()
        {
            for (int i = 0; i < Bitmap.Pixels.Length; i++)
            {
                // Right shift of a negative int keeps the sign bits, so the 0xff mask is needed to
                // isolate the alpha byte.
                if (((Bitmap.Pixels[i] >> 24) & 0x000000ff) != 0xff)
                {
                    // unchecked is required because 0xff000000 exceeds int.MaxValue as a literal.
                    Bitmap.Pixels[i] = unchecked((int)0xff000000);
                }
            }
        }

        /// <summary>
        /// Sets every pixel with any nonzero red, green or blue to white and keeps its alpha; for
        /// example 0xFF102030 becomes 0xFFFFFFFF, while 0x80000000 is left unchanged.
        /// </summary>
        public void ConvertToBW()
        {
            for (int i = 0; i < Bitmap.Pixels.Length; i++)
            {
                int nAlpha = (Bitmap.Pixels[i] >> 24) & 0x000000ff;
                int nRed = (Bitmap.Pixels[i] >> 16) & 0x000000ff;
                int nGreen = (Bitmap.Pixels[i] >> 8) & 0x000000ff;
                int nBlue = (Bitmap.Pixels[i]) & 0x000000ff;

                if ((nRed != 0) || (nGreen != 0) || (nBlue != 0))
                {
                    Bitmap.Pixels[i] = (nAlpha << 24) | 0x00ff0000 | 0x0000ff00 | 0x000000ff;
                }
            }
        }

        /// <summary>
        /// Release bitmap data
        /// </summary>
        public virtual void Dispose()
        {
            // Only drops the references; X, Y and Source remain, and afterwards the pixel methods
            // and size properties throw.
            Bitmap = null;
            PixelIndices = null;
        }

        /// <summary>
        /// The base version does nothing; subclasses override it to refresh from a SandSprite.
        /// </summary>
        public virtual void Update(SandSprite source)
        {
        }

        /// <summary>
        /// Clear an area
        /// </summary>
        public void ClearArea(int x, int y, int width, int height, System.Windows.Media.Color color)
        {
            // turn color into pixel value
            int nPixelColor = (color.A << 24) | (color.R << 16) | (color.G << 8) | (color.B);

            int nOffset;
            int nOffsetX, nOffsetY;

            // Fills the rectangle from (x, y) inclusive to (x + width, y + height) exclusive;
            // nothing is clipped, so it must lie inside the bitmap, and an offset past the end of
            // Pixels throws IndexOutOfRangeException.
            for (nOffsetY = y; nOffsetY < (y + height); nOffsetY++)
            {
                for (nOffsetX = x; nOffsetX < (x + width); nOffsetX++)
                {
                    nOffset = nOffsetX + (nOffsetY * Bitmap.PixelWidth);
                    Bitmap.Pixels[nOffset] = nPixelColor;
                }
            }
        }

        /// <summary>
        /// Clear
        /// </summary>
        public void Clear(System.Windows.Media.Color color)
        {
            // turn color into pixel value
            int nPixelColor = (color.A << 24) | (color.R << 16) | (color.G << 8) | (color.B);

            // Each row start grows by the bitmap width, which gives the same offset as y * width +
            // x without a multiply per pixel.
            int nNewStartRow = 0;
            int nOffset;
            int nOffsetX, nOffsetY;

            // advance one row at each line
            for (nOffsetY = 0; nOffsetY < Bitmap.PixelHeight; nOffsetY++)
            {
                for (nOffsetX = 0; nOffsetX < Bitmap.PixelWidth; nOffsetX++)
                {
                    nOffset = nNewStartRow + nOffsetX;
                    Bitmap.Pixels[nOffset] = nPixelColor;
                }

                nNewStartRow += Bitmap.PixelWidth;
            }
        }

        /// <summary>
        /// Get distinct colors
        /// </summary>
        public List<int> GetDistinctColors()
        {
            // Returns colors in order of first appearance, scanning rows top to bottom and left to
            // right; a 2x2 bitmap holding A, B, A, C yields A, B, C.
            int nNewStartRow = 0;
            int nOffset;
            int nOffsetX, nOffsetY;

            List<int> colors = new List<int>();

            // advance one row at each line
            for (nOffsetY = 0; nOffsetY < Bitmap.PixelHeight; nOffsetY++)
            {
                for (nOffsetX = 0; nOffsetX < Bitmap.PixelWidth; nOffsetX++)
                {
                    nOffset = nNewStartRow + nOffsetX;
                    int nPixelColor = Bitmap.Pixels[nOffset];

                    // List.Contains is a linear search, so the cost grows with pixel count times
                    // distinct color count.
                    if (!colors.Contains(nPixelColor))
                    {
                        colors.Add(nPixelColor);
                    }
                }

                nNewStartRow += Bitmap.PixelWidth;
            }

            return colors;
        }

        /// <summary>
        /// Blit another sprite onto this sprite
        /// </summary>
        public void Blit(int x, int y, Sprite sprite)
        {
            int nOffset;
            int nOffsetX, nOffsetY;

            // Source pixels are read in one running sequence because their rows are contiguous,
            // while the destination start moves by this bitmap's width per row; for example, on a
            // 100-wide target at x=10, y=2 the first row begins at 210 and the second at 310.
            int nOffsetSprite = 0;
            int nStartOffset = y * Bitmap.PixelWidth + x;

            for (nOffsetY = 0; nOffsetY < sprite.Bitmap.PixelHeight; nOffsetY++)
            {
                for (nOffsetX = 0; nOffsetX < sprite.Bitmap.PixelWidth; nOffsetX++)
                {
                    nOffset = nStartOffset + nOffsetX;
                    // Every source pixel is copied as is, including transparent ones, with no
                    // blending; the source must fit inside this bitmap from (x, y).
                    Bitmap.Pixels[nOffset] = sprite.Bitmap.Pixels[nOffsetSprite];
                    ++nOffsetSprite;
                }

                nStartOffset += Bitmap.PixelWidth;
            }
        }

        /// <summary>
        /// Mask blit another sprite onto this sprite
        /// </summary>
        public void Blit(int x, int y, Sprite sprite, System.Windows.Media.Color mask, System.Windows.Media.Color nonMask)
        {
            int nOffset;
            int nOffsetX, nOffsetY;

            int nOffsetSprite = 0;
            int nStartOffset = y * Bitmap.PixelWidth + x;
            // The mask is matched as an exact packed value including alpha; MaskColor packs to 0.
            int nMaskColor = (mask.A << 24) | (mask.R << 16) | (mask.G << 8) | (mask.B);
            int nNonMaskColor = (nonMask.A << 24) | (nonMask.R << 16) | (nonMask.G << 8) | (nonMask.B);

            for (nOffsetY = 0; nOffsetY < sprite.Bitmap.PixelHeight; nOffsetY++)
            {
                for (nOffsetX = 0; nOffsetX < sprite.Bitmap.PixelWidth; nOffsetX++)
                {
                    nOffset = nStartOffset + nOffsetX;

                    // Source pixels never reach the destination: those equal to the mask leave it
                    // untouched and all others become the flat nonMask color; with MaskColor and
                    // NonMaskColor a source 0 is skipped and 0xFF00FF00 writes 0xFFFF0000.
                    if (sprite.Bitmap.Pixels[nOffsetSprite] != nMaskColor)
                        Bitmap.Pixels[nOffset] = nNonMaskColor;

                    ++nOffsetSprite;
                }

                nStartOffset += Bitmap.PixelWidth;
            }
        }

        /// <summary>
        /// Erase the pixels of another sprite from this sprite
        /// </summary>
        public void BlitErase(int x, int y, Sprite sprite, System.Windows.Media.Color erase)
        {
            // Each entry in the other sprite's PixelIndices is written as an absolute offset into
            // this bitmap's Pixels; index 205 on a 100-wide bitmap is x=5, y=2. PixelIndices must
            // be non-null.
            int nStartOffset = y * Bitmap.PixelWidth + x;
            int nEraseColor = (erase.A << 24) | (erase.R << 16) | (erase.G << 8) | (erase.B);

            for (int i = 0; i < sprite.PixelIndices.Count; i++)
            {
                Bitmap.Pixels[sprite.PixelIndices[i]] = nEraseColor;
            }
        }
    }
}
