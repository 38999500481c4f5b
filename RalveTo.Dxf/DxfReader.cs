/*
 * Turns DXF text into a validated part: one outer contour plus optional holes, with coordinates in
 * millimetres. The text is split into group-code/value pairs, the $INSUNITS header sets a
 * millimetre scale, and supported entities become polylines, circles and label texts. Loose LINE
 * and ARC fragments are snapped, de-duplicated and stitched together. Each contour is then
 * repaired, closed, tessellated into points and checked for self-crossings, duplicates,
 * containment and nesting. Every repair adds a Repair diagnostic and a visual mark to lists that
 * are passed through all steps, and any such repair holds the part back for user confirmation.
 */
using System.Collections.Immutable;
using System.Globalization;
using RalveTo.Core;

namespace RalveTo.Dxf;

/// <summary>
/// Reads supported fixed-generation DXF 2D parts. Import normalizes one closed outline
/// and optional closed inner contours into absolute outline-first RalveTo units.
/// </summary>
public sealed class DxfReader
{
    /// <summary>
    /// Default repair tolerance in millimetres when no options are given. The checks against
    /// 0.001000001 compare to this value, so contour closing by flag and duplicate-vertex removal
    /// only run when a caller configures a larger tolerance.
    /// </summary>
    public const double MaximumRepairGapMm = 0.001;
    /// <summary>
    /// Byte limit for Import and character limit for ImportText. Both report the oversize case with
    /// the code "TooManyPoints".
    /// </summary>
    public const int MaximumFileBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Cap on vertices per parsed polyline, on the points added by a single arc, and on the total
    /// points across all contours of one import.
    /// </summary>
    public const int MaximumContourPoints = 100_000;
    /// <summary>
    /// Budget of pairwise geometry comparisons, counted through UpdateChecks. BuildImportResult and
    /// RepairPolylines each keep their own counter, and each is capped separately.
    /// </summary>
    private const long MaximumGeometryChecks = 20_000_000;
    /// <summary>
    /// Slack added to tolerance comparisons, so a gap that equals the tolerance up to rounding
    /// still counts as within it.
    /// </summary>
    private const double ContactEpsilon = 1e-9;
    public const double MaximumCurveDeviationMm = 0.001;
    /// <summary>
    /// Repair tolerance in millimetres, fixed at construction and copied into every result as
    /// RepairToleranceMm.
    /// </summary>
    private readonly double _maximumRepairToleranceMm;

    public DxfReader(DxfReaderOptions? options = null)
    {
        // With null options, the default tolerance of 0.001 mm is used. NaN, infinities, negative
        // values and values above 100 mm are rejected.
        double tolerance = (options ?? new DxfReaderOptions(MaximumRepairGapMm)).MaximumRepairToleranceMm;
        if (!double.IsFinite(tolerance) || tolerance < 0 || tolerance > 100)
            throw new ArgumentOutOfRangeException(nameof(options), "The repair tolerance must be finite and between 0 and 100 mm.");
        _maximumRepairToleranceMm = tolerance;
    }

