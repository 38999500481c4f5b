/*
 * Shows a read-only beta document with two drop-downs: one picks the document and one picks
 * Finnish or English text. A change in either drop-down reloads the text through
 * BetaLegalDocuments.Read. A grid stacks the pickers, the text and a Close button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using RalveTo.Licensing.Beta;

namespace RalveTo.UI.Views;

internal sealed class BetaLegalWindow : Window
{
    public BetaLegalWindow(bool english, BetaLegalDocument document)
    {
        Title = english ? "DrareRix — Beta documents (draft)" : "DrareRix — Betan asiakirjat (luonnos)";
        Width = 760;
        Height = 680;
        MinWidth = 440;
        MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var languages = new ComboBox
        {
            Name = "LegalLanguage",
            ItemsSource = new[] { "Suomi", "English" },
            SelectedIndex = english ? 1 : 0,
        };
        // The item order must follow the BetaLegalDocument values, because the enum becomes the
        // starting index here and Show casts the index back to the enum. The labels stay in the
        // constructor's language even when the text language changes.
        var kinds = new ComboBox
        {
            Name = "LegalDocument",
            ItemsSource = english
                ? new[] { "Trial terms", "Privacy", "Quick start" }
                : new[] { "Testiehdot", "Tietosuoja", "Pikaohje" },
            SelectedIndex = (int)document,
        };
        var text = new TextBox
        {
            Name = "LegalText",
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };

        // Index 1 of the language list means English, so the text follows that box and not the
        // constructor flag. The starting selections are set before these handlers attach, so the
        // explicit call fills the first text.
        void Show() => text.Text = BetaLegalDocuments.Read((BetaLegalDocument)kinds.SelectedIndex, languages.SelectedIndex == 1);
        languages.SelectionChanged += (_, _) => Show();
        kinds.SelectionChanged += (_, _) => Show();
        Show();

        var close = new Button
        {
            Content = english ? "Close" : "Sulje",
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        close.Click += (_, _) => Close();

        var header = new WrapPanel { Orientation = Orientation.Horizontal };
        header.Children.Add(kinds);
        header.Children.Add(languages);

        // Rows Auto,*,Auto give the text box all the height that the pickers and the Close button
        // leave over.
        var content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Thickness(18),
            RowSpacing = 12,
        };
        content.Children.Add(header);
        Grid.SetRow(text, 1);
        content.Children.Add(text);
        Grid.SetRow(close, 2);
        content.Children.Add(close);
        Content = content;
    }

    private void OnCloseClick(object? _, RoutedEventArgs __) => Close();
}
