/*
 * Edits the active SOLIDWORKS assembly: moves, suppresses or restores, inserts and replaces
 * components, and closes or saves documents. Each public method returns a dictionary describing
 * the result and appends non-fatal notes to the caller's warnings list. Components are found by a
 * case-insensitive match on Name2. Move, Insert, Replace, Close and Save check a path against the
 * folders from AllowedRoots before acting. Lengths enter and leave in millimetres and are
 * converted to the metres the API uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace OblaRo.SolidWorks.AddIn
{
    internal static class ComponentEditor
    {
        /// <summary>
        /// Factor between metres, used by transform arrays and AddComponent5 positions, and
        /// millimetres; 0.025 m times 1000 gives 25 mm.
        /// </summary>
        private const double M2Mm = 1000.0;

        /// <summary>
        /// As an iterator it reads OBLARO_SAVE_ROOTS anew on each enumeration, so a changed
        /// variable applies on the next check. For "D:\a; ;E:\b" it yields the temp scratch folder,
        /// then "D:\a" and "E:\b"; the " " entry survives RemoveEmptyEntries but is dropped by the
        /// whitespace test. Entries are not checked to exist.
        /// </summary>
        internal static IEnumerable<string> AllowedRoots()
        {
            yield return Path.Combine(Path.GetTempPath(), "oblaro-scratch");
            string configured = Environment.GetEnvironmentVariable("OBLARO_SAVE_ROOTS");
            if (!string.IsNullOrWhiteSpace(configured))
                foreach (var entry in configured.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    if (!string.IsNullOrWhiteSpace(entry)) yield return entry.Trim();
        }

        /// <summary>
        /// GetFullPath resolves a relative path against the current directory and collapses ".."
        /// segments, so C:\s\..\x does not pass a root of C:\s. Returns true on the first matching
        /// root and false when there are none. A null or empty path makes GetFullPath throw instead
        /// of returning false.
        /// </summary>
        internal static bool IsInside(string path, IEnumerable<string> roots)
        {
            string full = Path.GetFullPath(path);
            foreach (string root in roots)
            {
                // The trailing separator makes the test match whole folders only. A root of C:\s
                // accepts C:\s\a.sldprt but not C:\s2\a.sldprt. TrimEnd keeps a root given as
                // C:\s\ from ending in two separators.
                string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // Ordinal ignore-case comparison follows Windows' case-insensitive paths.
                if (full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Throws unless an assembly is active. The out parameter gives the IModelDoc2 view of the
        /// same document, which callers need for path, rebuild and selection calls.
        /// </summary>
        internal static IAssemblyDoc ActiveAssembly(ISldWorks sw, out IModelDoc2 doc)
        {
            doc = sw.IActiveDoc2 ?? throw new InvalidOperationException("no active document");
            if (doc.GetType() != (int)swDocumentTypes_e.swDocASSEMBLY)
                throw new InvalidOperationException("the active document is not an assembly");
            return (IAssemblyDoc)doc;
        }

        private static IComponent2 Find(IAssemblyDoc asm, string name)
        {
            // GetComponents(false) returns components at every level, not just top level; nested
            // ones carry path-like names such as Sub-1/Part-2. The first match is returned, null
            // if none.
            var comps = asm.GetComponents(false) as object[];
            if (comps == null) return null;
            foreach (var o in comps)
            {
                var c = o as IComponent2;
                if (c == null) continue;
                string n = null;
                // A component whose name cannot be read is skipped rather than ending the search.
                try { n = c.Name2; } catch { }
                if (n != null && string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) return c;
            }
            return null;
        }

        /// <summary>Move a component to a place by a translation in millimetres, in the assembly's own
        /// frame. The full transform is read and written back with only its translation changed, so the
        /// rotation is untouched.</summary>
        public static Dictionary<string, object> Move(ISldWorks sw, string name, double[] deltaMm, List<string> warnings)
        {
            IModelDoc2 doc;
            var asm = ActiveAssembly(sw, out doc);
            // The guard is on the assembly's own file. An assembly that was never saved has an
            // empty path, which IsInside rejects by throwing.
            string path = doc.GetPathName();
            if (!IsInside(path, AllowedRoots()))
                throw new InvalidOperationException("refused: " + path + " is outside the OblaRo scratch folders");

            var component = Find(asm, name) ?? throw new InvalidOperationException("no component called " + name);
            // The clone keeps before unchanged for the later comparison. Elements 9 to 11 hold the
            // translation in metres. Missing delta values count as zero and extra ones are
            // ignored: deltaMm {5} adds 0.005 m to x only.
            double[] before = (double[])component.Transform2.ArrayData;
            var after = (double[])before.Clone();
            for (int i = 0; i < 3; i++)
                after[9 + i] += (i < deltaMm.Length ? deltaMm[i] : 0.0) / M2Mm;

            IMathUtility math = sw.GetMathUtility();
            // The new transform is applied, then the rebuild lets mates act on it before the
            // result is read back.
            component.Transform2 = math.CreateTransform(after);
            doc.EditRebuild3();
            doc.GraphicsRedraw2();

            // Read the transform back rather than trusting the request: SOLIDWORKS clamps a move that a
            // mate forbids and leaves the rest silently, so report what actually happened.
            var applied = (double[])component.Transform2.ArrayData;
            // Measured displacement in millimetres, rounded to 0.001 mm.
            var movedMm = new[]
            {
                Math.Round((applied[9] - before[9]) * M2Mm, 3),
                Math.Round((applied[10] - before[10]) * M2Mm, 3),
                Math.Round((applied[11] - before[11]) * M2Mm, 3),
            };
            // Each axis may differ from the request by at most 0.01 mm. A 10 mm x request that a
            // mate holds at 4 mm gives |4 − 10| = 6 and a warning reading "reached 4, 0, 0 mm";
            // the method still returns normally.
            if (Math.Abs(movedMm[0] - (deltaMm.Length > 0 ? deltaMm[0] : 0)) > 0.01 ||
                Math.Abs(movedMm[1] - (deltaMm.Length > 1 ? deltaMm[1] : 0)) > 0.01 ||
                Math.Abs(movedMm[2] - (deltaMm.Length > 2 ? deltaMm[2] : 0)) > 0.01)
            {
                warnings.Add("the component did not reach the full offset (mates or a fixed state hold it): reached " + string.Join(", ", movedMm) + " mm");
            }

            // Converts an absolute translation, not a difference, to rounded millimetres.
            double[] Mm(double[] a) => new[] { Math.Round(a[9] * M2Mm, 3), Math.Round(a[10] * M2Mm, 3), Math.Round(a[11] * M2Mm, 3) };
            return new Dictionary<string, object>
            {
                ["component"] = component.Name2,
                ["translationBeforeMm"] = Mm(before),
                ["translationAfterMm"] = Mm(applied),
                ["movedMm"] = movedMm,
            };
        }

        private static bool IsSuppressed(IComponent2 c)
        {
            // A component whose state cannot be read counts as not suppressed.
            try { return c.IsSuppressed(); } catch { return false; }
        }

        /// <summary>Suppress or restore one or more top-level components of the active assembly.</summary>
        public static Dictionary<string, object> SetSuppression(ISldWorks sw, List<string> names, bool suppress, List<string> warnings)
        {
            IModelDoc2 doc;
            var asm = ActiveAssembly(sw, out doc);
            // An empty list fails before anything is resolved or changed.
            if (names.Count == 0) throw new ArgumentException("name at least one component");

            var resolved = new List<(string Name, IComponent2 Comp)>();
            // Every name is resolved before any state changes, so one unknown name throws with no
            // component touched.
            foreach (var n in names)
                resolved.Add((n, Find(asm, n) ?? throw new InvalidOperationException(
                    "no component named " + n + " (names are as cad.get_assembly lists them, for example Sub-1/Part-2)")));

            // swComponentSuppressionState_e: 0 suppressed, 2 fully resolved.
            var rows = new List<object>();
            foreach (var r in resolved)
            {
                // SetSuppression2 is called only when the state differs. A component already in
                // the requested state reports ChangeOk without any call.
                bool wasBefore = IsSuppressed(r.Comp);
                int status = (int)swSuppressionError_e.swSuppressionChangeOk;
                if (wasBefore != suppress)
                {
                    int requested = suppress ? (int)swComponentSuppressionState_e.swComponentSuppressed
                                             : (int)swComponentSuppressionState_e.swComponentFullyResolved;
                    status = r.Comp.SetSuppression2(requested);
                    // A refused change adds a warning and the loop continues with the remaining
                    // components.
                    if (status != (int)swSuppressionError_e.swSuppressionChangeOk)
                        warnings.Add(r.Name + ": SOLIDWORKS answered " + status + " (3 = change failed; close any open PropertyManager page)");
                }
                rows.Add(new Dictionary<string, object>
                {
                    ["component"] = r.Name,
                    ["suppressedBefore"] = wasBefore,
                    ["status"] = status,
                });
            }

            // One rebuild follows all changes. The final state is then read through a fresh lookup
            // by name; a name no longer found counts as not suppressed.
            bool rebuilt = doc.EditRebuild3();
            foreach (var row in rows.Cast<Dictionary<string, object>>())
            {
                var comp = Find(asm, (string)row["component"]);
                row["suppressedAfter"] = comp != null && IsSuppressed(comp);
                // changed compares actual states, so a ChangeOk status with no real change still
                // shows false.
                row["changed"] = (bool)row["suppressedBefore"] != (bool)row["suppressedAfter"];
            }

            return new Dictionary<string, object>
            {
                ["requested"] = suppress ? "suppress" : "restore",
                ["components"] = rows,
                ["rebuilt"] = rebuilt,
            };
        }

        /// <summary>Add one new component from a file to the active assembly, floating, with no mates. Placed
        /// at positionMm (assembly frame, millimetres) or at the origin. copyPlacementOf, if given, replaces
        /// that placement with the transform of an existing component.</summary>
        public static Dictionary<string, object> Insert(ISldWorks sw, string file, double[] positionMm, string copyPlacementOf, string configuration, List<string> warnings, string document = null)
        {
            // Activate the requested assembly before touching it, so nobody has to click the right tab first.
            if (!string.IsNullOrWhiteSpace(document))
            {
                // The document returned by Modeler.Doc must be an assembly before it is activated.
                var target = Modeler.Doc(sw, document);
                if (target.GetType() != (int)swDocumentTypes_e.swDocASSEMBLY)
                    throw new InvalidOperationException(target.GetTitle() + " is not an assembly");
                int err = 0;
                sw.ActivateDoc3(target.GetTitle(), false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref err);
                // Success is judged by comparing the active document's path with the target's
                // path; the activation error code is not used.
                if (!string.Equals(sw.IActiveDoc2?.GetPathName(), target.GetPathName(), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("could not bring " + target.GetTitle() + " to the front");
            }

            IModelDoc2 doc;
            var asm = ActiveAssembly(sw, out doc);
            // Only the inserted file is checked against the roots, not the assembly.
            if (!IsInside(file, AllowedRoots()))
                throw new InvalidOperationException("refused: " + file + " is not inside the OblaRo scratch folder (OBLARO_SAVE_ROOTS adds more)");
            if (!File.Exists(file))
                throw new FileNotFoundException("no such file: " + file);

            // The template is resolved before the file is opened, so a bad name fails before
            // anything changes.
            IComponent2 template = null;
            if (!string.IsNullOrEmpty(copyPlacementOf))
                template = Find(asm, copyPlacementOf) ?? throw new InvalidOperationException("no component named " + copyPlacementOf);

            string assemblyTitle = doc.GetTitle();
            // Top-level count only (GetComponents(true)); a null array counts as zero.
            int before = ((asm.GetComponents(true) as object[]) ?? new object[0]).Length;

            // Load the file silently and read-only before adding it.
            IDocumentSpecification spec = (IDocumentSpecification)sw.GetOpenDocSpec(file);
            spec.Silent = true;
            spec.ReadOnly = true;
            sw.OpenDoc7(spec);

            // Opening a document can bring it to the front, so the assembly is activated again and
            // re-fetched before the insert.
            int aerr = 0;
            // Activation is by the title captured before the open.
            sw.ActivateDoc3(assemblyTitle, false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref aerr);
            var activeDoc = sw.IActiveDoc2;
            if (activeDoc == null || !string.Equals(activeDoc.GetTitle(), assemblyTitle, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("could not make the assembly the active document again");
            asm = (IAssemblyDoc)activeDoc;

            // All three axes need at least three values; {10, 20} places at the origin, {10, 20,
            // 30} at 0.01, 0.02, 0.03 m.
            double tx = (positionMm != null && positionMm.Length > 2) ? positionMm[0] / M2Mm : 0.0;
            double ty = (positionMm != null && positionMm.Length > 2) ? positionMm[1] / M2Mm : 0.0;
            double tz = (positionMm != null && positionMm.Length > 2) ? positionMm[2] / M2Mm : 0.0;

            // A null configuration is passed as an empty string.
            var comp = asm.AddComponent5(file, (int)swAddComponentConfigOptions_e.swAddComponentConfigOptions_CurrentSelectedConfig, "", false, configuration ?? "", tx, ty, tz);
            if (comp == null)
                throw new InvalidOperationException("SOLIDWORKS did not add the component (is the file a part or assembly SOLIDWORKS can open?)");

            // Copying the whole transform replaces both the rotation and positionMm with the
            // template's.
            if (template != null) comp.Transform2 = template.Transform2;

            bool rebuilt = doc.EditRebuild3();
            // at is null if the transform array has fewer than twelve elements.
            var transform = comp.Transform2.ArrayData as double[];
            int after = ((asm.GetComponents(true) as object[]) ?? new object[0]).Length;
            return new Dictionary<string, object>
            {
                ["assembly"] = doc.GetPathName(),
                ["component"] = comp.Name2,
                ["file"] = file,
                ["at"] = transform != null && transform.Length >= 12
                    ? new[] { Math.Round(transform[9] * M2Mm, 3), Math.Round(transform[10] * M2Mm, 3), Math.Round(transform[11] * M2Mm, 3) }
                    : (object)null,
                ["placedLike"] = copyPlacementOf,
                // Floating parts are a real result, not an error; the agent asked for no mates.
                ["floating"] = !SafeBool(() => comp.IsFixed()),
                ["mates"] = 0,
                ["topLevelBefore"] = before,
                ["topLevelAfter"] = after,
                ["rebuilt"] = rebuilt,
            };
        }

        /// <summary>
        /// Any exception becomes false, so a failing IsFixed reports the component as floating.
        /// </summary>
        private static bool SafeBool(Func<bool> f) { try { return f(); } catch { return false; } }

        /// <summary>Swap one component's file for a replacement file inside the scratch folders.</summary>
        public static Dictionary<string, object> Replace(ISldWorks sw, string name, string file, string configuration, List<string> warnings)
        {
            IModelDoc2 doc;
            var asm = ActiveAssembly(sw, out doc);

            // The absolute path is used for the existence check, the root check, the replacement
            // and the later path match against component paths.
            string sourceFull = Path.GetFullPath(file);
            if (!File.Exists(sourceFull))
                throw new FileNotFoundException("the replacement part does not exist: " + sourceFull);
            if (!IsInside(sourceFull, AllowedRoots()))
                throw new InvalidOperationException("refused: " + sourceFull + " is outside the OblaRo scratch folders (OBLARO_SAVE_ROOTS adds more)");

            var component = Find(asm, name) ?? throw new InvalidOperationException("no component named " + name);
            // A suppressed component is refused before any selection is made.
            if (IsSuppressed(component)) throw new InvalidOperationException(name + " is suppressed; restore it first");
            string before = component.GetPathName();

            // Which named components the assembly already had, so a changed name is reported rather than guessed.
            var previous = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Names at every level are recorded, with unreadable names skipped.
            if (asm.GetComponents(false) is object[] comps)
                foreach (var o in comps)
                    if (o is IComponent2 c) { try { previous.Add(c.Name2); } catch { } }

            // ReplaceComponents2 works on the selection, so clearing it first and selecting
            // without appending leaves only this component selected.
            doc.ClearSelection2(true);
            if (!component.Select4(false, null, false)) throw new InvalidOperationException("could not select " + name + " for replacement");

            // ReplaceComponents2 swaps the selected component's reference for the named file.
            // (file, configuration, replace all instances, configuration option, re-attach mates)
            bool ok = asm.ReplaceComponents2(sourceFull, configuration ?? "", false, 0, true);
            // The selection is cleared whether or not the replacement succeeded.
            doc.ClearSelection2(true);
            if (!ok) throw new InvalidOperationException("SOLIDWORKS refused the replacement of " + name + " with " + Path.GetFileName(sourceFull));

            bool rebuilt = doc.EditRebuild3();

            // Find the component that now refers to the replacement file under a name the assembly did not have.
            string replacedWith = null;
            // A component counts as the replacement when its path equals the new file and its name
            // is new. If several match, the last wins; if none does, nowNamed stays null. Bolt-1
            // replaced by nut.sldprt and renamed nut-1 is reported as nut-1.
            if (asm.GetComponents(false) is object[] now)
                foreach (var o in now)
                    if (o is IComponent2 c)
                    {
                        string p = null; try { p = c.GetPathName(); } catch { }
                        if (p != null && string.Equals(p, sourceFull, StringComparison.OrdinalIgnoreCase))
                        {
                            string n = null; try { n = c.Name2; } catch { }
                            if (n != null && !previous.Contains(n)) replacedWith = n;
                        }
                    }

            return new Dictionary<string, object>
            {
                ["replaced"] = name,
                ["before"] = Path.GetFileName(before),
                ["with"] = Path.GetFileName(sourceFull),
                ["nowNamed"] = replacedWith,
                ["rebuilt"] = rebuilt,
            };
        }

        /// <summary>Close a document the agent opened silently, so operator state is never left behind.</summary>
        public static Dictionary<string, object> Close(ISldWorks sw, string path, List<string> warnings)
        {
            // Only documents inside the roots may be closed.
            if (!IsInside(path, AllowedRoots()))
                throw new InvalidOperationException("refused: " + path + " is outside the OblaRo scratch folders");
            var d = sw.GetOpenDocumentByName(path) as IModelDoc2;
            // A document that is not open is reported without an error.
            if (d == null) return new Dictionary<string, object> { ["closed"] = false, ["reason"] = "not open", ["path"] = path };

            // Save pending changes to the scratch copy before closing it.
            if (d.GetSaveFlag() && !d.IsOpenedReadOnly())
            {
                int err = 0, warn = 0;
                if (!d.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref err, ref warn))
                    warnings.Add("not saved before closing (error code " + err + ")");
            }
            string title = d.GetTitle();
            // Remember which other document was in front and bring it back after closing.
            var front = sw.IActiveDoc2;
            // The front document is remembered only when it is a different file, compared by path,
            // so the closing document is never reactivated.
            string frontTitle = (front != null && !string.Equals(front.GetPathName(), path, StringComparison.OrdinalIgnoreCase))
                ? front.GetTitle() : null;
            sw.CloseDoc(title);
            if (frontTitle != null)
            {
                int aerr = 0;
                sw.ActivateDoc3(frontTitle, false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref aerr);
            }
            // stillLoaded reports whether SOLIDWORKS still lists the path as open after CloseDoc.
            bool stillOpen = sw.GetOpenDocumentByName(path) != null;
            return new Dictionary<string, object> { ["closed"] = true, ["title"] = title, ["path"] = path, ["stillLoaded"] = stillOpen };
        }

        /// <summary>Save a document back to the file it came from, together with other edited documents
        /// inside the scratch folders.</summary>
        ///
        /// <param name="document">Optional document title or path. Omitted, the active document is used.</param>
        public static Dictionary<string, object> Save(ISldWorks sw, List<string> warnings, string document = null)
        {
            IModelDoc2 doc;
            if (!string.IsNullOrWhiteSpace(document))
            {
                doc = Modeler.Doc(sw, document);
            }
            else
            {
                doc = sw.IActiveDoc2 ?? throw new InvalidOperationException("no active document");
            }
            string path = doc.GetPathName();
            // A document with no path is refused before the root check.
            if (string.IsNullOrEmpty(path))
                throw new InvalidOperationException("the active document has never been saved, so it has no place to be saved to");
            if (!IsInside(path, AllowedRoots()))
                throw new InvalidOperationException("refused: " + path + " is outside the OblaRo scratch folders. " +
                    "The agent only saves scratch copies (OBLARO_SAVE_ROOTS adds folders).");
            // Read-only documents are refused before Save3 is attempted.
            if (doc.IsOpenedReadOnly())
                throw new InvalidOperationException("the document was opened read-only, so it cannot be saved; " +
                    "open the scratch copy normally (File > Open) and try again");

            int err = 0, warn = 0;
            bool ok = doc.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref err, ref warn);
            // A failed main save throws, so no other documents are saved.
            if (!ok) throw new InvalidOperationException("SOLIDWORKS did not save " + Path.GetFileName(path) +
                " (error code " + err + "; 2 = read-only, 16 = file locked)");

            // Referenced documents that came along still hold the edit. Save them too, but only ones inside
            // the scratch folders, so one save can never touch the operator's open files.
            var saved = new List<string> { Path.GetFileName(path) };
            var notSaved = new List<string>();
            // Every open document is visited. Unnamed documents, the main one and clean ones are
            // skipped; dirty ones outside the roots or read-only are listed with a reason rather
            // than saved, for example "x.sldprt (outside the scratch folders)".
            if (sw.GetDocuments() is object[] docs)
                foreach (var o in docs)
                    if (o is IModelDoc2 m)
                    {
                        string p = ""; try { p = m.GetPathName(); } catch { }
                        if (string.IsNullOrEmpty(p) || string.Equals(p, path, StringComparison.OrdinalIgnoreCase)) continue;
                        bool dirty = false; try { dirty = m.GetSaveFlag(); } catch { }
                        if (!dirty) continue;
                        if (!IsInside(p, AllowedRoots())) { notSaved.Add(Path.GetFileName(p) + " (outside the scratch folders)"); continue; }
                        if (m.IsOpenedReadOnly()) { notSaved.Add(Path.GetFileName(p) + " (read-only)"); continue; }
                        int e2 = 0, w2 = 0;
                        if (m.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref e2, ref w2)) saved.Add(Path.GetFileName(p));
                        else notSaved.Add(Path.GetFileName(p) + " (error " + e2 + ")");
                    }
            // All skipped documents go into one combined warning.
            if (notSaved.Count > 0) warnings.Add("not saved: " + string.Join("; ", notSaved));

            // errors and warnings are the main document's Save3 codes only.
            return new Dictionary<string, object>
            {
                ["saved"] = ok,
                ["document"] = path,
                ["errors"] = err,
                ["warnings"] = warn,
                ["documentsSaved"] = saved,
                ["documentsNotSaved"] = notSaved,
            };
        }
    }
}
