/*
 * Builds one row of the usage table in code: seven text cells, each bound by property name to the
 * row's data context, in a border that draws only a bottom line.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using RalveTo.Dxf;
using RalveTo.Nesting;
using RalveTo.UI.Controls;
using CommunityToolkit.Mvvm.Input;
using RalveTo.UI.ViewModels;
using Avalonia.Input;
using RalveTo.Core;

namespace RalveTo.UI.Views
{
  public partial class MainWindow : Window
  {
    // One row of the usage table: a bottom-bordered grid of seven cells.
    private static Control BuildUsageRow()
    {
      var border = new Border
      {
        BorderBrush = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFD6DAE0)),
        BorderThickness = new Thickness(0, 0, 0, 1)
      };

      var grid = new Grid
      {
        ColumnDefinitions = new ColumnDefinitions("1.2*,0.8*,1.8*,0.8*,0.8*,1.5*,0.6*")
      };
      border.Child = grid;

      TextBlock AddCell(int column, string path)
      {
        var cell = new TextBlock();
        grid.Children.Add(cell);
        // Column 0 is the grid's default, so the first cell needs no setting.
        if (column > 0)
          Grid.SetColumn(cell, column);
        cell.Classes.Add("usagecell");
        // The binding has no source, so it resolves against whatever data context the row
        // inherits.
        cell.Bind(TextBlock.TextProperty, new Binding(path));
        return cell;
      }

      var nameCell = AddCell(0, "Name");
      // The cell shows Name, and hovering shows FullName.
      nameCell.Bind(ToolTip.TipProperty, new Binding("FullName"));

      AddCell(1, "Quantity");
      AddCell(2, "Dimensions");

      var placedCell = AddCell(3, "Placed");
      placedCell.FontWeight = FontWeight.SemiBold;

      AddCell(4, "Remaining");
      AddCell(5, "Material");
      AddCell(6, "Status");

      return border;
    }
  }
}
