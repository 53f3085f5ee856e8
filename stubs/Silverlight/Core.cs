// Stand-in for the Silverlight runtime (System.Windows), which can't be had here: the element tree,
// its values and events, and the application object, doing plainly what Silverlight does with them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Resources;
using System.Windows.Threading;

namespace System.Windows
{
    public class DependencyProperty
    {
        internal object DefaultValue;

        internal DependencyProperty(object defaultValue)
        {
            DefaultValue = defaultValue;
        }
    }

    public class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> _values = new Dictionary<DependencyProperty, object>();

        public void SetValue(DependencyProperty dp, object value)
        {
            // Only stores the value, where Silverlight also checks the value's type and runs the
            // property's change callback.
            _values[dp] = value;
        }

        public object GetValue(DependencyProperty dp)
        {
            object value;
            return _values.TryGetValue(dp, out value) ? value : dp.DefaultValue;
        }
    }

    public enum Visibility { Visible, Collapsed }
    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }
    public enum TextAlignment { Center, Left, Right, Justify }
    public enum GridUnitType { Auto, Pixel, Star }

    public class UIElement : DependencyObject
    {
        internal UIElement VisualParent;

        public Visibility Visibility { get; set; }
        public double Opacity { get; set; } = 1.0;
        public Transform RenderTransform { get; set; }
        public Point RenderTransformOrigin { get; set; }
        public bool IsHitTestVisible { get; set; } = true;
        public CacheMode CacheMode { get; set; }
        public Effect Effect { get; set; }

        public event MouseEventHandler MouseEnter;
        public event MouseEventHandler MouseLeave;
        public event MouseEventHandler MouseMove;
        public event MouseButtonEventHandler MouseLeftButtonDown;
        public event MouseButtonEventHandler MouseLeftButtonUp;
        public event KeyEventHandler KeyDown;

        /// <summary>
        /// With no layout engine, an element's place is the Canvas.Left/Top and Margin of it and
        /// of the elements between it and the visual.
        /// </summary>
        public GeneralTransform TransformToVisual(UIElement visual)
        {
            // Only Canvas.Left/Top and Margin count here, where Silverlight also takes in render
            // transforms and the place layout gave the element by its alignment and size.
            Point from = OffsetInRoot(this);
            Point to = visual == null ? new Point() : OffsetInRoot(visual);
            return new TranslateTransform() { X = from.X - to.X, Y = from.Y - to.Y };
        }

        internal static Point OffsetInRoot(UIElement element)
        {
            double x = 0, y = 0;
            for (UIElement e = element; e != null; e = e.VisualParent)
            {
                double left = Canvas.GetLeft(e), top = Canvas.GetTop(e);
                x += double.IsNaN(left) ? 0 : left;
                y += double.IsNaN(top) ? 0 : top;
                FrameworkElement fe = e as FrameworkElement;
                if (fe != null)
                {
                    x += fe.Margin.Left;
                    y += fe.Margin.Top;
                }
            }
            return new Point(x, y);
        }

        internal void RaiseMouseEnter(MouseEventArgs e) { if (MouseEnter != null) MouseEnter(this, e); }
        internal void RaiseMouseLeave(MouseEventArgs e) { if (MouseLeave != null) MouseLeave(this, e); }

        // Mouse moves, presses and keys bubble up the tree until a handler marks them handled.
        internal void RaiseMouseMove(MouseEventArgs e)
        {
            for (UIElement u = this; u != null; u = u.VisualParent)
                if (u.MouseMove != null) u.MouseMove(u, e);
        }

        internal void RaiseMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            for (UIElement u = this; u != null && !e.Handled; u = u.VisualParent)
                if (u.MouseLeftButtonDown != null) u.MouseLeftButtonDown(u, e);
        }

        internal void RaiseMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            for (UIElement u = this; u != null && !e.Handled; u = u.VisualParent)
                if (u.MouseLeftButtonUp != null) u.MouseLeftButtonUp(u, e);
        }

        internal void RaiseKeyDown(KeyEventArgs e)
        {
            for (UIElement u = this; u != null && !e.Handled; u = u.VisualParent)
            {
                Control c = u as Control;
                if (c != null) c.OnKeyDown(e);
                if (u.KeyDown != null && !e.Handled) u.KeyDown(u, e);
            }
        }
    }

    public class FrameworkElement : UIElement
    {
        private double _width = double.NaN;
        private double _height = double.NaN;
        private bool _sizeChangePending;
        private Size _reportedSize;
        internal Dictionary<string, object> NameScope;

        public double Width { get { return _width; } set { if (!_width.Equals(value)) { _width = value; SizeUpdated(); } } }
        public double Height { get { return _height; } set { if (!_height.Equals(value)) { _height = value; SizeUpdated(); } } }
        /// <summary>
        /// This is Width when set, else 0, where in Silverlight ActualWidth comes from the layout
        /// pass and can differ from Width.
        /// </summary>
        public double ActualWidth { get { return double.IsNaN(_width) ? 0 : _width; } }
        public double ActualHeight { get { return double.IsNaN(_height) ? 0 : _height; } }
        public Thickness Margin { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public string Name { get; set; }
        public object Tag { get; set; }
        public Style Style { get; set; }
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();
        public DependencyObject Parent { get { return VisualParent; } }

        public event SizeChangedEventHandler SizeChanged;

        /// <summary>
        /// Looks the name up in the name scope of the XAML this element was loaded from.
        /// </summary>
        public object FindName(string name)
        {
            for (UIElement e = this; e != null; e = e.VisualParent)
            {
                FrameworkElement fe = e as FrameworkElement;
                if (fe != null && fe.NameScope != null)
                {
                    object found;
                    return fe.NameScope.TryGetValue(name, out found) ? found : null;
                }
            }
            return null;
        }

        // As after a layout pass, SizeChanged comes in the next frame, once for any number of changes.
        private void SizeUpdated()
        {
            // Only the Width and Height setters get here, so a resizing parent or content raises
            // no SizeChanged, as it would in Silverlight.
            if (_sizeChangePending)
            {
                return;
            }
            _sizeChangePending = true;
            Deployment.Current.Dispatcher.BeginInvoke(delegate
            {
                _sizeChangePending = false;
                Size size = new Size(ActualWidth, ActualHeight);
                if (size.Equals(_reportedSize))
                {
                    return;
                }
                Size previous = _reportedSize;
                _reportedSize = size;
                if (SizeChanged != null)
                {
                    SizeChanged(this, new SizeChangedEventArgs() { NewSize = size, PreviousSize = previous });
                }
            });
        }
    }

    public class Application
    {
        public static Application Current { get; private set; }

        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();
        public SilverlightHost Host { get; private set; }
        public UIElement RootVisual { get; set; }

        public event StartupEventHandler Startup;
        public event EventHandler Exit;
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        public Application()
        {
            Current = this;
            Host = new SilverlightHost() { Source = Silverlight.Plugin.Source };
        }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            XamlLoader.Load(component, resourceLocator);
        }

        /// <summary>
        /// "Sand;component/images/x.png", "images/x.png" and "../images/x.png" all name the file
        /// images/x.png beside the application's assembly; null when there is no such file.
        /// </summary>
        public static StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            string path = Silverlight.Plugin.ResolvePath(uriResource);
            return File.Exists(path) ? new StreamResourceInfo(new MemoryStream(File.ReadAllBytes(path)), null) : null;
        }

        internal void RaiseStartup(IDictionary<string, string> initParams)
        {
            if (Startup != null) Startup(this, new StartupEventArgs() { InitParams = initParams });
        }

        internal bool RaiseUnhandledException(Exception exception)
        {
            ApplicationUnhandledExceptionEventArgs args = new ApplicationUnhandledExceptionEventArgs() { ExceptionObject = exception };
            if (UnhandledException != null) UnhandledException(this, args);
            return args.Handled;
        }
    }

    public class SilverlightHost
    {
        public Uri Source { get; internal set; }
        public Settings Settings { get; private set; } = new Settings();
    }

    public class Settings
    {
        public int MaxFrameRate { get; set; } = 60;
    }

    public class Deployment : DependencyObject
    {
        public static Deployment Current { get; private set; } = new Deployment();
        public Dispatcher Dispatcher { get; private set; } = new Dispatcher();
    }

    public class StartupEventArgs : EventArgs
    {
        public IDictionary<string, string> InitParams { get; internal set; }
    }

    public delegate void StartupEventHandler(object sender, StartupEventArgs e);

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public Exception ExceptionObject { get; set; }
        public bool Handled { get; set; }
    }

    public class RoutedEventArgs : EventArgs
    {
        public object OriginalSource { get; internal set; }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class ExceptionRoutedEventArgs : RoutedEventArgs
    {
        public Exception ErrorException { get; internal set; }
    }

    public class SizeChangedEventArgs : RoutedEventArgs
    {
        public Size NewSize { get; internal set; }
        public Size PreviousSize { get; internal set; }
    }

    public delegate void SizeChangedEventHandler(object sender, SizeChangedEventArgs e);

    public class ResourceDictionary : DependencyObject
    {
        private readonly Dictionary<object, object> _items = new Dictionary<object, object>();

        public object this[object key]
        {
            get { object value; return _items.TryGetValue(key, out value) ? value : null; }
            set { _items[key] = value; }
        }

        public void Add(object key, object value)
        {
            _items.Add(key, value);
        }

        public bool Contains(object key)
        {
            return _items.ContainsKey(key);
        }
    }

    /// <summary>
    /// Holds only TargetType, where Silverlight styles also carry setters applied to the element.
    /// </summary>
    public class Style
    {
        public Type TargetType { get; set; }
    }

    public class PropertyPath
    {
        public string Path { get; private set; }

        public PropertyPath(string path)
        {
            Path = path;
        }
    }

    public struct Point
    {
        public double X { get; set; }
        public double Y { get; set; }

        public Point(double x, double y) : this()
        {
            X = x;
            Y = y;
        }
    }

    public struct Size
    {
        public double Width { get; set; }
        public double Height { get; set; }

        public Size(double width, double height) : this()
        {
            Width = width;
            Height = height;
        }
    }

    public struct Rect
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Left { get { return X; } }
        public double Top { get { return Y; } }
        public double Right { get { return X + Width; } }
        public double Bottom { get { return Y + Height; } }

        /// <summary>
        /// There is no check on a negative width or height here, where Silverlight's constructor
        /// throws ArgumentException.
        /// </summary>
        public Rect(double x, double y, double width, double height) : this()
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }
    }

    public struct Thickness
    {
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }

        public Thickness(double uniform) : this(uniform, uniform, uniform, uniform)
        {
        }

        public Thickness(double left, double top, double right, double bottom) : this()
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }
    }

    public struct GridLength
    {
        public double Value { get; private set; }
        public GridUnitType GridUnitType { get; private set; }

        public GridLength(double pixels) : this(pixels, GridUnitType.Pixel)
        {
        }

        public GridLength(double value, GridUnitType type) : this()
        {
            Value = value;
            GridUnitType = type;
        }
    }

    public struct Duration
    {
        public bool HasTimeSpan { get; private set; }
        public TimeSpan TimeSpan { get; private set; }

        public Duration(TimeSpan timeSpan) : this()
        {
            HasTimeSpan = true;
            TimeSpan = timeSpan;
        }

        public static implicit operator Duration(TimeSpan timeSpan)
        {
            return new Duration(timeSpan);
        }
    }

    public struct FontWeight
    {
        internal int Weight;
    }

    public static class FontWeights
    {
        public static FontWeight Normal { get { return new FontWeight() { Weight = 400 }; } }
        public static FontWeight Bold { get { return new FontWeight() { Weight = 700 }; } }
    }
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        public Stream Stream { get; private set; }
        public string ContentType { get; private set; }

        public StreamResourceInfo(Stream stream, string contentType)
        {
            Stream = stream;
            ContentType = contentType;
        }
    }
}

namespace System.Windows.Threading
{
    /// <summary>
    /// Work queued here runs in the next frame, never in a loop within one; it may be queued
    /// from any thread.
    /// </summary>
    public class Dispatcher
    {
        private readonly List<Action> _queue = new List<Action>();

        /// <summary>
        /// Returns nothing, where Silverlight's BeginInvoke returns a DispatcherOperation.
        /// </summary>
        public void BeginInvoke(Action a)
        {
            lock (_queue)
            {
                _queue.Add(a);
            }
        }

        internal void Clear()
        {
            lock (_queue)
            {
                _queue.Clear();
            }
        }

        internal void RunQueued()
        {
            Action[] work;
            lock (_queue)
            {
                work = _queue.ToArray();
                _queue.Clear();
            }
            foreach (Action a in work)
            {
                Silverlight.Plugin.Guard(a);
            }
        }
    }
}
