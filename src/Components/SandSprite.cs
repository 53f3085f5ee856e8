using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Windows;

namespace Sand.Components
{
  /// <summary>
  /// A special sprite holder for generating sand effects. Note in the source code we
  /// write the directional pixel pushing in a form of (partially) unrolled loops. This
  /// is very performance specific optimization.
  /// <remarks>
  /// A SandSprite is derived from a standard sprite for easier integration with the
  /// rest of the program.
  /// </remarks>
  /// </summary>
  public class SandSprite : Sprite
  {
    /// <summary>
    /// Gets or sets the sprite of platforms over which this sand instance lives.
    /// </summary>
    public Sprite PlatformSprite { get; set; }

    /// <summary>
    /// Gets or sets the total count of all sand particles held in here.
    /// </summary>
    /// <remarks>
    /// We update this counter during the update of the sand sprite for each line
    /// we go through. So, the counting is more or less "for free"
    /// </remarks>
    public int Count { get; set; }

    /// <summary>
    /// Gets the background color.
    /// </summary>
    public Color Background
    { 
      get
      {
        return _background;
      }
    }

    /// <summary>
    /// Gets or sets an array having the count of the particles on which each platform lies.
    /// </summary>
    /// <remarks>
    /// The array is 10 long and we calculate the count for each platform. We
    /// need this information to determine whether a platform is full and thus it
    /// may move.
    /// </remarks>
    public int[] FullParticles { get; set; }

    /// <summary>
    /// Gets or sets the count particles lying on non-full platforms.
    /// </summary>
    /// <remarks>
    /// We need this information to determine whether we can still add particles over 
    /// non-full platforms. Only milestone stops adding particles then.
    /// </remarks>
    public int NonFullParticles { get; set; }

    /// <summary>
    /// The sand particles. We hold each line where sand particles lie in its own list.
    /// This way we can compress/expand the list into a continuous int array vertically.
    /// </summary>
    private List<int>[] _particles;
    private Color _background = Colors.White;
    private Color _color = Colors.Green;
    private int _height;
    private int _width;
    private int _slowTimer = 0;
    private int _maxSandTypes = 10;
    int _pixelLeft6;
    int _pixelLeft5;
    int _pixelLeft4;
    int _pixelLeft3;
    int _pixelLeft2;
    int _pixelLeft1;
    int _pixelRight6;
    int _pixelRight5;
    int _pixelRight4;
    int _pixelRight3;
    int _pixelRight2;
    int _pixelRight1;

    /// <summary>
    /// Initializes a new instance of the <see cref="Sand.Components.SandSprite"/> class.
    /// </summary>
    /// <param name="width">The page width.</param>
    /// <param name="height">The page height.</param>
    public SandSprite(int width, int height)
    {
      _particles = new List<int>[height];
      this.Bitmap = new WriteableBitmap(width, height);
      this.PlatformSprite = new Sprite(width, height);
      _height = height - 1;
      _width = width;

      for (int i = 0; i < height; i++)
      {
        _particles[i] = new List<int>(40);
      }

      this.Count = 0;
      // These are offsets to the row below: PixelWidth - n reaches n columns to the left. With a
      // width of 640, _pixelLeft1 is 639.
      _pixelLeft1 = this.Bitmap.PixelWidth - 1;
      _pixelLeft2 = this.Bitmap.PixelWidth - 2;
      _pixelLeft3 = this.Bitmap.PixelWidth - 3;
      _pixelLeft4 = this.Bitmap.PixelWidth - 4;
      _pixelLeft5 = this.Bitmap.PixelWidth - 5;
      _pixelLeft6 = this.Bitmap.PixelWidth - 6;
      // PixelWidth + n reaches the row below, n columns to the right. With a width of 640,
      // _pixelRight3 is 643.
      _pixelRight1 = this.Bitmap.PixelWidth + 1;
      _pixelRight2 = this.Bitmap.PixelWidth + 2;
      _pixelRight3 = this.Bitmap.PixelWidth + 3;
      _pixelRight4 = this.Bitmap.PixelWidth + 4;
      _pixelRight5 = this.Bitmap.PixelWidth + 5;
      _pixelRight6 = this.Bitmap.PixelWidth + 6;
    }

    /// <summary>
    /// Releases all resources used by this <see cref="Sand.Components.SandSprite"/> object.
    /// </summary>
    public override void Dispose()
    {
      base.Dispose();
      _particles = null;
      this.PlatformSprite.Dispose();
      this.FullParticles = null;
    }

    /// <summary>
    /// Setup SandSprite by clearing all pixels with a given color.
    /// </summary>
    /// <param name="count">Count of sand particles.</param>
    /// <param name="color">Color of background.</param>
    public void Setup(int count, Color color)
    {
      // Every later background comparison uses this value, so Clear must run after it is set.
      _background = Color.FromArgb(0, 0, 0, 0);
      _color = color;
      this.Clear(_background);
      // This is sized by _maxSandTypes, and every platform id used as an index must stay below it.
      this.FullParticles = new int[_maxSandTypes];
      this.PlatformSprite.Clear(Sprite.MaskColor);
    }

    /// <summary>
    /// Add particles to a SandSprite in a optimized way.
    /// As the Sand can consists of various source particles colors, we pass color to this function.
    /// </summary>
    /// <param name="source">Sand source instance.</param>
    /// <param name="x">X coordinate.</param>
    /// <param name="y">Y coordinate.</param>
    /// <param name="color">Particle color.</param>
    public void Add(SandSource source, int x, int y, int color)
    {
      //Source sand released all particles so lets wait
      if (source.Particles - source.Released <= 0)
      {
        return;
      }

      int backColor;
      // The index is row-major, x + y * width. For example, width 640, x 5, y 2 gives 1285.
      int index = x + (y * this.Bitmap.PixelWidth);

      // Packing into the same ARGB int layout as Pixels turns the colour test into a plain integer
      // compare. A pixel is only filled if it still holds the background.
      backColor = _background.A << 24 | _background.R << 16 | _background.G << 8 | _background.B; 
      if (this.Bitmap.Pixels[index] == backColor)
      {
        this.Bitmap.Pixels[index] = color;
        // Storing the index in row y's list is what makes Update visit this grain.
        _particles[y].Add(index);
        source.Released++;
      }
    }

