// Stand-in for the Silverlight runtime's controls, which can't be had here: panels, content
// controls, text, images and media, holding what the game sets and reads back; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace System.Windows.Controls
{
    /// <summary>
    /// Imitates the Silverlight element tree closely enough for the game to build and query it.
    /// Panels, borders, content controls and user controls keep the VisualParent of the elements
    /// they hold in step as children are added, replaced or removed. Attached Canvas and Grid
    /// values are stored through GetValue and SetValue. Image and MediaElement raise their events
    /// later from the dispatcher, not inside the setter, and each deferred callback first checks
    /// that its source or play is still the current one, so a superseded one raises nothing.
    /// </summary>
    public enum Orientation { Vertical, Horizontal }

    public class UIElementCollection : Collection<UIElement>
    {
        private readonly UIElement _owner;

        internal UIElementCollection(UIElement owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// An element that already has a parent is taken over here without any check, unlike
        /// Silverlight, which throws when an element is added while it is still another element's
        /// child. Border.Child and ContentControl.Content behave the same way.
        /// </summary>
        protected override void InsertItem(int index, UIElement item)
        {
            item.VisualParent = _owner;
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, UIElement item)
        {
            this[index].VisualParent = null;
            item.VisualParent = _owner;
            base.SetItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            this[index].VisualParent = null;
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (UIElement e in this) e.VisualParent = null;
            base.ClearItems();
        }
    }

    public class Panel : FrameworkElement
    {
        public UIElementCollection Children { get; private set; }
        public Brush Background { get; set; }

        public Panel()
        {
            Children = new UIElementCollection(this);
        }
    }

    public class Canvas : Panel
    {
        /// <summary>
        /// These fields are internal here, while Silverlight's Canvas exposes its attached
        /// properties as public static fields.
        /// </summary>
        internal static readonly DependencyProperty LeftProperty = new DependencyProperty(0.0);
        internal static readonly DependencyProperty TopProperty = new DependencyProperty(0.0);
        internal static readonly DependencyProperty ZIndexProperty = new DependencyProperty(0);

        public static double GetLeft(UIElement element) { return (double)element.GetValue(LeftProperty); }
        public static void SetLeft(UIElement element, double length) { element.SetValue(LeftProperty, length); }
        public static double GetTop(UIElement element) { return (double)element.GetValue(TopProperty); }
        public static void SetTop(UIElement element, double length) { element.SetValue(TopProperty, length); }
        public static int GetZIndex(UIElement element) { return (int)element.GetValue(ZIndexProperty); }
        public static void SetZIndex(UIElement element, int value) { element.SetValue(ZIndexProperty, value); }
    }

    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    public class Grid : Panel
    {
        internal static readonly DependencyProperty RowProperty = new DependencyProperty(0);
        internal static readonly DependencyProperty ColumnProperty = new DependencyProperty(0);
        internal static readonly DependencyProperty RowSpanProperty = new DependencyProperty(1);
        internal static readonly DependencyProperty ColumnSpanProperty = new DependencyProperty(1);

        public List<RowDefinition> RowDefinitions { get; private set; } = new List<RowDefinition>();
        public List<ColumnDefinition> ColumnDefinitions { get; private set; } = new List<ColumnDefinition>();

        public static int GetRow(FrameworkElement element) { return (int)element.GetValue(RowProperty); }
        public static void SetRow(FrameworkElement element, int value) { element.SetValue(RowProperty, value); }
        public static int GetColumn(FrameworkElement element) { return (int)element.GetValue(ColumnProperty); }
        public static void SetColumn(FrameworkElement element, int value) { element.SetValue(ColumnProperty, value); }
        public static void SetRowSpan(FrameworkElement element, int value) { element.SetValue(RowSpanProperty, value); }
        public static void SetColumnSpan(FrameworkElement element, int value) { element.SetValue(ColumnSpanProperty, value); }
    }

    public class RowDefinition : DependencyObject
    {
        public static readonly DependencyProperty HeightProperty = new DependencyProperty(new GridLength(1, GridUnitType.Star));

        public GridLength Height { get { return (GridLength)GetValue(HeightProperty); } set { SetValue(HeightProperty, value); } }
    }

    public class ColumnDefinition : DependencyObject
    {
        public GridLength Width { get; set; } = new GridLength(1, GridUnitType.Star);
    }

    public class Border : FrameworkElement
    {
        private UIElement _child;

        public UIElement Child
        {
            get { return _child; }
            set
            {
                if (_child != null) _child.VisualParent = null;
                _child = value;
                if (_child != null) _child.VisualParent = this;
            }
        }

        public Brush Background { get; set; }
        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }
    }

    public class Control : FrameworkElement
    {
        public bool IsEnabled { get; set; } = true;
        public bool IsTabStop { get; set; } = true;

        protected internal virtual void OnKeyDown(KeyEventArgs e)
        {
        }
    }

    public class ContentControl : Control
    {
        private object _content;

        public object Content
        {
            get { return _content; }
            set
            {
                UIElement old = _content as UIElement;
                if (old != null) old.VisualParent = null;
                _content = value;
                UIElement element = value as UIElement;
                if (element != null) element.VisualParent = this;
            }
        }
    }

    public class UserControl : Control
    {
        private UIElement _content;

        protected internal UIElement Content
        {
            get { return _content; }
            set
            {
                if (_content != null) _content.VisualParent = null;
                _content = value;
                if (_content != null) _content.VisualParent = this;
            }
        }
    }

    public class Button : ContentControl
    {
        public event RoutedEventHandler Click;

        internal void RaiseClick()
        {
            if (Click != null) Click(this, new RoutedEventArgs() { OriginalSource = this });
        }
    }

    public class TextBlock : FrameworkElement
    {
        public InlineCollection Inlines { get; private set; } = new InlineCollection();
        public Brush Foreground { get; set; }
        public double FontSize { get; set; } = 11;
        public FontFamily FontFamily { get; set; }
        public FontWeight FontWeight { get; set; }
        public TextAlignment TextAlignment { get; set; }

        /// <summary>
        /// As in Silverlight, the text is the inlines' text joined, and setting it leaves one run.
        /// </summary>
        public string Text
        {
            get
            {
                string text = string.Empty;
                foreach (Inline inline in Inlines)
                {
                    Run run = inline as Run;
                    if (run != null) text += run.Text;
                }
                return text;
            }
            set
            {
                Inlines.Clear();
                Inlines.Add(new Run() { Text = value });
            }
        }
    }

    public class Image : FrameworkElement
    {
        private ImageSource _source;

        public Stretch Stretch { get; set; }

        public event EventHandler<RoutedEventArgs> ImageOpened;
        public event EventHandler<ExceptionRoutedEventArgs> ImageFailed;

        /// <summary>
        /// A bitmap image given as the source opens (or fails) in the next frame.
        /// </summary>
        public ImageSource Source
        {
            get { return _source; }
            set
            {
                _source = value;
                BitmapImage bitmap = value as BitmapImage;
                if (bitmap == null)
                {
                    return;
                }
                Deployment.Current.Dispatcher.BeginInvoke(delegate
                {
                    if (_source != bitmap)
                    {
                        return;
                    }
                    if (bitmap.Data != null)
                    {
                        if (ImageOpened != null) ImageOpened(this, new RoutedEventArgs() { OriginalSource = this });
                    }
                    else if (ImageFailed != null)
                    {
                        ImageFailed(this, new ExceptionRoutedEventArgs() { OriginalSource = this, ErrorException = new Exception("AG_E_NETWORK_ERROR") });
                    }
                });
            }
        }
    }

    public enum MediaElementState { Closed, Opening, Buffering, Playing, Paused, Stopped }

    /// <summary>
    /// Plays nothing: a source opens in the next frame, and a play ends in the frame after it
    /// starts.
    /// </summary>
    public class MediaElement : FrameworkElement
    {
        private Uri _source;
        private int _play;

        public bool AutoPlay { get; set; } = true;
        public double Volume { get; set; } = 0.5;
        public TimeSpan Position { get; set; }
        public MediaElementState CurrentState { get; private set; }

        public event RoutedEventHandler MediaOpened;
        public event RoutedEventHandler MediaEnded;

        public Uri Source
        {
            get { return _source; }
            set
            {
                _source = value;
                CurrentState = MediaElementState.Opening;
                Deployment.Current.Dispatcher.BeginInvoke(delegate
                {
                    if (_source != value) return;
                    CurrentState = MediaElementState.Stopped;
                    if (MediaOpened != null) MediaOpened(this, new RoutedEventArgs() { OriginalSource = this });
                    if (AutoPlay) Play();
                });
            }
        }

        public void Play()
        {
            int play = ++_play;
            CurrentState = MediaElementState.Playing;
            Deployment.Current.Dispatcher.BeginInvoke(delegate
            {
                if (play != _play || CurrentState != MediaElementState.Playing) return;
                CurrentState = MediaElementState.Stopped;
                if (MediaEnded != null) MediaEnded(this, new RoutedEventArgs() { OriginalSource = this });
            });
        }

        public void Stop()
        {
            _play++;
            CurrentState = MediaElementState.Stopped;
            Position = TimeSpan.Zero;
        }
    }
}

namespace System.Windows.Controls.Primitives
{
    /// <summary>Imported by the game's files; nothing of it is used.</summary>
    public class PrimitivesNamespace { }
}

namespace System.Windows.Documents
{
    public class Inline : DependencyObject
    {
        public Brush Foreground { get; set; }
        public FontWeight FontWeight { get; set; }
    }

    public class Run : Inline
    {
        public string Text { get; set; }
    }

    public class InlineCollection : Collection<Inline>
    {
    }
}

namespace System.Windows.Shapes
{
    public class Rectangle : FrameworkElement
    {
        public Brush Fill { get; set; }
    }
}
