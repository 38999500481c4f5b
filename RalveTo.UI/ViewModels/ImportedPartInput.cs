namespace RalveTo.UI.ViewModels;

using Avalonia.Media;
using RalveTo.Core;
using RalveTo.Dxf;
using RalveTo.Nesting;
using RalveTo.UI.Localization;
using CommunityToolkit.Mvvm.Input;

/// <summary>An imported drawing: the part, its source file, and whether cleanup changed anything.</summary>
public sealed record ImportedPartInput(PartShape Part, string SourcePath, bool WasRepaired = false, bool HasWarnings = false);
