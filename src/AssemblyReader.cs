using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace OblaRo.SolidWorks.AddIn
{
    /// What an assembly contains and the relations between its parts:
    /// a tree of components with where each one sits, and the mates
    /// with their entities and limits. Also sets mate limits, finds
    /// collisions and sweeps joints and mate values, putting the model
    /// back afterwards.
    internal static class AssemblyReader
    {
        private const int MaxComponents = 3000;
        private const int MaxMates = 4000;
        private const double M2Mm = 1000;
        private const double MinInterferenceMm3 = 0.001;
        private const int MaxInterferencePairs = 20000;
        // Drag operator settings used to turn a component.
        private const int DragTransformRotation = 1;
        private const int DragSolveMode = 2;

        // When on, sweeps repaint and hold every step for ShowHoldMs so the
        // motion can be watched.
        public static bool ShowMotion;
        public const int ShowHoldMs = 80;

        public static Dictionary<string, object> Read(ISldWorks sw, List<string> warnings)
        {
            var result = new Dictionary<string, object>
            {
                ["document"] = null,
                ["documentType"] = "none",
                ["components"] = new List<object>(),
                ["mates"] = new List<object>(),
                ["studies"] = new List<object>(),
            };
            var doc = (ModelDoc2)sw.IActiveDoc2;
            if (doc == null) return result;

            var path = doc.GetPathName();
            result["document"] = string.IsNullOrEmpty(path) ? doc.GetTitle() : path;
            if (doc.GetType() != (int)swDocumentTypes_e.swDocASSEMBLY)
            {
                result["documentType"] = doc.GetType() == (int)swDocumentTypes_e.swDocPART ? "part" : "drawing";
                warnings.Add("this document is not an assembly");
                return result;
            }
            result["documentType"] = "assembly";
            var assembly = (AssemblyDoc)doc;
            var extension = doc.Extension;

            // Lightweight components are resolved before the tree is read.
            result["lightweightResolved"] = AssemblyLoad.ResolveLightweight(assembly, warnings);

            var into = (List<object>)result["components"];
            // GetComponents(true) lists only top-level components; AddComponent reaches the
            // children through GetChildren.
            var tree = (assembly.GetComponents(true) as object[]) ?? new object[0];
            int count = 0;
            // count is passed by ref, so MaxComponents caps the whole tree rather than each
            // branch. Once it is reached, every remaining call returns at once.
            foreach (var root in tree) AddComponent(extension, root as Component2, null, 0, into, ref count, warnings);
            result["componentCount"] = into.Count;

            // What SOLIDWORKS itself reports as wrong, per open document, so
            // a sub-part is not blamed on the assembly.
            var rebuildErrors = new List<object>();
            // This covers every open document, not only those in this assembly. A document whose
            // check throws is left out without a warning.
            object[] openDocs = sw.GetDocuments() as object[] ?? new object[0];
            foreach (var o in openDocs)
            {
                var d = o as ModelDoc2;
                if (d == null) continue;
                try
                {
                    int n = d.Extension.GetWhatsWrongCount();
                    if (n <= 0) continue;
                    string name = string.IsNullOrEmpty(d.GetPathName()) ? d.GetTitle() : d.GetPathName();
                    rebuildErrors.Add(new Dictionary<string, object>
                    {
                        ["document"] = name,
                        ["count"] = n,
                    });
                }
                catch { }
            }
            result["rebuildErrors"] = rebuildErrors;

            var mates = (List<object>)result["mates"];
            ReadMates(doc, "", 0, mates, warnings);
            result["mateCount"] = mates.Count;
            result["studies"] = MotionStudies(doc, warnings);
            return result;
        }

        private static void AddComponent(IModelDocExtension extension, Component2 component, string parent, int depth,
            List<object> into, ref int count, List<string> warnings)
        {
            if (component == null || count >= MaxComponents) return;
            count++;
            var name = component.Name2;
            var children = component.GetChildren() as object[];
            // A component with children, or one whose file ends in .sldasm, counts as a
            // sub-assembly, even if it has no children loaded.
            bool subAssembly = (children != null && children.Length > 0)
                || (Safe(() => component.GetPathName()) ?? "").EndsWith(".sldasm", StringComparison.OrdinalIgnoreCase);
            var item = new Dictionary<string, object>
            {
                ["id"] = SelectionReader.PersistId(extension, component, "component", count),
                ["name"] = name,
                ["parent"] = parent,
                ["depth"] = depth,
                ["path"] = Safe(() => component.GetPathName()),
                ["configuration"] = Safe(() => component.ReferencedConfiguration),
                ["suppressed"] = SafeBool(() => component.IsSuppressed()),
                ["hidden"] = SafeBool(() => component.IsHidden(true)),
                ["fixed"] = SafeBool(() => component.IsFixed()),
                ["subAssembly"] = subAssembly,
                ["constrained"] = Constrained(component),
            };
            try
            {
                // MathTransform ArrayData in assembly coordinates (m): the
                // rotation in slots 0..8, the translation in 9..11, the scale
                // in 12.
                if (component.Transform2 is MathTransform placement
                    && placement.ArrayData is double[] raw && raw.Length >= 13)
                {
                    // Rotation is unitless and rounded to 6 places. Translation goes from metres
                    // to mm at 3 places, so 0.0123456 m becomes 12.346 mm.
                    item["rotation"] = raw.Take(9).Select(v => Math.Round(v, 6)).ToArray();
                    item["translation"] = new[] { Math.Round(raw[9] * M2Mm, 3), Math.Round(raw[10] * M2Mm, 3), Math.Round(raw[11] * M2Mm, 3) };
                    item["scale"] = Math.Round(raw[12], 6);
                }
            }
            catch (Exception e) { warnings.Add(name + " transform: " + e.Message); }
            try
            {
                if (component.GetBox(false, false) is double[] box && box.Length >= 6)
                    item["bbox"] = box.Take(6).Select(v => Math.Round(v * M2Mm, 3)).ToArray();
            }
            catch (Exception e) { warnings.Add(name + " box: " + e.Message); }
            into.Add(item);
            if (children != null)
                foreach (var child in children)
                    AddComponent(extension, child as Component2, name, depth + 1, into, ref count, warnings);
        }

        private static string Constrained(Component2 component)
        {
            try
            {
                var status = (swConstrainedStatus_e)component.GetConstrainedStatus();
                // The enum name is stripped of "sw" and "Constrained" and lowercased; for example,
                // swUnderConstrained becomes "under".
                return status.ToString().Replace("sw", "").Replace("Constrained", "").ToLowerInvariant();
            }
            catch { return "unknown"; }
        }

        private static void ReadMates(ModelDoc2 doc, string prefix, int depth, List<object> into, List<string> warnings)
        {
            // Mates this document stores itself: conventionally at the top,
            // in a "Mates" folder; conventions are not guarantees, so the
            // whole feature tree is searched for mate folders.
            var feature = (Feature)doc.FirstFeature();
            // The guard caps the walk at 20000 features. into is shared through the recursion, so
            // MaxMates caps the total over every document.
            int guard = 0;
            while (feature != null && guard++ < 20000 && into.Count < MaxMates)
            {
                if ((Safe(() => feature.GetTypeName2()) ?? "") == "MateGroup")
                {
                    var sub = (Feature)feature.GetFirstSubFeature();
                    while (sub != null && into.Count < MaxMates)
                    {
                        try { AddMate(sub, prefix, into, warnings); }
                        catch (Exception e) { warnings.Add("mate " + prefix + Safe(() => sub.Name) + ": " + e.Message); }
                        sub = (Feature)sub.GetNextSubFeature();
                    }
                }
                feature = (Feature)feature.GetNextFeature();
            }
            // A sub-assembly stores its own mates in its document; named
            // with its path so the answer says where a mate lives.
            if (depth >= 3) return;
            var assembly = doc as AssemblyDoc;
            // Only this document's top-level components are taken; deeper ones are reached through
            // their own document's ReadMates.
            var subs = assembly?.GetComponents(true) as object[];
            if (subs == null) return;
            foreach (var o in subs) ReadSubAssemblyMates(o as Component2, prefix, depth, into, warnings);
        }

        /// Mates a sub-assembly stores in its own document, named with the
        /// path the component's child components hang under.
        private static void ReadSubAssemblyMates(Component2 component, string prefix, int depth,
            List<object> into, List<string> warnings)
        {
            if (component == null || SafeBool(() => component.IsSuppressed())) return;
            var child = component.GetModelDoc2() as ModelDoc2;
            // Parts hold no mates, so only assembly documents are read.
            if (child == null || child.GetType() != (int)swDocumentTypes_e.swDocASSEMBLY) return;
            // Prefixes nest. "Sub-1/" becomes "Sub-1/Inner-1/", and scope is that with the
            // trailing slash trimmed.
            ReadMates(child, prefix + component.Name2 + "/", depth + 1, into, warnings);
        }

        private static void AddMate(Feature feature, string prefix, List<object> into, List<string> warnings)
        {
            var type = feature.GetTypeName2();
            if (type == "MateInPlace")
            {
                into.Add(new Dictionary<string, object>
                {
                    ["name"] = prefix + feature.Name,
                    ["type"] = "inplace",
                    ["alignment"] = "closest",
                    ["suppressed"] = SafeBool(() => feature.IsSuppressed()),
                    ["scope"] = prefix.TrimEnd('/'),
                    ["entities"] = new List<object>(),
                });
                return;
            }
            var mate = feature.GetSpecificFeature2() as IMate2;
            // A sub-feature with no IMate2 is left out without a warning.
            if (mate == null) return;
            // swMateType_e and swMateAlign_e names carry the enum's own
            // prefix; strip it so the values read as the words SOLIDWORKS uses.
            var item = new Dictionary<string, object>
            {
                ["name"] = prefix + feature.Name,
                ["type"] = Enum.GetName(typeof(swMateType_e), mate.Type)?.Replace("swMate", "").ToLowerInvariant() ?? mate.Type.ToString(),
                ["alignment"] = (Enum.GetName(typeof(swMateAlign_e), mate.Alignment)
                    ?? mate.Alignment.ToString()).Replace("swMateAlign", "").Replace("swAlign", "").ToLowerInvariant().Replace("none", "closest"),
                ["suppressed"] = SafeBool(() => feature.IsSuppressed()),
                ["scope"] = prefix.TrimEnd('/'),
            };
            // Error state the quick text does not show: the error code and
            // whether it is only a warning.
            try { item["errorCode"] = feature.GetErrorCode2(out bool w); item["warning"] = w; }
            catch { }
            var entities = new List<object>();
            int n = mate.GetMateEntityCount();
            for (int i = 0; i < n; i++)
            {
                try
                {
                    var entity = mate.MateEntity(i);
                    var component = entity.ReferenceComponent;
                    var e = new Dictionary<string, object>
                    {
                        ["component"] = component == null ? null : prefix + component.Name2,
                        ["entity"] = Enum.GetName(typeof(swMateEntity2ReferenceType_e), entity.ReferenceType)?.Replace("swMateEntity2ReferenceType_", "").ToLowerInvariant() ?? entity.ReferenceType.ToString(),
                    };
                    // Entity params: an origin (three metres) and, for an
                    // axis or line, a direction. Kept in millimetres /
                    // unit vectors.
                    if (entity.EntityParams is double[] p)
                    {
                        if (p.Length >= 3) e["origin"] = p.Take(3).Select(v => Math.Round(v * M2Mm, 3)).ToArray();
                        if (p.Length >= 6) e["direction"] = p.Skip(3).Take(3).Select(v => Math.Round(v, 5)).ToArray();
                        if (p.Length >= 7) e["radius"] = Math.Round(p[6] * M2Mm, 3);
                    }
                    entities.Add(e);
                }
                catch (Exception e) { warnings.Add(feature.Name + " entity " + i + ": " + e.Message); }
            }
            item["entities"] = entities;

            // The value the mate drives. System values are radians for
            // angles and metres for distances; shown here in degrees and
            // millimetres, the same convention the component translations use.
            try
            {
                if (feature.GetFirstDisplayDimension() is IDisplayDimension dd)
                {
                    var dim = (IDimension)dd.GetDimension2(0);
                    var isAngle = dim.GetType() == ModelReader.AngleDimensionType;
                    // GetSystemValue3 returns an array; only the first entry, this configuration's
                    // value, is used.
                    if (dim.GetSystemValue3((int)swInConfigurationOpts_e.swThisConfiguration, null) is double[] v && v.Length > 0)
                    {
                        // For example, 0.5236 rad is shown as 30 deg and 0.012 m as 12 mm.
                        item["value"] = Json.Finite(isAngle ? v[0] * 180.0 / Math.PI : v[0] * M2Mm);
                        item["unit"] = isAngle ? "deg" : "mm";
                    }
                }
            }
            catch { }
            // Advanced-mate limits, when the definition is an advanced
            // distance or angle mate.
            try
            {
                if (LimitOf(feature.GetDefinition()) is Dictionary<string, object> limit)
                    item["limit"] = limit;
            }
            catch { }
            into.Add(item);
        }

        /// Limits of a distance or angle mate whose advanced mode is on, in
        /// millimetres (or degrees for an angle), from its definition.
        private static Dictionary<string, object> LimitOf(object definition)
        {
            if (definition is IDistanceMateFeatureData dist && dist.IsAdvancedMate)
                return new Dictionary<string, object>
                {
                    ["min"] = Json.Finite(dist.MinimumDistance * M2Mm),
                    ["max"] = Json.Finite(dist.MaximumDistance * M2Mm),
                };
            if (definition is IAngleMateFeatureData angle && angle.IsAdvancedMate)
                return new Dictionary<string, object>
                {
                    ["min"] = Json.Finite(angle.MinimumAngle * 180.0 / Math.PI),
                    ["max"] = Json.Finite(angle.MaximumAngle * 180.0 / Math.PI),
                };
            return null;
        }

        /// Turning a mate into an advanced mate with new minimum and maximum
        /// limits. Throws if the active document is not an assembly, the mate
        /// is not a distance or angle mate, the mate cannot carry limits, or
        /// SOLIDWORKS refuses the new definition. warnings is for reads that
        /// fail afterwards; the caller decides what they mean.
        public static Dictionary<string, object> SetMateLimit(ISldWorks sw, string mateName,
            double min, double max, List<string> warnings)
        {
            var doc = (ModelDoc2)sw.IActiveDoc2
                ?? throw new InvalidOperationException("no active document");
            if (doc.GetType() != (int)swDocumentTypes_e.swDocASSEMBLY)
                throw new InvalidOperationException("the active document is not an assembly");
            // Written as !(max > min) so that equal limits and a NaN on either side are both
            // rejected, since any comparison with NaN is false.
            if (!(max > min))
                throw new ArgumentException("max must be greater than min");

            // Only mates in this document's own mate folders are searched. A sub-assembly mate
            // listed by Read as "Sub-1/Distance1" is not found here.
            var feature = FindMate(doc, mateName)
                ?? throw new InvalidOperationException("no mate named " + mateName + " at the top level of the assembly");
            var definition = feature.GetDefinition();
            string unit;
            bool modified;
            if (definition is IDistanceMateFeatureData distance)
            {
                unit = "mm";
                distance.IsAdvancedMate = true;
                // Limits arrive in mm and are stored in metres, for example 10 mm as 0.01.
                distance.MinimumDistance = min / M2Mm;
                distance.MaximumDistance = max / M2Mm;
                modified = feature.ModifyDefinition(distance, doc, null);
            }
            else if (definition is IAngleMateFeatureData angle)
            {
                unit = "deg";
                angle.IsAdvancedMate = true;
                // Degrees are stored as radians, for example 90 as π/2.
                angle.MinimumAngle = min * Math.PI / 180.0;
                angle.MaximumAngle = max * Math.PI / 180.0;
                modified = feature.ModifyDefinition(angle, doc, null);
            }
            else
                throw new InvalidOperationException(mateName + " is not a distance or angle mate ("
                    + (Safe(() => feature.GetTypeName2()) ?? "unknown type") + "), so it cannot carry limits");
            // A refused definition throws before any rebuild, so nothing else in the document has
            // been touched.
            if (!modified) throw new InvalidOperationException(
                "SOLIDWORKS refused the new definition of " + mateName + " (ModifyDefinition returned false); the mate is unchanged");
            // The rebuild result is reported, not checked; a failed rebuild still returns
            // normally.
            bool rebuilt = doc.EditRebuild3();

            var readAfter = new List<object>();
            var again = FindMate(doc, mateName);
            if (again != null) AddMate(again, "", readAfter, warnings);
            else warnings.Add(mateName + " could not be read back after the change");

            return new Dictionary<string, object>
            {
                ["mate"] = mateName,
                ["unit"] = unit,
                // What was asked for, in millimetres or degrees, so the
                // caller can check the reading above against it.
                ["requested"] = new Dictionary<string, object> { ["min"] = min, ["max"] = max },
                ["modified"] = modified,
                ["rebuilt"] = rebuilt,
                ["mateAfter"] = readAfter.Count > 0 ? readAfter[0] : null,
            };
        }

        /// Motion studies stored in the document, by name only. Reached by
        /// late binding on the Extension object.
        private static List<object> MotionStudies(ModelDoc2 doc, List<string> warnings)
        {
            var list = new List<object>();
            try
            {
                object ext = doc.Extension;
                const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.InvokeMethod;
                // A missing member throws from InvokeMember and ends in the catch below as a
                // warning with an empty list.
                object studyManager = ext.GetType().InvokeMember("GetMotionStudyManager", flags, null, ext, null);
                if (studyManager == null) return list;
                // A names array of any type other than string[] gives null here, and so an empty
                // list.
                string[] names = studyManager.GetType().InvokeMember("GetMotionStudyNames", flags, null, studyManager, null) as string[];
                if (names == null) return list;
                foreach (var n in names) list.Add(new Dictionary<string, object> { ["name"] = n });
            }
            catch (Exception e) { warnings.Add("motion studies could not be listed: " + e.Message); }
            return list;
        }

        // ---------------------------------------------------------------
        // Collisions
        // ---------------------------------------------------------------

        /// Collisions between components, found either by SOLIDWORKS's own
        /// interference detection ("manager") or from the component bodies
        /// ("bodies").
        public static Dictionary<string, object> Interference(ISldWorks sw, List<string> warnings,
            string method = "manager")
        {
            var doc = (ModelDoc2)sw.IActiveDoc2 ?? throw new InvalidOperationException("no active document");
            if (doc.GetType() != (int)swDocumentTypes_e.swDocASSEMBLY) throw new InvalidOperationException("the active document is not an assembly");
            var asm = (AssemblyDoc)doc;
            // "bodies" is the body path below; anything else is SOLIDWORKS's
            // interference detection.
            var items = method == "bodies" ? BodyInterference(asm, warnings, null)
                : DetectInterference(asm, warnings);
            return new Dictionary<string, object>
            {
                ["interferences"] = items,
                ["method"] = method == "bodies" ? "bodies" : "manager",
            };
        }

        private sealed class CompBodies
        {
            public Component2 Component;
            public string Name = "";
            public double[] Box = new double[6];  // minx,miny,minz,maxx,maxy,maxz in metres
            public List<Body2> World;              // the component's solid bodies in document space
        }

        /// Interference computed from the bodies themselves: every pair of
        /// visible, unsuppressed part components whose boxes overlap has its
        /// bodies intersected. With involving, only pairs that contain one of
        /// those components are checked.
        public static List<object> BodyInterference(AssemblyDoc asm, List<string> warnings,
            ISet<string> involving)
        {
            var items = new List<object>();
            var comps = new List<CompBodies>();
            foreach (var o in (asm.GetComponents(false) as object[]) ?? new object[0])
            {
                var c = o as Component2;
                if (c == null) continue;
                bool kept = false;
                try
                {
                    // Only visible, unsuppressed components whose document is a part are
                    // kept. Since every level is listed, the parts inside sub-assemblies are
                    // checked rather than the sub-assemblies themselves.
                    if (!SafeBool(() => c.IsSuppressed()) && c.Visible != 0
                        && (c.GetModelDoc2() as ModelDoc2) is ModelDoc2 m && m.GetType() == (int)swDocumentTypes_e.swDocPART
                        && c.GetBox(false, false) is double[] box && box.Length >= 6)
                    {
                        comps.Add(new CompBodies { Component = c, Name = c.Name2, Box = box });
                        kept = true;
                    }
                }
                catch (Exception e) { warnings.Add("interference (bodies): skipped a component: " + e.Message); }
                // Components not kept are released here; kept ones are released with their bodies
                // in the finally block.
                if (!kept) Release(c);
            }

            int pairsChecked = 0, failures = 0;
            try
            {
                // Each unordered pair is taken once (j > i). For example, 300 components give
                // 44,850 pairs before the box test.
                for (int i = 0; i < comps.Count; i++)
                    for (int j = i + 1; j < comps.Count; j++)
                    {
                        var a = comps[i];
                        var b = comps[j];
                        // Only the pairs the caller asked about.
                        if (involving != null && !involving.Contains(a.Name) && !involving.Contains(b.Name))
                            continue;
                        if (!BoxesOverlap(a.Box, b.Box)) continue;
                        // A ceiling on the pairs checked: the pass is
                        // quadratic in the component count.
                        if (++pairsChecked > MaxInterferencePairs)
                        {
                            // Only pairs that pass the box test count toward MaxInterferencePairs.
                            // The return still runs the finally block below, so the bodies are
                            // released.
                            warnings.Add("interference (bodies): stopped after " + MaxInterferencePairs + " pairs");
                            return items;
                        }
                        try
                        {
                            // Bodies are cached in CompBodies.World, so a component in many pairs
                            // is copied and placed only once per call.
                            var o = Overlap(Bodies(a, warnings), Bodies(b, warnings));
                            double vol = o.Volume;
                            // Volume is in mm3, and 0.001 mm3 is a cube 0.1 mm on a side. At or
                            // below that, the pair is not listed.
                            if (vol <= MinInterferenceMm3) continue;
                            items.Add(new Dictionary<string, object>
                            {
                                ["components"] = new List<string> { a.Name, b.Name },
                                ["volume"] = Json.Finite(vol),
                                ["unit"] = "mm3",
                                ["possible"] = false,
                                ["centroid"] = o.Centroid,
                                ["extent"] = o.Extent,
                            });
                            // At most 200 entries are returned. A further failed pair is only
                            // counted, and after five failures the total is added once below.
                            if (items.Count >= 200) { warnings.Add("interference list cut at 200 entries"); return items; }
                        }
                        catch (Exception e) { if (++failures <= 5) warnings.Add("interference (bodies): " + a.Name + " / " + b.Name + ": " + e.Message); }
                    }
            }
            finally
            {
                foreach (var c in comps)
                {
                    if (c.World != null)
                        foreach (var b in c.World) Release(b);
                    Release(c.Component);
                }
            }
            if (failures > 5) warnings.Add("interference (bodies): " + failures + " pairs could not be checked");
            return items;
        }

        /// <summary>
        /// Boxes are minx, miny, minz, maxx, maxy, maxz. Boxes that only touch at a face count as
        /// overlapping.
        /// </summary>
        private static bool BoxesOverlap(double[] a, double[] b) =>
            a[0] <= b[3] && b[0] <= a[3] && a[1] <= b[4] && b[1] <= a[4] && a[2] <= b[5] && b[2] <= a[5];

        /// The component's solid bodies brought into document space.
        /// Each body is copied (the copy belongs to the caller and is
        /// released) and ApplyTransform moves the copy without touching the
        /// component's own body.
        private static List<Body2> Bodies(CompBodies c, List<string> warnings)
        {
            if (c.World != null) return c.World;
            c.World = new List<Body2>();
            var comp = c.Component;
            if (comp == null) return c.World;
            object types;
            var bodies = comp.GetBodies3((int)swBodyType_e.swSolidBody, out types) as object[];
            if (bodies == null) return c.World;
            var placement = comp.Transform2;
            try
            {
                foreach (var o in bodies)
                {
                    var body = o as Body2;
                    if (body != null)
                    {
                        var world = body.Copy() as Body2;
                        // A copy that cannot be placed is released and reported, and the component
                        // keeps whatever bodies were placed before it.
                        if (world != null && placement is MathTransform t && world.ApplyTransform(t))
                            c.World.Add(world);
                        else if (world != null)
                        {
                            Release(world);
                            warnings.Add("interference (bodies): could not place a body of " + c.Name);
                        }
                    }
                    // The component's own body reference is released once its copy exists.
                    Release(o);
                }
            }
            finally { Release(placement); }
            return c.World;
        }

        private sealed class OverlapResult
        {
            public double Volume;       // mm3
            public double[] Centroid;   // mm, null when the volume is zero
            public double[] Extent;     // mm
        }

        /// Common volume of two lists of world-placed bodies: copies of each
        /// pair are intersected (the inputs are not modified), and the
        /// volumes, centroids and boxes of the results are summed.
        /// Every returned body is released; the inputs stay with the caller.
        private static OverlapResult Overlap(List<Body2> a, List<Body2> b)
        {
            var r = new OverlapResult();
            double inf = double.MaxValue;
            double wx = 0, wy = 0, wz = 0;
            // Bounds start inverted so the first box taken sets them. bounds[0] < inf below means
            // at least one piece had a box.
            double[] bounds = { inf, inf, inf, -inf, -inf, -inf };
            foreach (var x in a)
                foreach (var y in b)
                {
                    var pa = x.Copy() as Body2;
                    var pb = y.Copy() as Body2;
                    // If either copy failed, both are released and the pair adds nothing.
                    if (pa == null || pb == null) { Release(pa); Release(pb); continue; }
                    int error;
                    // The intersection runs on copies and may return several bodies. Each one is
                    // summed and then released.
                    if (pa.Operations2((int)swBodyOperationType_e.SWBODYINTERSECT, pb, out error) is object[] l)
                        foreach (var o in l)
                        {
                            var p = o as Body2;
                            if (p != null && p.GetMassProperties(1.0) is double[] mp && mp.Length >= 4)
                            {
                                // GetMassProperties with density 1 gives the centre in slots 0..2
                                // and the volume in m3 in slot 3. 1e-9 m3 is 1 mm3.
                                double vol = mp[3] * 1e9;  // m3 -> mm3
                                r.Volume += vol;
                                // The centroid is weighted by volume. For example, 2 mm3 at x = 0
                                // and 6 mm3 at x = 4 give x = (0 + 24) / 8 = 3.
                                wx += mp[0] * M2Mm * vol; wy += mp[1] * M2Mm * vol; wz += mp[2] * M2Mm * vol;
                                if (p.GetBodyBox() is double[] box && box.Length >= 6)
                                    for (int i = 0; i < 3; i++)
                                    {
                                        bounds[i] = Math.Min(bounds[i], box[i] * M2Mm);
                                        bounds[i + 3] = Math.Max(bounds[i + 3], box[i + 3] * M2Mm);
                                    }
                            }
                            Release(o);
                        }
                    Release(pa);
                    Release(pb);
                }
            if (r.Volume > 0)
            {
                r.Centroid = new[] { Math.Round(wx / r.Volume, 2), Math.Round(wy / r.Volume, 2), Math.Round(wz / r.Volume, 2) };
                // Extent is the size of the combined box in mm, not its position.
                if (bounds[0] < inf)
                    r.Extent = new[] { Math.Round(bounds[3] - bounds[0], 2), Math.Round(bounds[4] - bounds[1], 2), Math.Round(bounds[5] - bounds[2], 2) };
            }
            return r;
        }

        private static double[] BodyCentroid(IInterference interference)
        {
            try
            {
                if (interference.GetInterferenceBody() is Body2 b && b.GetMassProperties(1.0) is double[] p && p.Length >= 3)
                    return new[] { Math.Round(p[0] * M2Mm, 2), Math.Round(p[1] * M2Mm, 2), Math.Round(p[2] * M2Mm, 2) };
            }
            catch { /* volume is still reported without a position */ }
            return null;
        }

        private static List<object> DetectInterference(AssemblyDoc asm, List<string> warnings)
        {
            var items = new List<object>();
            var mgr = asm.InterferenceDetectionManager;
            try
            {
                // Faces that only touch are not reported as interference.
                mgr.TreatCoincidenceAsInterference = false;
                // Components inside sub-assemblies are checked individually rather than each
                // sub-assembly as one block.
                mgr.TreatSubAssembliesAsComponents = false;
                // Bodies of the same multibody part are also checked against each other.
                mgr.IncludeMultibodyPartInterferences = true;
                mgr.MakeInterferingPartsTransparent = false;
                mgr.CreateFastenersFolder = false;
                mgr.IgnoreHiddenBodies = true;
                mgr.ShowIgnoredInterferences = false;
                mgr.UseTransform = false;

                object[] found = mgr.GetInterferences() as object[];
                if (found != null)
                    foreach (var o in found)
                    {
                        var interference = o as IInterference;
                        if (interference == null) continue;
                        // Once the list is cut, the remaining interferences
                        // are released rather than walked for their
                        // components.
                        if (items.Count >= 200)
                        {
                            // Once 200 entries are kept, the rest are released without reading
                            // their components, so the warning below is added only once.
                            Release(interference);
                            continue;
                        }
                        var pair = new List<string>();
                        if (interference.Components is object[] components)
                            foreach (var c in components)
                            {
                                if (c is Component2 component) pair.Add(component.Name2);
                                Release(c);
                            }
                        items.Add(new Dictionary<string, object>
                        {
                            ["components"] = pair,
                            ["volume"] = Json.Finite(interference.Volume * 1e9), // m3 -> mm3
                            ["unit"] = "mm3",
                            ["possible"] = SafeBool(() => interference.IsPossibleInterference),
                            ["fastener"] = SafeBool(() => interference.IsFastener),
                            ["centroid"] = BodyCentroid(interference),
                        });
                        Release(interference);
                        if (items.Count >= 200) warnings.Add("interference list cut at 200 entries");
                    }
            }
            finally
            {
                // Done runs in finally so the detection session is closed even when
                // GetInterferences throws.
                mgr.Done();
                Release(mgr);
            }
            return items;
        }

        // ------------------------------------------------------------------
        // Sweeping a joint or a mate's value
        // ------------------------------------------------------------------

        /// When ShowMotion is on, repaints and holds each sweep step for
        /// ShowHoldMs so it can be watched.
        private static void ShowStep(ModelDoc2 doc)
        {
            if (!ShowMotion) return;
            try { doc.GraphicsRedraw2(); } catch { }
            System.Threading.Thread.Sleep(ShowHoldMs);
        }

        /// Drive the joint's axis to the values given. Prismatic slides the
        /// component along the axis; revolute turns it about it. The axis is
        /// the one SelectionReader reports (assembly coordinates, millimetres)
        /// and the axis stays put in the assembly while the component moves.
        /// Each value is absolute: position 0 means the component's own
        /// place, and a value is not a step from the previous one. The
        /// component goes back to its starting transform afterwards.
        public static Dictionary<string, object> JointSweep(ISldWorks sw, string componentName,
            string kind, double[] originMm, double[] direction, List<double> values, bool interference,
            List<string> warnings, string interferenceMethod = "bodies")
        {
            var doc = (ModelDoc2)sw.IActiveDoc2 ?? throw new InvalidOperationException("no active document");
            if (doc.GetType() != (int)swDocumentTypes_e.swDocASSEMBLY) throw new InvalidOperationException("the active document is not an assembly");
            var asm = (AssemblyDoc)doc;
            AssemblyLoad.ResolveLightweight(asm, warnings);
            var comp = asm.GetComponents(false) is object[] all
                ? all.OfType<Component2>().FirstOrDefault(c => c.Name2 == componentName) : null;
            if (comp == null) throw new InvalidOperationException("no component named \"" + componentName + "\"");
            if (SafeBool(() => comp.IsFixed()))
                throw new InvalidOperationException("\"" + componentName + "\" is fixed; float it or drive another part of the joint");

            // Any kind other than "prismatic" is treated as revolute.
            bool revolute = kind != "prismatic";
            var math = (MathUtility)sw.GetMathUtility();
            double len = Math.Sqrt(direction.Sum(v => v * v));
            if (len < 1e-9) throw new InvalidOperationException("the joint direction is zero");
            // The direction is made unit length, for example (0, 0, 2) becomes (0, 0, 1). The
            // near-zero check above keeps the division finite.
            var unit = direction.Select(v => v / len).ToArray();
            var pointAt = (MathPoint)math.CreatePoint(new[] { originMm[0] / M2Mm, originMm[1] / M2Mm, originMm[2] / M2Mm });
            var axis = (MathVector)math.CreateVector(unit);

            var startTransform = comp.Transform2;
            // The array is copied, so later changes to the component cannot change the starting
            // values kept here.
            double[] start = ((double[])startTransform.ArrayData).ToArray();
            bool useBodies = interferenceMethod != "manager";
            var home = Snapshot(asm);
            var steps = new List<object>();
            var touched = new HashSet<string>();
            bool restored = false;
            // The deviations stay NaN when the restore throws, and restored then stays false.
            double deviationAngle = double.NaN, deviationMm = double.NaN;

            // Quiet windows while the sweep runs: no repaint (the last step
            // is repainted when everything is back), and no tree repaint.
            // Both are restored in the finally below.
            var view = (ModelView)doc.ActiveView;
            bool graphicsWas = true, treeWas = true, operatorUsed = false;
            // The previous setting is read before it is turned off. With ShowMotion on, repainting
            // stays on.
            try { if (view != null) { graphicsWas = view.EnableGraphicsUpdate; if (!ShowMotion) view.EnableGraphicsUpdate = false; } } catch { }
            try { treeWas = doc.FeatureManager.EnableFeatureTree; doc.FeatureManager.EnableFeatureTree = false; } catch { }
            try
            {
                foreach (double asked in values)
                {
                    bool rebuilt = true;
                    double measured = 0;
                    // The component is placed directly until the solver
                    // refuses a placement; from then on the drag operator
                    // turns it.
                    if (!operatorUsed)
                    {
                        MathTransform drive;
                        // The translation drive is an identity rotation with a shift along the
                        // axis in metres, then scale 1. For example, 25 mm along (0, 0, 1) gives
                        // (0, 0, 0.025).
                        if (!revolute)
                            drive = (MathTransform)math.CreateTransform(new double[]
                            {
                                1, 0, 0, 0, 1, 0, 0, 0, 1,
                                unit[0] * asked / M2Mm, unit[1] * asked / M2Mm, unit[2] * asked / M2Mm,
                                1, 0, 0, 0,
                            });
                        else
                            drive = (MathTransform)math.CreateTransformRotateAxis(pointAt, axis, asked * Math.PI / 180.0);
                        // Each drive is multiplied onto the starting transform, not the current
                        // one, so every value lands at an absolute place from the start. For
                        // example, 10 then 20 degrees end 20 degrees from the start, not 30.
                        comp.Transform2 = (MathTransform)startTransform.Multiply(drive);
                        rebuilt = doc.EditRebuild3();
                        // Measured from the transform the solver left, about
                        // the axis or along it.
                        var now = ((double[])comp.Transform2.ArrayData).ToArray();
                        // A prismatic move is the shift in the translation slots, converted to mm
                        // and projected onto the unit axis.
                        measured = revolute
                            ? AngleAbout(start, now, unit)
                            : Dot(new[] { (now[9] - start[9]) * M2Mm, (now[10] - start[10]) * M2Mm, (now[11] - start[11]) * M2Mm }, unit);
                        // An axis whose direction is the mirror of the swept
                        // one measures with the opposite sign; keep the sign
                        // that lies nearer the value asked for.
                        if (revolute && Math.Abs(Wrap(-measured - asked, true)) < Math.Abs(Wrap(measured - asked, true)))
                            measured = -measured;
                        // More than 3 degrees from the value asked: the solver
                        // refused the placement, so the drag operator turns
                        // the component instead, as a person's drag does.
                        if (revolute && asked != 0 && Math.Abs(Wrap(measured - asked, true)) > 3)
                        {
                            // Only a revolute sweep switches to the drag operator, and a value of
                            // 0 never triggers it. Once switched, it stays on for every later
                            // value and for the restore in the finally block.
                            operatorUsed = true;
                            warnings.Add("placing the component alone was blocked by the solver; "
                                + "turned it with the drag operator instead, as a person drags it");
                        }
                    }
                    if (operatorUsed)
                    {
                        // Up to four drags, each by the angle still missing.
                        for (int fix = 0; fix < 4; fix++)
                        {
                            // Up to four drags are made, each by what is still missing, stopping
                            // within 0.5 degrees.
                            double now = SignedAngle(start, ((double[])comp.Transform2.ArrayData).ToArray(), unit, asked);
                            // The missing angle is wrapped so the drag takes the short way round.
                            // For example, asked 170 with now at -170 gives Wrap(340) = -20, and
                            // dragging by -20 reaches -190, which is 170.
                            double err = Wrap(asked - now, true);
                            if (Math.Abs(err) < 0.5) break;
                            if (!DragRotate(asm, comp, math, pointAt, axis, err))
                            {
                                warnings.Add("the drag stopped before " + asked + " deg");
                                break;
                            }
                        }
                        measured = SignedAngle(start, ((double[])comp.Transform2.ArrayData).ToArray(), unit, asked);
                    }
                    var frame = Snapshot(asm);
                    var moved = new List<string>();
                    foreach (var kv in frame)
                        if (home.TryGetValue(kv.Key, out var h) && !Same(h, kv.Value))
                        {
                            touched.Add(kv.Key);
                            moved.Add(kv.Key);
                        }
                    // "reached" for a revolute step is asked plus the wrapped error. For example,
                    // asked 350 with measured -8 gives 350 + Wrap(-358) = 352.
                    var step = new Dictionary<string, object>
                    {
                        ["value"] = asked,
                        ["reached"] = Math.Round(revolute ? asked + Wrap(measured - asked, true) : measured, 2),
                        ["unit"] = revolute ? "deg" : "mm",
                        // More than 3 degrees (or 0.5 mm) from what was asked:
                        // the motion is incomplete.
                        ["blocked"] = Math.Abs(Wrap(measured - asked, revolute)) > (revolute ? 3 : 0.5),
                        ["rebuilt"] = rebuilt,
                        ["moved"] = moved,
                    };
                    // If nothing moved, involving is null, so the body check covers every pair
                    // rather than none. The manager path always checks the whole assembly.
                    if (interference) step["interferences"] = useBodies ? BodyInterference(asm, warnings, moved.Count > 0 ? new HashSet<string>(moved, StringComparer.Ordinal) : null) : DetectInterference(asm, warnings);
                    ShowStep(doc);
                    steps.Add(step);
                    CollectNow();
                }
            }
            finally
            {
                try
                {
                    // The drag path is undone with the drag operator, three tries at most,
                    // stopping within 0.05 degrees. The direct path simply sets the starting
                    // transform again.
                    if (operatorUsed)
                    {
                        for (int fix = 0; fix < 3; fix++)
                        {
                            var now0 = ((double[])comp.Transform2.ArrayData).ToArray();
                            double back = AngleAbout(start, now0, unit);
                            if (Math.Abs(back) < 0.05) break;
                            DragRotate(asm, comp, math, pointAt, axis, -back);
                        }
                    }
                    else
                    {
                        comp.Transform2 = (MathTransform)math.CreateTransform(start);
                        doc.EditRebuild3();
                    }
                    var after = ((double[])comp.Transform2.ArrayData).ToArray();
                    // Up to three corrections take out what is left of the
                    // movement about or along the axis.
                    for (int fix = 0; fix < 3; fix++)
                    {
                        double back = revolute ? AngleAbout(start, after, unit) : Dot(new[] { (after[9] - start[9]) * M2Mm, (after[10] - start[10]) * M2Mm, (after[11] - start[11]) * M2Mm }, unit);
                        if (Math.Abs(back) < (revolute ? 0.05 : 0.005)) break;
                        MathTransform drive;
                        if (!revolute)
                            drive = (MathTransform)math.CreateTransform(new double[]
                            {
                                1, 0, 0, 0, 1, 0, 0, 0, 1,
                                -unit[0] * back / M2Mm, -unit[1] * back / M2Mm, -unit[2] * back / M2Mm,
                                1, 0, 0, 0,
                            });
                        else
                            drive = (MathTransform)math.CreateTransformRotateAxis(pointAt, axis, -back * Math.PI / 180.0);
                        // Corrections are applied to the current transform, since each one takes
                        // out only what the previous pass left.
                        comp.Transform2 = (MathTransform)comp.Transform2.Multiply(drive);
                        doc.EditRebuild3();
                        after = ((double[])comp.Transform2.ArrayData).ToArray();
                    }
                    // The largest difference in the rotation slots and in
                    // the translation against the starting transform.
                    deviationAngle = after.Take(9).Zip(start.Take(9), (a, b) =>
                        Math.Abs(a - b)).Max();
                    // These are the largest differences in the raw rotation-matrix entries
                    // (unitless, not degrees) and in the translation, converted to mm. They are
                    // reported as "rotation" and "mm".
                    deviationMm = after.Skip(9).Take(3).Zip(start.Skip(9).Take(3), (a, b) =>
                        Math.Abs(a - b)).Max() * M2Mm;
                    // A restore counts as good when no matrix entry is off by 0.001 or more and no
                    // translation is off by 0.01 mm or more.
                    restored = deviationAngle < 0.001 && deviationMm < 0.01;
                }
                catch (Exception e) { warnings.Add("could not put the component back: " + e.Message); }
                // The graphics and tree flags are restored in their own try blocks, so they come
                // back even when putting the component back throws.
                try { if (view != null) view.EnableGraphicsUpdate = graphicsWas; } catch { }
                try { doc.FeatureManager.EnableFeatureTree = treeWas; } catch { }
                try { doc.GraphicsRedraw2(); } catch { }
            }

            return new Dictionary<string, object>
            {
                ["component"] = componentName,
                ["kind"] = revolute ? "revolute" : "prismatic",
                ["axis"] = new Dictionary<string, object> { ["origin"] = originMm, ["direction"] = unit },
                ["steps"] = steps,
                ["moved"] = touched.ToList(),
                ["restored"] = restored,
                ["restoreDeviation"] = new Dictionary<string, object>
                {
                    ["rotation"] = Json.Finite(deviationAngle),
                    ["mm"] = Json.Finite(deviationMm),
                },
                // "bodies" is the intersection volume of two component
                // bodies, not SOLIDWORKS's interference detection; touching
                // surfaces do not count in it.
                ["method"] = interference ? useBodies ? "bodies" : "manager" : null,
            };
        }

        /// Turns the component about the axis by deltaDeg with the drag
        /// operator, in steps of at most a degree, the way a drag by hand
        /// moves it against its mates.
        private static bool DragRotate(AssemblyDoc asm, Component2 comp, MathUtility math,
            MathPoint origin, MathVector axis, double deltaDeg)
        {
            // A delta below 1e-6 degrees counts as reached without starting a drag.
            if (Math.Abs(deltaDeg) < 1e-6) return true;
            var drag = asm.GetDragOperator() as DragOperator;
            if (drag == null) return false;
            drag.AddComponent(comp, false);
            drag.CollisionDetectionEnabled = false;
            drag.DynamicClearanceEnabled = false;
            drag.TransformType = DragTransformRotation;
            drag.DragMode = DragSolveMode;
            try { drag.GraphicsRedrawEnabled = ShowMotion; } catch { }
            if (!drag.BeginDrag()) return false;
            // The turn is split into equal steps of at most one degree. For example, 2.5 degrees
            // becomes three drags of 0.8333 degrees.
            int count = Math.Max(1, (int)Math.Ceiling(Math.Abs(deltaDeg)));
            var turn = (MathTransform)math.CreateTransformRotateAxis(origin, axis, deltaDeg / count * Math.PI / 180.0);
            bool ok = true;
            // The loop stops at the first drag that fails, and EndDrag still closes the drag begun
            // above.
            for (int i = 0; i < count && ok; i++) ok = drag.Drag(turn);
            drag.EndDrag();
            return ok;
        }

        /// Moves several components together along or about one axis over
        /// the values given, each value applied to every component's
        /// starting transform. With stopAtNew the sweep stops at the first
        /// value that shows an interference the first step did not. The
        /// components are put back afterwards.
        public static Dictionary<string, object> AxisSweep(ISldWorks sw, List<string> componentNames,
            string kind, double[] originMm, double[] direction, List<double> values, bool interference,
            bool stopAtNew, List<string> warnings)
        {
            var doc = (ModelDoc2)sw.IActiveDoc2 ?? throw new InvalidOperationException("no active document");
            if (doc.GetType() != (int)swDocumentTypes_e.swDocASSEMBLY) throw new InvalidOperationException("the active document is not an assembly");
            var asm = (AssemblyDoc)doc;
            AssemblyLoad.ResolveLightweight(asm, warnings);
            var all = (asm.GetComponents(false) as object[])?.OfType<Component2>().ToList() ?? new List<Component2>();
            var comps = new List<Component2>();
            foreach (var n in componentNames)
            {
                var c = all.FirstOrDefault(x => x.Name2 == n)
                    ?? throw new InvalidOperationException("no component named \"" + n + "\"");
                // A fixed component cannot be driven.
                if (SafeBool(() => c.IsFixed()))
                    throw new InvalidOperationException("\"" + n + "\" is fixed; release it before sweeping");
                comps.Add(c);
            }
            if (comps.Count == 0) throw new InvalidOperationException("no components to move");

            // Any kind other than "prismatic" is treated as revolute, as in JointSweep.
            bool revolute = kind != "prismatic";
            var math = (MathUtility)sw.GetMathUtility();
            double len = Math.Sqrt(direction.Sum(v => v * v));
            if (len < 1e-9) throw new InvalidOperationException("the axis direction is zero");
            var unit = direction.Select(v => v / len).ToArray();
            var pointAt = (MathPoint)math.CreatePoint(new[] { originMm[0] / M2Mm, originMm[1] / M2Mm, originMm[2] / M2Mm });
            var axis = (MathVector)math.CreateVector(unit);

            // Each component's own transform, read once: every step is
            // applied to that instead of compounding, so rounding cannot
            // accumulate.
            var starts = comps.Select(c => ((double[])c.Transform2.ArrayData).ToArray()).ToList();
            // These are the MathTransform objects each drive is multiplied onto, one per component
            // in the same order as comps.
            var startXs = comps.Select(c => (MathTransform)c.Transform2).ToList();
            // home holds the names of the moving components. It is passed as the involving set, so
            // only pairs holding one of them are checked.
            var home = comps.Select(c => c.Name2).ToHashSet(StringComparer.Ordinal);

            var steps = new List<object>();
            // Pairs already interfering at the first step: a step showing
            // the same pairs as these is not new.
            HashSet<string> baseline = new HashSet<string>();
            double? firstNewAt = null;
            // Same quiet windows as the joint sweep above: no repaint
            // per step, no tree repaint.
            var view = (ModelView)doc.ActiveView;
            bool graphicsWas = true, treeWas = true;
            try { if (view != null) { graphicsWas = view.EnableGraphicsUpdate; if (!ShowMotion) view.EnableGraphicsUpdate = false; } } catch { }
            try { treeWas = doc.FeatureManager.EnableFeatureTree; doc.FeatureManager.EnableFeatureTree = false; } catch { }
            bool restored = false;
            double deviationMm = double.NaN, deviationAngle = double.NaN;
            try
            {
                int step = 0;
                foreach (double asked in values)
                {
                    MathTransform drive;
                    if (!revolute)
                        drive = (MathTransform)math.CreateTransform(new double[]
                        {
                            1, 0, 0, 0, 1, 0, 0, 0, 1,
                            unit[0] * asked / M2Mm, unit[1] * asked / M2Mm, unit[2] * asked / M2Mm,
                            1, 0, 0, 0,
                        });
                    else
                        drive = (MathTransform)math.CreateTransformRotateAxis(pointAt, axis, asked * Math.PI / 180.0);
                    // No rebuild runs between steps, so the mates are not solved for these
                    // placements. The interference check sees exactly where the components were
                    // put, and the only rebuild comes during the restore below.
                    for (int i = 0; i < comps.Count; i++)
                        comps[i].Transform2 = (MathTransform)startXs[i].Multiply(drive);

                    var entry = new Dictionary<string, object> { ["value"] = asked, ["unit"] = revolute ? "deg" : "mm" };
                    if (interference)
                    {
                        // Only pairs that contain a moving component are
                        // checked; the first step's pairs are the baseline.
                        var items = BodyInterference(asm, warnings, home);
                        entry["interferences"] = items;
                        var pairs = new HashSet<string>(items.Select(Key));
                        // The baseline is the first value's pairs, not the state before the sweep.
                        // Without interference it stays empty and firstNewAt stays null.
                        if (step == 0) baseline = pairs;
                        else if (stopAtNew && items.Any(o => !baseline.Contains(Key(o))
                            && Convert.ToDouble(((Dictionary<string, object>)o)["volume"]) >= 1.0))
                        {
                            // The value the first new interference appears at
                            // is the answer; a new pair counts from 1 mm3 on,
                            // smaller slivers are numerical debris.
                            firstNewAt = asked;
                            // The entry is added here because the break skips the Add and step++
                            // below.
                            steps.Add(entry);
                            break;
                        }
                    }
                    ShowStep(doc);
                    steps.Add(entry);
                    step++;
                    CollectNow();
                }
            }
            finally
            {
                try
                {
                    // Measured per component: every position read back
                    // against where it started.
                    double dAngle = 0, dMm = 0;
                    for (int i = 0; i < comps.Count; i++)
                    {
                        // Each transform is read back before the rebuild below, so the deviation
                        // measures the placement set here.
                        comps[i].Transform2 = (MathTransform)math.CreateTransform(starts[i]);
                        var now = ((double[])comps[i].Transform2.ArrayData).ToArray();
                        dAngle = Math.Max(dAngle, now.Take(9).Zip(starts[i].Take(9), (a, b) => Math.Abs(a - b)).Max());
                        dMm = Math.Max(dMm, now.Skip(9).Take(3).Zip(starts[i].Skip(9).Take(3), (a, b) => Math.Abs(a - b)).Max() * M2Mm);
                    }
                    doc.EditRebuild3();
                    deviationAngle = dAngle;
                    deviationMm = dMm;
                    restored = dAngle < 0.001 && dMm < 0.01;
                }
                catch (Exception e) { warnings.Add("could not put the components back: " + e.Message); }
                try { if (view != null) view.EnableGraphicsUpdate = graphicsWas; } catch { }
                try { doc.FeatureManager.EnableFeatureTree = treeWas; } catch { }
                try { doc.GraphicsRedraw2(); } catch { }
            }

            return new Dictionary<string, object>
            {
                ["kind"] = revolute ? "revolute" : "prismatic",
                ["axis"] = new Dictionary<string, object> { ["origin"] = originMm, ["direction"] = unit },
                ["components"] = componentNames,
                ["steps"] = steps,
                ["firstNewAt"] = firstNewAt,
                ["baselinePairs"] = baseline.ToList(),
                ["restored"] = restored,
                ["restoreDeviation"] = new Dictionary<string, object>
                {
                    ["rotation"] = Json.Finite(deviationAngle),
                    ["mm"] = Json.Finite(deviationMm),
                },
            };
        }

        /// Drive a mate's dimension over a list of values and record which
        /// components move at each, with the interferences if asked. The
        /// mate's value is put back afterwards and read again to confirm it.
        public static Dictionary<string, object> Sweep(ISldWorks sw, string mateName,
            List<double> values, bool interference, List<string> warnings,
            string interferenceMethod = "manager")
        {
            var doc = (ModelDoc2)sw.IActiveDoc2 ?? throw new InvalidOperationException("no active document");
            if (doc.GetType() != (int)swDocumentTypes_e.swDocASSEMBLY) throw new InvalidOperationException("the active document is not an assembly");
            // Between 1 and 60 values are accepted; 0 or 61 throws before anything changes.
            if (values.Count == 0 || values.Count > 60) throw new ArgumentException("give 1 to 60 values");
            var asm = (AssemblyDoc)doc;
            var feature = FindMate(doc, mateName)
                ?? throw new InvalidOperationException("no mate named " + mateName + " at the top level of the assembly");
            // A suppressed mate carries no dimension and no degree of freedom:
            // driving it would sweep nothing and look like a clean result.
            if (SafeBool(() => feature.IsSuppressed()))
                throw new InvalidOperationException(mateName + " is suppressed, so changing its value moves nothing; unsuppress it in SOLIDWORKS first");
            var display = feature.GetFirstDisplayDimension() as IDisplayDimension
                ?? throw new InvalidOperationException(mateName + " has no dimension to drive (only distance and angle mates can be swept)");
            var dim = (IDimension)display.GetDimension2(0);
            bool isAngle = dim.GetType() == ModelReader.AngleDimensionType;
            var current = dim.GetSystemValue3((int)swInConfigurationOpts_e.swThisConfiguration, null) as double[]
                ?? throw new InvalidOperationException("could not read the mate value");

            var home = Snapshot(asm);
            // "bodies" rechecks only the pairs that contain a moved
            // component; "bodies-full" checks every pair at every step.
            bool useBodies = interference && (interferenceMethod == "bodies" || interferenceMethod == "bodies-full");
            // useBodies already requires interference, so "bodies-full" without interference
            // checks nothing.
            bool fullPair = interferenceMethod == "bodies-full";
            // Interferences before the sweep, read once: pairs with no moved
            // component are taken from here at every step.
            var baseline = useBodies ? BodyInterference(asm, warnings, null) : null;
            // baseline was read once before any value changed, over every pair, and is null unless
            // a bodies method is in use.
            var steps = new List<object>();
            var touched = new HashSet<string>();
            bool restored = false;

            // Repainting is paused for the sweep, restored after, with one
            // repaint of the result. The tree repaint pauses too.
            var view = (ModelView)doc.ActiveView;
            bool graphicsWas = true;
            bool treeWas = true;
            try { if (view != null) { graphicsWas = view.EnableGraphicsUpdate; if (!ShowMotion) view.EnableGraphicsUpdate = false; } }
            catch (Exception e) { warnings.Add("could not pause drawing during the sweep: " + e.Message); }
            try { treeWas = doc.FeatureManager.EnableFeatureTree; doc.FeatureManager.EnableFeatureTree = false; }
            catch (Exception e) { warnings.Add("could not pause the feature tree during the sweep: " + e.Message); }
            try
            {
                foreach (double v in values)
                {
                    // The value is converted to system units (30 deg to 0.5236 rad, 12 mm to 0.012
                    // m). status is recorded for the caller but does not stop the sweep.
                    int status = dim.SetSystemValue3(isAngle ? v * Math.PI / 180.0 : v / M2Mm, (int)swInConfigurationOpts_e.swThisConfiguration, null);
                    bool rebuilt = doc.EditRebuild3();
                    var frame = Snapshot(asm);
                    var moved = new List<object>();
                    foreach (var kv in frame)
                        if (home.TryGetValue(kv.Key, out var h) && !Same(h, kv.Value))
                        {
                            touched.Add(kv.Key);
                            double[] x = kv.Value;
                            moved.Add(new Dictionary<string, object>
                            {
                                ["component"] = kv.Key,
                                ["rotation"] = x.Take(9).Select(v2 => Math.Round(v2, 6)).ToArray(),
                                ["translation"] = new[] { Math.Round(x[9] * M2Mm, 3), Math.Round(x[10] * M2Mm, 3), Math.Round(x[11] * M2Mm, 3) },
                            });
                        }
                    var step = new Dictionary<string, object>
                    {
                        ["value"] = v,
                        ["unit"] = isAngle ? "deg" : "mm",
                        ["status"] = status,
                        ["rebuilt"] = rebuilt,
                        ["moved"] = moved,
                    };
                    if (interference)
                    {
                        if (useBodies && fullPair) step["interferences"] = BodyInterference(asm, warnings, null);
                        else if (useBodies)
                        {
                            // The same set as the moved list above, built as names for the
                            // involving filter.
                            var swept = new HashSet<string>(frame.Where(kv => home.TryGetValue(kv.Key, out var h) && !Same(h, kv.Value)).Select(kv => kv.Key), StringComparer.Ordinal);
                            // Baseline pairs that contain no moved component
                            // stand; pairs with a moved component are checked
                            // again.
                            var kept = baseline.Where(o => (o as Dictionary<string, object>)?["components"] is List<string> comps && !comps.Any(swept.Contains)).ToList();
                            // With no moved component, the baseline stands as it is and no body
                            // intersection runs for this step. Pairs holding a moved component are
                            // dropped from the baseline and checked again here.
                            if (swept.Count > 0) kept.AddRange(BodyInterference(asm, warnings, swept));
                            step["interferences"] = kept;
                        }
                        else step["interferences"] = DetectInterference(asm, warnings);
                    }
                    ShowStep(doc);
                    steps.Add(step);
                    CollectNow();
                }
            }
            finally
            {
                try
                {
                    // current[0] is the value in system units read before the sweep, written back
                    // unchanged.
                    dim.SetSystemValue3(current[0], (int)swInConfigurationOpts_e.swThisConfiguration, null);
                    doc.EditRebuild3();
                    var back = dim.GetSystemValue3((int)swInConfigurationOpts_e.swThisConfiguration, null) as double[];
                    // The comparison is in system units, metres or radians, so 1e-9 is a nanometre
                    // or a nanoradian.
                    restored = back != null && back.Length > 0 && Math.Abs(back[0] - current[0]) < 1e-9;
                }
                catch (Exception e) { warnings.Add("restoring " + mateName + ": " + e.Message); }
                try { doc.FeatureManager.EnableFeatureTree = treeWas; } catch { }
                try { if (view != null) { view.EnableGraphicsUpdate = graphicsWas; doc.GraphicsRedraw2(); } } catch { }
            }

            // A warning only: the sweep still returns its steps and the restore result.
            if (touched.Count == 0) warnings.Add("no component moved at any value: the mate may be held by other mates, or SOLIDWORKS does not drive this kind of mate by its dimension");
            return new Dictionary<string, object>
            {
                ["mate"] = mateName,
                ["unit"] = isAngle ? "deg" : "mm",
                ["original"] = Json.Finite(isAngle ? current[0] * 180.0 / Math.PI : current[0] * M2Mm),
                ["restored"] = restored,
                ["movedComponents"] = touched.OrderBy(x => x, StringComparer.Ordinal).ToList(),
                ["steps"] = steps,
                // "bodies" is the body-intersection volume of the two
                // components, not SOLIDWORKS's interfering-surface detection;
                // touching surfaces do not count in it.
                ["interferenceMethod"] = interference ? useBodies ? fullPair ? "bodies-full" : "bodies" : "manager" : null,
            };
        }

        /// A mate in one of this document's own mate folders, by name;
        /// sub-assemblies are not searched.
        private static Feature FindMate(ModelDoc2 doc, string name)
        {
            var feature = (Feature)doc.FirstFeature();
            int guard = 0;
            while (feature != null && guard++ < 20000)
            {
                // Every mate folder is searched and the first ordinal name match is returned.
                // Names are case-sensitive.
                if ((Safe(() => feature.GetTypeName2()) ?? "") == "MateGroup")
                    for (var sub = (Feature)feature.GetFirstSubFeature(); sub != null; sub = (Feature)sub.GetNextSubFeature())
                        if (string.Equals(sub.Name, name, StringComparison.Ordinal)) return sub;
                feature = (Feature)feature.GetNextFeature();
            }
            return null;
        }

        private static Dictionary<string, double[]> Snapshot(AssemblyDoc asm)
        {
            var frames = new Dictionary<string, double[]>();
            // Every component at every level, keyed by name.
            var all = asm.GetComponents(false) as object[];
            // Indexed by Name2, so a later component with the same name replaces an earlier one.
            if (all == null) return frames;
            foreach (var o in all)
            {
                var c = o as Component2;
                if (c == null) continue;
                // The Transform2 MathTransform COM objects are released
                // per component, so a large assembly read once per step
                // does not pile them up.
                object x = null;
                try
                {
                    // ArrayData is kept as read; only the MathTransform and the component
                    // reference are released.
                    x = c.Transform2;
                    if (x is MathTransform tx && tx.ArrayData is double[] a && a.Length >= 13)
                        frames[c.Name2] = a;
                }
                catch { }
                finally { Release(x); Release(c); }
            }
            return frames;
        }

        /// Releases one COM object reference; null and objects that are not
        /// COM objects are left alone.
        private static void Release(object com)
        {
            if (com == null) return;
            try { if (Marshal.IsComObject(com)) Marshal.ReleaseComObject(com); }
            catch { /* already released, or not a COM object */ }
        }

        /// Reclaims COM wrappers the add-in no longer holds, so a sweep that
        /// reads a frame per value does not pile them up.
        private static void CollectNow()
        {
            // WaitForPendingFinalizers lets the finalizers of the dropped COM wrappers run before
            // the next step starts.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        private static bool Same(double[] a, double[] b)
        {
            // Only slots 0..11, rotation and translation, are compared; scale is ignored. A
            // tolerance of 1e-7 in the translation is 0.1 micrometre.
            for (int i = 0; i < 12; i++) if (Math.Abs(a[i] - b[i]) > 1e-7) return false;
            return true;
        }

        /// <summary>
        /// A read that throws gives null or false. A "suppressed": false can therefore also mean
        /// the state could not be read.
        /// </summary>
        private static string Safe(Func<string> read) { try { return read(); } catch { return null; } }
        private static bool SafeBool(Func<bool> read) { try { return read(); } catch { return false; } }

        /// The components of one interference entry, sorted and joined
        /// with " | ": the key a pair is compared by.
        internal static string Key(object o)
        {
            // Names are sorted, so ["B", "A"] and ["A", "B"] give the same key, "A | B".
            if ((o as Dictionary<string, object>)?["components"] is List<string> c)
                return string.Join(" | ", c.OrderBy(x => x, StringComparer.Ordinal));
            return "";
        }

        /// Angle between the start and the current transform about dir, in
        /// degrees, with the sign that lies nearer the value asked for.
        private static double SignedAngle(double[] start, double[] now, double[] dir, double asked)
        {
            double d = AngleAbout(start, now, dir);
            // Picks whichever of d and -d lies nearer asked. For example, d = 40 with asked -40
            // gives -40.
            if (Math.Abs(Wrap(d - asked, true)) > Math.Abs(Wrap(-d - asked, true))) return -d;
            return d;
        }

        private static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

        /// With angular on, d folded into [-180, 180]; otherwise d
        /// unchanged.
        private static double Wrap(double d, bool angular)
        {
            // Folding, for example, 190 gives -170 and -540 gives -180, while 180 stays 180.
            if (!angular) return d;
            while (d > 180) d -= 360;
            while (d < -180) d += 360;
            return d;
        }

        private static double AngleAbout(double[] start, double[] now, double[] dir)
        {
            Func<double[], int, double[]> pick = (t, row) => new[] { t[3 * row], t[3 * row + 1], t[3 * row + 2] };
            // The first row of the rotation that keeps a sizeable part off
            // the axis, in both transforms, gives the angle.
            for (int row = 0; row < 3; row++)
            {
                var p0 = pick(start, row);
                var p1 = pick(now, row);
                var a = Sub(p0, Scale(dir, Dot(p0, dir)));
                var b = Sub(p1, Scale(dir, Dot(p1, dir)));
                // A row whose off-axis part is shorter than 0.3, that is within about 17.5 degrees
                // of dir, is skipped. For an orthonormal rotation and a unit dir, at least one row
                // lies at most 1/√3 along dir, so its off-axis part is at least about 0.82 and the
                // 0 fallback is not reached.
                if (Norm(a) < 0.3 || Norm(b) < 0.3) continue;
                // Atan2 of the off-axis parts gives a signed angle in (-180, 180]. The sign
                // follows dir, so a reversed axis gives the opposite sign.
                return Math.Atan2(Dot(Cross(a, b), dir), Dot(a, b)) * 180.0 / Math.PI;
            }
            return 0;
        }
        private static double[] Sub(double[] a, double[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
        private static double[] Scale(double[] a, double s) => new[] { a[0] * s, a[1] * s, a[2] * s };
        private static double Norm(double[] a) => Math.Sqrt(Dot(a, a));
        private static double[] Cross(double[] a, double[] b) => new[]
        {
            a[1] * b[2] - a[2] * b[1],
            a[2] * b[0] - a[0] * b[2],
            a[0] * b[1] - a[1] * b[0],
        };
    }
}
