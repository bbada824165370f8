/*
 * Opens part, assembly and drawing files and measures mass properties, reporting host codes and
 * gaps as warnings beside the result. OpenFile fills an open specification from the file's
 * extension and the hidden flag, then returns the host's error and warning codes. Measure reads
 * mass, volume, area and centre of mass from the host's mass-property object, and merges body or
 * component boxes through GeometryReader.Union.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
            // The path is made absolute first, so a relative path resolves against the current
            // directory and error messages name the full path.
            string full = Path.GetFullPath(path);
            if (!File.Exists(full)) throw new FileNotFoundException("no such file: " + full);
            // Upper-casing makes the extension check ignore case, so part.sldprt and PART.SLDPRT
            // both open as parts.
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
            // The warning is recorded before the null check, so it reaches the caller's list even
            // when the open then fails.
            if (spec.Warning != 0)
                warnings.Add("SOLIDWORKS warned while opening " + Path.GetFileName(full) + " (warning code " + spec.Warning + ")");
            if (doc == null)
                throw new InvalidOperationException("SOLIDWORKS could not open " + full + " (error code " + spec.Error + ")");
            return new Dictionary<string, object>
            {
                ["title"] = doc.GetTitle(),
                ["path"] = doc.GetPathName(),
                ["type"] = StateReader.Kind(type),
                ["hidden"] = !doc.Visible,
                ["errorCode"] = spec.Error,
                ["warningCode"] = spec.Warning,
            };
        }

        /// <summary>The named or active document's mass properties: mass (kg), volume (mm³), surface
        /// area (mm²), centre of mass and bounding box (mm), and a part's material.</summary>
        public static Dictionary<string, object> Measure(ISldWorks sw, List<string> warnings, string document)
        {
            const double M2Mm = 1000.0;
            var doc = Modeler.Doc(sw, document);
            var mass = doc.Extension.CreateMassProperty2() as IMassProperty2
                       ?? throw new InvalidOperationException("SOLIDWORKS gave no mass properties for " + doc.GetTitle());
            // Volume and area are scaled by 1e9 and 1e6 from cubic and square metres, so 1e-6 m³
            // gives 1000 mm³. The centre of mass stays null when the host gives no array.
            var result = new Dictionary<string, object>
            {
                ["document"] = StateReader.PathOrTitle(doc),
                ["massKg"] = Json.Finite(Math.Round(mass.Mass, 6)),
                ["volumeMm3"] = Json.Finite(Math.Round(mass.Volume * 1e9, 3)),
                ["surfaceAreaMm2"] = Json.Finite(Math.Round(mass.SurfaceArea * 1e6, 3)),
                ["centreOfMassMm"] = (mass.CenterOfMass as double[])?.Select(v => Math.Round(v * M2Mm, 4)).ToArray(),
            };
            // The box covers the part's solid bodies, or the assembly's visible components.
            var boxes = new List<double[]>();
            if (doc is IPartDoc part)
            {
                foreach (var body in (part.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[] ?? new object[0]).OfType<IBody2>())
                    if (body.GetBodyBox() is double[] b && b.Length >= 6) boxes.Add(b);
                string database;
                // The empty configuration name is passed, and an empty material name is reported
                // as null together with a warning.
                var material = part.GetMaterialPropertyName2("", out database);
                result["material"] = string.IsNullOrEmpty(material) ? null : material;
                if (string.IsNullOrEmpty(material)) warnings.Add("no material is set; the mass uses the default density");
            }
            else if (doc is IAssemblyDoc asm)
                foreach (var c in (asm.GetComponents(false) as object[] ?? new object[0]).OfType<IComponent2>())
                    if (!c.IsSuppressed() && !c.IsHidden(true) && c.GetBox(false, false) is double[] b && b.Length >= 6) boxes.Add(b);
            // Boxes shorter than six values are dropped above. With no box left, Union gives null
            // and so does boxMm; otherwise the six values split into min and max corners in mm.
            var box = GeometryReader.Union(boxes)?.Select(v => Math.Round(v * M2Mm, 4)).ToArray();
            result["boxMm"] = box == null ? null : new Dictionary<string, object> { ["min"] = box.Take(3).ToArray(), ["max"] = box.Skip(3).ToArray() };
            return result;
        }
    }
}
