/*
 * Wraps a piece of tool content in a Grid and lays two Target overlays over it: one shows while
 * the mouse hovers, the other marks the item as selected. Mouse enter and leave toggle the hover
 * overlay, and a left click shows the selection overlay and raises Selected. All three handlers do
 * nothing while Common.DisableInteraction is set. UpdateEnabledState reads the LevelComponent held
 * in Object to refresh the quantity text and dim the item when none is left.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace Sand.Components
{
    public class SelectorItem : Grid
    {
        public event EventHandler Selected;
        public Object Object { get; set; }

        /// <summary>
        /// Hover overlay; shown on mouse enter and collapsed on mouse leave.
        /// </summary>
        private Target _target;
        /// <summary>
        /// Selection overlay; shown on click and hidden again only by ClearSelection or by
        /// UpdateEnabledState when the item becomes disabled.
        /// </summary>
        private Target _selected;
        /// <summary>
        /// Recomputed from the component's quantity on each UpdateEnabledState call.
        /// </summary>
        private Boolean _isEnabled = true;

        public SelectorItem(UIElement content)
        {
            Children.Add(content);

            _target = new Target();
            _target.Visibility = Visibility.Collapsed;
            _target.SetImage("../images/fTarget.png");

            _selected = new Target();
            _selected.Visibility = Visibility.Collapsed;
            _selected.SetImage("../images/fSelected.png");

            // The overlays are added after the content so they render above it in the same Grid
            // cell.
            Children.Add(_target);
            Children.Add(_selected);

            this.MouseEnter += OnMouseEnter;
            this.MouseLeave += OnMouseLeave;
            this.MouseLeftButtonDown += OnMouseLeftButtonDown;
        }

        public void UpdateEnabledState()
        {
            // Precondition: the content passed to the constructor must be a Grid whose children 0,
            // 1 and 3 are an Image, an Image and a TextBlock, and Object must hold a
            // LevelComponent; otherwise the casts throw InvalidCastException.
            Grid topLevel = (Grid)this.Children[0];
            Image background = (Image)topLevel.Children[0];
            Image foreground = (Image)topLevel.Children[1];
            TextBlock text = (TextBlock)topLevel.Children[3];

            LevelComponent component = (LevelComponent)Object;
            // A quantity of zero or less disables the item; for example, quantity 0 swaps in the
            // disabled background and sets the text and foreground to half opacity.
            _isEnabled = component.QuantityAvailable > 0;
            background.Source = new BitmapImage(new Uri(_isEnabled ? "../images/tool-back.png" : "../images/tool-back-disable.png", UriKind.Relative));

            text.Text = component.QuantityAvailable.ToString();

            if (_isEnabled)
            {
                text.Opacity = 1;
                foreground.Opacity = 1;
            }
            else
            {
                text.Opacity = 0.5;
                foreground.Opacity = 0.5;
                // Both overlays are hidden so a disabled item does not keep showing hover or
                // selection.
                _target.Visibility = Visibility.Collapsed;
                _selected.Visibility = Visibility.Collapsed;
            }
        }

        public void ClearSelection()
        {
            _selected.Visibility = Visibility.Collapsed;
        }

        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!Common.DisableInteraction)
            {
                // The selection mark is shown even when nothing subscribes to Selected.
                _selected.Visibility = Visibility.Visible;
                if (Selected != null)
                {
                    Selected(this, EventArgs.Empty);
                    // Handled is set only when a subscriber exists, so otherwise the click keeps
                    // routing to parent elements.
                    e.Handled = true;
                }
            }
        }

        private void OnMouseEnter(object sender, MouseEventArgs e)
        {
            if (!Common.DisableInteraction)
            {
                _target.Visibility = Visibility.Visible;
            }
        }

        private void OnMouseLeave(object sender, MouseEventArgs e)
        {
            if (!Common.DisableInteraction)
            {
                _target.Visibility = Visibility.Collapsed;
            }
        }
    }
}
