/*
 * Provides a fixed 71 by 86 Grid that shows a single image, used by SelectorItem for its hover and
 * selection overlays. SetImage loads the image from a relative URI at its natural size and
 * replaces whatever the grid held before.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;


namespace Sand.Components
{
    public class Target : Grid
    {
        public Target()
            : base()
        {
            Width = 71;
            Height = 86;
        }
        public void SetImage(string url)
        {
            BitmapImage image = new BitmapImage(new Uri(url, UriKind.Relative));
            Image target = new Image() { Source = image, Stretch = Stretch.None };
            // Clearing first keeps at most one image child however often SetImage is called.
            this.Children.Clear();
            this.Children.Add(target);
        }
    }
}
