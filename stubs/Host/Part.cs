// Stand-in for the host's part documents: features replayed in order into one solid (extruded
// boxes, cylinders and prisms, cuts taken away), mass properties from that solid and the
// material's density, and the part's feature, sketch and material operations.
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace OblaRo.StandIn.Host
{
    public class HostPart : HostDoc, IPartDoc
    {
        /// <summary>The material table: names and densities in kg/m³, in the one database the add-in names.</summary>
        public const string MaterialDatabase = "SOLIDWORKS Materials";
        /// <summary>
        /// Only these eight names can be set, and SetMaterialPropertyName2 ignores any other. The
        /// SOLIDWORKS material database holds many more.
        /// </summary>
        public static readonly Dictionary<string, double> Materials = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            ["6061 Alloy"] = 2700, ["1060 Alloy"] = 2700, ["AISI 304"] = 8000, ["Plain Carbon Steel"] = 7800,
            ["Brass"] = 8500, ["Copper"] = 8900, ["ABS"] = 1020, ["Nylon 6/10"] = 1400,
        };
        /// <summary>The density of a part with no material, as the host assumes.</summary>
        public const double DefaultDensity = 1000;

        public HostSketch OpenSketch;
        public Solid Body = Solid.Empty;
        public string Material = "";
        /// <summary>The materials of configurations other than Default that differ from Material; they name the part's other configurations.</summary>
        public readonly Dictionary<string, string> ConfigurationMaterials = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private SketchMgr _sketches;

        public HostPart(HostApp app) : base(app) { }
        public override swDocumentTypes_e Type => swDocumentTypes_e.swDocPART;
        public override string NativeExtension => ".SLDPRT";
        public override double[] ModelBox() => Body.IsEmpty ? null : Body.Box();
        public override SketchManager SketchManager => _sketches ?? (_sketches = new SketchMgr(this));
        public override IEnumerable<string> Configurations => base.Configurations.Concat(ConfigurationMaterials.Keys);
        /// <summary>A configuration's material; "" names the one shown.</summary>
        public string MaterialOf(string configuration) =>
            ConfigurationMaterials.TryGetValue(string.IsNullOrEmpty(configuration) ? Configuration : configuration, out var m) ? m : Material;
        public double DensityOf(string configuration) => Materials.TryGetValue(MaterialOf(configuration), out var d) ? d : DefaultDensity;
        public double Density => DensityOf("");

        public object FeatureByName(string Name) => Features.FirstOrDefault(f => f.Name == Name);
        /// <summary>
        /// BodyType and VisibleOnly are ignored, and the part has at most one solid body here,
        /// while SOLIDWORKS filters its bodies by both arguments.
        /// </summary>
        public object GetBodies2(int BodyType, bool VisibleOnly) => Body.IsEmpty ? null : new object[] { new HostBody(Body, this) };

        private Topology _topology;
        /// <summary>The faces and edges of the body as it is now.</summary>
        public Topology Topology => _topology ?? (_topology = new Topology(Body, this));

        public string GetMaterialPropertyName2(string Configuration, out string Database)
        {
            var material = MaterialOf(Configuration);
            Database = material.Length > 0 ? MaterialDatabase : "";
            return material;
        }

        /// <summary>
        /// Configuration is ignored, so the name always goes into Material, the value other
        /// configurations fall back to. SOLIDWORKS sets it for the configuration named. An unknown
        /// database or name returns without a change.
        /// </summary>
        public void SetMaterialPropertyName2(string Configuration, string Database, string Name)
        {
            if (Database != MaterialDatabase || !Materials.ContainsKey(Name ?? "")) return;
            Material = Materials.Keys.First(k => string.Equals(k, Name, StringComparison.OrdinalIgnoreCase));
            Dirty = true;
        }

        /// <summary>The sketch frame that a selected plane gives.</summary>
        public Transform PlaneOf(object item)
        {
            if (item is HostFeature f && f.Specific is RefPlane plane) return new Transform(((Transform)plane.Transform).Data);
            if (!(item is HostFace face) || face.Tag.IsCylinder) return null;
            // A planar face: its normal, x along a model axis that lies in it, the origin projected onto it.
            var n = face.PlaneNormal;
            var x = Geo.Unit(new[] { new double[] { 1, 0, 0 }, new double[] { 0, 1, 0 }, new double[] { 0, 0, 1 } }
                .Select(a => Geo.Sub(a, Geo.Scale(n, Geo.Dot(a, n)))).OrderByDescending(Geo.Length).First());
            var y = Geo.Cross(n, x);
            var o = Geo.Scale(n, face.Polygons[0].W);
            return new Transform(new[] { x[0], x[1], x[2], y[0], y[1], y[2], n[0], n[1], n[2], o[0], o[1], o[2], 1 });
        }

        /// <summary>Face, edge and vertex references: what they are and their keys, as text.</summary>
        public override object GetPersistReference3(object Entity)
        {
            string text = Entity is HostFace face ? "face|" + face.Key
                        : Entity is HostEdge edge ? "edge|" + edge.Key
                        : Entity is HostVertex vertex ? "vertex|" + (vertex.Edge.Points[0] == (double[])vertex.GetPoint() ? "0|" : "1|") + vertex.Edge.Key
                        : Entity is HostFeature feature ? "feature|" + feature.Name : null;
            return text == null ? null : System.Text.Encoding.UTF8.GetBytes(text);
        }

        public override object GetObjectByPersistReference3(object PersistId, out int ErrorCode)
        {
            var text = System.Text.Encoding.UTF8.GetString((byte[])PersistId);
            int bar = text.IndexOf('|');
            string kind = bar < 0 ? "" : text.Substring(0, bar), key = text.Substring(bar + 1);
            object found = kind == "face" ? Topology.Faces.FirstOrDefault(f => f.Key == key)
                : kind == "edge" ? Topology.Edges.FirstOrDefault(e => e.Key == key)
                : kind == "feature" ? Features.FirstOrDefault(f => f.Name == key)
                : kind == "vertex" ? Topology.Edges.Where(e => e.Key == key.Substring(2)).Select(e => (key[0] == '0' ? e.GetStartVertex() : e.GetEndVertex())).FirstOrDefault()
                : null;
            ErrorCode = (int)(found != null ? swPersistReferencedObjectStates_e.swPersistReferencedObject_Ok : swPersistReferencedObjectStates_e.swPersistReferencedObject_Deleted);
            return found;
        }


        public override bool ForceRebuild3(bool TopOnly)
        {
            Body = Solid.Empty;
            foreach (var f in Features.Where(f => !f.Suppressed))
            {
                var tool = f is HostExtrusion e ? e.Tool(Body) : f is HostFillet r ? r.Tool(Body, this) : null;
                if (tool == null) continue;
                f.ErrorCode = tool.IsEmpty ? 1 : 0;
                Body = f is HostExtrusion x && !x.Cut ? Body.Union(tool) : Body.Subtract(tool);
            }
            _topology = null;
            return base.ForceRebuild3(TopOnly);
        }

        /// <summary>
        /// Only the four relations below have an effect here. Any other name is ignored yet still
        /// marks the document dirty, while SOLIDWORKS adds any relation the selection allows.
        /// </summary>
        public override void SketchAddConstraints(string Relation)
        {
            var points = Selection.Select(s => s.Item).OfType<SketchPoint>().ToList();
            var lines = Selection.Select(s => s.Item).OfType<SketchLine>().ToList();
            switch (Relation)
            {
                case "sgMERGEPOINTS" when points.Count == 2 && points[0].Sketch == points[1].Sketch:
                    var (keep, gone) = (points[0], points[1]);
                    foreach (var line in keep.Sketch.Segments.OfType<SketchLine>())
                    {
                        if (line.Start == gone) line.Start = keep;
                        if (line.End == gone) line.End = keep;
                    }
                    foreach (var circle in keep.Sketch.Segments.OfType<SketchCircle>().Where(c => c.Centre == gone)) circle.Centre = keep;
                    keep.Fixed |= gone.Fixed;
                    keep.Sketch.Points.Remove(gone);
                    break;
                case "sgHORIZONTAL2D":
                    foreach (var line in lines) { line.Horizontal = true; line.End.Y = line.Start.Y; }
                    break;
                case "sgVERTICAL2D":
                    foreach (var line in lines) { line.Vertical = true; line.End.X = line.Start.X; }
                    break;
                case "sgFIXED":
                    foreach (var p in points.Concat(lines.SelectMany(l => l.Points))) p.Fixed = true;
                    break;
            }
            Dirty = true;
        }

        /// <summary>A dimension on the selected sketch segments: a line's length, a circle's
        /// diameter, the distance between two parallel lines or a line and a centre, or between
        /// two centres. On geometry that others already fix it is driven.</summary>
        public override object AddDimension2(double X, double Y, double Z)
        {
            // X, Y and Z are ignored here, while SOLIDWORKS places the dimension's text at that
            // point.
            var items = Selection.Select(s => s.Item).OfType<SketchSegment>().ToList();
            if (items.Count == 0 || items.Count > 2 || items.Any(i => i.Sketch != items[0].Sketch)) return null;
            string kind;
            if (items.Count == 1) kind = items[0] is SketchLine ? "length" : "diameter";
            else if (items.All(i => i is SketchCircle)) kind = "centres";
            else
            {
                if (items[0] is SketchCircle) items.Reverse();
                kind = "distance";
                if (items[1] is SketchLine second)
                {
                    var first = (SketchLine)items[0];
                    double cross = (first.End.X - first.Start.X) * (second.End.Y - second.Start.Y) - (first.End.Y - first.Start.Y) * (second.End.X - second.Start.X);
                    // Two lines that are not parallel take the angle between them.
                    if (Math.Abs(cross) > 1e-9 * first.Length * second.Length) kind = "angle";
                }
            }
            var sketch = items[0].Sketch;
            bool driving = sketch.FreeDegrees() > 0 && !items.SelectMany(i => i.Points).All(p => p.Fixed);
            int n = sketch.Dimensions.Count + 1;
            var dimension = new HostDimension(sketch, "D" + n, kind, items.Cast<object>().ToArray(), driving);
            sketch.Dimensions.Add(dimension);
            Dirty = true;
            return dimension.Display;
        }

        public override object Parameter(string Name) =>
            Features.SelectMany(Dimensions).FirstOrDefault(d => string.Equals(d.FullName, Name, StringComparison.OrdinalIgnoreCase));

        public static IEnumerable<HostDimension> Dimensions(HostFeature f) =>
            f is HostSketch s ? s.Dimensions : f is HostExtrusion e && e.DepthDimension != null ? new[] { e.DepthDimension } : Enumerable.Empty<HostDimension>();

        /// <summary>Deletes the selected features, with their absorbed features and their children as the options ask.</summary>
        public override bool DeleteSelection2(int Options)
        {
            var doomed = new HashSet<HostFeature>();
            void Doom(HostFeature f)
            {
                if (!doomed.Add(f)) return;
                if ((Options & (int)swDeleteSelectionOptions_e.swDelete_Absorbed) != 0)
                    foreach (var sub in Features.Where(s => s.Owner == f).ToList()) Doom(sub);
                if ((Options & (int)swDeleteSelectionOptions_e.swDelete_Children) != 0)
                    foreach (var child in Features.Where(c => c.Parents.Contains(f)).ToList()) Doom(child);
            }
            foreach (var f in Selection.Select(s => s.Item).OfType<HostFeature>().Where(f => !(f.Specific is RefPlane)).ToList()) Doom(f);
            if (doomed.Count == 0) return false;
            foreach (var f in Features.Where(f => f.Owner != null && doomed.Contains(f.Owner))) f.Owner = null;
            Features.RemoveAll(doomed.Contains);
            if (doomed.Contains(OpenSketch)) OpenSketch = null;
            ClearSelection2(true);
            Dirty = true;
            ForceRebuild3(false);
            return true;
        }

        public override object CreateMassProperty2() => new HostMass(Body, Density);
        public override MassProperty CreateMassProperty() => new HostMass(Body, Density);
    }

    /// <summary>An extrusion or cut of a sketch's closed regions along its normal.</summary>
    public sealed class HostExtrusion : HostFeature
    {
        public readonly HostSketch Sketch;
        public readonly bool Cut;
        public readonly int EndType;
        public double Depth;
        public readonly bool Reverse, Both;
        public readonly HostDimension DepthDimension;
        private const int Sides = 64;

        public HostExtrusion(HostPart doc, string name, HostSketch sketch, bool cut, int endType, double depth, bool reverse, bool both)
            : base(doc, cut ? "Cut" : "Extrusion", name)
        {
            Sketch = sketch; Cut = cut; EndType = endType; Depth = depth; Reverse = reverse; Both = both;
            if (endType != (int)swEndConditions_e.swEndCondThroughAll) DepthDimension = new HostDimension(this, "D1", "depth", new object[0], true);
        }

        public override object GetFirstDisplayDimension() => DepthDimension?.Display;

        /// <summary>The solid this feature adds or takes away, given the body so far.</summary>
        public Solid Tool(Solid body)
        {
            double length = Depth;
            if (EndType == (int)swEndConditions_e.swEndCondThroughAll)
            {
                var box = body.Box();
                length = Geo.Length(Geo.Sub(new[] { box[3], box[4], box[5] }, new[] { box[0], box[1], box[2] }))
                         + Geo.Length(Geo.Sub(Sketch.Origin, new[] { box[0], box[1], box[2] })) + 1;
            }
            double sign = (Cut ? -1 : 1) * (Reverse ? -1 : 1);
            double z0 = EndType == (int)swEndConditions_e.swEndCondMidPlane ? -length / 2 : Both ? -length : 0;
            double z1 = EndType == (int)swEndConditions_e.swEndCondMidPlane ? length / 2 : Both ? length : sign * length;

            int index = 0;
            var outlines = Sketch.Loops().Select(l => l.Select(p => new[] { p.X, p.Y }).ToList()).ToList();
            var circles = Sketch.Segments.OfType<SketchCircle>().ToList();
            // The region between an outline and the outlines inside it is what is extruded.
            var regions = outlines.Select(o => (Outline: (IList<double[]>)o, Inside: (Func<double[], bool>)(q => Contains(o, q)), Probe: o[0]))
                .Concat(circles.Select(c => (Outline: (IList<double[]>)Polygon(c),
                    Inside: (Func<double[], bool>)(q => Math.Pow(q[0] - c.Centre.X, 2) + Math.Pow(q[1] - c.Centre.Y, 2) < c.Radius * c.Radius),
                    Probe: new[] { c.Centre.X + c.Radius, c.Centre.Y }))).ToList();
            var solid = Solid.Empty;
            var holes = Solid.Empty;
            for (int r = 0; r < regions.Count; r++)
            {
                int nesting = regions.Where((o, k) => k != r && o.Inside(regions[r].Probe)).Count();
                var circle = r >= outlines.Count ? circles[r - outlines.Count] : null;
                int first = index;
                index += regions[r].Outline.Count + 2;
                var cylinder = circle == null ? null : new FaceTag(this, first + 2, Sketch.ToModel.Apply(new[] { circle.Centre.X, circle.Centre.Y, 0 }), Sketch.Normal, circle.Radius);
                var prism = Solid.Prism(Sketch.Origin, Sketch.XAxis, Sketch.YAxis, Sketch.Normal, regions[r].Outline, z0, z1,
                    k => k < 0 ? new FaceTag(this, first - k - 1) : (object)cylinder ?? new FaceTag(this, first + 2 + k));
                if (nesting % 2 == 0) solid = solid.Union(prism); else holes = holes.Union(prism);
            }
            return solid.Subtract(holes);
        }

        /// <summary>A circle as a polygon of the same area, so volumes come out right.</summary>
        private static List<double[]> Polygon(SketchCircle c)
        {
            double r = c.Radius * Math.Sqrt(2 * Math.PI / (Sides * Math.Sin(2 * Math.PI / Sides)));
            return Enumerable.Range(0, Sides).Select(i => new[] { c.Centre.X + r * Math.Cos(2 * Math.PI * i / Sides), c.Centre.Y + r * Math.Sin(2 * Math.PI * i / Sides) }).ToList();
        }

        private static bool Contains(List<double[]> outline, double[] q)
        {
            bool inside = false;
            for (int i = 0, j = outline.Count - 1; i < outline.Count; j = i++)
                if ((outline[i][1] > q[1]) != (outline[j][1] > q[1]) &&
                    q[0] < (outline[j][0] - outline[i][0]) * (q[1] - outline[i][1]) / (outline[j][1] - outline[i][1]) + outline[i][0])
                    inside = !inside;
            return inside;
        }
    }

    /// <summary>Which feature face a polygon of a solid came from; a cylinder's faces carry its axis and radius.</summary>
    public sealed class FaceTag
    {
        public readonly HostFeature Feature;
        public readonly int Index;
        public readonly double[] AxisPoint, Axis;
        public readonly double Radius;

        public FaceTag(HostFeature feature, int index, double[] axisPoint = null, double[] axis = null, double radius = 0)
        {
            Feature = feature; Index = index; AxisPoint = axisPoint; Axis = axis; Radius = radius;
        }

        public bool IsCylinder => Axis != null;
    }

    /// <summary>Makes the features of a part; other documents have none to make.</summary>
    public sealed class FeatureMgr : FeatureManager
    {
        private readonly HostPart _doc;
        public FeatureMgr(HostDoc doc) { _doc = doc as HostPart; }
        public bool EnableFeatureTree { get; set; } = true;

        /// <summary>
        /// Only Reverse, EndType1 and Depth1 are used. SingleDirection, the second direction, Flip,
        /// drafts, Merge and the start condition are ignored, so every boss goes one way, while
        /// SOLIDWORKS honours them.
        /// </summary>
        public Feature FeatureExtrusion3(bool SingleDirection, bool Flip, bool Reverse, int EndType1, int EndType2, double Depth1, double Depth2,
            bool Draft1, bool Draft2, bool DraftOutward1, bool DraftOutward2, double DraftAngle1, double DraftAngle2,
            bool OffsetReverse1, bool OffsetReverse2, bool TranslateSurface1, bool TranslateSurface2,
            bool Merge, bool UseFeatureScope, bool AutoSelect, int StartCondition, double StartOffset, bool FlipStartOffset) =>
            Extrude(false, Reverse, EndType1, Depth1, false);

        /// <summary>
        /// Only Reverse, EndType1, Depth1 and SingleDirection are read. With SingleDirection false
        /// the cut goes Depth1 both ways, while SOLIDWORKS takes the second side from EndType2 and
        /// Depth2. Flip, drafts and the other options are ignored.
        /// </summary>
        public Feature FeatureCut4(bool SingleDirection, bool Flip, bool Reverse, int EndType1, int EndType2, double Depth1, double Depth2,
            bool Draft1, bool Draft2, bool DraftOutward1, bool DraftOutward2, double DraftAngle1, double DraftAngle2,
            bool OffsetReverse1, bool OffsetReverse2, bool TranslateSurface1, bool TranslateSurface2, bool NormalCut,
            bool UseFeatureScope, bool AutoSelect, bool AssemblyScope, bool AutoSelectComponents, bool PropagateToParts,
            int StartCondition, double StartOffset, bool FlipStartOffset, bool OptimizeGeometry) =>
            Extrude(true, Reverse, EndType1, Depth1, !SingleDirection);

        /// <summary>A feature from the selected sketch's closed regions; none when it would change nothing.</summary>
        private Feature Extrude(bool cut, bool reverse, int endType, double depth, bool both)
        {
            var sketch = _doc?.Selection.Select(s => s.Item).OfType<HostSketch>().FirstOrDefault();
            if (sketch == null || sketch.Owner != null || sketch.GetSketchRegionCount() == 0) return null;
            var feature = new HostExtrusion(_doc, Next(cut ? "Cut-Extrude" : "Boss-Extrude"), sketch, cut, endType, depth, reverse, both);
            feature.Parents.Add(sketch);
            sketch.Owner = feature;
            return Add(feature);
        }

        /// <summary>
        /// Only Width is used, and both bevel sides get that distance. ChamferType, Angle,
        /// OtherDistance, the vertex distances and Options are ignored, while SOLIDWORKS honours
        /// them.
        /// </summary>
        public object InsertFeatureChamfer(int Options, int ChamferType, double Width, double Angle, double OtherDistance,
            double VertexDistance1, double VertexDistance2, double VertexDistance3) => Round(true, Width);

        /// <summary>
        /// Only Radius is used, so every fillet has a constant radius. The fillet type, variable
        /// radii, setbacks, conic values and Options are ignored, while SOLIDWORKS honours them.
        /// </summary>
        public object FeatureFillet3(int Options, double Radius, int FilletType, int VariableType, int SetbackType, int OverflowType,
            int ConicType, object Radii, object Distances2, object Rhos, object Setbacks, object PointRadii,
            object PointDistances2, object PointRhos) => Round(false, Radius);

        /// <summary>A fillet or chamfer of the selected straight edges; none when it would remove nothing.</summary>
        private Feature Round(bool chamfer, double size)
        {
            var edges = _doc?.Selection.Select(s => s.Item).OfType<HostEdge>().Select(e => e.Key).ToList();
            if (edges == null || edges.Count == 0 || size <= 0) return null;
            return Add(new HostFillet(_doc, Next(chamfer ? "Chamfer" : "Fillet"), chamfer, size, edges));
        }

        private string Next(string stem)
        {
            int n = 1;
            while (_doc.Features.Any(f => f.Name == stem + n)) n++;
            return stem + n;
        }

        /// <summary>Adds the feature and rebuilds; takes it back when the body did not change.</summary>
        private Feature Add(HostFeature feature)
        {
            double before = _doc.Body.Volume();
            _doc.Features.Add(feature);
            _doc.ForceRebuild3(false);
            if (feature.ErrorCode == 0 && Math.Abs(_doc.Body.Volume() - before) >= 1e-15)
            {
                _doc.ClearSelection2(true);
                _doc.Dirty = true;
                return feature;
            }
            _doc.Features.Remove(feature);
            foreach (var f in _doc.Features.Where(f => f.Owner == feature)) f.Owner = null;
            _doc.ForceRebuild3(false);
            return null;
        }
    }

    /// <summary>Mass properties of a solid at a density.</summary>
    public sealed class HostMass : IMassProperty2, MassProperty
    {
        private readonly Solid _solid;
        private readonly double _density;
        public HostMass(Solid solid, double density) { _solid = solid; _density = density; }
        public double Volume => _solid.Volume();
        public double Mass => Volume * _density;
        public double SurfaceArea => _solid.Area();
        public object CenterOfMass => _solid.Centroid();
    }

    /// <summary>A solid body of a part, or a copy of one.</summary>
    public sealed class HostBody : Body2
    {
        public Solid Solid;
        private readonly HostDoc _owner;
        private readonly Component2 _component;
        private Topology _topology;

        public HostBody(Solid solid, HostDoc owner, Component2 component = null) { Solid = solid; _owner = owner; _component = component; }
        private Topology Topology => _topology ?? (_topology = _owner is HostPart part && _component == null && part.Body == Solid ? part.Topology : new Topology(Solid, _owner, _component));
        public object GetFaces() => Topology.Faces.Cast<object>().ToArray();
        public object GetEdges() => Topology.Edges.Cast<object>().ToArray();
        public object Copy() => new HostBody(Solid, _owner, _component);

        public bool ApplyTransform(MathTransform Transform)
        {
            Solid = Solid.Transformed((Transform)Transform);
            _topology = null;
            return true;
        }

        public object GetBodyBox() => Solid.Box();

        /// <summary>Centre of mass (3), volume, surface area, mass.</summary>
        public object GetMassProperties(double Density)
        {
            // Only centre of mass, volume, area and mass come back, while SOLIDWORKS follows them
            // with the moments of inertia.
            var c = Solid.Centroid();
            double v = Solid.Volume();
            return new[] { c[0], c[1], c[2], v, Solid.Area(), v * Density };
        }

        public object Operations2(int Operation, Body2 Tool, out int ErrorCode)
        {
            ErrorCode = 0;
            var tool = ((HostBody)Tool).Solid;
            var result = Operation == (int)swBodyOperationType_e.SWBODYINTERSECT ? Solid.Intersect(tool)
                       : Operation == (int)swBodyOperationType_e.SWBODYCUT ? Solid.Subtract(tool) : Solid.Union(tool);
            // The result is always a single body, even when it falls into separate pieces, and
            // ErrorCode is always 0. SOLIDWORKS returns one body per resulting piece.
            return result.IsEmpty || result.Volume() <= 0 ? null : new object[] { new HostBody(result, _owner) };
        }
    }
}

