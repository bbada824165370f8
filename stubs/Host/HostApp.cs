// Stand-in for the CAD host's application object (SldWorks): the host's state in memory, kept
// plain: the open documents, the active one, and the events that the host raises.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace OblaRo.StandIn.Host
{
    public sealed class HostApp : SldWorks
    {
        /// <summary>The task-pane area of the host's window.</summary>
        public Panel PaneArea { get; } = new Panel { Dock = DockStyle.Right, Width = 360 };
        public List<TaskPane> TaskPanes { get; } = new List<TaskPane>();
        public object AddInCallbacks { get; private set; }
        public int AddInCookie { get; private set; }

        public event DSldWorksEvents_ActiveDocChangeNotifyEventHandler ActiveDocChangeNotify;
        public event DSldWorksEvents_FileNewNotify2EventHandler FileNewNotify2;
        public event DSldWorksEvents_FileOpenNotify2EventHandler FileOpenNotify2;

        public bool SetAddinCallbackInfo2(int ModuleHandle, object AddinCallbacks, int Cookie)
        {
            AddInCallbacks = AddinCallbacks;
            AddInCookie = Cookie;
            return true;
        }

        public TaskpaneView CreateTaskpaneView3(object BitmapPaths, string ToolTip)
        {
            var pane = new TaskPane(PaneArea, BitmapPaths as string[], ToolTip);
            TaskPanes.Add(pane);
            return pane;
        }

        public static readonly string TemplateFolder =
            Path.Combine(Path.GetDirectoryName(typeof(HostApp).Assembly.Location), "templates");
        public readonly List<HostDoc> Documents = new List<HostDoc>();
        public HostDoc Active;
        private readonly Dictionary<string, int> _untitled = new Dictionary<string, int>();

        public IModelDoc2 IActiveDoc2 => Active;
        public object GetDocuments() => Documents.Cast<object>().ToArray();
        public object GetOpenDocumentByName(string DocumentName) => Find(DocumentName);

        /// <summary>An open document by its path or its title.</summary>
        public HostDoc Find(string name) =>
            Documents.FirstOrDefault(d => d.Path.Length > 0 && string.Equals(d.Path, name, StringComparison.OrdinalIgnoreCase))
            ?? Documents.FirstOrDefault(d => string.Equals(d.Title, name, StringComparison.OrdinalIgnoreCase));

        public ModelDoc2 ActivateDoc3(string Name, bool UseUserPreferences, int Option, ref int Errors)
        {
            var doc = Find(Name);
            Errors = doc == null ? 1 : 0;
            if (doc != null) Activate(doc);
            return doc;
        }

        public void Activate(HostDoc doc)
        {
            doc.Visible = true;
            if (ReferenceEquals(Active, doc)) return;
            Active = doc;
            ActiveDocChangeNotify?.Invoke();
        }

        public void CloseDoc(string Name)
        {
            var doc = Find(Name);
            if (doc == null) return;
            Documents.Remove(doc);
            doc.Destroyed();
            if (!ReferenceEquals(Active, doc)) return;
            Active = Documents.LastOrDefault(d => d.Visible);
            ActiveDocChangeNotify?.Invoke();
        }

        public IMathUtility GetMathUtility() => new MathUtil();

        public object GetOpenDocSpec(string FileName) => new DocSpec(FileName) { DocumentType = DocFile.TypeOf(FileName) };

        public ModelDoc2 OpenDoc7(object Specification)
        {
            var spec = (DocSpec)Specification;
            var full = Path.GetFullPath(spec.FileName);
            spec.Error = spec.Warning = 0;
            var doc = Find(full);
            bool opened = false;
            if (doc != null) spec.Warning = (int)swFileLoadWarning_e.swFileLoadWarning_AlreadyOpen;
            else if (!File.Exists(full)) spec.Error = (int)swFileLoadError_e.swFileNotFoundError;
            else if (DocFile.TypeOf(full) == (int)swDocumentTypes_e.swDocNONE || spec.DocumentType != DocFile.TypeOf(full)) spec.Error = (int)swFileLoadError_e.swInvalidFileTypeError;
            else
            {
                try { doc = DocFile.Read(this, full); }
                catch (Exception e) when (e is InvalidDataException || e is FormatException || e is ArgumentException)
                {
                    spec.Error = (int)swFileLoadError_e.swGenericError;
                    return null;
                }
                doc.ReadOnly = spec.ReadOnly || (File.GetAttributes(full) & FileAttributes.ReadOnly) != 0;
                if (doc.ReadOnly && !spec.ReadOnly) spec.Warning = (int)swFileLoadWarning_e.swFileLoadWarning_ReadOnly;
                doc.Visible = spec.Visible;
                Documents.Add(doc);
                opened = true;
            }
            if (doc != null && spec.Visible) Activate(doc);
            if (opened) FileOpenNotify2?.Invoke(full);
            return doc;
        }

        /// <summary>A document that an assembly names: the open one, or the file read and kept open unseen.</summary>
        public HostDoc Load(string path)
        {
            var full = Path.GetFullPath(path);
            var doc = Find(full);
            if (doc != null) return doc;
            doc = DocFile.Read(this, full);
            doc.Visible = false;
            Documents.Add(doc);
            return doc;
        }

        /// <summary>
        /// Only the default part and drawing template paths are known here. Every other preference
        /// gives an empty string, while SOLIDWORKS returns the user's setting.
        /// </summary>
        public string GetUserPreferenceStringValue(int UserPreferenceValue)
        {
            var template = UserPreferenceValue == (int)swUserPreferenceStringValue_e.swDefaultTemplatePart ? "Part.prtdot"
                : UserPreferenceValue == (int)swUserPreferenceStringValue_e.swDefaultTemplateDrawing ? "Drawing.drwdot" : null;
            return template == null ? "" : Path.Combine(TemplateFolder, template);
        }

        /// <summary>A new untitled document from a template file.</summary>
        public object NewDocument(string TemplateName, int PaperSize, double Width, double Height)
        {
            // PaperSize, Width and Height are ignored, so a drawing's sheet comes from the
            // template alone. SOLIDWORKS uses these values for the sheet size.
            if (!File.Exists(TemplateName)) return null;
            var doc = DocFile.Read(this, TemplateName);
            doc.Path = "";
            var stem = doc is HostPart ? "Part" : doc is HostAssembly ? "Assembly" : "Draw";
            _untitled[stem] = _untitled.TryGetValue(stem, out var n) ? n + 1 : 1;
            doc.Title = stem + _untitled[stem];
            Documents.Add(doc);
            Activate(doc);
            FileNewNotify2?.Invoke(doc, (int)doc.Type, TemplateName);
            return doc;
        }
    }
}
