/*
 * Carries event data for GameVisual events: a CanElementMove handler reads the proposed
 * NewPosition and can change it or set Cancel to veto the move. ImageRow records an index span
 * within start and end bounds.
 */
using System;
using System.Windows;

namespace Sand.Components
{
    public class GameVisualEventArgs : EventArgs
    {
        public GameVisualEventArgs()
        {
            this.Cancel = false;
            NewPosition = new Point();
        }

        public GameVisualEventArgs(Point target)
            : this()
        {
            this.NewPosition = target;
        }

        public bool Cancel { get; set; }
        public Point Direction { get; set; }
        public Point NewPosition { get; set; }
    }

    public class ImageRow
    {
        public int Index { get; set; }
        public int FirstIndex { get; set; }
        public int LastIndex { get; set; }
        public int Start { get; set; }
        public int End { get; set; }

        public ImageRow(int index, int first, int last)
        {
            this.Index = index;
            this.FirstIndex = first;
            this.LastIndex = last;
        }

        public override string ToString()
        {
            // Prints the gap on each side and the span, e.g. Start 2, FirstIndex 5, LastIndex 9,
            // End 12 gives "3,3 - 4".
            return (FirstIndex - Start) + "," + (End - LastIndex) + " - " + (LastIndex - FirstIndex);
        }
    }
}
