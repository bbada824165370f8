// The stand-in host's solids: closed polygon meshes combined by BSP-tree boolean operations
// (union, subtraction, intersection). Polygons keep the face they came from, so the faces of a
// body can be told apart after the operations. No general modelling kernel: just enough to give
// volumes, areas, boxes, faces and triangles of extruded boxes, cylinders and prisms.
using System;
using System.Collections.Generic;
using System.Linq;

namespace OblaRo.StandIn.Host
{
    public sealed class Polygon
    {
        public readonly List<double[]> Vertices;
        public readonly object Face;
        public readonly double[] Normal;
        public readonly double W;

        public Polygon(List<double[]> vertices, object face)
        {
            Vertices = vertices;
            Face = face;
            // Newell's method: robust for any planar polygon.
            var n = new double[3];
            for (int i = 0; i < vertices.Count; i++)
            {
                var a = vertices[i]; var b = vertices[(i + 1) % vertices.Count];
                n[0] += (a[1] - b[1]) * (a[2] + b[2]);
                n[1] += (a[2] - b[2]) * (a[0] + b[0]);
                n[2] += (a[0] - b[0]) * (a[1] + b[1]);
            }
            Normal = Geo.Unit(n);
            W = Geo.Dot(Normal, vertices[0]);
        }

        private Polygon(List<double[]> vertices, object face, double[] normal, double w)
        {
            Vertices = vertices; Face = face; Normal = normal; W = w;
        }

        public Polygon Flipped()
        {
            var v = new List<double[]>(Vertices);
            v.Reverse();
            return new Polygon(v, Face, Geo.Scale(Normal, -1), -W);
        }

        public double Area() => Geo.Dot(Normal, Geo.Newell(Vertices)) / 2;
    }

    public sealed class Solid
    {
        private const double Eps = 1e-10;
        public readonly List<Polygon> Polygons;

        public Solid(List<Polygon> polygons) { Polygons = polygons; }
        public static Solid Empty => new Solid(new List<Polygon>());
        public bool IsEmpty => Polygons.Count == 0;