    /// <summary>
    /// Update SandSprite based on a given PlatformSprite.
    /// We push sand particles downwards if not blocked by a platform.
    /// </summary>
    /// <param name="source">Sand source instance (not used).</param>
    public override void Update(SandSprite source)
    {
      int mask;
      int background;
      int platform;
      int i;

      mask = Sprite.MaskColor.A << 24 | Sprite.MaskColor.R << 16 | Sprite.MaskColor.G << 8 | Sprite.MaskColor.B;
      background = this.Background.A << 24 | this.Background.R << 16 | this.Background.G << 8 | this.Background.B;
      platform = Sprite.WallColor.A << 24 | Sprite.WallColor.R << 16 | Sprite.WallColor.G << 8 | Sprite.WallColor.B;

      // The timer counts 10 down to 0 and then reloads, a cycle of 11 Update calls.
      if (_slowTimer > 0)
      {
        _slowTimer--;
      }
      else
      {
        _slowTimer = 10;
      }

      // A fresh array every frame means these counts describe only this Update, so read
      // FullParticles after Update has returned.
      this.FullParticles = new int[_maxSandTypes];

      this.NonFullParticles = 0;
      this.Count = 0;
      // The second-to-last row runs first. It erases from the bitmap any grain whose cell below is
      // free, then clears its whole list, so every grain that reaches this row stops being tracked
      // in the same frame.
      this.UpdateFinalLine(_particles.Length - 2, background, mask, platform);

      // Each pass covers 16 rows, from the bottom upward, using a fixed mix of
      // UpdateLine1/2/3/4/X, so neighbouring rows spread sideways by different amounts. The last
      // pass can reach above row 0; each UpdateLine skips a negative row. Because rows are
      // processed bottom-up and a grain always moves into row lineNo + 1, which has already been
      // processed this frame, a grain moves at most one row per Update.
      for (i = _particles.Length - 3; i >= 0; i -= 16)
      {
        this.UpdateLine1(i, background, mask, platform);
        this.UpdateLineX(i - 1, background, mask, platform);
        this.UpdateLine3(i - 2, background, mask, platform);
        this.UpdateLine2(i - 3, background, mask, platform);

        this.UpdateLine4(i - 4, background, mask, platform);
        this.UpdateLine1(i - 5, background, mask, platform);
        this.UpdateLine4(i - 6, background, mask, platform);
        this.UpdateLine3(i - 7, background, mask, platform);

        this.UpdateLine2(i - 8, background, mask, platform);
        this.UpdateLine1(i - 9, background, mask, platform);
        this.UpdateLine4(i - 10, background, mask, platform);
        this.UpdateLine3(i - 11, background, mask, platform);

        this.UpdateLine2(i - 12, background, mask, platform);
        this.UpdateLine4(i - 13, background, mask, platform);
        this.UpdateLine3(i - 14, background, mask, platform);

        if (i - 15 >= 0)
        {
          this.UpdateLine2(i - 15, background, mask, platform);
        }
      }

      this.Bitmap.Invalidate();
    }

