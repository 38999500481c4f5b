/*
 * Builds, in code, the visual tree for one sheet row: a StackPanel holding a part preview and
 * summary, a grid of input fields for the row's values, and a cutting-tool picker. Most bindings
 * read from the row's own DataContext, while caption, tooltip and placeholder texts come from the
 * enclosing MainWindow's DataContext through WindowBinding. Converters are fetched by key from the
 * window's resources, and the row's buttons call handlers on the window itself. Build_3 reuses
 * Build_4 as the item template of the tool box, so each tool entry gets its own caption TextBlock.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using RalveTo.Core;
using RalveTo.UI.Controls;
using RalveTo.UI.ViewModels;

namespace RalveTo.UI.Views
{
	public partial class MainWindow : Window
	{
		private partial class XamlClosure_1
		{
			public static object Build_3(IServiceProvider serviceProvider)
			{
				// The casts assume the provider supplies an IRootObjectProvider whose root is the
				// MainWindow; a missing service makes the RootObject access throw, and another
				// root type fails the cast.
				var rootProvider = (IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider));
				var root = (MainWindow)rootProvider.RootObject;

				// Finds the nearest MainWindow ancestor and binds to a path under its DataContext,
				// so "OverallLabel" becomes "DataContext.OverallLabel" on the window rather than
				// on the row.
				Binding WindowBinding(string path) => new Binding("DataContext." + path)
				{
					RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(MainWindow) }
				};

				// The converter is resolved once, when the row is built; because of the "as" cast,
				// a missing key or a resource that is not an IValueConverter leaves the binding
				// with no converter.
				Binding ConvertedBinding(string path, string converterKey) => new Binding(path)
				{
					Converter = root.FindResource(converterKey) as IValueConverter
				};

				var panel = new StackPanel { Spacing = 2.0 };

				// Part preview and summary
				var summaryGrid = new Grid
				{
					ColumnDefinitions = new ColumnDefinitions("42,*"),
					Margin = new Thickness(48.0, 4.0, 0.0, 0.0)
				};
				// The preview and summary appear only while the row's MillSelected is true.
				summaryGrid.Bind(Visual.IsVisibleProperty, new Binding("MillSelected"));
				panel.Children.Add(summaryGrid);

				// The "scale(1,-1)" transform mirrors the drawing top to bottom; the large tooltip
				// preview uses the same transform so both copies look alike.
				var preview = new PartPreview
				{
					Width = 38.0,
					Height = 38.0,
					RenderTransform = TransformOperations.Parse("scale(1,-1)")
				};
				preview.Bind(PartPreview.ShapeProperty, new Binding("Shape"));
				var largePreview = new PartPreview
				{
					Width = 220.0,
					Height = 180.0,
					RenderTransform = TransformOperations.Parse("scale(1,-1)")
				};
				largePreview.Bind(PartPreview.ShapeProperty, new Binding("Shape"));
				// The tooltip holds a second, larger PartPreview bound to the same Shape, so
				// hovering the small preview shows an enlarged one.
				ToolTip.SetTip(preview, largePreview);
				summaryGrid.Children.Add(preview);

				var summaryText = new TextBlock
				{
					TextWrapping = TextWrapping.Wrap,
					VerticalAlignment = VerticalAlignment.Center
				};
				Grid.SetColumn(summaryText, 1);
				summaryText.Bind(TextBlock.TextProperty, new Binding("BottomSummary"));
				summaryGrid.Children.Add(summaryText);

				// Sheet row values
				var rowGrid = new Grid
				{
					ColumnDefinitions = new ColumnDefinitions("24,24,*,*,68,66,54,102"),
					Margin = new Thickness(0.0, 1.0, 0.0, 1.0)
				};
				// Column order in the row grid: remove, select, width, height, thickness, quantity,
				// priority, material, with widths 24, 24, *, *, 68, 66, 54, 102.
				panel.Children.Add(rowGrid);

				// The colour 0xFFD00000 is an opaque red in ARGB order.
				var removeButton = new Button
				{
					Content = "×",
					Foreground = new ImmutableSolidColorBrush(0xFFD00000u),
					FontWeight = FontWeight.Bold,
					Padding = new Thickness(0.0),
					MinWidth = 20.0
				};
				// The click is handled by the window rather than the row, so removing a row is
				// left to the window's handler.
				removeButton.Click += root.OnRemoveSheetRow;
				removeButton.Bind(ToolTip.TipProperty, WindowBinding("RemoveSheetLabel"));
				rowGrid.Children.Add(removeButton);

				var selectedBox = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
				Grid.SetColumn(selectedBox, 1);
				selectedBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected"));
				selectedBox.Bind(ToolTip.TipProperty, WindowBinding("UseSheetLabel"));
				rowGrid.Children.Add(selectedBox);

				var widthInput = new LengthInput { Margin = new Thickness(0.0, 0.0, 3.0, 0.0) };
				Grid.SetColumn(widthInput, 2);
				// Width, height, thickness and material follow IsSelected; quantity and priority stay editable
				// either way.
				widthInput.Bind(InputElement.IsEnabledProperty, new Binding("IsSelected"));
				widthInput.Classes.Add("compact");
				// Width and height use the same converter key as quantity and priority, whereas
				// thickness uses its own.
				widthInput.Bind(LengthInput.MillimetresProperty, ConvertedBinding("Width", "KeepNumericValueWhenEmpty"));
				rowGrid.Children.Add(widthInput);

				var heightInput = new LengthInput { Margin = new Thickness(0.0, 0.0, 3.0, 0.0) };
				Grid.SetColumn(heightInput, 3);
				heightInput.Bind(InputElement.IsEnabledProperty, new Binding("IsSelected"));
				heightInput.Classes.Add("compact");
				heightInput.Bind(LengthInput.MillimetresProperty, ConvertedBinding("Height", "KeepNumericValueWhenEmpty"));
				rowGrid.Children.Add(heightInput);

				var thicknessInput = new LengthInput();
				Grid.SetColumn(thicknessInput, 4);
				thicknessInput.Classes.Add("compact");
				thicknessInput.Classes.Add("decimalvalue");
				// Unlike the other numeric fields, the thickness may stay empty: PreserveNullWhenEmpty
				// passes null through, and the placeholder shows the OverallLabel text in its
				// place.
				thicknessInput.Bind(LengthInput.MillimetresProperty, ConvertedBinding("Thickness", "OptionalThickness"));
				thicknessInput.Bind(InputElement.IsEnabledProperty, new Binding("IsSelected"));
				// The thickness accepts 0 to 500 mm in steps of 0.5, so 2.5 steps up to 3.0.
				thicknessInput.MinimumMillimetres = 0m;
				thicknessInput.MaximumMillimetres = 500m;
				thicknessInput.IncrementMillimetres = 0.5m;
				thicknessInput.Margin = new Thickness(0.0, 0.0, 3.0, 0.0);
				thicknessInput.PreserveNullWhenEmpty = true;
				thicknessInput.Bind(NumericUpDown.PlaceholderTextProperty, WindowBinding("OverallLabel"));
				rowGrid.Children.Add(thicknessInput);

				var quantityInput = new AdaptiveNumericUpDown();
				Grid.SetColumn(quantityInput, 5);
				quantityInput.Classes.Add("compact");
				quantityInput.Bind(NumericUpDown.ValueProperty, ConvertedBinding("Quantity", "KeepNumericValueWhenEmpty"));
				// An emptied quantity field becomes 0 rather than null.
				quantityInput.DefaultValueWhenEmpty = 0m;
				quantityInput.Maximum = 999999m;
				quantityInput.Margin = new Thickness(0.0, 0.0, 3.0, 0.0);
				rowGrid.Children.Add(quantityInput);

				var priorityInput = new AdaptiveNumericUpDown();
				Grid.SetColumn(priorityInput, 6);
				priorityInput.Classes.Add("compact");
				// Unlike quantity, priority sets no DefaultValueWhenEmpty, and it has no right
				// margin because the material box next to it brings its own left margin of 3.
				priorityInput.Bind(NumericUpDown.ValueProperty, ConvertedBinding("Priority", "KeepNumericValueWhenEmpty"));
				// The priority is held between 1 and 999.
				priorityInput.Minimum = 1m;
				priorityInput.Maximum = 999m;
				rowGrid.Children.Add(priorityInput);

				var materialBox = new TextBox();
				Grid.SetColumn(materialBox, 7);
				materialBox.Bind(InputElement.IsEnabledProperty, new Binding("IsSelected"));
				// The material is at most 128 characters, and any trimming happens in the text box
				// before it reaches Material.
				materialBox.Bind(TextBox.TextProperty, new Binding("Material") { Mode = BindingMode.TwoWay });
				materialBox.MaxLength = 128;
				materialBox.Margin = new Thickness(3.0, 0.0, 0.0, 0.0);
				materialBox.Padding = new Thickness(3.0, 1.0, 3.0, 1.0);
				materialBox.VerticalContentAlignment = VerticalAlignment.Center;
				materialBox.Bind(TextBox.PlaceholderTextProperty, WindowBinding("OverallLabel"));
				materialBox.Bind(ToolTip.TipProperty, new Binding("MaterialHint"));
				rowGrid.Children.Add(materialBox);

				// Cutting tool selection
				var toolGrid = new Grid
				{
					ColumnDefinitions = new ColumnDefinitions("Auto,*,28"),
					Margin = new Thickness(48.0, 2.0, 0.0, 6.0)
				};
				panel.Children.Add(toolGrid);

				var toolLabel = new TextBlock
				{
					Margin = new Thickness(0.0, 0.0, 8.0, 0.0),
					VerticalAlignment = VerticalAlignment.Center
				};
				toolLabel.Bind(TextBlock.TextProperty, WindowBinding("CuttingToolLabel"));
				toolGrid.Children.Add(toolLabel);

				var toolCombo = new ComboBox();
				Grid.SetColumn(toolCombo, 1);
				toolCombo.Bind(ItemsControl.ItemsSourceProperty, new Binding("AvailableCuttingTools"));
				// TwoWay lets a choice in the box write back to SelectedCuttingTool, and a change
				// to SelectedCuttingTool in the row moves the box's selection.
				toolCombo.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedCuttingTool") { Mode = BindingMode.TwoWay });
				toolCombo.Bind(ComboBox.PlaceholderTextProperty, WindowBinding("EmptyCuttingToolLabel"));
				toolCombo.HorizontalAlignment = HorizontalAlignment.Stretch;
				toolCombo.Bind(ToolTip.TipProperty, WindowBinding("SheetCuttingToolLabel"));
				// Each item gets a fresh caption from Build_4 with the same service provider; the
				// item and scope arguments are not used, and the caption binds through the
				// DataContext the box gives each entry.
				toolCombo.ItemTemplate = new FuncDataTemplate<CuttingToolItem>((item, scope) => (Control)Build_4(serviceProvider));
				toolGrid.Children.Add(toolCombo);

				var clearToolButton = new Button
				{
					Content = "×",
					Padding = new Thickness(2.0),
					Margin = new Thickness(3.0, 0.0, 0.0, 0.0)
				};
				Grid.SetColumn(clearToolButton, 2);
				// Clearing the tool is handled by the window, and the button's tooltip reuses the
				// empty-tool text that the box shows as its placeholder.
				clearToolButton.Click += root.OnClearSheetCuttingTool;
				clearToolButton.Bind(ToolTip.TipProperty, WindowBinding("EmptyCuttingToolLabel"));
				toolGrid.Children.Add(clearToolButton);

				// Each call returns a new panel, so every row gets its own controls and bindings.
				return panel;
			}

			/// <summary>One entry of the cutting-tool box: the tool's caption (name and diameter).</summary>
			public static object Build_4(IServiceProvider serviceProvider)
			{
				var caption = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
				// "Caption" resolves against the CuttingToolItem that the combo box sets as this
				// entry's DataContext.
				caption.Bind(TextBlock.TextProperty, new Binding("Caption"));
				return caption;
			}
		}
	}
}
