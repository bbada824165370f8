// Stand-in for the host's faces, edges and vertices, read from a solid's polygons: a face is the
// polygons that came from one feature face (a plane, or a cylinder's side); an edge is where the
// boundaries of two faces run together, straight between planes, circular on a cylinder.
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace OblaRo.StandIn.Host
{
    /// <summary>The faces and edges of one solid; a component's topology knows its component.</summary>
    public sealed class Topology
    {
        public readonly List<HostFace> Faces = new List<HostFace>();
        public readonly List<HostEdge> Edges = new List<HostEdge>();
        /// <summary>The document whose selection its faces and edges go into, and the component they belong to there.</summary>
        public readonly HostDoc Owner;
        public readonly Component2 Component;

        public Topology(Solid solid, HostDoc owner, Component2 component = null)
        {
            Owner = owner;
            Component = component;
            foreach (var group in solid.Polygons.Where(p => p.Face is FaceTag).GroupBy(p => Key((FaceTag)p.Face)))
                Faces.Add(new HostFace(this, (FaceTag)group.First().Face, group.ToList()));
            var boundaries = Faces.ToDictionary(f => f, f => f.Boundary());
            for (int i = 0; i < Faces.Count; i++)
                for (int j = i + 1; j < Faces.Count; j++)
                {
                    var shared = Shared(boundaries[Faces[i]], boundaries[Faces[j]]);
                    int k = 0;
                    foreach (var chain in Chains(shared))
                        Edges.Add(new HostEdge(this, Faces[i], Faces[j], k++, chain));
                }
        }

        public static string Key(FaceTag t) => t.Feature.Name + "|" + t.Index;

        private static double[] Round(double[] v) => v.Select(x => Math.Round(x, 9)).ToArray();
        private static string PointKey(double[] v) => string.Join(",", Round(v));

        /// <summary>Pieces of the two boundaries that lie on each other.</summary>
        private static List<double[][]> Shared(List<double[][]> a, List<double[][]> b)
        {
            var shared = new List<double[][]>();
            foreach (var s in a)
                foreach (var t in b)
                {
                    var d = Geo.Sub(s[1], s[0]);
                    double len = Geo.Length(d);
                    if (len < 1e-12) continue;
                    var u = Geo.Scale(d, 1 / len);
                    double Along(double[] p) => Geo.Dot(Geo.Sub(p, s[0]), u);
                    double Off(double[] p) => Geo.Length(Geo.Sub(Geo.Sub(p, s[0]), Geo.Scale(u, Along(p))));
                    if (Off(t[0]) > 1e-9 || Off(t[1]) > 1e-9) continue;
                    double lo = Math.Max(0, Math.Min(Along(t[0]), Along(t[1]))), hi = Math.Min(len, Math.Max(Along(t[0]), Along(t[1])));
                    if (hi - lo > 1e-9) shared.Add(new[] { Geo.Add(s[0], Geo.Scale(u, lo)), Geo.Add(s[0], Geo.Scale(u, hi)) });
                }
            return shared;
        }

        /// <summary>Joins segments that meet end to end into chains of points.</summary>
        private static IEnumerable<List<double[]>> Chains(List<double[][]> segments)
        {
            var left = new List<double[][]>(segments);
            while (left.Count > 0)
            {
                var chain = new List<double[]> { left[0][0], left[0][1] };
                left.RemoveAt(0);
                for (bool grew = true; grew;)
                {
                    grew = false;
                    for (int i = 0; i < left.Count; i++)
                    {
                        var s = left[i];
                        if (PointKey(s[0]) == PointKey(chain[chain.Count - 1])) chain.Add(s[1]);
                        else if (PointKey(s[1]) == PointKey(chain[chain.Count - 1])) chain.Add(s[0]);
                        else if (PointKey(s[1]) == PointKey(chain[0])) chain.Insert(0, s[0]);
                        else if (PointKey(s[0]) == PointKey(chain[0])) chain.Insert(0, s[1]);
                        else continue;
                        left.RemoveAt(i);
                        grew = true;
                        break;
                    }
                }
                yield return chain;
            }
        }
    }

    public sealed class HostFace : IFace2, IEntity, ISurface
    {
        public readonly Topology Topology;
        public readonly FaceTag Tag;
        public readonly List<Polygon> Polygons;

        public HostFace(Topology topology, FaceTag tag, List<Polygon> polygons) { Topology = topology; Tag = tag; Polygons = polygons; }

        public string Key => Topology.Key(Tag);
        public double[] PlaneNormal => Polygons[0].Normal;

        public double[] GetBox()
        {
            var all = Polygons.SelectMany(p => p.Vertices).ToList();
            return new[] { all.Min(v => v[0]), all.Min(v => v[1]), all.Min(v => v[2]), all.Max(v => v[0]), all.Max(v => v[1]), all.Max(v => v[2]) };
        }

        public double GetArea() => Polygons.Sum(p => p.Area());

        /// <summary>
        /// NoConversion is ignored here. The triangles are a fan over each polygon of the face,
        /// nine floats per triangle, rather than the display tessellation that SOLIDWORKS returns.
        /// </summary>
        public object GetTessTriangles(bool NoConversion) =>
            Polygons.SelectMany(p => Solid.Fan(p).SelectMany(tri => tri.SelectMany(v => v))).Select(v => (float)v).ToArray();

        public object GetTessNorms() =>
            Polygons.SelectMany(p => Solid.Fan(p).SelectMany(tri => tri.SelectMany(v => p.Normal))).Select(v => (float)v).ToArray();
        public object GetSurface() => this;
        public object Normal => Tag.IsCylinder ? new double[3] : PlaneNormal;

        public double[] Centre()
        {
            var c = new double[3];
            double area = 0;
            foreach (var p in Polygons)
                foreach (var tri in Solid.Fan(p))
                {
                    double a = Geo.Length(Geo.Cross(Geo.Sub(tri[1], tri[0]), Geo.Sub(tri[2], tri[0]))) / 2;
                    area += a;
                    c = Geo.Add(c, Geo.Scale(Geo.Add(tri[0], Geo.Add(tri[1], tri[2])), a / 3));
                }
            return area == 0 ? c : Geo.Scale(c, 1 / area);
        }

        /// <summary>The face's outer boundary: polygon sides that no other polygon of the face covers the other way.</summary>
        public List<double[][]> Boundary()
        {
            var sides = Polygons.SelectMany(p => p.Vertices.Select((v, i) => new[] { v, p.Vertices[(i + 1) % p.Vertices.Count] })).ToList();
            var result = new List<double[][]>();
            foreach (var s in sides)
            {
                var d = Geo.Sub(s[1], s[0]);
                double len = Geo.Length(d);
                if (len < 1e-12) continue;
                var u = Geo.Scale(d, 1 / len);
                // Parts of this side that a side running the other way covers are inside the face.
                var covered = new List<(double, double)>();
                foreach (var t in sides)
                {
                    if (t == s || Geo.Dot(Geo.Sub(t[1], t[0]), u) >= 0) continue;
                    double a0 = Geo.Dot(Geo.Sub(t[0], s[0]), u), a1 = Geo.Dot(Geo.Sub(t[1], s[0]), u);
                    if (Geo.Length(Geo.Sub(Geo.Sub(t[0], s[0]), Geo.Scale(u, a0))) > 1e-9 || Geo.Length(Geo.Sub(Geo.Sub(t[1], s[0]), Geo.Scale(u, a1))) > 1e-9) continue;
                    covered.Add((Math.Max(0, Math.Min(a0, a1)), Math.Min(len, Math.Max(a0, a1))));
                }
                double at = 0;
                foreach (var (lo, hi) in covered.Where(c => c.Item2 > c.Item1).OrderBy(c => c.Item1))
                {
                    if (lo - at > 1e-9) result.Add(new[] { Geo.Add(s[0], Geo.Scale(u, at)), Geo.Add(s[0], Geo.Scale(u, lo)) });
                    at = Math.Max(at, hi);
                }
                if (len - at > 1e-9) result.Add(new[] { Geo.Add(s[0], Geo.Scale(u, at)), s[1] });
            }
            return result;
        }

        public bool Select4(bool Append, object Data) => Topology.Owner.Select(this, Append, Topology.Component);

        // --- the face's surface ---
        public bool IsPlane() => !Tag.IsCylinder;
        public bool IsCylinder() => Tag.IsCylinder;
        public bool IsCone() => false;
        public bool IsSphere() => false;
        public bool IsTorus() => false;
        public object CylinderParams => Tag.IsCylinder ? Tag.AxisPoint.Concat(Tag.Axis).Concat(new[] { Tag.Radius }).ToArray() : null;

        /// <summary>A cylinder's face points away from its axis (a boss) or towards it (a hole).</summary>
        public bool FaceInSurfaceSense()
        {
            if (!Tag.IsCylinder) return true;
            var p = Polygons[0];
            var c = Geo.Scale(p.Vertices.Aggregate(new double[3], Geo.Add), 1.0 / p.Vertices.Count);
            var r = Geo.Sub(c, Geo.Add(Tag.AxisPoint, Geo.Scale(Tag.Axis, Geo.Dot(Geo.Sub(c, Tag.AxisPoint), Tag.Axis))));
            return Geo.Dot(r, p.Normal) > 0;
        }

        private (double[] U, double[] V) Across()
        {
            var n = Tag.IsCylinder ? Tag.Axis : PlaneNormal;
            var u = Geo.Unit(Geo.Cross(n, Math.Abs(n[0]) < 0.9 ? new double[] { 1, 0, 0 } : new double[] { 0, 1, 0 }));
            return (u, Geo.Cross(n, u));
        }

        /// <summary>A cylinder: u the angle about the axis, v the height along it; a plane: u, v along two directions in it.</summary>
        public object GetUVBounds()
        {
            var (e1, e2) = Across();
            var pts = Polygons.SelectMany(p => p.Vertices).ToList();
            if (!Tag.IsCylinder)
                return new[] { pts.Min(p => Geo.Dot(p, e1)), pts.Max(p => Geo.Dot(p, e1)), pts.Min(p => Geo.Dot(p, e2)), pts.Max(p => Geo.Dot(p, e2)) };
            var angles = pts.Select(p => Math.Atan2(Geo.Dot(Geo.Sub(p, Tag.AxisPoint), e2), Geo.Dot(Geo.Sub(p, Tag.AxisPoint), e1))).ToList();
            var heights = pts.Select(p => Geo.Dot(Geo.Sub(p, Tag.AxisPoint), Tag.Axis)).ToList();
            return new[] { angles.Min(), angles.Max(), heights.Min(), heights.Max() };
        }

        /// <summary>
        /// UDerivatives and VDerivatives are ignored, and only the point's three coordinates come
        /// back, while SOLIDWORKS also returns the requested derivatives after the point.
        /// </summary>
        public object Evaluate(double U, double V, int UDerivatives, int VDerivatives)
        {
            var (e1, e2) = Across();
            if (!Tag.IsCylinder) return Geo.Add(Geo.Scale(PlaneNormal, Polygons[0].W), Geo.Add(Geo.Scale(e1, U), Geo.Scale(e2, V)));
            return Geo.Add(Tag.AxisPoint, Geo.Add(Geo.Scale(Tag.Axis, V), Geo.Add(Geo.Scale(e1, Tag.Radius * Math.Cos(U)), Geo.Scale(e2, Tag.Radius * Math.Sin(U)))));
        }

        /// <summary>The surface's normal at the point (away from a cylinder's axis), then the point.</summary>
        public object EvaluateAtPoint(double X, double Y, double Z)
        {
            var p = new[] { X, Y, Z };
            var n = !Tag.IsCylinder ? PlaneNormal
                : Geo.Unit(Geo.Sub(p, Geo.Add(Tag.AxisPoint, Geo.Scale(Tag.Axis, Geo.Dot(Geo.Sub(p, Tag.AxisPoint), Tag.Axis)))));
            return n.Concat(p).ToArray();
        }
    }

    public sealed class HostEdge : IEdge, IEntity, ICurve
    {
        public readonly Topology Topology;
        public readonly HostFace A, B;
        public readonly int Ordinal;
        public readonly List<double[]> Points;

        public HostEdge(Topology topology, HostFace a, HostFace b, int ordinal, List<double[]> points)
        {
            Topology = topology; A = a; B = b; Ordinal = ordinal; Points = points;
        }

        public string Key => A.Key + "|" + B.Key + "|" + Ordinal;
        private FaceTag Cylinder => A.Tag.IsCylinder ? A.Tag : B.Tag.IsCylinder ? B.Tag : null;

        public ICurve IGetCurve() => this;
        public bool IsLine() => Cylinder == null;
        public bool IsCircle() => Cylinder != null;
        public object GetStartVertex() => IsCircle() && Closed ? null : new HostVertex(this, Points[0]);
        public object GetEndVertex() => IsCircle() && Closed ? null : new HostVertex(this, Points[Points.Count - 1]);
        private bool Closed => Geo.Length(Geo.Sub(Points[0], Points[Points.Count - 1])) < 1e-9;

        public object LineParams => Points[0].Concat(Geo.Unit(Geo.Sub(Points[Points.Count - 1], Points[0]))).ToArray();

        public object CircleParams
        {
            get
            {
                var t = Cylinder;
                var mid = Geo.Scale(Points.Aggregate(new double[3], Geo.Add), 1.0 / Points.Count);
                var centre = Geo.Add(t.AxisPoint, Geo.Scale(t.Axis, Geo.Dot(Geo.Sub(mid, t.AxisPoint), t.Axis)));
                return centre.Concat(t.Axis).Concat(new[] { t.Radius }).ToArray();
            }
        }

        public bool Select4(bool Append, object Data) => Topology.Owner.Select(this, Append, Topology.Component);
    }

    public sealed class HostVertex : IVertex, IEntity
    {
        public readonly HostEdge Edge;
        private readonly double[] _point;
        public HostVertex(HostEdge edge, double[] point) { Edge = edge; _point = point; }
        public object GetPoint() => (double[])_point.Clone();
        public bool Select4(bool Append, object Data) => Edge.Topology.Owner.Select(this, Append, Edge.Topology.Component);
    }

    /// <summary>A measurement between the two entities selected in the document: -1 where a value does not apply.</summary>
    public sealed class HostMeasure : IMeasure
    {
        private readonly HostDoc _doc;
        public HostMeasure(HostDoc doc) { _doc = doc; }
        /// <summary>
        /// ArcOption is stored but Calculate never reads it, so every measurement is taken the same
        /// way. SOLIDWORKS uses it to choose centre, minimum or maximum distance for arcs.
        /// </summary>
        public int ArcOption { get; set; }
        public double Distance { get; private set; } = -1;
        public double NormalDistance { get; private set; } = -1;
        public double CenterDistance { get; private set; } = -1;
        public double Angle { get; private set; } = -1;
        public bool IsParallel { get; private set; }
        public bool IsPerpendicular { get; private set; }

        /// <summary>Where a component's entity is placed in the assembly; a part's stays as it is.</summary>
        private static Transform Placement(object e) =>
            ((e as HostFace)?.Topology ?? (e as HostEdge)?.Topology ?? (e as HostVertex)?.Edge.Topology)?.Component is HostComponent c ? c.World : Transform.Identity;

        private static List<double[]> Points(object e) =>
            (e is HostFace f ? f.Polygons.SelectMany(p => p.Vertices).Concat(new[] { f.Centre() }).ToList()
            : e is HostEdge g ? g.Points : e is HostVertex v ? new List<double[]> { (double[])v.GetPoint() } : null)
            ?.Select(p => Placement(e).Apply(p)).ToList();

        private static double[] Centre(object e) => Placement(e).Apply(
            e is HostFace f ? f.Centre()
            : e is HostEdge g ? (g.IsCircle() ? ((double[])g.CircleParams).Take(3).ToArray() : Geo.Scale(Geo.Add(g.Points[0], g.Points[g.Points.Count - 1]), 0.5))
            : (double[])((HostVertex)e).GetPoint());

        /// <summary>The direction that angles compare: a plane's normal or a line's direction.</summary>
        private static double[] Direction(object e)
        {
            var d = e is HostFace f && !f.Tag.IsCylinder ? f.PlaneNormal : e is HostEdge g && g.IsLine() ? ((double[])g.LineParams).Skip(3).ToArray() : null;
            return d == null ? null : Placement(e).Apply(d, true);
        }

        /// <summary>
        /// Entities is ignored and the two selected items are always measured, while SOLIDWORKS
        /// measures the entities in the array when one is passed. Distance here is the shortest gap
        /// between listed points (face vertices and centre, edge chain points, the vertex), not the
        /// exact minimum between the entities. With any selection other than two such items it
        /// returns false and keeps the earlier values.
        /// </summary>
        public bool Calculate(object Entities)
        {
            var items = _doc.Selection.Select(s => s.Item).ToList();
            if (items.Count != 2 || Points(items[0]) == null || Points(items[1]) == null) return false;
            var a = Points(items[0]); var b = Points(items[1]);
            Distance = a.SelectMany(p => b.Select(q => Geo.Length(Geo.Sub(p, q)))).Min();
            CenterDistance = Geo.Length(Geo.Sub(Centre(items[0]), Centre(items[1])));
            var da = Direction(items[0]); var db = Direction(items[1]);
            if (da != null && db != null)
            {
                double cos = Math.Abs(Geo.Dot(da, db));
                Angle = Math.Acos(Math.Min(1, cos));
                IsParallel = cos > 1 - 1e-9;
                IsPerpendicular = cos < 1e-9;
                if (IsParallel && items.All(i => i is HostFace))
                    NormalDistance = Math.Abs(Geo.Dot(Geo.Sub(Centre(items[1]), Centre(items[0])), da));
            }
            return true;
        }
    }
}
