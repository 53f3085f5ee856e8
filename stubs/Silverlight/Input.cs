// Stand-in for the Silverlight runtime's input, browser bridge and isolated storage, which can't
// be had here; the host (stubs/Host) delivers the input and shows what goes to the browser.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace System.Windows.Input
{
    public enum Key { None, Space, NumPad9 }

    public class KeyEventArgs : RoutedEventArgs
    {
        public Key Key { get; internal set; }
        public bool Handled { get; set; }
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);

    public class MouseEventArgs : RoutedEventArgs
    {
        internal Point PositionInRoot;

        public Point GetPosition(UIElement relativeTo)
        {
            Point offset = relativeTo == null ? new Point() : UIElement.OffsetInRoot(relativeTo);
            return new Point(PositionInRoot.X - offset.X, PositionInRoot.Y - offset.Y);
        }
    }

    public class MouseButtonEventArgs : MouseEventArgs
    {
        public bool Handled { get; set; }
    }

    public delegate void MouseEventHandler(object sender, MouseEventArgs e);

    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);

    public static class FocusManager
    {
        public static object GetFocusedElement()
        {
            return null;
        }
    }
}

namespace System.Windows.Browser
{
    public static class HtmlPage
    {
        public static HtmlWindow Window { get; private set; } = new HtmlWindow();
    }

    /// <summary>
    /// There is no browser: what the game asks of the page goes to the host.
    /// </summary>
    public class HtmlWindow
    {
        public void Navigate(Uri navigateToUri)
        {
            Silverlight.Plugin.ToBrowser("Navigate", navigateToUri.ToString());
        }

        public object Eval(string code)
        {
            Silverlight.Plugin.ToBrowser("Eval", code);
            return null;
        }
    }
}

namespace System.IO.IsolatedStorage
{
    /// <summary>
    /// The application's settings; Save writes them to the file the host names, which the next
    /// start reads back.
    /// </summary>
    public class IsolatedStorageSettings
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public static IsolatedStorageSettings ApplicationSettings { get; private set; } = new IsolatedStorageSettings();

        public object this[string key]
        {
            get { return _values[key]; }
            set { _values[key] = value; }
        }

        public void Add(string key, object value)
        {
            _values.Add(key, value);
        }

        public bool Contains(string key)
        {
            return _values.ContainsKey(key);
        }

        public void Save()
        {
            if (Silverlight.Plugin.StorageFile != null)
            {
                File.WriteAllText(Silverlight.Plugin.StorageFile, JsonSerializer.Serialize(_values));
            }
        }

        internal static void Load(string file)
        {
            ApplicationSettings = new IsolatedStorageSettings();
            if (file == null || !File.Exists(file))
            {
                return;
            }
            foreach (KeyValuePair<string, JsonElement> kvp in JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(file)))
            {
                JsonElement v = kvp.Value;
                object value = v.ValueKind == JsonValueKind.True ? true
                    : v.ValueKind == JsonValueKind.False ? false
                    : v.ValueKind == JsonValueKind.Number ? v.GetInt32()
                    : (object)v.GetString();
                ApplicationSettings._values[kvp.Key] = value;
            }
        }
    }
}

namespace System.Windows.Ink
{
    /// <summary>Imported by the game's files; nothing of it is used.</summary>
    public class InkNamespace { }
}

namespace System.Windows.Automation.Peers
{
    /// <summary>Imported by the game's files; nothing of it is used.</summary>
    public class PeersNamespace { }
}

namespace System.Windows.Automation.Provider
{
    /// <summary>Imported by the game's files; nothing of it is used.</summary>
    public class ProviderNamespace { }
}

namespace System.Runtime.InteropServices.Automation
{
    /// <summary>Imported by the game's files; nothing of it is used.</summary>
    public class AutomationNamespace { }
}
