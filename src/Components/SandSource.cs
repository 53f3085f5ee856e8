using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;

namespace Sand.Components
{
    /// <summary>
    /// Emits sand just below its owner platform.
    /// </summary>
    public class SandSource
    {
        /// <summary>
        /// Gets the X.
        /// </summary>
        /// <value>The X.</value>
        public int X { get { return Owner.X + 8; } }

        /// <summary>
        /// Gets the Y.
        /// </summary>
        /// <value>The Y.</value>
        public int Y { get { return Owner.Y + Owner.Height; } }

        /// <summary>
        /// Gets or sets the width.
        /// </summary>
        /// <value>The width.</value>
        public int Width { get; set; }

        /// <summary>
        /// Gets or sets the colors.
        /// </summary>
        /// <value>The colors.</value>
        public List<int> Colors { get; set; }

        /// <summary>
        /// Gets or sets the particles.
        /// </summary>
        /// <value>The particles.</value>
        public int Particles { get; set; }

        /// <summary>
        /// Gets or sets the released.
        /// </summary>
        /// <value>The released.</value>
        public int Released { get; set; }

        /// <summary>
        /// Gets or sets the captured.
        /// </summary>
        /// <value>The captured.</value>
        public int Captured { get; set; }

        /// <summary>
        /// Gets or sets the start delay.
        /// </summary>
        /// <value>The start delay.</value>
        public int StartDelay { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance is active.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is active; otherwise, <c>false</c>.
        /// </value>
        public bool IsActive { get { return StartDelay <= 0 && IsEnabled; } }

        /// <summary>
        /// Gets or sets the owner.
        /// </summary>
        /// <value>The owner.</value>
        public Platform Owner { get; set; }

        /// <summary>
        /// Gets or sets the color code.
        /// </summary>
        /// <value>The color code.</value>
        public int ColorCode { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is enabled.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is enabled; otherwise, <c>false</c>.
        /// </value>
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SandSource"/> class.
        /// </summary>
        /// <param name="particles">The particles.</param>
        /// <param name="owner">The owner.</param>
        /// <param name="width">The width.</param>
        /// <param name="colors">The colors.</param>
        /// <param name="startDelay">The start delay.</param>
        /// <param name="colorCode">The color code.</param>
        public SandSource(int particles, Platform owner, int width, List<int> colors, int startDelay, int colorCode)
        {
            // Released and Captured start at zero and count against Particles.
            Width = width;
            Colors = colors;
            Released = 0;
            Captured = 0;
            Particles = particles;
            StartDelay = startDelay;
            Owner = owner;
            ColorCode = colorCode;
            IsEnabled = true;
        }

        /// <summary>
        /// Updates this instance.
        /// </summary>
        public void Update()
        {
            // The delay counts down once per Update and stops at zero; sand flows only after that,
            // and only while IsEnabled is set.
            if (StartDelay > 0)
            {
                StartDelay--;
            }
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // This clears the list that was passed in, so any other holder of the same list sees
            // it emptied.
            Colors.Clear();
            Colors = null;
        }
    }
}