        /// <summary>A straight prism: the outline (plane coordinates, metres) on the plane through
        /// origin spanned by x and y, extruded from z0 to z1 along normal. faceOf(k) names the face
        /// of side k; -1 is the bottom (z0) and -2 the top (z1).</summary>
        public static Solid Prism(double[] origin, double[] x, double[] y, double[] normal, IList<double[]> outline,
            double z0, double z1, Func<int, object> faceOf)
        {
            if (z1 < z0) { var t = z0; z0 = z1; z1 = t; }
            var pts = outline.ToList();
            // The outline goes counter-clockwise seen from the normal, so every face points out.
            double signed = 0;
            for (int i = 0; i < pts.Count; i++) signed += pts[i][0] * pts[(i + 1) % pts.Count][1] - pts[(i + 1) % pts.Count][0] * pts[i][1];
            if (signed < 0) pts.Reverse();
            double[] At(double[] p, double z) => Geo.Add(origin, Geo.Add(Geo.Scale(x, p[0]), Geo.Add(Geo.Scale(y, p[1]), Geo.Scale(normal, z))));
            // A cap that is not convex goes in as triangles, which the splits below can handle.
            var polygons = new List<Polygon>();
            foreach (var cap in Triangles(pts))
            {
                polygons.Add(new Polygon(cap.AsEnumerable().Reverse().Select(p => At(p, z0)).ToList(), faceOf(-1)));
                polygons.Add(new Polygon(cap.Select(p => At(p, z1)).ToList(), faceOf(-2)));
            }
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % pts.Count];
                polygons.Add(new Polygon(new List<double[]> { At(a, z0), At(b, z0), At(b, z1), At(a, z1) }, faceOf(i)));
            }
            return new Solid(polygons);
        }

        /// <summary>The outline itself when it is convex, else its triangles by ear clipping.</summary>
        private static IEnumerable<List<double[]>> Triangles(List<double[]> pts)
        {
            double Turn(double[] a, double[] b, double[] c) => (b[0] - a[0]) * (c[1] - a[1]) - (b[1] - a[1]) * (c[0] - a[0]);
            if (Enumerable.Range(0, pts.Count).All(i => Turn(pts[i], pts[(i + 1) % pts.Count], pts[(i + 2) % pts.Count]) >= 0))
            {
                yield return pts;
                yield break;
            }
            var left = new List<double[]>(pts);
            while (left.Count > 3)
            {
                int n = left.Count, ear = 0;
                for (int i = 0; i < n; i++)
                {
                    var a = left[(i + n - 1) % n]; var b = left[i]; var c = left[(i + 1) % n];
                    if (Turn(a, b, c) <= 0) continue;
                    if (left.Any(q => q != a && q != b && q != c && Turn(a, b, q) > 0 && Turn(b, c, q) > 0 && Turn(c, a, q) > 0)) continue;
                    ear = i;
                    break;
                }
                yield return new List<double[]> { left[(ear + n - 1) % n], left[ear], left[(ear + 1) % n] };
                left.RemoveAt(ear);
            }
            yield return left;
        }

        public Solid Union(Solid other)
        {
            if (IsEmpty) return other;
            if (other.IsEmpty) return this;
            var a = new Node(Polygons); var b = new Node(other.Polygons);
            a.ClipTo(b); b.ClipTo(a); b.Invert(); b.ClipTo(a); b.Invert();
            a.Build(b.All());
            return new Solid(a.All());
        }

        public Solid Subtract(Solid other)
        {
            if (IsEmpty || other.IsEmpty) return this;
            var a = new Node(Polygons); var b = new Node(other.Polygons);
            a.Invert(); a.ClipTo(b); b.ClipTo(a); b.Invert(); b.ClipTo(a); b.Invert();
            a.Build(b.All()); a.Invert();
            return new Solid(a.All());
        }

        public Solid Intersect(Solid other)
        {
            if (IsEmpty || other.IsEmpty) return Empty;
            var a = new Node(Polygons); var b = new Node(other.Polygons);
            a.Invert(); b.ClipTo(a); b.Invert(); a.ClipTo(b); b.ClipTo(a);
            a.Build(b.All()); a.Invert();
            return new Solid(a.All());
        }

        public Solid Transformed(Transform t) =>
            new Solid(Polygons.Select(p => new Polygon(p.Vertices.Select(v => t.Apply(v)).ToList(), p.Face)).ToList());

        public double Volume() => Polygons.Sum(p => Fan(p).Sum(tri => Geo.Dot(tri[0], Geo.Cross(tri[1], tri[2])))) / 6;
        public double Area() => Polygons.Sum(p => p.Area());

        public double[] Centroid()
        {
            var c = new double[3];
            double v = 0;
            foreach (var p in Polygons)
                foreach (var tri in Fan(p))
                {
                    double tet = Geo.Dot(tri[0], Geo.Cross(tri[1], tri[2])) / 6;
                    v += tet;
                    for (int k = 0; k < 3; k++) c[k] += tet * (tri[0][k] + tri[1][k] + tri[2][k]) / 4;
                }
            return v == 0 ? c : Geo.Scale(c, 1 / v);
        }

        public double[] Box()
        {
            var all = Polygons.SelectMany(p => p.Vertices).ToList();
            if (all.Count == 0) return new double[6];
            return new[] { all.Min(v => v[0]), all.Min(v => v[1]), all.Min(v => v[2]), all.Max(v => v[0]), all.Max(v => v[1]), all.Max(v => v[2]) };
        }

        /// <summary>The triangles of a polygon, as a fan from its first vertex.</summary>
        public static IEnumerable<double[][]> Fan(Polygon p)
        {
            for (int i = 1; i + 1 < p.Vertices.Count; i++)
                yield return new[] { p.Vertices[0], p.Vertices[i], p.Vertices[i + 1] };
        }

        private sealed class Node
        {
            private Polygon _plane;
            private Node _front, _back;
            private List<Polygon> _polygons = new List<Polygon>();

            public Node(List<Polygon> polygons) { Build(polygons); }
            private Node() { }

            public void Invert()
            {
                _polygons = _polygons.Select(p => p.Flipped()).ToList();
                if (_plane != null) _plane = _plane.Flipped();
                _front?.Invert(); _back?.Invert();
                var t = _front; _front = _back; _back = t;
            }

            private List<Polygon> Clip(List<Polygon> polygons)
            {
                if (_plane == null) return new List<Polygon>(polygons);
                var front = new List<Polygon>(); var back = new List<Polygon>();
                foreach (var p in polygons) Split(_plane, p, front, back, front, back);
                front = _front != null ? _front.Clip(front) : front;
                back = _back != null ? _back.Clip(back) : new List<Polygon>();
                front.AddRange(back);
                return front;
            }

            public void ClipTo(Node other)
            {
                _polygons = other.Clip(_polygons);
                _front?.ClipTo(other); _back?.ClipTo(other);
            }

            public List<Polygon> All()
            {
                var all = new List<Polygon>(_polygons);
                if (_front != null) all.AddRange(_front.All());
                if (_back != null) all.AddRange(_back.All());
                return all;
            }

            public void Build(List<Polygon> polygons)
            {
                if (polygons.Count == 0) return;
                if (_plane == null) _plane = polygons[0];
                var front = new List<Polygon>(); var back = new List<Polygon>();
                foreach (var p in polygons) Split(_plane, p, _polygons, _polygons, front, back);
                if (front.Count > 0) (_front ?? (_front = new Node())).Build(front);
                if (back.Count > 0) (_back ?? (_back = new Node())).Build(back);
            }

            private static void Split(Polygon plane, Polygon p, List<Polygon> coFront, List<Polygon> coBack, List<Polygon> front, List<Polygon> back)
            {
                const int Coplanar = 0, Front = 1, Back = 2, Spanning = 3;
                int kind = 0;
                var types = new int[p.Vertices.Count];
                for (int i = 0; i < types.Length; i++)
                {
                    double t = Geo.Dot(plane.Normal, p.Vertices[i]) - plane.W;
                    types[i] = t < -Eps ? Back : t > Eps ? Front : Coplanar;
                    kind |= types[i];
                }
                switch (kind)
                {
                    case Coplanar: (Geo.Dot(plane.Normal, p.Normal) > 0 ? coFront : coBack).Add(p); break;
                    case Front: front.Add(p); break;
                    case Back: back.Add(p); break;
                    default:
                        var f = new List<double[]>(); var b = new List<double[]>();
                        for (int i = 0; i < types.Length; i++)
                        {
                            int j = (i + 1) % types.Length;
                            var vi = p.Vertices[i]; var vj = p.Vertices[j];
                            if (types[i] != Back) f.Add(vi);
                            if (types[i] != Front) b.Add(vi);
                            if ((types[i] | types[j]) == Spanning)
                            {
                                double t = (plane.W - Geo.Dot(plane.Normal, vi)) / Geo.Dot(plane.Normal, Geo.Sub(vj, vi));
                                var v = Geo.Add(vi, Geo.Scale(Geo.Sub(vj, vi), t));
                                f.Add(v); b.Add(v);
                            }
                        }
                        if (f.Count >= 3) front.Add(new Polygon(f, p.Face));
                        if (b.Count >= 3) back.Add(new Polygon(b, p.Face));
                        break;
                }
            }
        }
    }

    /// <summary>Small vector helpers on double[3].</summary>
    public static class Geo
    {
        public static double[] Add(double[] a, double[] b) => new[] { a[0] + b[0], a[1] + b[1], a[2] + b[2] };
        public static double[] Sub(double[] a, double[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
        public static double[] Scale(double[] a, double s) => new[] { a[0] * s, a[1] * s, a[2] * s };
        public static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        public static double[] Cross(double[] a, double[] b) => new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        public static double Length(double[] a) => Math.Sqrt(Dot(a, a));
        public static double[] Unit(double[] a) { var l = Length(a); return l == 0 ? a : Scale(a, 1 / l); }

        /// <summary>The box around boxes (min x, y, z, max x, y, z), or null for none.</summary>
        public static double[] Union(IEnumerable<double[]> boxes)
        {
            var all = boxes.Where(b => b != null).ToList();
            return all.Count == 0 ? null
                : new[] { all.Min(b => b[0]), all.Min(b => b[1]), all.Min(b => b[2]), all.Max(b => b[3]), all.Max(b => b[4]), all.Max(b => b[5]) };
        }

        public static double[] Newell(List<double[]> v)
        {
            var n = new double[3];
            for (int i = 0; i < v.Count; i++) n = Add(n, Cross(v[i], v[(i + 1) % v.Count]));
            return n;
        }
    }
}