    /// <summary>
    /// Update line of SandSprite where source are higher quality of sand bits and
    /// we can push sand particles to any direction.
    /// </summary>
    /// <param name="lineNo">Line number.</param>
    /// <param name="background">Sand background color.</param>
    /// <param name="maskColor">Platform mask color.</param>
    /// <param name="platformColor">Platform color.</param>
    private void UpdateLine1(int lineNo, int background, int maskColor, int platformColor)
    {
      if (lineNo < 0)
      {
        return;
      }

      int i;
      int tempColor;
      int index2;
      int index3;
      int lineNo2 = lineNo + 1;
      // randomCount is 0..3, so Count & randomCount is never above Count and is always a valid
      // Insert position. It places moved grains among the first four entries. For example, Count 6
      // on lineNo 5 gives 6 & 1 = 0, so the grain goes to the front.
      int randomCount = lineNo & 3;
      List<int> line1 = _particles[lineNo];
      List<int> line2 = _particles[lineNo2];
      // With 255 as the mask, Count & 255 equals Count while the list holds fewer than 256
      // entries, so the grain is appended. At 300 entries it wraps to 300 & 255 = 44.
      int random2 = 255;

      // Walking the list backwards keeps RemoveAt(i) from shifting entries that have not been
      // visited yet.
      for (i = line1.Count - 1; i >= 0; i--)
      {
        int index1 = line1[i];
        // Adding PixelWidth to an index reaches the same column one row further on. That row is
        // lineNo + 1, whose list receives the moved grain.
        index2 = index1 + this.Bitmap.PixelWidth;
        // The colour is read before the source pixel is overwritten with background, so the moved
        // grain keeps its colour.
        tempColor = this.Bitmap.Pixels[index1];

        //Move sand bit one up
        if (this.Bitmap.Pixels[index2] == background)
        {
          this.Bitmap.Pixels[index1] = background;
          line1.RemoveAt(i);
          // The index goes into the next row's list, so ownership of a grain always follows the
          // row its pixel is in. If the list and the bitmap disagree, grains vanish or duplicate.
          line2.Insert(line2.Count & randomCount, index2);
          this.Bitmap.Pixels[index2] = tempColor;
          continue;
        }

        //Move sand bit left
        index2 = index1 + _pixelLeft1;
        if (this.Bitmap.Pixels[index2] == background)
        {
          this.Bitmap.Pixels[index1] = background;
          line1.RemoveAt(i);
          line2.Insert(line2.Count & random2, index2);
          this.Bitmap.Pixels[index2] = tempColor;
          continue;
        }

        //Move sand bit right
        index3 = index1 + _pixelRight1;
        if (this.Bitmap.Pixels[index3] == background)
        {
          this.Bitmap.Pixels[index1] = background;
          line1.RemoveAt(i);
          line2.Insert(line2.Count & randomCount, index3);
          this.Bitmap.Pixels[index3] = tempColor;
          continue;
        }

        // A wall at this reach stops any wider sideways search. The grain stays and is counted for
        // the platform id stored at index3 in PlatformSprite.
        if (this.Bitmap.Pixels[index2] == platformColor || this.Bitmap.Pixels[index3] == platformColor)
        {
          if (this.PlatformSprite.Bitmap.Pixels[index3] >= 0)
          {
            // Platform ids index FullParticles. BlitAndStore writes ids 0..7, which fit inside the
            // 10 entries, and negative values are skipped by the check above.
            this.FullParticles[this.PlatformSprite.Bitmap.Pixels[index3]]++;
          }
          continue;
        }

        index2 = index1 + _pixelLeft2;
        if (this.Bitmap.Pixels[index2] == background)
        {
          this.Bitmap.Pixels[index1] = background;
          line1.RemoveAt(i);
          line2.Insert(line2.Count & random2, index2);
          this.Bitmap.Pixels[index2] = tempColor;
          continue;
        }

        index3 = index1 + _pixelRight2;
        if (this.Bitmap.Pixels[index3] == background)
        {
          this.Bitmap.Pixels[index1] = background;
          line1.RemoveAt(i);
          line2.Insert(line2.Count & randomCount, index3);
          this.Bitmap.Pixels[index3] = tempColor;
          continue;
        }

        if (this.Bitmap.Pixels[index2] == platformColor || this.Bitmap.Pixels[index3] == platformColor)
        {
          if (this.PlatformSprite.Bitmap.Pixels[index3] >= 0)
          {
            this.FullParticles[this.PlatformSprite.Bitmap.Pixels[index3]]++;
          }
          continue;
        }

        index2 = index1 + _pixelLeft3;
        if (this.Bitmap.Pixels[index2] == background)
        {
          this.Bitmap.Pixels[index1] = background;
          line1.RemoveAt(i);
          line2.Insert(line2.Count & random2, index2);
          this.Bitmap.Pixels[index2] = tempColor;
          continue;
        }

        index3 = index1 + _pixelRight3;
        if (this.Bitmap.Pixels[index3] == background)
        {
          this.Bitmap.Pixels[index1] = background;
          line1.RemoveAt(i);
          line2.Insert(line2.Count & randomCount, index3);
          this.Bitmap.Pixels[index3] = tempColor;
          continue;
        }

        if (this.Bitmap.Pixels[index2] == platformColor || this.Bitmap.Pixels[index3] == platformColor)
        {
          if (this.PlatformSprite.Bitmap.Pixels[index3] >= 0)
          {
            this.FullParticles[this.PlatformSprite.Bitmap.Pixels[index3]]++;
          }
          continue;
        }

        index2 = index1 + _pixelLeft4;
        if (this.Bitmap.Pixels[index2] == background)
        {
          this.Bitmap.Pixels[index1] = background;
          line1.RemoveAt(i);
          line2.Insert(line2.Count & random2, index2);
          this.Bitmap.Pixels[index2] = tempColor;
          continue;
        }

        index3 = index1 + _pixelRight4;
        if (this.Bitmap.Pixels[index3] == background)
        {
          this.Bitmap.Pixels[index1] = background;
          line1.RemoveAt(i);
          line2.Insert(line2.Count & randomCount, index3);
          this.Bitmap.Pixels[index3] = tempColor;
          continue;
        }

        if (this.Bitmap.Pixels[index2] == platformColor || this.Bitmap.Pixels[index3] == platformColor)
        {
          if (this.PlatformSprite.Bitmap.Pixels[index3] >= 0)
          {
            this.FullParticles[this.PlatformSprite.Bitmap.Pixels[index3]]++;
          }
          continue;
        }

        index2 = index1 + _pixelLeft5;
        if (this.Bitmap.Pixels[index2] == background)
        {
          this.Bitmap.Pixels[index1] = background;
          line1.RemoveAt(i);
          line2.Insert(line2.Count & random2, index2);
          this.Bitmap.Pixels[index2] = tempColor;
          continue;
        }

        index3 = index1 + _pixelRight5;
        if (this.Bitmap.Pixels[index3] == background)
        {
          this.Bitmap.Pixels[index1] = background;
          line1.RemoveAt(i);
          line2.Insert(line2.Count & randomCount, index3);
          this.Bitmap.Pixels[index3] = tempColor;
          continue;
        }

        if (this.PlatformSprite.Bitmap.Pixels[index3] >= 0)
        {
          this.FullParticles[this.PlatformSprite.Bitmap.Pixels[index3]]++;
        }
      }

      // Only grains still in this row after the moves are added. Grains that moved were inserted
      // into a row that has already been summed.
      this.Count += line1.Count;
    }

