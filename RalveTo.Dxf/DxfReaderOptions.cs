/*
 * Reader option capping the repair tolerance in millimetres, defaulting to 0.001.
 */
namespace RalveTo.Dxf;

public sealed record DxfReaderOptions(double MaximumRepairToleranceMm = 0.001);