    /// <summary>
    /// Compares only the extension, ignoring case, so "part.DXF" passes. Null, empty or
    /// whitespace-only paths return false.
    /// </summary>
    public static bool IsSupportedFilePath(string? path) => !string.IsNullOrWhiteSpace(path)
        && string.Equals(Path.GetExtension(path), ".dxf", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Never throws for file problems. A missing file, an I/O error or any other exception becomes
    /// an InvalidFile result carrying the exception message.
    /// </summary>
    public DxfImportResult Import(string filePath)
    {
        try
        {
            if (!IsSupportedFilePath(filePath))
                return Fail(Path.GetFileName(filePath), "Only .dxf files are supported.");
            using FileStream stream = File.OpenRead(filePath);
            // The stream length is checked before anything is read, so an oversized file is never
            // loaded into memory.
            if (stream.Length > MaximumFileBytes)
                return Fail(Path.GetFileName(filePath), "TooManyPoints");
            using StreamReader reader = new(stream);
            // Reads the whole file as one string and passes the bare file name, which becomes the
            // metadata source and the result's SourceName.
            return ImportText(reader.ReadToEnd(), Path.GetFileName(filePath));
        }
        catch (Exception exception)
        {
            return new DxfImportResult(Path.GetFileName(filePath), null, DxfImportError.InvalidFile, "DXF could not be imported: " + exception.Message)
            {
                RepairToleranceMm = _maximumRepairToleranceMm
            };
        }
    }

    /// <summary>
    /// Runs the full pipeline on text already in memory. DXF rule violations surface as
    /// DxfValidationException and turn into a result carrying diagnostics; any other exception
    /// becomes a plain InvalidFile result.
    /// </summary>
    public DxfImportResult ImportText(string content, string sourceName)
    {
        // Created outside the try block so that warnings collected before a failure, such as the
        // unit scale note, are kept in the failed result.
        List<DxfDiagnostic> diagnostics = [];
        try
        {
            if (content.Length > MaximumFileBytes) throw new DxfValidationException("TooManyPoints", string.Empty);
            // Content that begins with the ZIP archive signature is rejected as "Binary" before
            // any parsing.
            if (content.StartsWith("PK\x03\x04", StringComparison.Ordinal)) throw new DxfValidationException("Binary", string.Empty);
            List<Pair> pairs = ParsePairs(content);
            // Scale is millimetres per drawing unit. Every later step works in drawing units and
            // multiplies by this scale only when it measures distances or emits output points.
            double scale = ParseUnitScale(pairs, diagnostics);
            var geometry = ParseEntities(pairs, diagnostics);
            List<Polyline> polylines = geometry.Polylines;
            List<Circle> circles = geometry.Circles;
            List<string> texts = geometry.Texts;
            List<DxfRepairMark> repairMarks = [];
            // Joining separate LINE, ARC and open polyline entities has to happen here, before
            // BuildImportResult, because that step closes or rejects each polyline on its own.
            RepairPolylines(polylines, scale, diagnostics, repairMarks);
            return BuildImportResult(sourceName, polylines, circles, texts, scale, diagnostics, repairMarks);
        }
        catch (DxfValidationException exception)
        {
            // Keeps every diagnostic gathered so far and appends the failing code.
            return Fail(sourceName, exception.Code, exception.Detail, diagnostics);
        }
        catch (Exception exception)
        {
            // Unexpected exceptions drop the collected diagnostics and report only the exception
            // message.
            return new DxfImportResult(sourceName, null, DxfImportError.InvalidFile, "DXF could not be imported: " + exception.Message)
            {
                RepairToleranceMm = _maximumRepairToleranceMm
            };
        }
    }

    /// <summary>
    /// Throws InvalidDataException whenever Part is null. That includes imports that succeeded only
    /// through repairs, because those hold their part in RepairCandidate.
    /// </summary>
    public IReadOnlyList<Point2D> ReadOutline(string filePath)
    {
        DxfImportResult result = Import(filePath);
        if (!result.Success)
            throw new InvalidDataException(result.Message);
        return result.Part!.Outline;
    }

    /// <summary>
    /// Builds a failed result. Only the code "OpenContour" maps to DxfImportError.OpenContour;
    /// every other code maps to InvalidFile. TrimEnd removes the trailing space left by an empty
    /// detail, so code "Binary" gives "DXF could not be imported: Binary".
    /// </summary>
    private DxfImportResult Fail(
        string sourceName,
        string code,
        string detail = "",
        IReadOnlyList<DxfDiagnostic>? previousDiagnostics = null)
    {
        // Copies the caller's list so the appended error does not change it.
        var diagnostics = previousDiagnostics?.ToList() ?? [];
        diagnostics.Add(new DxfDiagnostic(code, DxfIssueSeverity.Error, detail));
        return new DxfImportResult(
            sourceName,
            null,
            code == "OpenContour" ? DxfImportError.OpenContour : DxfImportError.InvalidFile,
            code == "OpenContour"
                ? "DXF contains an open contour."
                : ("DXF could not be imported: " + code + " " + detail).TrimEnd())
        {
            Diagnostics = diagnostics.ToArray(),
            RepairToleranceMm = _maximumRepairToleranceMm
        };
    }

    /// <summary>
    /// Uses only the first $INSUNITS header variable (group 9), whose value must be in the
    /// following group 70 pair. Codes 0, 1, 2, 4, 5 and 6 map to 1, 25.4, 304.8, 1, 10 and 1000 mm
    /// per unit. Any other code throws UnsupportedUnit, and a non-integer value throws
    /// InvalidNumber.
    /// </summary>
    private static double ParseUnitScale(List<Pair> pairs, List<DxfDiagnostic> diagnostics)
    {
        for (int index = 0; index + 1 < pairs.Count; index++)
        {
            if (pairs[index].Code != 9 || pairs[index].Value != "$INSUNITS") continue;
            if (pairs[index + 1].Code != 70 || !TryInt(pairs[index + 1].Value, out var unit))
            {
                throw new DxfValidationException("InvalidNumber", "$INSUNITS");
            }
            double scale = unit switch
            {
                0 => 1.0,
                1 => 25.4,
                2 => 304.8,
                4 => 1.0,
                5 => 10.0,
                6 => 1000.0,
                _ => throw new DxfValidationException("UnsupportedUnit", unit.ToString())
            };
            // Unit 0 is treated as millimetres with only an informational note. Unit 4 adds no
            // diagnostic, and every other accepted unit adds a Warning that states the factor, for
            // example "25.4 mm per DXF unit."
            if (unit == 0) diagnostics.Add(new DxfDiagnostic("InvalidScale", DxfIssueSeverity.Information, string.Empty));
            else if (scale != 1.0)
                diagnostics.Add(new DxfDiagnostic(
                    "InvalidScale",
                    DxfIssueSeverity.Warning,
                    scale.ToString("0.############", CultureInfo.InvariantCulture) + " mm per DXF unit."));
            return scale;
        }
        // A file without $INSUNITS is read as millimetres and gets the same informational note as
        // unit 0.
        diagnostics.Add(new DxfDiagnostic("InvalidScale", DxfIssueSeverity.Information, string.Empty));
        return 1;
    }

    /// <summary>
    /// Converts parsed entities into the final part. Each polyline is repaired, closed,
    /// tessellated, scaled and range-checked; circles are tessellated directly. All contours are
    /// then checked for self-crossings and exact duplicates, the largest by area becomes the
    /// outline, and every other contour must be a separate hole inside it. Throws
    /// DxfValidationException on the first violation.
    /// </summary>
    private DxfImportResult BuildImportResult(
        string sourceName,
        List<Polyline> polylines,
        List<Circle> circles,
        List<string> texts,
        double scale,
        List<DxfDiagnostic> diagnostics,
        List<DxfRepairMark> repairMarks)
    {
        // One shared budget for ValidatePolygon, SequenceEqual and PolygonsIntersect across the
        // whole import.
        long geometryChecks = 0;
        // Running total of output points over all contours, compared against MaximumContourPoints
        // after each contour.
        long pointCount = 0;
        List<Point2D[]> contours = [];
        // Arrays are compared by reference as dictionary keys, so later lookups must use the same
        // array instances that were stored in contours.
        Dictionary<Point2D[], SourceContour> sourceContours = [];
        foreach (Polyline source in polylines)
        {
            // A single-vertex polyline cannot form an edge and is rejected before any repair.
            if (source.Vertices.Count < 2) throw new DxfValidationException("DegenerateContour", string.Empty);
            // Spike, duplicate and near-collinear repairs run on each contour before closing, so
            // the closing gap is measured on the cleaned vertex list.
            Polyline polyline = RepairContour(source, scale, diagnostics, repairMarks);
            if (!polyline.Closed)
            {
                Vertex start = polyline.Vertices[0];
                Vertex end = polyline.Vertices[^1];
                // Gap between the open path's two ends, in millimetres.
                double gap = Math.Sqrt((start.X - end.X) * (start.X - end.X) + (start.Y - end.Y) * (start.Y - end.Y)) * scale;
                // Two vertices, for example a lone LINE that found no partner during stitching,
                // cannot be closed into a polygon.
                if (polyline.Vertices.Count < 3)
                    throw new DxfValidationException("OpenContour", gap.ToString("0.####", CultureInfo.InvariantCulture) + " mm");
                // The gap is too wide to snap. Closing is allowed only for LWPOLYLINE and POLYLINE
                // entities, only when the tolerance is above the default, and only when the gap is
                // at least half the shorter end edge. With end edges of 10 mm and 8 mm, a 5 mm gap
                // is closed with a new edge, while a 3 mm gap (under 4 mm) is rejected.
                if (gap > _maximumRepairToleranceMm + ContactEpsilon)
                {
                    double firstEdge = Distance(polyline.Vertices[0], polyline.Vertices[1]) * scale;
                    double lastEdge = Distance(polyline.Vertices[^2], polyline.Vertices[^1]) * scale;
                    bool gapIsShort = gap < Math.Min(firstEdge, lastEdge) * 0.5;
                    // The default 0.001 mm tolerance fails this check, so a default-configured
                    // reader never closes contours by flag.
                    bool repairEnabled = _maximumRepairToleranceMm > 0.001000001;
                    if (!polyline.CanCloseByFlag || gapIsShort || !repairEnabled)
                        throw new DxfValidationException("OpenContour", gap.ToString("0.####", CultureInfo.InvariantCulture) + " mm");
                    diagnostics.Add(new DxfDiagnostic("Closed an open contour.", DxfIssueSeverity.Repair, string.Empty));
                    repairMarks.Add(new DxfRepairMark(
                        new Point2D(end.X * scale, end.Y * scale),
                        new Point2D(start.X * scale, start.Y * scale),
                        "Closed an open contour.",
                        0));
                    // The end vertices keep their positions. NormalizePolyline later draws the
                    // closing edge from the last vertex back to the first, using the last vertex's
                    // bulge.
                    polyline = polyline with { Closed = true };
                }
                else
                {
                    // A gap of exactly zero adds no Repair diagnostic and so does not require
                    // confirmation, but a mark with width 0 is still recorded.
                    if (gap > 0)
                        diagnostics.Add(new DxfDiagnostic("Closed a contour gap.", DxfIssueSeverity.Repair, gap.ToString("0.####", CultureInfo.InvariantCulture) + " mm"));
                    var vertices = polyline.Vertices.ToList();
                    repairMarks.Add(new DxfRepairMark(
                        new Point2D(end.X * scale, end.Y * scale),
                        new Point2D(start.X * scale, start.Y * scale),
                        "Closed a contour gap.",
                        gap));
                    // The last vertex is moved onto the start only when the final edge is
                    // straight. Moving it under a bulged edge would change that arc's chord.
                    if (polyline.Vertices[^2].Bulge == 0)
                        vertices[^1] = vertices[^1] with { X = start.X, Y = start.Y };
                    polyline = polyline with { Vertices = vertices, Closed = true };
                }
            }
            // Points are tessellated in drawing units. The scale is passed only so that arc
            // segment counts are chosen in millimetres.
            Point2D[] points = NormalizePolyline(polyline with { Closed = true }, scale);
            pointCount += points.Length;
            if (pointCount > MaximumContourPoints) throw new DxfValidationException("TooManyPoints", string.Empty);
            // Converts to millimetres. This is skipped at scale 1 so those coordinates remain
            // exactly as parsed.
            if (scale != 1)
                points = points.Select(p => new Point2D(p.X * scale, p.Y * scale)).ToArray();
            ValidatePoints(points, diagnostics);
            contours.Add(points);
            // Drops a repeated closing vertex the same way NormalizePolyline does, so that
            // ValidateSourceGeometry re-tessellates these stored vertices into the very same
            // points.
            int sourceCount = polyline.Vertices.Count;
            if (sourceCount > 1 && polyline.Vertices[0].X == polyline.Vertices[^1].X && polyline.Vertices[0].Y == polyline.Vertices[^1].Y)
                sourceCount--;
            // Source vertices are stored unscaled, together with their bulges, so the exact curves
            // can be rebuilt later from SourceGeometry and its UnitScale.
            sourceContours.Add(points, new SourceContour(
                polyline.Vertices.Take(sourceCount).Select(static v => new SourceVertex(v.X, v.Y, v.Bulge)).ToImmutableArray(),
                null));
        }
        foreach (Circle circle in circles)
        {
            // Circles skip the repair and closing steps. Their source is kept as center and radius
            // instead of vertices.
            Point2D[] points = EmitCircle(circle, scale);
            pointCount += points.Length;
            if (pointCount > MaximumContourPoints) throw new DxfValidationException("TooManyPoints", string.Empty);
            if (scale != 1)
                points = points.Select(p => new Point2D(p.X * scale, p.Y * scale)).ToArray();
            ValidatePoints(points, diagnostics);
            contours.Add(points);
            sourceContours.Add(points, new SourceContour(ImmutableArray<SourceVertex>.Empty, new SourceCircle(circle.X, circle.Y, circle.Radius)));
        }
        // No contours at all, for example a file that holds only TEXT, is reported as OpenContour.
        if (contours.Count == 0) throw new DxfValidationException("OpenContour", string.Empty);
        // A contour is validated and then compared with every earlier one. An exact copy, in any
        // rotation or direction, is removed as a back-and-forth overlap, and index is stepped back
        // so the next contour is not skipped.
        for (int index = 0; index < contours.Count; index++)
        {
            ValidatePolygon(contours[index], ref geometryChecks);
            for (int earlier = 0; earlier < index; earlier++)
            {
                if (SequenceEqual(contours[index], contours[earlier], ref geometryChecks))
                {
                    AddContourMarks(repairMarks, contours[index], "Removed exact back-and-forth line overlap.");
                    contours.RemoveAt(index--);
                    diagnostics.Add(new DxfDiagnostic("Removed exact back-and-forth line overlap.", DxfIssueSeverity.Repair, string.Empty));
                    break;
                }
            }
        }
        // Area is unsigned, so winding order does not matter. OrderByDescending is stable, so when
        // two areas are equal the contour that came first becomes the outline.
        Point2D[] outline = contours.OrderByDescending(static contour => GeometryMath.PolygonArea(contour)).First();
        List<Hole> holes = [];
        foreach (Point2D[] contour in contours)
        {
            // Reference comparison, so a distinct array that happens to equal the outline is still
            // handled as a hole.
            if (contour == outline) continue;
            // Touching counts as intersecting, so a hole that shares even one point with the
            // outline is rejected.
            if (PolygonsIntersect(outline, contour, ref geometryChecks))
                throw new DxfValidationException("IntersectingContours", string.Empty);
            // Since the edges were just shown not to meet, testing one vertex decides whether the
            // whole contour lies inside the outline.
            if (!GeometryMath.PointInPolygon(contour[0].X, contour[0].Y, outline))
                throw new DxfValidationException("HoleOutsideOutline", string.Empty);
            // Each new hole is checked against every accepted hole, both for edge contact and for
            // containment in either direction, which rejects islands inside holes.
            foreach (Hole hole in holes)
            {
                if (PolygonsIntersect(contour, hole.Points, ref geometryChecks))
                    throw new DxfValidationException("IntersectingContours", string.Empty);
                if (GeometryMath.PointInPolygon(contour[0].X, contour[0].Y, hole.Points)
                    || GeometryMath.PointInPolygon(hole.Points[0].X, hole.Points[0].Y, contour))
                    throw new DxfValidationException("NestedHoles", string.Empty);
            }
            holes.Add(Hole.Create(contour));
        }
        // Name and quantity come from the collected TEXT and MTEXT strings and the source name.
        DxfPartMetadata metadata = DxfMetadataParser.Parse(sourceName, texts);
        Hole[] holeArray = holes.ToArray();
        // Source contours are bound outline first, then holes in holeArray order.
        // ValidateSourceGeometry relies on this same order.
        SourceGeometry sourceGeometry = SourceGeometry.Bind(
            new[] { sourceContours[outline] }.Concat(holeArray.Select(hole => sourceContours[hole.Points])).ToImmutableArray(),
            scale,
            outline,
            holeArray);
        // Only name, quantity, outline, holes and source geometry come from the file. Every other
        // argument is the same constant for each DXF import.
        PartShape part = PartShape.Create(
            metadata.Name,
            outline,
            holeArray,
            metadata.Quantity,
            null,
            500,
            false,
            0,
            0,
            false,
            3.0,
            string.Empty,
            default(PartGroupingMode),
            5.0,
            default(ToleranceCopyKind),
            string.Empty,
            sourceGeometry);
        // Rejects a part whose computed area is zero, negative or not finite, even after every
        // contour passed its own checks.
        if (!double.IsFinite(part.Area) || part.Area <= 0)
            throw new DxfValidationException("DegenerateContour", string.Empty);
        // Any Repair-severity diagnostic holds the part back. Part stays null, Success is false,
        // and the finished part is offered as RepairCandidate. Warnings and informational notes do
        // not block the import.
        bool needsConfirmation = diagnostics.Any(static diagnostic => diagnostic.Severity == DxfIssueSeverity.Repair);
        return new DxfImportResult(
            sourceName,
            needsConfirmation ? null : part,
            needsConfirmation ? DxfImportError.RepairRequired : DxfImportError.None,
            needsConfirmation ? "DXF geometry was repaired and needs confirmation." : string.Empty)
        {
            Diagnostics = diagnostics.ToArray(),
            RepairCandidate = needsConfirmation ? part : null,
            RepairMarks = repairMarks.ToArray(),
            RepairToleranceMm = _maximumRepairToleranceMm
        };
    }

    /// <summary>
    /// Cleans one polyline in three passes that share one vertex list. First it removes zero-width
    /// spikes, then exact duplicate vertices, then self-crossing straight runs that lie within
    /// tolerance of a single chord. Each change adds a Repair diagnostic and marks in millimetres.
    /// All tests use exact coordinate equality except the tolerance limits.
    /// </summary>
    private Polyline RepairContour(
        Polyline polyline,
        double scale,
        List<DxfDiagnostic> diagnostics,
        List<DxfRepairMark> repairMarks)
    {
        // Works on a copy, so the parsed polyline's list is not changed.
        List<Vertex> vertices = polyline.Vertices.ToList();
        int index = 1;
        while (index + 1 < vertices.Count)
        {
            Vertex previous = vertices[index - 1];
            Vertex current = vertices[index];
            Vertex next = vertices[index + 1];
            double spike = Distance(previous, current) * scale;
            // A spike is A→B→A with both edges straight and B no farther than the tolerance from
            // A. At scale 1 and the default tolerance, (0,0),(0.0005,0),(0,0),(5,0) becomes
            // (0,0),(5,0).
            if (ArePointsNear(previous, next) && previous.Bulge == 0 && current.Bulge == 0
                && spike <= _maximumRepairToleranceMm + ContactEpsilon)
            {
                repairMarks.Add(new DxfRepairMark(
                    new Point2D(previous.X * scale, previous.Y * scale),
                    new Point2D(current.X * scale, current.Y * scale),
                    "Removed a zero-width spike.",
                    spike));
                repairMarks.Add(new DxfRepairMark(
                    new Point2D(current.X * scale, current.Y * scale),
                    new Point2D(next.X * scale, next.Y * scale),
                    "Removed a zero-width spike.",
                    spike));
                // The kept vertex takes the bulge of the removed return vertex, so the edge that
                // continues from it keeps its curve.
                vertices[index - 1] = previous with { Bulge = next.Bulge };
                vertices.RemoveRange(index, 2);
                diagnostics.Add(new DxfDiagnostic(
                    "Removed a zero-width spike.",
                    DxfIssueSeverity.Repair,
                    spike.ToString("0.####", CultureInfo.InvariantCulture) + " mm"));
                // Steps back because removing two vertices can expose a new spike centred on the
                // previous vertex.
                if (index > 1) index--;
            }
            else
            {
                index++;
            }
        }
        // Drops a vertex that exactly repeats its predecessor when the edge between them is
        // straight. The predecessor takes the duplicate's bulge so the following edge is
        // unchanged. This pass is active only above the default tolerance.
        index = 1;
        while (index < vertices.Count)
        {
            if (ArePointsNear(vertices[index - 1], vertices[index]) && vertices[index - 1].Bulge == 0
                && _maximumRepairToleranceMm > 0.001000001)
            {
                Vertex duplicate = vertices[index];
                vertices[index - 1] = vertices[index - 1] with { Bulge = duplicate.Bulge };
                vertices.RemoveAt(index);
                repairMarks.Add(new DxfRepairMark(
                    new Point2D(duplicate.X * scale, duplicate.Y * scale),
                    new Point2D(duplicate.X * scale, duplicate.Y * scale),
                    "Removed a duplicate vertex.",
                    0));
                diagnostics.Add(new DxfDiagnostic("Removed a duplicate vertex.", DxfIssueSeverity.Repair, string.Empty));
            }
            else
            {
                index++;
            }
        }
        // Up to 16 passes. Each pass applies at most one simplification and then restarts the
        // search, because the removal shifts the indices.
        for (int pass = 0; pass < 16; pass++)
        {
            bool simplified = false;
            // Needs at least four vertices: edge first→first+1 must cross edge last→last+1, and
            // vertex last+1 must exist.
            for (int first = 0; first + 3 < vertices.Count && !simplified; first++)
            {
                for (int last = first + 2; last + 1 < vertices.Count && !simplified; last++)
                {
                    // Every edge in the run must be straight. A bulge is stored on an edge's start
                    // vertex, so vertices first through last are the ones tested.
                    if (vertices.Skip(first).Take(last - first + 1).Any(static v => v.Bulge != 0)
                        || !SegmentsCrossProperly(vertices[first], vertices[first + 1], vertices[last], vertices[last + 1]))
                        continue;
                    Vertex start = vertices[first];
                    Vertex end = vertices[last + 1];
                    double deviation = 0;
                    // Largest distance of the inner vertices from the straight chord start→end, in
                    // millimetres.
                    for (int inner = first + 1; inner <= last; inner++)
                    {
                        deviation = Math.Max(deviation, Math.Sqrt(GeometryMath.PointSegmentDistanceSquared(
                            vertices[inner].X, vertices[inner].Y, start.X, start.Y, end.X, end.Y)) * scale);
                    }
                    if (deviation > _maximumRepairToleranceMm + ContactEpsilon) continue;
                    // Marks the original edges before they are removed, so the user sees what was
                    // replaced.
                    for (int edge = first; edge <= last; edge++)
                    {
                        repairMarks.Add(new DxfRepairMark(
                            new Point2D(vertices[edge].X * scale, vertices[edge].Y * scale),
                            new Point2D(vertices[edge + 1].X * scale, vertices[edge + 1].Y * scale),
                            "Simplified a self-crossing near-collinear run.",
                            deviation));
                    }
                    vertices[first] = start with { Bulge = 0 };
                    // With first = 0 and last = 2, vertices 1 and 2 are removed and vertex 0
                    // connects straight to the old vertex 3.
                    vertices.RemoveRange(first + 1, last - first);
                    diagnostics.Add(new DxfDiagnostic(
                        "Simplified a self-crossing near-collinear run.",
                        DxfIssueSeverity.Repair,
                        deviation.ToString("0.####", CultureInfo.InvariantCulture) + " mm"));
                    simplified = true;
                }
            }
            if (!simplified) break;
        }
        return polyline with { Vertices = vertices };
    }

    /// <summary>
    /// Returns true only when the two segments cross at interior points. Parallel segments and
    /// contacts at or near an endpoint (parameters within about 1e-9 of 0 or 1) return false.
    /// </summary>
    private static bool SegmentsCrossProperly(Vertex aStart, Vertex aEnd, Vertex bStart, Vertex bEnd)
    {
        double aX = aEnd.X - aStart.X, aY = aEnd.Y - aStart.Y;
        double bX = bEnd.X - bStart.X, bY = bEnd.Y - bStart.Y;
        double denominator = aX * bY - aY * bX;
        // The threshold is absolute, so very short segments can count as parallel.
        if (Math.Abs(denominator) <= 1e-12) return false;
        double deltaX = bStart.X - aStart.X, deltaY = bStart.Y - aStart.Y;
        double aParameter = (deltaX * bY - deltaY * bX) / denominator;
        double bParameter = (deltaX * aY - deltaY * aX) / denominator;
        return aParameter > ContactEpsilon && aParameter < 0.999999999
            && bParameter > ContactEpsilon && bParameter < 0.999999999;
    }

    /// <summary>
    /// Marks at most 2048 edges of a removed contour. The edge from the last point back to index 0
    /// is included only when the contour has at most 2048 points.
    /// </summary>
    private static void AddContourMarks(List<DxfRepairMark> repairMarks, Point2D[] contour, string label)
    {
        for (int count = Math.Min(contour.Length, 2048), index = 0; index < count; index++)
            repairMarks.Add(new DxfRepairMark(contour[index], contour[(index + 1) % contour.Length], label, 0));
    }

    /// <summary>
    /// Rejects non-finite coordinates and coordinates beyond ±1e9 mm. Consecutive equal points only
    /// add an Information note, which does not require confirmation; the points are left as they
    /// are here.
    /// </summary>
    private static void ValidatePoints(Point2D[] points, List<DxfDiagnostic> diagnostics)
    {
        bool hasDuplicates = false;
        for (int index = 0; index < points.Length; index++)
        {
            Point2D point = points[index];
            if (!double.IsFinite(point.X) || !double.IsFinite(point.Y)
                || Math.Abs(point.X) > 1e9 || Math.Abs(point.Y) > 1e9)
                throw new DxfValidationException("InvalidNumber", string.Empty);
            // The == comparison on the points takes exact equality, so two points that differ by
            // any amount are not counted.
            hasDuplicates |= index > 0 && points[index - 1] == point;
        }
        if (hasDuplicates)
            diagnostics.Add(new DxfDiagnostic("Removed a duplicate vertex.", DxfIssueSeverity.Information, string.Empty));
    }

    /// <summary>
    /// Increments first, so the 20,000,001st check throws.
    /// </summary>
    private static void UpdateChecks(ref long geometryChecks)
    {
        if (++geometryChecks > MaximumGeometryChecks)
            throw new DxfValidationException("TooManyPoints", string.Empty);
    }

    /// <summary>
    /// Works on a local copy with consecutive duplicates and the repeated closing point removed, so
    /// the caller's array is unchanged. Edge numbers in a "SelfIntersecting" detail are 1-based
    /// indices into this filtered copy.
    /// </summary>
    private static void ValidatePolygon(Point2D[] polygon, ref long geometryChecks)
    {
        polygon = polygon.Where((point, index) => index == 0 || point != polygon[index - 1]).ToArray();
        if (polygon.Length > 1 && polygon[0] == polygon[^1]) polygon = polygon[..^1];
        // Fewer than three distinct points cannot enclose any area.
        if (polygon.Length < 3) throw new DxfValidationException("DegenerateContour", string.Empty);

        // Use sweep-line pruning so normal contours do not perform every pair
        // comparison. Vertical extent is checked only inside the x-interval.
        var edges = Enumerable.Range(0, polygon.Length)
            .Select(index => new ValidationEdge(polygon[index], polygon[(index + 1) % polygon.Length], index))
            .OrderBy(static edge => edge.MinX)
            .ToArray();
        for (int first = 0; first < edges.Length; first++)
        {
            var a = edges[first];
            // Edges are sorted by MinX, so once an edge starts to the right of a's MaxX no later
            // edge can overlap a in x.
            for (int second = first + 1; second < edges.Length && edges[second].MinX <= a.MaxX + ContactEpsilon; second++)
            {
                UpdateChecks(ref geometryChecks);
                var b = edges[second];
                // Adjacent edges always share a vertex, which SegmentsIntersect would report as a
                // crossing. They are instead rejected only when they fold back along each other.
                // In a triangle every pair of edges is adjacent, including the wrap-around pair.
                if ((a.Index + 1) % polygon.Length == b.Index
                    || (b.Index + 1) % polygon.Length == a.Index)
                {
                    Point2D shared = (a.Index + 1) % polygon.Length == b.Index ? a.End : b.End;
                    Point2D firstOther = shared == a.End ? a.Start : a.End;
                    Point2D secondOther = shared == b.Start ? b.End : b.Start;
                    // Tests whether either outer endpoint lies on the other edge, which means the
                    // path doubles back over itself.
                    if (IsOnSegment(firstOther, shared, secondOther)
                        || IsOnSegment(secondOther, shared, firstOther))
                    {
                        throw new DxfValidationException(
                            "SelfIntersecting",
                            $"{a.Index + 1}/{b.Index + 1}");
                    }
                    continue;
                }
                // Non-adjacent edges must not even touch, so a polygon pinched at one vertex is
                // rejected.
                if (SegmentsIntersect(a, b))
                    throw new DxfValidationException(
                        "SelfIntersecting",
                        $"{a.Index + 1}/{b.Index + 1}");
            }
        }
        // A polygon that passes the crossing checks but has near-zero area is rejected as
        // degenerate; PolygonArea is unsigned, so either winding order is accepted.
        if (GeometryMath.PolygonArea(polygon) <= 1e-12)
            throw new DxfValidationException("DegenerateContour", string.Empty);
    }

    /// <summary>
    /// Z component of the cross product of the two vectors from shared. Its sign tells which side
    /// of the first vector the second point lies on.
    /// </summary>
    private static double Cross(Point2D shared, Point2D firstOther, Point2D secondOther)
        => (firstOther.X - shared.X) * (secondOther.Y - shared.Y) - (firstOther.Y - shared.Y) * (secondOther.X - shared.X);

    /// <summary>
    /// Absolute threshold: the distance must be at most 1e-9 in the units of the given points.
    /// </summary>
    private static bool IsOnSegment(Point2D point, Point2D start, Point2D end)
        => GeometryMath.PointSegmentDistanceSquared(point.X, point.Y, start.X, start.Y, end.X, end.Y) <= 1e-18;

    /// <summary>
    /// Index is the position of the start vertex in its polygon, so the edge index + 1, taken
    /// modulo the length, is the next edge.
    /// </summary>
    private readonly record struct ValidationEdge(Point2D Start, Point2D End, int Index)
    {
        internal double MinX => Math.Min(Start.X, End.X);
        internal double MaxX => Math.Max(Start.X, End.X);
    }

    /// <summary>
    /// First rejects pairs whose bounding boxes are apart by more than ContactEpsilon. A proper
    /// crossing needs strictly opposite signs on both sides. Otherwise, touching and collinear
    /// overlap are caught by testing each endpoint against the other segment, so shared endpoints
    /// count as intersecting.
    /// </summary>
    private static bool SegmentsIntersect(ValidationEdge a, ValidationEdge b)
    {
        if (a.MaxX + ContactEpsilon < b.MinX || b.MaxX + ContactEpsilon < a.MinX
            || Math.Max(a.Start.Y, a.End.Y) + ContactEpsilon < Math.Min(b.Start.Y, b.End.Y)
            || Math.Max(b.Start.Y, b.End.Y) + ContactEpsilon < Math.Min(a.Start.Y, a.End.Y))
            return false;
        double otherA = Cross(a.Start, a.End, b.Start);
        double otherB = Cross(a.Start, a.End, b.End);
        double otherC = Cross(b.Start, b.End, a.Start);
        double otherD = Cross(b.Start, b.End, a.End);
        if ((otherA > 0 && otherB < 0 || otherA < 0 && otherB > 0) && (otherC > 0 && otherD < 0 || otherC < 0 && otherD > 0)) return true;
        return IsOnSegment(a.Start, b.Start, b.End) || IsOnSegment(a.End, b.Start, b.End)
            || IsOnSegment(b.Start, a.Start, a.End) || IsOnSegment(b.End, a.Start, a.End);
    }

    /// <summary>
    /// Sorts later's edges by MinX and, for each edge of earlier, scans until an edge starts beyond
    /// its MaxX. Edges that end to the left are still visited, so each visit is counted against the
    /// budget.
    /// </summary>
    private static bool PolygonsIntersect(Point2D[] earlier, Point2D[] later, ref long geometryChecks)
    {
        var edges = Enumerable.Range(0, later.Length).Select(index => new ValidationEdge(
            later[index], later[(index + 1) % later.Length], index)).OrderBy(static edge => edge.MinX).ToArray();
        for (int index = 0; index < earlier.Length; index++)
        {
            var candidate = new ValidationEdge(earlier[index], earlier[(index + 1) % earlier.Length], index);
            foreach (var other in edges)
            {
                UpdateChecks(ref geometryChecks);
                if (other.MinX > candidate.MaxX + ContactEpsilon) break;
                if (SegmentsIntersect(candidate, other)) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True when second holds the same points as first in any rotation and in either direction. It
    /// aligns on the first occurrence of first[0] in second. For first [A,B,C] and second [C,B,A],
    /// the offset is 2: forward fails at B against C, while the reverse walk reads B and then C and
    /// matches.
    /// </summary>
    private static bool SequenceEqual(Point2D[] first, Point2D[] second, ref long geometryChecks)
    {
        UpdateChecks(ref geometryChecks);
        if (first.Length != second.Length) return false;
        int offset = -1;
        for (int i = 0; i < second.Length; i++)
        {
            UpdateChecks(ref geometryChecks);
            if (second[i] == first[0]) { offset = i; break; }
        }
        if (offset < 0) return false;
        bool forwardMatch = true, reverseMatch = true;
        for (int i = 0; i < first.Length && (forwardMatch || reverseMatch); i++)
        {
            UpdateChecks(ref geometryChecks);
            forwardMatch &= first[i] == second[(offset + i) % second.Length];
            reverseMatch &= first[i] == second[(offset - i + second.Length) % second.Length];
        }
        return forwardMatch || reverseMatch;
    }

    /// <summary>
    /// Splits the text into lines, accepting CRLF, CR or LF, and pairs each group code line with
    /// the line after it. Trailing blank lines are ignored, but the remaining line count must be
    /// even. Values are trimmed. When a SECTION marker appears, section structure is enforced;
    /// without one, a bare entity list with no EOF is accepted.
    /// </summary>
    private static List<Pair> ParsePairs(string content)
    {
        string[] lines = content.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n', StringSplitOptions.None);
        var pairs = new List<Pair>(lines.Length / 2);
        int count = lines.Length;
        while (count > 0 && string.IsNullOrWhiteSpace(lines[count - 1])) count--;
        if (count % 2 != 0) throw new DxfValidationException("InvalidFile", string.Empty);
        for (int index = 0; index < count; index += 2)
        {
            // Strips a leading byte-order mark. A bad group code reports the 1-based line number
            // as detail.
            if (!int.TryParse(lines[index].Trim().TrimStart('\uFEFF'), NumberStyles.Integer, CultureInfo.InvariantCulture, out int code))
                throw new DxfValidationException("InvalidFile", (index + 1).ToString());
            pairs.Add(new Pair(code, lines[index + 1].Trim()));
        }
        if (pairs.Any(static p => p.Code == 0 && p.Value == "SECTION"))
        {
            // Checks only code-0 markers. Sections must not nest, ENDSEC must close an open
            // section, EOF must not fall inside a section, and the final pair must be exactly
            // 0/EOF.
            bool inSection = false;
            foreach (Pair pair in pairs.Where(static p => p.Code == 0))
            {
                if (pair.Value == "SECTION")
                {
                    if (inSection) throw new DxfValidationException("InvalidFile", string.Empty);
                    inSection = true;
                }
                if (pair.Value == "ENDSEC")
                {
                    if (!inSection) throw new DxfValidationException("InvalidFile", string.Empty);
                    inSection = false;
                }
                if (pair.Value == "EOF" && inSection) throw new DxfValidationException("InvalidFile", string.Empty);
            }
            if (inSection || pairs[^1] != new Pair(0, "EOF"))
                throw new DxfValidationException("InvalidFile", string.Empty);
        }
        return pairs;
    }

    /// <summary>
    /// Walks the pairs entity by entity, keeping track of the current section. Only the ENTITIES
    /// section is read, and a file without any SECTION marker is treated as one ENTITIES section.
    /// LWPOLYLINE, POLYLINE, LINE, ARC, CIRCLE, TEXT and MTEXT are parsed, HATCH is skipped with a
    /// warning, and any other entity type there throws UnsupportedEntity.
    /// </summary>
    private static (List<Polyline> Polylines, List<Circle> Circles, List<string> Texts) ParseEntities(
        List<Pair> pairs,
        List<DxfDiagnostic> diagnostics)
    {
        List<Polyline> polylines = [];
        List<Circle> circles = [];
        List<string> texts = [];
        string section = pairs.Any(static p => p.Code == 0 && p.Value == "SECTION") ? string.Empty : "ENTITIES";
        int index = 0;
        while (index < pairs.Count)
        {
            // Pairs that do not start an entity are skipped one by one, which also steps through
            // header and table content.
            if (pairs[index].Code != 0)
            {
                index++;
                continue;
            }
            string type = pairs[index].Value.ToUpperInvariant();
            if (type == "SECTION")
            {
                if (index + 1 >= pairs.Count || pairs[index + 1].Code != 2)
                    throw new DxfValidationException("InvalidFile", string.Empty);
                section = pairs[index + 1].Value.ToUpperInvariant();
                index += 2;
                continue;
            }
            if (type == "ENDSEC")
            {
                section = string.Empty;
                index++;
                continue;
            }
            if (section != "ENTITIES" || type == "EOF")
            {
                index++;
                continue;
            }
            // end is the index of the next code-0 pair, so the entity's own pairs are [index + 1,
            // end).
            int end = NextEntityStart(pairs, index + 1);
            // Group 67 equal to 1 marks a paper-space entity, and the whole import is rejected.
            if (Number(pairs, index + 1, end, 67) == 1)
                throw new DxfValidationException("PaperSpace", string.Empty);
            if (type is "LWPOLYLINE" or "POLYLINE" or "LINE" or "ARC" or "CIRCLE")
                RequireCentered(pairs, index + 1, end);
            if (type == "LWPOLYLINE")
            {
                int next = NextEntityStart(pairs, index + 1);
                polylines.Add(ReadLwPolyline(pairs, index + 1, next));
                index = next;
            }
            else if (type == "POLYLINE")
            {
                // POLYLINE spans several entities up to SEQEND, so ReadPolyline returns the index
                // after them.
                index = ReadPolyline(pairs, index, polylines);
            }
            else if (type == "CIRCLE")
            {
                int next = NextEntityStart(pairs, index + 1);
                double? x = Number(pairs, index + 1, next, 10);
                double? y = Number(pairs, index + 1, next, 20);
                double? radius = Number(pairs, index + 1, next, 40);
                // The negated comparison also rejects a missing radius, because a null compared
                // with > is false.
                if (x is null || y is null || !(radius > 0))
                    throw new DxfValidationException("InvalidNumber", "CIRCLE");
                circles.Add(new Circle(x.Value, y.Value, radius.Value));
                index = next;
            }
            else if (type is "LINE" or "ARC")
            {
                polylines.Add(ReadLineOrArc(pairs, index + 1, end, type));
                index = end;
            }
            else if (type is "TEXT" or "MTEXT")
            {
                int next = NextEntityStart(pairs, index + 1);
                // Joins group 1 and group 3 values in the order they appear, which covers MTEXT
                // content that is split across several pairs.
                string text = string.Concat(pairs.Skip(index + 1).Take(next - index - 1)
                    .Where(static p => p.Code is 1 or 3)
                    .Select(static p => p.Value));
                if (!string.IsNullOrWhiteSpace(text))
                    texts.Add(NormalizeMText(text));
                index = next;
            }
            else
            {
                // Only HATCH is tolerated. Any other unlisted entity in ENTITIES, for example
                // SPLINE, fails the import.
                if (type == "HATCH")
                    diagnostics.Add(new DxfDiagnostic("IgnoredEntity", DxfIssueSeverity.Warning, type));
                else
                    throw new DxfValidationException("UnsupportedEntity", type);
                index = end;
            }
        }
        return (polylines, circles, texts);
    }

    /// <summary>
    /// Builds vertices as pairs arrive. Each group 10 completes the pending vertex and starts a new
    /// one, group 20 sets its y, and group 42 sets its bulge. So 10,20,42,10,20 gives two vertices,
    /// the first with a bulge. Bit 1 of group 70 marks the polyline closed.
    /// </summary>
    private static Polyline ReadLwPolyline(List<Pair> pairs, int start, int end)
    {
        bool closed = false;
        var vertices = new List<Vertex>();
        double? x = null, y = null;
        double bulge = 0;
        for (int index = start; index < end; index++)
        {
            Pair pair = pairs[index];
            if (pair.Code == 70 && TryInt(pair.Value, out int flags)) closed = (flags & 1) != 0;
            else if (pair.Code == 10) { AddVertex(); x = NumberValue(pair.Value); }
            else if (pair.Code == 20) y = NumberValue(pair.Value);
            else if (pair.Code == 42) bulge = NumberValue(pair.Value);
        }
        // Completes the last pending vertex, which no following group 10 has completed.
        AddVertex();
        // When group 90 is present, it must equal the number of vertices actually read.
        var declared = Number(pairs, start, end, 90);
        if (declared is not null && declared != vertices.Count)
            throw new DxfValidationException(
                "InvalidFile",
                "LWPOLYLINE count mismatch.");
        if (vertices.Count > MaximumContourPoints) throw new DxfValidationException("TooManyPoints", string.Empty);
        return new Polyline(vertices, closed, true);

        // A vertex with only x or only y is an error, which also rejects a group 20 that arrives
        // before its group 10.
        void AddVertex()
        {
            if (x.HasValue != y.HasValue) throw new DxfValidationException("InvalidNumber", "LWPOLYLINE");
            if (x.HasValue && y.HasValue) vertices.Add(new Vertex(x.Value, y.Value, bulge));
            if (vertices.Count > MaximumContourPoints) throw new DxfValidationException("TooManyPoints", string.Empty);
            x = null;
            y = null;
            bulge = 0;
        }
    }

    /// <summary>
    /// Reads the POLYLINE header, then each VERTEX entity until SEQEND, and adds one polyline. Any
    /// other entity before SEQEND, or a missing SEQEND, throws InvalidFile. Returns the index just
    /// past SEQEND's own pairs.
    /// </summary>
    private static int ReadPolyline(List<Pair> pairs, int polyline, List<Polyline> polylines)
    {
        int scan = NextEntityStart(pairs, polyline + 1);
        // Closed when any group 70 in the header has bit 1 set. The flag-mask check below reads
        // only the first group 70.
        bool closed = pairs.Skip(polyline + 1).Take(scan - polyline - 1)
            .Any(static p => p.Code == 70 && TryInt(p.Value, out int flags) && (flags & 1) != 0);
        // Any of the flag bits in mask 88 rejects the polyline as NonPlanar.
        if (((int)(Number(pairs, polyline + 1, scan, 70) ?? 0) & 88) != 0)
            throw new DxfValidationException("NonPlanar", string.Empty);
        int index = scan;
        var vertices = new List<Vertex>();
        bool sawSeqEnd = false;
        while (index < pairs.Count && pairs[index].Code == 0)
        {
            string type = pairs[index].Value.ToUpperInvariant();
            if (type == "SEQEND") { index = NextEntityStart(pairs, index + 1); sawSeqEnd = true; break; }
            if (type != "VERTEX") break;
            int next = NextEntityStart(pairs, index + 1);
            RequireCentered(pairs, index + 1, next);
            double? x = Number(pairs, index + 1, next, 10), y = Number(pairs, index + 1, next, 20);
            double bulge = Number(pairs, index + 1, next, 42) ?? 0;
            if (x is null || y is null) throw new DxfValidationException("InvalidNumber", "VERTEX");
            vertices.Add(new Vertex(x.Value, y.Value, bulge));
            if (vertices.Count > MaximumContourPoints) throw new DxfValidationException("TooManyPoints", string.Empty);
            index = next;
        }
        if (!sawSeqEnd)
            throw new DxfValidationException("InvalidFile", "SEQEND");
        polylines.Add(new Polyline(vertices, closed, true));
        return index;
    }

    /// <summary>
    /// Converts a polyline into points in its own drawing units. Each vertex is emitted followed by
    /// the interior points of its outgoing arc. A repeated closing vertex is dropped first, and on
    /// a closed polyline the last vertex's bulge shapes the edge back to the first. A straight
    /// square with four vertices gives four points.
    /// </summary>
    private static Point2D[] NormalizePolyline(Polyline polyline, double scale)
    {
        var vertices = polyline.Vertices;
        int count = vertices.Count;
        // Exact equality only. A near-equal end vertex stays in the list and forms a very short
        // closing edge.
        if (count > 1 && vertices[0].X == vertices[^1].X && vertices[0].Y == vertices[^1].Y) count--;
        var result = new List<Point2D>();
        for (int index = 0; index < count; index++)
        {
            Vertex current = vertices[index];
            result.Add(new Point2D(current.X, current.Y));
            int nextIndex = index + 1;
            if (nextIndex >= count)
            {
                // An open polyline gets no closing edge. BuildImportResult always passes it
                // closed.
                if (!polyline.Closed) break;
                nextIndex = 0;
            }
            AppendArc(result, current, vertices[nextIndex], scale);
            if (result.Count > MaximumContourPoints) throw new DxfValidationException("TooManyPoints", string.Empty);
        }
        return result.ToArray();
    }

    /// <summary>
    /// Adds the interior points of the arc described by start.Bulge, which is the tangent of a
    /// quarter of the swept angle; positive bulges turn counterclockwise. It adds segments − 1
    /// points because the end point comes from the next vertex. A bulge of 1 from (0,0) to (2,0) is
    /// a half circle centred at (1,0), passing through (1,−1).
    /// </summary>
    private static void AppendArc(List<Point2D> points, Vertex start, Vertex end, double scale)
    {
        double bulge = start.Bulge;
        // Very large bulges describe nearly full circles over a tiny chord and are rejected.
        if (Math.Abs(bulge) > 1e6) throw new DxfValidationException("InvalidNumber", "bulge");
        if (bulge == 0) return;
        double deltaX = end.X - start.X;
        double deltaY = end.Y - start.Y;
        double chord = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
        // A curved edge between two coincident vertices has no defined circle.
        if (chord < 1e-12) throw new DxfValidationException("DegenerateContour", "bulge");
        double sweep = 4.0 * Math.Atan(bulge);
        double middleX = (start.X + end.X) / 2.0;
        double middleY = (start.Y + end.Y) / 2.0;
        // Signed distance from the chord midpoint to the centre, measured along the chord's left
        // normal. A bulge of 1 gives 0, so the centre lies on the chord.
        double offset = chord * (1.0 - bulge * bulge) / (4.0 * bulge);
        double centerX = middleX - deltaY / chord * offset;
        double centerY = middleY + deltaX / chord * offset;
        double radius = Math.Sqrt((start.X - centerX) * (start.X - centerX) + (start.Y - centerY) * (start.Y - centerY));
        int segments = RequiredArcSegments(radius * scale, Math.Abs(sweep), 2);
        if (segments > MaximumContourPoints - points.Count) throw new DxfValidationException("TooManyPoints", string.Empty);
        for (int index = 1; index < segments; index++)
        {
            double angle = sweep * index / segments;
            // cos(angle) − 1 is computed as −2·sin²(angle/2), which stays accurate for the small
            // steps used on large radii.
            double cosineMinusOne = -2.0 * Math.Pow(Math.Sin(angle / 2.0), 2.0);
            double sine = Math.Sin(angle);
            double relativeX = start.X - centerX;
            double relativeY = start.Y - centerY;
            // Rotates the start point about the centre by angle, written relative to the start so
            // no separate centre term is added.
            points.Add(new Point2D(
                start.X + relativeX * cosineMinusOne - relativeY * sine,
                start.Y + relativeX * sine + relativeY * cosineMinusOne));
        }
    }

    /// <summary>
    /// Picks a segment count so that each chord strays at most 0.00099 mm from the arc, using the
    /// sagitta 2r·sin²(step/4). Radius must be in millimetres. For r = 10 mm the step is about
    /// 0.02814 rad, so a full circle needs ceil(223.3) = 224 segments.
    /// </summary>
    private static int RequiredArcSegments(
        double radius,
        double arcSpanRadians,
        int minimumSegments)
    {
        if (!double.IsFinite(radius) || radius <= 0)
            throw new DxfValidationException("InvalidNumber", "radius");
        double maxStep = 4.0 * Math.Asin(Math.Sqrt(Math.Min(1.0, 0.00099 / (2.0 * radius))));
        // No step is wider than 0.17453292519943295 rad (10°), so even tiny arcs get at least 36
        // segments per full turn.
        maxStep = Math.Min(maxStep, 0.17453292519943295);
        double segments = Math.Max(minimumSegments, Math.Ceiling(arcSpanRadians / maxStep));
        if (!double.IsFinite(segments) || segments > MaximumContourPoints)
            throw new DxfValidationException("TooManyPoints", string.Empty);
        return (int)segments;
    }

    private static Point2D[] EmitCircle(Circle circle, double scale)
    {
        // Checks the circle's extent against the 1e9 mm coordinate limit before tessellating.
        if ((Math.Abs(circle.X) + circle.Radius) * scale > 1e9
            || (Math.Abs(circle.Y) + circle.Radius) * scale > 1e9)
            throw new DxfValidationException("InvalidNumber", string.Empty);
        int required = RequiredArcSegments(circle.Radius * scale, Math.PI * 2.0, 72);
        // Because + binds tighter than &, this rounds up to a multiple of four, for example 73 to
        // 76 and 224 to 224.
        int segments = required + 3 & ~3;
        if (segments > MaximumContourPoints) throw new DxfValidationException("TooManyPoints", string.Empty);
        var points = new Point2D[segments];
        for (int index = 0; index < segments; index++)
        {
            // Points start at angle 0, on the positive x side of the centre, and run
            // counterclockwise in drawing units.
            double angle = Math.PI * 2.0 * index / segments;
            points[index] = new Point2D(circle.X + circle.Radius * Math.Cos(angle), circle.Y + circle.Radius * Math.Sin(angle));
        }
        return points;
    }

    /// <summary>
    /// Returns the index of the next code-0 pair, or pairs.Count when none follows.
    /// </summary>
    private static int NextEntityStart(List<Pair> pairs, int start)
    {
        int end = start;
        while (end < pairs.Count && pairs[end].Code != 0) end++;
        return end;
    }

    /// <summary>
    /// Parses the first pair with the given code in [start, end). Returns null when the code is
    /// absent, and throws InvalidNumber when the value is malformed.
    /// </summary>
    private static double? Number(List<Pair> pairs, int start, int end, int code)
    {
        for (int index = start; index < end; index++)
            if (pairs[index].Code == code) return NumberValue(pairs[index].Value);
        return null;
    }

    private static double NumberValue(string raw)
    {
        // Parses with the invariant culture, so "1,5" is rejected. NaN and infinities are rejected
        // too, and the error detail is truncated to 40 characters.
        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value))
            throw new DxfValidationException("InvalidNumber", raw[..Math.Min(raw.Length, 40)]);
        return value;
    }

    private static bool TryInt(string raw, out int value)
        => int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Replaces MTEXT paragraph breaks with spaces and removes braces. Other inline formatting
    /// codes are left in the text.
    /// </summary>
    private static string NormalizeMText(string text)
        => text.Replace("\\P", " ")
            .Replace("{", string.Empty)
            .Replace("}", string.Empty)
            .Trim();

    /// <summary>
    /// Rejects entity data that does not lie flat in the drawing plane. Each listed group code must
    /// be absent or zero, and group 230 must be absent or 1. For polylines and vertices, width
    /// groups 40, 41 and 43 must be zero, and any group 70 must be an integer.
    /// </summary>
    private static void RequireCentered(List<Pair> pairs, int start, int end)
    {
        foreach (int code in new[] { 30, 31, 38, 39, 210, 220 })
            if ((Number(pairs, start, end, code) ?? 0) != 0)
                throw new DxfValidationException("NonPlanar", code.ToString());
        if ((Number(pairs, start, end, 230) ?? 1) != 1) throw new DxfValidationException("NonPlanar", "Extrusion direction must be the drawing plane normal.");
        for (int index = start; index < end; index++)
        {
            int code = pairs[index].Code;
            // pairs[start − 1] is the entity's own type pair, so the width rule skips CIRCLE and
            // ARC, which use group 40 for their radius.
            if ((code is 40 or 41 or 43) && (pairs[start - 1].Value is "LWPOLYLINE" or "POLYLINE" or "VERTEX"))
                if (NumberValue(pairs[index].Value) != 0) throw new DxfValidationException("NonZeroWidth", string.Empty);
            if (code == 70 && !TryInt(pairs[index].Value, out _)) throw new DxfValidationException(
                    "InvalidNumber",
                    "Invalid entity flag.");
        }
    }

    /// <summary>
    /// A LINE becomes a two-vertex open polyline. An ARC becomes two vertices: its start point,
    /// carrying a bulge, and its end point. Both set CanCloseByFlag to false, so they can close
    /// only by stitching to other entities or by being within the gap tolerance.
    /// </summary>
    private static Polyline ReadLineOrArc(List<Pair> pairs, int start, int end, string type)
    {
        double x = RequiredNumber(10);
        double y = RequiredNumber(20);
        if (type == "LINE")
            return new Polyline([new Vertex(x, y, 0), new Vertex(RequiredNumber(11), RequiredNumber(21), 0)], false);
        double radius = RequiredNumber(40);
        double startAngle = RequiredNumber(50);
        double endAngle = RequiredNumber(51);
        if (radius <= 0) throw new DxfValidationException("InvalidNumber", "ARC");
        // Counterclockwise sweep in degrees, wrapped into [0, 360). Start 350 and end 10 give 20.
        // Equal angles give 0 and are rejected rather than read as a full circle.
        double sweep = ((endAngle - startAngle) % 360.0 + 360.0) % 360.0;
        if (sweep == 0) throw new DxfValidationException("DegenerateContour", "ARC");
        var (startCos, startSin) = GeometryMath.RotationCosSin(startAngle);
        var (endCos, endSin) = GeometryMath.RotationCosSin(endAngle);
        // tan(sweep·π/720) is the tangent of a quarter of the sweep, so a 90° arc gets a bulge of
        // about 0.4142.
        return new Polyline(
            [
                new Vertex(x + radius * startCos, y + radius * startSin, Math.Tan(sweep * Math.PI / 720.0)),
                new Vertex(x + radius * endCos, y + radius * endSin, 0)
            ],
            false);

        // Any missing required group throws InvalidNumber with the entity type as detail.
        double RequiredNumber(int code)
        {
            double? value = Number(pairs, start, end, code);
            if (!value.HasValue) throw new DxfValidationException("InvalidNumber", type);
            return value.GetValueOrDefault();
        }
    }

    /// <summary>
    /// Joins separate entities before contours are built. It snaps overshooting LINE ends together,
    /// removes exact duplicate line segments, rejects branching junctions, and then stitches open
    /// paths end to end. All distances are compared in millimetres against the repair tolerance.
    /// </summary>
    private void RepairPolylines(List<Polyline> polylines, double scale, List<DxfDiagnostic> diagnostics, List<DxfRepairMark> repairMarks)
    {
        long checks = 0;
        RepairExactCollinearContinuations(polylines, scale, diagnostics, repairMarks, ref checks);
        for (int index = 0; index < polylines.Count; index++)
        {
            Polyline polyline = polylines[index];
            // Only straight two-vertex open polylines, such as single LINEs, are compared with
            // earlier ones. Vertex records compare exactly, bulge included, in either direction.
            if (!polyline.Closed && polyline.Vertices.Count == 2 && !polyline.Vertices.Any(static v => v.Bulge != 0))
            {
                for (int reverse = 0; reverse < index; reverse++)
                {
                    UpdateChecks(ref checks);
                    Polyline other = polylines[reverse];
                    if (!other.Closed && other.Vertices.Count == 2
                        && (polyline.Vertices.SequenceEqual(other.Vertices)
                        || polyline.Vertices.SequenceEqual(other.Vertices.AsEnumerable().Reverse())))
                    {
                        Vertex start = polyline.Vertices[0];
                        Vertex end = polyline.Vertices[^1];
                        repairMarks.Add(new DxfRepairMark(new Point2D(start.X * scale, start.Y * scale),
                            new Point2D(end.X * scale, end.Y * scale), "Removed exact back-and-forth line overlap.", 0));
                        polylines.RemoveAt(index--);
                        diagnostics.Add(new DxfDiagnostic("Removed exact back-and-forth line overlap.", DxfIssueSeverity.Repair, string.Empty));
                        break;
                    }
                }
            }
        }
        // Counts other open-path endpoints within tolerance of each endpoint. Three LINEs meeting
        // at one point give two contacts and reject the file, because stitching would have to
        // choose a branch.
        for (int first = 0; first < polylines.Count; first++)
        {
            if (!IsOpenPath(polylines[first])) continue;
            Vertex[] endpoints = [polylines[first].Vertices[0], polylines[first].Vertices[^1]];
            foreach (Vertex endpoint in endpoints)
            {
                int contacts = 0;
                for (int second = 0; second < polylines.Count; second++)
                {
                    UpdateChecks(ref checks);
                    if (first == second || !IsOpenPath(polylines[second])) continue;
                    if (AreWithinRepairTolerance(endpoint, polylines[second].Vertices[0])) contacts++;
                    if (AreWithinRepairTolerance(endpoint, polylines[second].Vertices[^1])) contacts++;
                }
                if (contacts > 1) throw new DxfValidationException("Branching or four-edge junction at LINE endpoint.", string.Empty);
            }
        }
        // Grows polylines[first] only at its end. Each step takes the first later open path whose
        // start matches, appended as is, or whose end matches, appended reversed.
        for (int first = 0; first < polylines.Count; first++)
        {
            while (IsOpenPath(polylines[first]))
            {
                int merge = -1;
                bool reverseMerge = false;
                for (int second = first + 1; second < polylines.Count; second++)
                {
                    UpdateChecks(ref checks);
                    if (!IsOpenPath(polylines[second])) continue;
                    if (AreWithinRepairTolerance(polylines[first].Vertices[^1], polylines[second].Vertices[0]))
                    {
                        merge = second;
                        break;
                    }
                    if (AreWithinRepairTolerance(polylines[first].Vertices[^1], polylines[second].Vertices[^1]))
                    {
                        merge = second;
                        reverseMerge = true;
                        break;
                    }
                }
                if (merge < 0) break;
                List<Vertex> first_vertices = polylines[first].Vertices.ToList();
                List<Vertex> next_vertices = reverseMerge ? ReverseVertices(polylines[merge].Vertices) : polylines[merge].Vertices;
                Vertex start = first_vertices[^1];
                Vertex end = next_vertices[0];
                // The two joining vertices lie within tolerance but differ in position.
                bool reversedNeedsBulge = start.X != end.X || start.Y != end.Y;
                bool firstHadBulge = first_vertices.Count > 1 && first_vertices[^2].Bulge != 0;
                // When both sides of the joint are curved and the points differ, either choice of
                // joint position would distort one of the arcs, so the import is rejected.
                if (reversedNeedsBulge && firstHadBulge && end.Bulge != 0)
                    throw new DxfValidationException("A reversed open-path continuation would add an undelivered curve.", string.Empty);
                repairMarks.Add(new DxfRepairMark(new Point2D(start.X * scale, start.Y * scale),
                    new Point2D(end.X * scale, end.Y * scale), "Stitched connected open DXF path.",
                    Math.Sqrt((start.X - end.X) * (start.X - end.X) + (start.Y - end.Y) * (start.Y - end.Y)) * scale));
                // If only the next path begins with a curve, its exact start vertex replaces the
                // joint, and the straight edge of the first path absorbs the move. Otherwise the
                // first path's end point stays and takes over the next path's outgoing bulge.
                first_vertices[^1] = end.Bulge != 0 && reversedNeedsBulge && !firstHadBulge ? end : first_vertices[^1] with { Bulge = end.Bulge };
                first_vertices.AddRange(next_vertices.Skip(1));
                if (first_vertices.Count > MaximumContourPoints) throw new DxfValidationException("TooManyPoints", string.Empty);
                // The merged polyline is created with CanCloseByFlag false, so a stitched path can
                // close only through the gap tolerance.
                polylines[first] = new Polyline(first_vertices, false);
                polylines.RemoveAt(merge);
                diagnostics.Add(new DxfDiagnostic("Stitched connected open DXF path.", DxfIssueSeverity.Repair, string.Empty));
                // Keeps extending while the path is still open. Once its ends meet within
                // tolerance, BuildImportResult closes it.
                if (IsOpenPath(polylines[first])) continue;
                break;
            }
        }

        bool AreWithinRepairTolerance(Vertex a, Vertex b)
            => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y)) * scale
                <= _maximumRepairToleranceMm + ContactEpsilon;

        // A path whose own ends already lie within tolerance is treated as closed and takes no
        // part in stitching or branch checks.
        bool IsOpenPath(Polyline polyline)
            => !polyline.Closed && polyline.Vertices.Count >= 2
                && !AreWithinRepairTolerance(polyline.Vertices[0], polyline.Vertices[^1]);
    }

