using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Collections.Generic;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Runtime.InteropServices;

namespace Sand.Components
{
    /// <summary>
    /// Class to define a single graphical element in the level
    /// </summary>
    public class GameVisual : Canvas
    {
        #region Private instance variables

        /// <summary>
        /// The collection of frames available to this visual element
        /// </summary>
        protected Canvas _main = new Canvas();

        /// <summary>
        /// Number of steps to move in the event move() method is called
        /// </summary>
        protected int MoveSteps { get; set; }

        /// <summary>
        /// Shadow image drawn behind the main element
        /// </summary>
        private Image _shadow;
        private string _extension = ".png";
        private List<System.Windows.Point> _transformedPoints = new List<Point>();
        #endregion

        #region Public accessor methods

        /// <summary>
        /// Unique string into to identify this visual element
        /// </summary>
        public string ID { get; set; }

        /// <summary>
        /// Collision points of this visual element onces it has been transformed
        /// (flipped, rotated, etc)
        /// </summary>
        public List<System.Windows.Point> TransformedPoints
        {
            get
            {
                return _transformedPoints;
            }
        }

        /// <summary>
        /// Main translation transform of this element
        /// </summary>
        public TranslateTransform TranslateTransform { get; set; }

        /// <summary>
        /// Main scale transform of this element
        /// </summary>
        public ScaleTransform ScaleTransform { get; set; }

        /// <summary>
        /// Main rotation transform of this element
        /// </summary>
        public RotateTransform RotationTransform { get; set; }

        /// <summary>
        /// Scale transform of the shadow
        /// </summary>
        public ScaleTransform ShadowScaleTransform { get; set; }

        /// <summary>
        /// Rotation transform of the shadow
        /// </summary>
        public RotateTransform ShadowRotationTransform { get; set; }

        /// <summary>
        /// Locally stored playing state of the angimation
        /// </summary>
        public PlayState PlayState { get; set; }

        /// <summary>
        /// Locally stored looping state of the animation
        /// </summary>
        public LoopState LoopState { get; set; }

        /// <summary>
        /// Collection of animation frames
        /// </summary>
        public List<int> Frames { get; set; }

        /// <summary>
        /// The current animation frame
        /// </summary>
        public int CurrentFrame { get; set; }

        /// <summary>
        /// If this element needs a shadow, this is the image to assign
        /// </summary>
        public string ShadowImage { get; set; }

        /// <summary>
        /// The calculated center point of the main element
        /// </summary>
        public System.Windows.Point Center
        {
            get
            {
                // Width and Height are NaN until bitmap_ImageOpened sets them from the first
                // loaded frame, so Center is only valid after loading.
                return new System.Windows.Point(x + (this.Width * 0.5), y + (this.Height * 0.5));
            }
        }

        /// <summary>
        /// A unqiue array index of this element
        /// </summary>
        public int Index { get; set; }


        /// <summary>
        /// Update X value of this element
        /// </summary>
        public virtual double x
        {
            get
            {
                return TranslateTransform.X;
            }
            set
            {
                // NaN values are ignored, so the position keeps its last valid value instead of
                // becoming invalid.
                if(!Double.IsNaN(value))
                {
                    this.TranslateTransform.X = value;
                    PositionUpdated();
                }
            }
        }
        /// <summary>
        /// Update Y value of this element
        /// </summary>
        public virtual double y
        {
            get
            {
                return this.TranslateTransform.Y;
            }
            set
            {
                if (!Double.IsNaN(value))
                {
                    this.TranslateTransform.Y = value;
                    PositionUpdated();
                }
            }
        }

        /// <summary>
        /// Z index of this element
        /// </summary>
        public int z
        {
            get
            {
                return Canvas.GetZIndex(this);
            }
            set
            {
                Canvas.SetZIndex(this, value);
            }
        }

        /// <summary>
        /// Rotation value (0 to 360) of this element
        /// </summary>
        public virtual double Rotation
        {
            get
            {
                return RotationTransform.Angle;
            }
            set
            {
                // The shadow's rotation follows the main rotation, keeping both images aligned.
                RotationTransform.Angle = Common.NormalizeAngle(value);
                ShadowRotationTransform.Angle = this.RotationTransform.Angle;
            }
        }

        /// <summary>
        /// Movement direction of this element
        /// </summary>
        public System.Windows.Point Direction { get; set; }

        /// <summary>
        /// Movement speed of this element
        /// </summary>
        public System.Windows.Point Speed { get; set; }

        /// <summary>
        /// Speed when rotating this element
        /// </summary>
        public double TurningSpeed { get; set; }

