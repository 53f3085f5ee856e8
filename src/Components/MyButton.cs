/*
 * A button kept out of tab navigation that, while focused, marks Space presses handled instead of
 * passing them to the base handler; all other keys go through unchanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Sand.Components
{
     public class MyButton : Button
     {
        public MyButton() : base()
        {
       	   base.IsTabStop = false;
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (FocusManager.GetFocusedElement() == this)
            {
                if (e.Key != Key.Space)
                {
                    base.OnKeyDown(e);
                }
                else
                {
                    // Marking Space handled stops it from reaching the base button.
                    e.Handled = true;
                }        
            }
            else
            {
                 base.OnKeyDown(e);
            }
        }             
                 
    }
}