namespace OblaRo.StandIn.Host
{
    /// <summary>A fillet or chamfer of straight edges between two planar faces: the corner
    /// material along each edge is taken away, to a round of the radius or a bevel of the distance.</summary>
    public sealed class HostFillet : HostFeature
    {
        public readonly bool Chamfer;
        public readonly double Size;
        public readonly List<string> Edges;
        private const int ArcSteps = 16;

        public HostFillet(HostPart doc, string name, bool chamfer, double size, List<string> edges)
            : base(doc, chamfer ? "Chamfer" : "Fillet", name)
        {
            Chamfer = chamfer; Size = size; Edges = edges;
        }

        public Solid Tool(Solid body, HostPart part)
        {
            var topology = new Topology(body, part);
            var tool = Solid.Empty;
            int index = 0;
            foreach (var edge in Edges.Select(k => topology.Edges.FirstOrDefault(e => e.Key == k)))
            {
                index++;
                // Circular edges, edges touching a cylindrical face, and keys that no longer name
                // an edge are skipped. SOLIDWORKS also fillets and chamfers curved edges.
                if (edge == null || !edge.IsLine() || edge.A.Tag.IsCylinder || edge.B.Tag.IsCylinder) continue;
                var c = edge.Points[0];
                var d = Geo.Sub(edge.Points[edge.Points.Count - 1], c);
                double length = Geo.Length(d);
                d = Geo.Scale(d, 1 / length);
                double[] n1 = edge.A.PlaneNormal, n2 = edge.B.PlaneNormal;
                // Each face runs away from the edge, in its own plane, against the other face's normal.
                var wa = Geo.Unit(Geo.Add(Geo.Scale(n2, -1), Geo.Scale(n1, Geo.Dot(n1, n2))));
                var wb = Geo.Unit(Geo.Add(Geo.Scale(n1, -1), Geo.Scale(n2, Geo.Dot(n1, n2))));
                double half = Math.Acos(Math.Max(-1, Math.Min(1, Geo.Dot(wa, wb)))) / 2;
                double reach = Chamfer ? Size : Size / Math.Tan(half);
                var corner = new List<double[]> { c, Geo.Add(c, Geo.Scale(wa, reach)) };
                double[] centre = null;
                if (!Chamfer)
                {
                    centre = Geo.Add(c, Geo.Scale(Geo.Unit(Geo.Add(wa, wb)), Size / Math.Sin(half)));
                    var from = Geo.Sub(corner[1], centre);
                    var to = Geo.Sub(Geo.Add(c, Geo.Scale(wb, reach)), centre);
                    double sweep = Math.Acos(Math.Max(-1, Math.Min(1, Geo.Dot(from, to) / (Size * Size))));
                    var axis = Geo.Unit(Geo.Cross(from, to));
                    for (int i = 1; i < ArcSteps; i++)
                    {
                        double a = sweep * i / ArcSteps;
                        corner.Add(Geo.Add(centre, Geo.Add(Geo.Scale(from, Math.Cos(a)), Geo.Scale(Geo.Cross(axis, from), Math.Sin(a)))));
                    }
                }
                corner.Add(Geo.Add(c, Geo.Scale(wb, reach)));
                // With y towards the second face the outline runs counter-clockwise, so side 0 lies
                // on the first face, the last on the second, and those between are the new faces.
                var y = Geo.Unit(Geo.Sub(wb, Geo.Scale(wa, Geo.Dot(wa, wb))));
                var normal = Geo.Cross(wa, y);
                double z = Geo.Dot(normal, d) > 0 ? length : -length;
                var outline = corner.Select(p => new[] { Geo.Dot(Geo.Sub(p, c), wa), Geo.Dot(Geo.Sub(p, c), y) }).ToList();
                int first = index * 100;
                var round = centre == null ? null : new FaceTag(this, first, centre, d, Size);
                tool = tool.Union(Solid.Prism(c, wa, y, normal, outline, 0, z,
                    k => round != null && k > 0 && k < corner.Count - 1 ? round : new FaceTag(this, first + k + 3)));
            }
            return tool;
        }
    }
}