    /// <summary>
    /// Snaps the nearest endpoints of two unbulged LINE fragments that cross within the repair
    /// tolerance onto their intersection, recording each drawn repair transition.
    /// </summary>
    private void RepairExactCollinearContinuations(
        List<Polyline> polylines,
        double scale,
        List<DxfDiagnostic> diagnostics,
        List<DxfRepairMark> repairMarks,
        ref long geometryChecks)
    {
        // Only a crossing that lies on both segments is considered, so lines that stop short of
        // each other are left alone here. For example, A (0,0)-(10.0005,0) and B
        // (10,-5)-(10,0.0004) cross at (10,0); gaps of 0.0005 and 0.0004 mm fit the default
        // tolerance, so both ends move there.
        for (var first = 0; first < polylines.Count; first++)
        {
            Polyline outgoing = polylines[first];
            // Only straight two-vertex open polylines, such as LINE entities, take part.
            if (outgoing is not { Closed: false, Vertices.Count: 2 }) continue;
            if (outgoing.Vertices.Any(static vertex => vertex.Bulge != 0)) continue;
            for (var second = first + 1; second < polylines.Count; second++)
            {
                UpdateChecks(ref geometryChecks);
                Polyline incoming = polylines[second];
                if (incoming is not { Closed: false, Vertices.Count: 2 }) continue;
                if (incoming.Vertices.Any(static vertex => vertex.Bulge != 0)) continue;
                if (!TryIntersectSegments(outgoing.Vertices[0], outgoing.Vertices[1], incoming.Vertices[0],
                        incoming.Vertices[1], out Vertex intersection)) continue;
                int outgoingIndex = NearestEndpoint(outgoing, intersection, scale, out double outgoingGap);
                int incomingIndex = NearestEndpoint(incoming, intersection, scale, out double incomingGap);
                if (outgoingGap > _maximumRepairToleranceMm + ContactEpsilon
                    || incomingGap > _maximumRepairToleranceMm + ContactEpsilon) continue;
                // Both ends already lie at the crossing, so nothing is recorded.
                if (outgoingGap <= 1e-12 && incomingGap <= 1e-12) continue;
                outgoing = RepairEndpoint(outgoing, outgoingIndex, intersection, scale, outgoingGap, repairMarks);
                incoming = RepairEndpoint(incoming, incomingIndex, intersection, scale, incomingGap, repairMarks);
                // Stored back at once, so later pairs in this loop see the snapped coordinates.
                polylines[first] = outgoing;
                polylines[second] = incoming;
                diagnostics.Add(new DxfDiagnostic("Snapped a nearly crossing LINE endpoint.", DxfIssueSeverity.Repair,
                    Math.Max(outgoingGap, incomingGap)
                        .ToString("0.####", CultureInfo.InvariantCulture) + " mm"));
            }
        }
    }

