/*
 * Carries a DXF conflict action and whether to apply it to matching conflicts.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace RalveTo.UI.Views;

internal sealed record DxfConflictDecision(DxfConflictAction Action, bool ApplyToAllSameConflicts);
