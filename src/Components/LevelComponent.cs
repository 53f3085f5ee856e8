using System;
using System.Windows;
using System.Windows.Controls;

namespace Sand.Components
{
    /// <summary>
    /// A part the player can place: its display data, a shape grid, and the stock still left to
    /// place.
    /// </summary>
    public class LevelComponent
    {
        /// <summary>
        /// Gets or sets the icon URL.
        /// </summary>
        /// <value>The icon URL.</value>
        public string IconURL { get; set; }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        public ComponentType Type { get; set; }

        /// <summary>
        /// Gets or sets the ID.
        /// </summary>
        /// <value>The ID.</value>
        public string ID { get; set; }

        /// <summary>
        /// Gets or sets the display name.
        /// </summary>
        /// <value>The display name.</value>
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets the width.
        /// </summary>
        /// <value>The width.</value>
        public double Width { get; set; }

        /// <summary>
        /// Gets or sets the height.
        /// </summary>
        /// <value>The height.</value>
        public double Height { get; set; }

        /// <summary>
        /// Gets the half width.
        /// </summary>
        /// <value>The half width.</value>
        public double HalfWidth { get { return Width * 0.5; } }

        /// <summary>
        /// Gets the half height.
        /// </summary>
        /// <value>The half height.</value>
        public double HalfHeight { get { return Height * 0.5; } }


        /// <summary>
        /// Gets or sets the content.
        /// </summary>
        /// <value>The content.</value>
        public GridElement[,] Content { get; set; }

        /// <summary>
        /// Gets or sets the width of the content.
        /// </summary>
        /// <value>The width of the content.</value>
        public int ContentWidth { get; set; }

        /// <summary>
        /// Gets or sets the height of the content.
        /// </summary>
        /// <value>The height of the content.</value>
        public int ContentHeight { get; set; }

        /// <summary>
        /// Gets or sets the quantity available.
        /// </summary>
        /// <value>The quantity available.</value>
        public int QuantityAvailable { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="LevelComponent"/> class.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <param name="type">The type.</param>
        /// <param name="name">The name.</param>
        /// <param name="width">The width.</param>
        /// <param name="height">The height.</param>
        /// <param name="content">The content.</param>
        public LevelComponent(string url, ComponentType type, string name, double width, double height, string content)
        {
            this.IconURL = url;
            this.Type = type;
            this.DisplayName = name;
            this.Width = width;
            this.Height = height;

            // Stock starts at zero, so it must be set after construction before the part can be
            // placed.
            this.QuantityAvailable = 0;

            /**
             * Convert content string into a grid
             */
            string[] components = content.Split(',');
            GridElement element;
            int y = 0;
            int x = 0;
            // Content is rows separated by commas. The grid is sized from the first row, so every
            // row must be that long; a longer row indexes past the array.
            ContentWidth = components[0].Length;
            ContentHeight = components.Length;
            // The grid is indexed [x, y], column first. For example "x.,.x" gives a 2 by 2 grid
            // with Object at [0,0] and [1,1].
            Content = new GridElement[components[0].Length, components.Length];
            foreach (string line in components)
            {
                // x restarts on each row while y carries on, so each comma-separated row fills one
                // y.
                x = 0;
                foreach (char item in line)
                {
                    // Only a lowercase 'x' marks a filled cell; any other character, including
                    // 'X', becomes Empty.
                    if (item == 'x')
                    {
                        element = GridElement.Object;
                    }
                    else
                    {
                        element = GridElement.Empty;
                    }
                    this.Content[x, y] = element;
                    x++;
                }
                y++;
            }
        }
    }
}
