namespace RalveTo.UI.Export;

/// <summary>How a multi-nesting DXF export is written.</summary>
public enum NestingDxfLayout
{
    /// <summary>One file per calculated nesting, named Name_Index.dxf.</summary>
    SeparateFiles,

    /// <summary>One file with every nesting on its own index-numbered layer.</summary>
    CombinedFile,
}
