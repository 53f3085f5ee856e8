// Stand-in for the Silverlight plug-in in a browser page, which can't be had here: loads Sand.App,
// raises Startup with the page's init parameters, then runs frames and delivers input as typed
// on standard input, and prints what the page shows.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Liquid;
using Silverlight;
using StbImageWriteSharp;

namespace Host
{
    /// <summary>
    /// Drives the game from standard input. Main reads --port, --user and --storage pairs, starts
    /// the application through Plugin with the user name as an init parameter, and wraps its root
    /// visual in a MainPageView so commands can name elements by path. Run dispatches each typed
    /// line. An exception is printed instead of ending the loop. After every command and every
    /// frame, ReportDialogs compares each Dialog's IsOpen with the value last seen in _dialogs and
    /// prints only the changes.
    /// </summary>
    public static class Program
    {
        private static MainPageView _page;
        private static readonly Dictionary<Dialog, bool> _dialogs = new Dictionary<Dialog, bool>();

        public static void Main(string[] args)
        {
            int port = 5080;
            string user = null;
            string storage = "sand-storage.json";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--user") user = args[i + 1];
                else if (args[i] == "--storage") storage = args[i + 1];
            }

            Plugin.Source = new Uri("http://127.0.0.1:" + port + "/ClientBin/Sand.xap");
            Plugin.StorageFile = Path.GetFullPath(storage);
            Plugin.BrowserCall += (call, argument) => Console.WriteLine(call + ": " + argument);
            Plugin.Unhandled += ex => Console.WriteLine("unhandled: " + ex.GetType().Name + ": " + ex.Message);

