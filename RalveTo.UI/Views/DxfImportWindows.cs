/*
 * Builds the dialogs and progress windows used around a DXF import batch and an update check, plus
 * a preview control that draws a part shape with its proposed repairs. The dialogs return their
 * result through Close(value): the tolerance dialog gives a millimetre double or null, and the
 * conflict dialog gives a DxfConflictDecision. The two progress windows are driven from outside.
 * The DXF one exposes a cancellation flag and event, and the update one turns every close attempt
 * into a cancel request until Finish is called. The preview computes one scale and offset from
 * model to screen, and both rendering and wheel zoom use it, so the point under the pointer stays
 * fixed while zooming.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace RalveTo.UI.Views;

internal sealed class DxfRepairToleranceDialog : Window
{
    /// <summary>
    /// Seeds the input and is the fallback returned when the input is left empty.
    /// </summary>
    internal const double DefaultToleranceMillimetres = 0.2;
    private readonly Controls.LengthInput _tolerance;

    public DxfRepairToleranceDialog(string firstBrokenFile)
    {
        // Bounds and step are given in millimetres, allowing 0 to 100 in 0.05 steps.
        _tolerance = new Controls.LengthInput
        {
            MinimumMillimetres = 0m,
            MaximumMillimetres = 100m,
            IncrementMillimetres = 0.05m,
            Millimetres = (decimal)DefaultToleranceMillimetres,
            FormatString = "0.###",
            Width = 130
        };
        // The language is read once here, so the texts stay as built even if the UI language
        // changes while the dialog is open.
        bool en = Localization.UiText.Current.IsEnglish;
        Title = en ? "DXF repair tolerance" : "DXF-korjauksen toleranssi";
        CanResize = false;
        SizeToContent = Avalonia.Controls.SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        MinWidth = 520;
        var cancel = new Button { Content = en ? "Cancel import" : "Peru tuonti", MinWidth = 110, HorizontalContentAlignment = HorizontalAlignment.Center };
        var ok = new Button { Content = en ? "Continue" : "Jatka", MinWidth = 100, HorizontalContentAlignment = HorizontalAlignment.Center };
        // A null result is how the caller tells "cancel the whole import" apart from a chosen
        // tolerance.
        cancel.Click += (_, _) => Close(null);
        // The decimal input is converted to the double result, and an empty field yields the 0.2
        // default instead of null.
        ok.Click += (_, _) => Close((double)(_tolerance.Millimetres ?? (decimal)DefaultToleranceMillimetres));
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        actions.Children.Add(cancel);
        actions.Children.Add(ok);
        var toleranceRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        toleranceRow.Children.Add(new TextBlock { Text = en ? $"Maximum correction, {Measurements.Current.Symbol}" : $"Korjauksen enimmäismuutos, {Measurements.Current.Symbol}", VerticalAlignment = VerticalAlignment.Center });
        toleranceRow.Children.Add(_tolerance);
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = firstBrokenFile, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = en ? "The first geometry error was found. How far may DrareRix move an endpoint or otherwise correct the shape? The same limit is used for this import batch. Every proposed repair is still shown for approval, and the source DXF is not overwritten." : "Ensimmäinen geometriavirhe löytyi. Kuinka paljon DrareRix saa siirtää päätepistettä tai muuten korjata muotoa? Sama raja koskee tätä tuontierää. Jokainen korjausehdotus näytetään silti hyväksyttäväksi, eikä alkuperäistä DXF-tiedostoa kirjoiteta yli.", TextWrapping = TextWrapping.Wrap, MaxWidth = 590 });
        panel.Children.Add(toleranceRow);
        panel.Children.Add(actions);
        Content = new Border { Padding = new Thickness(20), Child = panel };
    }

}

internal sealed class DxfConflictDialog : Window
{
    /// <summary>
    /// Read by every action button when it closes the dialog, so "apply to all" travels with
    /// whichever action was picked.
    /// </summary>
    private readonly CheckBox _applyToAll;
    public DxfConflictDialog(string fileName, string message)
    {
        _applyToAll = new CheckBox
        {
            Content = Localization.UiText.Current["ConflictApplyAll"],
            Margin = new Thickness(0, 12, 0, 6)
        };
        Title = Localization.UiText.Current["DxfErrorTitle"];
        CanResize = false;
        SizeToContent = Avalonia.Controls.SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        MinWidth = 470;
        ToolTip.SetTip(_applyToAll, Localization.UiText.Current["TipConflictApplyAll"]);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        actions.Children.Add(CreateButton("Cancel", DxfConflictAction.Cancel));
        actions.Children.Add(CreateButton("Stop", DxfConflictAction.Stop));
        actions.Children.Add(CreateButton("Skip", DxfConflictAction.Skip));
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(new TextBlock { Text = fileName, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = message, Foreground = Brushes.Firebrick, FontSize = 14, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = Localization.UiText.Current["ConflictExplain"], MaxWidth = 540, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(_applyToAll);
        panel.Children.Add(actions);
        Content = new Border { Padding = new Thickness(18), Child = panel };
    }

    /// <summary>
    /// Each button closes the dialog with its own action plus the checkbox state. An indeterminate
    /// (null) IsChecked counts as false.
    /// </summary>
    private Button CreateButton(string caption, DxfConflictAction action)
    {
        var button = new Button { Content = caption, MinWidth = 88, HorizontalContentAlignment = HorizontalAlignment.Center };
        // Picks the tooltip key by action, and any action other than Cancel or Stop gets the skip
        // tooltip.
        ToolTip.SetTip(button, Localization.UiText.Current[action == DxfConflictAction.Cancel ? "TipConflictCancel" : action == DxfConflictAction.Stop ? "TipConflictStop" : "TipConflictSkip"]);
        button.Click += (_, _) => Close(new DxfConflictDecision(action, _applyToAll.IsChecked == true));
        return button;
    }
}

internal sealed class DxfImportProgressWindow : Window
{
    private readonly TextBlock _file = new() { TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 520 };
    private readonly TextBlock _count = new();
    private readonly ProgressBar _progress;
    private readonly Button _cancel;
    /// <summary>
    /// Set only by the cancel button and never cleared, so callers can poll it between files.
    /// </summary>
    public bool IsCancellationRequested { get; private set; }
    /// <summary>
    /// Raised at most once, after IsCancellationRequested is already true.
    /// </summary>
    public event EventHandler? CancellationRequested;

    public DxfImportProgressWindow(int total)
    {
        // The bar counts finished files, from 0 up to the total given at construction.
        _progress = new ProgressBar { Minimum = 0, Maximum = total, Width = 520 };
        _cancel = new Button { MinWidth = 120, HorizontalAlignment = HorizontalAlignment.Right, HorizontalContentAlignment = HorizontalAlignment.Center };
        Title = Localization.UiText.Current["DxfBatchTitle"];
        CanResize = false;
        ShowInTaskbar = false;
        WindowDecorations = WindowDecorations.BorderOnly;
        SizeToContent = Avalonia.Controls.SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _cancel.Content = Localization.UiText.Current["CancelImport"];
        ToolTip.SetTip(_cancel, Localization.UiText.Current["CancelImportTip"]);
        // Repeat clicks are ignored. The button is disabled and relabelled so the pending cancel
        // is visible, and only then are subscribers notified.
        _cancel.Click += (_, _) =>
        {
            if (IsCancellationRequested)
            {
                return;
            }
            IsCancellationRequested = true;
            _cancel.IsEnabled = false;
            _cancel.Content = Localization.UiText.Current["CancellingImport"];
            CancellationRequested?.Invoke(this, EventArgs.Empty);
        };
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock { Text = Localization.UiText.Current["ImportingDxf"], FontSize = 16, FontWeight = FontWeight.Bold });
        panel.Children.Add(_file);
        panel.Children.Add(_count);
        panel.Children.Add(_progress);
        panel.Children.Add(_cancel);
        Content = new Border { Padding = new Thickness(18), Child = panel };
    }

    /// <summary>
    /// current is 1-based, and the bar shows the files finished before it. With current 3 of 10,
    /// the value is 2 while file 3 is worked on, and MarkCurrentCompleted(3) then moves it to 3.
    /// total only feeds the text; the bar keeps its constructor maximum.
    /// </summary>
    public void SetProgress(int current, int total, string fileName)
    {
        _file.Text = fileName;
        _count.Text = Localization.UiText.Current.Format("FileProgress", current, total);
        _progress.Value = current - 1;
    }

    public void MarkCurrentCompleted(int current)
    {
        _progress.Value = current;
    }
}

internal sealed class UpdateProgressWindow : Window
{
    private readonly TextBlock _stage;
    private readonly Button _cancel;
    /// <summary>
    /// Stays false until Finish, and while false the Closing handler blocks every close.
    /// </summary>
    private bool _allowClose;

    public UpdateProgressWindow(Action? cancel = null)
    {
        _stage = new()
        {
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 360
        };
        _cancel = new Button
        {
            Content = Localization.UiText.Current["Cancel"],
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Title = Localization.UiText.Current["UpdateProgressTitle"];
        CanResize = false;
        ShowInTaskbar = false;
        WindowDecorations = WindowDecorations.BorderOnly;
        SizeToContent = Avalonia.Controls.SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The cancel button is visible only when a callback was supplied, and RequestCancel relies
        // on that visibility.
        var stack=new StackPanel{Spacing=12}; stack.Children.Add(_stage); stack.Children.Add(new ProgressBar{IsIndeterminate=true,Width=360,Height=14}); _cancel.IsVisible=cancel!=null;
        // Invokes the callback at most once, because the button is disabled first. A hidden or
        // disabled button makes later requests no-ops.
        void RequestCancel()
        {
            if (!_cancel.IsVisible || !_cancel.IsEnabled) return;
            _cancel.IsEnabled = false;
            cancel?.Invoke();
        }
        _cancel.Click += (_, _) => RequestCancel();
        // A user close, such as from the keyboard, is refused and treated as a cancel request, so
        // the window stays until Finish.
        Closing += (_, e) =>
        {
            if (_allowClose) return;
            e.Cancel = true;
            RequestCancel();
        };
        stack.Children.Add(_cancel);
        Content=new Border{Padding=new Thickness(20),Child=stack}; SetStage(Localization.UiText.Current["UpdateChecking"]);
    }

    public void SetStage(string stage) => _stage.Text = stage;
    /// <summary>
    /// After this, cancel clicks are impossible and close attempts are simply refused without
    /// calling the callback.
    /// </summary>
    public void DisableCancellation() => _cancel.IsVisible = false;
    public void Finish()
    {
        // The flag must be set before Close, or the Closing handler would cancel the close.
        _allowClose = true;
        Close();
    }
}

internal sealed class DxfRepairPreview : Control
{
    /// <summary>
    /// Caps zoom at this many screen pixels per model unit. The largest zoom factor is this value
    /// divided by the fit scale.
    /// </summary>
    internal const double MaximumPixelsPerMillimetre = 2000.0;
    /// <summary>
    /// _zoom multiplies the fit-to-bounds scale, where 1.0 shows the whole shape. The pan values
    /// are pixels added to the centred offset.
    /// </summary>
    private double _zoom = 1.0;
    private double _panX;
    private double _panY;
    /// <summary>
    /// Last pointer position during a left-button drag, or null when no drag is in progress.
    /// </summary>
    private Point? _dragStart;
    internal double ZoomFactor => _zoom;
    internal RalveTo.Core.PartShape? Shape { get; init; }
    internal IReadOnlyList<RalveTo.Dxf.DxfRepairMark> RepairMarks { get; init; } = Array.Empty<RalveTo.Dxf.DxfRepairMark>();

    public DxfRepairPreview()
    {
        ClipToBounds = true;
        Cursor = new Cursor(StandardCursorType.Hand);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // A 3-pixel inset leaves room for the border stroke.
        var bounds = Bounds.Deflate(3);
        var background = new SolidColorBrush(Color.Parse("#F7FAFC"));
        context.DrawRectangle(background, new Pen(new SolidColorBrush(Color.Parse("#AAB7C4")), 1), bounds);
        var shape = Shape;
        // Empty or degenerate sizes draw only the frame, which also keeps BaseScale from dividing
        // by zero.
        if (shape is null || bounds.Width <= 1 || bounds.Height <= 1 || shape.Width <= 0 || shape.Height <= 0) return;
        double baseScale = BaseScale(bounds, shape);
        double scale = baseScale * _zoom;
        // Centres the shape's bounding box in the bounds. For example, with bounds X 3 and width
        // 200, shape width 100, BMin.X 10 and scale 1.5, the offset is 3 + 25 − 15 = 13, so model
        // x 10 lands at 28 and x 110 at 178, centred on 103.
        double offsetX = bounds.X + (bounds.Width - shape.Width * scale) / 2 - shape.BMin.X * scale;
        double offsetY = bounds.Y + (bounds.Height - shape.Height * scale) / 2 - shape.BMin.Y * scale;
        offsetX += _panX;
        offsetY += _panY;
        var outlinePen = new Pen(new SolidColorBrush(Color.Parse("#3D6B42")), 1);
        DrawContour(context, shape.Outline, new SolidColorBrush(Color.Parse("#A8D5A2")), outlinePen, offsetX, offsetY, scale);
        // Holes are painted in the background colour over the already filled outline, so they
        // appear as cut-outs. This needs the outline drawn first.
        foreach (var hole in shape.Holes)
            DrawContour(context, hole.Points, background, outlinePen, offsetX, offsetY, scale);
        var repairBrush = new SolidColorBrush(Color.Parse("#E4572E"));
        var repairPen = new Pen(repairBrush, 3);
        // Each mark is a thick line between its two points with a dot at each end. The dot radius
        // is in fixed pixels and does not follow zoom.
        foreach (var mark in RepairMarks)
        {
            var from = ToPoint(mark.From, offsetX, offsetY, scale);
            var to = ToPoint(mark.To, offsetX, offsetY, scale);
            context.DrawLine(repairPen, from, to);
            context.DrawEllipse(repairBrush, null, from, 2.5, 2.5);
            context.DrawEllipse(repairBrush, null, to, 2.5, 2.5);
        }
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        var shape = Shape;
        if (shape is null || Bounds.Width <= 1 || Bounds.Height <= 1) return;
        var bounds = Bounds.Deflate(3);
        double fitScale = BaseScale(bounds, shape);
        // Math.Max keeps the range from inverting when the fit scale already exceeds the cap, in
        // which case zoom stays at 1.
        double maxZoom = Math.Max(1.0, MaximumPixelsPerMillimetre / fitScale);
        double oldZoom = _zoom;
        // Each wheel step multiplies zoom by 1.35, so one notch from 1.0 gives 1.35 and a notch
        // back returns to 1.0. The clamp prevents zooming out past the fitted view.
        double newZoom = Math.Clamp(oldZoom * Math.Pow(1.35, e.Delta.Y), 1.0, maxZoom);
        // At a clamp limit nothing changes, and the event is left unhandled.
        if (Math.Abs(newZoom - oldZoom) < 1e-12) return;
        var pointer = e.GetPosition(this);
        double oldScale = fitScale * oldZoom;
        double oldOffsetX = bounds.X + (bounds.Width - shape.Width * oldScale) / 2 - shape.BMin.X * oldScale + _panX;
        double oldOffsetY = bounds.Y + (bounds.Height - shape.Height * oldScale) / 2 - shape.BMin.Y * oldScale + _panY;
        // Converts the pointer back to model coordinates using the pre-zoom scale and pan.
        double modelX = (pointer.X - oldOffsetX) / oldScale;
        double modelY = (pointer.Y - oldOffsetY) / oldScale;
        _zoom = newZoom;
        double newScale = fitScale * _zoom;
        double baseOffsetX = bounds.X + (bounds.Width - shape.Width * newScale) / 2 - shape.BMin.X * newScale;
        double baseOffsetY = bounds.Y + (bounds.Height - shape.Height * newScale) / 2 - shape.BMin.Y * newScale;
        // Solves for the pan that maps that same model point back under the pointer at the new
        // scale.
        _panX = pointer.X - modelX * newScale - baseOffsetX;
        _panY = pointer.Y - modelY * newScale - baseOffsetY;
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        _dragStart = e.GetPosition(this);
        // Capture keeps move and release events arriving when the pointer leaves the control
        // mid-drag.
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_dragStart is not { } start || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        var position = e.GetPosition(this);
        // Pans by the delta since the last move. Resetting _dragStart below stops the same
        // movement from being added twice.
        _panX += position.X - start.X;
        _panY += position.Y - start.Y;
        _dragStart = position;
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Releases that did not start a drag here are ignored.
        if (_dragStart is null) return;
        _dragStart = null;
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    /// <summary>
    /// Fits the shape into the bounds less a further 3 pixels per side, taking the smaller ratio to
    /// keep the aspect ratio. For example, bounds 206×106 and shape 100×50 give min(200/100,
    /// 100/50) = 2. The Math.Max(1, …) guards against zero or negative room.
    /// </summary>
    private static double BaseScale(Rect bounds, RalveTo.Core.PartShape shape)
    {
        double width = Math.Max(1, bounds.Width - 6), height = Math.Max(1, bounds.Height - 6);
        return Math.Min(width / shape.Width, height / shape.Height);
    }

    private static void DrawContour(DrawingContext context, RalveTo.Core.Point2D[] points, IBrush fill, IPen pen, double offsetX, double offsetY, double scale)
    {
        // Fewer than three points cannot enclose an area, so nothing is drawn. The figure is
        // closed and filled.
        if (points.Length < 3) return;
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            g.BeginFigure(ToPoint(points[0], offsetX, offsetY, scale), true);
            for (int i = 1; i < points.Length; i++) g.LineTo(ToPoint(points[i], offsetX, offsetY, scale), true);
            g.EndFigure(true);
        }
        context.DrawGeometry(fill, pen, geometry);
    }

    /// <summary>
    /// No Y flip is applied, so larger model Y is drawn lower on screen.
    /// </summary>
    private static Point ToPoint(RalveTo.Core.Point2D point, double offsetX, double offsetY, double scale) =>
        new(offsetX + point.X * scale, offsetY + point.Y * scale);

}
