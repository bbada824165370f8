// Stand-in for the host's assembly documents: components that place part and sub-assembly
// documents, mates kept in a mate folder and met by a plain solver that only translates a free
// component, and interference found from the components' solids as placed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace OblaRo.StandIn.Host
{
    /// <summary>
    /// HostAssembly keeps its top-level components in a list and keeps its mates among its
    /// features, under a mate folder it creates on first use. AddComponent5 and ReplaceComponents2
    /// build HostComponent trees, copying a sub-assembly's own components as children.
    /// ForceRebuild3 runs every unsuppressed mate's Solve four times, then marks which mates hold.
    /// PlacedParts feeds both InterferenceMgr and AssemblyMass. Exploded views store per-component
    /// offsets, which World adds and the Transform2 setter takes away again.
    /// </summary>
    public class HostAssembly : HostDoc, AssemblyDoc
    {
        public readonly List<HostComponent> Components = new List<HostComponent>();
        public HostAssembly(HostApp app) : base(app) { }
        public override swDocumentTypes_e Type => swDocumentTypes_e.swDocASSEMBLY;
        public override string NativeExtension => ".SLDASM";

        public override double[] ModelBox() => Geo.Union(Components.Where(c => !c.IsSuppressed()).Select(c => c.GetBox(false, false) as double[]));

        public IEnumerable<HostComponent> All => Components.SelectMany(c => new[] { c }.Concat(c.Descendants));
        public HostComponent Component(string name) => All.FirstOrDefault(c => string.Equals(c.Name2, name, StringComparison.OrdinalIgnoreCase));
        public IEnumerable<HostMate> Mates => Features.OfType<HostMate>();

        public object FeatureByName(string Name) => Features.FirstOrDefault(f => f.Name == Name);
        public object GetComponents(bool TopLevelOnly) => (TopLevelOnly ? Components : All).Cast<object>().ToArray();
        public int GetLightWeightComponentCount() => All.Count(c => c.Lightweight);

        public int ResolveAllLightWeightComponents(bool WarnUser)
        {
            int n = GetLightWeightComponentCount();
            foreach (var c in All) c.Lightweight = false;
            return n;
        }

        /// <summary>The next free instance name of a file: its stem and a number.</summary>
        public string NextName(string path)
        {
            var stem = System.IO.Path.GetFileNameWithoutExtension(path);
            int n = 1;
            while (Components.Any(c => string.Equals(c.Name, stem + "-" + n, StringComparison.OrdinalIgnoreCase))) n++;
            return stem + "-" + n;
        }

        public Component2 AddComponent5(string FileName, int ConfigOption, string NewConfigName, bool UseConfigForPartReferences,
            string ConfigName, double X, double Y, double Z)
        {
            // The stub loads the file from disk itself, so a document that is not open is still
            // added; SolidWorks adds a component only if its document is already open.
            // ConfigOption, NewConfigName, UseConfigForPartReferences and ConfigName are ignored
            // here.
            if (!File.Exists(FileName) || DocFile.TypeOf(FileName) == (int)swDocumentTypes_e.swDocNONE || DocFile.TypeOf(FileName) == (int)swDocumentTypes_e.swDocDRAWING) return null;
            var place = Transform.Identity;
            place.Data[9] = X; place.Data[10] = Y; place.Data[11] = Z;
            var component = new HostComponent(this, null, App.Load(FileName), NextName(FileName), place);
            Components.Add(component);
            Dirty = true;
            return component;
        }

        public bool ReplaceComponents2(string FileName, string ConfigName, bool AllInstances, int ConfigOption, bool ReattachMates)
        {
            // Only the first selected top-level component is replaced, and mates are always moved
            // to the new component. AllInstances, ConfigName, ConfigOption and ReattachMates are
            // ignored, whereas SolidWorks honours them.
            var old = Selection.Select(s => s.Item).OfType<HostComponent>().FirstOrDefault(c => c.Parent == null);
            if (old == null || !File.Exists(FileName)) return false;
            var replacement = new HostComponent(this, null, App.Load(FileName), NextName(FileName), old.Local)
                { Fixed = old.Fixed, Hidden = old.Hidden };
            Components[Components.IndexOf(old)] = replacement;
            foreach (var mate in Mates)
                for (int i = 0; i < 2; i++)
                    if (mate.Entities[i].Component == old.Name2) mate.Entities[i].Component = replacement.Name2;
            Dirty = true;
            return true;
        }

        public object AddMate5(int MateType, int Alignment, bool Flip, double Distance, double DistanceMax, double DistanceMin,
            double GearNumerator, double GearDenominator, double Angle, double AngleMax, double AngleMin,
            bool ForPositioningOnly, bool LockRotation, int WidthOption, out int ErrorStatus)
        {
            // ForPositioningOnly, LockRotation, WidthOption, the gear ratio and the
            // DistanceMin/Max and AngleMin/Max arguments are ignored, so a mate is always created
            // and kept. In SolidWorks, ForPositioningOnly only moves the components and adds no
            // mate.
            var picked = Selection.Where(s => s.Item is HostFace || s.Item is HostEdge).ToList();
            var entities = picked.Select(s => MateRef.Of(s.Item)).ToList();
            if (entities.Count != 2 || entities.Any(e => e == null) || entities[0].Component == entities[1].Component)
            {
                ErrorStatus = (int)swAddMateError_e.swAddMateError_IncorrectSelections;
                return null;
            }
            var mate = new HostMate(this, NextMateName((swMateType_e)MateType), MateType, Alignment, Flip,
                MateType == (int)swMateType_e.swMateANGLE ? Angle : Distance, entities.ToArray());
            var a = mate.Geometry(0); var b = mate.Geometry(1);
            if (!mate.Suits(a, b))
            {
                ErrorStatus = (int)swAddMateError_e.swAddMateError_IncorrectMateType;
                return null;
            }
            mate.Owner = MateFolder();
            Features.Add(mate);
            ErrorStatus = (int)swAddMateError_e.swAddMateError_NoError;
            ForceRebuild3(false);
            Dirty = true;
            return mate;
        }

        private string NextMateName(swMateType_e type)
        {
            var stem = type.ToString().Substring("swMate".Length, 1) + type.ToString().Substring("swMate".Length + 1).ToLowerInvariant();
            int n = 1;
            while (Features.Any(f => f.Name == stem + n)) n++;
            return stem + n;
        }

        public HostFeature MateFolder()
        {
            var folder = Features.FirstOrDefault(f => f.TypeName == "MateGroup");
            if (folder == null) Features.Add(folder = new HostFeature(this, "MateGroup", "Mates"));
            return folder;
        }

        /// <summary>Solves the mates again: each free component is translated to meet them.</summary>
        public override bool ForceRebuild3(bool TopOnly)
        {
            var mates = Mates.Where(m => !m.Suppressed).ToList();
            for (int pass = 0; pass < 4; pass++)
                foreach (var mate in mates) mate.Solve();
            foreach (var mate in mates) mate.ErrorCode = mate.Holds() ? 0 : 1;
            return base.ForceRebuild3(TopOnly);
        }

        protected override int TypeOf(object item) =>
            item is HostComponent ? (int)swSelectType_e.swSelCOMPONENTS : base.TypeOf(item);

        /// <summary>Deletes the selected components, with the mates that hold them, or the selected mates.</summary>
        public override bool DeleteSelection2(int Options)
        {
            var items = Selection.Select(s => s.Item).ToList();
            var components = items.OfType<HostComponent>().Where(c => c.Parent == null).ToList();
            var mates = items.OfType<HostMate>().Concat(Mates.Where(m => m.Entities.Any(e => components.Any(c => e.Component == c.Name2 || e.Component.StartsWith(c.Name2 + "/"))))).ToList();
            if (components.Count == 0 && mates.Count == 0) return false;
            Components.RemoveAll(components.Contains);
            Features.RemoveAll(f => mates.Contains(f));
            ClearSelection2(true);
            Dirty = true;
            ForceRebuild3(false);
            return true;
        }

        public override object GetPersistReference3(object Entity)
        {
            string text = Entity is HostComponent c ? "component|" + c.Name2
                : Entity is HostMate m ? "feature|" + m.Name
                : MateRef.Of(Entity) is MateRef r ? "in|" + r.Component + "|" + r.Kind + "|" + r.Key : null;
            return text == null ? null : System.Text.Encoding.UTF8.GetBytes(text);
        }

        public override object GetObjectByPersistReference3(object PersistId, out int ErrorCode)
        {
            var parts = System.Text.Encoding.UTF8.GetString((byte[])PersistId).Split(new[] { '|' }, 4);
            object found = parts[0] == "component" ? Component(parts[1])
                : parts[0] == "feature" ? Features.FirstOrDefault(f => f.Name == parts[1])
                : parts[0] == "in" && parts.Length == 4 ? new MateRef(parts[1], parts[2], parts[3]).Resolve(this) : null;
            ErrorCode = (int)(found != null ? swPersistReferencedObjectStates_e.swPersistReferencedObject_Ok : swPersistReferencedObjectStates_e.swPersistReferencedObject_Deleted);
            return found;
        }

        public override object CreateMassProperty2() => new AssemblyMass(this);
        public override MassProperty CreateMassProperty() => new AssemblyMass(this);

        public object GetDragOperator() => new DragOp(this);

        /// <summary>Exploded views by name: each a list of steps that move components along a direction.</summary>
        public readonly Dictionary<string, List<(HostComponent[] Components, double[] Offset)>> Explosions =
            new Dictionary<string, List<(HostComponent[], double[])>>();
        public string ExplodedView { get; private set; }

        public string CreateExplodedView(string Name)
        {
            int n = 1;
            while (string.IsNullOrEmpty(Name) && Explosions.ContainsKey("ExplView" + n)) n++;
            var name = string.IsNullOrEmpty(Name) ? "ExplView" + n : Name;
            Explosions[name] = new List<(HostComponent[], double[])>();
            Dirty = true;
            return name;
        }

        public bool AddExplodeStep(string View, object ComponentNames, object Direction, double Distance)
        {
            var components = ((string[])ComponentNames).Select(Component).ToArray();
            var direction = Geo.Unit((double[])Direction);
            if (!Explosions.TryGetValue(View ?? "", out var steps) || components.Any(c => c == null || c.Parent != null) || Geo.Length(direction) == 0) return false;
            steps.Add((components, Geo.Scale(direction, Distance)));
            if (ExplodedView == View) ShowExploded(View, true);
            return true;
        }

        /// <summary>Pushes every free top-level component out from the assembly's centre.</summary>
        public bool AutoExplode(string View)
        {
            var boxes = Components.Select(c => c.GetBox(false, false) as double[]).ToList();
            var all = Geo.Union(boxes);
            if (!Explosions.ContainsKey(View ?? "") || all == null) return false;
            var centre = new[] { (all[0] + all[3]) / 2, (all[1] + all[4]) / 2, (all[2] + all[5]) / 2 };
            double reach = Geo.Length(new[] { all[3] - all[0], all[4] - all[1], all[5] - all[2] });
            for (int i = 0; i < Components.Count; i++)
            {
                if (Components[i].Fixed || boxes[i] == null) continue;
                var away = Geo.Sub(new[] { (boxes[i][0] + boxes[i][3]) / 2, (boxes[i][1] + boxes[i][4]) / 2, (boxes[i][2] + boxes[i][5]) / 2 }, centre);
                AddExplodeStep(View, new[] { Components[i].Name2 }, Geo.Length(away) < 1e-9 ? new double[] { 0, 0, 1 } : away, reach);
            }
            return true;
        }

        public bool ShowExploded(string View, bool Show)
        {
            if (Show && !Explosions.ContainsKey(View ?? "")) return false;
            foreach (var c in Components) c.Offset = new double[3];
            ExplodedView = Show ? View : null;
            if (Show)
                foreach (var (components, offset) in Explosions[View])
                    foreach (var c in components) c.Offset = Geo.Add(c.Offset, offset);
            return true;
        }
        public InterferenceDetectionMgr InterferenceDetectionManager => new InterferenceMgr(this);

        /// <summary>The placed part components that count for interference and mass: shown, not suppressed.</summary>
        public IEnumerable<HostComponent> PlacedParts => All.Where(c => !c.IsSuppressed() && c.Visible != 0 && c.Doc is HostPart);
    }

    public sealed class HostComponent : Component2
    {
        public readonly HostAssembly Assembly;
        public readonly HostComponent Parent;
        public readonly HostDoc Doc;
        public readonly string Name;
        public Transform Local;
        public bool Suppressed, Hidden, Fixed, Lightweight;
        public bool ExcludeFromBOM { get; set; }
        public bool IsVirtual { get; set; }
        public string ReferencedConfiguration { get; set; } = "Default";
        public readonly List<HostComponent> Children = new List<HostComponent>();

        public HostComponent(HostAssembly assembly, HostComponent parent, HostDoc doc, string name, Transform local)
        {
            Assembly = assembly; Parent = parent; Doc = doc; Name = name; Local = local;
            if (doc is HostAssembly sub)
                foreach (var c in sub.Components)
                    Children.Add(new HostComponent(assembly, this, c.Doc, c.Name, c.Local)
                        { Suppressed = c.Suppressed, Hidden = c.Hidden, Fixed = c.Fixed, ExcludeFromBOM = c.ExcludeFromBOM });
        }

        public IEnumerable<HostComponent> Descendants => Children.SelectMany(c => new[] { c }.Concat(c.Descendants));
        public string Name2 => Parent == null ? Name : Parent.Name2 + "/" + Name;
        /// <summary>Where an exploded view shows the component, on top of its placement.</summary>
        public double[] Offset = new double[3];

        public Transform World
        {
            get
            {
                var world = Parent == null ? new Transform(Local.Data) : (Transform)Local.Multiply(Parent.World);
                for (int i = 0; i < 3; i++) world.Data[9 + i] += Offset[i];
                return world;
            }
        }

        public MathTransform Transform2
        {
            get => World;
            set
            {
                var world = new Transform(((Transform)value).Data);
                for (int i = 0; i < 3; i++) world.Data[9 + i] -= Offset[i];
                Local = Parent == null ? world : (Transform)world.Multiply(Parent.World.IInverse());
                Assembly.Dirty = true;
            }
        }

        public int Visible { get => Hidden ? 0 : 1; set => Hidden = value == 0; }
        public object GetChildren() => Children.Cast<object>().ToArray();
        public string GetPathName() => Doc.Path;
        public object GetModelDoc2() => Lightweight || IsSuppressed() ? null : Doc;
        public bool IsSuppressed() => Suppressed || (Parent?.IsSuppressed() ?? false);
        public bool IsHidden(bool ConsiderSuppressed) => Hidden || (ConsiderSuppressed && IsSuppressed());
        public bool IsFixed() => Fixed;

        public int SetSuppression2(int State)
        {
            // Any state other than suppressed resolves the component, lightweight included, and
            // the call always reports success. SolidWorks has a separate lightweight state and can
            // report a suppression error.
            Suppressed = State == (int)swComponentSuppressionState_e.swComponentSuppressed;
            Assembly.Dirty = true;
            return (int)swSuppressionError_e.swSuppressionChangeOk;
        }

        /// <summary>The component's solid in assembly coordinates, empty for a sub-assembly.</summary>
        public Solid WorldSolid => Doc is HostPart part ? part.Body.Transformed(World) : Solid.Empty;

        public object GetBox(bool IncludeRefGeometry, bool IncludeSketches)
        {
            // IncludeRefGeometry and IncludeSketches are ignored, so the box only ever covers
            // solids.
            var solids = Doc is HostPart ? new[] { WorldSolid } : Descendants.Where(c => !c.IsSuppressed()).Select(c => c.WorldSolid).ToArray();
            return Geo.Union(solids.Where(s => !s.IsEmpty).Select(s => s.Box()));
        }

        /// <summary>The part's bodies in the part's own coordinates; their faces belong to this component.</summary>
        public object GetBodies3(int BodyType, out object BodyTypes)
        {
            // BodyType is ignored and BodyTypes is always null, whereas SolidWorks fills in the
            // type of each body it returns.
            BodyTypes = null;
            if (!(Doc is HostPart part) || part.Body.IsEmpty || IsSuppressed()) return null;
            return new object[] { new HostBody(part.Body, Assembly, this) };
        }

        public Topology Topology => Doc is HostPart part ? new Topology(part.Body, Assembly, this) : null;

        /// <summary>Degrees of freedom left: six, less what each mate on the component takes.</summary>
        public int GetConstrainedStatus()
        {
            if (Fixed) return (int)swConstrainedStatus_e.swFullyConstrained;
            var mates = Assembly.Mates.Where(m => !m.Suppressed && m.Entities.Any(e => e.Component == Name2)).ToList();
            if (mates.Any(m => m.ErrorCode != 0)) return (int)swConstrainedStatus_e.swOverConstrained;
            int free = 6 - mates.Sum(m => m.TakesAway);
            return (int)(free > 0 ? swConstrainedStatus_e.swUnderConstrained : swConstrainedStatus_e.swFullyConstrained);
        }

        /// <summary>
        /// Data and ShowPopup are ignored, so no mark from a SelectData object is applied.
        /// </summary>
        public bool Select4(bool Append, object Data, bool ShowPopup) => Assembly.Select(this, Append, this);

        /// <summary>Red, green, blue, ambient, diffuse, specular, shininess, transparency, emission.</summary>
        public object MaterialPropertyValues { get; set; } = new[] { 0.8, 0.8, 0.8, 1, 1, 0.5, 0.3, 0, 0 };
    }

    /// <summary>A face or edge of a component, by the component's name and the entity's key.</summary>
    public sealed class MateRef
    {
        public string Component;
        public readonly string Kind, Key;
        public MateRef(string component, string kind, string key) { Component = component; Kind = kind; Key = key; }

        public static MateRef Of(object entity) =>
            entity is HostFace f && f.Topology.Component is HostComponent fc ? new MateRef(fc.Name2, "face", f.Key)
            : entity is HostEdge e && e.Topology.Component is HostComponent ec ? new MateRef(ec.Name2, "edge", e.Key) : null;

        public object Resolve(HostAssembly assembly)
        {
            var topology = assembly.Component(Component)?.Topology;
            return topology == null ? null : Kind == "face" ? (object)topology.Faces.FirstOrDefault(f => f.Key == Key) : topology.Edges.FirstOrDefault(e => e.Key == Key);
        }
    }

    /// <summary>A mate between two component faces or edges, with its value (m or rad) and limits.</summary>
    public sealed class HostMate : HostFeature, IMate2, IDistanceMateFeatureData, IAngleMateFeatureData
    {
        public readonly HostAssembly Assembly;
        public int Type { get; }
        public int Alignment { get; }
        public readonly bool Flip;
        public double Value;
        public readonly MateRef[] Entities;
        public bool IsAdvancedMate { get; set; }
        public double MinimumDistance { get; set; }
        public double MaximumDistance { get; set; }
        public double MinimumAngle { get => MinimumDistance; set => MinimumDistance = value; }
        public double MaximumAngle { get => MaximumDistance; set => MaximumDistance = value; }
        public readonly HostDimension Dimension;
        private const double Tolerance = 1e-8;

        public HostMate(HostAssembly assembly, string name, int type, int alignment, bool flip, double value, MateRef[] entities)
            : base(assembly, "Mate" + ((swMateType_e)type).ToString().Substring("swMate".Length), name)
        {
            Assembly = assembly; Type = type; Alignment = alignment; Flip = flip; Value = value; Entities = entities;
            Specific = this;
            if (type == (int)swMateType_e.swMateDISTANCE || type == (int)swMateType_e.swMateANGLE)
                Dimension = new HostDimension(this, "D1", type == (int)swMateType_e.swMateANGLE ? "angle" : "mate", new object[0], true);
        }

        public int GetMateEntityCount() => 2;
        public IMateEntity2 MateEntity(int Index) => new MateEntity(this, Index);
        public override object GetFirstDisplayDimension() => Dimension?.Display;
        public override object GetDefinition() => Dimension == null ? null : this;

        public override bool ModifyDefinition(object Definition, object TopDoc, object Component)
        {
            if (Definition != this) return false;
            Assembly.Dirty = true;
            return true;
        }

        public int TakesAway
        {
            get
            {
                switch ((swMateType_e)Type)
                {
                    case swMateType_e.swMateCONCENTRIC: return 4;
                    case swMateType_e.swMateCOINCIDENT: case swMateType_e.swMateDISTANCE: return 3;
                    case swMateType_e.swMatePARALLEL: return 2;
                    default: return 1;
                }
            }
        }

        /// <summary>An entity in assembly coordinates: kind (plane, axis, line), a point, a direction, a radius.</summary>
        public (string Kind, double[] Point, double[] Direction, double Radius)? Geometry(int index)
        {
            var component = Assembly.Component(Entities[index].Component);
            var entity = component == null ? null : Entities[index].Resolve(Assembly);
            if (entity == null) return null;
            var world = component.World;
            double[] P(double[] p) => world.Apply(p);
            double[] D(double[] d) => Geo.Unit(world.Apply(d, true));
            if (entity is HostFace f)
                return f.Tag.IsCylinder ? ("axis", P(f.Tag.AxisPoint), D(f.Tag.Axis), f.Tag.Radius) : ("plane", P(f.Centre()), D(f.PlaneNormal), 0);
            var e = (HostEdge)entity;
            if (e.IsCircle())
            {
                var c = (double[])e.CircleParams;
                return ("axis", P(c.Take(3).ToArray()), D(c.Skip(3).Take(3).ToArray()), c[6]);
            }
            var l = (double[])e.LineParams;
            return ("line", P(l.Take(3).ToArray()), D(l.Skip(3).ToArray()), 0);
        }

        public bool Suits((string Kind, double[] Point, double[] Direction, double Radius)? a, (string Kind, double[] Point, double[] Direction, double Radius)? b)
        {
            if (a == null || b == null) return false;
            switch ((swMateType_e)Type)
            {
                case swMateType_e.swMateCONCENTRIC: return a.Value.Kind == "axis" && b.Value.Kind == "axis";
                case swMateType_e.swMateTANGENT: return new[] { a.Value.Kind, b.Value.Kind }.OrderBy(k => k).SequenceEqual(new[] { "axis", "plane" });
                case swMateType_e.swMateCOINCIDENT: case swMateType_e.swMateDISTANCE: return a.Value.Kind == "plane" && b.Value.Kind == "plane";
                default: return a.Value.Kind != "axis" && b.Value.Kind != "axis";
            }
        }

        /// <summary>How far the second entity must move along a direction to meet the mate; null when translation cannot.</summary>
        private double[] Shift()
        {
            var ga = Geometry(0); var gb = Geometry(1);
            if (ga == null || gb == null) return null;
            var (a, b) = (ga.Value, gb.Value);
            double cos = Math.Abs(Geo.Dot(a.Direction, b.Direction));
            var gap = Geo.Sub(b.Point, a.Point);
            switch ((swMateType_e)Type)
            {
                case swMateType_e.swMateCOINCIDENT:
                case swMateType_e.swMateDISTANCE:
                    if (cos < 1 - 1e-9) return null;
                    double now = Geo.Dot(gap, a.Direction);
                    // A distance is kept along the first face's normal, against it when flipped;
                    // with limits, anywhere between them.
                    double side = Flip ? -1 : 1;
                    double want = Type == (int)swMateType_e.swMateCOINCIDENT ? 0
                        : side * (IsAdvancedMate ? Math.Max(MinimumDistance, Math.Min(MaximumDistance, side * now)) : Value);
                    return Geo.Scale(a.Direction, want - now);
                case swMateType_e.swMateCONCENTRIC:
                    if (cos < 1 - 1e-9) return null;
                    return Geo.Scale(Geo.Sub(gap, Geo.Scale(a.Direction, Geo.Dot(gap, a.Direction))), -1);
                case swMateType_e.swMateTANGENT:
                    var (plane, axis, sign) = a.Kind == "plane" ? (a, b, 1) : (b, a, -1);
                    double off = Geo.Dot(Geo.Sub(axis.Point, plane.Point), plane.Direction);
                    return Math.Abs(Geo.Dot(axis.Direction, plane.Direction)) > 1e-9 ? null
                        : Geo.Scale(plane.Direction, sign * ((off < 0 ? -axis.Radius : axis.Radius) - off));
                case swMateType_e.swMatePARALLEL: return cos > 1 - 1e-9 ? new double[3] : null;
                case swMateType_e.swMatePERPENDICULAR: return cos < 1e-9 ? new double[3] : null;
                default: return Math.Abs(Math.Acos(Math.Min(1, cos)) - Value) < 1e-6 ? new double[3] : null;
            }
        }

        public bool Holds() => Shift() is double[] s && Geo.Length(s) < Tolerance;

        /// <summary>Moves the free component by translation so the mate holds, where it can.</summary>
        public void Solve()
        {
            var shift = Shift();
            if (shift == null || Geo.Length(shift) < Tolerance) return;
            var b = Assembly.Component(Entities[1].Component); var a = Assembly.Component(Entities[0].Component);
            var (mover, sign) = b != null && !b.Fixed ? (b, 1) : a != null && !a.Fixed ? (a, -1) : (null, 0);
            if (mover == null) return;
            var t = new Transform(mover.World.Data);
            for (int i = 0; i < 3; i++) t.Data[9 + i] += sign * shift[i];
            mover.Transform2 = t;
        }
    }

    public sealed class MateEntity : IMateEntity2
    {
        private readonly HostMate _mate;
        private readonly int _index;
        public MateEntity(HostMate mate, int index) { _mate = mate; _index = index; }
        public Component2 ReferenceComponent => _mate.Assembly.Component(_mate.Entities[_index].Component);

        public int ReferenceType
        {
            get
            {
                var g = _mate.Geometry(_index);
                var kind = g?.Kind;
                return (int)(kind == "plane" ? swMateEntity2ReferenceType_e.swMateEntity2ReferenceType_Plane
                    : kind == "line" ? swMateEntity2ReferenceType_e.swMateEntity2ReferenceType_Line
                    : _mate.Entities[_index].Kind == "face" ? swMateEntity2ReferenceType_e.swMateEntity2ReferenceType_Cylinder
                    : swMateEntity2ReferenceType_e.swMateEntity2ReferenceType_Circle);
            }
        }

        public object EntityParams
        {
            get
            {
                var g = _mate.Geometry(_index);
                return g == null ? null : g.Value.Point.Concat(g.Value.Direction).Concat(g.Value.Kind == "axis" ? new[] { g.Value.Radius } : new double[0]).ToArray();
            }
        }
    }

    public sealed class InterferenceMgr : InterferenceDetectionMgr
    {
        private readonly HostAssembly _assembly;
        public InterferenceMgr(HostAssembly assembly) { _assembly = assembly; }
        /// <summary>
        /// GetInterferences never reads these options: hidden and suppressed parts are always left
        /// out, and sub-assemblies are never treated as single components. SolidWorks applies each
        /// of these settings.
        /// </summary>
        public bool TreatCoincidenceAsInterference { get; set; }
        public bool TreatSubAssembliesAsComponents { get; set; }
        public bool IncludeMultibodyPartInterferences { get; set; }
        public bool MakeInterferingPartsTransparent { get; set; }
        public bool CreateFastenersFolder { get; set; }
        public bool IgnoreHiddenBodies { get; set; }
        public bool ShowIgnoredInterferences { get; set; }
        public bool UseTransform { get; set; }
        public void Done() { }

        /// <summary>Each pair of placed parts whose solids overlap.</summary>
        public object GetInterferences()
        {
            var parts = _assembly.PlacedParts.ToList();
            var found = new List<object>();
            for (int i = 0; i < parts.Count; i++)
                for (int j = i + 1; j < parts.Count; j++)
                {
                    var common = parts[i].WorldSolid.Intersect(parts[j].WorldSolid);
                    if (!common.IsEmpty && common.Volume() > 1e-15) found.Add(new HostInterference(parts[i], parts[j], common));
                }
            return found.Count == 0 ? null : found.ToArray();
        }
    }

    public sealed class HostInterference : IInterference
    {
        private readonly Solid _common;
        public HostInterference(HostComponent a, HostComponent b, Solid common) { Components = new object[] { a, b }; _common = common; }
        public object Components { get; }
        public double Volume => _common.Volume();
        /// <summary>
        /// Both flags are fixed at false, so no interference is ever reported as possible or as a
        /// fastener.
        /// </summary>
        public bool IsPossibleInterference => false;
        public bool IsFastener => false;
        public object GetInterferenceBody() => new HostBody(_common, null);
    }

    /// <summary>Mass properties of an assembly: its placed parts at their own densities.</summary>
    public sealed class AssemblyMass : IMassProperty2, MassProperty
    {
        private readonly List<(Solid Solid, double Density)> _parts;
        public AssemblyMass(HostAssembly assembly) { _parts = assembly.PlacedParts.Select(c => (c.WorldSolid, ((HostPart)c.Doc).DensityOf(c.ReferencedConfiguration))).ToList(); }
        public double Volume => _parts.Sum(p => p.Solid.Volume());
        public double Mass => _parts.Sum(p => p.Solid.Volume() * p.Density);
        public double SurfaceArea => _parts.Sum(p => p.Solid.Area());

        public object CenterOfMass
        {
            get
            {
                double m = Mass;
                var c = new double[3];
                foreach (var p in _parts) c = Geo.Add(c, Geo.Scale(p.Solid.Centroid(), p.Solid.Volume() * p.Density));
                return m == 0 ? c : Geo.Scale(c, 1 / m);
            }
        }
    }
}

namespace OblaRo.StandIn.Host
{
    /// <summary>Drags the components it holds: each drag turns or moves them by the transform given.</summary>
    public sealed class DragOp : DragOperator
    {
        private readonly HostAssembly _assembly;
        private readonly List<HostComponent> _held = new List<HostComponent>();
        private bool _dragging;
        public DragOp(HostAssembly assembly) { _assembly = assembly; }
        public bool CollisionDetectionEnabled { get; set; }
        public bool DynamicClearanceEnabled { get; set; }
        public bool GraphicsRedrawEnabled { get; set; }
        public int TransformType { get; set; }
        public int DragMode { get; set; }

        public bool AddComponent(Component2 Component, bool AddChildren)
        {
            if (!(Component is HostComponent c) || c.Fixed) return false;
            _held.Add(c);
            return true;
        }

        public bool BeginDrag() => _dragging = _held.Count > 0;

        public bool Drag(MathTransform Transform)
        {
            if (!_dragging) return false;
            foreach (var c in _held) c.Transform2 = (MathTransform)c.World.Multiply(Transform);
            return true;
        }

        public bool EndDrag()
        {
            _dragging = false;
            return true;
        }
    }
}
