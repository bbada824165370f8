using System;
using System.Collections.Generic;
using System.IO;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace OblaRo.SolidWorks.AddIn
{
    /// <summary>Opening files, and the mass properties of a part or assembly.</summary>
    internal static class PartTools
    {
        /// <summary>Open an existing part, assembly or drawing, the type from its extension. Hidden, it is
        /// opened without being shown or brought to the front.</summary>
        public static Dictionary<string, object> OpenFile(ISldWorks sw, string path, List<string> warnings, bool hidden)
        {
            string full = Path.GetFullPath(path);
            if (!File.Exists(full)) throw new FileNotFoundException("no such file: " + full);
            string extension = Path.GetExtension(full).ToUpperInvariant();
            int type = extension == ".SLDPRT" ? (int)swDocumentTypes_e.swDocPART
                     : extension == ".SLDASM" ? (int)swDocumentTypes_e.swDocASSEMBLY
                     : extension == ".SLDDRW" ? (int)swDocumentTypes_e.swDocDRAWING
                     : throw new ArgumentException(Path.GetFileName(full) + " is not a part, assembly or drawing (.SLDPRT, .SLDASM, .SLDDRW)");

            var spec = (IDocumentSpecification)sw.GetOpenDocSpec(full);
            spec.DocumentType = type;
            spec.Silent = true;
            spec.Visible = !hidden;
            var doc = sw.OpenDoc7(spec) as IModelDoc2;
            if (spec.Warning != 0)
                warnings.Add("SOLIDWORKS warned while opening " + Path.GetFileName(full) + " (warning code " + spec.Warning + ")");
            if (doc == null)
                throw new InvalidOperationException("SOLIDWORKS could not open " + full + " (error code " + spec.Error + ")");
            return new Dictionary<string, object>
            {
                ["title"] = doc.GetTitle(),
                ["path"] = doc.GetPathName(),
                ["type"] = type == (int)swDocumentTypes_e.swDocPART ? "part" : type == (int)swDocumentTypes_e.swDocASSEMBLY ? "assembly" : "drawing",
                ["hidden"] = !doc.Visible,
                ["errorCode"] = spec.Error,
                ["warningCode"] = spec.Warning,
            };
        }

        public static Dictionary<string, object> Measure(ISldWorks sw, List<string> warnings, string document) => throw new NotImplementedException();
    }
}
