/*
 * Builds in code the items panel and the per-channel item template for a channel list.
 * BuildChannelGridPanel returns a two-column UniformGrid, and BuildChannelTile returns one tile
 * column per channel. BuildChannelTile's bindings resolve against each item's data context.
 * BuildChannelTile reaches the owning MainWindow through the root object provider, and uses that
 * window both for theme resource lookups and for the pointer handlers it wires to each tile.
 * Resources are read once, when the item is built.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
namespace OvrPager.Desktop.Views;

public partial class MainWindow : Window
{
	private sealed partial class ChannelTemplates
	{
		public static object BuildChannelGridPanel(IServiceProvider serviceProvider)
		{
			UniformGrid uniformGrid = new UniformGrid();
			// Template priority lets a style or a local value on the grid override the two-column
			// setting.
			uniformGrid.SetValue(UniformGrid.ColumnsProperty, 2, BindingPriority.Template);
			return uniformGrid;
		}

		public static object BuildChannelTile(IServiceProvider serviceProvider)
		{
			// The cast throws unless the root object is a MainWindow.
			MainWindow root = (MainWindow)((IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!).RootObject;

			// Each cell takes 156 plus 6 on each side, so 168 wide, leaving room for the 132 tile
			// area and a wrapped name.
			StackPanel stackPanel = new StackPanel
			{
				Width = 156.0,
				Margin = new Thickness(6.0, 6.0, 6.0, 6.0),
				Spacing = 6.0
			};

			Grid grid = new Grid
			{
				Width = 132.0,
				Height = 132.0,
				HorizontalAlignment = HorizontalAlignment.Center
			};
			stackPanel.Children.Add(grid);

			// Added first so it draws behind the tile. At 132 against the tile's 116, there is an
			// 8 gap on each side for the 5-thick stroke.
			Ellipse ellipse = new Ellipse
			{
				Width = 132.0,
				Height = 132.0,
				Stroke = Resource<IBrush>(root, "Red"),
				StrokeThickness = 5.0
			};
			ellipse.Bind(Visual.IsVisibleProperty, new Binding("IsRecording"));
			grid.Children.Add(ellipse);

			Border border = new Border
			{
				Width = 116.0,
				Height = 116.0,
				CornerRadius = new CornerRadius(58.0, 58.0, 58.0, 58.0),
				Background = new ImmutableSolidColorBrush(Color.Parse("#FF4A3A12"))
			};
			border.Classes.Add("bigtile");
			border.Classes.Add("channeltile");
			// The tile carries the "selected" class only while the item's IsActive is true.
			border.BindClass("selected", new Binding("IsActive"), null);
			// Release and capture loss both go to window handlers, so the window sees the press
			// end either way.
			border.PointerPressed += root.Channel_PointerPressed;
			border.PointerReleased += root.Channel_PointerReleased;
			border.PointerCaptureLost += root.Channel_PointerCaptureLost;
			grid.Children.Add(border);

			TextBlock textBlock = new TextBlock
			{
				Text = "#",
				Foreground = Resource<IBrush>(root, "Yellow"),
				FontFamily = Resource<FontFamily>(root, "PixelFont"),
				FontSize = 40.0,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center
			};
			border.Child = textBlock;

			Border recordBorder = new Border
			{
				VerticalAlignment = VerticalAlignment.Bottom,
				HorizontalAlignment = HorizontalAlignment.Center,
				Margin = new Thickness(0.0, 0.0, 0.0, -7.0),
				Background = Resource<IBrush>(root, "RedDk"),
				BorderBrush = Resource<IBrush>(root, "Red"),
				BorderThickness = new Thickness(1.0, 1.0, 1.0, 1.0),
				CornerRadius = new CornerRadius(3.0, 3.0, 3.0, 3.0),
				Padding = new Thickness(7.0, 3.0, 7.0, 3.0)
			};
			recordBorder.Bind(Visual.IsVisibleProperty, new Binding("IsRecording"));
			grid.Children.Add(recordBorder);

			TextBlock recordText = new TextBlock
			{
				Foreground = Resource<IBrush>(root, "Cream"),
				FontFamily = Resource<FontFamily>(root, "PixelFont"),
				FontSize = 8.0
			};
			recordText.Bind(TextBlock.TextProperty, new Binding("RecordLabel"));
			recordBorder.Child = recordText;

			TextBlock nameText = new TextBlock
			{
				Foreground = Resource<IBrush>(root, "Cream"),
				FontFamily = Resource<FontFamily>(root, "PixelFont"),
				FontSize = 10.0,
				HorizontalAlignment = HorizontalAlignment.Center,
				TextAlignment = TextAlignment.Center,
				TextWrapping = TextWrapping.Wrap
			};
			// A Name of "Ops" shows as "# Ops".
			nameText.Bind(TextBlock.TextProperty, new Binding("Name") { StringFormat = "# {0}" });
			stackPanel.Children.Add(nameText);

			TextBlock subtitleText = new TextBlock
			{
				FontSize = 11.0,
				HorizontalAlignment = HorizontalAlignment.Center
			};
			subtitleText.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
			subtitleText.Classes.Add("muted");
			stackPanel.Children.Add(subtitleText);

			return stackPanel;
		}

		private static T? Resource<T>(MainWindow root, string key) where T : class
		{
			// Returns null when the key is not found or the value is not a T.
			return root.FindResource(key) as T;
		}
	}
}
