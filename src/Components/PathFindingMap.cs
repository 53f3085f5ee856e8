using System;
using System.Windows;
using System.Windows.Controls;

namespace Sand.Components
{
    /// <summary>
    /// A fixed 33 by 33 grid whose cells each cover 16 by 16 pixels, so one side spans 528 pixels.
    /// </summary>
    public class PathFindingMap
    {
        /// <summary>
        /// Gets or sets the grid.
        /// </summary>
        /// <value>The grid.</value>
        public GridElement[,] Grid { get; set; }

        /// <summary>
        /// The cell width of each item in the pathfinding map
        /// </summary>
        public const int CellWidth = 16;

        /// <summary>
        /// The cell height of each item in the pathfinding map
        /// </summary>
        public const int CellHeight = 16;

        protected int _width;
       
        public int Width
        {
            get
            {
                return _width;
            }
        }

        protected int _height;
        
        public int Height
        {
            get
            {
                return _height;
            }
        }

        public PathFindingMap()
        {
            _width = 33;
            _height = 33;
            Grid = new GridElement[_width, _height];
        }

        public GridElement Get(int x, int y)
        {
            // Reads outside the grid report Object, so the border behaves as a wall and callers
            // need no bounds check.
            if (x < 0 || x >= _width || y < 0 || y >= _height)
            {
                return GridElement.Object;
            }
            else
            {
                return Grid[x, y];
            }
        }

        public void Set(int x, int y, GridElement content)
        {
            // Writes outside the grid are ignored.
            if (x < 0 || x >= _width || y < 0 || y >= _height)
            {
                return;
            }
            else
            {
                Grid[x, y] = content;
            }
        }
    }
}
