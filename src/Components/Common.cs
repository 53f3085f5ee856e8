/*
 * Holds the game's shared static state (settings, scores, tick count, unit numbering) and small
 * helpers for music, sound effects, bitmap text and angles. The static constructor sets defaults
 * and derives WebsiteURL from the hosting application's source URI, so Application.Current must
 * already exist when the class is first touched. PlaySound adds each effect to SoundsCanvas and
 * sound_MediaEnded removes it again, so SoundsCanvas must be assigned before any sound is played.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Threading;
using Liquid.Components;
using Liquid.Popup;
using System.Windows.Browser;
using System.Security.Cryptography;
using System.Windows.Automation.Peers;
using System.Windows;
using System.Windows.Automation.Provider;

namespace Sand.Components
{
    public class Common
    {
        public static bool IsContest { get; set; }
        public static Canvas SoundsCanvas { get; set; }
        public static Random Random { get; set; }
        public static string StatusText { get; set; }
        public static string WebsiteURL { get; set; }
        /// <summary>
        /// Checks in order: a WebsiteURL containing "localhost" in any case is used as is, then a
        /// non-empty "mip" application resource, and only then the fixed fallback address.
        /// </summary>
        public static string MusicWebsiteURL
        {
            get
            {
                if (WebsiteURL.ToLower().Contains("localhost")) { return WebsiteURL; }
                if (Application.Current.Resources.Contains("mip"))
                {
                    if (Application.Current.Resources["mip"].ToString().Length > 0) { return Application.Current.Resources["mip"].ToString(); }
                }
                return "http://www.gamesite.example/";
            }
        }        
        public static string Username { get; set; }
        public static int Ticks { get; set; }
        public static bool IsSfxEnabled { get; set; }
        public static bool IsMusicEnabled { get; set; }
        public static bool IsFirstPlay { get; set; }
        public static string InstanceID { get; set; }
        private static int _nextUnitID;  
        /// <summary>
        /// Post-increment hands out the current value and then advances it, so reads give 0, 1, 2
        /// and so on.
        /// </summary>
        public static int NextUnitIndex
        {
            get
            {
                return _nextUnitID++;
            }
        }
        public static bool DisableInteraction { get; set; }
        public static int TotalScore { get; set; }
        public static int CurrentLevelScore { get; set; }
        public static bool IsPaused { get; set; }
        public static bool ShowFPS { get; set; }
        public const int LastLevel = 15;

        static Common()
        {
            Random = new Random(DateTime.Now.Millisecond);
            Username = string.Empty;
            InstanceID = string.Empty;
            StatusText = string.Empty;
            DisableInteraction = false;
            IsPaused = false;
            ShowFPS = false;
            IsContest = false;
            IsSfxEnabled = true;
            IsMusicEnabled = true;
            TotalScore = 0;
            CurrentLevelScore = 0;

            string baseURL = string.Empty;
            // Rejoins the URI segments with slashes up to the first segment equal to "clientbin"
            // in any case; if no segment matches, the whole URI is kept.
            foreach (string segment in Application.Current.Host.Source.AbsoluteUri.Split('/'))
            {
                if (segment.ToLower() == "clientbin")
                {
                    break;
                }
                baseURL = baseURL + segment + "/";
            }
            // TrimEnd strips any run of trailing slashes, and the one appended slash leaves
            // exactly one at the end.
            WebsiteURL = baseURL.TrimEnd('/') + "/";
        }

        public static void PlayMusic(MediaElement music)
        {
            if (IsMusicEnabled)
            {
                // Rewinds first so each call restarts the track from the beginning.
                music.Position = new TimeSpan(0);
                music.Play();
            }
            else
            {
                StopMusic(music);
            }
        }

        public static void StopMusic(MediaElement music)
        {
            music.Stop();
        }

        public static void Update()
        {
            Ticks ++;
        }

        /// <summary>
        /// Adjusts by a single 360, so only inputs from -360 up to 720 land in 0 to 360: -30 gives
        /// 330, 370 gives 10, but 800 gives 440.
        /// </summary>
        public static double NormalizeAngle(double angle)
        {
            double newAngle = angle;
            if (newAngle < 0) { newAngle = 360 + newAngle; }
            else if (newAngle >= 360) { newAngle -= 360; }
            return newAngle;
        }

        /// <summary>
        /// Appends one image per character, loaded from baseImageURL plus the character plus
        /// ".png", in text order; existing panel children are kept.
        /// </summary>
        public static void ConstructBitmapText(Panel panel, string baseImageURL, string text)
        {
            ScaleTransform textTransform;
            foreach (char c in text)
            {
                textTransform = new ScaleTransform();
                textTransform.ScaleX = 1;
                textTransform.ScaleY = 1;

                Image img = new Image()
                {
                    Source = new BitmapImage(
                        new Uri(baseImageURL + c.ToString() + ".png", UriKind.Relative)),
                    Stretch = System.Windows.Media.Stretch.None,
                    RenderTransform = textTransform,
                    RenderTransformOrigin = new Point(0.5, 0.5)
                };

                panel.Children.Add(img);
            }
        }

        /// <summary>
        /// Returns null when source is null or effects are disabled, so callers must check the
        /// result; AutoPlay starts playback once the element joins SoundsCanvas.
        /// </summary>
        public static MediaElement PlaySound(string source)
        {
            if (source == null)
            {
                return null;
            }

            if (IsSfxEnabled)
            {
                MediaElement sound = new MediaElement()
                {
                    AutoPlay = true,
                    Source = new Uri("sounds/" + source, UriKind.Relative),
                    Tag = source
                };
                sound.MediaEnded += sound_MediaEnded;
                SoundsCanvas.Children.Add(sound);
                return sound;
            }
            return null;
        }

        /// <summary>
        /// Removing finished sounds keeps SoundsCanvas from accumulating one element per effect
        /// played.
        /// </summary>
        public static void sound_MediaEnded(object sender, RoutedEventArgs e)
        {
            MediaElement media = (MediaElement)sender;
            SoundsCanvas.Children.Remove(media);
        }

        public static void Debug(object obj)
        {
        }
    }

    /// <summary>
    /// Holds a grid cell position as an integer column and row pair.
    /// </summary>
    public class DemoSource
    {
        public int GridX { get; set; }
        public int GridY { get; set; }
        public DemoSource(int x, int y)
        {
            GridX = x;
            GridY = y;
        }
    }
}
