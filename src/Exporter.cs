using System;
using System.Collections.Generic;
using System.IO;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace OblaRo.SolidWorks.AddIn
{
    /// <summary>Writes a document to a neutral format through the host's save-as.</summary>
    internal static class Exporter
    {
        // format name -> the extension the host's save-as reads the format from
        private static readonly Dictionary<string, string> Formats = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["step"] = ".STEP", ["stp"] = ".STEP", ["iges"] = ".IGS", ["igs"] = ".IGS", ["stl"] = ".STL", ["pdf"] = ".PDF",
        };

        /// <summary>Export the named or active document to path, in format or else the path's extension.</summary>
        public static Dictionary<string, object> Export(ISldWorks sw, Dictionary<string, object> p, List<string> warnings)
        {
            var doc = Modeler.Doc(sw, Modeler.Str(p, "document"));
            string full = Target(doc, Modeler.Str(p, "path") ?? throw new ArgumentException("path is required"));
            string format = Modeler.Str(p, "format") ?? Path.GetExtension(full).TrimStart('.');
            if (!Formats.TryGetValue(format, out var extension))
                throw new ArgumentException("format must be step, iges, stl, or pdf for a drawing (not " + (format.Length == 0 ? "blank" : format) + ")");
            if (extension == ".PDF" && doc.GetType() != (int)swDocumentTypes_e.swDocDRAWING)
                throw new ArgumentException("only a drawing exports to pdf");
            // The host reads the format from the extension, so a path without it gets it.
            if (!string.Equals(Path.GetExtension(full), extension, StringComparison.OrdinalIgnoreCase)
                && !(Formats.TryGetValue(Path.GetExtension(full).TrimStart('.'), out var given) && given == extension))
                full += extension.ToLowerInvariant();
            long bytes = Write(doc, full, warnings);
            return new Dictionary<string, object>
            {
                ["document"] = StateReader.PathOrTitle(doc),
                ["path"] = full,
                ["format"] = extension.TrimStart('.'),
                ["bytes"] = bytes,
            };
        }

        /// <summary>The full path to write: a relative one resolves against the document's folder,
        /// or else the scratch folder, as document.save_as does.</summary>
        internal static string Target(IModelDoc2 doc, string path)
        {
            string docFolder = string.IsNullOrEmpty(doc.GetPathName()) ? null : Path.GetDirectoryName(doc.GetPathName());
            return Path.GetFullPath(Path.IsPathRooted(path) ? path
                : Path.Combine(docFolder ?? Path.Combine(Path.GetTempPath(), "oblaro-scratch"), path));
        }

        /// <summary>Writes the document to the full path through the host's save-as, the format from
        /// the extension, inside the allowed roots only; the size of the file written.</summary>
        internal static long Write(IModelDoc2 doc, string full, List<string> warnings)
        {
            if (!ComponentEditor.IsInside(full, ComponentEditor.AllowedRoots()))
                throw new InvalidOperationException("refused: " + full + " is outside the OblaRo scratch folders (OBLARO_SAVE_ROOTS adds more)");
            int error = 0, warning = 0;
            if (!doc.Extension.SaveAs3(full, (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                                       (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null, null, ref error, ref warning))
                throw new InvalidOperationException("SOLIDWORKS did not export " + doc.GetTitle() + " to " + full + " (error " + error + ")");
            if (warning != 0) warnings.Add("SOLIDWORKS warned while exporting (warning code " + warning + ")");
            return new FileInfo(full).Length;
        }
    }
}
