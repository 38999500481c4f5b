/*
 * Groups the usage figures of four separate geometry caches into one result.
 */
namespace RalveTo.Nesting;

public sealed record GeometryCacheProfile(
    GeometryCacheUsage CandidateGeometry,
    GeometryCacheUsage AngleSets,
    GeometryCacheUsage ConvexDecomposition,
    GeometryCacheUsage NoFitPolygons);
