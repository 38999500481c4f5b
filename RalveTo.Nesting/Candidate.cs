/*
 * Represents a part at one fixed rotation angle, with its outline and holes rotated and shifted so
 * the bounding-box minimum is at the origin. Edges, width, height and a bounding radius are
 * precomputed. Geometry is built once per key in a bounded static cache and shared by every
 * Candidate with that key. Two counters record Create calls and actual builds, and
 * ResetGeometryCache clears both along with the cache.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

public sealed class Candidate
{
	private static int _createCalls;
	private static int _geometryBuilds;
	/// <summary>
	/// Tuple equality compares the outline and hole arrays by reference, so equal points held in
	/// different arrays produce separate entries; the PartShape itself is not in the key.
	/// </summary>
	private static readonly BoundedGeometryCache<
		(long GeometryVersion, Point2D[] Outline, Hole[] Holes, double AngleDegrees),
		Lazy<CachedGeometry>> GeometryCache = new(() => NestingResourcePolicy.CacheLimits.CandidateGeometries);
	private readonly CachedGeometry _geometry;

	private Candidate(PartShape part, double angleDegrees, CachedGeometry geometry)
	{
		Part = part;
		AngleDegrees = angleDegrees;
		_geometry = geometry;
	}

	public PartShape Part { get; }
	public double AngleDegrees { get; }
	public double AngleRadians => _geometry.AngleRadians;
	public double Width => _geometry.Width;
	public double Height => _geometry.Height;
	public Point2D RotatedMin => _geometry.RotatedMin;
	public Point2D[] Outline => _geometry.Outline;
	public Edge[] OutlineEdges => _geometry.OutlineEdges;
	public Hole[] Holes => _geometry.Holes;
	public double BoundingRadius => _geometry.BoundingRadius;
	public static BoundedCacheStatistics CacheRetention => GeometryCache.Statistics;
	public static int CreateCalls => _createCalls;
	public static int GeometryBuilds => Volatile.Read(ref _geometryBuilds);
	public static int CachedGeometries => GeometryCache.Count;
	public static GeometryCacheCounters CacheCounters => new(
		Volatile.Read(ref _createCalls),
		Volatile.Read(ref _geometryBuilds));
	public static void ResetGeometryCache()
	{
		GeometryCache.Clear();
		Interlocked.Exchange(ref _createCalls, 0);
		Interlocked.Exchange(ref _geometryBuilds, 0);
	}

	public static Candidate Create(PartShape part, double angleDegrees)
	{
		using var profile = EngineProfiler.Measure(EngineOperation.CandidateGeometry);
		Interlocked.Increment(ref _createCalls);
		var key = (part.GeometryVersion, part.Outline, part.Holes, angleDegrees);
		// The hit path avoids allocating a Lazy.
		if (GeometryCache.TryGet(key, out var cached))
		{
			return new Candidate(part, angleDegrees, cached.Value);
		}
		var lazy = new Lazy<CachedGeometry>(
			() => BuildGeometry(part.Outline, part.Holes, angleDegrees),
			LazyThreadSafetyMode.ExecutionAndPublication);
		// The build runs on first access to Value; ExecutionAndPublication makes threads that
		// share the stored Lazy wait for a single build.
		var geometry = GeometryCache.GetOrAdd(key, lazy).Value;
		return new Candidate(part, angleDegrees, geometry);
	}

	private static CachedGeometry BuildGeometry(Point2D[] outline, Hole[] holes, double angleDegrees)
	{
		Interlocked.Increment(ref _geometryBuilds);
		double angleRadians = GeometryMath.DegToRad(angleDegrees);
		var (cosine, sine) = GeometryMath.RotationCosSin(angleDegrees);
		var bounds = GeometryMath.Bounds(outline);
		// Holes are rotated about the outline's bounding-box minimum, the same pivot as the
		// outline, so they stay aligned with it.
		var originX = bounds.MinX;
		var originY = bounds.MinY;
		Point2D[] rotated;
		Point2D[][] rotatedHoles = new Point2D[holes.Length][];
		// At 0° the input arrays are used directly, and only the later Offset produces new arrays.
		if (angleDegrees == 0)
		{
			rotated = outline;
			for (int index = 0; index < holes.Length; index++)
			{
				rotatedHoles[index] = holes[index].Points;
			}
		}
		else
		{
			using (EngineProfiler.Measure(EngineOperation.Rotation))
			{
				rotated = GeometryMath.Rotate(outline, originX, originY,
					cosine, sine);
				for (int index = 0; index < holes.Length; index++)
				{
					rotatedHoles[index] = GeometryMath.Rotate(
						holes[index].Points, originX, originY, cosine, sine);
				}
			}
		}
		var rotatedBounds = GeometryMath.Bounds(rotated);
		// localMin records where the rotated box minimum lay before the shift, so TranslationFor
		// can map placements back.
		var localMin = new Point2D(rotatedBounds.MinX, rotatedBounds.MinY);
		var localOutline = GeometryMath.Offset(rotated,
			-rotatedBounds.MinX, -rotatedBounds.MinY);
		var localHoles = new Hole[rotatedHoles.Length];
		for (int index = 0; index < rotatedHoles.Length; index++)
		{
			localHoles[index] = Hole.Create(GeometryMath.Offset(
				rotatedHoles[index], -rotatedBounds.MinX, -rotatedBounds.MinY));
		}
		// Only outline vertices are measured, from the box centre: a 4 by 2 box gives a centre of
		// (2, 1) and a corner radius of √5 ≈ 2.236.
		var midX = rotatedBounds.Width / 2.0;
		var midY = rotatedBounds.Height / 2.0;
		var maxRadiusSq = 0.0;
		foreach (var point in localOutline)
		{
			var dx = point.X - midX;
			var dy = point.Y - midY;
			var d = dx * dx + dy * dy;
			if (d > maxRadiusSq) maxRadiusSq = d;
		}
		return new CachedGeometry
		{
			AngleRadians = angleRadians, Width = rotatedBounds.Width,
			Height = rotatedBounds.Height, RotatedMin = localMin,
			Outline = localOutline, OutlineEdges = GeometryMath.ToEdges(localOutline),
			Holes = localHoles, BoundingRadius = Math.Sqrt(maxRadiusSq),
		};
	}

	/// <summary>
	/// Subtracting RotatedMin turns a desired box-minimum position into a translation for the
	/// rotated but unshifted shape: RotatedMin (−3, 5) placed at (10, 0) gives (13, −5).
	/// </summary>
	public Point2D TranslationFor(double x, double y) =>
		new(x - RotatedMin.X, y - RotatedMin.Y);

	/// <summary>
	/// Immutable once built and shared by every Candidate created with the same cache key.
	/// </summary>
	private sealed class CachedGeometry
	{
		public required double AngleRadians { get; init; }
		public required double Width { get; init; }
		public required double Height { get; init; }
		public required Point2D RotatedMin { get; init; }
		public required Point2D[] Outline { get; init; }
		public required Edge[] OutlineEdges { get; init; }
		public required Hole[] Holes { get; init; }
		public required double BoundingRadius { get; init; }
	}
}
