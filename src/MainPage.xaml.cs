/*
 * Runs the game page: it plays the front-page demo, lets the player place build tools on a level,
 * scores each finished level and moves between the front page, level select, play and result
 * dialogs. A Storyboard with no children is re-begun at the end of every Update call, so it works
 * as a frame loop. While _demo exists, that loop animates a demo level built from bitmap snapshots
 * of page elements; otherwise it drives the active Level. Mouse handlers snap a preview Platform
 * to an 8-pixel grid and place or remove platforms, or detonate bombs. When the level's Finished
 * event fires, the code computes the score, records highscores locally and through Comms POST
 * requests, and shows dialogs whose Closed handlers retry, advance or fade back to the front page.
 * Common.DisableInteraction is set while dialogs or menus are up, and every input handler checks
 * it first.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.IO;
using System.Xml;
using Sand.Components;
using System.Runtime.InteropServices.Automation;
using System.Windows.Browser;

using System.Runtime.InteropServices;
using Liquid;
using Liquid.Components;

namespace Sand
{
    public partial class MainPage : UserControl
    {
        #region "Fields"

        /// <summary>
        /// Level currently being played. It stays null on the front page, where _demo is animated
        /// instead.
        /// </summary>
        Level _level;
        /// <summary>
        /// Tool-panel entry currently selected. Its Object is the LevelComponent copied into
        /// _toBuild by SelectItem.
        /// </summary>
        SelectorItem _selected;
        /// <summary>
        /// Preview platform that follows the cursor. While it is non-null, its Preview element is a
        /// child of LevelContainer, and it has to be removed from there before this field is
        /// cleared.
        /// </summary>
        Platform _toPlace;

        /// <summary>
        /// Result of the last placement check in UpdateItemPlaceIcons. The click handler only
        /// places or removes something when it is true.
        /// </summary>
        bool _canPlace;

        /// <summary>
        /// Pixel size of one placement cell. Positions are truncated to multiples of this value,
        /// and grid coordinates are pixels divided by it.
        /// </summary>
        int _gridUnit = 8;


        Platform _selectedUnit;
        Platform _unitUnderCursor;
        /// <summary>
        /// Definition of the tool chosen for building. It outlives _toPlace, because the click
        /// handler reads its type and remaining quantity after the preview has been removed.
        /// </summary>
        LevelComponent _toBuild;

        /// <summary>
        /// Platforms the player has placed, keyed by gridY * 100 + gridX. For example, cell (3, 2)
        /// gives key 203. Each key holds one platform, so clicking the same cell again with the
        /// same type removes that platform.
        /// </summary>
        Dictionary<int, Platform> _placedItems = new Dictionary<int, Platform>();

        /// <summary>
        /// Tool definitions rebuilt for each level. The list order has to match the numeric values
        /// of ComponentType, because available quantities are written through _items[(int)type].
        /// </summary>
        List<LevelComponent> _items = new List<LevelComponent>();

        Highscores highscoresTable;

        /// <summary>
        /// Bitmap snapshot of the highscore or contest container. It is shown on
        /// highscoresTableContainerCanvas in place of the live element.
        /// </summary>
        System.Windows.Controls.Image cachedScoreImage;

        /// <summary>
        /// Frames left in the game-music fade-out. Volume drops by 0.01 on each frame except the
        /// last, which stops playback.
        /// </summary>
        int _fadeoutTimer;
        /// <summary>
        /// Frames left in the game-music fade-in. Volume rises by 0.01 per frame, capped at
        /// _defaultVolume.
        /// </summary>
        int _gameMusicFadeinTimer;
        /// <summary>
        /// Frames left before the front-page music stops. It is set to 50 when a level is chosen.
        /// </summary>
        int _frontMusicFadeoutTimer;
        MusicState _gameMusicState;
        /// <summary>
        /// Volume of the game music element when the page was built. Fade-ins stop at this value,
        /// and the front music is reset to it on return to the front page.
        /// </summary>
        double _defaultVolume;

        /// <summary>
        /// Frame timer. See the constructor and the end of Update for how it keeps repeating.
        /// </summary>
        Storyboard _timer;

        /// <summary>
        /// Frame countdown, started at 200 when the top logo's platform fades out. The logo stays
        /// hidden until the last 50 frames, then fades back in.
        /// </summary>
        int _fadeTopLogoIn;
        int _fadeBottomLogoIn;

        /// <summary>
        /// Frames counted since _previousTime. Update converts the count to frames per second once
        /// at least a second has passed.
        /// </summary>
        int _frames;
        DateTime _previousTime = DateTime.Now;
        DateTime _currentTime = DateTime.Now;

        /// <summary>
        /// Value currently shown by the level-complete score counter. It climbs toward
        /// _targetSandScore in steps of 500 per frame.
        /// </summary>
        int _currentSandScore;
        int _targetSandScore;

        /// <summary>
        /// Highscore lists by type. The LevelBest and UserBest lists are indexed by level number
        /// minus one.
        /// </summary>
        Dictionary<HighscoreType, List<Highscore>> _highscores = new Dictionary<HighscoreType, List<Highscore>>();

        #endregion

        #region "Constructor"

        /// <summary>
        /// Wires up all event handlers and dialog buttons, picks the music sources, reads local
        /// storage, seeds the highscore lists and starts the first server fetches.
        /// </summary>
        public MainPage()
        {
            InitializeComponent();

            // Each logo is turned into a demo platform once its bitmap has loaded. The Opened
            // handler counts these snapshots before it builds the demo.
            LogoTopImage.ImageOpened += new EventHandler<RoutedEventArgs>(PlatformElement_Opened);
            LogoBottomImage.ImageOpened += new EventHandler<RoutedEventArgs>(PlatformElement_Opened);


            // A Storyboard with no children completes once its Duration has passed. Update calls
            // Begin again after each completion, which gives a loop of about one frame every 14
            // ms.
            _timer = new Storyboard();

            _timer.Duration = TimeSpan.FromMilliseconds(14);
            _timer.Completed += new EventHandler(Update);
            _timer.Begin();

            KeyDown += new KeyEventHandler(MainPage_KeyDown);

            LevelContainer.MouseLeave += new MouseEventHandler(GameRoot_MouseLeave);
            LevelContainer.MouseMove += new MouseEventHandler(GameRoot_MouseMove);
            LevelContainer.MouseLeftButtonDown += new MouseButtonEventHandler(GameRoot_MouseLeftButtonDown);

            FadeGameIn.Completed += new EventHandler(FadeGameIn_Completed);
            FadeGameOut.Completed += new EventHandler(FadeGameOut_Completed);

            // Each button carries a tag string. The dialog's Closed handler receives that tag in
            // DialogEventArgs.Tag and branches on it.
            CreateDialogButton(gameCompleteDialog, "CONTINUE", "ok");

            CreateDialogButton(levelFailedDialog, "QUIT GAME", "quit");
            CreateDialogButton(levelFailedDialog, "RETRY LEVEL", "retry");

            CreateDialogButton(preGameDialog, "QUIT GAME", "quit");
            CreateDialogButton(preGameDialog, "START", "ok");

            // A host can supply a username through the application resource "un". Only a non-empty
            // value replaces Common.Username.
            if (Application.Current.Resources.Contains("un") && Application.Current.Resources["un"].ToString().Length > 0)
            {
                Common.Username = Application.Current.Resources["un"].ToString();
            }

            if (Common.Username.Length > 0)
            {
                userLogin.Text = Common.Username;
            }
            else
            {
                userLogin.Text = "Guest";
            }

            // Contest builds load both tracks from a different folder under the same base URL.
            if (Common.IsContest)
            {
                ElementGameMusic.Source = new Uri(Common.MusicWebsiteURL + "ClientBin/Z014-Loser-Artist.mp3");
                ElementFrontMusic.Source = new Uri(Common.MusicWebsiteURL + "ClientBin/SM11-ToyParade-Composer.mp3");
            }
            else
            {
                ElementGameMusic.Source = new Uri(Common.MusicWebsiteURL + "music/Z014-Loser-Artist.mp3");
                ElementFrontMusic.Source = new Uri(Common.MusicWebsiteURL + "music/SM11-ToyParade-Composer.mp3");
            }

            // Both tracks loop. Whichever element ends is passed back to Common.PlayMusic.
            ElementGameMusic.MediaEnded += new RoutedEventHandler(ElementGameMusic_MediaEnded);
            ElementFrontMusic.MediaEnded += new RoutedEventHandler(ElementGameMusic_MediaEnded);
            // Front-page music starts as soon as its media opens.
            ElementFrontMusic.MediaOpened += new RoutedEventHandler(ElementFrontMusic_MediaOpened);

            Common.SoundsCanvas = ElementSounds;

            // This counts as a first play only if no FirstPlay flag has been stored yet. The flag
            // is written straight away, so every later start reads it as present.
            Common.IsFirstPlay = StorageHandler.Get(StorageHandler.FirstPlay) == null;
            StorageHandler.Set(StorageHandler.FirstPlay, false);

            // An instance ID is generated once and kept in storage. It is then read back, so
            // Common.InstanceID always holds the stored value.
            if (StorageHandler.Get(StorageHandler.InstanceIDName) == null)
            {
                StorageHandler.Set(StorageHandler.InstanceIDName, Guid.NewGuid().ToString());
            }
            if (StorageHandler.Get(StorageHandler.InstanceIDName) != null)
            {
                Common.InstanceID = StorageHandler.Get(StorageHandler.InstanceIDName).ToString();
            }



            _defaultVolume = ElementGameMusic.Volume;

            // LevelBest and UserBest each start with 16 default entries (i runs from 0 to 15), so
            // lookups by level number minus one find an entry before any server reply has arrived.
            // When a reply is parsed, EndGetHighscores replaces the whole list.
            _highscores.Add(HighscoreType.LevelBest, new List<Highscore>());
            _highscores.Add(HighscoreType.UserBest, new List<Highscore>());

            for (int i = 0; i <= 15; i++)
            {
                _highscores[HighscoreType.LevelBest].Add(new Highscore()
                {
                    Username = "alex"
                });

                _highscores[HighscoreType.UserBest].Add(new Highscore());
            }

            // Three asynchronous fetches. UserBest returns early when no username is set, and in
            // contest mode LoadHighscores shows the contest text and sends nothing.
            LoadHighscores(HighscoreType.BestOfTotal);
            LoadHighscores(HighscoreType.LevelBest);

            LoadHighscores(HighscoreType.UserBest);


            // Contest mode hides the more-games link and the highscore table, shows the contest
            // panel and widens the backing panel behind it.
            if (Common.IsContest)
            {
                moreGames.Visibility = Visibility.Collapsed;
                highscoresTableContainer.Visibility = Visibility.Collapsed;

                contestContainer.Visibility = Visibility.Visible;

                highscoresTableContainerBack.Width = 500;
            }
            else
            {
                contestContainer.Visibility = Visibility.Collapsed;
            }
        }

        #endregion

        #region "Events"

        /// <summary>
        /// 1-based number of the level being played or chosen. It increases only when the
        /// level-complete dialog closes with "ok".
        /// </summary>
        private int _currentLevelNo = 1;
        /// <summary>
        /// The front music starts out counted as Playing. It only ever moves to FadingOut and then
        /// Stopped, in UpdateMusic.
        /// </summary>
        private MusicState _frontMusicState = MusicState.Playing;

        public void MainPage_KeyDown(object sender, KeyEventArgs e)
        {
            // NumPad9 toggles the FPS readout that Update refreshes.
            if (e.Key == Key.NumPad9)
            {
                Common.ShowFPS = !Common.ShowFPS;
            }
        }

        /// <summary>
        /// Sends an element to the snapshot handler once it has a non-zero size. The handler
        /// ignores any element it has already captured.
        /// </summary>
        private void PlatformElement_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.NewSize.Width > 0 || e.NewSize.Height > 0)
            {

                PlatformElement_Opened(sender, null);
            }
        }

        /// <summary>
        /// Bitmap platforms keyed by the element they were captured from. Together they make up the
        /// demo level. RefreshHighscoresList removes the two score containers from here so they can
        /// be captured again.
        /// </summary>
        private Dictionary<UIElement, Platform> _platforms = new Dictionary<UIElement, Platform>();

        /// <summary>
        /// Takes a one-time snapshot of an element as a WriteableBitmap at its position in
        /// LayoutRoot, wraps it in a Platform, and builds the demo once enough elements have been
        /// captured.
        /// </summary>
        private void PlatformElement_Opened(object sender, EventArgs e)
        {
            UIElement element = (UIElement)sender;

            if (element != null)
            {
                if (_platforms.ContainsKey(element) == false)
                {
                    Platform pc;

                    // The element's top-left corner in LayoutRoot coordinates. It becomes the
                    // platform's integer position.
                    Point pt = element.TransformToVisual(LayoutRoot).Transform(new Point());

                    pc = new Platform(new WriteableBitmap(element, new ScaleTransform
                    {
                        ScaleX = 1,
                        ScaleY = 1
                    }), (int)pt.X, (int)pt.Y, true);

                    _platforms.Add(element, pc);


                    if (Common.IsContest)
                    {
                        // If we reach this point all the images have been loaded.
                        // So, set up the demo on the main page.
                        if (_platforms.Count >= 7)
                        {
                            // The handlers are removed before they are added. Every capture after
                            // the threshold calls SetupDemo again, and this keeps a second copy of
                            // each handler from being attached.
                            _platforms[LogoTopImage].Fadedout -= new GameVisualEventHandler(TopImage_Fadedout);
                            _platforms[LogoBottomImage].Fadedout -= new GameVisualEventHandler(BottomImage_Fadedout);

                            _platforms[LogoTopImage].Fadedout += new GameVisualEventHandler(TopImage_Fadedout);
                            _platforms[LogoBottomImage].Fadedout += new GameVisualEventHandler(BottomImage_Fadedout);

                            SetupDemo();
                        }
                    }
                    else
                    {
                        // If we reach this point all the images have been loaded.
                        // So, set up the demo on the main page.
                        if (_platforms.Count >= 8)
                        {
                            _platforms[LogoTopImage].Fadedout -= new GameVisualEventHandler(TopImage_Fadedout);
                            _platforms[LogoBottomImage].Fadedout -= new GameVisualEventHandler(BottomImage_Fadedout);

                            _platforms[LogoTopImage].Fadedout += new GameVisualEventHandler(TopImage_Fadedout);
                            _platforms[LogoBottomImage].Fadedout += new GameVisualEventHandler(BottomImage_Fadedout);

                            SetupDemo();
                        }
                    }


                    // For the score container, the snapshot image replaces the live element. Any
                    // earlier cached image is removed from the canvas, the new one is added, and
                    // the element is collapsed.
                    if (element == highscoresTableContainer)
                    {
                        if (cachedScoreImage != null)
                        {
                            highscoresTableContainerCanvas.Children.Remove(cachedScoreImage);
                        }

                        WriteableBitmap wi = new WriteableBitmap(element, null);

                        cachedScoreImage = new System.Windows.Controls.Image()
                        {
                            Source = wi,
                            Stretch = Stretch.None
                        };

                        highscoresTableContainerCanvas.Children.Add(cachedScoreImage);

                        element.Visibility = Visibility.Collapsed;
                    }

                    // Same swap as above for the contest panel. It shares cachedScoreImage and the
                    // same canvas.
                    if (element == contestContainer)
                    {
                        if (cachedScoreImage != null)
                        {
                            highscoresTableContainerCanvas.Children.Remove(cachedScoreImage);
                        }

                        WriteableBitmap wi = new WriteableBitmap(element, null);

                        cachedScoreImage = new System.Windows.Controls.Image()
                        {
                            Source = wi,
                            Stretch = Stretch.None
                        };

                        highscoresTableContainerCanvas.Children.Add(cachedScoreImage);

                        element.Visibility = Visibility.Collapsed;
                    }


                }
            }
        }



        /// <summary>
        /// Requests the total-score table again and disposes the cached platforms of both score
        /// containers. This lets PlatformElement_Opened capture them afresh on its next call for
        /// those elements.
        /// </summary>
        private void RefreshHighscoresList()
        {
            LoadHighscores(HighscoreType.BestOfTotal);


            if (_platforms.ContainsKey(highscoresTableContainer))
            {
                _platforms[highscoresTableContainer].Dispose();
                _platforms.Remove(highscoresTableContainer);
            }

            if (_platforms.ContainsKey(contestContainer))
            {
                _platforms[contestContainer].Dispose();
                _platforms.Remove(contestContainer);
            }

        }

        void TopImage_Fadedout(object sender, GameVisualEventArgs e)
        {
            // Starts a 200-frame countdown. Update keeps the logo invisible for 150 frames, fades
            // it in over the last 50, and then adds it back to the demo.
            _fadeTopLogoIn = 200;
        }

        void BottomImage_Fadedout(object sender, GameVisualEventArgs e)
        {
            _fadeBottomLogoIn = 200;
        }

        private Level _demo;

        /// <summary>
        /// Detaches the demo level from its container and disposes it with false. It does nothing
        /// harmful when no demo exists.
        /// </summary>
        private void ClearDemo()
        {
            if (DemoContainer.Children.Contains(_demo))
            {
                DemoContainer.Children.Remove(_demo);
            }

            if (_demo != null)
            {
                _demo.Dispose(false);
            }

            _demo = null;
        }

        /// <summary>
        /// Rebuilds the demo from every captured platform. The logos get different random delays
        /// before they fade out: 500 plus Common.Random.Next(500) for the top logo, and 1500 plus
        /// Common.Random.Next(1000) for the bottom one.
        /// </summary>
        private void SetupDemo()
        {
            ClearDemo();

            _demo = new Level(-1);

            foreach (KeyValuePair<UIElement, Platform> kvp in _platforms)
            {
                _demo.Add(kvp.Value);
            }

            DemoContainer.Children.Add(_demo);

            _platforms[LogoTopImage].AutoFadeout = 500 + Common.Random.Next(500);
            _platforms[LogoBottomImage].AutoFadeout = 1500 + Common.Random.Next(1000);

            // Both logos start fully visible, and any pending fade-in countdown is cancelled.
            LogoTopImage.Opacity = 1.0;
            LogoBottomImage.Opacity = 1.0;

            _fadeTopLogoIn = 0;
            _fadeBottomLogoIn = 0;
        }

        /// <summary>
        /// Advances the music fades once per frame. It is called from Update.
        /// </summary>
        private void UpdateMusic()
        {
            if (Common.IsMusicEnabled == false)
            {
                // With music disabled, the fade counters and states do not move at all.
                return;
            }

            if (_gameMusicState == MusicState.FadingOut)
            {
                // With _fadeoutTimer set to 100, volume is lowered on 99 frames and the track
                // stops on the 100th, when the counter reaches 0.
                _fadeoutTimer--;

                if (_fadeoutTimer <= 0)
                {
                    _fadeoutTimer = 0;
                    _gameMusicState = MusicState.Stopped;
                    ElementGameMusic.Stop();
                }
                else
                {
                    ElementGameMusic.Volume -= 0.01;
                }
            }

            if (_gameMusicState == MusicState.FadingIn)
            {
                _gameMusicFadeinTimer--;

                if (_gameMusicFadeinTimer <= 0)
                {
                    _gameMusicFadeinTimer = 0;
                    _gameMusicState = MusicState.Playing;
                }
                else
                {
                    // Fade-in adds 0.01 per frame, and the volume is clamped so it never passes
                    // the starting volume.
                    ElementGameMusic.Volume += 0.01;

                    if (ElementGameMusic.Volume >= _defaultVolume)
                    {
                        ElementGameMusic.Volume = _defaultVolume;
                    }
                }
            }

            // The front music has a fade-out only. StartFadeGameOut restores its volume before
            // playing it again.
            if (_frontMusicState == MusicState.FadingOut)
            {
                _frontMusicFadeoutTimer--;

                if (_frontMusicFadeoutTimer <= 0)
                {
                    _frontMusicFadeoutTimer = 0;
                    _frontMusicState = MusicState.Stopped;

                    ElementFrontMusic.Stop();
                }
                else
                {
                    ElementFrontMusic.Volume -= 0.01;
                }
            }
        }

        void ElementGameMusic_MediaEnded(object sender, RoutedEventArgs e)
        {
            // Shared by both music elements, so whichever track ended is restarted.
            Common.PlayMusic((MediaElement)sender);
        }

        void ElementFrontMusic_MediaOpened(object sender, RoutedEventArgs e)
        {
            Common.PlayMusic(ElementFrontMusic);
        }

        /// <summary>
        /// Adds a button with a shadowed label to a Liquid dialog. Every button is created as
        /// DialogButtons.Ok, so the tag alone tells the Closed handlers which button was pressed.
        /// </summary>
        private void CreateDialogButton(Liquid.Dialog dialog, string text, string tag)
        {
            var shadow = new DropShadowEffect()
            {
                Opacity = 0.6,
                ShadowDepth = 2,
            };

            // Setup a textblock for the button.
            TextBlock tb = new TextBlock()
            {
                Text = text,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 34, 34, 34)),
                FontSize = 14,
                Effect = shadow
            };

            // All dialog buttons take their look from the "GameButton" application style.
            dialog.CreateButton(DialogButtons.Ok, tb, tag).Style = (Style)Application.Current.Resources["GameButton"];
        }

        /// <summary>
        /// Shows the game canvas and starts the FadeGameIn storyboard. Outside contest mode, the
        /// snapshot image is dropped and the live highscore table is shown at width 299.
        /// </summary>
        private void StartFadeGameIn()
        {
            GameCanvas.Visibility = Visibility.Visible;

            GameCanvas.Opacity = 1.0;
            GameFront.Opacity = 1.0;


            if (Common.IsContest)
            {
                contestContainer.Visibility = Visibility.Visible;
                contestContainer.Width = 499;
            }
            else
            {
                if (cachedScoreImage != null)
                {
                    highscoresTableContainerCanvas.Children.Remove(cachedScoreImage);
                    cachedScoreImage = null;
                }

                highscoresTableContainer.Visibility = Visibility.Visible;
                highscoresTableContainer.Width = 299;
            }

            FadeGameIn.Begin();
        }

        /// <summary>
        /// Leaves a level for the front page. It hides level select, refreshes the scores, fades
        /// the game music out over 100 frames and restarts the front music at the default volume.
        /// </summary>
        private void StartFadeGameOut()
        {
            levelSelect.Visibility = Visibility.Collapsed;
            GameFront.Visibility = Visibility.Visible;
            GameCanvas.Opacity = 1.0;
            GameFront.Opacity = 1.0;

            RefreshHighscoresList();

            FadeGameOut.Begin();

            _gameMusicState = MusicState.FadingOut;

            _fadeoutTimer = 100;

            ElementFrontMusic.Volume = _defaultVolume;

            Common.PlayMusic(ElementFrontMusic);
        }

        void FadeGameIn_Completed(object sender, EventArgs e)
        {
            // Once the fade-in ends, the pre-game dialog is shown and input stays disabled until
            // that dialog closes with "ok".
            GameFront.Visibility = Visibility.Collapsed;

            preGameDialog.ShowAsModal();

            Common.DisableInteraction = true;
        }

        void FadeGameOut_Completed(object sender, EventArgs e)
        {
            GameFront.Visibility = Visibility.Visible;
            GameCanvas.Visibility = Visibility.Collapsed;
        }

        void GameRoot_MouseLeave(object sender, MouseEventArgs e)
        {
            if (Common.DisableInteraction)
            {
                return;
            }

            // Hides the preview when the pointer leaves the level. Clearing _canPlace means a
            // click cannot place anything until the next mouse move checks again.
            if (_toPlace != null)
            {
                _toPlace.Visibility = Visibility.Collapsed;
            }

            _canPlace = false;
        }

        void GameRoot_MouseMove(object sender, MouseEventArgs e)
        {
            if (Common.DisableInteraction)
            {
                return;
            }

            UpdateItemPlaceIcons(e.GetPosition(LevelContainer));
        }

        /// <summary>
        /// Snaps the preview to the grid and colours it by whether the cell is free. First half the
        /// component's size is subtracted so the cursor sits at its centre, then the point is
        /// truncated to whole cells. Example: a 64x48 component with the cursor at (100, 70) gives
        /// (68, 46), then cells (8, 5), then a preview margin of (64, 40).
        /// </summary>
        void UpdateItemPlaceIcons(Point p)
        {
            Platform unitUnderCursor = null;

            int gridX;
            int gridY;

            if (_level != null)
            {
                if (_toBuild != null)
                {
                    p = new Point(p.X - _toBuild.HalfWidth, p.Y - _toBuild.HalfHeight);

                    p = new Point((int)(p.X / _gridUnit), (int)(p.Y / _gridUnit));

                    p = new Point(p.X * _gridUnit, p.Y * _gridUnit);

                    // Convert the X/Y coordintes to a grid position
                    gridX = (int)(p.X / _gridUnit);
                    gridY = (int)(p.Y / _gridUnit);

                    if (_toPlace != null)
                    {
                        _toPlace.Visibility = Visibility.Visible;
                        _toPlace.Preview.Margin = new Thickness(p.X, p.Y, 0, 0);
                        _toPlace.Preview.IsHitTestVisible = false;

                        // Green means the cell can take the tool, red means it cannot.
                        _canPlace = CanItemBePlacedInGrid(_toBuild, gridX, gridY);



                        if (_canPlace)
                        {
                            _toPlace.Preview.Background = Application.Current.Resources["RangerBorderGreen"] as Brush;
                        }
                        else
                        {
                            _toPlace.Preview.Background = Application.Current.Resources["RangerBorderRed"] as Brush;
                        }

                        // Convert the X/Y coordintes to a grid reference.
                        int gridReference = gridY * 100 + gridX;

                        // If the grid is already occupied by the correct type of platform then set the colour to show they 
                        // can remove it.
                        if (_placedItems.ContainsKey(gridReference))
                        {
                            if (_placedItems[gridReference].Type == _toBuild.Type)
                            {
                                _canPlace = true;

                                _toPlace.Preview.Background = Application.Current.Resources["RangerBorderBlue"] as Brush;
                            }
                        }
                    }
                }
            }

            if (_unitUnderCursor != unitUnderCursor)
            {
                if (_unitUnderCursor != null)
                {

                    _unitUnderCursor = null;
                }

                _unitUnderCursor = unitUnderCursor;
            }
        }

        void GameRoot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks do nothing on the front page or while a dialog or menu has disabled input.
            if (_level == null)
            {
                return;
            }

            if (Common.DisableInteraction)
            {
                return;
            }

            // Select the unit clicked on.
            if (_unitUnderCursor != null)
            {
                if (_unitUnderCursor == _selectedUnit)
                {
                    ClearSelectedUnit();

                    return;
                }

                ClearSelectedUnit();

                _selectedUnit = _unitUnderCursor;

                ClearItemSelection();

                return;
            }

            // If the mouse is over the grid and an object has been
            // chosen for placement...
            if (_toPlace != null && _canPlace)
            {
                Platform platform;

                // The grid cell is computed again from the click position, in the same way as in
                // UpdateItemPlaceIcons, so the key matches what the preview showed.
                Point p = e.GetPosition(LevelContainer);

                p = new Point(p.X - _toBuild.HalfWidth, p.Y - _toBuild.HalfHeight);

                int gridX = (int)(p.X / _gridUnit);
                int gridY = (int)(p.Y / _gridUnit);
                int gridReference = gridY * 100 + gridX;

                // A bomb adds an explosion at the grid cell and uses up one bomb. It is never put
                // into _placedItems.
                if (_toBuild.Type == ComponentType.Bomb)
                {
                    // Play the explosion.                    
                    Common.PlaySound("exp1.mp3");
                    _level.AddExplosion(gridX, gridY);

                    _toBuild.QuantityAvailable--;
                }
                else
                {
                    // Add the platforms to the grid.                                    
                    platform = CreateLevelComponent(_toBuild);

                    // The new platform takes the preview's snapped pixel position.
                    platform.X = (int)_toPlace.Preview.Margin.Left;
                    platform.Y = (int)_toPlace.Preview.Margin.Top;

                    // A free cell gets the platform and the stock goes down by one. An occupied
                    // cell loses its existing platform and the stock goes back up, and the
                    // platform created above is not used.
                    if (_placedItems.ContainsKey(gridReference) == false)
                    {
                        _placedItems.Add(gridReference, platform);

                        _level.Add(platform);

                        _toBuild.QuantityAvailable--;
                    }
                    else
                    {
                        // If there is an existing platform in the grid then remove it.                    
                        _level.Remove(_placedItems[gridReference]);
                        _placedItems.Remove(gridReference);

                        _toBuild.QuantityAvailable++;
                    }

                    Common.PlaySound("click2.mp3");
                }

                // The preview and selection are cleared, and UpdateSelectorItems refreshes the
                // panel and the bomb count. The same tool is then selected again if stock is left.
                // Bombs need at least 1, while other tools are selected again even at 0 so placed
                // pieces can still be clicked off.
                LevelContainer.Children.Remove(_toPlace.Preview);

                _toPlace = null;

                SelectorItem preserveSelectedItem = _selected;

                _selected.ClearSelection();
                _selected = null;

                UpdateSelectorItems();

                if (_toBuild.Type == ComponentType.Bomb)
                {
                    if (_toBuild.QuantityAvailable >= 1)
                    {
                        SelectItem(preserveSelectedItem);
                    }
                }
                else
                {
                    if (_toBuild.QuantityAvailable >= 0)
                    {
                        SelectItem(preserveSelectedItem);
                    }
                }
            }
            else
            {
                if (_selectedUnit != null)
                {
                    ClearSelectedUnit();
                }
            }
        }

        /// <summary>
        /// Decides whether the selected tool may go at grid cell (x, y). Zero stock always fails.
        /// </summary>
        bool CanItemBePlacedInGrid(LevelComponent component, int x, int y)
        {
            if (component.QuantityAvailable <= 0)
            {
                return false;
            }

            // Bombs only need to be inside a margin. x and y must be above 1, x must be below (map
            // width - 2) * 2, and y must be below (map height - 2) * 2. For example, a map width
            // of 50 allows x from 2 to 95.
            if (component.Type == ComponentType.Bomb)
            {
                // Check to see whether the bomb is under the water
                // And the bomb is within the level.                
                if (x <= 1 || x >= (_level.PathFindingMap.Width - 2) * 2 || y >= (_level.PathFindingMap.Height - 2) * 2 || y <= 1)
                {
                    return false;
                }

                return true;
            }

            // If the level has moving sand sources, the top 4 rows (32 pixels) are closed to
            // building.
            int yShift = _level.ContainsMovingSandSources == true ? 4 : 0;

            if (x < 0 || y < yShift)
            {
                return false;
            }

            // For any other tool, the level checks the preview shape at the cell's pixel position.
            return _level.CanPlatformBePlaced(_toPlace, x * _gridUnit, y * _gridUnit);
        }

        void ClearSelectedUnit()
        {
            if (_selectedUnit != null)
            {
                _selectedUnit = null;
            }
        }

        /// <summary>
        /// Removes the tool selection and its preview. _toBuild is left as it is.
        /// </summary>
        void ClearItemSelection()
        {
            if (_selected != null)
            {
                _selected.ClearSelection();
                _selected = null;
            }

            if (_toPlace != null)
            {
                LevelContainer.Children.Remove(_toPlace.Preview);
                _toPlace = null;
            }
        }

        /// <summary>
        /// One frame of the loop. It measures FPS, advances the music, then updates either the demo
        /// or the level, and finally re-arms the timer.
        /// </summary>
        private void Update(object sender, EventArgs e)
        {
            // Keep an eye on FPS.
            if (Common.ShowFPS)
            {
                _currentTime = DateTime.Now;
                TimeSpan ts = _currentTime - _previousTime;

                _frames += 1;

                // If we've measured FPS over and 1 second then update the text.
                if (ts.TotalMilliseconds >= 1000)
                {
                    // Example: 62 frames over 1010 ms gives 61.39, which is shown as "61FPS".
                    double amount = (_frames * 1000) / ts.TotalMilliseconds;

                    fps.Text = (Math.Round(amount)).ToString() + "FPS";

                    _previousTime = _currentTime;

                    _frames = 0;
                }
            }

            UpdateMusic();

            // The demo takes priority. Setup calls ClearDemo, which is what hands the loop over to
            // _level.
            if (_demo != null)
            {
                _demo.Update();

                // While a logo's platform is still waiting to fade out, the logo stays opaque.
                // After that its opacity follows the platform's FadeoutTimer.
                if (_platforms[LogoTopImage].AutoFadeout > 0)
                {
                    LogoTopImage.Opacity = 1.0;
                }
                else
                {
                    LogoTopImage.Opacity = _platforms[LogoTopImage].FadeoutTimer;
                }

                if (_platforms[LogoBottomImage].AutoFadeout > 0)
                {
                    LogoBottomImage.Opacity = 1.0;
                }
                else
                {
                    LogoBottomImage.Opacity = _platforms[LogoBottomImage].FadeoutTimer;
                }

                // The fade-in countdown overrides the opacity above. It is 0 while 50 or more
                // frames remain, then 1 - n * 0.02 (0.5 at n = 25), reaching 1 at zero. At zero
                // the platform gets a new delay and is added to the demo again.
                if (_fadeTopLogoIn > 0)
                {
                    _fadeTopLogoIn -= 1;

                    if (_fadeTopLogoIn <= 0)
                    {
                        _fadeTopLogoIn = 0;
                    }

                    double a = 0;

                    if (_fadeTopLogoIn < 50)
                    {
                        a = (1 - (_fadeTopLogoIn * 0.02));
                    }

                    LogoTopImage.Opacity = a;

                    if (_fadeTopLogoIn <= 0)
                    {
                        _platforms[LogoTopImage].AutoFadeout = 500 + Common.Random.Next(1000);
                        _demo.Add(_platforms[LogoTopImage]);
                    }
                }

                if (_fadeBottomLogoIn > 0)
                {
                    _fadeBottomLogoIn -= 1;

                    if (_fadeBottomLogoIn <= 0)
                    {
                        _fadeBottomLogoIn = 0;
                    }

                    double a = 0;

                    if (_fadeBottomLogoIn < 50)
                    {
                        a = (1 - (_fadeBottomLogoIn * 0.02));
                    }

                    LogoBottomImage.Opacity = a;

                    if (_fadeBottomLogoIn <= 0)
                    {
                        _platforms[LogoBottomImage].AutoFadeout = 500 + Common.Random.Next(1000);
                        _demo.Add(_platforms[LogoBottomImage]);
                    }
                }
            }
            else if (_level != null)
            {
                _level.Update();

                // Runs the level-complete score count-up. It does nothing once the shown value
                // equals the target.
                UpdateGameCompleteScore();

                if (_level.IsGameStarted)
                {
                    beginNow.Visibility = Visibility.Collapsed;
                    endNow.Visibility = Visibility.Visible;

                    ElementStartTime.Text = "";
                    // Seconds and remainder are each padded to two digits. For example, 5 and 7
                    // show as "05.07".
                    ElementEndTime.Text = _level.SecondsTillGameEnd.ToString().PadLeft(2, '0') + "." + _level.RemainderTillGameEnd.ToString().PadLeft(2, '0');
                }
                else
                {
                    beginNow.Visibility = Visibility.Visible;
                    endNow.Visibility = Visibility.Collapsed;

                    ElementEndTime.Text = "";
                    ElementStartTime.Text = _level.SecondsTillGameStart.ToString().PadLeft(2, '0') + "." + _level.RemainderTillGameStart.ToString().PadLeft(2, '0');
                }
            }

            Common.Update();

            status.Text = Common.Ticks.ToString();

            // Re-beginning the storyboard schedules the next frame. Without this call the loop
            // would stop after a single tick.
            _timer.Begin();
        }

        /// <summary>
        /// Rebuilds the score line as a white label followed by the total in yellow, padded to 8
        /// digits (1234 shows as 00001234).
        /// </summary>
        private void UpdateLevelScore()
        {
            score.Inlines.Clear();
            score.Inlines.Add(new Run()
            {
                Text = "Score: ",
                Foreground = new SolidColorBrush(Colors.White)
            });
            score.Inlines.Add(new Run()
            {
                Text = Common.TotalScore.ToString().PadLeft(8, '0'),
                Foreground = new SolidColorBrush(Colors.Yellow)
            });
        }

        /// <summary>
        /// Fills the tool panel for the current level. It needs _level set, because the quantities
        /// come from _level.AvailableTools.
        /// </summary>
        private void PopulateToolPanel()
        {
            _items.Clear();

            // Each entry gives an icon, a type, a pixel width and height, and a row pattern
            // string. The order has to follow ComponentType's numeric values.
            _items.Add(new LevelComponent("ledge1x.png", ComponentType.DiagonalLeftDown, "", 64, 48, "  xx,xxxx,xx  "));
            _items.Add(new LevelComponent("ledge4x.png", ComponentType.DiagonalRightDown, "", 64, 48, "xx  ,xxxx,  xx"));
            _items.Add(new LevelComponent("ledge3x.png", ComponentType.Vertical, "", 48, 64, " x , x , x , x "));

            _items.Add(new LevelComponent("pipe2x.png", ComponentType.PipeDiagonalLeftDown, "", 64, 64, " xxx,xxxx,xxxx,xxx "));
            _items.Add(new LevelComponent("pipe3x.png", ComponentType.PipeDiagonalRightDown, "", 64, 64, "xxx ,xxxx,xxxx, xxx"));
            _items.Add(new LevelComponent("pipe1x.png", ComponentType.PipeVertical, "", 32, 64, "xx,xx,xx,xx"));
            _items.Add(new LevelComponent("pipe4x.png", ComponentType.PipeSplitter, "", 64, 48, "    ,xxxx,    "));

            _items.Add(new LevelComponent("ledge5x.png", ComponentType.SmallFunnel, "", 64, 48, "xxxx,xxxx,xxxx"));
            _items.Add(new LevelComponent("ledge6x.png", ComponentType.FunnelExtension, "", 64, 48, "xxxx,xxxx,xxxx"));
            _items.Add(new LevelComponent("bombx.png", ComponentType.Bomb, "", 32, 32, "xx,xx"));


            // Populate the available tools.            
            foreach (KeyValuePair<ComponentType, int> kvp in _level.AvailableTools)
            {
                // Tools missing from AvailableTools keep the quantity they were given when the
                // LevelComponent was built.
                _items[(int)kvp.Key].QuantityAvailable = kvp.Value;
            }


            int x = 0;
            int y = 0;

            ElementBuildItemsPanel.Children.Clear();


            foreach (LevelComponent platform in _items)
            {
                Grid grid = new Grid();
                grid.RowDefinitions.Add(new RowDefinition());
                grid.RowDefinitions.Add(new RowDefinition());

                GridLength gl = new GridLength(16);
                grid.RowDefinitions[1].SetValue(RowDefinition.HeightProperty, gl);

                System.Windows.Controls.Image backing = new System.Windows.Controls.Image()
                {
                    Width = 71,
                    Height = 86,
                    Stretch = Stretch.None
                };

                Grid.SetRowSpan(backing, 2);

                grid.Children.Add(backing);

                var shadow = new DropShadowEffect()
                {
                    Opacity = 0.6,
                    ShadowDepth = 2,
                };

                System.Windows.Controls.Image image = new System.Windows.Controls.Image()
                {
                    Source = new BitmapImage(new Uri("../images/" + platform.IconURL, UriKind.Relative)),
                    Stretch = Stretch.None,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Effect = shadow
                };

                Grid.SetRow(image, 0);

                grid.Children.Add(image);

                SelectorItem si = new SelectorItem(grid)
                {
                    Object = platform,
                    Width = 71,
                    Height = 86,
                    Margin = new Thickness(0, 0, 0, 0),
                };


                Rectangle tb = new Rectangle()
                {
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    Fill = Application.Current.Resources["UnitTextBackground"] as Brush
                };

                // The quantity label shows the stock at the time the panel is built.
                TextBlock ctb = new TextBlock()
                {
                    FontFamily = new FontFamily("Arial"),
                    FontSize = 14,
                    Text = platform.QuantityAvailable.ToString(),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    TextAlignment = TextAlignment.Left,
                    Foreground = Application.Current.Resources["UnitTextColor"] as Brush
                };


                Grid.SetRow(tb, 1);
                Grid.SetRow(ctb, 1);

                grid.Children.Add(tb);
                grid.Children.Add(ctb);

                // Items are laid out two per row in 71x86 cells. For example, index 4 sits at
                // column 0, row 2, which is (0, 172).
                Canvas.SetLeft(si, x * 71);
                Canvas.SetTop(si, y * 86);

                x += 1;
                if (x >= 2)
                {
                    x = 0;
                    y += 1;
                }

                si.Selected += new EventHandler(item_Selected);

                ElementBuildItemsPanel.Children.Add(si);
            }

            UpdateSelectorItems();
        }

        /// <summary>
        /// Refreshes the enabled state of every panel entry and copies the bomb stock to
        /// _level.BombsRemaining. Every child of the panel is treated as a SelectorItem.
        /// </summary>
        private void UpdateSelectorItems()
        {
            foreach (SelectorItem s in ElementBuildItemsPanel.Children)
            {
                LevelComponent lc = s.Object as LevelComponent;

                s.UpdateEnabledState();

                // Update the bomb count on the grid
                if (lc.Type == ComponentType.Bomb)
                {
                    _level.BombsRemaining = lc.QuantityAvailable;
                }
            }
        }

        void item_Selected(object sender, EventArgs e)
        {
            Common.PlaySound("click1.mp3");
            SelectItem(sender);
        }

        /// <summary>
        /// Selects a tool and creates its hidden preview. Picking the already selected tool clears
        /// the selection instead.
        /// </summary>
        private void SelectItem(object sender)
        {
            // If the item is already selected then remove it.
            if (_selected == sender)
            {
                ClearItemSelection();

                return;
            }

            // Update the selection.
            if (_selected != null)
            {
                _selected.ClearSelection();
            }

            // If we're not in the main menu...
            if (_level != null)
            {
                // Update the UI and store the preview.
                _selected = (SelectorItem)sender;


                // Clear the preview.
                if (_toPlace != null)
                {
                    // Only one preview can be in LevelContainer at a time, so the old one is
                    // removed first.
                    LevelContainer.Children.Remove(_toPlace.Preview);
                }

                _toBuild = (LevelComponent)_selected.Object;
                _toPlace = CreateLevelComponent(_toBuild);
                _toPlace.Preview.HorizontalAlignment = HorizontalAlignment.Left;
                _toPlace.Preview.VerticalAlignment = VerticalAlignment.Top;
                // The new preview stays hidden until the next mouse move shows it and snaps it to
                // the grid.
                _toPlace.Visibility = Visibility.Collapsed;


                LevelContainer.Children.Add(_toPlace.Preview);

            }
        }

        /// <summary>
        /// Builds a new Platform for a tool type from its full and "x" image pairs, starts it at
        /// (40, 300), and sizes its preview to the component's width and height.
        /// </summary>
        private Platform CreateLevelComponent(LevelComponent lc)
        {
            Platform platform = null;

            switch (lc.Type)
            {
                case ComponentType.DiagonalLeftDown:
                    platform = new Platform("Sand;component/images/ledge1.png", "Sand;component/images/ledge1x.png", string.Empty, 0, 0);
                    break;

                case ComponentType.DiagonalRightDown:
                    platform = new Platform("Sand;component/images/ledge4.png", "Sand;component/images/ledge4x.png", string.Empty, 0, 0);
                    break;

                case ComponentType.PipeSplitter:
                    platform = new Platform("Sand;component/images/pipe4.png", "Sand;component/images/pipe4x.png", string.Empty, 0, 0);
                    break;

                case ComponentType.Vertical:
                    platform = new Platform("Sand;component/images/ledge3.png", "Sand;component/images/ledge3x.png", string.Empty, 0, 0);
                    break;

                case ComponentType.SmallFunnel:
                    platform = new Platform("Sand;component/images/ledge5.png", "Sand;component/images/ledge5x.png", string.Empty, 0, 0);
                    break;

                case ComponentType.FunnelExtension:
                    platform = new Platform("Sand;component/images/ledge6.png", "Sand;component/images/ledge6x.png", string.Empty, 0, 0);
                    break;

                case ComponentType.PipeDiagonalLeftDown:
                    platform = new Platform("Sand;component/images/pipe2.png", "Sand;component/images/pipe2x.png", string.Empty, 0, 0);
                    break;

                case ComponentType.PipeDiagonalRightDown:
                    platform = new Platform("Sand;component/images/pipe3.png", "Sand;component/images/pipe3x.png", string.Empty, 0, 0);
                    break;

                case ComponentType.PipeVertical:
                    platform = new Platform("Sand;component/images/pipe1.png", "Sand;component/images/pipe1x.png", string.Empty, 0, 0);
                    break;

                case ComponentType.Bomb:
                    platform = new Platform("Sand;component/images/bomb.png", "Sand;component/images/bombx.png", string.Empty, 0, 0);
                    break;
            }

            platform.Type = lc.Type;
            platform.X = 40;
            platform.Y = 300;

            platform.SetPreview(lc.Width, lc.Height);

            return platform;
        }

        /// <summary>
        /// "ok" lets the player start interacting with the level, and "quit" goes back to the front
        /// page.
        /// </summary>
        private void preGameDialog_Closed(object sender, DialogEventArgs e)
        {
            Common.PlaySound("click1.mp3");
            string tag = e.Tag.ToString();

            if (tag == "ok")
            {
                Common.DisableInteraction = false;
            }
            else if (tag == "quit")
            {
                StartFadeGameOut();
            }
        }

        private void gameCompleteDialog_Closed(object sender, DialogEventArgs e)
        {
            Common.PlaySound("click1.mp3");

            // Stops the final-score flash before returning to the front page.
            FlashFinalScore.Stop();

            StartFadeGameOut();
        }

        /// <summary>
        /// "ok" adds the level score to the total and moves to the next level, while "retry"
        /// replays the same level without banking anything. If LastLevel is 10, pressing "ok" on
        /// level 10 makes the number 11, and the game-complete dialog is shown.
        /// </summary>
        private void levelCompleteDialog_Closed(object sender, DialogEventArgs e)
        {
            Common.PlaySound("click1.mp3");
            string tag = e.Tag.ToString();

            if (tag == "ok")
            {
                Common.TotalScore += Common.CurrentLevelScore;
                _currentLevelNo += 1;
            }

            if (_currentLevelNo <= Common.LastLevel)
            {
                Setup();
                preGameDialog.ShowAsModal();
                Common.DisableInteraction = true;

                FlashLevelScore.Stop();
            }
            else
            {
                // Final screen: the total padded to 8 digits. The submission message depends only
                // on whether a username is set.
                gameCompleteTextLine2.Text = Common.TotalScore.ToString().PadLeft(8, '0');

                gameCompleteTextLine3.Inlines.Clear();

                if (Common.Username.Length > 0)
                {
                    gameCompleteTextLine3.Inlines.Add(new Run()
                    {
                        Text = "Your score has been submitted!"
                    });

                }
                else
                {
                    gameCompleteTextLine3.Inlines.Add(new Run()
                    {
                        Text = "Please login to save your scores."
                    });
                }

                FlashFinalScore.Begin();

                UpdateLevelScore();

                gameCompleteDialog.ShowAsModal();

                Common.DisableInteraction = true;
            }
        }

        /// <summary>
        /// "quit" returns to the front page. "retry" rebuilds the level and shows the pre-game
        /// dialog with input disabled.
        /// </summary>
        private void levelFailedDialog_Closed(object sender, DialogEventArgs e)
        {
            Common.PlaySound("click1.mp3");

            string tag = e.Tag.ToString();

            if (tag == "quit")
            {
                StartFadeGameOut();
            }
            else if (tag == "retry")
            {
                Setup();
                preGameDialog.ShowAsModal();

                Common.DisableInteraction = true;
            }
        }

        private void moreGames_Click(object sender, RoutedEventArgs e)
        {
            Common.PlaySound("click1.mp3");
            HtmlPage.Window.Navigate(new Uri("http://www.games.example/games.aspx", UriKind.Absolute));
        }

        /// <summary>
        /// Registers a play with the server, refreshes which levels are unlocked, fades level
        /// select in and resets the running total.
        /// </summary>
        private void startGame_Click(object sender, RoutedEventArgs e)
        {
            Common.PlaySound("click1.mp3");

            RecordGamePlay();

            UpdateLevelSelectButtons();

            levelSelect.Opacity = 0;
            levelSelect.Visibility = Visibility.Visible;
            FadeLevelSelectIn.Begin();


            Common.TotalScore = 0;
        }

        /// <summary>
        /// Starts or restarts level _currentLevelNo. Game music fades in from 0 over 100 frames.
        /// The old level is detached and disposed, placements and the selection are cleared, then a
        /// new Level is built and its panel and score are filled in.
        /// </summary>
        private void Setup()
        {
            ClearDemo();

            ElementGameMusic.Volume = 0;

            _gameMusicState = MusicState.FadingIn;

            _gameMusicFadeinTimer = 100;

            Common.PlayMusic(ElementGameMusic);

            // Clear any existing level items from the display.
            if (_level != null)
            {
                if (LevelContainer.Children.Contains(_level))
                {
                    LevelContainer.Children.Remove(_level);
                }

                // The old level is disposed with true, while the demo uses false.
                _level.Dispose(true);
                _level = null;
            }

            _placedItems.Clear();

            ClearItemSelection();

            _level = new Level(_currentLevelNo);
            _level.Finished += new System.EventHandler(_level_Finished);

            SetupPreGameMessage(_currentLevelNo);

            LevelContainer.Children.Add(_level);

            // This has to come after _level is assigned, because PopulateToolPanel and
            // UpdateSelectorItems read from it.
            PopulateToolPanel();

            UpdateLevelScore();

            Common.IsPaused = false;
        }

        void _level_Finished(object sender, EventArgs e)
        {
            // Runs when the level reports it has finished. It fades the music, locks input, fills
            // in the result text and shows either the complete dialog or the failed dialog.
            bool success = _level.IsSuccess();

            _gameMusicState = MusicState.FadingOut;

            _fadeoutTimer = 100;

            Common.DisableInteraction = true;

            // Collected as a share of released, to 2 decimal places. For example, 45 of 60 gives
            // 75. If nothing was released, the division by zero gives NaN or Infinity, and that
            // value appears in the text.
            double percentage = Math.Round((((double)_level.FinishTotalCollected / _level.FinishTotalReleased) * 100), 2);

            TextBlock tb;

            if (success)
            {
                tb = levelCompleteTextLine3;
            }
            else
            {
                tb = levelFailedTextLine3;
            }

            tb.Inlines.Clear();

            if (Common.Username.Length > 0)
            {
                tb.Inlines.Add(new Run()
                {
                    Text = "Your score has been submitted!"
                });

            }
            else
            {
                tb.Inlines.Add(new Run()
                {
                    Text = "Please login to save your scores."
                });
            }

            // The best score so far for this level is added only when the list has an entry at
            // this index.
            int index = _currentLevelNo - 1;

            // Display current leader.
            if (index < _highscores[HighscoreType.LevelBest].Count)
            {
                tb.Inlines.Add(new Run() { Text = "  The best score so far is " });
                tb.Inlines.Add(new Run() { Text = _highscores[HighscoreType.LevelBest][index].Score.ToString(), FontWeight = FontWeights.Bold });
                tb.Inlines.Add(new Run() { Text = " by " });
                tb.Inlines.Add(new Run() { Text = _highscores[HighscoreType.LevelBest][index].Username, FontWeight = FontWeights.Bold });
                tb.Inlines.Add(new Run() { Text = "." });
            }

            if (success)
            {
                // Unlock the next level.
                StorageHandler.Set("LevelSelect_" + (_currentLevelNo).ToString(), true);

                InitGameComplete();

                levelCompleteTextLine1.Text = _level.FinishTotalCollected.ToString() + " (" + percentage.ToString() + "%) Units!";

                // The buttons are rebuilt every time. The second one reads NEXT LEVEL or GAME
                // COMPLETE, but both use the "ok" tag.
                levelCompleteDialog.DeleteButtons();

                CreateDialogButton(levelCompleteDialog, "RETRY LEVEL", "retry");

                if (_currentLevelNo < Common.LastLevel)
                {
                    CreateDialogButton(levelCompleteDialog, "NEXT LEVEL", "ok");
                }
                else
                {
                    CreateDialogButton(levelCompleteDialog, "GAME COMPLETE", "ok");
                }


                levelCompleteDialog.ShowAsModal();

                return;
            }

            // A failed level still records its score before the failed dialog opens.
            SaveHighscore(GetScore(), _level.LevelNo);

            levelFailedTextLine1.Text = "You failed, you needed " + _level.FinishTotalNeeded.ToString() + " units or more.";
            levelFailedTextLine2.Text = _level.FinishTotalCollected.ToString() + " (" + percentage.ToString() + "%) Units";

            levelFailedDialog.ShowAsModal();
        }

        /// <summary>
        /// Five points per early tick plus two per unit collected. For example, early start 3,
        /// early finish 10 and 200 collected give (3 + 10) * 5 + 200 * 2 = 465.
        /// </summary>
        private int GetScore()
        {
            return (_level.EarlyStartTime + _level.EarlyFinishTime) * 5 + _level.FinishTotalCollected * 2;
        }

        /// <summary>
        /// Fills in the bonus breakdown, each padded to 6 digits, and starts the count-up from 0.
        /// It also records the highscore and leaves the score in Common.CurrentLevelScore for
        /// levelCompleteDialog_Closed to bank.
        /// </summary>
        private void InitGameComplete()
        {
            _currentSandScore = 0;
            _targetSandScore = GetScore();

            ElementEarlyStartBonus.Text = ((_level.EarlyStartTime) * 5).ToString().PadLeft(6, '0');
            ElementEarlyFinishBonus.Text = ((_level.EarlyFinishTime) * 5).ToString().PadLeft(6, '0');

            ElementSandBonus.Text = (_level.FinishTotalCollected * 2).ToString().PadLeft(6, '0');
            ElementSandScore.Text = "0";

            SaveHighscore(_targetSandScore, _level.LevelNo);

            Common.CurrentLevelScore = _targetSandScore;

            // The flash is started only when it is stopped, so a retry does not restart it partway
            // through.
            if (FlashLevelScore.GetCurrentState() == ClockState.Stopped)
            {
                FlashLevelScore.Begin();
            }
        }

        /// <summary>
        /// Counts the shown score up by 500 per frame without passing the target. For a target of
        /// 1200 the display goes 500, 1000, 1200.
        /// </summary>
        private void UpdateGameCompleteScore()
        {
            if (_currentSandScore != _targetSandScore)
            {
                _currentSandScore += 500;

                if (_currentSandScore > _targetSandScore)
                {
                    _currentSandScore = _targetSandScore;
                }

                ElementSandScore.Text = _currentSandScore.ToString().PadLeft(6, '0');
            }
        }

        /// <summary>
        /// Sets the dialog title, hides every info child, then shows generalScores and the element
        /// named "Level_" plus the number, if there is one. It also fills in the player's best and
        /// the all-time best for this level.
        /// </summary>
        private void SetupPreGameMessage(int levelNo)
        {
            preGameDialog.Title = "Level " + levelNo.ToString();

            foreach (UIElement e in preGameInfo.Children)
            {
                e.Visibility = Visibility.Collapsed;
            }

            generalScores.Visibility = Visibility.Visible;

            UIElement element = preGameInfo.FindName("Level_" + levelNo) as UIElement;
            if (element != null)
            {
                element.Visibility = Visibility.Visible;
            }

            int index = _currentLevelNo - 1;

            if (index < _highscores[HighscoreType.UserBest].Count)
            {
                userBestScore.Text = _highscores[HighscoreType.UserBest][index].FormatScore(6);
            }
            else
            {
                // With no personal entry for this index, six zeros are shown.
                userBestScore.Text = "000000";
            }

            alltimeBestScore.Inlines.Clear();
            if (index < _highscores[HighscoreType.LevelBest].Count)
            {
                alltimeBestScore.Inlines.Add(new Run() { Text = _highscores[HighscoreType.LevelBest][index].FormatScore(6), FontWeight = FontWeights.Bold });
                alltimeBestScore.Inlines.Add(new Run() { Text = " by ", FontWeight = FontWeights.Normal });
                alltimeBestScore.Inlines.Add(new Run() { Text = _highscores[HighscoreType.LevelBest][index].Username, FontWeight = FontWeights.Bold });
            }
        }

        /// <summary>
        /// Records the ticks that were still left before the start as the early-start bonus, then
        /// sets the countdown to 1 so the level starts almost at once.
        /// </summary>
        private void beginNow_Click(object sender, RoutedEventArgs e)
        {
            if (Common.DisableInteraction == false)
            {
                Common.PlaySound("click1.mp3");
                _level.EarlyStartTime = _level.TicksTillGameStart;
                _level.TicksTillGameStart = 1;
            }
        }

        private void endNow_Click(object sender, RoutedEventArgs e)
        {
            if (Common.DisableInteraction == false)
            {
                Common.PlaySound("click1.mp3");

                // Same idea for the end. The remaining level time becomes the early-finish bonus
                // and the timer is cut to 1.
                _level.EarlyFinishTime = _level.LevelTimer;
                _level.LevelTimer = 1;
                _level.EarlyFinishClicked = true;
            }
        }

        #region "Settings Screen"

        /// <summary>
        /// In contest mode, the contest panel is shown at full width in place of scores.
        /// </summary>
        private void DrawDemoText()
        {
            contestContainer.Visibility = Visibility.Visible;
            contestContainer.Width = 500;
        }

        /// <summary>
        /// Builds a new table from the BestOfTotal list and shows it at width 300.
        /// </summary>
        private void DrawHighscoreTable()
        {
            highscoresTable = new Highscores();

            highscoresTable.Build(_highscores[HighscoreType.BestOfTotal]);

            highscoresTableContainer.Child = highscoresTable;
            highscoresTableContainer.Visibility = Visibility.Visible;
            highscoresTableContainer.Width = 300;
        }

        private void DrawLevelBestScores()
        {
            LevelSelectItem lvlItem;

            int levelNo;

            foreach (Button btn in levelSelectButtons.Children)
            {
                // Only one button for each level.
                levelNo = int.Parse(btn.Name.Replace("LevelSelect_", string.Empty));

                if (levelNo <= Common.LastLevel)
                {
                    lvlItem = (LevelSelectItem)btn.Content;
                }
            }
        }

        /// <summary>
        /// Starts an asynchronous fetch of one highscore list. The type is passed to Execute and
        /// comes back as e.Tag in EndGetHighscores.
        /// </summary>
        private void LoadHighscores(HighscoreType type)
        {
            // The live table is hidden until DrawHighscoreTable runs for a BestOfTotal reply.
            highscoresTableContainer.Visibility = Visibility.Collapsed;

            if (Common.IsContest)
            {
                DrawDemoText();
                return;
            }

            try
            {
                Comms postContent;

                switch (type)
                {
                    case HighscoreType.BestOfTotal:

                        postContent = new Comms(
                            new Uri(Common.WebsiteURL + "game-actions/FetchSandmaniaTotalScores")
                            , "POST"
                            , false
                            , new KeyValuePair<string, string>("gamePageID", "GAME_PAGE_ID")
                            , new KeyValuePair<string, string>("level", "-1"));

                        break;
                        
                    case HighscoreType.LevelBest:

                        postContent = new Comms(
                            new Uri(Common.WebsiteURL + "game-actions/FetchSandmaniaBestLevelScores")
                            , "POST"
                            , false
                            , new KeyValuePair<string, string>("gamePageID", "GAME_PAGE_ID")
                            , new KeyValuePair<string, string>("level", "-1"));
                        break;

                    // The default branch covers UserBest, and it needs a username. Without one, no
                    // request is sent.
                    default:

                        if (Common.Username.Length == 0)
                        {
                            return;
                        }

                        postContent = new Comms(
                            new Uri(Common.WebsiteURL + "game-actions/FetchSandmaniaBestUserScores")
                            , "POST"
                            , false
                            , new KeyValuePair<string, string>("gamePageID", "GAME_PAGE_ID")
                            , new KeyValuePair<string, string>("username", Common.Username));

                        break;
                }

                postContent.ResponseComplete += new HttpResponseCompleteEventHandler(EndGetHighscores);
                postContent.Execute(type);

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Records a score for a level. The player's local best is raised if this score beats it,
        /// and when a username is set, a positive score is also sent to the server.
        /// </summary>
        private void SaveHighscore(int score, int level)
        {
            // Value sent with the score: score times five times the username length, shifted right
            // by 3. For example, 465 with a 6-letter name gives 465 * 30 = 13950, and 13950 >> 3 =
            // 1743. With no username it is 0.
            int key = (score * (Common.Username.Length * 5)) >> 3;

            // Save the personal best score locally.
            int index = level - 1;

            if (index < _highscores[HighscoreType.UserBest].Count)
            {
                if (score > _highscores[HighscoreType.UserBest][index].Score)
                {
                    _highscores[HighscoreType.UserBest][index].Score = score;
                    _highscores[HighscoreType.UserBest][index].Username = Common.Username;
                    _highscores[HighscoreType.UserBest][index].Date = DateTime.Now;
                }
            }

            // Save the personal game best to the server.
            if (score > 0)
            {
                if (Common.Username.Length > 0)
                {
                    try
                    {
                        Comms comms = new Comms(
                            new Uri(Common.WebsiteURL + "game-actions/RegisterHighscore")
                            , "POST"
                            , false
                            , new KeyValuePair<string, string>("username", Common.Username)
                            , new KeyValuePair<string, string>("gamePageID", "GAME_PAGE_ID")
                            , new KeyValuePair<string, string>("score", score.ToString())
                            , new KeyValuePair<string, string>("key", key.ToString())
                            , new KeyValuePair<string, string>("level", level.ToString()));


                        // The reply is handled as a BestOfTotal list, so the total-score table is
                        // redrawn from it.
                        comms.ResponseComplete += new HttpResponseCompleteEventHandler(EndGetHighscores);
                        comms.Execute(HighscoreType.BestOfTotal);

                        if (score > _highscores[HighscoreType.LevelBest][index].Score)
                        {
                            _highscores[HighscoreType.LevelBest][index].Score = score;
                            _highscores[HighscoreType.LevelBest][index].Username = Common.Username;
                            _highscores[HighscoreType.LevelBest][index].Date = DateTime.Now;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        // Records a game play for the current instance and Common.Username.
        private void RecordGamePlay()
        {
            try
            {
                Comms comms = new Comms(
                    new Uri(Common.WebsiteURL + "game-actions/RegisterGamePlay")
                    , "POST"
                    , false
                    , new KeyValuePair<string, string>("username", Common.Username)
                    , new KeyValuePair<string, string>("gamePageID", "GAME_PAGE_ID")
                    , new KeyValuePair<string, string>("instanceID", Common.InstanceID.ToString()));

                comms.ResponseComplete += new HttpResponseCompleteEventHandler(EndRecordGamePlay);
                // The tag is null, and the completion handler ignores the reply.
                comms.Execute(null);
            }
            catch (Exception)
            {

            }
        }

        private void EndRecordGamePlay(HttpResponseCompleteEventArgs e)
        {

        }

        /// <summary>
        /// Replaces one highscore list with the scores in an XML reply. Every element named "s"
        /// becomes an entry, read from its user, date, score and level attributes.
        /// </summary>
        void EndGetHighscores(HttpResponseCompleteEventArgs e)
        {
            XmlReader xmlReader = XmlReader.Create(new StringReader(e.Response));

            HighscoreType type = (HighscoreType)e.Tag;
            Highscore hs;

            // Clear out the old result set.
            if (_highscores.ContainsKey(type) == false)
            {
                _highscores.Add(type, new List<Highscore>());
            }

            // The list is emptied before parsing. A reply with no "s" elements leaves it empty,
            // and bad attribute values make the parse calls throw after it has been cleared.
            _highscores[type].Clear();

            // Read all the scores in the xml file
            while (xmlReader.Read())
            {
                if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "s")
                {
                    hs = new Highscore()
                    {
                        Username = xmlReader.GetAttribute("user"),
                        Date = DateTime.Parse(xmlReader.GetAttribute("date")),
                        Score = int.Parse(xmlReader.GetAttribute("score")),
                        Level = int.Parse(xmlReader.GetAttribute("level"))
                    };

                    _highscores[type].Add(hs);
                }
            }

            xmlReader.Close();

            // Only the total list has a table on the page, so it is the only type that triggers a
            // redraw.
            if (type == HighscoreType.BestOfTotal)
            {
                DrawHighscoreTable();
            }
        }

        #endregion

        #region "Game Menu"

        private void continueGame_Click(object sender, RoutedEventArgs e)
        {
            // Closes the menu and gives input back to the player.
            CloseMenu();
            Common.DisableInteraction = false;

            Common.PlaySound("click1.mp3");
        }

        /// <summary>
        /// Restarts the current level from the menu. Input stays disabled until the pre-game dialog
        /// closes with "ok".
        /// </summary>
        private void restartGame_Click(object sender, RoutedEventArgs e)
        {
            CloseMenu();

            Setup();

            Common.PlaySound("click1.mp3");

            preGameDialog.ShowAsModal();

            Common.DisableInteraction = true;
        }

        private void helpGame_Click(object sender, RoutedEventArgs e)
        {
            Common.PlaySound("click1.mp3");
        }

        /// <summary>
        /// Closing the menu and fading out to the front page.
        /// </summary>
        private void quitGame_Click(object sender, RoutedEventArgs e)
        {
            Common.PlaySound("click1.mp3");
            Common.DisableInteraction = false;

            CloseMenu();

            StartFadeGameOut();
        }

        /// <summary>
        /// Opens the in-game menu, locking input and pausing the game. CloseMenu unpauses but
        /// leaves input locked, so each menu action decides whether to unlock it.
        /// </summary>
        private void ShowMenu()
        {
            gameMenu.Visibility = Visibility.Visible;
            gameMenuDialog.ShowAsModal();

            Common.DisableInteraction = true;

            Common.IsPaused = true;
        }

        private void CloseMenu()
        {
            gameMenuDialog.Close();
            gameMenu.Visibility = Visibility.Collapsed;

            Common.IsPaused = false;
        }

        #endregion

        private void LevelSelect_Click(object sender, RoutedEventArgs e)
        {
            // The level number is read from the button's name, which has the form "LevelSelect_"
            // followed by the number.
            string levelNo = ((Button)sender).Name.Replace("LevelSelect_", string.Empty);

            _currentLevelNo = int.Parse(levelNo);

            // A number above LastLevel only hides the level-select panel.
            if (_currentLevelNo > Common.LastLevel)
            {
                levelSelect.Visibility = Visibility.Collapsed;
                Common.PlaySound("click1.mp3");   
            }
            else
            {

                // Otherwise the front music fades out over 50 frames, the game canvas fades in and
                // the level is built.
                _frontMusicFadeoutTimer = 50;

                _frontMusicState = MusicState.FadingOut;

                StartFadeGameIn();
                Setup();

                Common.PlaySound("click3.mp3");

            }
        }

        /// <summary>
        /// Enables each level button up to LastLevel. Level 1 is always unlocked, and level n is
        /// unlocked when the stored flag for level n-1 is true. Buttons above LastLevel are left as
        /// they are.
        /// </summary>
        private void UpdateLevelSelectButtons()
        {
            LevelSelectItem lvlItem;

            object unlocked;
            bool state = false;

            int levelNo;

            foreach (Button btn in levelSelectButtons.Children)
            {
                // Only one button for each level.
                levelNo = int.Parse(btn.Name.Replace("LevelSelect_", string.Empty));

                if (levelNo <= Common.LastLevel)
                {
                    unlocked = StorageHandler.Get("LevelSelect_" + (levelNo-1).ToString());

                    if (levelNo == 1)
                    {
                        unlocked = true;
                    }

                    lvlItem = (LevelSelectItem)btn.Content;

                    state = false;

                    // A missing flag counts as locked.
                    if (unlocked != null && (bool)unlocked)
                    {
                        state = true;
                    }

                    btn.IsEnabled = state;
                    lvlItem.SetEnabledState(state);
                }
            }
        }
        #endregion

        private void menu_Click(object sender, RoutedEventArgs e)
        {
            ShowMenu();
        }

        private void mainMenu_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hovering makes the menu button fully opaque. Leaving it sets the button back to 0.6.
            mainMenu.Opacity = 1;
        }

        private void mainMenu_MouseLeave(object sender, MouseEventArgs e)
        {
            mainMenu.Opacity = 0.6;
        }

        private void mainMenu_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks open the menu only while input is enabled.
            if (Common.DisableInteraction == false)
            {
                Common.PlaySound("click1.mp3");
                ShowMenu();
            }
        }
    }
}
