namespace Sand
{
	using System.Collections.Generic;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Documents;
	using System.Windows.Ink;
	using System.Windows.Media;
	using System.Windows.Media.Animation;
	using Components;

	public partial class Highscores : UserControl
	{
		/// <summary>
		/// False until Build finishes, so callers can tell whether the table has been filled.
		/// </summary>
		public bool Built { get; set; }

		private Brush _headerBackground;
		private SolidColorBrush _rowBackground;
		private SolidColorBrush _altRowBackground;
		private SolidColorBrush _headerForeground;
		private SolidColorBrush _rowForeground;
		private SolidColorBrush _selectedForeground;

		private int _currentCell;

		private List<Storyboard> _storyboards = new List<Storyboard>();

		public Highscores()
		{
			// Required to initialize variables
			InitializeComponent();

			// create the brushes
			_headerBackground = Application.Current.Resources[ "BlackBar" ] as Brush;
			_rowBackground = new SolidColorBrush( Color.FromArgb( 255, 211, 209, 206 ) );
			_altRowBackground = new SolidColorBrush( Color.FromArgb( 255, 233, 229, 225 ) );
			_headerForeground = new SolidColorBrush( Color.FromArgb( 255, 64, 64, 80 ) );
			_rowForeground = new SolidColorBrush( Color.FromArgb( 255, 32, 32, 32 ) );
			_selectedForeground = new SolidColorBrush( Color.FromArgb( 255, 225, 83, 83 ) );
			Built = false;
		}

		/// <summary>
		/// Simple 'Update' function called every frame.
		/// </summary>
		public void Update()
		{
		}

		/// <summary>
		/// Fill the table with content from the list
		/// </summary>
		public void Build( List<Components.Highscore> scores )
		{
			// clear any existing content, row and column definitions included
			Header.Children.Clear();
			Header.RowDefinitions.Clear();
			Header.ColumnDefinitions.Clear();
			Items.Children.Clear();
			Items.RowDefinitions.Clear();
			Items.ColumnDefinitions.Clear();
			_storyboards.Clear();

			// process each cell
			_currentCell = 0;

			// add the header elements
			AddHeader();

			// n start from 1st place
			if( scores.Count > 0 )
			{
				// add layout
				Items.ColumnDefinitions.Add( new ColumnDefinition() { Width = new GridLength( 50 ) } );
				// Columns match the header widths (50, fill, 80) so rank, name and score line up
				// with their titles.
				Items.ColumnDefinitions.Add( new ColumnDefinition() );
				Items.ColumnDefinitions.Add( new ColumnDefinition() { Width = new GridLength( 80 ) } );
			}

			// Shows at most ten places; fewer scores give fewer rows, and an empty list leaves
			// only the header.
			for ( int i = 0; i < 10 && i < scores.Count; ++i )
			{
				// Even indexes take the base colour and odd ones the alternate, so first place
				// uses the base row colour.
				AddRow( i + 1, scores[ i ], ( ( i & 1 ) == 0 ) ? _rowBackground : _altRowBackground );
			}


			Built = true;
		}

		/// <summary>
		/// Adds the header cells to the grid
		/// </summary>
		public void AddHeader()
		{
			// add some initial layout
			Header.RowDefinitions.Add( new RowDefinition() { Height = new GridLength( 22 ) } );
			Header.ColumnDefinitions.Add( new ColumnDefinition() { Width = new GridLength( 50 ) } );
			Header.ColumnDefinitions.Add( new ColumnDefinition() );
			Header.ColumnDefinitions.Add( new ColumnDefinition() { Width = new GridLength( 80 ) } );
			CreateCell( true, 0, 0, _headerBackground, new Thickness( 0, 0, 0, 1 ), "Rank", FontWeights.Bold, _headerForeground, false );
			CreateCell( true, 1, 0, _headerBackground, new Thickness( 1, 0, 0, 1 ), "Name", FontWeights.Bold, _headerForeground, false );
			CreateCell( true, 2, 0, _headerBackground, new Thickness( 1, 0, 0, 1 ), "Score", FontWeights.Bold, _headerForeground, false );
		}

