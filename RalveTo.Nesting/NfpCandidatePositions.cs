/*
 * Collects candidate placement points keyed by integer coordinates, each carrying its original
 * double coordinates. Both storage modes keep the first point added for a key and ignore later
 * duplicates, and Ordered yields points by ascending X then Y. The hashed mode sorts on each call,
 * while the sorted set keeps that order as points arrive.
 */
namespace RalveTo.Nesting;

internal sealed class NfpCandidatePositions {
    internal static bool Enabled { get; } =
        string.Equals(
            Environment.GetEnvironmentVariable(
                "RALVETO_CANDIDATE_INDEX"),
            "0",
            StringComparison.OrdinalIgnoreCase);

    private readonly Dictionary<
        (long X, long Y),
        (double X, double Y)>? _hashed;
    private readonly SortedSet<
        (long X, long Y, double X0, double Y0)>? _legacy;

    internal NfpCandidatePositions(bool hashed) {
        if (hashed) {
            _hashed = [];
            return;
        }

        // The comparer looks only at the integer key, so points with equal X and Y count as
        // duplicates whatever their double values.
        _legacy = new(
            Comparer<(long X, long Y, double X0, double Y0)>.Create(
                (a, b) => {
                    var c = a.X.CompareTo(b.X);
                    return c == 0 ? a.Y.CompareTo(b.Y) : c;
                }));
    }

    internal int Count => _hashed?.Count ?? _legacy!.Count;

    internal void Add(
        (long X, long Y, double X0, double Y0) point) {
        if (_hashed != null) {
            _hashed.TryAdd(
                (point.X, point.Y),
                (point.X0, point.Y0));
            return;
        }

        _legacy!.Add(point);
    }

    internal IEnumerable<
        (long X, long Y, double X0, double Y0)> Ordered() {
        if (_hashed != null) {
            return _hashed
                .OrderBy(pair => pair.Key.X)
                .ThenBy(pair => pair.Key.Y)
                .Select(pair => (
                    pair.Key.X,
                    pair.Key.Y,
                    pair.Value.X,
                    pair.Value.Y));
        }

        return _legacy!;
    }
}
