using System;
using System.Windows;
using System.Windows.Controls;

namespace Sand.Components
{
    /// <summary>
    /// Records which part type was put where; X and Y are stored exactly as given.
    /// </summary>
    public class PlacedItem
    {
        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        public ComponentType Type { get; set; }

        /// <summary>
        /// Gets or sets the X.
        /// </summary>
        /// <value>The X.</value>
        public int X { get; set; }

        /// <summary>
        /// Gets or sets the Y.
        /// </summary>
        /// <value>The Y.</value>
        public int Y { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PlacedItem"/> class.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        public PlacedItem(ComponentType type, int x, int y)
        {
            Type = type;
            X = x;
            Y = y;
        }
    }
}