		/// <summary>
		/// Adds a row of panels to the grid
		/// </summary>
		public void AddRow( int rank, Components.Highscore score, Brush background )
		{
			// set the default foreground to the default color
			SolidColorBrush foreground = _rowForeground;

			// determine if this entry matches an entry we belong to
			bool highlight = false;
			// Highlights every row whose name equals the current player's, so more than one row
			// can be bold.
			if ( score.Username == Components.Common.Username)
			{
				highlight = true;
			}

			// add rows to the grid (first as only one item, so they're not split into cells)
			Items.RowDefinitions.Add( new RowDefinition() { Height = new GridLength( 18 ) } );
			// The row just added is the last definition, so Count - 1 is its index.
			CreateCell( false, 0, Items.RowDefinitions.Count - 1, background, new Thickness( 0, 0, 0, 0 ), rank.ToString(), FontWeights.Normal, foreground, highlight );
			CreateCell( false, 1, Items.RowDefinitions.Count - 1, background, new Thickness( 1, 0, 0, 0 ), score.Username, FontWeights.Normal, foreground, highlight );
			// Scores are zero-padded to eight digits, e.g. 1234 shows as 00001234; longer scores
			// are not cut.
			CreateCell( false, 2, Items.RowDefinitions.Count - 1, background, new Thickness( 1, 0, 0, 0 ), score.Score.ToString().PadLeft(8,'0'), FontWeights.Normal, foreground, highlight );
		}

		/// <summary>
		/// Component helper function for adding text grids to cells.
		/// x and y specify the grid position, and content specifies the string to display.
		/// </summary>
		/// <param name="header">Is this addition to the header</param>
		/// <param name="x">x position of the cell</param>
		/// <param name="y">y position of the cell</param>
		/// <param name="background">brush, outline and size for the cell background</param>
		/// <param name="content">string content for the cell</param>
		/// <param name="weight">Font weight</param>
		/// <param name="foreground">Font foreground brush</param>
		public void CreateCell( bool header, int x, int y, Brush background, Thickness borderThickness, string content, FontWeight weight, Brush foreground, bool selected )
		{
			// create the highlight
			Border border = new Border();
			// Text colour comes from the application resource, not from the foreground argument.
			TextBlock textBlock = new TextBlock() { Text = content, TextAlignment = TextAlignment.Left, FontFamily = new FontFamily( "Arial" ), FontSize = 16, FontWeight = weight, VerticalAlignment = VerticalAlignment.Center, Foreground = Application.Current.Resources[ "HighscoreForeground" ] as Brush, Margin = new Thickness(4,0,4,0) };
			// Only the name column is centred; rank and score stay left aligned.
			if ( x == 1 )
				textBlock.TextAlignment = TextAlignment.Center;

			// Starts invisible; the animation built below fades it to half opacity.
			border.Opacity = 0;
			border.BorderThickness = borderThickness;
			border.BorderBrush = new SolidColorBrush( Color.FromArgb( 255, 255, 255, 255 ) );
			border.Background = background;
			border.HorizontalAlignment = HorizontalAlignment.Stretch;
			border.VerticalAlignment = VerticalAlignment.Stretch;

			// set text and grid position
			Grid.SetColumn( border, x );
			Grid.SetRow( border, y );
			Grid.SetColumn( textBlock, x );
			Grid.SetRow( textBlock, y );

			// and add to the grid, the background under the text
			( header ? Header : Items ).Children.Add( border );
			if ( header == true )
				Header.Children.Add( textBlock );
			else
				Items.Children.Add( textBlock );

			// create the animation
			DoubleAnimation da = new DoubleAnimation();
			da.From = 0;
			da.To = 0.5f;
			Storyboard.SetTarget( da, border );
			Storyboard.SetTargetProperty( da, new PropertyPath( "(UIElement.Opacity)" ) );
			Storyboard storyboard = new Storyboard();
			storyboard.Children.Add( da );
			_storyboards.Add( storyboard );
			storyboard.Begin();

			// highlight the foreground if we have to
			if ( selected == true )
				textBlock.FontWeight = FontWeights.Bold;

			// Counts every cell created, header cells included.
			++_currentCell;
		}
	}
}
