/*
 * One repair mark between two points, with a code and maximum displacement in millimetres.
 */
using RalveTo.Core;

namespace RalveTo.Dxf;

public sealed record DxfRepairMark(Point2D From, Point2D To, string Code, double MaximumDisplacementMm = 0);
