/*
 * Runs one level of a falling-sand puzzle on a Canvas. The constructor stacks four layers: the
 * background, an underlay canvas, the sand bitmap and an overlay canvas. It then calls SetupLevel
 * to place platforms and SetupColors to attach sand sources to those platforms by list index, so
 * those two calls must keep that order. Each Update call advances the sand and the platforms,
 * updates overlay visuals, counts down to the start and releases grains from active sources. It
 * ends the level when the level timer runs out or when the sand has stopped changing for 80 ticks.
 * LevelFinished tallies captured grains per colour code and raises Finished, after which IsSuccess
 * compares the tallies with the level's threshold. Level -1 is a self-running demo that keeps
 * cycling coloured pipes.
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
using System.IO;
using Liquid.Components;

namespace Sand.Components
{
    /// <summary>
    /// Every platform, source and explosion here reads or edits the one shared sand sprite _sand,
    /// and the public counters and Finish* values fill in as the level runs.
    /// </summary>
    public class Level : Canvas
    {
        /// <summary>
        /// Bottom layer; it gets a bitmap only when BackgroundImage is non-empty after SetupLevel
        /// has run.
        /// </summary>
        private Image _background;
        private Image _testImage;
        /// <summary>
        /// Shows _sand.Bitmap, so grains drawn into the sand sprite appear between the underlay and
        /// the overlay.
        /// </summary>
        private Image _sandImage;
        /// <summary>
        /// Holds each platform's Underlay visual; Add records each platform's position in this
        /// collection as UnderlayIndex.
        /// </summary>
        private Canvas _underlay;
        /// <summary>
        /// Holds platform images and explosions; on each Update every child that is a GameVisual
        /// has its own Update called.
        /// </summary>
        private Canvas _overlay;
        /// <summary>
        /// Position in this list matters: SetupLevel flags entries by index and SetupColors ties
        /// sources to entries by index, both relying on the order of the Add calls.
        /// </summary>
        private List<Platform> _platforms;
        /// <summary>
        /// Collected and uncollected counts from the previous game tick; a difference from the
        /// current counts restarts the settle countdown in Update.
        /// </summary>
        private int _lastCollectedSandCount = 0;
        private int _lastNonCollectedSandCount = 0;
        /// <summary>
        /// Settle countdown in ticks: -1 means no countdown has been started, Update resets it to
        /// 80 while the sand keeps changing, and reaching 0 ends the level.
        /// </summary>
        private int _levelTimeout = -1;
        /// <summary>
        /// Ticks of play left, set by SetupLevel and decremented once per started Update.
        /// </summary>
        private int _levelTimer;
        private int _levelNo = 1;
        /// <summary>
        /// Sources in the order SetupColors adds them; IsSuccess reads them by that same index.
        /// </summary>
        private List<SandSource> _sandSources = new List<SandSource>();
        /// <summary>
        /// Sprite of the most recent explosion, used as the shape cut out of the sand and out of
        /// destructible platforms.
        /// </summary>
        private Sprite _explosion;
        /// <summary>
        /// Pipe positions for the demo level only; CreateDemoPipe takes them in turn.
        /// </summary>
        private List<DemoSource> _demoSources;
        private double _fadeDemoSourceOut = 0;
        /// <summary>
        /// Pipes made by CreateDemoPipe; p_Fadedout checks membership here to decide whether a
        /// faded platform is replaced.
        /// </summary>
        private List<Platform> _demoPipes = new List<Platform>();
        /// <summary>
        /// Index of the next _demoSources entry; it wraps to 0 after the last one.
        /// </summary>
        private int _nextDemoPipe;

        /// <summary>
        /// Raised by LevelFinished for numbered levels only.
        /// </summary>
        public event EventHandler Finished;

        private SandSprite _sand;

        /// <summary>
        /// A fresh map is created for every level and set to null in Dispose.
        /// </summary>
        public PathFindingMap PathFindingMap { get; set; }
        /// <summary>
        /// Decremented by one per Update call until it reaches zero; until then no sand is
        /// released.
        /// </summary>
        public int TicksTillGameStart { get; set; }
        /// <summary>
        /// Remaining level ticks, also readable through the millisecond and second properties
        /// below.
        /// </summary>
        public int LevelTimer { get { return _levelTimer; } set { _levelTimer = value; } }

        /// <summary>
        /// LevelFinished copies the remaining level ticks here unless EarlyFinishClicked is set.
        /// </summary>
        public int EarlyFinishTime { get; set; }
        public int EarlyStartTime { get; set; }

        /// <summary>
        /// Zero or negative counts as started, so a level created with no countdown starts at once.
        /// </summary>
        public bool IsGameStarted { get { return TicksTillGameStart <= 0; } }
        public bool IsFinished { get; set; }

        /// <summary>
        /// Whole seconds of MillisecondsTillGameStart; 2083 gives 2.
        /// </summary>
        public int SecondsTillGameStart { get { return MillisecondsTillGameStart / 1000; } }
        /// <summary>
        /// Hundredths of a second left over after the whole seconds; 2083 ms gives 2083 - 2000 =
        /// 83, and 83 / 10 = 8.
        /// </summary>
        public int RemainderTillGameStart { get { return (MillisecondsTillGameStart - (SecondsTillGameStart * 1000)) / 10; } }

        /// <summary>
        /// Converts ticks to milliseconds at 60 ticks per second (factor 1/0.060, about 16.67).
        /// For example, 600 ticks gives 10000 and 125 ticks gives (int)2083.33 = 2083. The cast
        /// truncates.
        /// </summary>
        public int MillisecondsTillGameStart { get { return (int)(TicksTillGameStart * (1 / 0.060)); } }

        /// <summary>
        /// Whole seconds left in play. For example, 3599 ticks gives (int)59983.33 = 59983 ms, so
        /// 59.
        /// </summary>
        public int SecondsTillGameEnd { get { return MillisecondsTillGameEnd / 1000; } }
        /// <summary>
        /// Hundredths after the whole seconds; with 59983 ms this is (59983 - 59000) / 10 = 98.
        /// </summary>
        public int RemainderTillGameEnd { get { return (MillisecondsTillGameEnd - (SecondsTillGameEnd * 1000)) / 10; } }

        /// <summary>
        /// Same conversion as MillisecondsTillGameStart, applied to the level timer. For example,
        /// 3600 ticks gives 60000.
        /// </summary>
        public int MillisecondsTillGameEnd { get { return (int)(_levelTimer * (1 / 0.060)); } }

        /// <summary>
        /// Read in the constructor just after the first Update1Time, so it reflects the sand count
        /// once setup has run.
        /// </summary>
        public int StartSandCount { get; set; }
        public int ReleasedSand { get; set; }
        /// <summary>
        /// While above zero, the settle check in Update treats the level as still changing and
        /// keeps restarting the countdown.
        /// </summary>
        public int BombsRemaining { get; set; } = 0;

        public int TotalSand { get { return _sand.Count; } }
        /// <summary>
        /// Sums FullParticles from index 1 up to the second-to-last entry, leaving out index 0 (the
        /// uncollected bucket) and the last entry; with a length of 5 it adds indices 1, 2 and 3,
        /// and a length below 3 gives 0.
        /// </summary>
        public int CollectedSand { get { int result = 0; for (int i = 1; i < _sand.FullParticles.Length - 1; i++) { result += _sand.FullParticles[i]; } return result; } }
        /// <summary>
        /// Index 0 of FullParticles holds the grains that are not in any collection bucket.
        /// </summary>
        public int UncollectedSand { get { return _sand.FullParticles[0]; } }

        public int LevelNo { get { return _levelNo; } }

        /// <summary>
        /// These three are filled by IsSuccess and hold zero until it has run.
        /// </summary>
        public int FinishTotalReleased { get; set; }
        public int FinishTotalCollected { get; set; }
        public int FinishTotalNeeded { get; set; }

        /// <summary>
        /// Replaced with a new dictionary in SetupLevel; the demo and level numbers without a case
        /// get an empty one.
        /// </summary>
        public Dictionary<ComponentType, int> AvailableTools { get; set; }

        /// <summary>
        /// File name under the images folder; an empty string skips loading the background.
        /// </summary>
        public string BackgroundImage { get; set; }

        public bool EarlyFinishClicked { get; set; }

        /// <summary>
        /// Set by levels 7, 11 and 15, which give their start pipes DirX, MinX and MaxX.
        /// </summary>
        public bool ContainsMovingSandSources { get; set; }
        
        /// <summary>
        /// Builds the display layers and the sand sprite, sets up the chosen level, primes the
        /// simulation once and loads the background, in an order the later steps depend on.
        /// </summary>
        public Level(int levelNo)
        {
            _levelNo = levelNo;

            PathFindingMap = new PathFindingMap();

            IsFinished = false;
            BackgroundImage = "back1.jpg";

            EarlyStartTime = 0;
            EarlyFinishTime = 0;
            EarlyFinishClicked = false;
            ContainsMovingSandSources = false;
            
            // Shared static flag: true for every numbered level when it is built, false for the
            // demo. While it is true, Update stops after updating visuals and does no release,
            // timing or finishing.
            Common.DisableInteraction = levelNo != -1;
            // The demo is drawn wider, 670 pixels against 528; the sand sprite and both canvases
            // take this width.
            Width = levelNo == -1 ? 670 : 528;
            Height = 528;

            if(levelNo == -1)
            {
                // Eight positions for CreateDemoPipe to rotate through, four with a second
                // coordinate of 0 and four with 21.
                _demoSources = new List<DemoSource>();

                _demoSources.Add(new DemoSource(10, 0));
                _demoSources.Add(new DemoSource(30, 0));
                _demoSources.Add(new DemoSource(50, 0));
                _demoSources.Add(new DemoSource(20, 0));

                _demoSources.Add(new DemoSource(11, 21));
                _demoSources.Add(new DemoSource(70, 21));
                _demoSources.Add(new DemoSource(32, 21));
                _demoSources.Add(new DemoSource(52, 21));
            }

            // The underlay and overlay match the level size so their children share one coordinate
            // space with the sand bitmap.
            _underlay = new Canvas() { Width = Width, Height = Height };
            _sandImage = new Image() { Stretch = Stretch.None };
            _overlay = new Canvas() { Width = Width, Height = Height };

            _background = new Image() { Stretch = Stretch.None };

            // Adding order sets drawing order: background, underlay, sand, then overlay on top.
            Children.Add(_background);
            Children.Add(_underlay);
            Children.Add(_sandImage);
            Children.Add(_overlay);

            // The sand sprite is one row taller than the canvas.
            _sand = new SandSprite((int)Width, (int)Height + 1);
            _sand.Setup(1000, Colors.Green);

            _platforms = new List<Platform>();

            // Must be set before SetupLevel, since each Add calls the platform's Update with
            // _sand.
            _sandImage.Source = _sand.Bitmap;

            // SetupColors indexes _platforms, so SetupLevel has to have added the platforms first.
            SetupLevel(levelNo);
            SetupColors();

            // One simulation step before play, so StartSandCount below reads the state after
            // setup.
            Update1Time();

            StartSandCount = _sand.Count;

            // The demo clears BackgroundImage in SetupLevel, so it gets no background; level
            // numbers without a case keep "back1.jpg".
            if (BackgroundImage.Length > 0)
            {
                BitmapImage image = new BitmapImage();
                // None asks for the image to be decoded as soon as the source is set rather than
                // deferred, so its pixels exist before WriteableBitmap copies them and the stream
                // is closed.
                image.CreateOptions = BitmapCreateOptions.None;
                // A resource path inside the "Sand" assembly.
                Stream stream = Application.GetResourceStream(new Uri("Sand;component/images/" + BackgroundImage, UriKind.RelativeOrAbsolute)).Stream;
                image.SetSource(stream);

                _background.Source = new WriteableBitmap(image);
                stream.Close();
            }
        }        

        /// <summary>
        /// Delegates to the sand sprite, which holds the occupancy this check depends on.
        /// </summary>
        public bool CanPlatformBePlaced(Platform platform, int x, int y)
        {
            return _sand.CanPlatformBePlaced(platform, x, y);
        }

        /// <summary>
        /// Tears the level down. Handlers are removed from every platform, and the platforms
        /// themselves are disposed only when disposePlatforms is true, so a caller can keep them
        /// for reuse.
        /// </summary>
        public void Dispose(bool disposePlatforms)
        {
            foreach (Platform p in _platforms)
            {
                p.Fadeout -= new GameVisualEventHandler(p_Fadeout);
                p.Fadedout -= new GameVisualEventHandler(p_Fadedout);

                if (disposePlatforms)
                {
                    p.Dispose();
                }
            }

            _platforms.Clear();
            // The collections are set to null after clearing; p_Fadedout and FadeoutPlatform check
            // for null so that late fade events after disposal return quietly.
            _platforms = null;

            _demoPipes.Clear();
            _demoPipes = null;

            // Disposing the sand sprite also ends what _sandImage was showing, so the image
            // reference is dropped as well.
            _sand.Dispose();
            _sand = null;

            _sandImage = null;

            // Removes platform visuals and any explosions still on screen from both canvases.
            _underlay.Children.Clear();
            _overlay.Children.Clear();

            // Each source is disposed before the list is cleared and set to null.
            foreach (SandSource ss in _sandSources)
            {
                ss.Dispose();
            }

            _sandSources.Clear();
            _sandSources = null;

            _explosion = null;

            PathFindingMap = null;
        }

        /// <summary>
        /// Creates one demo pipe at the next position in rotation, gives it a random sand colour
        /// and attaches a new source to it.
        /// </summary>
        private void CreateDemoPipe()
        {
            DemoSource d = _demoSources[_nextDemoPipe];

            string image = "";
            string image2 = "";
            // Next(6) yields 0 to 5; case 5 falls through to default, so each of the six colour
            // pairs is reachable.
            switch(Common.Random.Next(6))
            {
                case 0: image = "Sand;component/images/sand.png"; image2 = "start2x.png"; break;
                case 1: image = "Sand;component/images/red-sand.png"; image2 = "start3x.png"; break;
                case 2: image = "Sand;component/images/sand-white.png"; image2 = "start6x.png"; break;
                case 3: image = "Sand;component/images/green-sand.png"; image2 = "start4x.png"; break;
                case 4: image = "Sand;component/images/sand-yellow.png"; image2 = "start8x.png"; break;
                default: image = "Sand;component/images/blue-sand.png"; image2 = "start5x.png"; break;
            }

            // Every demo pipe uses start2.png as its base image with a random overlay image; the
            // position comes from the DemoSource entry.
            Platform demopipe = new Platform("Sand;component/images/start2.png", "Sand;component/images/" + image2, "", d.GridX, d.GridY);

            _demoPipes.Add(demopipe);

            // append false inserts the image at index 0 of the overlay, so a new pipe is drawn
            // under the overlay visuals already there.
            Add(demopipe, false);

            // The sand image is loaded only so its distinct colours can seed the source.
            Sprite sandSprite = new Sprite(image);
            
            // The first argument ranges from 5000 to 7997 in steps of 3; for example, Next
            // returning 400 gives 5000 + 1200 = 6200.
            SandSource source = new SandSource(5000 + Common.Random.Next(1000) * 3, demopipe, 16, sandSprite.GetDistinctColors(), 0, Sprite.PlatformDefaultCode);
            _sandSources.Add(source);

            // Round robin: with eight entries, after index 7 the next pipe uses index 0 again.
            _nextDemoPipe++;
            if(_nextDemoPipe >= _demoSources.Count)
            {
                _nextDemoPipe = 0;
            }
        }

        /// <summary>
        /// Takes a faded demo pipe out of every list it was put into and removes the one source
        /// attached to it.
        /// </summary>
        private void DeleteDemoPipe(Platform pipe)
        {
            _demoPipes.Remove(pipe);

            _platforms.Remove(pipe);
            _overlay.Children.Remove(pipe.Image);

            // Scans from the end and stops at the first source owned by this pipe; CreateDemoPipe
            // attaches exactly one source per pipe.
            for (int i = _sandSources.Count - 1; i >= 0; i--)
            {
                if (_sandSources[i].Owner == pipe)
                {
                    _sandSources.RemoveAt(i);

                    return;
                }
            }
        }

        /// <summary>
        /// Fills _platforms, AvailableTools, the start countdown and the background for one level.
        /// Each case adds its start pipes first, so indices 0 and up are the pipes that SetupColors
        /// later gives sources to.
        /// </summary>
        private void SetupLevel(int levelNo)
        {
            // The timer is ticksPerSecond * secondsPerLevel ticks: 60 * 60 = 3600 by default, or
            // 60 * 90 = 5400 for level 9.
            int ticksPerSecond = 60;
            int secondsPerLevel = 60;

            AvailableTools = new Dictionary<ComponentType, int>();

            switch (levelNo)
            {
                // Demo: three pipes are created at once and the sand starts after 60 ticks; there
                // are no tools and no background.
                case -1:

                    BackgroundImage = "";
                    
                    CreateDemoPipe();
                    CreateDemoPipe();
                    CreateDemoPipe();
                    
                    TicksTillGameStart = 1 * 60;
                    // Only the first demo pipe is made indestructible here; replacement pipes from
                    // p_Fadedout are not flagged here.
                    _platforms[0].IsDestructable = false;

                    break;
                // Layout for level 1: index 0 is the start pipe, then two sides at 0 and 64, the
                // bottom at 64 and one pot.
                case 1:

                    BackgroundImage = "back1.jpg";

                    Add(new Platform("Sand;component/images/start2.png", "Sand;component/images/start2x.png", "", 38, 0));
                    Add(new Platform("Sand;component/images/side1.png", "Sand;component/images/side1x.png", "", 0, 0));
                    Add(new Platform("Sand;component/images/side1.png", "Sand;component/images/side1x.png", "", 64, 0));
                    Add(new Platform("Sand;component/images/bottom1.png", "Sand;component/images/bottom1x.png", "", 0, 64));

                    Add(new Platform("Sand;component/images/pot7.png", "Sand;component/images/pot7x.png", "Sand;component/images/pot7y.png", 14, 40));

                    // 600 ticks, which MillisecondsTillGameStart shows as 10000 ms.
                    TicksTillGameStart = 10 * 60;

                    AvailableTools.Add(ComponentType.DiagonalLeftDown, 4);
                    AvailableTools.Add(ComponentType.Vertical, 2);
                    
                    // AddExplosion only cuts into platforms whose IsDestructable is true, so this
                    // keeps bombs from damaging the pipe that feeds the sand.
                    _platforms[0].IsDestructable = false;

                    break;

                // Two start pipes at indices 0 and 1; SetupColors gives index 1 red sand and index
                // 0 green.
                case 2:

                    BackgroundImage = "back1.jpg";

                    Add(new Platform("Sand;component/images/start2.png", "Sand;component/images/start4x.png", "", 40, 0));
                    Add(new Platform("Sand;component/images/start2.png", "Sand;component/images/start3x.png", "", 22, 0));
                    Add(new Platform("Sand;component/images/side1.png", "Sand;component/images/side1x.png", "", 0, 0));
                    Add(new Platform("Sand;component/images/side1.png", "Sand;component/images/side1x.png", "", 64, 0));
                    Add(new Platform("Sand;component/images/bottom1.png", "Sand;component/images/bottom1x.png", "", 0, 64));

                    Add(new Platform("Sand;component/images/pot5.png", "Sand;component/images/pot5x.png", "Sand;component/images/pot5y.png", 24, 44));

                    // 1200 ticks, shown as 20 seconds.
                    TicksTillGameStart = 20 * 60;

                    AvailableTools.Add(ComponentType.PipeDiagonalLeftDown, 1);
                    AvailableTools.Add(ComponentType.PipeDiagonalRightDown, 1);
                    AvailableTools.Add(ComponentType.PipeVertical, 10);
                    
                    _platforms[0].IsDestructable = false;
                    _platforms[1].IsDestructable = false;

                    break;

                // Level 3 has one start pipe, a pot and a platform, with only bombs as tools.
                case 3:

                    BackgroundImage = "back1.jpg";

                    Add(new Platform("Sand;component/images/start2.png", "Sand;component/images/start2x.png", "", 14, 0));
                    Add(new Platform("Sand;component/images/side1.png", "Sand;component/images/side1x.png", "", 0, 0));
                    Add(new Platform("Sand;component/images/side1.png", "Sand;component/images/side1x.png", "", 64, 0));
                    Add(new Platform("Sand;component/images/bottom1.png", "Sand;component/images/bottom1x.png", "", 0, 64));

                    Add(new Platform("Sand;component/images/pot4.png", "Sand;component/images/pot4x.png", "Sand;component/images/pot4y.png", 4, 40));
                    Add(new Platform("Sand;component/images/platform1.png", "Sand;component/images/platform1x.png", "", 0, 20));

                    // 480 ticks, shown as 8 seconds.
                    TicksTillGameStart = 8 * 60;

                    AvailableTools.Add(ComponentType.Bomb, 4);

                    _platforms[0].IsDestructable = false;
                    
                    break;

                // Level 4 uses back2.jpg and side and bottom overlays ending in 2x and 3x; its
                // platform3 is added after the tools, which leaves index 0 still the start pipe.
                case 4:

                    BackgroundImage = "back2.jpg";

                    Add(new Platform("Sand;component/images/start2.png", "Sand;component/images/start2x.png", "", 31, 0));
                    Add(new Platform("Sand;component/images/side1.png", "Sand;component/images/side2x.png", "", 0, 0));
                    Add(new Platform("Sand;component/images/side1.png", "Sand;component/images/side3x.png", "", 64, 0));
                    Add(new Platform("Sand;component/images/bottom1.png", "Sand;component/images/bottom2x.png", "", 0, 64));

                    Add(new Platform("Sand;component/images/pot3.png", "Sand;component/images/pot3x.png", "", 14, 40));
                    Add(new Platform("Sand;component/images/pot3.png", "Sand;component/images/pot3x.png", "", 34, 40));

                    // 3600 ticks, which MillisecondsTillGameStart shows as 60000 ms.
                    TicksTillGameStart = 1 * 60 * 60;

                    AvailableTools.Add(ComponentType.PipeDiagonalLeftDown, 2);
                    AvailableTools.Add(ComponentType.PipeDiagonalRightDown, 2);
                    AvailableTools.Add(ComponentType.PipeVertical, 10);
                    AvailableTools.Add(ComponentType.PipeSplitter, 10);
                    AvailableTools.Add(ComponentType.SmallFunnel, 4);
                    AvailableTools.Add(ComponentType.FunnelExtension, 4);
                    AvailableTools.Add(ComponentType.DiagonalLeftDown, 6);
                    AvailableTools.Add(ComponentType.DiagonalRightDown, 6);
                    AvailableTools.Add(ComponentType.Vertical, 3);

                    Add(new Platform("Sand;component/images/platform3.png", "Sand;component/images/platform3x.png", "", 27, 35));

                    _platforms[0].IsDestructable = false;

                    break;

                // Three start pipes at indices 0 to 2, which SetupColors fills with green, blue
                // and red sand.
                case 5:

                    BackgroundImage = "back2.jpg";

                    Add(new Platform("Sand;component/images/start2.png", "Sand;component/images/start4x.png", "", 46, 0));
                    Add(new Platform("Sand;component/images/start2.png", "Sand;component/images/start5x.png", "", 30, 0));
                    Add(new Platform("Sand;component/images/start2.png", "Sand;component/images/start3x.png", "", 14, 0));
                    Add(new Platform("Sand;component/images/side1.png", "Sand;component/images/side2x.png", "", 0, 0));
                    Add(new Platform("Sand;component/images/side1.png", "Sand;component/images/side2x.png", "", 64, 0));
                    Add(new Platform("Sand;component/images/bottom1.png", "Sand;component/images/bottom2x.png", "", 0, 64));

                    Add(new Platform("Sand;component/images/pot6.png", "Sand;component/images/pot6x.png", "Sand;component/images/pot6y.png", 18, 44));

                    TicksTillGameStart = 20 * 60;

                    AvailableTools.Add(ComponentType.DiagonalLeftDown, 2);
                    AvailableTools.Add(ComponentType.DiagonalRightDown, 2);
                    AvailableTools.Add(ComponentType.Vertical, 2);
                    AvailableTools.Add(ComponentType.SmallFunnel, 2);

                    _platforms[0].IsDestructable = false;
                    _platforms[1].IsDestructable = false;

                    break;

                // Two start pipes at 0 and 1 above two pots and a platform; bombs are available.
                case 6:

                    BackgroundImage = "back1.jpg";

                    Add(new Platform("Sand;component/images/start2.png", "Sand;component/images/start2x.png", "", 16, 0));
                    Add(new Platform("Sand;component/images/start2.png", "Sand;component/images/start2x.png", "", 46, 0));
                    Add(new Platform("Sand;component/images/side1.png", "Sand;component/images/side1x.png", "", 0, 0));
                    Add(new Platform("Sand;component/images/side1.png", "Sand;component/images/side1x.png", "", 64, 0));
                    Add(new Platform("Sand;component/images/bottom1.png", "Sand;component/images/bottom1x.png", "", 0, 64));

                    Add(new Platform("Sand;component/images/pot7.png", "Sand;component/images/pot7x.png", "Sand;component/images/pot7y.png", 18, 40));
                    Add(new Platform("Sand;component/images/pot7.png", "Sand;component/images/pot7x.png", "Sand;component/images/pot7y.png", 34, 40));
                    Add(new Platform("Sand;component/images/platform2.png", "Sand;component/images/platform2x.png", "", 16, 20));

                    TicksTillGameStart = 25 * 60;

                    AvailableTools.Add(ComponentType.DiagonalLeftDown, 3);
                    AvailableTools.Add(ComponentType.DiagonalRightDown, 3);
                    AvailableTools.Add(ComponentType.Vertical, 4);
                    AvailableTools.Add(ComponentType.Bomb, 2);

                    _platforms[0].IsDestructable = false;
                    _platforms[1].IsDestructable = false;

                    break;

                // The single start pipe here moves, as set just below.
                case 7:

                    BackgroundImage = "back2.jpg";

                    Add(new Platform("Sand;component/images/start2.png", "Sand;component/images/start2x.png", "", 48, 0));
                    Add(new Platform("Sand;component/images/side1.png", "Sand;component/images/side2x.png", "", 0, 0));
                    Add(new Platform("Sand;component/images/side1.png", "Sand;component/images/side2x.png", "", 64, 0));
                    Add(new Platform("Sand;component/images/bottom1.png", "Sand;component/images/bottom2x.png", "", 0, 64));

                    Add(new Platform("Sand;component/images/pot8.png", "Sand;component/images/pot8x.png", "", 23, 44));

                    TicksTillGameStart = 10 * 60;

                    AvailableTools.Add(ComponentType.DiagonalLeftDown, 3);
                    AvailableTools.Add(ComponentType.DiagonalRightDown, 3);
                    AvailableTools.Add(ComponentType.PipeDiagonalLeftDown, 1);
                    AvailableTools.Add(ComponentType.PipeDiagonalRightDown, 1);

                    // The start pipe gets a horizontal direction and a range of 64 to 432 for DirX
                    // to work within; the moving itself happens inside Platform.
                    _platforms[0].DirX = 1;
                    _platforms[0].MaxX = 432;
                    _platforms[0].MinX = 64;

                    _platforms[0].IsDestructable = false;

                    // Marks that at least one source on this level moves with its pipe.
                    ContainsMovingSandSources = true;

                    break;

                // Five start pipes at indices 0 to 4, all made indestructible below; SetupColors
                // attaches its five sources to them out of order.
                case 8:

                    BackgroundImage = "back1.jpg";

                    Add(new Platform("Sand;component/images/start2.png", "Sand;component/images/start3x.png", "", 8, 0));
                    Add(new Platform("Sand;component/images/start2.png", "Sand;component/images/start4x.png", "", 18, 0));
                    Add(new Platform("Sand;component/images/start2.png", "Sand;component/images/start2x.png", "", 31, 0));
                    Add(new Platform("Sand;component/images/start2.png", "Sand;component/images/start3x.png", "", 44, 0));
                    Add(new Platform("Sand;component/images/start2.png", "Sand;component/images/start4x.png", "", 54, 0));
                    Add(new Platform("Sand;component/images/side1.png", "Sand;component/images/side1x.png", "", 0, 0));
                    Add(new Platform("Sand;component/images/side1.png", "Sand;component/images/side1x.png", "", 64, 0));
                    Add(new Platform("Sand;component/images/bottom1.png", "Sand;component/images/bottom1x.png", "", 0, 64));

                    Add(new Platform("Sand;component/images/pot5.png", "Sand;component/images/pot5x.png", "Sand;component/images/pot5y.png", 6, 44));
                    Add(new Platform("Sand;component/images/pot7.png", "Sand;component/images/pot7x.png", "Sand;component/images/pot7y.png", 27, 40));
                    Add(new Platform("Sand;component/images/pot5.png", "Sand;component/images/pot5x.png", "Sand;component/images/pot5y.png", 42, 44));
                    Add(new Platform("Sand;component/images/platform3.png", "Sand;component/images/platform3x.png", "", 18, 24));
                    Add(new Platform("Sand;component/images/platform3.png", "Sand;component/images/platform3x.png", "", 27, 30));
                    Add(new Platform("Sand;component/images/platform3.png", "Sand;component/images/platform3x.png", "", 36, 24));

                    // 3600 ticks, the same 60-second countdown as level 4.
                    TicksTillGameStart = 1 * 60 * 60;

                    AvailableTools.Add(ComponentType.SmallFunnel, 5);
                    AvailableTools.Add(ComponentType.FunnelExtension, 1);
                    AvailableTools.Add(ComponentType.PipeDiagonalLeftDown, 2);
                    AvailableTools.Add(ComponentType.PipeDiagonalRightDown, 2);
                    AvailableTools.Add(ComponentType.PipeVertical, 11);
                    AvailableTools.Add(ComponentType.Bomb, 1);

                    _platforms[0].IsDestructable = false;
                    _platforms[1].IsDestructable = false;
                    _platforms[2].IsDestructable = false;
                    _platforms[3].IsDestructable = false;
                    _platforms[4].IsDestructable = false;

                    break;

                // Four start pipes at indices 0 to 3, two pot9 platforms near the top and one
                // pot10 below.
                case 9:

                    BackgroundImage = "back1.jpg";

                    Add(new Platform("Sand;component/images/start2.png", "Sand;component/images/start3x.png", "", 14, 0));
                    Add(new Platform("Sand;component/images/start2.png", "Sand;component/images/start3x.png", "", 24, 0));
                    Add(new Platform("Sand;component/images/start2.png", "Sand;component/images/start4x.png", "", 38, 0));
                    Add(new Platform("Sand;component/images/start2.png", "Sand;component/images/start4x.png", "", 48, 0));

                    Add(new Platform("Sand;component/images/side1.png", "Sand;component/images/side1x.png", "", 0, 0));
                    Add(new Platform("Sand;component/images/side1.png", "Sand;component/images/side1x.png", "", 64, 0));
                    Add(new Platform("Sand;component/images/bottom1.png", "Sand;component/images/bottom1x.png", "", 0, 64));

                    Add(new Platform("Sand;component/images/pot9.png", "Sand;component/images/pot9x.png", "", 12, 4));
                    Add(new Platform("Sand;component/images/pot9.png", "Sand;component/images/pot9x.png", "", 36, 4));

                    Add(new Platform("Sand;component/images/pot10.png", "Sand;component/images/pot10x.png", "Sand;component/images/pot10y.png", 16, 44));

                    // 120 ticks, shown as 2 seconds.
                    TicksTillGameStart = 2 * 60;

                    AvailableTools.Add(ComponentType.Bomb, 4);
                    AvailableTools.Add(ComponentType.SmallFunnel, 4);
                    AvailableTools.Add(ComponentType.FunnelExtension, 4);
                    AvailableTools.Add(ComponentType.DiagonalLeftDown, 3);
                    AvailableTools.Add(ComponentType.DiagonalRightDown, 3);
                    AvailableTools.Add(ComponentType.Vertical, 2);

                    _platforms[0].IsDestructable = false;
                    _platforms[1].IsDestructable = false;
                    _platforms[2].IsDestructable = false;
                    _platforms[3].IsDestructable = false;

                    // The only level with a longer play time; the product is computed at the end
                    // of this method.
                    secondsPerLevel = 90;
                    
                    break;

                // Two start pipes over two pots and a platform4; this level has 16 bombs.
                case 10:

                    BackgroundImage = "back1.jpg";

                    Add(new Platform("Sand;component/images/start2.png", "Sand;component/images/start2x.png", "", 16, 0));
                    Add(new Platform("Sand;component/images/start2.png", "Sand;component/images/start2x.png", "", 46, 0));
                    Add(new Platform("Sand;component/images/side1.png", "Sand;component/images/side1x.png", "", 0, 0));
                    Add(new Platform("Sand;component/images/side1.png", "Sand;component/images/side1x.png", "", 64, 0));
                    Add(new Platform("Sand;component/images/bottom1.png", "Sand;component/images/bottom1x.png", "", 0, 64));

                    Add(new Platform("Sand;component/images/pot7.png", "Sand;component/images/pot7x.png", "Sand;component/images/pot7y.png", 12, 40));
                    Add(new Platform("Sand;component/images/pot7.png", "Sand;component/images/pot7x.png", "Sand;component/images/pot7y.png", 28, 40));
                    Add(new Platform("Sand;component/images/platform4.png", "Sand;component/images/platform4x.png", "", 2, 0));

                    TicksTillGameStart = 25 * 60;

                    AvailableTools.Add(ComponentType.DiagonalLeftDown, 3);
                    AvailableTools.Add(ComponentType.DiagonalRightDown, 3);
                    AvailableTools.Add(ComponentType.Bomb, 16);

                    _platforms[0].IsDestructable = false;
                    _platforms[1].IsDestructable = false;
                    
                    break;

                // Two start pipes at indices 0 and 1 that move apart from each other, as set
                // below.
                case 11:

                    BackgroundImage = "back1.jpg";

                    Add(new Platform("Sand;component/images/start2.png", "Sand;component/images/start7x.png", "", 7, 0));
                    Add(new Platform("Sand;component/images/start2.png", "Sand;component/images/start6x.png", "", 56, 0));
                    Add(new Platform("Sand;component/images/side1.png", "Sand;component/images/side1x.png", "", 0, 0));
                    Add(new Platform("Sand;component/images/side1.png", "Sand;component/images/side1x.png", "", 64, 0));
                    Add(new Platform("Sand;component/images/bottom1.png", "Sand;component/images/bottom1x.png", "", 0, 64));

                    Add(new Platform("Sand;component/images/pot11.png", "Sand;component/images/pot11x.png", "", 21, 39));

                    // 3000 ticks, shown as 50 seconds.
                    TicksTillGameStart = 50 * 60;

                    AvailableTools.Add(ComponentType.PipeDiagonalLeftDown, 2);
                    AvailableTools.Add(ComponentType.PipeDiagonalRightDown, 2);
                    AvailableTools.Add(ComponentType.PipeVertical, 10);
                    AvailableTools.Add(ComponentType.SmallFunnel, 4);
                    AvailableTools.Add(ComponentType.FunnelExtension, 4);
                    AvailableTools.Add(ComponentType.DiagonalLeftDown, 6);
                    AvailableTools.Add(ComponentType.DiagonalRightDown, 6);
                    AvailableTools.Add(ComponentType.Vertical, 3);

                    _platforms[0].IsDestructable = false;
                    _platforms[1].IsDestructable = false;

                    // Index 0 moves right in a range of 56 to 224 and index 1 moves left in a
                    // range of 280 to 448, so the two ranges do not overlap.
                    _platforms[0].DirX = 1;
                    _platforms[0].MaxX = 224;
                    _platforms[0].MinX = 56;

                    _platforms[1].DirX = -1;
                    _platforms[1].MaxX = 448;
                    _platforms[1].MinX = 280;

                    ContainsMovingSandSources = true;

                    break;

                // Level 12 has the same layout as level 10 with platform5 in place of platform4
                // and 4 bombs.
                case 12:

                    BackgroundImage = "back1.jpg";

                    Add(new Platform("Sand;component/images/start2.png", "Sand;component/images/start2x.png", "", 16, 0));
                    Add(new Platform("Sand;component/images/start2.png", "Sand;component/images/start2x.png", "", 46, 0));
                    Add(new Platform("Sand;component/images/side1.png", "Sand;component/images/side1x.png", "", 0, 0));
                    Add(new Platform("Sand;component/images/side1.png", "Sand;component/images/side1x.png", "", 64, 0));
                    Add(new Platform("Sand;component/images/bottom1.png", "Sand;component/images/bottom1x.png", "", 0, 64));

                    Add(new Platform("Sand;component/images/pot7.png", "Sand;component/images/pot7x.png", "Sand;component/images/pot7y.png", 20, 40));
                    Add(new Platform("Sand;component/images/pot7.png", "Sand;component/images/pot7x.png", "Sand;component/images/pot7y.png", 34, 40));
                    Add(new Platform("Sand;component/images/platform5.png", "Sand;component/images/platform5x.png", "", 2, 0));

                    TicksTillGameStart = 25 * 60;

                    AvailableTools.Add(ComponentType.DiagonalLeftDown, 3);
                    AvailableTools.Add(ComponentType.DiagonalRightDown, 3);
                    AvailableTools.Add(ComponentType.Bomb, 4);

                    _platforms[0].IsDestructable = false;
                    _platforms[1].IsDestructable = false;

                    break;

                // Two start pipes, a pot and a fixed arrangement of pipe pieces placed in pairs at
                // the left and right.
                case 13:
                    BackgroundImage = "back2.jpg";

                    Add(new Platform("Sand;component/images/start2.png", "Sand;component/images/start4x.png", "", 40, 0));
                    Add(new Platform("Sand;component/images/start2.png", "Sand;component/images/start3x.png", "", 22, 0));
                    Add(new Platform("Sand;component/images/side1.png", "Sand;component/images/side2x.png", "", 0, 0));
                    Add(new Platform("Sand;component/images/side1.png", "Sand;component/images/side2x.png", "", 64, 0));
                    Add(new Platform("Sand;component/images/bottom1.png", "Sand;component/images/bottom2x.png", "", 0, 64));

                    Add(new Platform("Sand;component/images/pot5.png", "Sand;component/images/pot5x.png", "Sand;component/images/pot5y.png", 24, 44));

                    Add(new Platform("Sand;component/images/pipe2.png", "Sand;component/images/pipe2x.png", "", 18, 4));
                    Add(new Platform("Sand;component/images/pipe3.png", "Sand;component/images/pipe3x.png", "", 40, 4));
                    Add(new Platform("Sand;component/images/pipe4.png", "Sand;component/images/pipe4x.png", "", 16, 12));
                    Add(new Platform("Sand;component/images/pipe4.png", "Sand;component/images/pipe4x.png", "", 42, 12));
                    Add(new Platform("Sand;component/images/pipe2.png", "Sand;component/images/pipe2x.png", "", 12, 20));                    
                    Add(new Platform("Sand;component/images/pipe2.png", "Sand;component/images/pipe2x.png", "", 16, 20));
                    Add(new Platform("Sand;component/images/pipe3.png", "Sand;component/images/pipe3x.png", "", 42, 20));
                    Add(new Platform("Sand;component/images/pipe3.png", "Sand;component/images/pipe3x.png", "", 46, 20));
                    Add(new Platform("Sand;component/images/pipe1.png", "Sand;component/images/pipe1x.png", "", 46, 28));
                    Add(new Platform("Sand;component/images/pipe1.png", "Sand;component/images/pipe1x.png", "", 50, 28));                    
                    Add(new Platform("Sand;component/images/pipe1.png", "Sand;component/images/pipe1x.png", "", 12, 28));
                    Add(new Platform("Sand;component/images/pipe1.png", "Sand;component/images/pipe1x.png", "", 16, 28));
                    Add(new Platform("Sand;component/images/pipe1.png", "Sand;component/images/pipe1x.png", "", 46, 36));
                    Add(new Platform("Sand;component/images/pipe1.png", "Sand;component/images/pipe1x.png", "", 50, 36));
                    Add(new Platform("Sand;component/images/pipe1.png", "Sand;component/images/pipe1x.png", "", 12, 36));
                    Add(new Platform("Sand;component/images/pipe1.png", "Sand;component/images/pipe1x.png", "", 16, 36));
                    Add(new Platform("Sand;component/images/pipe1.png", "Sand;component/images/pipe1x.png", "", 46, 44));
                    Add(new Platform("Sand;component/images/pipe1.png", "Sand;component/images/pipe1x.png", "", 50, 44));                    
                    Add(new Platform("Sand;component/images/pipe1.png", "Sand;component/images/pipe1x.png", "", 12, 44));
                    Add(new Platform("Sand;component/images/pipe1.png", "Sand;component/images/pipe1x.png", "", 16, 44));
                    Add(new Platform("Sand;component/images/pipe1.png", "Sand;component/images/pipe1x.png", "", 46, 52));
                    Add(new Platform("Sand;component/images/pipe1.png", "Sand;component/images/pipe1x.png", "", 50, 52));                    
                    Add(new Platform("Sand;component/images/pipe1.png", "Sand;component/images/pipe1x.png", "", 12, 52));
                    Add(new Platform("Sand;component/images/pipe1.png", "Sand;component/images/pipe1x.png", "", 16, 52));

                    TicksTillGameStart = 30 * 60;

                    AvailableTools.Add(ComponentType.PipeDiagonalLeftDown, 1);
                    AvailableTools.Add(ComponentType.PipeDiagonalRightDown, 1);
                    AvailableTools.Add(ComponentType.PipeVertical, 2);                    
                    AvailableTools.Add(ComponentType.SmallFunnel, 2);
                    AvailableTools.Add(ComponentType.FunnelExtension, 2);
                    AvailableTools.Add(ComponentType.DiagonalLeftDown, 6);
                    AvailableTools.Add(ComponentType.DiagonalRightDown, 6);
                    AvailableTools.Add(ComponentType.Bomb, 6);

                    _platforms[0].IsDestructable = false;
                    _platforms[1].IsDestructable = false;

                    break;

                // Four start pipes over a second bottom1 placed at 34, with two pot9 and two pot5
                // platforms.
                case 14:
                    BackgroundImage = "back2.jpg";

                    Add(new Platform("Sand;component/images/start2.png", "Sand;component/images/start3x.png", "", 14, 0));
                    Add(new Platform("Sand;component/images/start2.png", "Sand;component/images/start4x.png", "", 24, 0));
                    Add(new Platform("Sand;component/images/start2.png", "Sand;component/images/start3x.png", "", 38, 0));
                    Add(new Platform("Sand;component/images/start2.png", "Sand;component/images/start4x.png", "", 48, 0));
                    Add(new Platform("Sand;component/images/bottom1.png", "Sand;component/images/bottom2x.png", "", 0, 34));

                    Add(new Platform("Sand;component/images/side1.png", "Sand;component/images/side2x.png", "", 0, 0));
                    Add(new Platform("Sand;component/images/side1.png", "Sand;component/images/side2x.png", "", 64, 0));
                    Add(new Platform("Sand;component/images/bottom1.png", "Sand;component/images/bottom2x.png", "", 0, 64));

                    Add(new Platform("Sand;component/images/pot9.png", "Sand;component/images/pot9x.png", "", 12, 4));
                    Add(new Platform("Sand;component/images/pot9.png", "Sand;component/images/pot9x.png", "", 36, 4));
                    Add(new Platform("Sand;component/images/pot5.png", "Sand;component/images/pot5x.png", "Sand;component/images/pot5y.png", 14, 44));
                    Add(new Platform("Sand;component/images/pot5.png", "Sand;component/images/pot5x.png", "Sand;component/images/pot5y.png", 34, 44));

                    TicksTillGameStart = 2 * 60;

                    AvailableTools.Add(ComponentType.Bomb, 8);
                    AvailableTools.Add(ComponentType.SmallFunnel, 4);
                    AvailableTools.Add(ComponentType.FunnelExtension, 4);
                    AvailableTools.Add(ComponentType.DiagonalLeftDown, 6);
                    AvailableTools.Add(ComponentType.DiagonalRightDown, 6);
                    AvailableTools.Add(ComponentType.Vertical, 2);
                    AvailableTools.Add(ComponentType.PipeVertical, 4);
                    AvailableTools.Add(ComponentType.PipeDiagonalLeftDown, 2);
                    AvailableTools.Add(ComponentType.PipeDiagonalRightDown, 2);

                    _platforms[0].IsDestructable = false;
                    _platforms[1].IsDestructable = false;
                    _platforms[2].IsDestructable = false;
                    _platforms[3].IsDestructable = false;
                    
                    break;

                // Level 15 has moving start pipes like level 11, plus two platform6 strips across
                // the top; the pot uses the black image.
                case 15:

                    BackgroundImage = "back1.jpg";

                    Add(new Platform("Sand;component/images/start2.png", "Sand;component/images/start7x.png", "", 7, 0));
                    Add(new Platform("Sand;component/images/start2.png", "Sand;component/images/start6x.png", "", 56, 0));

                    Add(new Platform("Sand;component/images/platform6.png", "Sand;component/images/platform6x.png", "", 0, 0));
                    Add(new Platform("Sand;component/images/platform6.png", "Sand;component/images/platform6x.png", "", 0, 8));

                    Add(new Platform("Sand;component/images/side1.png", "Sand;component/images/side1x.png", "", 0, 0));
                    Add(new Platform("Sand;component/images/side1.png", "Sand;component/images/side1x.png", "", 64, 0));
                    Add(new Platform("Sand;component/images/bottom1.png", "Sand;component/images/bottom1x.png", "", 0, 64));

                    Add(new Platform("Sand;component/images/pot5_black.png", "Sand;component/images/pot5x.png", "Sand;component/images/pot5z.png", 24, 44));

                    // 2400 ticks, shown as 40 seconds.
                    TicksTillGameStart = 40 * 60;

                    AvailableTools.Add(ComponentType.Bomb, 8);
                    AvailableTools.Add(ComponentType.SmallFunnel, 4);
                    AvailableTools.Add(ComponentType.FunnelExtension, 4);
                    AvailableTools.Add(ComponentType.DiagonalLeftDown, 6);
                    AvailableTools.Add(ComponentType.DiagonalRightDown, 6);
                    AvailableTools.Add(ComponentType.Vertical, 4);
                    AvailableTools.Add(ComponentType.PipeVertical, 4);
                    AvailableTools.Add(ComponentType.PipeDiagonalLeftDown, 10);
                    AvailableTools.Add(ComponentType.PipeDiagonalRightDown, 10);
                    AvailableTools.Add(ComponentType.PipeSplitter, 10);

                    _platforms[0].IsDestructable = false;
                    _platforms[1].IsDestructable = false;

                    _platforms[0].DirX = 1;
                    _platforms[0].MaxX = 224;
                    _platforms[0].MinX = 56;

                    _platforms[1].DirX = -1;
                    _platforms[1].MaxX = 448;
                    _platforms[1].MinX = 280;

                    ContainsMovingSandSources = true;

                    break;
            }

            // Set after the switch so any case can change secondsPerLevel first; numbers without a
            // case still get 3600.
            _levelTimer = ticksPerSecond * secondsPerLevel;
        }

        /// <summary>
        /// Attaches sand sources to start pipes by _platforms index, each with a colour list taken
        /// from a sand image and a colour code. The order of Add calls here sets the _sandSources
        /// indices that IsSuccess reads. The demo has no case here because CreateDemoPipe makes its
        /// sources.
        /// </summary>
        private void SetupColors()
        {
            Sprite sandSprite;

            switch (_levelNo)
            {
                case 1:

                    sandSprite = new Sprite("Sand;component/images/sand.png");
                    // The colour code passed last is the key CalculateCapturedSand looks up in the
                    // captured-sand dictionary.
                    _sandSources.Add(new SandSource(15000, _platforms[0], 16, sandSprite.GetDistinctColors(), 0, Sprite.PlatformDefaultCode));

                    break;

                case 2:

                    // _sandSources[0] is the red source on platform 1 and _sandSources[1] is the
                    // green one on platform 0, which is the reverse of the platform order.
                    sandSprite = new Sprite("Sand;component/images/red-sand.png");
                    _sandSources.Add(new SandSource(9000, _platforms[1], 16, sandSprite.GetDistinctColors(), 0, Sprite.PlatformRedCode));

                    sandSprite = new Sprite("Sand;component/images/green-sand.png");
                    _sandSources.Add(new SandSource(9000, _platforms[0], 16, sandSprite.GetDistinctColors(), 0, Sprite.PlatformGreenCode));

                    break;

                case 3:

                    sandSprite = new Sprite("Sand;component/images/sand.png");
                    _sandSources.Add(new SandSource(15000, _platforms[0], 16, sandSprite.GetDistinctColors(), 0, Sprite.PlatformDefaultCode));

                    break;

                case 4:

                    sandSprite = new Sprite("Sand;component/images/sand.png");
                    _sandSources.Add(new SandSource(21000, _platforms[0], 16, sandSprite.GetDistinctColors(), 0, Sprite.PlatformDefaultCode));

                    break;

                case 5:

                    sandSprite = new Sprite("Sand;component/images/green-sand.png");
                    // Three sources share the same first argument of 7000, each with its own
                    // colour and code.
                    _sandSources.Add(new SandSource(7000, _platforms[0], 16, sandSprite.GetDistinctColors(), 0, Sprite.PlatformGreenCode));

                    sandSprite = new Sprite("Sand;component/images/blue-sand.png");
                    _sandSources.Add(new SandSource(7000, _platforms[1], 16, sandSprite.GetDistinctColors(), 0, Sprite.PlatformBlueCode));

                    sandSprite = new Sprite("Sand;component/images/red-sand.png");
                    _sandSources.Add(new SandSource(7000, _platforms[2], 16, sandSprite.GetDistinctColors(), 0, Sprite.PlatformRedCode));

                    break;

                case 6:

                    sandSprite = new Sprite("Sand;component/images/sand.png");
                    // Both sources on this level use the same image and the default code, so
                    // CalculateCapturedSand credits the shared captured count only to the first of
                    // them.
                    _sandSources.Add(new SandSource(12000, _platforms[0], 16, sandSprite.GetDistinctColors(), 0, Sprite.PlatformDefaultCode));

                    sandSprite = new Sprite("Sand;component/images/sand.png");
                    _sandSources.Add(new SandSource(12000, _platforms[1], 16, sandSprite.GetDistinctColors(), 150, Sprite.PlatformDefaultCode));

                    break;

                case 7:

                    sandSprite = new Sprite("Sand;component/images/sand.png");
                    _sandSources.Add(new SandSource(15000, _platforms[0], 16, sandSprite.GetDistinctColors(), 0, Sprite.PlatformDefaultCode));

                    break;

                case 8:

                    sandSprite = new Sprite("Sand;component/images/green-sand.png");
                    // Source indices 0 to 4 map to platforms 1, 0, 2, 4 and 3, green and red
                    // alternating around a default-coloured centre pipe.
                    _sandSources.Add(new SandSource(4000, _platforms[1], 16, sandSprite.GetDistinctColors(), 0, Sprite.PlatformGreenCode));

                    sandSprite = new Sprite("Sand;component/images/red-sand.png");
                    _sandSources.Add(new SandSource(4000, _platforms[0], 16, sandSprite.GetDistinctColors(), 0, Sprite.PlatformRedCode));

                    sandSprite = new Sprite("Sand;component/images/sand.png");
                    _sandSources.Add(new SandSource(8000, _platforms[2], 16, sandSprite.GetDistinctColors(), 500, Sprite.PlatformDefaultCode));

                    sandSprite = new Sprite("Sand;component/images/green-sand.png");
                    _sandSources.Add(new SandSource(4000, _platforms[4], 16, sandSprite.GetDistinctColors(), 0, Sprite.PlatformGreenCode));

                    sandSprite = new Sprite("Sand;component/images/red-sand.png");
                    _sandSources.Add(new SandSource(4000, _platforms[3], 16, sandSprite.GetDistinctColors(), 0, Sprite.PlatformRedCode));

                    break;

                case 9:

                    // Two red and two green sources; each pair shares one code, so only the first
                    // of each pair is credited in CalculateCapturedSand.
                    sandSprite = new Sprite("Sand;component/images/red-sand.png");
                    _sandSources.Add(new SandSource(8000, _platforms[0], 16, sandSprite.GetDistinctColors(), 0, Sprite.PlatformRedCode));

                    sandSprite = new Sprite("Sand;component/images/red-sand.png");
                    _sandSources.Add(new SandSource(8000, _platforms[1], 16, sandSprite.GetDistinctColors(), 0, Sprite.PlatformRedCode));

                    sandSprite = new Sprite("Sand;component/images/green-sand.png");
                    _sandSources.Add(new SandSource(8000, _platforms[2], 16, sandSprite.GetDistinctColors(), 0, Sprite.PlatformGreenCode));

                    sandSprite = new Sprite("Sand;component/images/green-sand.png");
                    _sandSources.Add(new SandSource(8000, _platforms[3], 16, sandSprite.GetDistinctColors(), 0, Sprite.PlatformGreenCode));

                    break;

                case 10:

                    sandSprite = new Sprite("Sand;component/images/sand.png");
                    _sandSources.Add(new SandSource(12000, _platforms[0], 16, sandSprite.GetDistinctColors(), 0, Sprite.PlatformDefaultCode));

                    sandSprite = new Sprite("Sand;component/images/sand.png");
                    _sandSources.Add(new SandSource(12000, _platforms[1], 16, sandSprite.GetDistinctColors(), 150, Sprite.PlatformDefaultCode));

                    break;

                case 11:

                    // Platform 1 gets white sand and platform 0 gets black, with first arguments
                    // of 14000 and 13600.
                    sandSprite = new Sprite("Sand;component/images/sand-white.png");
                    _sandSources.Add(new SandSource(14000, _platforms[1], 16, sandSprite.GetDistinctColors(), 0, Sprite.PlatformWhiteCode));

                    sandSprite = new Sprite("Sand;component/images/sand-black.png");
                    _sandSources.Add(new SandSource(13600, _platforms[0], 16, sandSprite.GetDistinctColors(), 0, Sprite.PlatformBlackCode));

                    break;

                case 12:

                    sandSprite = new Sprite("Sand;component/images/sand.png");
                    _sandSources.Add(new SandSource(12000, _platforms[0], 16, sandSprite.GetDistinctColors(), 0, Sprite.PlatformDefaultCode));

                    sandSprite = new Sprite("Sand;component/images/sand.png");
                    _sandSources.Add(new SandSource(12000, _platforms[1], 16, sandSprite.GetDistinctColors(), 150, Sprite.PlatformDefaultCode));

                    break;

                case 13:
                    
                    sandSprite = new Sprite("Sand;component/images/red-sand.png");
                    _sandSources.Add(new SandSource(9000, _platforms[1], 16, sandSprite.GetDistinctColors(), 0, Sprite.PlatformRedCode));

                    sandSprite = new Sprite("Sand;component/images/green-sand.png");
                    _sandSources.Add(new SandSource(9000, _platforms[0], 16, sandSprite.GetDistinctColors(), 0, Sprite.PlatformGreenCode));

                    break;

                case 14:

                    sandSprite = new Sprite("Sand;component/images/red-sand.png");
                    _sandSources.Add(new SandSource(8000, _platforms[0], 16, sandSprite.GetDistinctColors(), 0, Sprite.PlatformRedCode));

                    sandSprite = new Sprite("Sand;component/images/green-sand.png");
                    _sandSources.Add(new SandSource(8000, _platforms[1], 16, sandSprite.GetDistinctColors(), 0, Sprite.PlatformGreenCode));

                    sandSprite = new Sprite("Sand;component/images/red-sand.png");
                    _sandSources.Add(new SandSource(8000, _platforms[2], 16, sandSprite.GetDistinctColors(), 0, Sprite.PlatformRedCode));

                    sandSprite = new Sprite("Sand;component/images/green-sand.png");
                    _sandSources.Add(new SandSource(8000, _platforms[3], 16, sandSprite.GetDistinctColors(), 0, Sprite.PlatformGreenCode));


                    break;

                case 15:

                    // Same codes as level 11, but here black is on platform 0 and white is on
                    // platform 1.
                    sandSprite = new Sprite("Sand;component/images/sand-black.png");
                    _sandSources.Add(new SandSource(10000, _platforms[0], 16, sandSprite.GetDistinctColors(), 0, Sprite.PlatformBlackCode));

                    sandSprite = new Sprite("Sand;component/images/sand-white.png");
                    _sandSources.Add(new SandSource(10000, _platforms[1], 16, sandSprite.GetDistinctColors(), 0, Sprite.PlatformWhiteCode));


                    break;
            }
        }

        /// <summary>
        /// Credits each source with the captured grains whose colour is in the source's own colour
        /// list, taken from the sand sprite's captured dictionary keyed by colour code.
        /// </summary>
        private void CalculateCapturedSand()
        {
            Dictionary<int, List<int>> dict = _sand.GetCapturedSand();
            List<int> dups = new List<int>();

            foreach (SandSource ss in _sandSources)
            {
                // The dictionary holds a list of colour values per code; a source whose code has
                // no entry gets zero below.
                if (dict.ContainsKey(ss.ColorCode))
                {
                    // dups makes only the first source with a given code walk that code's list; a
                    // later source with the same code, as on levels 6, 9, 10, 12 and 14, is not
                    // incremented.
                    if (!dups.Contains(ss.ColorCode))
                    {
                        foreach (int color in dict[ss.ColorCode])
                        {
                            // A grain counts only if its colour is one of this source's distinct
                            // colours.
                            if (ss.Colors.IndexOf(color) >= 0)
                            {
                                // Captured is added to, not reset first; LevelFinished runs this
                                // once per level because it sets IsFinished right after.
                                ss.Captured++;
                            }
                        }

                        dups.Add(ss.ColorCode);
                    }
                }
                else
                {
                    // A code missing from the dictionary means nothing of that colour was
                    // captured.
                    ss.Captured = 0;
                }
            }
        }

        /// <summary>
        /// Sums Released and Captured over the level's sources and compares the captured sum with a
        /// fixed threshold. It reads Captured as CalculateCapturedSand left it, so it is meaningful
        /// once LevelFinished has run; level numbers without a case return false and leave the
        /// Finish* values as they were.
        /// </summary>
        public bool IsSuccess()
        {
            bool result = false;

            switch (_levelNo)
            {
                case 1:

                    // For example, on level 1 the one source is built with 15000 and at least
                    // 10000 of its grains must be captured.
                    FinishTotalNeeded = 10000;
                    FinishTotalReleased = _sandSources[0].Released;
                    FinishTotalCollected = _sandSources[0].Captured;

                    if (FinishTotalCollected >= FinishTotalNeeded)
                    {
                        result = true;
                    }

                    break;

                case 2:

                    FinishTotalNeeded = 16000;
                    // The number of sources summed in each case matches how many SetupColors added
                    // for that level, here two.
                    FinishTotalReleased = _sandSources[0].Released + _sandSources[1].Released;
                    FinishTotalCollected = _sandSources[0].Captured + _sandSources[1].Captured;

                    if (FinishTotalCollected >= FinishTotalNeeded)
                    {
                        result = true;
                    }

                    break;

                case 3:

                    FinishTotalNeeded = 13000;
                    FinishTotalReleased = _sandSources[0].Released;
                    FinishTotalCollected = _sandSources[0].Captured;

                    if (FinishTotalCollected >= FinishTotalNeeded)
                    {
                        result = true;
                    }

                    break;

                case 4:

                    FinishTotalNeeded = 19500;
                    FinishTotalReleased = _sandSources[0].Released;
                    FinishTotalCollected = _sandSources[0].Captured;

                    if (FinishTotalCollected >= FinishTotalNeeded)
                    {
                        result = true;
                    }

                    break;

                case 5:

                    // Level 5 needs 20000 across three sources built with 7000 each.
                    FinishTotalNeeded = 20000;
                    FinishTotalReleased = _sandSources[0].Released + _sandSources[1].Released + _sandSources[2].Released;
                    FinishTotalCollected = _sandSources[0].Captured + _sandSources[1].Captured + _sandSources[2].Captured;

                    if (FinishTotalCollected >= FinishTotalNeeded)
                    {
                        result = true;
                    }

                    break;

                case 6:

                    FinishTotalNeeded = 23000;
                    FinishTotalReleased = _sandSources[0].Released + _sandSources[1].Released;
                    FinishTotalCollected = _sandSources[0].Captured + _sandSources[1].Captured;

                    if (FinishTotalCollected >= FinishTotalNeeded)
                    {
                        result = true;
                    }

                    break;

                case 7:

                    FinishTotalNeeded = 13000;
                    FinishTotalReleased = _sandSources[0].Released;
                    FinishTotalCollected = _sandSources[0].Captured;

                    if (FinishTotalCollected >= FinishTotalNeeded)
                    {
                        result = true;
                    }

                    break;

                case 8:

                    FinishTotalNeeded = 23500;
                    // Level 8 sums all five sources, whose first arguments add up to 24000,
                    // against 23500.
                    FinishTotalReleased = _sandSources[0].Released + _sandSources[1].Released + _sandSources[2].Released + _sandSources[3].Released + _sandSources[4].Released;
                    FinishTotalCollected = _sandSources[0].Captured + _sandSources[1].Captured + _sandSources[2].Captured + _sandSources[3].Captured + _sandSources[4].Captured;

                    if (FinishTotalCollected >= FinishTotalNeeded)
                    {
                        result = true;
                    }

                    break;

                case 9:

                    FinishTotalNeeded = 29000;
                    FinishTotalReleased = _sandSources[0].Released + _sandSources[1].Released + _sandSources[2].Released + _sandSources[3].Released;
                    FinishTotalCollected = _sandSources[0].Captured + _sandSources[1].Captured + _sandSources[2].Captured + _sandSources[3].Captured;

                    if (FinishTotalCollected >= FinishTotalNeeded)
                    {
                        result = true;
                    }

                    break;

                case 10:

                    FinishTotalNeeded = 23000;
                    FinishTotalReleased = _sandSources[0].Released + _sandSources[1].Released;
                    FinishTotalCollected = _sandSources[0].Captured + _sandSources[1].Captured;

                    if (FinishTotalCollected >= FinishTotalNeeded)
                    {
                        result = true;
                    }

                    break;

                case 11:

                    // Level 11 needs 26500 of the 14000 + 13600 given to its two sources.
                    FinishTotalNeeded = 26500;
                    FinishTotalReleased = _sandSources[0].Released + _sandSources[1].Released;
                    FinishTotalCollected = _sandSources[0].Captured + _sandSources[1].Captured;

                    if (FinishTotalCollected >= FinishTotalNeeded)
                    {
                        result = true;
                    }

                    break;

                case 12:

                    FinishTotalNeeded = 23000;
                    FinishTotalReleased = _sandSources[0].Released + _sandSources[1].Released;
                    FinishTotalCollected = _sandSources[0].Captured + _sandSources[1].Captured;

                    if (FinishTotalCollected >= FinishTotalNeeded)
                    {
                        result = true;
                    }

                    break;

                case 13:

                    FinishTotalNeeded = 17500;
                    FinishTotalReleased = _sandSources[0].Released + _sandSources[1].Released;
                    FinishTotalCollected = _sandSources[0].Captured + _sandSources[1].Captured;

                    if (FinishTotalCollected >= FinishTotalNeeded)
                    {
                        result = true;
                    }

                    break;

                case 14:

                    FinishTotalNeeded = 28500;
                    FinishTotalReleased = _sandSources[0].Released + _sandSources[1].Released + _sandSources[2].Released + _sandSources[3].Released;
                    FinishTotalCollected = _sandSources[0].Captured + _sandSources[1].Captured + _sandSources[2].Captured + _sandSources[3].Captured;

                    if (FinishTotalCollected >= FinishTotalNeeded)
                    {
                        result = true;
                    }

                    break;

                case 15:

                    // Level 15 needs 16900 across two sources built with 10000 each.
                    FinishTotalNeeded = 16900;
                    FinishTotalReleased = _sandSources[0].Released + _sandSources[1].Released;
                    FinishTotalCollected = _sandSources[0].Captured + _sandSources[1].Captured;

                    if (FinishTotalCollected >= FinishTotalNeeded)
                    {
                        result = true;
                    }

                    break;
            }

            return result;
        }

        /// <summary>
        /// Undoes Add: unhooks the fade handlers, takes the platform's shape out of the sand at its
        /// position and removes its image, list entry and underlay.
        /// </summary>
        public void Remove(Platform p)
        {
            p.Fadeout -= new GameVisualEventHandler(p_Fadeout);
            p.Fadedout -= new GameVisualEventHandler(p_Fadedout);

            _sand.Remove(p.X, p.Y, p);
            _overlay.Children.Remove(p.Image);

            _platforms.Remove(p);
            
            if(p.Underlay != null)
            {
                _underlay.Children.Remove(p.Underlay);
            }
        }

        public void Add(Platform p)
        {
            Add(p, true);
        }

        /// <summary>
        /// Registers a platform with the level. append true puts its image on top of the overlay
        /// and false puts it at the bottom.
        /// </summary>
        public void Add(Platform p, bool append)
        {
            // Read before the underlay is added, so it equals the index the platform's underlay
            // will take, if it has one.
            p.UnderlayIndex = _underlay.Children.Count;

            // Removing the handlers before adding them keeps exactly one subscription from this
            // level even if the same platform is added twice.
            p.Fadeout -= new GameVisualEventHandler(p_Fadeout);
            p.Fadedout -= new GameVisualEventHandler(p_Fadedout);

            p.Fadeout += new GameVisualEventHandler(p_Fadeout);
            p.Fadedout += new GameVisualEventHandler(p_Fadedout);

            // A platform with no image still joins _platforms and can still have an underlay.
            if (p.Image != null)
            {
                if (append)
                {
                    _overlay.Children.Add(p.Image);
                }
                else
                {
                    _overlay.Children.Insert(0, p.Image);
                }
            }

            _platforms.Add(p);

            if (p.Underlay != null)
            {
                _underlay.Children.Add(p.Underlay);
            }

            // Resets the platform, then passes it the sand sprite at once rather than waiting for
            // the next Update1Time.
            p.Reset();
            p.Update(_sand);
        }

        /// <summary>
        /// Shows an explosion and cuts a randomly chosen crater shape out of the sand and out of
        /// each destructible platform it touches. x and y are scaled by 8 and shifted by 16; for
        /// example, x = 20 gives 160 - 16 = 144.
        /// </summary>
        public void AddExplosion(double x, double y)
        {
            Explosion exp = new Explosion("images/exp", 16, 2);
            exp.x = (x * 8) - 16;
            exp.y = (y * 8) - 16;
            // The visual removes itself from the overlay through exp_RemoveElement when it raises
            // RemoveElement.
            exp.RemoveElement += new GameVisualEventHandler(exp_RemoveElement);
            exp.z = 10;

            _overlay.Children.Add(exp);

            // Next(4) + 1 is 1 to 4, picking one of four expGone images.
            int rnd = Common.Random.Next(4) + 1;

            _explosion = new Sprite("Sand;component/images/expGone_" + rnd.ToString() + ".png");
            _explosion.X = (int)exp.x;
            _explosion.Y = (int)exp.y;

            // Cuts the crater sprite out of the sand at the explosion's top-left corner.
            _sand.Remove(_explosion.X, _explosion.Y, _explosion);

            foreach (Platform p in _platforms)
            {
                // Start pipes flagged in SetupLevel are skipped here.
                if (p.IsDestructable)
                {
                    if (HitTest(p, _explosion))
                    {
                        // The crater position is passed relative to the platform's own origin,
                        // along with the sand bitmap's pixel width.
                        p.Remove(_explosion.X - p.X, _explosion.Y - p.Y, _explosion, _sand.Bitmap.PixelWidth);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the two sprite rectangles overlap. Edges use left inclusive and right
        /// exclusive. It checks each corner of s2 inside s1, then each corner of s1 inside s2, then
        /// s2's centre inside s1. For example, s1 at (0,0) 32 by 32 and s2 at (24,24) 16 by 16
        /// match on s2's top-left corner.
        /// </summary>
        private bool HitTest(Sprite s1, Sprite s2)
        {
            Rect r1 = new Rect(s1.X, s1.Y, s1.Width, s1.Height);
            Rect r2 = new Rect(s2.X, s2.Y, s2.Width, s2.Height);

            //Top Left
            if (r2.Left >= r1.Left && r2.Left < r1.Right && r2.Top >= r1.Top && r2.Top < r1.Bottom)
            {
                return true;
            }

            //Top Right
            if (r2.Right >= r1.Left && r2.Right < r1.Right && r2.Top >= r1.Top && r2.Top < r1.Bottom)
            {
                return true;
            }

            //Bottom Left
            if (r2.Left >= r1.Left && r2.Left < r1.Right && r2.Bottom >= r1.Top && r2.Bottom < r1.Bottom)
            {
                return true;
            }

            //Bottom Right
            if (r2.Right >= r1.Left && r2.Right < r1.Right && r2.Bottom >= r1.Top && r2.Bottom < r1.Bottom)
            {
                return true;
            }


            //Top Left
            if (r1.Left >= r2.Left && r1.Left < r2.Right && r1.Top >= r2.Top && r1.Top < r2.Bottom)
            {
                return true;
            }

            //Top Right
            if (r1.Right >= r2.Left && r1.Right < r2.Right && r1.Top >= r2.Top && r1.Top < r2.Bottom)
            {
                return true;
            }

            //Bottom Left
            if (r1.Left >= r2.Left && r1.Left < r2.Right && r1.Bottom >= r2.Top && r1.Bottom < r2.Bottom)
            {
                return true;
            }

            //Bottom Right
            if (r1.Right >= r2.Left && r1.Right < r2.Right && r1.Bottom >= r2.Top && r1.Bottom < r2.Bottom)
            {
                return true;
            }


            // Final check: an overlap where neither rectangle has a corner inside the other is
            // only reported here, when s2's centre lies inside s1.
            double x = s2.X + (s2.Width * 0.5);
            double y = s2.Y + (s2.Height * 0.5);

            if(x >= r1.Left && x < r1.Right && y >= r1.Top && y < r1.Bottom)
            {
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Called by an Explosion when it is done; it drops the explosion from the overlay.
        /// </summary>
        private void exp_RemoveElement(object sender, GameVisualEventArgs e)
        {
            _overlay.Children.Remove((GameVisual)sender);
        }

        /// <summary>
        /// Advances the level by one tick. Nothing runs once the level is finished or while paused.
        /// Otherwise the simulation and visuals advance, and only when interaction is enabled does
        /// it count down, release sand, and check the finish conditions.
        /// </summary>
        public void Update()
        {
            if (IsFinished)
            {
                return;
            }

            if (Common.IsPaused)
            {
                return;
            }

            // The sand and platforms step before the overlay visuals, so the overlay shows the
            // state after this step.
            Update1Time();

            // Walking backward means a visual removed from the overlay during its own Update, such
            // as a finished explosion, does not cause the next one to be skipped.
            for (int i = _overlay.Children.Count - 1; i >= 0; i--)
            {
                if (_overlay.Children[i] is GameVisual)
                {
                    ((GameVisual)_overlay.Children[i]).Update();
                }
            }

            // Numbered levels start with this flag true, so until it is cleared the countdown,
            // release and timer below do not run.
            if (Common.DisableInteraction)
            {
                return;
            }

            if (IsGameStarted)
            {
                int total = 0;
                int particles = 0;
                int release = 0;
                
                // Turns false if any source is inactive, which holds off the settle check for this
                // tick.
                bool allSourcesActive = true;

                foreach(SandSource ss in _sandSources)
                {
                    if (ss.IsActive)
                    {
                        // release holds the sources' Released totals before this tick's release
                        // call, and total holds them after, so total - release is how much
                        // Released moved this tick.
                        release += ss.Released;

                        // Numbered levels release 16 columns; the demo, numbered -1, uses the
                        // 14-column variant.
                        if (LevelNo >= 1)
                        {
                            ReleaseSand(ss);
                        }
                        else
                        {
                            ReleaseSandDemo(ss);
                        }

                        particles += ss.Particles;
                        total += ss.Released;

                        // A demo source whose Released has reached its Particles is switched off
                        // and its pipe starts fading; p_Fadedout later replaces it.
                        if(LevelNo == -1 && ss.Particles == ss.Released)
                        {
                            ss.IsEnabled = false;
                            FadeoutPlatform(ss.Owner);
                        }
                    }
                    else
                    {
                        allSourcesActive = false;
                    }
                    
                    // Every source is updated, active or not.
                    ss.Update();
                }

                if (allSourcesActive)
                {
                    // True when Released has caught up with Particles in total (particles - total
                    // <= 0) or when nothing was released this tick (total - release == 0). For
                    // example, two sources at 15000 of 15000 give 0, which passes.
                    if (particles - total <= 0 || (particles - total > 0 && total - release == 0))
                    {
                        // The countdown is restarted only while the sand is still changing or
                        // bombs remain; once both stop, _levelTimeout runs down from its last
                        // value.
                        if (_lastCollectedSandCount != CollectedSand || _lastNonCollectedSandCount != UncollectedSand || BombsRemaining > 0)
                        {
                            // 80 ticks of no change, about 1.33 seconds at the 60 ticks per second
                            // used by the timer properties.
                            _levelTimeout = 80;
                        }
                    }
                }

                if (_levelTimeout > 0)
                {
                    _levelTimeout--;
                    // This fires once, because the decrement stops at zero and the value stays 0
                    // until reset.
                    if (_levelTimeout == 0)
                    {
                        LevelFinished();
                    }
                }

                // Stored after the check so the next tick compares against this tick's counts.
                _lastCollectedSandCount = CollectedSand;
                _lastNonCollectedSandCount = UncollectedSand;

                // One tick of level time. SetupLevel starts it at 3600 ticks (5400 on level 9).
                // With the 60-ticks-per-second scale used by MillisecondsTillGameEnd, that is
                // 60000 and 90000 milliseconds.
                _levelTimer--;

                // The IsFinished check stops a second Finished event when the settle countdown
                // already ended the level this tick; on the demo LevelFinished returns at once, so
                // this runs harmlessly on every tick after zero.
                if (_levelTimer <= 0 && !IsFinished)
                {
                    LevelFinished();
                }
            }
            else
            {
                // Before the start, only the countdown moves; sources neither release nor update.
                TicksTillGameStart--;
            }
        }

        /// <summary>
        /// Starts a platform's fade by setting its timer to 1 and removes its shape from the sand
        /// at once. The null check covers calls that come after Dispose.
        /// </summary>
        private void FadeoutPlatform(Platform p)
        {
            p.FadeoutTimer = 1;
            if(_sand != null)
            {
                _sand.Remove(p.X, p.Y, p);
            }
        }

        /// <summary>
        /// Handler for a platform's Fadeout event; it runs the same steps as a fade started from
        /// Update.
        /// </summary>
        void p_Fadeout(object sender, GameVisualEventArgs e)
        {
            Platform p = (Platform)sender;

            FadeoutPlatform(p);
        }

        /// <summary>
        /// Handler for the end of a fade. A demo pipe is swapped for a new one at the next rotation
        /// position, and any other platform is just dropped from _platforms.
        /// </summary>
        void p_Fadedout(object sender, GameVisualEventArgs e)
        {
            Platform p = (Platform)sender;

            // After Dispose the lists are null; the handler unsubscribes itself and does nothing
            // more.
            if(_demoPipes == null)
            {
                p.Fadedout -= new GameVisualEventHandler(p_Fadedout);
                return;
            }

            if (_demoPipes.Contains(p))
            {
                DeleteDemoPipe(p);
                // Each deleted demo pipe is replaced by exactly one new pipe, so the three made in
                // SetupLevel stay three as long as each fade ends with this event.
                CreateDemoPipe();
            }
            else
            {
                // Only the list entry is removed here; the image stays in the overlay unless
                // something else removes it.
                _platforms.Remove(p);
            }
        }

        /// <summary>
        /// Ends a numbered level: records the remaining time, credits captured sand to sources,
        /// marks the level finished and raises Finished. The demo never finishes, so it returns
        /// before doing any of this.
        /// </summary>
        private void LevelFinished()
        {
            if(LevelNo == -1)
            {
                return;
            }

            // When the player finished early, EarlyFinishTime is left as it was set elsewhere.
            if(!EarlyFinishClicked)
            {
                EarlyFinishTime = _levelTimer;
            }

            // Must run before Finished is raised, because handlers calling IsSuccess read the
            // Captured values it sets.
            CalculateCapturedSand();
            
            // Set before the event, so Update returns at once for this level from then on.
            IsFinished = true;

            if (Finished != null)
            {
                Finished(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Adds one grain at each of the 16 column offsets 0 to 15 along the source's row, in mixed
        /// order, each with a random colour from the source's list. The colour list must not be
        /// empty: Next(0) returns 0, and index 0 of an empty list throws.
        /// </summary>
        private void ReleaseSand(SandSource source)
        {
            _sand.Add(source, source.X + 14, source.Y, source.Colors[Common.Random.Next(source.Colors.Count)]);
            _sand.Add(source, source.X + 1, source.Y, source.Colors[Common.Random.Next(source.Colors.Count)]);
            _sand.Add(source, source.X + 7, source.Y, source.Colors[Common.Random.Next(source.Colors.Count)]);
            _sand.Add(source, source.X + 2, source.Y, source.Colors[Common.Random.Next(source.Colors.Count)]);
            _sand.Add(source, source.X + 5, source.Y, source.Colors[Common.Random.Next(source.Colors.Count)]);
            _sand.Add(source, source.X + 10, source.Y, source.Colors[Common.Random.Next(source.Colors.Count)]);
            _sand.Add(source, source.X + 3, source.Y, source.Colors[Common.Random.Next(source.Colors.Count)]);
            _sand.Add(source, source.X + 11, source.Y, source.Colors[Common.Random.Next(source.Colors.Count)]);
            _sand.Add(source, source.X + 4, source.Y, source.Colors[Common.Random.Next(source.Colors.Count)]);
            _sand.Add(source, source.X + 12, source.Y, source.Colors[Common.Random.Next(source.Colors.Count)]);
            _sand.Add(source, source.X + 6, source.Y, source.Colors[Common.Random.Next(source.Colors.Count)]);
            _sand.Add(source, source.X + 0, source.Y, source.Colors[Common.Random.Next(source.Colors.Count)]);
            _sand.Add(source, source.X + 8, source.Y, source.Colors[Common.Random.Next(source.Colors.Count)]);
            _sand.Add(source, source.X + 15, source.Y, source.Colors[Common.Random.Next(source.Colors.Count)]);
            _sand.Add(source, source.X + 9, source.Y, source.Colors[Common.Random.Next(source.Colors.Count)]);
            _sand.Add(source, source.X + 13, source.Y, source.Colors[Common.Random.Next(source.Colors.Count)]);
        }

        /// <summary>
        /// Same as ReleaseSand but with 14 grains per tick, leaving out offsets 0 and 15.
        /// </summary>
        private void ReleaseSandDemo(SandSource source)
        {
            _sand.Add(source, source.X + 14, source.Y, source.Colors[Common.Random.Next(source.Colors.Count)]);
            _sand.Add(source, source.X + 1, source.Y, source.Colors[Common.Random.Next(source.Colors.Count)]);
            _sand.Add(source, source.X + 7, source.Y, source.Colors[Common.Random.Next(source.Colors.Count)]);
            _sand.Add(source, source.X + 2, source.Y, source.Colors[Common.Random.Next(source.Colors.Count)]);
            _sand.Add(source, source.X + 5, source.Y, source.Colors[Common.Random.Next(source.Colors.Count)]);
            _sand.Add(source, source.X + 10, source.Y, source.Colors[Common.Random.Next(source.Colors.Count)]);
            _sand.Add(source, source.X + 3, source.Y, source.Colors[Common.Random.Next(source.Colors.Count)]);
            _sand.Add(source, source.X + 11, source.Y, source.Colors[Common.Random.Next(source.Colors.Count)]);
            _sand.Add(source, source.X + 4, source.Y, source.Colors[Common.Random.Next(source.Colors.Count)]);
            _sand.Add(source, source.X + 12, source.Y, source.Colors[Common.Random.Next(source.Colors.Count)]);
            _sand.Add(source, source.X + 6, source.Y, source.Colors[Common.Random.Next(source.Colors.Count)]);
            _sand.Add(source, source.X + 8, source.Y, source.Colors[Common.Random.Next(source.Colors.Count)]);
            _sand.Add(source, source.X + 9, source.Y, source.Colors[Common.Random.Next(source.Colors.Count)]);
            _sand.Add(source, source.X + 13, source.Y, source.Colors[Common.Random.Next(source.Colors.Count)]);
        }

        /// <summary>
        /// One simulation step: the sand sprite updates first, then every platform updates against
        /// it.
        /// </summary>
        private void Update1Time()
        {
            _sand.Update(_sand);

            // Backward, because p_Fadedout can remove the current platform during its Update
            // without the rest being skipped; pipes that CreateDemoPipe appends land past this
            // pass and wait for the next tick.
            for (int i = _platforms.Count - 1; i >= 0; i--)
            {
                _platforms[i].Update(_sand);
            }
        }
    }
}
