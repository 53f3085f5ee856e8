/*
 * A level-select tile. Setting LevelNo rebuilds the digit bitmaps and, for -1, shows only the back
 * face. SetEnabledState switches between the digits and the lock image. Set LevelNo before
 * SetEnabledState, because the setter shows the digits without hiding the lock.
 */
namespace Sand
{
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Ink;
	using System.Windows.Media.Animation;
	using Sand.Components;

	public partial class LevelSelectItem : UserControl
	{
		private int _levelNo;
		public int LevelNo
		{
			get { return _levelNo; }
			set
			{
				_levelNo = value;

				// complete construction now we have a number
				// create bitmaps to make up the text string
				text.Children.Clear();
				// The -1 value still produces bitmaps for "-1", but they are hidden just below.
				Common.ConstructBitmapText( text, "images/", _levelNo.ToString() );

				// but not the 'locked'
				if( _levelNo == -1 )
				{
                    // With -1, the back face is the only one of the three parts left showing.
                    back.Visibility = Visibility.Visible;
                    text.Visibility = Visibility.Collapsed;
                    locked.Visibility = Visibility.Collapsed;
				}
				else
				{
                    back.Visibility = Visibility.Collapsed;
                    text.Visibility = Visibility.Visible;
				}
					
			}
		}

		public LevelSelectItem()
		{
			InitializeComponent();

            HorizontalAlignment = HorizontalAlignment.Center;
            VerticalAlignment = VerticalAlignment.Center;
		}

		public void SetEnabledState( bool state )
		{
			if( state )
			{
                text.Visibility = Visibility.Visible;
                locked.Visibility = Visibility.Collapsed;
			}
			else
			{
                text.Visibility = Visibility.Collapsed;
                locked.Visibility = Visibility.Visible;
			}

		}

	}
}