    /// <summary>
    /// Moves one endpoint onto target and records a mark from the old position to the new one. A
    /// gap of 1e-12 mm or less returns the polyline unchanged.
    /// </summary>
    private static Polyline RepairEndpoint(Polyline polyline, int index, Vertex target, double scale, double gapMm, List<DxfRepairMark> repairMarks)
    {
        if (gapMm <= 1e-12) return polyline;
        var vertices = polyline.Vertices.ToList();
        Vertex original = vertices[index];
        vertices[index] = original with { X = target.X, Y = target.Y };
        repairMarks.Add(new DxfRepairMark(
            new Point2D(original.X * scale, original.Y * scale),
            new Point2D(target.X * scale, target.Y * scale),
            "Snapped a nearly crossing LINE endpoint.",
            gapMm));
        return polyline with { Vertices = vertices };
    }

    /// <summary>
    /// Returns index 0 or the last index, whichever end is closer to target, with ties going to the
    /// start. The distance in millimetres is returned through gapMm.
    /// </summary>
    private static int NearestEndpoint(Polyline polyline, Vertex target, double scale, out double gapMm)
    {
        double startGap = Distance(polyline.Vertices[0], target) * scale;
        double endGap = Distance(polyline.Vertices[^1], target) * scale;
        gapMm = Math.Min(startGap, endGap);
        return startGap <= endGap ? 0 : polyline.Vertices.Count - 1;
    }

