/*
 * Proposes positions for a part on a sheet near a focus point by making the part touch nearby
 * edges. Edges of placed parts (and their holes when hole nesting is allowed), the sheet
 * rectangle, and any stock outline and holes become contacts, each with a unit normal turned
 * toward the free side, and only the contacts closest to the focus are kept. Allowed rotation
 * angles are ranked by how well the part's longest edges line up with those contacts. For each
 * chosen angle the part is first translated to touch two contacts at once, then one contact at
 * several anchors. Every position passes boundary and collision checks before it is kept, and
 * results return sorted by closeness to the focus along with counters.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

static class ContactPlacementSearch
{
    /// <summary>
    /// Id is the collection order, used to break ties; Loop groups the edges of one ring for corner
    /// detection; Nx, Ny is the unit normal toward the free side; Distance is the squared distance
    /// from the focus to the nearest point of segment A–B.
    /// </summary>
    private readonly record struct Contact(int Id, int Loop, Point2D A, Point2D B, double Nx, double Ny, double Clearance, double Distance);

    /// <summary>
    /// Offset is the value that the normal's dot product with the part's translation must take so
    /// the part's lowest vertex along that normal sits exactly Clearance beyond the edge line.
    /// </summary>
    private readonly record struct Constraint(Contact Edge, double Offset);

    internal static ContactPlacementResult Suggest(PartShape part, SheetInstance sheet, NestingSettings settings, Point2D focus, ContactPlacementLimits? limits = null, CancellationToken token = default)
    {
        settings = sheet.ApplyCuttingTool(settings);
        // Default limits apply when none are given; the range check below also rejects negative
        // values and caps each limit so every loop stays bounded.
        limits ??= new ContactPlacementLimits(4, 24, 2048, 8, 8192);
        if (limits.MaximumAngles is < 0 or > 24 || limits.MaximumEdges is < 0 or > 64 || limits.MaximumTrials is < 0 or > 100000 || limits.MaximumSuggestions is < 0 or > 64 || limits.MaximumInputEdges is < 0 or > 65536)
            throw new ArgumentOutOfRangeException(nameof(limits));

        if (!double.IsFinite(focus.X) || !double.IsFinite(focus.Y) || !double.IsFinite(settings.AngleStepDegrees))
            throw new ArgumentException("Contact suggestions require finite inputs.");

        token.ThrowIfCancellationRequested();
        var suggestions = new List<PlacedPart>();
        var prepared = new List<double>();
        var contacts = new List<Contact>();
        int visited = 0;
        int loopId = 0;
        int loopAttempts = 0;
        int trials = 0;
        int exact = 0;
        int boundary = 0;
        int collision = 0;
        bool inputLimited = false;
        bool trialLimited = false;
        bool suggestionLimited = false;

        double[] allowed = PolygonNestingEngine.AnglesFor(part, settings);
        // Even an empty result carries statistics; Finish can run here because every variable it
        // reads is already assigned.
        if (!sheet.Accepts(part) || limits.MaximumAngles == 0 || limits.MaximumSuggestions == 0)
            return Finish();

        double gap = PolygonNestingEngine.SearchGap(settings);
        // Placed-part edges get a clearance just under the search gap plus a tiny epsilon, e.g. a
        // gap of 2 gives 1.99900001 and a gap of 0 gives 1e-08.
        double marker = Math.Max(0.0, gap - 0.001) + 1e-08;

        void CollectLoop(Point2D[] loopPoints, bool driven, double clearance)
        {
            token.ThrowIfCancellationRequested();
            // The loop count and the running vertex total share the MaximumInputEdges budget; a
            // loop that would overshoot is skipped whole and marks the result as input limited.
            if (++loopAttempts > limits.MaximumInputEdges)
            {
                inputLimited = true;
                return;
            }

            if (loopPoints.Length > limits.MaximumInputEdges - visited)
            {
                inputLimited = true;
                return;
            }

            visited += loopPoints.Length;
            // A shoelace sum taken relative to the first vertex gives twice the signed area, and
            // its sign tells the winding.
            double signedArea = 0.0;
            Point2D first = loopPoints[0];
            for (int index = 0; index < loopPoints.Length; index++)
            {
                Point2D left = loopPoints[index];
                Point2D right = loopPoints[(index + 1) % loopPoints.Length];
                signedArea += (left.X - first.X) * (right.Y - first.Y) - (right.X - first.X) * (left.Y - first.Y);
            }

            // Multiplying by the winding sign makes the left normal (-dy, dx) point into driven
            // loops (sheet, stock outline, placed holes), where the part must go. For obstacles it
            // points outward instead, whatever the winding.
            double orientation = (signedArea >= 0.0 ? 1.0 : -1.0) * (driven ? 1.0 : -1.0);
            int ownLoop = loopId++;
            for (int index = 0; index < loopPoints.Length; index++)
            {
                Point2D a = loopPoints[index];
                Point2D b = loopPoints[(index + 1) % loopPoints.Length];
                double dx = b.X - a.X;
                double dy = b.Y - a.Y;
                double squared = dx * dx + dy * dy;
                // Zero-length edges get no contact, which keeps later divisions by edge length
                // safe; their vertices still count toward visited.
                if (squared < 1e-18) continue;

                double length = Math.Sqrt(squared);
                // t projects the focus onto the segment and clamps it to the segment's ends, so
                // Distance is the squared distance to the nearest point on the edge.
                double t = Math.Clamp(((focus.X - a.X) * dx + (focus.Y - a.Y) * dy) / squared, 0.0, 1.0);
                contacts.Add(new Contact(contacts.Count, ownLoop, a, b, -dy / length * orientation, dx / length * orientation, clearance,
                    Distance(focus.X - a.X - t * dx, focus.Y - a.Y - t * dy)));
            }
        }

        foreach (PlacedPart placed in sheet.Placed)
        {
            token.ThrowIfCancellationRequested();
            CollectLoop(placed.Outline, false, marker);
            if (settings.AllowHoleNesting)
            {
                foreach (Hole hole in placed.Holes)
                {
                    CollectLoop(hole.Points, true, marker);
                    if (loopAttempts >= limits.MaximumInputEdges) break;
                }
            }
            // Once the budget is spent, the sheet and stock loops below are still attempted, and
            // CollectLoop turns them away if they no longer fit.
            if (visited >= limits.MaximumInputEdges || loopAttempts >= limits.MaximumInputEdges)
            {
                inputLimited = true;
                break;
            }
        }

        double maxX = sheet.MinX + sheet.EffectiveWidth;
        double maxY = sheet.MinY + sheet.EffectiveHeight;
        // The effective sheet rectangle has zero clearance; stock outlines use the largest of the
        // four margins as clearance, and stock holes act as obstacles.
        CollectLoop([new Point2D(sheet.MinX, sheet.MinY), new Point2D(maxX, sheet.MinY), new Point2D(maxX, maxY), new Point2D(sheet.MinX, maxY)], true, 0.0);
        StockGeometry? geometry = sheet.Stock?.Geometry;
        if (geometry is not null)
        {
            double reserve = Math.Max(Math.Max(sheet.MarginLeft, sheet.MarginRight), Math.Max(sheet.MarginBottom, sheet.MarginTop));
            CollectLoop(geometry.Outline.Select(point => new Point2D(point.X + sheet.OriginX, point.Y + sheet.OriginY)).ToArray(), true, reserve);
            foreach (Point2D[] raw in geometry.Holes)
                CollectLoop(raw.Select(point => new Point2D(point.X + sheet.OriginX, point.Y + sheet.OriginY)).ToArray(), false, reserve);
        }

        // Only the MaximumEdges contacts nearest the focus are kept, with ties going to the edge
        // collected earlier; every later step works on this list.
        contacts = contacts.OrderBy(edge => edge.Distance).ThenBy(edge => edge.Id).Take(limits.MaximumEdges).ToList();
        // Up to eight of the part's longest edges drive the angle ranking, compared by squared
        // length with the lower index winning ties; vertices beyond MaximumInputEdges are ignored.
        var outlineEdges = Enumerable.Range(0, Math.Min(part.Outline.Length, limits.MaximumInputEdges))
            .Select(index => (A: part.Outline[index], B: part.Outline[(index + 1) % part.Outline.Length], Index: index))
            .OrderByDescending(edge => Distance(edge.B.X - edge.A.X, edge.B.Y - edge.A.Y)).ThenBy(edge => edge.Index)
            .Take(8).ToArray();
        if (part.Outline.Length > limits.MaximumInputEdges) inputLimited = true;
        var rank = new Dictionary<int, double>();
        foreach (Contact contact in contacts)
        {
            foreach (var edge in outlineEdges)
            {
                double length = Math.Sqrt(Distance(edge.B.X - edge.A.X, edge.B.Y - edge.A.Y));
                if (length < 1e-9) continue;
                // Rotating the part by the difference of the two edge directions makes its edge
                // parallel to the contact edge.
                double boundaryTarget = Math.Atan2(contact.B.Y - contact.A.Y, contact.B.X - contact.A.X) - Math.Atan2(edge.B.Y - edge.A.Y, edge.B.X - edge.A.X);
                double target = boundaryTarget * 180.0 / Math.PI;
                // Each of the two allowed angles nearest that target, by circular distance, gets a
                // score.
                foreach ((int ordinal, double deviation) in allowed.Select((candidateAngle, index) => (Index: index, Deviation: AngularDistance(candidateAngle, target))).OrderBy(v => v.Deviation).ThenBy(v => v.Index).Take(2))
                {
                    // The score grows with edge length and falls with distance and angular
                    // deviation. An edge of 100 on a contact 9 away (squared 81) scores 100/10 =
                    // 10 at zero deviation and 100/(10*5) = 2 at 2 degrees. Each angle keeps its
                    // best score.
                    double value = length / ((1.0 + Math.Sqrt(contact.Distance)) * (1.0 + deviation * deviation));
                    rank[ordinal] = Math.Max(rank.GetValueOrDefault(ordinal), value);
                }
            }
        }
        // Shared by all angles and keyed with the angle, so a translation already tried at that
        // angle is skipped while still using up a trial.
        var seen = new HashSet<(double Angle, double X, double Y)>();
        // Angles are tried from the highest score down, ties by index; an angle that never scored
        // is never tried, so no contacts means no suggestions.
        foreach (int ordinal in rank.OrderByDescending(v => v.Value).ThenBy(v => v.Key).Take(limits.MaximumAngles).Select(v => v.Key))
        {
            token.ThrowIfCancellationRequested();
            if (trials >= limits.MaximumTrials) { trialLimited = true; break; }
            double angle = allowed[ordinal];
            prepared.Add(angle);
            Candidate candidate = Candidate.Create(part, angle);
            // Translating the candidate by t moves its lowest projection on n by n·t, so each
            // constraint is the line n·t = Offset in translation space.
            var constraints = contacts.Select(edge => {
                double distance = edge.Nx * edge.A.X + edge.Ny * edge.A.Y + edge.Clearance -
                    candidate.Outline.Min(point => edge.Nx * point.X + edge.Ny * point.Y);
                return new Constraint(edge, distance);
            }).ToArray();

            bool Place(double x, double y)
            {
                token.ThrowIfCancellationRequested();
                // Returning false ends the whole search; returning true only rejects this one
                // position.
                if (trials >= limits.MaximumTrials) { trialLimited = true; return false; }
                trials++;
                if (!double.IsFinite(x) || !double.IsFinite(y) || !seen.Add((angle, x, y))) return true;
                // The bounds test checks x through x + Width and y through y + Height against the
                // effective sheet, with a 1e-6 tolerance, before the stock test. exact counts
                // positions that reach the collision test.
                if (x < sheet.MinX - 1e-06 || y < sheet.MinY - 1e-06 ||
                    x + candidate.Width > maxX + 1e-06 || y + candidate.Height > maxY + 1e-06 ||
                    !sheet.FitsBoundary(candidate, x, y)) { boundary++; return true; }
                exact++;
                if (sheet.FirstBlocker(candidate, x, y, gap, settings.AllowHoleNesting) is not null) { collision++; return true; }
                suggestions.Add(PlacedPart.Create(candidate, x, y));
                if (suggestions.Count >= limits.MaximumSuggestions) { suggestionLimited = true; return false; }
                return true;
            }

            // Pairs of adjacent edges of one loop, which meet at a corner, are all tried before
            // any other pair.
            foreach (bool adjacentPass in new[] { true, false })
            {
                for (int firstIndex = 0; firstIndex < constraints.Length; firstIndex++)
                {
                    for (int secondIndex = firstIndex + 1; secondIndex < constraints.Length; secondIndex++)
                    {
                        (Constraint first, Constraint second) = (constraints[firstIndex], constraints[secondIndex]);
                        bool adjacent = first.Edge.Loop == second.Edge.Loop &&
                            (first.Edge.A == second.Edge.B || first.Edge.B == second.Edge.A);
                        if (adjacent != adjacentPass) continue;
                        // Cramer's rule solves both lines for the translation that touches both
                        // contacts; near-parallel normals are skipped. Take a bottom edge with
                        // normal (0, 1) and offset 5 and a left edge with normal (1, 0) and offset
                        // 3: the denominator is -1, giving x = 3 and y = 5.
                        double denominator = first.Edge.Nx * second.Edge.Ny - first.Edge.Ny * second.Edge.Nx;
                        if (Math.Abs(denominator) < 1e-8) continue;
                        if (!Place((first.Offset * second.Edge.Ny - first.Edge.Ny * second.Offset) / denominator,
                            (first.Edge.Nx * second.Offset - first.Offset * second.Edge.Nx) / denominator)) return Finish();
                    }
                }
            }

            foreach (Constraint constraint in constraints)
            {
                // The vertex with the lowest projection on the normal is the one that meets the
                // edge; each anchor below moves that vertex onto the edge, lifted by Clearance
                // along the normal.
                Point2D fitted = candidate.Outline.OrderBy(point => constraint.Edge.Nx * point.X + constraint.Edge.Ny * point.Y).First();
                double normalLength = Math.Sqrt(Distance(constraint.Edge.B.X - constraint.Edge.A.X, constraint.Edge.B.Y - constraint.Edge.A.Y));
                double ex = (constraint.Edge.B.X - constraint.Edge.A.X) / normalLength, ey = (constraint.Edge.B.Y - constraint.Edge.A.Y) / normalLength;
                // along is the focus projected onto the edge and clamped to its length, so the
                // first anchor slides the part toward the focus.
                double along = Math.Clamp((focus.X - constraint.Edge.A.X) * ex + (focus.Y - constraint.Edge.A.Y) * ey, 0.0, normalLength);
                // Prioritize along-edge drags while retaining distributed endpoint/center anchors.
                foreach (double a in new[] { along, 0.0, normalLength, normalLength / 2.0 })
                    if (!Place(constraint.Edge.A.X + ex * a + constraint.Edge.Nx * constraint.Edge.Clearance - fitted.X,
                        constraint.Edge.A.Y + ey * a + constraint.Edge.Ny * constraint.Edge.Clearance - fitted.Y)) return Finish();
            }
        }
        return Finish();

        // Suggestions are ordered by the squared distance from their bounding-box centre to the
        // focus, then by MinY and MinX. The statistics report the allowed angle count, the angles
        // tried, vertices visited, contacts kept and the trial counters.
        ContactPlacementResult Finish() => new(suggestions.OrderBy(p => Distance((p.MinX + p.MaxX) / 2 - focus.X, (p.MinY + p.MaxY) / 2 - focus.Y))
            .ThenBy(p => p.MinY).ThenBy(p => p.MinX).ToArray(), new ContactPlacementStatistics(allowed.Length, prepared.ToArray(), visited, contacts.Count, trials, exact, boundary, collision, inputLimited, trialLimited, suggestionLimited));
    }

    /// <summary>
    /// Returns the squared length of (x, y) without a square root; callers take Math.Sqrt where
    /// they need a true length.
    /// </summary>
    private static double Distance(double x, double y) => x * x + y * y;
    /// <summary>
    /// Wraps the difference into [0, 360), even for negative input, then takes the shorter way
    /// round, giving a value from 0 to 180; 350 against 10 gives 20.
    /// </summary>
    private static double AngularDistance(double actual, double desired) { double d = ((actual - desired) % 360 + 360) % 360; return Math.Min(d, 360 - d); }
}
