/*
 * Lists the component kinds: plain and pipe diagonals and verticals, a pipe splitter, funnel
 * pieces and a bomb.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Resources;
using System.IO.IsolatedStorage;

namespace Sand.Components
{
    public enum ComponentType { DiagonalLeftDown, DiagonalRightDown, Vertical, PipeDiagonalLeftDown, PipeDiagonalRightDown, PipeVertical, PipeSplitter, SmallFunnel, FunnelExtension, Bomb };
}
