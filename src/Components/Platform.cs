using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.IO;

namespace Sand.Components
{
    /// <summary>
    /// Platform class
    /// </summary>
    public class Platform : Sprite
    {
        /// <summary>
        /// Gets or sets the dir X.
        /// </summary>
        /// <value>The dir X.</value>
        public int DirX { get; set; }

        /// <summary>
        /// Gets or sets the dir Y.
        /// </summary>
        /// <value>The dir Y.</value>
        public int DirY { get; set; }

        /// <summary>
        /// Gets or sets the min X.
        /// </summary>
        /// <value>The min X.</value>
        public int MinX { get; set; }

        /// <summary>
        /// Gets or sets the max X.
        /// </summary>
        /// <value>The max X.</value>
        public int MaxX { get; set; }

        /// <summary>
        /// Gets or sets the image.
        /// </summary>
        /// <value>The image.</value>
        public Image Image { get; set; }

        /// <summary>
        /// Gets or sets the underlay.
        /// </summary>
        /// <value>The underlay.</value>
        public Image Underlay { get; set; }

        /// <summary>
        /// Gets or sets the preview.
        /// </summary>
        /// <value>The preview.</value>
        public Grid Preview { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is destructable.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is destructable; otherwise, <c>false</c>.
        /// </value>
        public bool IsDestructable { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance is static.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is static; otherwise, <c>false</c>.
        /// </value>
        public bool IsStatic { get { return DirX == 0 && DirY == 0; } }

        private string _visualURL = string.Empty;
        private string _underlayURL = string.Empty;
        private WriteableBitmap _imageBitmap;
        private WriteableBitmap _underlayBitmap;
        bool _rendered;
        int _slowTimer;

        /// <summary>
        /// Gets or sets the visibility.
        /// </summary>
        /// <value>The visibility.</value>
        public Visibility Visibility { get { return Preview.Visibility; } set { Preview.Visibility = value; } }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        public ComponentType Type { get; set; }

        /// <summary>
        /// Gets or sets the fadeout timer.
        /// </summary>
        /// <value>The fadeout timer.</value>
        public double FadeoutTimer { get; set; }

        /// <summary>
        /// Gets or sets the index of the underlay.
        /// </summary>
        /// <value>The index of the underlay.</value>
        public int UnderlayIndex { get; set; }

        /// <summary>
        /// Gets or sets the auto fadeout.
        /// </summary>
        /// <value>The auto fadeout.</value>
        public int AutoFadeout { get; set; }

        /// <summary>
        /// Gets or sets the original URL.
        /// </summary>
        /// <value>The original URL.</value>
        public string OriginalURL { get; set; }

        /// <summary>
        /// Event that gets sent when the platform starts to fade out.
        /// </summary>
        public event GameVisualEventHandler Fadeout;

        /// <summary>
        /// Event that gets sent when the platform has completed fading out.
        /// </summary>
        public event GameVisualEventHandler Fadedout;

        /// <summary>
        /// Initializes a new instance of the <see cref="Platform"/> class.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <param name="visualURL">The visual URL.</param>
        /// <param name="underlayURL">The underlay URL.</param>
        /// <param name="gridX">The grid X.</param>
        /// <param name="gridY">The grid Y.</param>
        public Platform(string url, string visualURL, string underlayURL, int gridX, int gridY) : base(url)
        {
            // Alpha pixels are removed before the bitmap is used anywhere else.
            RemoveAllAlphaPixels();

            OriginalURL = url;

            // Every constructor sets the type to Bomb, so callers change it afterwards.
            Type = ComponentType.Bomb;

            // Grid steps are 8 pixels, so gridX 3 puts the platform at X 24.
            X = gridX * 8;
            Y = gridY * 8;

            DirX = 0;
            DirY = 0;

            MinX = 0;
            // The default horizontal bounce range is 0 to 500.
            MaxX = 500;

            IsDestructable = true;

            FadeoutTimer = 0;

            AutoFadeout = 0;

            SetupOverlay(visualURL, underlayURL);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Platform"/> class.
        /// </summary>
        /// <param name="bmp">The BMP.</param>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <param name="convertToBW">if set to <c>true</c> [convert to BW].</param>
        public Platform(WriteableBitmap bmp, int x, int y, bool convertToBW)
            : base(bmp)
        {
            // Black-and-white conversion runs before alpha removal, so the removal sees the
            // converted pixels.
            if (convertToBW)
            {
                ConvertToBW();
            }
            RemoveAllAlphaPixels();
            Type = ComponentType.Bomb;

            X = x;
            Y = y;

            DirX = 0;
            DirY = 0;

            MinX = 0;
            MaxX = 500;

            IsDestructable = true;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Platform"/> class.
        /// </summary>
        /// <param name="platform">The platform.</param>
        public Platform(Platform platform)
            : base(platform.Bitmap)
        {
            // Only the bitmap, URL and position come from the source platform; direction, range
            // and fade state start fresh, and no overlay images are loaded.
            OriginalURL = platform.OriginalURL;
            Type = ComponentType.Bomb;

            X = platform.X;
            Y = platform.Y;

            DirX = 0;
            DirY = 0;

            MinX = 0;
            MaxX = 500;

            IsDestructable = true;
        }

        /// <summary>
        /// Resets this instance.
        /// </summary>
        public void Reset()
        {
            // The next Update draws the platform into the sand again with BlitAndStore.
            _rendered = false;
        }

        /// <summary>
        /// Setups the overlay.
        /// </summary>
        /// <param name="visualURL">The visual URL.</param>
        /// <param name="underlayURL">The underlay URL.</param>
        public void SetupOverlay(string visualURL, string underlayURL)
        {

            BitmapImage source = new BitmapImage();
            source.CreateOptions = BitmapCreateOptions.None;

            Stream stream;

            // An empty visual URL skips loading, so Image is not created here. An empty underlay
            // URL, by contrast, explicitly clears Underlay.
            if (visualURL.Length > 0)
            {
                stream = App.GetResourceStream(new Uri(visualURL, UriKind.Relative)).Stream;
                source.SetSource(stream);

                _imageBitmap = new WriteableBitmap(source);
                stream.Close();

                Image = new Image();
                Image.Source = _imageBitmap;
                Image.Stretch = Stretch.None;
            }
            if (underlayURL.Length > 0)
            {
                source = new BitmapImage();
                source.CreateOptions = BitmapCreateOptions.None;
                stream = App.GetResourceStream(new Uri(underlayURL, UriKind.Relative)).Stream;
                source.SetSource(stream);

                _underlayBitmap = new WriteableBitmap(source);
                stream.Close();

                Underlay = new Image();
                Underlay.Source = _underlayBitmap;
                Underlay.Stretch = Stretch.None;
            }
            else
            {
                Underlay = null;
                _underlayBitmap = null;
            }

            _visualURL = visualURL;
            _underlayURL = underlayURL;
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            _imageBitmap = null;
            _underlayBitmap = null;
            Image = null;
            Underlay = null;
            Preview = null;
        }

        /// <summary>
        /// Sets the preview.
        /// </summary>
        /// <param name="width">The width.</param>
        /// <param name="height">The height.</param>
        public void SetPreview(double width, double height)
        {
            Preview = new Grid();

            BitmapImage source = new BitmapImage();
            source.CreateOptions = BitmapCreateOptions.None;
            // Needs a non-empty visual URL from SetupOverlay, since the image is loaded again from
            // it.
            Stream stream = App.GetResourceStream(new Uri(_visualURL, UriKind.Relative)).Stream;
            source.SetSource(stream);

            // The preview's own copy, so eroding the platform's image leaves it alone.
            Image img = new Image();
            img.Source = new WriteableBitmap(source);
            stream.Close();
            img.Stretch = Stretch.None;

            Preview.Background = Application.Current.Resources["RangerBorderGreen"] as Brush;

            Preview.Children.Add(img);
            
        }

        public void SetPreviewBacking(Brush brush)
        {
            Preview.Background = brush;
        }

        /// <summary>
        /// Removes the specified x.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <param name="pixels">The pixels.</param>
        public void Remove(int x, int y, Sprite pixels, int globalWidth)
        {
            /**
             * The alpha color to mask to
             */
            int mask = ((Sprite.BitmapMaskColor.A << 24) |
                            (Sprite.BitmapMaskColor.R << 16) |
                            (Sprite.BitmapMaskColor.G << 8) |
                            (Sprite.BitmapMaskColor.B & 0xFF));

            // The mask is packed as A, R, G, B in one int, the same layout WriteableBitmap.Pixels
            // uses.
            int index = 0;

            int yy, y2, xx, x2;

            yy = y;
            y2 = 0;
            while (yy < y + pixels.Bitmap.PixelHeight)
            {
                xx = x;
                x2 = 0;
                while (xx < x + pixels.Bitmap.PixelWidth)
                {
                    // Stamp pixels that fall outside this platform are skipped, so the stamp may
                    // overhang any edge.
                    if (yy >= 0 && yy < Bitmap.PixelHeight && xx >= 0 && xx < Bitmap.PixelWidth)
                    {
                        index = y2 * pixels.Bitmap.PixelWidth + x2;
                        // Each stamp pixel that is not the mask colour sets the matching pixel to
                        // 0, transparent, in the image and any underlay, eroding the shape.
                        if (pixels.Bitmap.Pixels[index] != mask)
                        {
                            int i = yy * Bitmap.PixelWidth + xx;
                            _imageBitmap.Pixels[i] = 0;
                            if (_underlayBitmap != null)
                            {
                                _underlayBitmap.Pixels[i] = 0;
                            }
                        }
                    }
                    xx++;
                    x2++;
                }
                yy++;
                y2++;
            }
        }

        /// <summary>
        /// Updates the specified source.
        /// </summary>
        /// <param name="source">The source.</param>
        public override void Update(SandSprite source)
        {
            if (!_rendered)
            {
                // The first Update stores the platform into the sand; after that, only moving
                // platforms are redrawn.
                source.BlitAndStore(X, Y, this, BitmapMaskColor, NonMaskColor);
                _rendered = true;
            }
            else
            {
                if (!IsStatic)
                {
                    if (_slowTimer > 0)
                    {
                        _slowTimer--;
                    }
                    else
                    {
                        _slowTimer = 10;
                    }
                    // Erase at the old position before moving, or the old copy stays in the sand.
                    source.BlitErase(X, Y, this, MaskColor);
                    X += DirX;
                    Y += DirY;
                    // Only X is bounded; Y moves freely. An overshoot is clamped and reversed:
                    // with MaxX 500, X 498 and DirX 4, X becomes 502, then 500, and DirX becomes
                    // -4.
                    if (DirX > 0 && X > MaxX)
                    {
                        X = MaxX;
                        DirX = -DirX;
                    }
                    if (DirX < 0 && X < MinX)
                    {
                        X = MinX;
                        DirX = -DirX;
                    }
                    source.BlitPlatform(X, Y, this, BitmapMaskColor, NonMaskColor);
                }
            }

            if (Image != null)
            {
                Canvas.SetLeft(Image, X);
                Canvas.SetTop(Image, Y);
            }
            if (Underlay != null)
            {
                Canvas.SetLeft(Underlay, X);
                Canvas.SetTop(Underlay, Y);
            }

            // AutoFadeout counts updates. It starts the fade only once, when it reaches zero,
            // because it never rises again.
            if (AutoFadeout > 0)
            {
                AutoFadeout--;
                if (AutoFadeout <= 0)
                {
                    FadeoutTimer = 1.0;
                    if (Fadeout != null)
                    {
                        Fadeout(this, new GameVisualEventArgs());
                    }
                }
            }
            if (FadeoutTimer > 0)
            {
                // The timer drops 0.02 per update, so a fade from 1.0 takes 50 updates. Fadedout
                // fires once, because the timer stops below zero.
                FadeoutTimer -= 0.02;
                if (Image != null)
                {
                    Image.Opacity = FadeoutTimer;
                }
                if (FadeoutTimer <= 0)
                {
                    if (Fadedout != null)
                    {
                        Fadedout(this, new GameVisualEventArgs());
                    }
                }
            }

        }
    }
}
