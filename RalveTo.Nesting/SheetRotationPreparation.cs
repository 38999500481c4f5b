/*
 * Turns one part shape into rotation candidates once. For each effective sheet size, it then
 * builds angle choices that are flagged when a candidate's bounds exceed that size. It returns
 * these in order, with host-filler pair choices appended. Candidates are created lazily on the
 * first Get and reused for every sheet. Size profiles are cached for up to eight distinct sizes,
 * and the build counters show how often work was redone.
 */
using RalveTo.Core;
namespace RalveTo.Nesting;

/// <summary>Prepared rotation candidates and angle profile for one source geometry and effective sheet size.</summary>
/// <remarks>Thread confinement: one thread must use one instance. Do not share across workers.
/// Mutable candidate/cache state is intentionally lock-free.</remarks>
internal sealed class SheetRotationPreparation
{
    private readonly PartShape _shape;
    private readonly NestingSettings _settings;
    private readonly bool _boundsAware;
    private readonly double? _firstAngle;
    private Candidate[]? _candidates;
    private readonly Dictionary<(double X, double Y), CoreNestingV2AngleChoice[]> _sizes;

    public SheetRotationPreparation(
        PartShape shape,
        NestingSettings settings,
        bool boundsAware,
        double? firstAngle)
    {
        _shape = shape;
        _settings = settings;
        _boundsAware = boundsAware;
        _firstAngle = firstAngle;
        _sizes = new Dictionary<(double X, double Y), CoreNestingV2AngleChoice[]>();
    }

    internal int CandidateBuildCount { get; private set; }
    internal int SizeProfileBuildCount { get; private set; }
    internal int CachedSizeCount => _sizes.Count;

    internal IReadOnlyList<CoreNestingV2AngleChoice> Get(SheetInstance sheet)
    {
        if (_candidates is null)
        {
            // Without bounds awareness, an angle within 1e-6 of the first angle gets sort key 0
            // and every other angle gets 1, then ties sort ascending: first angle 90 with angles
            // 0, 90, 180 gives 90, 0, 180.
            IEnumerable<double> angles = _boundsAware
                ? CoreNestingV2RotationAnalyzer.Analyze(_shape, _settings).AllowedAngles
                : PolygonNestingEngine.AnglesFor(_shape, _settings)
                    .OrderBy(angle => !_firstAngle.HasValue || !(Math.Abs(angle - _firstAngle.Value) < 0.000001) ? 1 : 0)
                    .ThenBy(angle => angle);
            _candidates = angles
                .Select(angle => Candidate.Create(_shape, angle))
                .ToArray();
            CandidateBuildCount += _candidates.Length;
        }

        var size = (sheet.EffectiveWidth, sheet.EffectiveHeight);
        if (!_sizes.TryGetValue(size, out var choices))
        {
            // Rank is the candidate's position in build order. A 300 by 100 candidate on a 250 by
            // 500 sheet is flagged because its width exceeds the sheet width; no other rotation is
            // tried here.
            choices = _candidates.Select((candidate, rank) => new CoreNestingV2AngleChoice(
                candidate,
                rank,
                0,
                0,
                0)
            {
                ExceedsSheetBounds = candidate.Width > size.Item1 || candidate.Height > size.Item2
            }).ToArray();
            SizeProfileBuildCount++;
            // A ninth or later size is built but not stored, so each later call for it rebuilds
            // the profile and raises SizeProfileBuildCount.
            if (_sizes.Count < 8)
            {
                _sizes.Add(size, choices);
            }
        }

        var ordered = _boundsAware
            ? CoreNestingV2AngleOrdering.Order(choices, sheet, _firstAngle)
            : choices;

        var pairs = HostFillerPairs.CandidateAngles(_shape, _settings, sheet, ordered);
        if (pairs.Count == 0)
        {
            return ordered;
        }

        // Ordered choices keep their positions and pair choices follow them.
        var combined = new CoreNestingV2AngleChoice[ordered.Count + pairs.Count];
        var index = 0;
        foreach (var choice in ordered)
        {
            combined[index++] = choice;
        }
        foreach (var pair in pairs)
        {
            combined[index++] = pair;
        }
        return combined;
    }
}