        /// <summary>
        /// Collision points of this unit
        /// </summary>
        public System.Windows.Point[] CollisionPoints { get; set; }

        /// <summary>
        /// Wait delay in animation
        /// </summary>
        public int Wait { get; set; }

        /// <summary>
        /// Original image string passed into the constructor
        /// </summary>
        public string OriginalImageString { get; set; }

        /// <summary>
        /// Update this element this turn
        /// </summary>
        public bool UpdateThisTurn { get; set; }

        /// <summary>
        /// Update this element this turn if no major updates
        /// </summary>
        public bool SmallUpdateThisTurn { get; set; }

        /// <summary>
        /// Offset of the shadow image
        /// </summary>
        public double ShadowOffset { get; set; }

        /// <summary>
        /// Opacity of the shadow image
        /// </summary>
        public double ShadowOpacity { get; set; }
        #endregion

        #region Event handlers

        /// <summary>
        /// Return true if the element is allowed to move
        /// </summary>
        public event GameVisualEventHandler CanElementMove;

        /// <summary>
        /// Notify caller that this element is being removed
        /// </summary>
        public event GameVisualEventHandler RemoveElement;

        #endregion

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="image">Path to the image set to use</param>
        /// <param name="ext">Extension of the file</param>
        /// <param name="count">Number of images to select</param>
        public GameVisual(string image, string ext, int count, int frameDelay)
        {
            _extension = ext;
            Construct(image, count, frameDelay);
        }

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="image">Path to the image set to use</param>
        /// <param name="count">Number of images to select</param>
        public GameVisual(string image, int count, int frameDelay)
        {
            Construct(image, count, frameDelay);
        }

        /// <summary>
        /// The order matters. ResetVisual needs _main and the play state first. The transform group
        /// must be built after the transforms are created. SetCache runs last because it depends on
        /// how many frame images were added.
        /// </summary>
        private void Construct(string image, int count, int frameDelay)
        {
            IsHitTestVisible = false;

            _main = new Canvas();
            _main.RenderTransform = new RotateTransform();
            this.Children.Add(_main);

            OriginalImageString = image;
            CollisionPoints = null;
            MoveSteps = 1;
            Frames = new List<int>();
            CurrentFrame = 0;
            PlayState = Sand.Components.PlayState.Forward;
            LoopState = Sand.Components.LoopState.PlayOnce;
            TranslateTransform = new TranslateTransform();
            ScaleTransform = new ScaleTransform();
            ShadowRotationTransform = new RotateTransform();
            RotationTransform = new RotateTransform();
            ShadowImage = string.Empty;
            Wait = 0;
            Index = 0;
            ShadowOffset = 0;

            ResetVisual(image, count, frameDelay);

            // Children apply in order: rotate, then scale, then translate, so rotation and scale
            // act around the local origin before positioning.
            TransformGroup group = new TransformGroup();
            group.Children.Add(RotationTransform);
            group.Children.Add(ScaleTransform);
            group.Children.Add(TranslateTransform);
            _main.RenderTransform = group;
            // Stays invisible until the first image reports its size; UpdateHiddenState then shows
            // it one frame later.
            _main.Opacity = 0;

            Reset();
            SetCache();
        }

        /// <summary>
        /// Reset this element to use for another time
        /// </summary>
        public virtual void Recycle()
        {
            this.CurrentFrame = 0;
            this.ScaleTransform.ScaleX = 1;
            this.ScaleTransform.ScaleY = 1;
            this.Rotation = 0;
            this.Visibility = Visibility.Visible;
            // Shows only the first child and hides the rest. Unlike ResetVisual, this keeps the
            // existing Frames list and play state.
            for (int i=0; i < _main.Children.Count; i ++)
            {
                if (i == 0) { _main.Children[i].Visibility = Visibility.Visible; }
                else { _main.Children[i].Visibility = Visibility.Collapsed; }
            }
            Reset();
        }

        public void Recycle(string image, int count, int frameDelay)
        {
            OriginalImageString = image;
            this.CurrentFrame = 0;
            this.ScaleTransform.ScaleX = 1;
            this.ScaleTransform.ScaleY = 1;
            this.Rotation = 0;
            this.Visibility = Visibility.Visible;
            ResetVisual(image, count, frameDelay);
            Reset();
        }

        /// <summary>
        /// Called when x or y update
        /// </summary>
        public virtual void PositionUpdated()
        {
        }