    /// <summary>
    /// Update line of SandSprite where source are of middle quality of sand bits and
    /// we push sand particles one up or to left or right (farther when no platform is near).
    /// </summary>
    /// <param name="lineNo">Line number.</param>
    /// <param name="background">Sand background color.</param>
    /// <param name="maskColor">Platform mask color.</param>
    /// <param name="platformColor">Platform color.</param>
    private void UpdateLine2(int lineNo, int background, int maskColor, int platformColor)
    {
      if (lineNo < 0)
      {
        return;
      }

      int i;
      int tempColor;
      int index2;
      int index3;
      int lineNo2 = lineNo + 1;
      int randomCount = lineNo & 3;
      List<int> line1 = _particles[lineNo];
      List<int> line2 = _particles[lineNo2];
      int random2 = 255;

      for (i = line1.Count - 1; i >= 0; i--)
      {
        int index1 = line1[i];
        index2 = index1 + this.Bitmap.PixelWidth;
        tempColor = this.Bitmap.Pixels[index1];

        //Move sand bit one up
        if (this.Bitmap.Pixels[index2] == background)
        {
          this.Bitmap.Pixels[index1] = background;
          line1.RemoveAt(i);
          line2.Insert(line2.Count & randomCount, index2);
          this.Bitmap.Pixels[index2] = tempColor;
          continue;
        }

        // If no wall lies within 3 columns on either side in the row below, the grain may jump 4
        // columns. Walls closer by shrink the allowed reach step by step, down to 1 column.
        if (this.Bitmap.Pixels[index1 + _pixelLeft1] != platformColor &&
          this.Bitmap.Pixels[index1 + _pixelRight1] != platformColor &&
          this.Bitmap.Pixels[index1 + _pixelLeft2] != platformColor &&
          this.Bitmap.Pixels[index1 + _pixelRight2] != platformColor &&
          this.Bitmap.Pixels[index1 + _pixelLeft3] != platformColor &&
          this.Bitmap.Pixels[index1 + _pixelRight3] != platformColor)
        {
          index2 = index1 + _pixelLeft4;
          if (this.Bitmap.Pixels[index2] == background)
          {
            //Move sand bit left
            this.Bitmap.Pixels[index1] = background;
            line1.RemoveAt(i);
            line2.Insert(line2.Count & random2, index2);
            this.Bitmap.Pixels[index2] = tempColor;
            continue;
          }

          index3 = index1 + _pixelRight4;
          if (this.Bitmap.Pixels[index3] == background)
          {
            //Move sand bit right
            this.Bitmap.Pixels[index1] = background;
            line1.RemoveAt(i);
            line2.Insert(line2.Count & randomCount, index3);
            this.Bitmap.Pixels[index3] = tempColor;
            continue;
          }

          // Both far cells are taken, so the grain stays and is counted for the platform under its
          // right target.
          if (this.PlatformSprite.Bitmap.Pixels[index3] >= 0)
          {
            this.FullParticles[this.PlatformSprite.Bitmap.Pixels[index3]]++;
          }
          continue;
        }

        if (this.Bitmap.Pixels[index1 + _pixelLeft1] != platformColor &&
          this.Bitmap.Pixels[index1 + _pixelRight1] != platformColor &&
          this.Bitmap.Pixels[index1 + _pixelLeft2] != platformColor &&
          this.Bitmap.Pixels[index1 + _pixelRight2] != platformColor)
        {
          index2 = index1 + _pixelLeft3;
          if (this.Bitmap.Pixels[index2] == background)
          {
            //Move sand bit left
            this.Bitmap.Pixels[index1] = background;
            line1.RemoveAt(i);
            line2.Insert(line2.Count & random2, index2);
            this.Bitmap.Pixels[index2] = tempColor;
            continue;
          }

          index3 = index1 + _pixelRight3;
          if (this.Bitmap.Pixels[index3] == background)
          {
            //Move sand bit right
            this.Bitmap.Pixels[index1] = background;
            line1.RemoveAt(i);
            line2.Insert(line2.Count & randomCount, index3);
            this.Bitmap.Pixels[index3] = tempColor;
            continue;
          }

          if (this.PlatformSprite.Bitmap.Pixels[index3] >= 0)
          {
            this.FullParticles[this.PlatformSprite.Bitmap.Pixels[index3]]++;
          }
          continue;
        }

        if (this.Bitmap.Pixels[index1 + _pixelLeft1] != platformColor &&
          this.Bitmap.Pixels[index1 + _pixelRight1] != platformColor)
        {
          index2 = index1 + _pixelLeft2;
          if (this.Bitmap.Pixels[index2] == background)
          {
            //Move sand bit left
            this.Bitmap.Pixels[index1] = background;
            line1.RemoveAt(i);
            line2.Insert(line2.Count & random2, index2);
            this.Bitmap.Pixels[index2] = tempColor;
            continue;
          }

          index3 = index1 + _pixelRight2;
          if (this.Bitmap.Pixels[index3] == background)
          {
            //Move sand bit right
            this.Bitmap.Pixels[index1] = background;
            line1.RemoveAt(i);
            line2.Insert(line2.Count & randomCount, index3);
            this.Bitmap.Pixels[index3] = tempColor;
            continue;
          }

          if (this.PlatformSprite.Bitmap.Pixels[index3] >= 0)
          {
            this.FullParticles[this.PlatformSprite.Bitmap.Pixels[index3]]++;
          }
          continue;
        }

        index2 = index1 + _pixelLeft1;
        if (this.Bitmap.Pixels[index2] == background)
        {
          //Move sand bit left
          this.Bitmap.Pixels[index1] = background;
          line1.RemoveAt(i);
          line2.Insert(line2.Count & random2, index2);
          this.Bitmap.Pixels[index2] = tempColor;
          continue;
        }

        index3 = index1 + _pixelRight1;
        if (this.Bitmap.Pixels[index3] == background)
        {
          //Move sand bit right
          this.Bitmap.Pixels[index1] = background;
          line1.RemoveAt(i);
          line2.Insert(line2.Count & randomCount, index3);
          this.Bitmap.Pixels[index3] = tempColor;
          continue;
        }

        if (this.PlatformSprite.Bitmap.Pixels[index3] >= 0)
        {
          this.FullParticles[this.PlatformSprite.Bitmap.Pixels[index3]]++;
        }
      }

      this.Count += line1.Count;
    }

    /// <summary>
    /// Update line of SandSprite where source are of middle-low quality of sand bits and
    /// we are able to push particles down and to left/right!
    /// </summary>
    /// <param name="lineNo">Line number.</param>
    /// <param name="background">Sand background color.</param>
    /// <param name="maskColor">Platform mask color.</param>
    /// <param name="platformColor">Platform color.</param>
    private void UpdateLine3(int lineNo, int background, int maskColor, int platformColor)
    {
      if (lineNo < 0)
      {
        return;
      }

      int i;
      int tempColor;
      int index2;
      int index3;
      int lineNo2 = lineNo + 1;
      int randomCount = lineNo & 3;
      List<int> line1 = _particles[lineNo];
      List<int> line2 = _particles[lineNo2];
      int random2 = 255;

      for (i = line1.Count - 1; i >= 0; i--)
      {
        int index1 = line1[i];
        index2 = index1 + this.Bitmap.PixelWidth;
        tempColor = this.Bitmap.Pixels[index1];

        //Move sand bit one up
        if (this.Bitmap.Pixels[index2] == background)
        {
          this.Bitmap.Pixels[index1] = background;
          line1.RemoveAt(i);
          line2.Insert(line2.Count & randomCount, index2);
          this.Bitmap.Pixels[index2] = tempColor;
          continue;
        }

        if (this.Bitmap.Pixels[index1 + _pixelLeft1] != platformColor &&
          this.Bitmap.Pixels[index1 + _pixelRight1] != platformColor &&
          this.Bitmap.Pixels[index1 + _pixelLeft2] != platformColor &&
          this.Bitmap.Pixels[index1 + _pixelRight2] != platformColor)
        {
          index2 = index1 + _pixelLeft3;
          if (this.Bitmap.Pixels[index2] == background)
          {
            //Move sand bit left
            this.Bitmap.Pixels[index1] = background;
            line1.RemoveAt(i);
            line2.Insert(line2.Count & random2, index2);
            this.Bitmap.Pixels[index2] = tempColor;
            continue;
          }

          index3 = index1 + _pixelRight3;
          if (this.Bitmap.Pixels[index3] == background)
          {
            //Move sand bit right
            this.Bitmap.Pixels[index1] = background;
            line1.RemoveAt(i);
            line2.Insert(line2.Count & randomCount, index3);
            this.Bitmap.Pixels[index3] = tempColor;
            continue;
          }

          if (this.PlatformSprite.Bitmap.Pixels[index3] >= 0)
          {
            this.FullParticles[this.PlatformSprite.Bitmap.Pixels[index3]]++;
          }
          continue;
        }

        if (this.Bitmap.Pixels[index1 + _pixelLeft1] != platformColor &&
          this.Bitmap.Pixels[index1 + _pixelRight1] != platformColor)
        {
          index2 = index1 + _pixelLeft2;
          if (this.Bitmap.Pixels[index2] == background)
          {
            //Move sand bit left
            this.Bitmap.Pixels[index1] = background;
            line1.RemoveAt(i);
            line2.Insert(line2.Count & random2, index2);
            this.Bitmap.Pixels[index2] = tempColor;
            continue;
          }

          index3 = index1 + _pixelRight2;
          if (this.Bitmap.Pixels[index3] == background)
          {
            //Move sand bit right
            this.Bitmap.Pixels[index1] = background;
            line1.RemoveAt(i);
            line2.Insert(line2.Count & randomCount, index3);
            this.Bitmap.Pixels[index3] = tempColor;
            continue;
          }

          if (this.PlatformSprite.Bitmap.Pixels[index3] >= 0)
          {
            this.FullParticles[this.PlatformSprite.Bitmap.Pixels[index3]]++;
          }
          continue;
        }

        index2 = index1 + _pixelLeft1;
        if (this.Bitmap.Pixels[index2] == background)
        {
          //Move sand bit left
          this.Bitmap.Pixels[index1] = background;
          line1.RemoveAt(i);
          line2.Insert(line2.Count & random2, index2);
          this.Bitmap.Pixels[index2] = tempColor;
          continue;
        }

        index3 = index1 + _pixelRight1;
        if (this.Bitmap.Pixels[index3] == background)
        {
          //Move sand bit right
          this.Bitmap.Pixels[index1] = background;
          line1.RemoveAt(i);
          line2.Insert(line2.Count & randomCount, index3);
          this.Bitmap.Pixels[index3] = tempColor;
          continue;
        }

        if (this.PlatformSprite.Bitmap.Pixels[index3] >= 0)
        {
          this.FullParticles[this.PlatformSprite.Bitmap.Pixels[index3]]++;
        }
      }

      this.Count += line1.Count;
    }

