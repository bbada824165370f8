// Stand-in for the host's sketches: points, lines and circles on a plane, the relations the
// add-in asks for (merged points, horizontal, vertical, fixed), dimensions whose values come from
// the geometry and move it when set, and the closed regions that features extrude.
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace OblaRo.StandIn.Host
{
    public sealed class SketchPoint : ISketchPoint
    {
        public readonly HostSketch Sketch;
        public double X { get; set; }
        public double Y { get; set; }
        public double Z => 0;
        public bool Fixed;
        public SketchPoint(HostSketch sketch, double x, double y) { Sketch = sketch; X = x; Y = y; }
        /// <summary>
        /// The Data argument is ignored in this stub, whereas the host applies the selection data
        /// passed to it.
        /// </summary>
        public bool Select4(bool Append, object Data) => Sketch.Doc.Select(this, Append);
    }

    public abstract class SketchSegment : ISketchSegment
    {
        public readonly HostSketch Sketch;
        protected SketchSegment(HostSketch sketch) { Sketch = sketch; }
        public abstract IEnumerable<SketchPoint> Points { get; }
        public bool Select4(bool Append, object Data) => Sketch.Doc.Select(this, Append);
    }

    public sealed class SketchLine : SketchSegment, ISketchLine
    {
        public SketchPoint Start, End;
        public bool Horizontal, Vertical;
        public SketchLine(HostSketch sketch, SketchPoint start, SketchPoint end) : base(sketch) { Start = start; End = end; }
        public override IEnumerable<SketchPoint> Points => new[] { Start, End };
        public object GetStartPoint2() => Start;
        public object GetEndPoint2() => End;
        public double Length => Math.Sqrt(Math.Pow(End.X - Start.X, 2) + Math.Pow(End.Y - Start.Y, 2));
    }

    public sealed class SketchCircle : SketchSegment
    {
        public SketchPoint Centre;
        public double Radius;
        public SketchCircle(HostSketch sketch, SketchPoint centre, double radius) : base(sketch) { Centre = centre; Radius = radius; }
        public override IEnumerable<SketchPoint> Points => new[] { Centre };
    }

    public sealed class HostSketch : HostFeature, ISketch
    {
        /// <summary>Sketch coordinates to model coordinates: rotation rows x, y, normal; the origin.</summary>
        public readonly Transform ToModel;
        public readonly List<SketchPoint> Points = new List<SketchPoint>();
        public readonly List<SketchSegment> Segments = new List<SketchSegment>();
        public readonly List<HostDimension> Dimensions = new List<HostDimension>();

        public HostSketch(HostDoc doc, string name, Transform toModel) : base(doc, "ProfileFeature", name) { ToModel = toModel; }

        public double[] Origin => new[] { ToModel.Data[9], ToModel.Data[10], ToModel.Data[11] };
        public double[] XAxis => new[] { ToModel.Data[0], ToModel.Data[1], ToModel.Data[2] };
        public double[] YAxis => new[] { ToModel.Data[3], ToModel.Data[4], ToModel.Data[5] };
        public double[] Normal => new[] { ToModel.Data[6], ToModel.Data[7], ToModel.Data[8] };

        public MathTransform ModelToSketchTransform => ToModel.IInverse();
        public object GetSketchPoints2() => Points.Count == 0 ? null : Points.Cast<object>().ToArray();
        public int GetSketchRegionCount() => Loops().Count + Segments.OfType<SketchCircle>().Count();

        public SketchPoint Point(double x, double y)
        {
            var p = new SketchPoint(this, x, y);
            Points.Add(p);
            return p;
        }

        /// <summary>The closed outlines made of lines: each part of the line graph in which every
        /// point joins exactly two lines, walked in order.</summary>
        public List<List<SketchPoint>> Loops()
        {
            var lines = Segments.OfType<SketchLine>().ToList();
            var loops = new List<List<SketchPoint>>();
            var seen = new HashSet<SketchLine>();
            foreach (var first in lines)
            {
                if (seen.Contains(first)) continue;
                var loop = new List<SketchPoint> { first.Start };
                var line = first;
                var at = first.End;
                bool closed = false;
                seen.Add(first);
                while (true)
                {
                    var next = lines.Where(l => l != line && (l.Start == at || l.End == at)).ToList();
                    if (next.Count != 1) break;
                    if (next[0] == first) { closed = true; break; }
                    if (!seen.Add(next[0])) break;
                    loop.Add(at);
                    line = next[0];
                    at = line.Start == at ? line.End : line.Start;
                }
                if (closed && lines.Count(l => l.Start == first.Start || l.End == first.Start) == 2) loops.Add(loop);
            }
            return loops;
        }

        /// <summary>Degrees of freedom left: two a free point, one a radius, less one a relation or driving dimension.</summary>
        public int FreeDegrees() =>
            Points.Count(p => !p.Fixed) * 2 + Segments.OfType<SketchCircle>().Count()
            - Segments.OfType<SketchLine>().Count(l => l.Horizontal || l.Vertical)
            - Dimensions.Count(d => d.Driving);

        /// <summary>
        /// The status here comes only from the tally in FreeDegrees and never from solving the
        /// sketch, so a relation that repeats another still counts as removing a freedom.
        /// </summary>
        public int GetConstrainedStatus()
        {
            int free = FreeDegrees();
            return (int)(free > 0 ? swConstrainedStatus_e.swUnderConstrained : free == 0 ? swConstrainedStatus_e.swFullyConstrained : swConstrainedStatus_e.swOverConstrained);
        }

        /// <summary>Moves a point, and the points that horizontal and vertical lines tie to it.</summary>
        public void Move(SketchPoint p, double dx, double dy, HashSet<SketchPoint> moved = null)
        {
            moved = moved ?? new HashSet<SketchPoint>();
            if (!moved.Add(p)) return;
            p.X += dx; p.Y += dy;
            foreach (var line in Segments.OfType<SketchLine>().Where(l => l.Start == p || l.End == p))
            {
                var other = line.Start == p ? line.End : line.Start;
                if (line.Vertical && dx != 0) Move(other, dx, 0, moved);
                if (line.Horizontal && dy != 0) Move(other, 0, dy, moved);
            }
        }

        public override object GetFirstDisplayDimension() => Dimensions.FirstOrDefault()?.Display;

        public override object GetNextDisplayDimension(object DisplayDimension)
        {
            int i = Dimensions.FindIndex(d => d.Display == DisplayDimension);
            return i >= 0 && i + 1 < Dimensions.Count ? Dimensions[i + 1].Display : null;
        }
    }

    /// <summary>A dimension: its value is read from the geometry it names, and setting it moves
    /// that geometry; the next rebuild follows.</summary>
    public sealed class HostDimension : IDimension
    {
        public const int Linear = 1;
        public readonly HostFeature Owner;
        public readonly string Name;
        public readonly string Kind;     // length, diameter, distance, centres, depth, angle (of two sketch lines or a mate), mate
        public readonly object[] Items;
        public bool Driving;
        public readonly DisplayDim Display;

        public HostDimension(HostFeature owner, string name, string kind, object[] items, bool driving)
        {
            Owner = owner; Name = name; Kind = kind; Items = items; Driving = driving;
            Display = new DisplayDim(this);
        }

        public const int Angular = 2;
        public new int GetType() => Kind == "angle" ? Angular : Linear;
        public string FullName => Name + "@" + Owner.Name;
        public int DrivenState => (int)(Driving ? swDimensionDrivenState_e.swDimensionDriving : swDimensionDrivenState_e.swDimensionDriven);

        public double Value
        {
            get
            {
                switch (Kind)
                {
                    case "length": return ((SketchLine)Items[0]).Length;
                    case "diameter": return ((SketchCircle)Items[0]).Radius * 2;
                    case "depth": return ((HostExtrusion)Owner).Depth;
                    case "angle" when Owner is HostSketch: return Math.Abs(Turn());
                    case "angle": case "mate": return ((HostMate)Owner).Value;
                    case "centres":
                        var a = ((SketchCircle)Items[0]).Centre; var b = ((SketchCircle)Items[1]).Centre;
                        return Math.Sqrt(Math.Pow(b.X - a.X, 2) + Math.Pow(b.Y - a.Y, 2));
                    default:
                        return Math.Abs(Across().Offset);
                }
            }
        }

        /// <summary>For a distance from a line: the line's unit normal and the signed distance of
        /// the second item (a line or a circle's centre) from it.</summary>
        private (double[] Normal, double Offset) Across()
        {
            var line = (SketchLine)Items[0];
            var p = Items[1] is SketchLine other ? other.Start : ((SketchCircle)Items[1]).Centre;
            double dx = line.End.X - line.Start.X, dy = line.End.Y - line.Start.Y, len = Math.Sqrt(dx * dx + dy * dy);
            var n = new[] { -dy / len, dx / len };
            return (n, (p.X - line.Start.X) * n[0] + (p.Y - line.Start.Y) * n[1]);
        }

        /// <summary>For an angle of two lines: the signed turn in radians, -pi to pi, from the first line's direction to the second's.</summary>
        private double Turn()
        {
            double Direction(SketchLine l) => Math.Atan2(l.End.Y - l.Start.Y, l.End.X - l.Start.X);
            return Math.IEEERemainder(Direction((SketchLine)Items[1]) - Direction((SketchLine)Items[0]), 2 * Math.PI);
        }

        /// <summary>
        /// The configuration arguments are ignored, and the array always holds one value; the host
        /// returns a value for each configuration asked for.
        /// </summary>
        public object GetSystemValue3(int WhichConfigurations, object ConfigNames) => new[] { Value };

        /// <summary>
        /// WhichConfigurations and ConfigNames are ignored in this stub, so a change applies
        /// everywhere; the host limits it to the configurations named.
        /// </summary>
        public int SetSystemValue3(double Value, int WhichConfigurations, object ConfigNames)
        {
            if (!Driving || Value < 0 || Value == 0 && Kind != "mate" && Kind != "angle") return 1;
            var sketch = Owner as HostSketch;
            switch (Kind)
            {
                case "length":
                    var line = (SketchLine)Items[0];
                    var (from, to) = line.End.Fixed ? (line.End, line.Start) : (line.Start, line.End);
                    double scale = Value / line.Length - 1;
                    sketch.Move(to, (to.X - from.X) * scale, (to.Y - from.Y) * scale);
                    break;
                case "diameter":
                    ((SketchCircle)Items[0]).Radius = Value / 2;
                    break;
                case "depth":
                    ((HostExtrusion)Owner).Depth = Value;
                    break;
                case "angle" when sketch != null:
                    // The second line turns about its start (its end when that is fixed).
                    var second = (SketchLine)Items[1];
                    var (pivot, moving) = second.End.Fixed ? (second.End, second.Start) : (second.Start, second.End);
                    double turn = Turn(), by = (turn < 0 ? -Value : Value) - turn;
                    double vx = moving.X - pivot.X, vy = moving.Y - pivot.Y;
                    sketch.Move(moving, vx * Math.Cos(by) - vy * Math.Sin(by) - vx, vx * Math.Sin(by) + vy * Math.Cos(by) - vy);
                    break;
                case "angle": case "mate":
                    ((HostMate)Owner).Value = Value;
                    break;
                case "centres":
                    var a = ((SketchCircle)Items[0]).Centre; var b = ((SketchCircle)Items[1]).Centre;
                    double k = Value / this.Value - 1;
                    sketch.Move(b, (b.X - a.X) * k, (b.Y - a.Y) * k);
                    break;
                default:
                    var (n, offset) = Across();
                    double shift = (offset < 0 ? -Value : Value) - offset;
                    var moved = new HashSet<SketchPoint>();
                    foreach (var p in ((SketchSegment)Items[1]).Points) sketch.Move(p, n[0] * shift, n[1] * shift, moved);
                    break;
            }
            Owner.Doc.Dirty = true;
            return 0;
        }
    }

    public sealed class DisplayDim : IDisplayDimension
    {
        public readonly HostDimension Dimension;
        public DisplayDim(HostDimension dimension) { Dimension = dimension; }
        /// <summary>
        /// Index is ignored, so every index gives the same dimension.
        /// </summary>
        public IDimension GetDimension2(int Index) => Dimension;
    }

    /// <summary>Draws into the document's open sketch; InsertSketch opens one on the selected
    /// plane or planar face, and closes the open one.</summary>
    public sealed class SketchMgr : SketchManager
    {
        private readonly HostPart _doc;
        public SketchMgr(HostPart doc) { _doc = doc; }

        public ISketch ActiveSketch => _doc.OpenSketch;
        /// <summary>
        /// Only stored and never read in this stub; in the host it makes the create calls skip
        /// inference and snapping.
        /// </summary>
        public bool AddToDB { get; set; }

        /// <summary>
        /// Rebuild is ignored in this stub: closing an open sketch always rebuilds.
        /// </summary>
        public void InsertSketch(bool Rebuild)
        {
            if (_doc.OpenSketch != null)
            {
                _doc.OpenSketch = null;
                _doc.ForceRebuild3(false);
                return;
            }
            var frame = _doc.Selection.Select(s => s.Item).Select(_doc.PlaneOf).FirstOrDefault(t => t != null);
            if (frame == null) return;
            int n = 1;
            while (_doc.Features.Any(f => f.Name == "Sketch" + n)) n++;
            var sketch = new HostSketch(_doc, "Sketch" + n, frame);
            _doc.Features.Add(sketch);
            _doc.OpenSketch = sketch;
            _doc.Dirty = true;
        }

        private HostSketch Open => _doc.OpenSketch ?? throw new InvalidOperationException("no sketch is open");

        private object[] Rectangle(double[][] corners)
        {
            var s = Open;
            var p = corners.Select(c => s.Point(c[0], c[1])).ToArray();
            var lines = new object[4];
            for (int i = 0; i < 4; i++)
            {
                var line = new SketchLine(s, p[i], p[(i + 1) % 4]) { Horizontal = i % 2 == 0, Vertical = i % 2 == 1 };
                s.Segments.Add(line);
                lines[i] = line;
            }
            return lines;
        }

        /// <summary>
        /// The Z arguments are ignored here and in the other create calls, since every point lies
        /// on the sketch plane.
        /// </summary>
        public object CreateCornerRectangle(double X1, double Y1, double Z1, double X2, double Y2, double Z2) =>
            X1 == X2 || Y1 == Y2 ? null : Rectangle(new[] { new[] { X1, Y1 }, new[] { X2, Y1 }, new[] { X2, Y2 }, new[] { X1, Y2 } });

        public object CreateCenterRectangle(double Xc, double Yc, double Zc, double X2, double Y2, double Z2)
        {
            double w = X2 - Xc, h = Y2 - Yc;
            return w == 0 || h == 0 ? null : Rectangle(new[] { new[] { Xc - w, Yc - h }, new[] { Xc + w, Yc - h }, new[] { Xc + w, Yc + h }, new[] { Xc - w, Yc + h } });
        }

        public object CreateCircleByRadius(double Xc, double Yc, double Zc, double Radius)
        {
            if (Radius <= 0) return null;
            var circle = new SketchCircle(Open, Open.Point(Xc, Yc), Radius);
            Open.Segments.Add(circle);
            return circle;
        }

        public object CreateLine(double X1, double Y1, double Z1, double X2, double Y2, double Z2)
        {
            if (Math.Abs(X2 - X1) < 1e-12 && Math.Abs(Y2 - Y1) < 1e-12) return null;
            var line = new SketchLine(Open, Open.Point(X1, Y1), Open.Point(X2, Y2));
            Open.Segments.Add(line);
            return line;
        }
    }
}