    private static double Distance(Vertex first, Vertex second)
        => Math.Sqrt((first.X - second.X) * (first.X - second.X) + (first.Y - second.Y) * (first.Y - second.Y));

    /// <summary>
    /// Intersects the two segments as parametric lines. Parallel pairs are rejected, and the
    /// crossing must fall on both segments, endpoints included, with 1e-12 slack. On false,
    /// intersection is null and must not be read.
    /// </summary>
    private static bool TryIntersectSegments(
        Vertex aStart, Vertex aEnd, Vertex bStart, Vertex bEnd, out Vertex intersection)
    {
        double aX = aEnd.X - aStart.X, aY = aEnd.Y - aStart.Y;
        double bX = bEnd.X - bStart.X, bY = bEnd.Y - bStart.Y;
        double denominator = aX * bY - aY * bX;
        if (Math.Abs(denominator) <= 1e-12)
        {
            intersection = null!;
            return false;
        }

        double deltaX = bStart.X - aStart.X, deltaY = bStart.Y - aStart.Y;
        double aParameter = (deltaX * bY - deltaY * bX) / denominator;
        double bParameter = (deltaX * aY - deltaY * aX) / denominator;
        const double epsilon = 0.000000000001;
        if (aParameter < -epsilon || aParameter > 1 + epsilon || bParameter < -epsilon || bParameter > 1 + epsilon)
        {
            intersection = null!;
            return false;
        }
        // The returned vertex has a zero bulge.
        intersection = new Vertex(aStart.X + aParameter * aX, aStart.Y + aParameter * aY, 0);
        return true;
    }