    /// <summary>
    /// Update line of SandSprite where source are of middle-lowest quality of sand bits and
    /// we are able to push particles only to down and left/right!
    /// </summary>
    /// <param name="lineNo">Line number.</param>
    /// <param name="background">Sand background color.</param>
    /// <param name="maskColor">Platform mask color.</param>
    /// <param name="platformColor">Platform color.</param>
    private void UpdateLine4(int lineNo, int background, int maskColor, int platformColor)
    {
      if (lineNo < 0)
      {
        return;
      }

      int i;
      int tempColor;
      int index2;
      int index3;
      int lineNo2 = lineNo + 1;
      int randomCount = lineNo & 3;
      List<int> line1 = _particles[lineNo];
      List<int> line2 = _particles[lineNo2];
      int random2 = 255;

      for (i = line1.Count - 1; i >= 0; i--)
      {
        int index1 = line1[i];
        index2 = index1 + this.Bitmap.PixelWidth;
        tempColor = this.Bitmap.Pixels[index1];

        //Move sand bit one up
        if (this.Bitmap.Pixels[index2] == background)
        {
          this.Bitmap.Pixels[index1] = background;
          line1.RemoveAt(i);
          line2.Insert(line2.Count & randomCount, index2);
          this.Bitmap.Pixels[index2] = tempColor;
          continue;
        }

        index2 = index1 + _pixelLeft1;
        if (this.Bitmap.Pixels[index2] == background)
        {
          //Move sand bit left
          this.Bitmap.Pixels[index1] = background;
          line1.RemoveAt(i);
          line2.Insert(line2.Count & random2, index2);
          this.Bitmap.Pixels[index2] = tempColor;
          continue;
        }

        index3 = index1 + _pixelRight1;
        if (this.Bitmap.Pixels[index3] == background)
        {
          //Move sand bit right
          this.Bitmap.Pixels[index1] = background;
          line1.RemoveAt(i);
          line2.Insert(line2.Count & randomCount, index3);
          this.Bitmap.Pixels[index3] = tempColor;
          continue;
        }

        if (this.PlatformSprite.Bitmap.Pixels[index3] >= 0)
        {
          this.FullParticles[this.PlatformSprite.Bitmap.Pixels[index3]]++;
        }
      }

      this.Count += line1.Count;
    }

    /// <summary>
    /// Update line of SandSprite where source are of low quality of sand bits and
    /// we are able to push particles only to down and left/right (every other pixel)!
    /// </summary>
    /// <param name="lineNo">Line number.</param>
    /// <param name="background">Sand background color.</param>
    /// <param name="maskColor">Platform mask color.</param>
    /// <param name="platformColor">Platform color.</param>
    private void UpdateLineX(int lineNo, int background, int maskColor, int platformColor)
    {
      if (lineNo < 0)
      {
        return;
      }

      int i;
      int tempColor;
      int index2;
      int index3;
      int lineNo2 = lineNo + 1;
      int randomCount = lineNo & 3;
      List<int> line1 = _particles[lineNo];
      List<int> line2 = _particles[lineNo2];
      int random2 = 255;

      for (i = line1.Count - 1; i >= 0; i--)
      {
        int index1 = line1[i];
        tempColor = this.Bitmap.Pixels[index1];

        index2 = index1 + _pixelLeft1;
        // Only entries at even list positions may move left, and this variant has no straight-down
        // step. Odd entries can only go right.
        if ((i & 1) == 0 && this.Bitmap.Pixels[index2] == background)
        {
          //Move sand bit left
          this.Bitmap.Pixels[index1] = background;
          line1.RemoveAt(i);
          line2.Insert(line2.Count & random2, index2);
          this.Bitmap.Pixels[index2] = tempColor;
          continue;
        }

        index3 = index1 + _pixelRight1;
        if (this.Bitmap.Pixels[index3] == background)
        {
          //Move sand bit right
          this.Bitmap.Pixels[index1] = background;
          line1.RemoveAt(i);
          line2.Insert(line2.Count & randomCount, index3);
          this.Bitmap.Pixels[index3] = tempColor;
          continue;
        }

        if (this.PlatformSprite.Bitmap.Pixels[index3] >= 0)
        {
          this.FullParticles[this.PlatformSprite.Bitmap.Pixels[index3]]++;
        }
      }

      this.Count += line1.Count;
    }

