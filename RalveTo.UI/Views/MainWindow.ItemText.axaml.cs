/*
 * Builds a TextBlock that displays an item's Name, resolved through data binding rather than read
 * once.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using RalveTo.UI.ViewModels;

namespace RalveTo.UI.Views
{
    public partial class MainWindow : Window
    {
        private static Control BuildItemText(object data, INameScope scope)
        {
            var textBlock = new TextBlock();
            // The path resolves against the TextBlock's inherited DataContext, so the text follows
            // later changes to Name.
            textBlock.Bind(TextBlock.TextProperty, new Binding("Name"));
            return textBlock;
        }
    }
}
