/*
 * Splits a polygon outline into convex pieces and memoizes each result in a bounded cache shared
 * across threads. Decompose counts the request and returns a cached entry when one exists;
 * otherwise it publishes a Lazy build, so concurrent callers for the same outline share one Build
 * run. Build cleans the loop and orients it by the sign of its area. It returns the whole loop if
 * that is already convex; otherwise it ear-clips it into triangles, then greedily merges triangles
 * across shared edges while each union stays convex. Pieces are new arrays filled from index lists
 * into the cleaned point array.
 */
using System;
using RalveTo.Core;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace RalveTo.Nesting;

public static class ConvexDecomposition
{
    private const double Eps = 1e-9;

    private static readonly BoundedGeometryCache<Point2D[],Lazy<List<Point2D[]>>> Cache =
        new(()=>NestingResourcePolicy.CacheLimits.ConvexDecompositions);
    /// <summary>
    /// _requests counts non-null Decompose calls and _builds counts Build runs; both change through
    /// Interlocked and are read through Volatile in CacheCounters.
    /// </summary>
    private static int _requests;
    private static int _builds;

    internal static BoundedCacheStatistics CacheRetention=>Cache.Statistics;
    public static int CachedGeometries=>Cache.Count;
    public static GeometryCacheCounters CacheCounters=>new(Volatile.Read(ref _requests),
        Volatile.Read(ref _builds));
    public static void ResetCache()
    {
        Cache.Clear();
        Interlocked.Exchange(ref _requests,0);
        Interlocked.Exchange(ref _builds,0);
    }
    public static List<Point2D[]>? Decompose(Point2D[] outline)
    {
        if(outline==null)return null;
        Interlocked.Increment(ref _requests);
        if(Cache.TryGet(outline,out var cached))return cached!.Value;

        // ExecutionAndPublication runs Build at most once per Lazy and makes other readers of
        // Value wait for it, so _builds counts real builds rather than racing entries.
        var entry=new Lazy<List<Point2D[]>>(()=>
        {
            Interlocked.Increment(ref _builds);
            return Build(outline);
        },LazyThreadSafetyMode.ExecutionAndPublication);
        // If another thread stored this outline first, GetOrAdd returns that entry and the Lazy
        // created here never runs. A null result from Build is cached and returned like any other.
        return Cache.GetOrAdd(outline,entry).Value;
    }

    private static List<Point2D[]>? Build(Point2D[] outline)
    {
        if(outline==null||outline.Length<3)return null;
        var pts=NormalizeOpenLoop(outline);
        if(pts.Length<3)return null;
        // Positive shoelace area keeps the stored order; otherwise indices run backwards, so every
        // later turn test sees the same winding as a positive-area loop.
        int[] order=PolygonAreaNoAlloc(pts)>0?SequenceIndices(pts.Length):ReverseIndices(pts.Length);

        if(TryConvex(pts,order,order.Length))
            return new List<Point2D[]>{Slice(pts,order,order.Length)};

        var triangles=DecomposeIntoTriangleLoops(pts,order);
        if(triangles==null)return null;
        MergeConvexTriangleLoops(pts,triangles);

        var result=new List<Point2D[]>(triangles.Count);
        foreach(var triangle in triangles)result.Add(Slice(pts,triangle.ToArray(),triangle.Count));
        return result;
    }

    private static List<List<int>>? DecomposeIntoTriangleLoops(Point2D[] pts,int[] order)
    {
        var remaining=new List<int>(order);
        var triangles=new List<List<int>>(Math.Max(1,remaining.Count-2));
        int iterations=0;
        // Each successful pass removes exactly one vertex, so an n-point loop needs n-3 passes
        // before the last triangle remains.
        while(remaining.Count>3)
        {
            int count=remaining.Count;
            bool clipped=false;
            for(int i=0;i<count;i++)
            {
                int ai=remaining[(i+count-1)%count];
                int bi=remaining[i];
                int ci=remaining[(i+1)%count];
                if(!IsConvexMinimalTriangle(pts,remaining,ai,bi,ci))continue;
                triangles.Add(new List<int>{ai,bi,ci});
                remaining.RemoveAt(i);
                clipped=true;
                break;
            }
            // A pass that clips no ear means no decomposition is available.
            if(!clipped)return null;
            // The pts.Length+4 cap exceeds the passes a full clip needs and only bounds the loop.
            if(++iterations>pts.Length+4)return null;
        }
        // The last three indices become the final triangle without an ear test.
        triangles.Add(new List<int>(remaining));
        return triangles;
    }

    private static bool IsConvexMinimalTriangle(Point2D[] pts,List<int> loop,int ai,int bi,int ci)
    {
        var a=pts[ai];var b=pts[bi];var c=pts[ci];
        // Almost collinear breakpoints are rejected as degenerate triangles.
        if(GeometryMath.Cross3(a.X,a.Y,b.X,b.Y,c.X,c.Y)<=Eps)return false;
        // Any other remaining vertex inside the candidate or on its edges within Eps disqualifies
        // the ear, so no cut crosses the loop.
        for(int n=0;n<loop.Count;n++)
        {
            int index=loop[n];
            if(index==ai||index==bi||index==ci)continue;
            if(IsPointInConvexCandidateTriangle(pts[index],a,b,c))return false;
        }
        return true;
    }

