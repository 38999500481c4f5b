/*
 * Builds simplified twins of part shapes so nesting runs on fewer vertices, then maps the results
 * back to the full shapes. Create simplifies the outline and each hole with
 * ConservativeContourSimplifier and keeps the twin only when the input has at least 24 vertices
 * and the count falls by at least 20 percent. Results, including rejections, are cached per
 * outline array under a lock. Restore undoes the swap on unplaced parts and placed parts,
 * recomputing each placement's position for the original geometry.
 */
using RalveTo.Core;
using System.Runtime.CompilerServices;

namespace RalveTo.Nesting;

internal static class CalculationTwins
{
	private const double MinimumVertexReduction = 0.2;
	private const int MinimumVertices = 24;
	/// <summary>
	/// Keyed by outline array reference, so an entry lives only as long as that array does; the
	/// table is static and shared, hence the lock in Create.
	/// </summary>
	private static readonly ConditionalWeakTable<Point2D[], Entry> Geometries = new();

	internal static PartShape[] Create(IReadOnlyList<PartShape> parts, double surfaceTolerance) =>
		parts.Select(part => Create(part, surfaceTolerance)).ToArray();

	/// <summary>
	/// Reuses a geometry only when topology, hole set, and tolerance still identify the
	/// same accepted geometry.
	/// </summary>
	internal static PartShape Create(PartShape part, double surfaceTolerance)
	{
		// A non-positive tolerance disables twins, and a part that already has CalculationOriginal
		// is returned as is, so it is never twinned twice.
		if (surfaceTolerance <= 0 || part.CalculationOriginal is not null) return part;
		PartShape? geometry = null;
		lock (Geometries)
		{
			// Holes is compared by array reference and Tolerance by exact value; any mismatch
			// rebuilds the entry and replaces the old one.
			if (!Geometries.TryGetValue(part.Outline, out var entry) ||
				entry.Holes != part.Holes ||
				entry.Tolerance != surfaceTolerance)
			{
				// A null result from Build is cached too, so a rejected part is not simplified
				// again on the next call.
				entry = new(part.Holes, surfaceTolerance, Build(part, surfaceTolerance));
				Geometries.AddOrUpdate(part.Outline, entry);
			}
			geometry = entry.Geometry;
		}
		return geometry is null ? part : part.WithCalculationGeometry(geometry, part);
	}

	private static PartShape? Build(PartShape part, double surfaceTolerance)
	{
		var inputVertices = part.Outline.Length + part.Holes.Sum(hole => hole.Points.Length);
		// For example, a 16-vertex outline with one 6-vertex hole totals 22 and is rejected
		// without simplifying.
		if (inputVertices < MinimumVertices) return null;
		var outline = ConservativeContourSimplifier.Simplify(part.Outline, true, surfaceTolerance);
		var holes = part.Holes.Select(hole =>
		{
			var points = ConservativeContourSimplifier.Simplify(hole.Points, false, surfaceTolerance);
			// Reusing the existing Hole when the simplifier hands back the same array avoids
			// rebuilding an unchanged hole.
			return points == hole.Points ? hole : Hole.Create(points);
		}).ToArray();
		var calculationVertices = outline.Length + holes.Sum(hole => hole.Points.Length);
		// With 100 input vertices the limit is 80: a result of 81 is rejected and 80 is kept.
		if (calculationVertices > inputVertices * (1.0 - MinimumVertexReduction)) return null;
		return PartShape.Create(part.Id, outline, holes, 1, part.Symmetry);
	}

	internal static bool IsPrepared(IReadOnlyList<PartShape> parts) =>
		parts.Any(part => part.CalculationOriginal is not null);

	internal static CoreNestingV2Result Restore(CoreNestingV2Result result)
	{
		// When no part carries an original, the same result instance is returned with no copying.
		if (!result.Unplaced.Any(part => part.CalculationOriginal is not null) && !result.Sheets.Any(sheet => sheet.Placed.Any(placed => placed.Candidate.Part.CalculationOriginal is not null))) return result;
		var sheets = result.Sheets.Select(sheet =>
		{
			if (!sheet.Placed.Any(placed => placed.Candidate.Part.CalculationOriginal is not null)) return sheet;
			// Every placement is re-added to the copy, and Restore passes through placements that
			// are not twins unchanged.
			var copy = DeferredSheetStock.Clone(sheet);
			foreach (var placed in sheet.Placed)
			{
				copy.Add(Restore(placed));
			}
			return copy;
		}).ToArray();
		return result with { Sheets = sheets, Unplaced = result.Unplaced.Select(Restore).ToArray() };
	}

	private static PartShape Restore(PartShape part) => part.CalculationOriginal is null ? part : part.WithCalculationGeometry(part.CalculationOriginal, null);

	internal static PlacedPart Restore(PlacedPart placed)
	{
		var calculation = placed.Candidate.Part;
		if (calculation.CalculationOriginal is null) return placed;
		var restored = Restore(calculation);
		var originalAngle = placed.Candidate.AngleDegrees;
		var calculationCandidate = placed.Candidate;
		var restoredCandidate = Candidate.Create(restored, originalAngle);
		var (cosine, sine) = GeometryMath.RotationCosSin(originalAngle);
		// This is the offset between the twin's and the original's bounding-box minima in
		// unrotated part coordinates. Candidates rotate about those minima, so the offset is
		// rotated by the placement angle. It is combined with the RotatedMin difference so the
		// original lands where the twin's part coordinates landed. At 0° the rotated offset equals
		// the unrotated one and cancels, leaving only the RotatedMin difference.
		var originalMinX = calculation.BMin.X - restored.BMin.X;
		var originalMinY = calculation.BMin.Y - restored.BMin.Y;
		var rotatedMinX = originalAngle == 0 ? originalMinX : cosine * originalMinX - sine * originalMinY;
		var rotatedMinY = originalAngle == 0 ? originalMinY : sine * originalMinX + cosine * originalMinY;
		var x = placed.MinX + originalMinX - rotatedMinX - calculationCandidate.RotatedMin.X + restoredCandidate.RotatedMin.X;
		var y = placed.MinY + originalMinY - rotatedMinY - calculationCandidate.RotatedMin.Y + restoredCandidate.RotatedMin.Y;
		var restoredPlacement = PlacedPart.Create(restoredCandidate, x, y);
		// The restored bounds must stay within the twin's placed bounds, with 1e-6 slack;
		// otherwise an exception is thrown instead of returning an overlapping placement.
		if (restoredPlacement.MinX < placed.MinX - 1e-6 ||
			restoredPlacement.MinY < placed.MinY - 1e-6 ||
			restoredPlacement.MaxX > placed.MaxX + 1e-6 ||
			restoredPlacement.MaxY > placed.MaxY + 1e-6) throw new InvalidOperationException($"Twin restoration moved {calculation.Id} outside its certified candidate placement at {originalAngle}°.");
		return restoredPlacement;
	}

	/// <summary>
	/// Stores the hole array and tolerance that were used, so a hit is accepted only when both
	/// still match.
	/// </summary>
	private sealed record Entry(Hole[] Holes, double Tolerance, PartShape? Geometry);
}