        /// <summary>
        /// Sets the cachemode to bitmap
        /// </summary>
        protected virtual void SetCache()
        {
            // Caching is applied only to single-image visuals; multi-frame visuals switch child
            // visibility every frame.
            if (_main.Children.Count == 1)
            {
                _main.CacheMode = new BitmapCache();
            }
        }

        /// <summary>
        /// Get center point(s) used for correct collisions
        /// </summary>
        public void GetHitTestCenters(out Point first, out Point second)
        {
            // Wide elements get hit centers at the left and right edges on the middle line; tall
            // or square ones get them at the top and bottom on the middle column.
            if (this.Width > this.Height)
            {
                first = new Point(this.x, this.y + (this.Height * 0.5));
                second = new Point(this.x + this.Width, first.Y);
            }
            else
            {
                first = new Point(this.x + (this.Width * 0.5), this.y);
                second = new Point(first.X, this.y + this.Height);
            }
        }

        /// <summary>
        /// Returns true if shadow image is set and is visible
        /// </summary>
        public bool IsShadowEnabled()
        {
            return (_shadow != null && this.Children.Contains(_shadow));
        }

        /// <summary>
        /// Set whether this element's shadow is enabled or not
        /// </summary>
        public void SetShadowEnabledState(bool state, double offset, double opacity)
        {
            // Does nothing when no ShadowImage is set. Enabling twice keeps the first shadow, so a
            // new offset or opacity is ignored until the shadow is disabled.
            if (ShadowImage.Length == 0) { return; }
            if (state == true)
            {
                if (_shadow == null)
                {
                    _shadow = new Image()
                    {
                        Source = new BitmapImage(new Uri(
                            this.ShadowImage, UriKind.Relative)),
                        Stretch = System.Windows.Media.Stretch.None,
                        Opacity = opacity
                    };
                    Canvas.SetLeft(_shadow, 2);
                    Canvas.SetTop(_shadow, offset);

                    this._shadow.RenderTransform = this.ShadowRotationTransform;

                    // Inserted at index 0 so the shadow draws beneath _main.
                    this.Children.Insert(0, this._shadow);
                }
            }
            else
            {
                if (_shadow != null)
                {
                    this.Children.Remove(_shadow);
                    _shadow = null;
                }
            }
        }

        /// <summary>
        /// Reset the visual representation of this element
        /// </summary>
        public void ResetVisual(string image, int count, int frameDelay)
        {
            _main.Children.Clear();
            Frames = new List<int>();
            CurrentFrame = 0;
            PlayState = Sand.Components.PlayState.Forward;
            LoopState = Sand.Components.LoopState.PlayOnce;
            Wait = 0;
            // An empty image name leaves no frames, and UpdateFrame then returns early.
            if (image.Length == 0) { return; }
            for (int i = 1; i <= count; i++)
            {
                // Frame files are numbered from 1, for example "ship_1.png" to "ship_3.png" for a
                // count of 3.
                Image img = AddImage(image + "_" + i.ToString() + this._extension, false);
                if (i == 1) { img.Visibility = Visibility.Visible; }
            }
            Add1TimeAnimation(count, frameDelay);
        }

        /// <summary>
        /// Creates a play-once animation from what's been set
        /// </summary>
        public void Add1TimeAnimation(int count, int frameDelay)
        {
            // Repeats each image index frameDelay times. For count 2 and delay 3 this gives
            // 0,0,0,1,1,1, so each image shows for three updates. A delay of 0 leaves Frames
            // empty.
            for (int i = 0; i < count; i++) 
            {
                for (int j = 0; j < frameDelay; j++)
                {
                    Frames.Add(i);
                }
            }
        }

        /// <summary>
        /// Reset this element for use again
        /// </summary>
        public virtual void Reset()
        {
            Direction = new Point();
            Speed = new Point();
            TurningSpeed = 1;
            UpdateThisTurn = true;
        }

        /// <summary>
        /// Called every turn that internally updates this element
        /// </summary>
        public virtual void Update()
        {
            Move();
            UpdateFrame();
        }

        public virtual void Stop()
        {
        }

        public virtual void UpdateHiddenState()
        {
            if (_initialHideCounter > 0)
            {
                _initialHideCounter--;
                if (_initialHideCounter == 0) { _main.Opacity = 1; }
            }
        }

        int _initialHideCounter = 0;

