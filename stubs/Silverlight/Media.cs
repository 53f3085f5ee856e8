// Stand-in for the Silverlight runtime's media types, which can't be had here: colours, brushes,
// transforms, bitmaps (decoded through StbImageSharp) and storyboards on the virtual clock.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using StbImageSharp;

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color() { A = a, R = r, G = g, B = b };
        }
    }

    public static class Colors
    {
        public static Color White { get { return Color.FromArgb(255, 255, 255, 255); } }
        public static Color Red { get { return Color.FromArgb(255, 255, 0, 0); } }
        public static Color Green { get { return Color.FromArgb(255, 0, 128, 0); } }
        public static Color Yellow { get { return Color.FromArgb(255, 255, 255, 0); } }
    }

    public class Brush : DependencyObject
    {
    }

    public class SolidColorBrush : Brush
    {
        public Color Color { get; set; }

        public SolidColorBrush()
        {
        }

        public SolidColorBrush(Color color)
        {
            Color = color;
        }
    }

    public class FontFamily
    {
        public string Source { get; private set; }

        public FontFamily(string familyName)
        {
            Source = familyName;
        }
    }

    public enum Stretch { None, Fill, Uniform, UniformToFill }

    public abstract class GeneralTransform : DependencyObject
    {
        public Point Transform(Point point)
        {
            return Apply(point);
        }

        /// <summary>
        /// Scale, rotate and group transforms don't override this, so they give back the point
        /// unchanged, where Silverlight applies the scale, rotation or children.
        /// </summary>
        internal virtual Point Apply(Point point)
        {
            return point;
        }
    }

    public class Transform : GeneralTransform
    {
    }

    public class TranslateTransform : Transform
    {
        public double X { get; set; }
        public double Y { get; set; }

        internal override Point Apply(Point point)
        {
            return new Point(point.X + X, point.Y + Y);
        }
    }

    public class ScaleTransform : Transform
    {
        public double ScaleX { get; set; } = 1;
        public double ScaleY { get; set; } = 1;
        public double CenterX { get; set; }
        public double CenterY { get; set; }
    }

    public class RotateTransform : Transform
    {
        public double Angle { get; set; }
    }

    public class TransformGroup : Transform
    {
        public List<Transform> Children { get; private set; } = new List<Transform>();
    }

    public abstract class ImageSource : DependencyObject
    {
    }

    public class CacheMode : DependencyObject
    {
    }

    public class BitmapCache : CacheMode
    {
    }
}

namespace System.Windows.Media.Effects
{
    public class Effect : DependencyObject
    {
    }

    public class DropShadowEffect : Effect
    {
        public double Opacity { get; set; } = 1;
        public double ShadowDepth { get; set; } = 5;
    }
}

namespace System.Windows.Media.Imaging
{
    public enum BitmapCreateOptions { None, DelayCreation, IgnoreImageCache }

    /// <summary>
    /// Pixels are premultiplied ARGB, one int each, row by row, as in Silverlight.
    /// </summary>
    public abstract class BitmapSource : ImageSource
    {
        internal int[] Data;

        public int PixelWidth { get; protected set; }
        public int PixelHeight { get; protected set; }

        /// <summary>
        /// Decodes a PNG or JPEG; a stream that is no image leaves the bitmap empty.
        /// </summary>
        public void SetSource(Stream streamSource)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromStream(streamSource, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return;
            }
            int[] data = new int[image.Width * image.Height];
            for (int i = 0; i < data.Length; i++)
            {
                int a = image.Data[i * 4 + 3];
                int r = image.Data[i * 4] * a / 255;
                int g = image.Data[i * 4 + 1] * a / 255;
                int b = image.Data[i * 4 + 2] * a / 255;
                data[i] = (a << 24) | (r << 16) | (g << 8) | b;
            }
            PixelWidth = image.Width;
            PixelHeight = image.Height;
            Data = data;
        }
    }

    public class BitmapImage : BitmapSource
    {
        private Uri _uriSource;

        public BitmapCreateOptions CreateOptions { get; set; }

        public BitmapImage()
        {
        }

        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
        }

        public Uri UriSource
        {
            get { return _uriSource; }
            set
            {
                _uriSource = value;
                // Loads at once and leaves the bitmap empty, with no event, when the file is
                // missing, where Silverlight loads asynchronously and raises ImageFailed.
                string path = Silverlight.Plugin.ResolvePath(value);
                if (File.Exists(path))
                {
                    using (Stream stream = File.OpenRead(path))
                    {
                        SetSource(stream);
                    }
                }
            }
        }
    }

    public class WriteableBitmap : BitmapSource
    {
        public int[] Pixels { get { return Data; } }

        public WriteableBitmap(int pixelWidth, int pixelHeight)
        {
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
            Data = new int[pixelWidth * pixelHeight];
        }

        public WriteableBitmap(BitmapSource source)
        {
            PixelWidth = source.PixelWidth;
            PixelHeight = source.PixelHeight;
            Data = source.Data == null ? new int[0] : (int[])source.Data.Clone();
        }

        /// <summary>
        /// Nothing is drawn here: an image gives its bitmap's pixels, any other element a blank
        /// bitmap of its size.
        /// </summary>
        public WriteableBitmap(UIElement element, Transform transform)
        {
            Controls.Image image = element as Controls.Image;
            BitmapSource source = image == null ? null : image.Source as BitmapSource;
            if (source != null && source.Data != null)
            {
                PixelWidth = source.PixelWidth;
                PixelHeight = source.PixelHeight;
                Data = (int[])source.Data.Clone();
                return;
            }
            FrameworkElement fe = element as FrameworkElement;
            PixelWidth = fe == null ? 0 : (int)fe.ActualWidth;
            PixelHeight = fe == null ? 0 : (int)fe.ActualHeight;
            Data = new int[PixelWidth * PixelHeight];
        }

        /// <summary>
        /// Does nothing, where Silverlight schedules a redraw of the changed pixels.
        /// </summary>
        public void Invalidate()
        {
        }
    }
}

