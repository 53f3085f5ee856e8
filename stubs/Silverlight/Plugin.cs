// Stand-in for the Silverlight plug-in's side of the runtime, which can't be had here: it starts
// the application, runs frames on a virtual clock, delivers input and hands browser calls and
// unhandled errors to whoever hosts it (stubs/Host, or a test).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace Silverlight
{
    public static class Plugin
    {
        /// <summary>Where the application was loaded from (Application.Host.Source).</summary>
        public static Uri Source { get; set; } = new Uri("http://127.0.0.1:5080/ClientBin/Sand.xap");

        /// <summary>The file isolated storage is saved to and read back from at the next start.</summary>
        public static string StorageFile { get; set; }

        /// <summary>The virtual clock: advanced one frame (1000 / MaxFrameRate ms) at a time.</summary>
        public static TimeSpan Now { get; private set; }

        /// <summary>Each HtmlPage.Window call: ("Navigate", uri) or ("Eval", script).</summary>
        public static event Action<string, string> BrowserCall;

        /// <summary>Each unhandled exception, as it is passed to Application.UnhandledException.</summary>
        public static event Action<Exception> Unhandled;

        /// <summary>
        /// Loads the application as the plug-in does: isolated storage read back, the
        /// application created, Startup raised with the init parameters.
        /// </summary>
        public static Application Start(Func<Application> create, IDictionary<string, string> initParams)
        {
            Storyboard.Reset();
            Deployment.Current.Dispatcher.Clear();
            IsolatedStorageSettings.Load(StorageFile);
            Application app = create();
            Guard(delegate { app.RaiseStartup(initParams); });
            return app;
        }

        public static void RunFrame()
        {
            int rate = Application.Current == null ? 60 : Math.Max(1, Application.Current.Host.Settings.MaxFrameRate);
            Now += TimeSpan.FromMilliseconds(1000.0 / rate);
            Deployment.Current.Dispatcher.RunQueued();
            Storyboard.Tick(Now);
        }

        /// <summary>A button's Click (nothing while it is disabled), else a left press and release.</summary>
        public static void Click(UIElement element)
        {
            Button button = element as Button;
            if (button != null)
            {
                if (button.IsEnabled) Guard(button.RaiseClick);
                return;
            }
            Press(element, new Point());
        }

        public static void Press(UIElement element, Point position)
        {
            Guard(delegate { element.RaiseMouseLeftButtonDown(new MouseButtonEventArgs() { OriginalSource = element, PositionInRoot = InRoot(element, position) }); });
            Guard(delegate { element.RaiseMouseLeftButtonUp(new MouseButtonEventArgs() { OriginalSource = element, PositionInRoot = InRoot(element, position) }); });
        }

        public static void Move(UIElement element, Point position)
        {
            Guard(delegate { element.RaiseMouseMove(new MouseEventArgs() { OriginalSource = element, PositionInRoot = InRoot(element, position) }); });
        }

        public static void Enter(UIElement element, Point position)
        {
            Guard(delegate { element.RaiseMouseEnter(new MouseEventArgs() { OriginalSource = element, PositionInRoot = InRoot(element, position) }); });
        }

        public static void Leave(UIElement element, Point position)
        {
            Guard(delegate { element.RaiseMouseLeave(new MouseEventArgs() { OriginalSource = element, PositionInRoot = InRoot(element, position) }); });
        }

        /// <summary>A key press on the page.</summary>
        public static void KeyDown(Key key)
        {
            UIElement root = Application.Current.RootVisual;
            Guard(delegate { root.RaiseKeyDown(new KeyEventArgs() { OriginalSource = root, Key = key }); });
        }

        /// <summary>
        /// Runs game code as the plug-in does: an exception it lets through goes to
        /// Application.UnhandledException.
        /// </summary>
        internal static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                if (Unhandled != null) Unhandled(ex);
                if (Application.Current != null) Application.Current.RaiseUnhandledException(ex);
            }
        }

        internal static void ToBrowser(string call, string argument)
        {
            if (BrowserCall != null) BrowserCall(call, argument);
        }

        /// <summary>
        /// "Sand;component/images/x.png", "/images/x.png", "images/x.png" and "../images/x.png"
        /// all name images/x.png beside the application's assembly.
        /// </summary>
        internal static string ResolvePath(Uri uri)
        {
            string path = uri.OriginalString;
            int component = path.IndexOf(";component/", StringComparison.Ordinal);
            if (component >= 0) path = path.Substring(component + ";component/".Length);
            while (path.StartsWith("../") || path.StartsWith("/")) path = path.Substring(path.IndexOf('/') + 1);
            string dir = Application.Current == null ? AppContext.BaseDirectory : Path.GetDirectoryName(Application.Current.GetType().Assembly.Location);
            return Path.Combine(dir, path);
        }

        private static Point InRoot(UIElement element, Point position)
        {
            Point offset = UIElement.OffsetInRoot(element);
            return new Point(offset.X + position.X, offset.Y + position.Y);
        }
    }
}