    /// <summary>
    /// Update line of SandSprite where source are of lowest quality of sand bits and
    /// sand is permanently kept on a platform.
    /// </summary>
    /// <param name="lineNo">Line number.</param>
    /// <param name="background">Sand background color.</param>
    /// <param name="maskColor">Platform mask color.</param>
    /// <param name="platformColor">Platform color.</param>
    private void UpdateFinalLine(int lineNo, int background, int maskColor, int platformColor)
    {
      int i;
      int index1;
      bool platformcolor2;
      bool platformcolor3;
      List<int> line1 = _particles[lineNo];

      for (i = line1.Count - 1; i >= 0; i--)
      {
        index1 = line1[i] + this.Bitmap.PixelWidth;

        //Move sand bit one up
        if (this.Bitmap.Pixels[index1] == background && this.PlatformSprite.Bitmap.Pixels[index1] != platformColor)
        {
          this.Bitmap.Pixels[line1[i]] = background;
          continue;
        }

        index1 = line1[i] + this.Bitmap.PixelWidth - 1;
        platformcolor2 = (this.PlatformSprite.Bitmap.Pixels[index1] == platformColor);
        if (this.Bitmap.Pixels[index1] == background && !platformcolor2)
        {
          //Move sand bit left
          this.Bitmap.Pixels[line1[i]] = background;
          continue;
        }

        index1 = line1[i] + this.Bitmap.PixelWidth + 1;
        platformcolor3 = (this.PlatformSprite.Bitmap.Pixels[index1] == platformColor);
        if (this.Bitmap.Pixels[index1] == background && !platformcolor3)
        {
          //Move sand bit right
          this.Bitmap.Pixels[line1[i]] = background;
          continue;
        }

        // A platform next to the grain stops the search for wider gaps, so the grain stays drawn,
        // although the list is still cleared below.
        if (platformcolor2 || platformcolor3)
        {
          continue;
        }

        index1 = line1[i] + this.Bitmap.PixelWidth - 2;
        platformcolor2 = (this.PlatformSprite.Bitmap.Pixels[index1] == platformColor);
        if (this.Bitmap.Pixels[index1] == background && !platformcolor2)
        {
          //Move sand bit left
          this.Bitmap.Pixels[line1[i]] = background;
          continue;
        }

        index1 = line1[i] + this.Bitmap.PixelWidth + 2;
        platformcolor3 = (this.PlatformSprite.Bitmap.Pixels[index1] == platformColor);
        if (this.Bitmap.Pixels[index1] == background && !platformcolor3)
        {
          //Move sand bit right
          this.Bitmap.Pixels[line1[i]] = background;
          continue;
        }

        if (platformcolor2 || platformcolor3)
        {
          continue;
        }

        index1 = line1[i] + this.Bitmap.PixelWidth - 3;
        platformcolor2 = (this.PlatformSprite.Bitmap.Pixels[index1] == platformColor);
        if (this.Bitmap.Pixels[index1] == background && !platformcolor2)
        {
          //Move sand bit left
          this.Bitmap.Pixels[line1[i]] = background;
          continue;
        }

        index1 = line1[i] + this.Bitmap.PixelWidth + 3;
        platformcolor3 = (this.PlatformSprite.Bitmap.Pixels[index1] == platformColor);
        if (this.Bitmap.Pixels[index1] == background && !platformcolor3)
        {
          //Move sand bit right
          this.Bitmap.Pixels[line1[i]] = background;
          continue;
        }

        if (platformcolor2 || platformcolor3)
        {
          continue;
        }

        index1 = line1[i] + this.Bitmap.PixelWidth - 4;
        platformcolor2 = (this.PlatformSprite.Bitmap.Pixels[index1] == platformColor);
        if (this.Bitmap.Pixels[index1] == background && !platformcolor2)
        {
          //Move sand bit left
          this.Bitmap.Pixels[line1[i]] = background;
          continue;
        }

        index1 = line1[i] + this.Bitmap.PixelWidth + 4;
        platformcolor3 = (this.PlatformSprite.Bitmap.Pixels[index1] == platformColor);
        if (this.Bitmap.Pixels[index1] == background && !platformcolor3)
        {
          //Move sand bit right
          this.Bitmap.Pixels[line1[i]] = background;
        }
      }

      // Every grain in this row leaves tracking each frame. Pixels that were not erased remain
      // only in the bitmap.
      line1.Clear();
    }

    /// <summary>
    /// Gets the captured sand.
    /// </summary>
    /// <returns>All platform pixel positions stored in their platform index order.</returns>
    public Dictionary<int, List<int>> GetCapturedSand()
    {
      int i, j;
      int index = 0;
      Dictionary<int, List<int>> dict = new Dictionary<int, List<int>>();
      int background = this.Background.A << 24 | this.Background.R << 16 | this.Background.G << 8 | this.Background.B;
      int wall = WallColor.A << 24 | WallColor.R << 16 | WallColor.G << 8 | WallColor.B;

      for (j = 0; j < this.Bitmap.PixelHeight; j++)
      {
        for (i = 0; i < this.Bitmap.PixelWidth; i++)
        {
          // Only platform ids above 0 are gathered, so wall pixels, which carry id 0, are left
          // out. Each list holds the colours of the non-background pixels sharing one id.
          if (this.PlatformSprite.Bitmap.Pixels[index] > 0 && this.Bitmap.Pixels[index] != background)
          {
            if (!dict.ContainsKey(this.PlatformSprite.Bitmap.Pixels[index]))
            {
              dict.Add(this.PlatformSprite.Bitmap.Pixels[index], new List<int>());
            }
            dict[this.PlatformSprite.Bitmap.Pixels[index]].Add(this.Bitmap.Pixels[index]);
          }
          index++;
        }
      }

      return dict;
    }

