/*
 * Asks which nesting export files to write and, for DXF, whether sheets go to separate files or
 * one combined file, starting from the preferences that NestingExportPreferences.Load returns. The
 * dialog closes with one of three results: a NestingExportChoice built from the radio buttons, a
 * fixed common-line choice, or null on cancel. A caller awaiting the dialog gets that value as its
 * result. The DXF layout group is hidden whenever PDF alone is selected.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using RalveTo.UI.Export;
using RalveTo.UI.Localization;

namespace RalveTo.UI.Views;

/// <summary>
/// ToolCentres is set only by the common-line button; the confirm button leaves it false.
/// </summary>
internal sealed record NestingExportChoice(NestingExportOptions Options, bool ToolCentres = false);

internal sealed class NestingExportDialog : Window
{
    public NestingExportDialog(bool hasCommonLines = false)
    {
        Title = UiText.Current["ExportDialogTitle"];
        CanResize = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        MinWidth = 580;

        // Each radio button starts checked only when the loaded preference equals its value; if no
        // value matches, no button in that group is checked.
        var current = NestingExportPreferences.Load(null);
        var dxf = new RadioButton
        {
            Content = "DXF",
            GroupName = "ExportFiles",
            IsChecked = current.Files == NestingExportFiles.Dxf,
        };
        var pdf = new RadioButton
        {
            Content = UiText.Current["ExportPdfProductionReport"],
            GroupName = "ExportFiles",
            IsChecked = current.Files == NestingExportFiles.Pdf,
        };
        var both = new RadioButton
        {
            Content = UiText.Current["ExportDxfAndPdf"],
            GroupName = "ExportFiles",
            IsChecked = current.Files == NestingExportFiles.DxfAndPdf,
        };
        var files = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 18,
        };
        files.Children.Add(dxf);
        files.Children.Add(pdf);
        files.Children.Add(both);

        var separate = new RadioButton
        {
            Content = UiText.Current["ExportPerSheetLayout"],
            GroupName = "DxfLayout",
            IsChecked = current.DxfLayout == NestingDxfLayout.SeparateFiles,
        };
        var combined = new RadioButton
        {
            Content = UiText.Current["ExportAllSheetLayouts"],
            GroupName = "DxfLayout",
            IsChecked = current.DxfLayout == NestingDxfLayout.CombinedFile,
        };
        ToolTip.SetTip(separate, UiText.Current["TipSeparateFiles"]);
        ToolTip.SetTip(combined, UiText.Current["TipCombinedFile"]);
        // The starting visibility comes from the loaded preferences, but after any file choice
        // changes it is worked out again from the PDF button alone.
        var layoutChoices = new StackPanel { Spacing = 8, IsVisible = current.IncludesDxf };
        layoutChoices.Children.Add(new TextBlock { Text = UiText.Current["ExportDxfLayout"], FontWeight = FontWeight.SemiBold });
        layoutChoices.Children.Add(separate);
        layoutChoices.Children.Add(combined);
        // One handler serves all three buttons because it reads only pdf.IsChecked, so DXF and
        // DXF-plus-PDF both show the layout group.
        EventHandler<RoutedEventArgs> refreshLayout = (_, _) => layoutChoices.IsVisible = pdf.IsChecked != true;
        dxf.IsCheckedChanged += refreshLayout;
        pdf.IsCheckedChanged += refreshLayout;
        both.IsCheckedChanged += refreshLayout;

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
        };
        // Makes a button that closes the dialog with a fixed choice and ignores the current radio
        // selections.
        Button CreateButton(string text, NestingExportChoice choice, string tip)
        {
            var button = new Button
            {
                Content = text,
                MinWidth = 140,
                HorizontalContentAlignment = HorizontalAlignment.Center,
            };
            ToolTip.SetTip(button, tip);
            button.Click += (_, _) => Close(choice);
            return button;
        }
        // IsCancel lets Escape trigger this button, so both the button and the key close with
        // null.
        var cancel = new Button
        {
            Content = UiText.Current["Cancel"],
            MinWidth = 90,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            IsCancel = true,
        };
        ToolTip.SetTip(cancel, UiText.Current["TipCancel"]);
        cancel.Click += (_, _) => Close(null);
        buttons.Children.Add(cancel);
        var confirm = new Button
        {
            Content = UiText.Current["ExportConfirm"],
            MinWidth = 100,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            IsDefault = true,
        };
        // The file kind falls through to DxfAndPdf when neither DXF nor PDF is checked. The layout
        // falls to SeparateFiles unless combined is checked, even while the layout group is
        // hidden, so a PDF-only export still carries whichever layout button is checked.
        confirm.Click += (_, _) => Close(new NestingExportChoice(new NestingExportOptions(
            dxf.IsChecked == true ? NestingExportFiles.Dxf
            : pdf.IsChecked == true ? NestingExportFiles.Pdf : NestingExportFiles.DxfAndPdf,
            combined.IsChecked == true ? NestingDxfLayout.CombinedFile : NestingDxfLayout.SeparateFiles)));
        buttons.Children.Add(confirm);

        var panel = new StackPanel { Spacing = 14 };
        panel.Children.Add(new TextBlock
        {
            Text = UiText.Current["ExportDialogText"],
            MaxWidth = 660,
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(new TextBlock { Text = UiText.Current["ExportFilesLabel"], FontWeight = FontWeight.SemiBold });
        panel.Children.Add(files);
        panel.Children.Add(layoutChoices);
        // The common-line button sits inside the layout group, so it disappears with the group
        // when PDF alone is selected. Its choice always exports one combined DXF with ToolCentres
        // true.
        if (hasCommonLines)
            layoutChoices.Children.Add(CreateButton(
                UiText.Current["CommonLineExport"],
                new NestingExportChoice(new NestingExportOptions(NestingExportFiles.Dxf, NestingDxfLayout.CombinedFile), true),
                UiText.Current["CommonLineExportWarning"]));
        panel.Children.Add(buttons);
        Content = new Border { Padding = new Thickness(18), Child = panel };
    }

    private void OnCancelClick(object? _, RoutedEventArgs __) => Close(null);
}
