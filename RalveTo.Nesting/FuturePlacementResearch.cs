/*
 * Tests whether moving a part from its planned position to a nearby compact alternative lets more
 * of the next parts in the order fit on the same sheet. An async-local flag, set by Begin and
 * restored when the returned scope is disposed, reports whether this research is on. A Session
 * counts calls, branches and search positions against a shared budget. Improve filters cases,
 * finds alternative positions, builds a branch for the original position and each alternative,
 * places following parts greedily in each branch, and returns the best branch only if it beats the
 * original and passes layout validation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RalveTo.Core;
using WorkUnit=RalveTo.Nesting.CoreNestingV2WorkUnit;
using WorkloadSnapshot=RalveTo.Nesting.CoreNestingV2WorkloadSnapshot;

namespace RalveTo.Nesting;

public static class FuturePlacementResearch
{
    private static readonly AsyncLocal<bool> Active=new();

    public static bool Enabled=>Active.Value;

    /// <summary>
    /// Sets the flag for the current async flow and returns a scope that restores the earlier
    /// value, so nested scopes unwind in reverse; a second Dispose does nothing.
    /// </summary>
    public static IDisposable Begin(bool enabled=true)
    {
        bool old=Active.Value;
        Active.Value=enabled;
        return new Scope(()=>Active.Value=old);
    }

    /// <summary>
    /// capacity limits how many Improve calls get past the filters in one session; maxPositions
    /// limits search positions summed over all calls.
    /// </summary>
    internal sealed class Session(int capacity=8,long maxPositions=32_768)
    {
        readonly int capacity=capacity;
        readonly CoreNestingV2WorkBudget budget=new(WorkUnit.FuturePosition,maxPositions);

        public int Calls{get;private set;}
        public int Branches{get;private set;}
        public int Changes{get;private set;}
        public int CommittedFollowing{get;private set;}
        public int Incomplete{get;private set;}
        public long Positions=>budget.Started;

        public WorkloadSnapshot Snapshot()=>WorkloadSnapshot.Create(
            (WorkUnit.FutureCall,Calls),(WorkUnit.FutureBranch,Branches),(WorkUnit.FutureChanged,Changes),
            (WorkUnit.FutureCommitted,CommittedFollowing),(WorkUnit.FutureIncomplete,Incomplete),
            (WorkUnit.FuturePosition,Positions));

        public Proposal? Improve(SheetInstance sheet,Candidate current,double x,double y,IReadOnlyList<PartShape> order,
            NestingSettings settings,CancellationToken token=default)
        {
            token.ThrowIfCancellationRequested();
            // Since && binds tighter than ||, a used sheet is skipped only when utilization is
            // under 0.35 and used extent is under 0.75 at the same time.
            if(Calls>=capacity||budget.WasDenied||!Eligible(current.Part)||!sheet.Accepts(current.Part)||sheet.IsUsed&&sheet.Utilization<0.35&&sheet.UsedExtentRatio<0.75)
                return null;
            var next=new List<(int Index,PartShape Part)>();
            // Scans order indices 1 to 12 for at most four followers, stopping at the first
            // ineligible part or one with a different priority, but only skipping parts the sheet
            // rejects or that lack advanced geometry.
            for(int i=1;i<Math.Min(order.Count,13)&&next.Count<4;i++)
            {
                var p=order[i];
                if(!Eligible(p)||p.Priority!=current.Part.Priority)break;
                if(sheet.Accepts(p)&&CoreNestingV2PlacementLookahead.HasAdvancedGeometry(p))next.Add((i,p));
            }
            // With fewer than two followers, no branch could meet the two-follower rule applied
            // when the best branch is checked.
            if(next.Count<2)return null;
            Calls++;
            int localLimit=8_192,localPositions=0;
            bool denied=false;
            // Passed to every search; each true result uses one position, and once the 8192 local
            // limit or the shared budget is reached, denied latches and every later call returns
            // false.
            bool Cancel()
            {
                token.ThrowIfCancellationRequested();if(denied)return false;
                if(localPositions>=localLimit||!budget.TryStart()){denied=true;return false;}
                localPositions++;return true;
            }
            double gap=PolygonNestingEngine.SearchGap(settings);
            if(!Place(PlacedPart.Create(current,x,y),sheet,settings,gap))return null;
            var result=NfpPlacementSearch.SearchWithMetrics(current,sheet,gap,settings.AllowHoleNesting,true,token,Cancel,false,true);
            if(denied){Incomplete++;return null;}
            // Keeps at most two positions other than (x,y) whose metric is at most 3% worse,
            // farthest first; if Metric(x,y) is 100, alternatives up to 103 pass.
            var scored=result.CompactAlternatives
                .Where(p=>Math.Abs(p.X-x)>1e-6||Math.Abs(p.Y-y)>1e-6)
                .Where(p=>Metric(p.X,p.Y)<=Metric(x,y)*1.03+1e-6)
                .OrderByDescending(p=>Math.Abs(p.X-x)+Math.Abs(p.Y-y)).ThenBy(p=>p.X).ThenBy(p=>p.Y)
                .Take(2).ToArray();
            if(scored.Length==0)return null;
            // Up to eight allowed angles per follower, multiples of 90 first; the stable sort
            // keeps the analyzer's order within each group.
            var rotations=next.Select(n=>CoreNestingV2RotationAnalyzer.Analyze(n.Part,settings).AllowedAngles.OrderBy(a=>Math.Abs(a%90)<1e-7?0:1).Take(8).Select(a=>Candidate.Create(n.Part,a)).ToArray()).ToArray();
            // The original position is the baseline, and an alternative replaces it only when
            // Better is strictly true.
            var base0=Branch(x,y);var best=base0;
            foreach(var alternative in scored)
            {
                if(denied)break;
                var branch=Branch(alternative.X,alternative.Y);
                if(!denied&&Better(branch,best))best=branch;
            }
            if(denied){Incomplete++;return null;}
            if(ReferenceEquals(best,base0)||best.Following.Count<2||!FinalLayoutSafety.Validate([best.Sheet],settings).IsSafe)return null;
            Changes++;CommittedFollowing+=best.Following.Count;
            return new Proposal(best.First,best.Following.AsReadOnly());

            // Counts width twice: used extent 50 along X and 30 along Y gives 2*50+30=130.
            double Metric(double qx,double qy)=>2*(Math.Max(sheet.UsedMaxX,qx+current.Width)-sheet.MinX)+Math.Max(sheet.UsedMaxY,qy+current.Height)-sheet.MinY;
            Branch Branch(double bx,double by)
            {
                Branches++;
                // Each branch starts from a clone that holds the sheet's current placements.
                var branch=DeferredSheetStock.Clone(sheet);
                foreach(var p in sheet.Placed)branch.Add(p);
                var first=PlacedPart.Create(current,bx,by);
                var following=new List<FollowUp>();
                if(!Place(first,branch,settings,gap))return new(first,following,branch);
                branch.Add(first);
                // For each follower, the first rotation that fits is placed and the rest are
                // skipped; a follower with no fitting rotation is left out.
                for(int n=0;n<next.Count;n++)
                    foreach(var candidate in rotations[n])
                    {
                        var search=NfpPlacementSearch.SearchWithMetrics(candidate,branch,gap,settings.AllowHoleNesting,true,token,Cancel);
                        // A denied budget ends the branch with partial results, which Improve then
                        // discards.
                        if(denied)return new(first,following,branch);
                        if(search.Position is not{} p2)continue;
                        var pp=PlacedPart.Create(candidate,p2.X,p2.Y);
                        if(!Place(pp,branch,settings,gap))continue;
                        branch.Add(pp);following.Add(new(next[n].Index,pp));break;
                    }
                return new(first,following,branch);
            }
        }
    }

    internal sealed record FollowUp(int RemainingIndex,PlacedPart Placement);
    internal sealed record Proposal(PlacedPart First,IReadOnlyList<FollowUp> Following);
    internal sealed record Branch(PlacedPart First,List<FollowUp> Following,SheetInstance Sheet)
    {
        public double FilledArea=>Following.Sum(f=>f.Placement.Candidate.Part.Area);
        public double Remnant=>Sheet.BestBottomRightRemnantShape.Area;
    }
    /// <summary>
    /// More followers wins; on a tie, larger filled area wins by more than 1e-7; then a larger
    /// bottom-right remnant; a full tie keeps b.
    /// </summary>
    private static bool Better(Branch a,Branch b)=>a.Following.Count!=b.Following.Count?a.Following.Count>b.Following.Count:Math.Abs(a.FilledArea-b.FilledArea)>1e-7?a.FilledArea>b.FilledArea:a.Remnant>b.Remnant+1e-7;
    private static bool Eligible(PartShape p)=>!p.IsOptional&&p.ToleranceCopyKind==ToleranceCopyKind.None&&p.PriorityGroup.Length==0&&p.PlusTolerance==0&&p.MinusTolerance==0;
    /// <summary>
    /// Checks the part lies within the effective sheet bounds with 1e-7 slack and tests clashes
    /// both ways against every placed part using gap.
    /// </summary>
    private static bool Place(PlacedPart p,SheetInstance s,NestingSettings c,double gap)=>p.MinX>=s.MinX-1e-7&&p.MinY>=s.MinY-1e-7&&p.MaxX<=s.MinX+s.EffectiveWidth+1e-7&&p.MaxY<=s.MinY+s.EffectiveHeight+1e-7&&s.Placed.All(a=>!Collision.Clash(p.Candidate,p.MinX,p.MinY,a,gap,c.AllowHoleNesting)&&!Collision.Clash(a.Candidate,a.MinX,a.MinY,p,gap,c.AllowHoleNesting));
    private sealed class Scope(Action dispose):IDisposable {bool disposed;public void Dispose(){if(!disposed){disposed=true;dispose();}}}
}