    /// <summary>
    /// Blits the platform only on a sprite over an instance of SandSprite and move
    /// sand particles left/right when hitting from down!
    /// </summary>
    /// <param name="x">X position.</param>
    /// <param name="y">Y position.</param>
    /// <param name="platform">Platform to blit on a sprite over sand instance.</param>
    /// <param name="mask">Mask color.</param>
    /// <param name="nonMask">Color of blitted platform.</param>
    public void BlitPlatform(int x, int y, Platform platform, Color mask, Color nonMask)
    {
      int i, j;
      int index = 0;
      int target = y * this.Bitmap.PixelWidth + x;
      int maskColor = mask.A << 24 | mask.R << 16 | mask.G << 8 | mask.B;
      int nonMaskColor = nonMask.A << 24 | nonMask.R << 16 | nonMask.G << 8 | nonMask.B;
      int back = _background.A << 24 | _background.R << 16 | _background.G << 8 | _background.B;

      // PixelIndices is rebuilt on every blit, so it holds only the current position.
      platform.PixelIndices.Clear();

      for (j = 0; j < platform.Bitmap.PixelHeight; j++)
      {
        for (i = 0; i < platform.Bitmap.PixelWidth; i++)
        {
          if (platform.Bitmap.Pixels[index] != maskColor)
          {
            int index2 = target + i;
            // Sand in the way is pushed in the direction of DirX before the platform colour
            // overwrites the pixel.
            if (this.Bitmap.Pixels[index2] != back)
            {
              if (platform.DirX > 0)
                this.PushParticlesRight(target + this.Bitmap.PixelWidth, y, index2, back);
              else
                this.PushParticlesLeft(x, y, index2, back);
            }
            this.Bitmap.Pixels[index2] = nonMaskColor;
            platform.PixelIndices.Add(target + i);
          }
          index++;
        }
        target += this.Bitmap.PixelWidth;
        y++;
      }
    }

    /// <summary>
    /// Determines whether platform can be placed onto a sprite over given SandSprite instance.
    /// </summary>
    /// <param name="platform">Platform to check.</param>
    /// <param name="x">X coordinate.</param>
    /// <param name="y">Y coordinate.</param>
    /// <returns>
    /// True if platform can be placed onto a sprite otherwise false.
    /// </returns>
    public bool CanPlatformBePlaced(Platform platform, int x, int y)
    {
      bool canBePlaced = true;
      int i, j;
      int index = 0;
      int target = y * this.Bitmap.PixelWidth + x;
      int wall = WallColor.A << 24 | WallColor.R << 16 | WallColor.G << 8 | WallColor.B;
      int maskColor = BitmapMaskColor.A << 24 | BitmapMaskColor.R << 16 | BitmapMaskColor.G << 8 | BitmapMaskColor.B;
      int index2;
      bool finish = false;
      
      for (j = 0; j < platform.Bitmap.PixelHeight && !finish; j++)
      {
        for (i = 0; i < platform.Bitmap.PixelWidth && !finish; i++)
        {
          if (platform.Bitmap.Pixels[index] != maskColor)
          {
            index2 = target + i;
            // A platform that runs past the end of the bitmap cannot be placed.
            if (index2 >= this.Bitmap.Pixels.Length)
            {
              finish = true;
              canBePlaced = false;
              break;
            }

            // Placement is refused on a wall pixel or on any cell that already carries a platform
            // id.
            if (this.Bitmap.Pixels[index2] == wall || this.PlatformSprite.Bitmap.Pixels[index2] != 0)
            {
              canBePlaced = false;
              finish = true;
              break;
            }
          }
          index++;
        }
        target += this.Bitmap.PixelWidth;
        y++;
      }

      return canBePlaced;
    }

    /// <summary>
    /// Removes sand over a given platform on a sprite over SandSprite instance.
    /// Useful for removing active platform without sticky sand on it.
    /// </summary>
    /// <param name="x">X coordinate.</param>
    /// <param name="y">Y coordinate.</param>
    /// <param name="pixels">Platform to remove.</param>
    public void Remove(int x, int y, Sprite pixels)
    {
      int i, j;
      int index = 0;
      int target = y * this.Bitmap.PixelWidth + x;
      int back = _background.A << 24 | _background.R << 16 | _background.G << 8 | _background.B;
      int index2;
      int maskColor = BitmapMaskColor.A << 24 | BitmapMaskColor.R << 16 | BitmapMaskColor.G << 8 | BitmapMaskColor.B;

      for (j = 0; j < pixels.Bitmap.PixelHeight; j++)
      {
        for (i = 0; i < pixels.Bitmap.PixelWidth; i++)
        {
          if (pixels.Bitmap.Pixels[index] != maskColor)
          {
            index2 = target + i;

            // Only a tracked grain is dropped. After this loop the cells are background with
            // platform id 0.
            if (_particles[y].Contains(index2))
            {
              _particles[y].Remove(index2);
            }

            this.Bitmap.Pixels[index2] = back;
            this.PlatformSprite.Bitmap.Pixels[index2] = 0;
          }
          index++;
        }
        target += this.Bitmap.PixelWidth;
        y++;
      }
    }