    /// <summary>
    /// Holds when p is on the non-negative side of all three edges with Eps slack, so boundary
    /// points count as inside.
    /// </summary>
    private static bool IsPointInConvexCandidateTriangle(Point2D p,Point2D a,Point2D b,Point2D c)
        => GeometryMath.Cross3(a.X,a.Y,b.X,b.Y,p.X,p.Y)>=-Eps
            && GeometryMath.Cross3(b.X,b.Y,c.X,c.Y,p.X,p.Y)>=-Eps
            && GeometryMath.Cross3(c.X,c.Y,a.X,a.Y,p.X,p.Y)>=-Eps;

    private static void MergeConvexTriangleLoops(Point2D[] pts,List<List<int>> triangles)
    {
        bool mergedAny=true;
        // After each merge the scan restarts from the first loop; it stops once a full pass finds
        // no pair whose union is convex and has no repeated vertex.
        while(mergedAny)
        {
            mergedAny=false;
            for(int i=0;i<triangles.Count&&!mergedAny;i++)
            {
                for(int j=i+1;j<triangles.Count;j++)
                {
                    if(!TrySharedDiagonal(triangles[i],triangles[j],out int di,out int dj))continue;
                    var merged=MergeLoops(triangles[i],triangles[j],di,dj);
                    if(!HasDuplicateVertex(merged)&&TryConvex(pts,merged,merged.Count))
                    {
                        triangles[i]=merged;triangles.RemoveAt(j);
                        mergedAny=true;
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Finds an edge start→end in a that b walks as end→start. Exactly one such reversed edge is
    /// required, so loops sharing two edges are not merged. ai is that edge's start index in a and
    /// bi is its start index in b.
    /// </summary>
    private static bool TrySharedDiagonal(List<int> a,List<int> b,out int ai,out int bi)
    {
        ai=-1;bi=-1;
        int matches=0;
        for(int i=0;i<a.Count;i++)
        {
            int edgeStart=a[i];
            int edgeEnd=a[(i+1)%a.Count];
            for(int j=0;j<b.Count;j++)
            {
                if(b[j]!=edgeEnd||b[(j+1)%b.Count]!=edgeStart)continue;
                if(++matches>1)return false;
                ai=i;bi=j;
            }
        }
        return matches==1;
    }

    private static List<int> MergeLoops(List<int> a,List<int> b,int ai,int bj)
    {
        int aCount=a.Count,bCount=b.Count;
        // Walks a from the shared edge's end around to its start, then appends b without the two
        // shared vertices. Example: a=[0,1,2], b=[2,1,3], ai=1, bj=0 gives [2,0,1] plus b[2]=3, so
        // [2,0,1,3].
        int aStart=(ai+1)%aCount;
        var merged=new List<int>(aCount+bCount-2);
        for(int k=0;k<aCount;k++)merged.Add(a[(aStart+k)%aCount]);
        for(int k=1;k<bCount-1;k++)merged.Add(b[(bj+1+k)%bCount]);
        return merged;
    }

    private static bool HasDuplicateVertex(List<int> indices)
    {
        for(int i=0;i<indices.Count;i++)
            for(int j=i+1;j<indices.Count;j++)
                if(indices[i]==indices[j])return true;
        return false;
    }

    private static bool TryConvex(Point2D[] pts,IReadOnlyList<int> order,int count)
    {
        // Fewer than three indices never form a convex piece.
        if(count<3)return false;
        for(int i=0;i<count;i++)
        {
            var p0=pts[order[i]];
            var p1=pts[order[(i+1)%count]];
            var p2=pts[order[(i+2)%count]];
            double c=GeometryMath.Cross3(p0.X,p0.Y,p1.X,p1.Y,p2.X,p2.Y);
            // Exact zeroes are valid horizontal/vertical turns on imported
            // rectilinear outlines. Reject only a genuinely notched vertex.
            if(c<-Eps)return false;
        }
        return true;
    }

    private static Point2D[] Slice(Point2D[] pts,IReadOnlyList<int> idx,int count)
    { var o=new Point2D[count]; for(int i=0;i<count;i++)o[i]=pts[idx[i]]; return o; }
    private static double PolygonAreaNoAlloc(Point2D[] pts)
    {
        // Shoelace sum starting from the closing edge last→first, halved to give the signed area.
        double a=0; var prev=pts[pts.Length-1];
        for(int i=0;i<pts.Length;i++){var p=pts[i];a+=prev.X*p.Y-p.X*prev.Y;prev=p;}
        return a*0.5;
    }
    // Public queries frequently pass closed/duplicate-terminated loops.
    private static Point2D[] NormalizeOpenLoop(Point2D[] pts)
    {
        var points=new List<Point2D>(pts.Length);
        // Drops a point that matches its predecessor within Eps on both axes.
        foreach(var p in pts)
            if(points.Count==0 || Math.Abs(p.X-points[points.Count-1].X)>Eps
                || Math.Abs(p.Y-points[points.Count-1].Y)>Eps)
                points.Add(p);
        // Then trims trailing points equal to the first, so [A,B,C,D,A] becomes [A,B,C,D].
        while(points.Count>1
              && Math.Abs(points[0].X-points[points.Count-1].X)<=Eps
              && Math.Abs(points[0].Y-points[points.Count-1].Y)<=Eps)
            points.RemoveAt(points.Count-1);
        return [.. points];
    }
    private static int[] SequenceIndices(int n){int[] a=new int[n];for(int i=0;i<n;i++)a[i]=i;return a;}
    private static int[] ReverseIndices(int n){int[] a=new int[n];for(int i=0;i<n;i++)a[i]=n-1-i;return a;}
}
