// Stand-in for the host's documents: a part, assembly or drawing held in memory, with its title,
// path, unsaved-changes and read-only flags, visibility, custom properties, feature tree and
// selection. What a kind of document lacks (a drawing's sketches or solids) answers as nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace OblaRo.StandIn.Host
{
    public abstract class HostDoc : ModelDoc2, IModelDocExtension, ISelectionMgr
    {
        public readonly HostApp App;
        public string Title = "";
        public string Path = "";
        public bool Dirty;
        public bool ReadOnly;
        public bool Visible { get; set; } = true;
        public readonly List<HostFeature> Features = new List<HostFeature>();
        /// <summary>Custom properties by configuration; "" holds the document's own.</summary>
        public readonly Dictionary<string, Dictionary<string, string>> Properties =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        public readonly List<(object Item, int Type, Component2 Component)> Selection = new List<(object, int, Component2)>();

        public event DModelDocEvents_NewSelectionNotifyEventHandler NewSelectionNotify;
        public event DModelDocEvents_RegenPostNotifyEventHandler RegenPostNotify;
        public event DModelDocEvents_DestroyNotify2EventHandler DestroyNotify2;

        protected HostDoc(HostApp app) { App = app; }

        public abstract swDocumentTypes_e Type { get; }
        public abstract string NativeExtension { get; }

        public new int GetType() => (int)Type;
        public string GetTitle() => Title;
        public string GetPathName() => Path;
        public bool GetSaveFlag() => Dirty;
        public bool IsOpenedReadOnly() => ReadOnly;
        IModelDocExtension IModelDoc2.Extension => this;
        public ISelectionMgr SelectionManager => this;
        private FeatureMgr _features;
        public FeatureManager FeatureManager => _features ?? (_features = new FeatureMgr(this));
        public virtual SketchManager SketchManager => null;
        public HostView View = new HostView();
        /// <summary>The configuration shown, one of Configurations.</summary>
        public string Configuration = "Default";
        public virtual IEnumerable<string> Configurations => new[] { "Default" };
        public object GetActiveConfiguration() => new HostConfiguration(Configuration);

        public bool ShowConfiguration2(string ConfigurationName)
        {
            if (!Configurations.Contains(ConfigurationName, StringComparer.OrdinalIgnoreCase)) return false;
            Configuration = ConfigurationName;
            return true;
        }
        public object ActiveView => View;
        public object FirstFeature() => Features.FirstOrDefault(f => f.Owner == null);
        public virtual object AddDimension2(double X, double Y, double Z) => null;
        public virtual void SketchAddConstraints(string Relation) { }
        public virtual object Parameter(string Name) => null;
        public void GraphicsRedraw2() => View.Redraws++;

        /// <summary>
        /// ViewId is ignored, so an empty or unknown name leaves the orientation as it was;
        /// SolidWorks falls back to ViewId when the name is empty.
        /// </summary>
        public void ShowNamedView2(string ViewName, int ViewId)
        {
            var view = HostView.NamedView(ViewName);
            if (view != null) View.Orientation3 = view;
        }

        /// <summary>The box of the whole model, or null when it has no geometry.</summary>
        public abstract double[] ModelBox();
        public void ViewZoomtofit2() => View.Fit(ModelBox());

        public void ViewZoomToSelection()
        {
            View.Fit(Geo.Union(Selection.Select(s => s.Item is Component2 c ? c.GetBox(false, false) as double[] : s.Item is HostFace f ? f.GetBox() : null)));
        }

        public bool Save3(int Options, ref int Errors, ref int Warnings)
        {
            Warnings = 0;
            Errors = Path.Length == 0 ? (int)swFileSaveError_e.swFileNameEmpty
                   : ReadOnly ? (int)swFileSaveError_e.swReadOnlySaveError : Write(Path);
            if (Errors == 0) Dirty = false;
            return Errors == 0;
        }

        /// <summary>
        /// Version, Options, ExportData and AdvancedOptions are ignored, so a save with the native
        /// extension always takes over the new path and title, unlike SolidWorks, where
        /// swSaveAsOptions_Copy leaves the document on its old file.
        /// </summary>
        public bool SaveAs3(string Name, int Version, int Options, object ExportData, object AdvancedOptions, ref int Errors, ref int Warnings)
        {
            Warnings = 0;
            var full = System.IO.Path.GetFullPath(Name);
            var extension = System.IO.Path.GetExtension(full);
            if (!string.Equals(extension, NativeExtension, StringComparison.OrdinalIgnoreCase))
                Errors = DocFile.Export(this, full);
            else if ((Errors = Write(full)) == 0)
            {
                Path = full;
                Title = System.IO.Path.GetFileName(full);
                Dirty = false;
            }
            return Errors == 0;
        }

        /// <summary>Writes the document file; 0, or the host's save error code.</summary>
        private int Write(string full)
        {
            if (!Directory.Exists(System.IO.Path.GetDirectoryName(full))) return (int)swFileSaveError_e.swGenericSaveError;
            if (File.Exists(full) && (File.GetAttributes(full) & FileAttributes.ReadOnly) != 0)
                return (int)swFileSaveError_e.swReadOnlySaveError;
            DocFile.Write(this, full);
            return 0;
        }

        public void ClearSelection2(bool All)
        {
            if (Selection.Count == 0) return;
            Selection.Clear();
            NewSelectionNotify?.Invoke();
        }

        public bool Select(object item, bool append, Component2 component = null)
        {
            if (!append) Selection.Clear();
            Selection.Add((item, TypeOf(item), component));
            NewSelectionNotify?.Invoke();
            return true;
        }

        protected virtual int TypeOf(object item)
        {
            if (item is HostFeature f && f.Specific is RefPlane) return (int)swSelectType_e.swSelDATUMPLANES;
            return (int)(item is HostFeature ? swSelectType_e.swSelBODYFEATURES : item is HostFace ? swSelectType_e.swSelFACES
                : item is HostEdge ? swSelectType_e.swSelEDGES : item is HostVertex ? swSelectType_e.swSelVERTICES : swSelectType_e.swSelNOTHING);
        }

        public bool EditRebuild3() => ForceRebuild3(true);

        /// <summary>
        /// Rebuilds nothing and ignores TopOnly: it only raises RegenPostNotify and reports whether
        /// every feature has error code 0, where SolidWorks regenerates the features.
        /// </summary>
        public virtual bool ForceRebuild3(bool TopOnly)
        {
            RegenPostNotify?.Invoke();
            return Features.All(f => f.ErrorCode == 0);
        }

        /// <summary>The document's motion studies, reached by late binding: the stand-in stores none.</summary>
        public MotionStudies GetMotionStudyManager() => new MotionStudies();

        /// <summary>Called by the host when the document closes.</summary>
        public void Destroyed() => DestroyNotify2?.Invoke(0);

        // --- the document's extension ---

        public CustomPropertyManager this[string Configuration] => new PropertyManager(this, Configuration ?? "");
        public int ToolboxPartType => 0;
        public int GetWhatsWrongCount() => Features.Count(f => f.ErrorCode != 0);

        /// <summary>
        /// Only features are found, by case-insensitive name and, for PLANE and SKETCH, by kind; X,
        /// Y, Z, Mark, Callout and SelectOption are ignored, where SolidWorks can also pick
        /// entities by position and records the mark.
        /// </summary>
        public bool SelectByID2(string Name, string Type, double X, double Y, double Z, bool Append, int Mark, object Callout, int SelectOption)
        {
            var feature = Features.FirstOrDefault(f => string.Equals(f.Name, Name, StringComparison.OrdinalIgnoreCase)
                && (Type != "PLANE" || f.Specific is RefPlane) && (Type != "SKETCH" || f.TypeName == "ProfileFeature"));
            return feature != null && Select(feature, Append);
        }

        public virtual MassProperty CreateMassProperty() => null;
        public virtual object CreateMassProperty2() => null;
        public object CreateMeasure() => new HostMeasure(this);
        public virtual bool DeleteSelection2(int Options) => false;
        public virtual object GetPersistReference3(object Entity) => null;

        public virtual object GetObjectByPersistReference3(object PersistId, out int ErrorCode)
        {
            ErrorCode = (int)swPersistReferencedObjectStates_e.swPersistReferencedObject_Deleted;
            return null;
        }

        // --- the selection manager ---

        public int GetSelectedObjectCount2(int Mark) => Selection.Count;
        /// <summary>
        /// Mark is ignored here, in the two getters below and in the count, so every selection is
        /// seen; SolidWorks filters by mark unless Mark is -1. Indices start at 1, as in
        /// SolidWorks.
        /// </summary>
        public object GetSelectedObject6(int Index, int Mark) => Index >= 1 && Index <= Selection.Count ? Selection[Index - 1].Item : null;
        public int GetSelectedObjectType3(int Index, int Mark) => Index >= 1 && Index <= Selection.Count ? Selection[Index - 1].Type : (int)swSelectType_e.swSelNOTHING;
        public object GetSelectedObjectsComponent4(int Index, int Mark) => Index >= 1 && Index <= Selection.Count ? Selection[Index - 1].Component : null;
    }

    /// <summary>The document's view: nothing renders, it keeps its settings as values.</summary>
    public sealed class HostView : ModelView
    {
        public bool EnableGraphicsUpdate { get; set; } = true;
        public MathTransform Orientation3 { get; set; } = NamedView("*Isometric");
        public double Scale2 { get; set; } = 1;
        /// <summary>The model point at the middle of the screen, in metres.</summary>
        public double[] Centre = new double[3];
        public int Redraws;

        /// <summary>The standard views: rotation rows are the screen's right, up and towards-the-viewer directions.</summary>
        public static Transform NamedView(string name)
        {
            double[] right, up;
            switch (name)
            {
                case "*Back": right = new double[] { -1, 0, 0 }; up = new double[] { 0, 1, 0 }; break;
                case "*Top": right = new double[] { 1, 0, 0 }; up = new double[] { 0, 0, -1 }; break;
                case "*Bottom": right = new double[] { 1, 0, 0 }; up = new double[] { 0, 0, 1 }; break;
                case "*Right": right = new double[] { 0, 0, -1 }; up = new double[] { 0, 1, 0 }; break;
                case "*Left": right = new double[] { 0, 0, 1 }; up = new double[] { 0, 1, 0 }; break;
                case "*Isometric":
                    right = Geo.Unit(new double[] { 1, 0, -1 }); up = Geo.Unit(new double[] { -1, 2, -1 }); break;
                case "*Front": right = new double[] { 1, 0, 0 }; up = new double[] { 0, 1, 0 }; break;
                default: return null;
            }
            var toward = Geo.Cross(right, up);
            return new Transform(right.Concat(up).Concat(toward).Concat(new double[] { 0, 0, 0, 1 }).ToArray());
        }

        /// <summary>Centres the view on the box and scales it to fit.</summary>
        public void Fit(double[] box)
        {
            if (box == null) return;
            Centre = new[] { (box[0] + box[3]) / 2, (box[1] + box[4]) / 2, (box[2] + box[5]) / 2 };
            double size = Geo.Length(new[] { box[3] - box[0], box[4] - box[1], box[5] - box[2] });
            Scale2 = size > 0 ? 1 / size : 1;
        }
    }

    public sealed class MotionStudies
    {
        public string[] GetMotionStudyNames() => new string[0];
    }

    /// <summary>Custom properties of one configuration of a document ("" for the document's own).</summary>
    public sealed class PropertyManager : CustomPropertyManager
    {
        private readonly HostDoc _doc;
        private readonly string _configuration;

        public PropertyManager(HostDoc doc, string configuration) { _doc = doc; _configuration = configuration; }

        private Dictionary<string, string> Values =>
            _doc.Properties.TryGetValue(_configuration, out var values) ? values : new Dictionary<string, string>();

        public object GetNames() => Values.Count == 0 ? null : Values.Keys.Cast<object>().ToArray();

        /// <summary>
        /// UseCached is ignored and any stored value counts as resolved, with the resolved text
        /// equal to the stored one, where SolidWorks evaluates linked expressions to give the
        /// resolved value.
        /// </summary>
        public int Get6(string Name, bool UseCached, out string Value, out string ResolvedValue, out bool WasResolved, out bool Linked)
        {
            Linked = false;
            WasResolved = Values.TryGetValue(Name, out Value);
            ResolvedValue = Value ?? "";
            Value = Value ?? "";
            return WasResolved ? 0 : 1;
        }
    }

    public sealed class HostConfiguration : Configuration
    {
        public HostConfiguration(string name) { Name = name; }
        public string Name { get; }
    }

    /// <summary>What to open and how; the host fills in the error and warning codes.</summary>
    public sealed class DocSpec : IDocumentSpecification
    {
        public DocSpec(string fileName) { FileName = fileName; }
        public string FileName { get; }
        public int DocumentType { get; set; }
        public bool Silent { get; set; }
        public bool ReadOnly { get; set; }
        public bool Visible { get; set; } = true;
        public int Error { get; set; }
        public int Warning { get; set; }
    }
}