    /// <summary>
    /// Blits the platform onto a PlatformSprite over this SandSprite instance. 
    /// The blitted pixels are stored into the bitmap of a platform.
    /// Note this method is used only once to stamp the inital empty platform!
    /// </summary>
    /// <param name="x">X position.</param>
    /// <param name="y">Y position.</param>
    /// <param name="sprite">Sprite with platform to blit.</param>
    /// <param name="mask">The mask color.</param>
    /// <param name="nonMask">The non mask color.</param>
    public void BlitAndStore(int x, int y, Sprite sprite, Color mask, Color nonMask)
    {
      int i, j;
      int index = 0;
      int target = y * this.Bitmap.PixelWidth + x;
      int maskColor = mask.A << 24 | mask.R << 16 | mask.G << 8 | mask.B;
      int pixelColor = 0;
      int sandBitColor = Sprite.BitmapSandColor.A << 24 | Sprite.BitmapSandColor.R << 16 | Sprite.BitmapSandColor.G << 8 | Sprite.BitmapSandColor.B;
      int wallColor = Sprite.BitmapWallColor.A << 24 | Sprite.BitmapWallColor.R << 16 | Sprite.BitmapWallColor.G << 8 | Sprite.BitmapWallColor.B;
      int fillColor = Sprite.BitmapFillColor.A << 24 | Sprite.BitmapFillColor.R << 16 | Sprite.BitmapFillColor.G << 8 | Sprite.BitmapFillColor.B;
      int fillRedColor = Sprite.BitmapFillRedColor.A << 24 | Sprite.BitmapFillRedColor.R << 16 | Sprite.BitmapFillRedColor.G << 8 | Sprite.BitmapFillRedColor.B;
      int fillGreenColor = Sprite.BitmapFillGreenColor.A << 24 | Sprite.BitmapFillGreenColor.R << 16 | Sprite.BitmapFillGreenColor.G << 8 | Sprite.BitmapFillGreenColor.B;
      int fillMagentaColor = Sprite.BitmapFillMagentaColor.A << 24 | Sprite.BitmapFillMagentaColor.R << 16 | Sprite.BitmapFillMagentaColor.G << 8 | Sprite.BitmapFillMagentaColor.B;
      int fillBlueColor = Sprite.BitmapFillBlueColor.A << 24 | Sprite.BitmapFillBlueColor.R << 16 | Sprite.BitmapFillBlueColor.G << 8 | Sprite.BitmapFillBlueColor.B;
      int fillBlackColor = Sprite.BitmapFillBlackColor.A << 24 | Sprite.BitmapFillBlackColor.R << 16 | Sprite.BitmapFillBlackColor.G << 8 | Sprite.BitmapFillBlackColor.B;
      int fillWhiteColor = Sprite.BitmapFillWhiteColor.A << 24 | Sprite.BitmapFillWhiteColor.R << 16 | Sprite.BitmapFillWhiteColor.G << 8 | Sprite.BitmapFillWhiteColor.B;
      int wColor = Sprite.WallColor.A << 24 | Sprite.WallColor.R << 16 | Sprite.WallColor.G << 8 | Sprite.WallColor.B;
      int back = _background.A << 24 | _background.R << 16 | _background.G << 8 | _background.B; 
      int lineNo = y;

      sprite.PixelIndices = new List<int>();
      for (j = 0; j < sprite.Bitmap.PixelHeight; j++)
      {
        for (i = 0; i < sprite.Bitmap.PixelWidth; i++)
        {
          if (sprite.Bitmap.Pixels[index] != maskColor)
          {
            int index2 = target + i;

            if (sprite.Bitmap.Pixels[index] == wallColor)
            {
              if (this.Bitmap.Pixels[index2] != back)
              {
                // A grain under a new wall pixel is removed from its row list so it is not moved
                // later.
                int idx = _particles[lineNo].IndexOf(index2);
                if (idx >= 0)
                {
                  _particles[lineNo].RemoveAt(idx);
                }
              }

              sprite.PixelIndices.Add(index2);
              // pixelColor stays 0, so wall pixels get platform id 0 and are drawn in the wall
              // colour.
              this.PlatformSprite.Bitmap.Pixels[index2] = pixelColor;
              this.Bitmap.Pixels[index2] = wColor;
            }
            else if (sprite.Bitmap.Pixels[index] == fillColor)
            {
              // Fill colours map to platform ids 1..7. These are the ids later counted in
              // FullParticles, whose 10 entries they fit.
              this.PlatformSprite.Bitmap.Pixels[index2] = Sprite.PlatformDefaultCode;
            }
            else if (sprite.Bitmap.Pixels[index] == fillRedColor)
            {
              this.PlatformSprite.Bitmap.Pixels[index2] = Sprite.PlatformRedCode;
            }
            else if (sprite.Bitmap.Pixels[index] == fillGreenColor)
            {
              this.PlatformSprite.Bitmap.Pixels[index2] = Sprite.PlatformGreenCode;
            }
            else if (sprite.Bitmap.Pixels[index] == fillBlueColor)
            {
              this.PlatformSprite.Bitmap.Pixels[index2] = Sprite.PlatformBlueCode;
            }
            else if (sprite.Bitmap.Pixels[index] == fillBlackColor)
            {
              this.PlatformSprite.Bitmap.Pixels[index2] = Sprite.PlatformBlackCode;
            }
            else if (sprite.Bitmap.Pixels[index] == fillWhiteColor)
            {
              this.PlatformSprite.Bitmap.Pixels[index2] = Sprite.PlatformWhiteCode;
            }
            else if (sprite.Bitmap.Pixels[index] == fillMagentaColor)
            {
              this.PlatformSprite.Bitmap.Pixels[index2] = Sprite.PlatformMagentaCode;
            }
            else
            {
              // Any other colour becomes a sand grain. Inserting it at a random position varies
              // the order in which grains of this row are processed.
              this.Bitmap.Pixels[index2] = sprite.Bitmap.Pixels[index];
              if (_particles[lineNo].Count > 0)
              {
                _particles[lineNo].Insert(Common.Random.Next(_particles[lineNo].Count + 1), index2);
              }
              else
              {
                _particles[lineNo].Add(index2);
              }
            }
          }
          index++;
        }
        // This steps by PlatformSprite's width, which is the same as Bitmap's, since both are
        // created from the same width.
        target += this.PlatformSprite.Bitmap.PixelWidth;
        lineNo++;
      }
    }

    /// <summary>
    /// Pushes the particles for moving platform hitting a sand from right.
    /// </summary>
    /// <param name="globalEndX">Right end of the pushed range.</param>
    /// <param name="globalY">Global Y position.</param>
    /// <param name="x">The x position.</param>
    /// <param name="background">Sand background color.</param>
    private void PushParticlesRight(int globalEndX, int globalY, int x, int background)
    {
      int i = x;
      // This finds the first background pixel to the right, or stops at the limit. Shifting then
      // runs from that gap back to x, so each grain moves into a cell that has already been
      // vacated.
      while (i < globalEndX && this.Bitmap.Pixels[i] != background)
      {
        i++;
      }

      for (; i >= x; i--)
      {
        // Only tracked grains in row globalY are shifted. The list entry is updated along with the
        // pixel, so it still points at the grain.
        int index = _particles[globalY].IndexOf(i);
        if (index >= 0)
        {
          int col = this.Bitmap.Pixels[i];
          this.Bitmap.Pixels[i + 1] = col;
          this.Bitmap.Pixels[i] = background;
          _particles[globalY][index] = i + 1;
        }
      }
    }

    /// <summary>
    /// Pushes left the particles for moving platform hitting a sand from right.
    /// </summary>
    /// <param name="globalX">Left globalX coordinate.</param>
    /// <param name="globalY">Global Y coordinate.</param>
    /// <param name="x">The x coordinate.</param>
    /// <param name="background">Sand background color.</param>
    private void PushParticlesLeft(int globalX, int globalY, int x, int background)
    {
      int i = x;
      int globalEndX = x - globalX;
      // This is the left-hand mirror: find a gap to the left, then shift each grain one column
      // left, starting from the gap.
      while (i >= globalEndX && this.Bitmap.Pixels[i] != background)
      {
        i--;
      }

      for (; i <= x; i++)
      {
        int index = _particles[globalY].IndexOf(i);
        if (index >= 0)
        {
          int col = this.Bitmap.Pixels[i];
          this.Bitmap.Pixels[i - 1] = col;
          this.Bitmap.Pixels[i] = background;
          _particles[globalY][index] = i - 1;
        }
      }
    }
  }
}