    /// <summary>
    /// Reverses the direction of a path. Each edge's bulge sits on its start vertex, so it moves to
    /// the edge's new start with its sign flipped: [A (bulge 0.5), B (bulge 0)] becomes [B (bulge
    /// −0.5), A (bulge 0)].
    /// </summary>
    private static List<Vertex> ReverseVertices(List<Vertex> vertices)
    {
        var reversed = new List<Vertex>(vertices.Count);
        for (int index = vertices.Count - 1; index >= 0; index--)
            reversed.Add(vertices[index] with { Bulge = index == 0 ? 0.0 : -vertices[index - 1].Bulge });
        return reversed;
    }

    /// <summary>Verifies a DXF import result against a persisted part shape.</summary>
    public static void ValidateSourceGeometry(SourceGeometry? source, Point2D[] outline, Point2D[][] holes)
    {
        // A part without source geometry is accepted without any check.
        if (source is null) return;
        source.ValidateBinding(outline, [.. holes.Select(Hole.Create)]);
        long checks = 0;
        // Contour 0 is compared with the outline and contour i with holes[i − 1], which is the
        // order used when the geometry was bound.
        for (int index = 0; index < source.Contours.Length; index++)
        {
            SourceContour contour = source.Contours[index];
            // Re-tessellates with the same routines and scaling as the import. Any change to
            // NormalizePolyline, AppendArc or EmitCircle therefore makes previously stored parts
            // fail this exact comparison.
            Point2D[] expected = contour.Circle is { } c
                ? EmitCircle(new Circle(c.X, c.Y, c.Radius), source.UnitScale)
                : NormalizePolyline(new Polyline(contour.Vertices.Select(static v => new Vertex(v.X, v.Y, v.Bulge)).ToList(), true), source.UnitScale);
            checks += expected.Length;
            // Totals expected points over all contours, using the same 100,000 cap as import.
            if (checks > MaximumContourPoints)
                throw new InvalidDataException("DXF source geometry has too many points.");
            if (source.UnitScale != 1)
                expected = expected.Select(p => new Point2D(p.X * source.UnitScale, p.Y * source.UnitScale)).ToArray();
            // Requires exact point-for-point equality. A mismatch throws InvalidDataException, and
            // tessellation errors surface as DxfValidationException, a subclass of it.
            if (!expected.AsSpan().SequenceEqual(index == 0 ? outline : holes[index - 1]))
                throw new InvalidDataException("DXF source geometry contour does not match imported geometry.");
        }
    }

    /// <summary>
    /// Exact coordinate equality; no tolerance is applied.
    /// </summary>
    private static bool ArePointsNear(Vertex a, Vertex b) => a.X == b.X && a.Y == b.Y;

    /// <summary>
    /// One group code and its trimmed value.
    /// </summary>
    private readonly record struct Pair(int Code, string Value);

    /// <summary>
    /// Bulge belongs to the edge leaving this vertex: 0 means straight, and otherwise it is the
    /// tangent of a quarter of the signed sweep. Value equality covers all three fields.
    /// </summary>
    private sealed record Vertex(double X, double Y, double Bulge);

    /// <summary>
    /// CanCloseByFlag is true only for polylines read from LWPOLYLINE and POLYLINE entities. Copies
    /// made with "with" share the same Vertices list unless a new list is supplied.
    /// </summary>
    private sealed record Polyline(List<Vertex> Vertices, bool Closed, bool CanCloseByFlag = false);

    /// <summary>
    /// Centre and radius in drawing units.
    /// </summary>
    private sealed record Circle(double X, double Y, double Radius);
}
