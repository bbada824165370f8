/*
 * Walks the solid bodies of an open part, or of each visible, unsuppressed assembly component, and
 * builds a nested dictionary describing their faces. Extract first gathers one tuple per
 * component, then enumerates each tuple's faces. It maps face boxes, plane normals and cylinder
 * axes into document space through the component transform, and grows a bounding box for the
 * component. Faces under the area threshold or past the per-component cap are counted but not
 * described. Cylinders get a hole flag from IsHole, which works on the surface parameters before
 * they are transformed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace OblaRo.SolidWorks.AddIn {

    // extractDesign: describes a live part or assembly as its components
    // and faces.
    //
    // Inputs: num minFaceArea — omit small faces/holes below this mm²
    //                            (default 4, i.e. 2×2 mm)
    //         num maxFaces    — cap on faces described per component (default 400)
    //         str[] components— assemblies only: limit to these components
    //
    // Every COORDINATE is reported in millimetres (document units);
    // component transforms map local into document space. Faces carry an
    // outward-pointing normal (planes) or an axis + radius (cylinders).
    internal static class DesignExtract
    {
        /// <summary>
        /// Lengths from the geometry calls are divided by this before rounding, so 0.0125 becomes
        /// 12.5.
        /// </summary>
        const double MM = 0.001; // meters -> millimetres

        public static Dictionary<string, object> Extract(ISldWorks sw,
                                                         Dictionary<string, object> p, List<string> warnings)
        {
            var model = Modeler.Doc(sw, Modeler.Str(p, "document"));
            // The defaults apply only when the parameter is absent. The cast truncates maxFaces,
            // so 2.9 becomes 2.
            double minArea = Modeler.OptNum(p, "minFaceArea") ?? 4;
            int maxFaces = (int)(Modeler.OptNum(p, "maxFaces") ?? 400);
            // Names are matched against Name2 case-insensitively. An empty set disables the filter
            // at the check inside the component loop.
            var wanted = new HashSet<string>(Modeler.Strings(p, "components"), StringComparer.OrdinalIgnoreCase);
            MathUtility mu = (MathUtility)sw.GetMathUtility();

            var comps = new List<object>();
            int listedFaces = 0, totalFaces = 0;

            // Each component carries its name, file, body collection, and the
            // placement that maps its local coordinates into document space.
            var items = new List<(string name, string file, IBody2[] bodies, MathTransform xf, IComponent2 comp)>();
            // For a part, the transform and component are null, so Pt and Dir return their input
            // unchanged and no fixed, frame or material keys are written.
            if (model.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY)
            {
                var asm = (IAssemblyDoc)model;
                foreach (IComponent2 c in ((asm.GetComponents(false) as object[]) ?? new object[0]).OfType<IComponent2>())
                {
                    // Suppressed and hidden components are skipped before the name filter is
                    // applied.
                    if (c.IsSuppressed() || c.IsHidden(true)) continue;
                    if (wanted.Count > 0 && !wanted.Contains(c.Name2)) continue;
                    object dummy;
                    // A null result becomes an empty array, so a component without solid bodies is
                    // still listed, with zero faces and a null box.
                    var bodies = ((c.GetBodies3((int)swBodyType_e.swSolidBody, out dummy) as object[]) ?? new object[0])
                                 .OfType<IBody2>().ToArray();
                    items.Add((c.Name2, c.GetPathName(), bodies, c.Transform2, c));
                }
            }
            else if (model is IPartDoc part)
            {
                var bodies = ((part.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[]) ?? new object[0])
                             .OfType<IBody2>().ToArray();
                items.Add((null, model.GetPathName(), bodies, null, null));
            }

            foreach (var it in items)
            {
                // These local functions capture the current tuple, so each component uses its own
                // transform.
                double[] Pt(double[] a)
                {
                    if (it.xf == null) return a;
                    var point = mu.CreatePoint(new double[] { a[0], a[1], a[2] });
                    return ((MathPoint)point.MultiplyTransform(it.xf)).ArrayData;
                }
                double[] Dir(double[] v)
                {
                    if (it.xf == null) return v; // direction cosines: rotation only
                    var vec = mu.CreateVector(new double[] { v[0], v[1], v[2] });
                    return ((MathVector)vec.MultiplyTransform(it.xf)).ArrayData;
                }

                int total = 0;
                var faces = new List<object>();
                // Size of the component overall (document units) while we have
                // the geometry in hand.
                var lo = new double[] { double.MaxValue, double.MaxValue, double.MaxValue };
                var hi = new double[] { double.MinValue, double.MinValue, double.MinValue };

                int faceSmall = 0; // faces dropped below minFaceArea or past maxFaces
                foreach (var body in it.bodies)
                {
                    foreach (IFace2 face in ((body.GetFaces() as object[]) ?? new object[0]).OfType<IFace2>())
                    {
                        total++;
                        // GetBox gives min x,y,z then max x,y,z in component space. All eight
                        // corners are transformed and re-boxed because a rotation mixes axes; a
                        // 90° turn about z moves the x extent into y.
                        double[] b = face.GetBox();
                        var corners = new List<double[]>();
                        foreach (double x in new double[] { b[0], b[3] })
                            foreach (double y in new double[] { b[1], b[4] })
                                foreach (double z in new double[] { b[2], b[5] })
                                    corners.Add(Pt(new double[] { x, y, z }));
                        double[] box = new[]
                        {
                            corners.Min(k => k[0]), corners.Min(k => k[1]), corners.Min(k => k[2]),
                            corners.Max(k => k[0]), corners.Max(k => k[1]), corners.Max(k => k[2]),
                        };
                        // Every face widens the component box, including faces dropped below, so
                        // the box covers the whole component.
                        for (int i = 0; i < 3; i++) { lo[i] = Math.Min(lo[i], box[i]); hi[i] = Math.Max(hi[i], box[i + 3]); }

                        double area = face.GetArea() * 1e6; // m² -> mm²
                        // The area test is checked first, but once faces.Count reaches maxFaces
                        // every later face is counted here, however large it is.
                        if (area < minArea || faces.Count >= maxFaces) { faceSmall++; continue; }

                        var surf = (ISurface)face.GetSurface();
                        var f = new Dictionary<string, object>
                        {
                            ["area"] = Math.Round(area, 2),
                            ["box"] = box.Select(v => Math.Round(v / MM, 3)).ToArray(),
                        };
                        if (surf.IsPlane())
                        {
                            f["t"] = "plane";
                            // Normals are unitless, so they are only rotated and rounded, not
                            // divided by MM.
                            double[] n = Dir((double[])face.Normal);
                            f["n"] = n.Select(v => Math.Round(v, 4)).ToArray();
                        }
                        else if (surf.IsCylinder())
                        {
                            // As used here, indices 0–2 are a point on the axis, 3–5 the axis
                            // direction and 6 the radius.
                            double[] cp = (double[])surf.CylinderParams;
                            double[] axis = Dir(new[] { cp[3], cp[4], cp[5] });
                            f["t"] = "cyl";
                            f["axis"] = axis.Select(v => Math.Round(v, 4)).ToArray();
                            f["r"] = Math.Round(cp[6] / MM, 4);
                            f["at"] = Pt(new[] { cp[0], cp[1], cp[2] }).Select(v => Math.Round(v / MM, 3)).ToArray();
                            // IsHole receives untransformed parameters. Its normal and offset
                            // vectors are in the same frame, so the sign it tests does not depend
                            // on the placement.
                            f["hole"] = IsHole(face, surf, cp);
                        }
                        else if (surf.IsCone()) f["t"] = "cone";
                        else if (surf.IsSphere()) f["t"] = "sphere";
                        else if (surf.IsTorus()) f["t"] = "torus";
                        else f["t"] = "other";
                        faces.Add(f);
                    }
                }
                // Document-level totals sum all components, including faces that were dropped.
                totalFaces += total;
                listedFaces += faces.Count;

                // The box stays null when the component has no faces, so the MaxValue/MinValue
                // seeds are never reported.
                var c = new Dictionary<string, object>
                {
                    ["name"] = it.name,
                    ["file"] = string.IsNullOrEmpty(it.file) ? null : Path.GetFileName(it.file),
                    ["bodies"] = it.bodies.Length,
                    ["faces_total"] = total,
                    ["faces_small"] = faceSmall,
                    ["box"] = total > 0 ? lo.Concat(hi).Select(v => Math.Round(v / MM, 3)).ToArray() : null,
                    ["faces"] = faces,
                };
                if (it.comp != null)
                {
                    // If IsFixed throws, fixed is stored as null rather than failing the whole
                    // extraction.
                    try { c["fixed"] = it.comp.IsFixed(); } catch { c["fixed"] = null; }
                    // Entries 0–8 are reported as the x, y and z axis rows, and entries 9–11 as
                    // the origin, which is converted to millimetres.
                    double[] a = it.xf?.ArrayData as double[];
                    if (a != null && a.Length >= 12)
                        c["frame"] = new Dictionary<string, object>
                        {
                            ["origin"] = new[] { Math.Round(a[9] / MM, 3), Math.Round(a[10] / MM, 3), Math.Round(a[11] / MM, 3) },
                            ["x"] = new[] { Math.Round(a[0], 4), Math.Round(a[1], 4), Math.Round(a[2], 4) },
                            ["y"] = new[] { Math.Round(a[3], 4), Math.Round(a[4], 4), Math.Round(a[5], 4) },
                            ["z"] = new[] { Math.Round(a[6], 4), Math.Round(a[7], 4), Math.Round(a[8], 4) },
                        };
                    try
                    {
                        // Material is read only when the component's model is a part. A null
                        // configuration becomes "". Any exception leaves the material key absent.
                        var componentModel = it.comp.GetModelDoc2() as IModelDoc2;
                        string db;
                        if (componentModel is IPartDoc componentPart)
                            c["material"] = componentPart.GetMaterialPropertyName2(it.comp.ReferencedConfiguration ?? "", out db);
                    }
                    catch { /* material not available */ }
                }
                comps.Add(c);
            }

            // Any document that is not an assembly is labelled part.
            return new Dictionary<string, object>
            {
                ["document"] = model.GetTitle(),
                ["path"] = model.GetPathName(),
                ["kind"] = model.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY ? "assembly" : "part",
                ["units"] = "mm, document coordinates",
                ["components"] = comps,
                ["faces_total"] = totalFaces,
                ["faces_listed"] = listedFaces,
                ["min_face_area_mm2"] = minArea,
            };
        }

        // Direction test on a cylindrical face: compares the face normal (flipped
        // if the face sense is reversed) at a mid-face point with the direction
        // from the cylinder's axis to that point. No sizes are involved.
        // null = unknown.
        static bool? IsHole(IFace2 f, ISurface s, double[] cp)
        {
            // Any exception from the geometry calls yields null, which callers store as an unknown
            // hole flag.
            try
            {
                double[] uv = (double[])f.GetUVBounds();
                // The parameter-space midpoint of the face's UV bounds is the sample; the first
                // three values of the result are used as its position.
                double[] ev = (double[])s.Evaluate((uv[0] + uv[1]) / 2, (uv[2] + uv[3]) / 2, 0, 0);
                // The first three values returned here are taken as the surface normal at that
                // point.
                double[] ev2 = (double[])s.EvaluateAtPoint(ev[0], ev[1], ev[2]);
                var n = new double[] { ev2[0], ev2[1], ev2[2] };
                // When the face runs against the surface sense, the normal is negated so it
                // matches the face's own orientation.
                if (!f.FaceInSurfaceSense())
                    n = n.Select(v => -v).ToArray();
                var P = new[] { cp[0], cp[1], cp[2] };
                var ax = new[] { cp[3], cp[4], cp[5] };
                var d = new[] { ev[0] - P[0], ev[1] - P[1], ev[2] - P[2] };
                // t is the offset's length along the axis, which assumes the axis is unit length;
                // subtracting t·axis leaves the perpendicular offset from the axis.
                double t = d[0] * ax[0] + d[1] * ax[1] + d[2] * ax[2];
                var r = new[] { d[0] - t * ax[0], d[1] - t * ax[1], d[2] - t * ax[2] }; // axis → point
                // Example: axis z through the origin, sample (0.005, 0, 0.01). Then t = 0.01 and r
                // = (0.005, 0, 0). A normal of (−1, 0, 0) gives dot −0.005, so the face is a hole.
                double dot = n[0] * r[0] + n[1] * r[1] + n[2] * r[2];
                // A hole's face normal points towards the axis, so the dot product is negative. A
                // zero dot product returns false.
                return dot < 0;
            }
            catch { return null; }
        }
    }
}