            Dictionary<string, string> initParams = new Dictionary<string, string>();
            if (user != null) initParams.Add("un", user);
            Application app = Plugin.Start(() => new Sand.App(), initParams);
            _page = new MainPageView((FrameworkElement)app.RootVisual);
            Console.WriteLine("Sand started (score service http://127.0.0.1:" + port + "/, storage " + Plugin.StorageFile + ")");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                if (words[0] == "quit") break;
                try
                {
                    Run(words);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + ex.Message);
                }
                ReportDialogs();
            }
        }

        private static void Run(string[] w)
        {
            switch (w[0])
            {
                // Frames run only when a command asks for them, unlike the plug-in, which keeps
                // running them while the page is open, so the game stands still between commands.
                case "frames":
                    RunFrames(int.Parse(w[1]));
                    break;
                case "click":
                    Plugin.Click(_page.Find(w[1]));
                    break;
                case "button":
                    Dialog dialog = (Dialog)_page.Find(w[1]);
                    Plugin.Click(dialog.Buttons.First(b => (string)b.Tag == w[2]));
                    break;
                case "move":
                    Plugin.Move(_page.Find(w[1]), At(w));
                    break;
                case "press":
                    Plugin.Press(_page.Find(w[1]), At(w));
                    break;
                case "enter":
                    Plugin.Enter(_page.Find(w[1]), At(w));
                    break;
                case "leave":
                    Plugin.Leave(_page.Find(w[1]), At(w));
                    break;
                case "key":
                    Plugin.KeyDown((Key)Enum.Parse(typeof(Key), w[1]));
                    break;
                case "show":
                    Console.WriteLine(w[1] + ": " + Describe(_page.Find(w[1])));
                    break;
                case "snap":
                    Snap((Image)_page.Find(w[1]), w[2]);
                    break;
                default:
                    Console.WriteLine("unknown command " + w[0]);
                    break;
            }
        }

        private static Point At(string[] w)
        {
            return w.Length < 4 ? new Point() : new Point(double.Parse(w[2], CultureInfo.InvariantCulture), double.Parse(w[3], CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Frames run no faster than the application's MaxFrameRate, as in the plug-in.
        /// </summary>
        private static void RunFrames(int count)
        {
            Stopwatch clock = Stopwatch.StartNew();
            for (int i = 1; i <= count; i++)
            {
                Plugin.RunFrame();
                ReportDialogs();
                double due = i * 1000.0 / Application.Current.Host.Settings.MaxFrameRate;
                int wait = (int)(due - clock.Elapsed.TotalMilliseconds);
                if (wait > 0) Thread.Sleep(wait);
            }
        }

        private static void ReportDialogs()
        {
            foreach (Dialog dialog in _page.Dialogs())
            {
                bool wasOpen;
                _dialogs.TryGetValue(dialog, out wasOpen);
                if (dialog.IsOpen != wasOpen)
                {
                    Console.WriteLine("dialog " + dialog.Name + (dialog.IsOpen ? " opened: " + dialog.Title : " closed"));
                }
                _dialogs[dialog] = dialog.IsOpen;
            }
        }

        private static string Describe(UIElement e)
        {
            string text = e.GetType().Name + " " + e.Visibility + " opacity=" + e.Opacity.ToString("0.##", CultureInfo.InvariantCulture) + " children=" + MainPageView.Children(e).Count();
            if (e is TextBlock) text += " text=\"" + ((TextBlock)e).Text + "\"";
            if (e is Dialog) text += " title=\"" + ((Dialog)e).Title + "\" open=" + ((Dialog)e).IsOpen;
            if (e is MediaElement) text += " volume=" + ((MediaElement)e).Volume.ToString("0.##", CultureInfo.InvariantCulture) + " playing=" + (((MediaElement)e).CurrentState == MediaElementState.Playing);
            if (e is Control) text += " enabled=" + ((Control)e).IsEnabled;
            if (e is Panel && ((Panel)e).Background is SolidColorBrush)
            {
                Color c = ((SolidColorBrush)((Panel)e).Background).Color;
                text += " background=#" + c.A.ToString("X2") + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
            }
            return text;
        }

        /// <summary>
        /// Writes the image's bitmap (premultiplied ARGB) as a PNG: the one thing drawn here.
        /// </summary>
        private static void Snap(Image image, string file)
        {
            WriteableBitmap bitmap = new WriteableBitmap((BitmapSource)image.Source);
            byte[] rgba = new byte[bitmap.Pixels.Length * 4];
            for (int i = 0; i < bitmap.Pixels.Length; i++)
            {
                int p = bitmap.Pixels[i];
                int a = (p >> 24) & 0xff;
                rgba[i * 4] = (byte)(a == 0 ? 0 : ((p >> 16) & 0xff) * 255 / a);
                rgba[i * 4 + 1] = (byte)(a == 0 ? 0 : ((p >> 8) & 0xff) * 255 / a);
                rgba[i * 4 + 2] = (byte)(a == 0 ? 0 : (p & 0xff) * 255 / a);
                rgba[i * 4 + 3] = (byte)a;
            }
            using (Stream stream = File.Create(file))
            {
                new ImageWriter().WritePng(rgba, bitmap.PixelWidth, bitmap.PixelHeight, ColorComponents.RedGreenBlueAlpha, stream);
            }
            Console.WriteLine("wrote " + file + " (" + bitmap.PixelWidth + "x" + bitmap.PixelHeight + ")");
        }
    }

    /// <summary>
    /// Finds elements on the page by PATH: an x:Name, then /N steps to the N-th child of a
    /// panel, a border's child or a content control's content.
    /// </summary>
    public class MainPageView
    {
        private readonly FrameworkElement _root;

        public MainPageView(FrameworkElement root)
        {
            _root = root;
        }

        public UIElement Find(string path)
        {
            string[] steps = path.Split('/');
            UIElement e = _root.FindName(steps[0]) as UIElement;
            if (e == null) throw new ArgumentException("no element named " + steps[0]);
            foreach (string step in steps.Skip(1))
            {
                e = Children(e).ElementAt(int.Parse(step));
            }
            return e;
        }

        public IEnumerable<Dialog> Dialogs()
        {
            UIElement layoutRoot = _root == null ? null : _root.FindName("LayoutRoot") as UIElement;
            return layoutRoot == null ? new Dialog[0] : All(layoutRoot).OfType<Dialog>();
        }

        public static IEnumerable<UIElement> Children(UIElement e)
        {
            if (e is Panel) return ((Panel)e).Children;
            if (e is Border && ((Border)e).Child != null) return new[] { ((Border)e).Child };
            if (e is ContentControl && ((ContentControl)e).Content is UIElement) return new[] { (UIElement)((ContentControl)e).Content };
            if (e is UserControl)
            {
                // A user control's content is not public; the plug-in sees it all the same.
                object content = typeof(UserControl).GetProperty("Content", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(e);
                if (content != null) return new[] { (UIElement)content };
            }
            return new UIElement[0];
        }

        private static IEnumerable<UIElement> All(UIElement e)
        {
            yield return e;
            foreach (UIElement c in Children(e))
                foreach (UIElement d in All(c))
                    yield return d;
        }
    }
}
