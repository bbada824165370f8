/*
 * Collects the active part's or assembly's solid geometry for a viewer in one of two modes. In
 * both modes, each visible, unsuppressed component with solid bodies, or else the part itself,
 * becomes an instance with its rotation and translation. In "detail" mode the local AddPart
 * tessellates each distinct part file once into mm triangles and normals. Any other mode leaves
 * parts empty and gives each instance a bounding box instead. The triangle and face counters and
 * the cut flag are shared by every AddPart call, so the limits apply to the whole document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace OblaRo.SolidWorks.AddIn
{
    /// <summary>The active document's shaded geometry for the client's viewer: each part's faces as
    /// triangles in the part's own frame, once per part file, and where each instance is placed.</summary>
    internal static class GeometryReader
    {
        private const double M2Mm = 1000.0;

        /// <summary>The box around boxes (min x, y, z, max x, y, z), or null for none.</summary>
        internal static double[] Union(List<double[]> boxes)
        {
            // Takes the smallest of the first three entries and the largest of the last three, so
            // (0,0,0,1,1,1) and (-1,2,0,0,3,4) give (-1,0,0,1,3,4).
            return boxes.Count == 0 ? null
                : new[] { boxes.Min(b => b[0]), boxes.Min(b => b[1]), boxes.Min(b => b[2]), boxes.Max(b => b[3]), boxes.Max(b => b[4]), boxes.Max(b => b[5]) };
        }

        public static Dictionary<string, object> Read(ISldWorks sw, int maxTriangles, int maxFaces, List<string> warnings,
            string mode, HashSet<string> filter, HashSet<string> skip)
        {
            var doc = sw.IActiveDoc2 ?? throw new InvalidOperationException("no active document");
            bool detail = mode == "detail";
            var parts = new Dictionary<string, object>();
            var instances = new List<object>();
            int triangles = 0, faces = 0;
            bool cut = false;

            // One entry a part file: its faces' triangles and normals in mm, in the part's frame.
            void AddPart(string file, IEnumerable<IBody2> bodies)
            {
                // Keying by file means instances of the same part share one tessellation. Skip
                // matches either the full path or the bare file name, and a skipped part is still
                // recorded so it is not examined again.
                if (!detail || parts.ContainsKey(file)) return;
                if (skip.Contains(file) || skip.Contains(Path.GetFileName(file)))
                {
                    parts[file] = new Dictionary<string, object> { ["skipped"] = true };
                    return;
                }
                var list = new List<object>();
                foreach (var face in bodies.SelectMany(b => (b.GetFaces() as object[]) ?? new object[0]).OfType<IFace2>())
                {
                    var corners = (face.GetTessTriangles(true) as float[]) ?? new float[0];
                    // Each triangle takes nine floats (three corners of x, y, z), so 90 floats
                    // make 10 triangles. With maxTriangles 100 and 95 already used, that face sets
                    // cut. Once cut is set, every later face and part stops at once and keeps what
                    // it had gathered.
                    if (cut || faces + 1 > maxFaces || triangles + corners.Length / 9 > maxTriangles) { cut = true; break; }
                    faces++;
                    triangles += corners.Length / 9;
                    list.Add(new Dictionary<string, object>
                    {
                        ["triangles"] = corners.Select(v => Math.Round(v * M2Mm, 4)).ToArray(),
                        ["normals"] = ((face.GetTessNorms() as float[]) ?? new float[0]).Select(v => Math.Round(v, 4)).ToArray(),
                    });
                }
                parts[file] = new Dictionary<string, object> { ["faces"] = list };
            }

            var extension = doc.Extension;
            if (doc is IAssemblyDoc asm)
            {
                int n = 0;
                foreach (var c in ((asm.GetComponents(false) as object[]) ?? new object[0]).OfType<IComponent2>())
                {
                    // The counter counts every component, suppressed and hidden ones included, so
                    // a component without a persistent reference keeps the same fallback number
                    // whatever the filter.
                    n++;
                    if (c.IsSuppressed() || c.IsHidden(true)) continue;
                    var bodies = ((c.GetBodies3((int)swBodyType_e.swSolidBody, out _) as object[]) ?? new object[0]).OfType<IBody2>().ToList();
                    if (bodies.Count == 0) continue;   // a sub-assembly: its parts are listed themselves
                    var id = SelectionReader.PersistId(extension, c, "component", n);
                    if (filter != null && !filter.Contains(id)) continue;
                    // The transform's first nine values are the rotation and the next three the
                    // translation in metres, scaled here to mm.
                    var placement = (double[])c.Transform2.ArrayData;
                    var item = new Dictionary<string, object>
                    {
                        ["id"] = id,
                        ["name"] = c.Name2,
                        ["file"] = c.GetPathName(),
                        ["rotation"] = placement.Take(9).Select(v => Math.Round(v, 6)).ToArray(),
                        ["translationMm"] = placement.Skip(9).Take(3).Select(v => Math.Round(v * M2Mm, 4)).ToArray(),
                    };
                    // Boxes are added only outside detail mode, which is the mode in which AddPart
                    // returns without tessellating.
                    if (!detail && c.GetBox(false, false) is double[] box) item["boxMm"] = box.Select(v => Math.Round(v * M2Mm, 4)).ToArray();
                    instances.Add(item);
                    AddPart(c.GetPathName(), bodies);
                }
            }
            else if (doc is IPartDoc part)
            {
                var bodies = ((part.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[]) ?? new object[0]).OfType<IBody2>().ToList();
                var file = StateReader.PathOrTitle(doc);
                // A part is its own single instance with no id, an identity rotation and zero
                // translation, so its triangles need no placement.
                var item = new Dictionary<string, object>
                {
                    ["id"] = null, ["name"] = doc.GetTitle(), ["file"] = file,
                    ["rotation"] = new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 }, ["translationMm"] = new double[3],
                };
                if (!detail && Union(bodies.Select(b => b.GetBodyBox() as double[]).Where(b => b != null).ToList()) is double[] box)
                    item["boxMm"] = box.Select(v => Math.Round(v * M2Mm, 4)).ToArray();
                instances.Add(item);
                AddPart(file, bodies);
            }
            else throw new InvalidOperationException(doc.GetTitle() + " is not a part or assembly");

            if (cut) warnings.Add("the geometry was cut at " + triangles + " triangles in " + faces + " faces (maxTriangles " + maxTriangles + ", maxFaces " + maxFaces + ")");
            return new Dictionary<string, object>
            {
                ["document"] = StateReader.PathOrTitle(doc),
                ["mode"] = detail ? "detail" : "boxes",
                ["units"] = "mm",
                ["components"] = instances,
                ["parts"] = parts,
                ["triangles"] = triangles,
                ["faces"] = faces,
                ["truncated"] = cut,
            };
        }
    }
}
