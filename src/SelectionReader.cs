/*
 * Turns the active document's selection into one dictionary per item, holding an id, a kind, the
 * owning component and, for cylindrical faces and circular edges, an axis. Read asks the selection
 * manager about each item by its 1-based index. PersistId gives either the host's persistent
 * reference or a kind-and-index fallback, and Axis moves a component's axis into the document's
 * coordinates. Each item is read under its own try, so a failure drops only that item and adds a
 * warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace OblaRo.SolidWorks.AddIn
{
    /// <summary>What is selected in the active document, one dictionary an item, with ids that
    /// selection.set takes back.</summary>
    internal static class SelectionReader
    {
        private const double M2Mm = 1000.0;
        /// <summary>
        /// Passed as the mark to every selection call, so items are counted and read whatever mark
        /// they carry.
        /// </summary>
        private const int AnyMark = -1;

        public static List<Dictionary<string, object>> Read(ISldWorks sw, bool withProperties, List<string> warnings)
        {
            var items = new List<Dictionary<string, object>>();
            var doc = sw.IActiveDoc2;
            // No active document gives an empty list rather than an error.
            if (doc == null) return items;
            var selection = doc.SelectionManager;
            if (withProperties && doc is IAssemblyDoc assembly) AssemblyLoad.ResolveLightweight(assembly, warnings);
            int count = selection.GetSelectedObjectCount2(AnyMark);
            for (int i = 1; i <= count; i++)
            {
                try
                {
                    var obj = selection.GetSelectedObject6(i, AnyMark);
                    var kind = Kind(selection.GetSelectedObjectType3(i, AnyMark));
                    var component = selection.GetSelectedObjectsComponent4(i, AnyMark) as IComponent2;
                    // A selected component for which no owning component is reported is used as
                    // its own component.
                    if (component == null && kind == "component") component = obj as IComponent2;
                    var item = new Dictionary<string, object>
                    {
                        ["id"] = PersistId(doc.Extension, obj, kind, i),
                        ["type"] = kind,
                        ["component"] = component?.Name2,
                    };
                    var axis = Axis(obj, component?.Transform2, sw);
                    if (axis != null) item["axis"] = axis;
                    if (withProperties)
                    {
                        // Only an item with no component (a face in a part) reads the active document.
                        var owner = component == null ? doc : component.GetModelDoc2() as IModelDoc2;
                        // A component without a loaded model throws here; the catch below turns
                        // that into a warning and leaves the item out.
                        if (owner == null) throw new InvalidOperationException(component.Name2 + " has no model loaded (suppressed), so its properties were not read");
                        // Properties are read for the component's referenced configuration, or for
                        // the empty name when the item has no component.
                        item["properties"] = BomReader.Properties(owner, component?.ReferencedConfiguration ?? "");
                    }
                    items.Add(item);
                }
                catch (Exception e) { warnings.Add("selection item " + i + ": " + e.Message); }
            }
            return items;
        }

        private static string Kind(int type)
        {
            switch (type)
            {
                case (int)swSelectType_e.swSelFACES: return "face";
                case (int)swSelectType_e.swSelEDGES: return "edge";
                case (int)swSelectType_e.swSelVERTICES: return "vertex";
                case (int)swSelectType_e.swSelCOMPONENTS: return "component";
                case (int)swSelectType_e.swSelBODYFEATURES: return "feature";
                case (int)swSelectType_e.swSelDATUMPLANES: return "plane";
                default: return "other";
            }
        }

        /// <summary>The axis of a cylindrical face or a circular edge, in the document's
        /// coordinates: origin in mm and unit direction. Null for anything else.</summary>
        private static Dictionary<string, object> Axis(object obj, MathTransform placement, ISldWorks sw)
        {
            double[] p = null;
            if (obj is IFace2 face && face.GetSurface() is ISurface surface && surface.IsCylinder())
                p = surface.CylinderParams as double[];
            else if (obj is IEdge edge && edge.IGetCurve() is ICurve curve && curve.IsCircle())
                p = curve.CircleParams as double[];
            if (p == null || p.Length < 6) return null;
            // The first three parameters are taken as the origin and the next three as the
            // direction, both in metres.
            double[] origin = { p[0], p[1], p[2] }, direction = { p[3], p[4], p[5] };
            // Inside an assembly, the component's transform maps both into the assembly's
            // coordinates; an item with no component keeps them unchanged.
            if (placement != null)
            {
                var math = sw.GetMathUtility();
                origin = ((MathPoint)math.CreatePoint(origin).MultiplyTransform(placement)).ArrayData;
                direction = ((MathVector)math.CreateVector(direction).MultiplyTransform(placement)).ArrayData;
            }
            return new Dictionary<string, object>
            {
                ["origin"] = origin.Select(v => Math.Round(v * M2Mm, 4)).ToArray(),
                ["direction"] = direction.Select(v => Math.Round(v, 6)).ToArray(),
            };
        }

        /// <summary>An id that names the object across requests: its persistent reference as
        /// base64 (as geometry references are), or the kind and fallback number where the host
        /// gives none.</summary>
        public static string PersistId(IModelDocExtension extension, object obj, string kind, int fallback)
        {
            try
            {
                // An empty reference or any exception falls through to the fallback, so the third
                // selected face becomes "face-3".
                if (extension?.GetPersistReference3(obj) is byte[] bytes && bytes.Length > 0)
                    return Convert.ToBase64String(bytes);
            }
            catch { }
            return kind + "-" + fallback;
        }
    }
}