namespace System.Windows.Media.Animation
{
    public enum ClockState { Active, Filling, Stopped }

    public abstract class Timeline : DependencyObject
    {
        internal DependencyObject Target;
        internal string TargetName;
        internal PropertyPath TargetProperty;

        public Duration Duration { get; set; }
        public TimeSpan? BeginTime { get; set; } = TimeSpan.Zero;

        public event EventHandler Completed;

        internal TimeSpan Length
        {
            // A null BeginTime counts as zero here, where in Silverlight a timeline with a null
            // BeginTime does not play.
            get { return (BeginTime ?? TimeSpan.Zero) + (Duration.HasTimeSpan ? Duration.TimeSpan : NaturalLength); }
        }

        internal virtual TimeSpan NaturalLength
        {
            get { return TimeSpan.FromSeconds(1); }
        }

        internal void RaiseCompleted()
        {
            if (Completed != null) Completed(this, EventArgs.Empty);
        }
    }

    public class DoubleAnimation : Timeline
    {
        public double? From { get; set; }
        public double? To { get; set; }
    }

    /// <summary>
    /// Runs on the virtual clock: Completed comes in the first frame at or past its length, and
    /// each double animation then leaves its target at To.
    /// </summary>
    public class Storyboard : Timeline
    {
        private static readonly List<Storyboard> _running = new List<Storyboard>();
        private ClockState _state = ClockState.Stopped;
        private TimeSpan _end;
        internal FrameworkElement Scope;

        public List<Timeline> Children { get; private set; } = new List<Timeline>();

        internal override TimeSpan NaturalLength
        {
            get
            {
                TimeSpan longest = TimeSpan.Zero;
                foreach (Timeline t in Children)
                    if (t.Length > longest) longest = t.Length;
                return longest;
            }
        }

        public static void SetTarget(Timeline timeline, DependencyObject target) { timeline.Target = target; }
        public static void SetTargetName(Timeline timeline, string name) { timeline.TargetName = name; }
        public static void SetTargetProperty(Timeline timeline, PropertyPath path) { timeline.TargetProperty = path; }

        public void Begin()
        {
            _state = ClockState.Active;
            _end = Silverlight.Plugin.Now + Length;
            Apply(true);
            if (!_running.Contains(this)) _running.Add(this);
        }

        /// <summary>
        /// Leaves animated properties at their last values, where Silverlight's Stop returns them
        /// to their base values.
        /// </summary>
        public void Stop()
        {
            _state = ClockState.Stopped;
            _running.Remove(this);
        }

        public ClockState GetCurrentState()
        {
            return _state;
        }

        internal static void Tick(TimeSpan now)
        {
            foreach (Storyboard sb in _running.ToArray())
            {
                if (sb._state == ClockState.Active && sb._end <= now)
                {
                    _running.Remove(sb);
                    sb._state = ClockState.Filling;
                    Silverlight.Plugin.Guard(delegate
                    {
                        sb.Apply(false);
                        sb.RaiseCompleted();
                    });
                }
            }
        }

        internal static void Reset()
        {
            _running.Clear();
        }

        private void Apply(bool start)
        {
            foreach (Timeline t in Children)
            {
                DoubleAnimation da = t as DoubleAnimation;
                // From is set at Begin and To at completion, with no values between, where
                // Silverlight interpolates every frame.
                double? value = da == null ? null : (start ? da.From : da.To);
                if (value == null || da.TargetProperty == null) continue;
                object target = da.Target ?? (Scope == null ? null : Scope.FindName(da.TargetName));
                // An unresolved TargetName is skipped here, where Silverlight's Begin throws
                // InvalidOperationException.
                if (target == null) continue;
                // Sets the property named by the path's last segment on the target itself instead
                // of walking the path: "(UIElement.RenderTransform).(ScaleTransform.ScaleX)"
                // becomes a lookup of ScaleX on the element.
                string path = da.TargetProperty.Path.Trim('(', ')');
                PropertyInfo property = target.GetType().GetProperty(path.Substring(path.LastIndexOf('.') + 1));
                property.SetValue(target, value.Value);
            }
        }
    }
}