        /// <summary>
        /// Called every update to update the animation frame
        /// </summary>
        public virtual void UpdateFrame()
        {
            UpdateHiddenState();
            if (Frames.Count == 0) { return; }
            // Frames holds child indexes, not frame numbers, so each entry must be below the
            // number of children in _main.
            UIElement oldImage = _main.Children[Frames[CurrentFrame]];
            if (Wait == 0)
            {
                switch (PlayState)
                {
                    case PlayState.Forward:
                        if (CurrentFrame < Frames.Count - 1)
                        {
                            CurrentFrame++;
                        }
                        else
                        {
                            // In a play-once sequence the last frame stays shown after stopping.
                            if (LoopState == LoopState.Loop) { CurrentFrame = 0; }
                            else { PlayState = PlayState.Stopped; }
                        }
                        break;
                    case PlayState.Backward:
                        if (CurrentFrame > 0)
                        {
                            CurrentFrame--;
                        }
                        else
                        {
                            if (LoopState == LoopState.Loop) { CurrentFrame = Frames.Count - 1; }
                            else { PlayState = PlayState.Stopped; }
                        }
                        break;
                }
            }
            else
            {
                // While Wait is positive the frame is held, and each update uses one tick of the
                // wait.
                Wait--;
                if (Wait < 0) { Wait = 0; }
            }
            UIElement newImage = _main.Children[Frames[CurrentFrame]];
            if (oldImage != newImage)
            {
                oldImage.Visibility = Visibility.Collapsed;
                newImage.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Move this element
        /// </summary>
        public virtual void Move()
        {
            // Moves only when a CanElementMove handler exists. With no handler the element never
            // moves, even when Direction is set.
            if (this.Direction.X == 0 && this.Direction.Y == 0) { return; }
            GameVisualEventArgs args = new GameVisualEventArgs();

            if (this.CanElementMove != null)
            {
                // The new position is Direction times Speed for each axis; the handler may change
                // NewPosition or set Cancel.
                args.NewPosition = new Point(x + Direction.X * Speed.X, y + Direction.Y * Speed.Y);
                this.CanElementMove(this, args);
                if (args.Cancel == false)
                {
                    this.x = args.NewPosition.X;
                    this.y = args.NewPosition.Y;
                }
            }
        }
                
        public void RemoveImage(int index)
        {
            _main.Children.RemoveAt(index);
        }

        public Image AddImage(string image, bool prepend)
        {
            return AddImage(image, prepend, Visibility.Collapsed);
        }

        public Image AddImage(string image, bool prepend, Visibility visible)
        {
            BitmapImage bitmap = new BitmapImage(new Uri(image, UriKind.Relative));
            Image img = new Image()
            {
                Source = bitmap,
                Stretch = System.Windows.Media.Stretch.None,
                Visibility = visible
            };

            img.ImageFailed += new EventHandler<ExceptionRoutedEventArgs>(img_ImageFailed);
            img.ImageOpened += new EventHandler<RoutedEventArgs>(bitmap_ImageOpened);
            if (!prepend)
            {
                _main.Children.Add(img);
            }
            else { _main.Children.Insert(0, img); }
            return img;
        }

        void img_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
        }

        /// <summary>
        /// Tell the parent that this element should be destroyed
        /// </summary>
        public void Delete()
        {
            if (RemoveElement != null)
            {
                RemoveElement(this, new GameVisualEventArgs());
            }
        }

        protected virtual void OnSizeChanged()
        {
        }

        public virtual void UpdateZ()
        {
        }

        public override string ToString()
        {
            return this.ID;
        }

        public virtual void Dispose()
        {
            _transformedPoints.Clear();
            this._main.Children.Clear();
            this.Frames.Clear();
            this.CollisionPoints = null;
            this.Children.Clear();
        }

        /// <summary>
        /// Each frame image sets the element size when it finishes loading, so the last image to
        /// load decides the final size.
        /// </summary>
        private void bitmap_ImageOpened(object sender, RoutedEventArgs e)
        {
            BitmapImage source = (BitmapImage)((Image)sender).Source;
            this.Width = source.PixelWidth;
            this.Height = source.PixelHeight;
            _main.Width = source.PixelWidth;
            _main.Height = source.PixelHeight;
            if (_shadow != null)
            {
                _shadow.Width = source.PixelWidth;
                _shadow.Height = source.PixelHeight;
                _shadow.RenderTransformOrigin = new Point(0.5, 0.5);
            }
            this._main.RenderTransformOrigin = new Point(0.5, 0.5);
            this.ScaleTransform.CenterX = 0.5;
            this.ScaleTransform.CenterY = 0.5;
            OnSizeChanged();
            // The main canvas stays hidden for one more UpdateHiddenState call after loading.
            _initialHideCounter = 1;
        }
    }
}
