/*
 * Turns loosely typed request dictionaries, with lengths in mm and angles in degrees, into
 * SOLIDWORKS API calls. The operations create and save parts, sketch, extrude or cut, fillet or
 * chamfer, set materials, find and measure geometry, add mates and delete features or components.
 * Each report is a dictionary that starts from DocInfo. Every operation except NewPart names its
 * document through Doc, which takes the active document, an exact path or a unique title. Several
 * operations then bring that document to the front with Activate before they select anything in
 * it. Geometry passes between requests as base64 persistent references: Find hands them out
 * through Ref, and Sketch, Fillet, AddMate and MeasureIn turn them back into entities with
 * Resolve. Units are converted at the edges with MM and Degree, and problems that need not stop
 * the request are appended to the caller's warnings list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace OblaRo.SolidWorks.AddIn
{
    /// <summary>
    /// Geometry operations for the modelling skills. Documents are named by title or path.
    /// Every result carries the document's title, path and type so the next request can tell
    /// what actually happened. NewPart only creates scratch parts inside the allowed folders
    /// and never saves over an existing file.
    /// </summary>
    internal static class Modeler
    {
        /// <summary>
        /// Multiplying an mm input by MM gives metres, so 25.4 becomes 0.0254, and dividing a metre
        /// result by it gives mm again.
        /// </summary>
        private const double MM = 0.001;   // the skills speak mm, SOLIDWORKS speaks metres
        /// <summary>
        /// Multiplying degrees by this gives radians, so 90 becomes about 1.5708, and Mm divides by
        /// it to report degrees.
        /// </summary>
        private const double Degree = Math.PI / 180;   // and degrees, where SOLIDWORKS speaks radians

        // --- loose argument reading ---

        internal static double Num(object v, string what)
        {
            // Only boxed CLR numeric types pass. A numeric string such as "10", a bool or null
            // throws, and the message carries the argument's name so the caller sees which field
            // was wrong.
            if (v is int || v is long || v is double || v is decimal || v is float) return Convert.ToDouble(v);
            throw new ArgumentException(what + " must be a number");
        }

        internal static double? OptNum(Dictionary<string, object> p, string key)
        {
            object v;
            // A missing key and an explicit null both mean absent, but a value that is present and
            // not a number still throws through Num instead of being ignored.
            if (!p.TryGetValue(key, out v) || v == null) return null;
            return Num(v, key);
        }

        internal static string Str(Dictionary<string, object> p, string key)
        {
            object v;
            // Gives null both for a missing key and for a value that is not a string, so a number
            // sent where text is expected reads as absent and raises no error.
            return p.TryGetValue(key, out v) ? v as string : null;
        }

        internal static bool Bool(Dictionary<string, object> p, string key, bool fallback)
        {
            object v;
            // Only a real boolean counts; the string "true" or the number 1 gets the fallback.
            return p.TryGetValue(key, out v) && v is bool ? (bool)v : fallback;
        }

        internal static IEnumerable<Dictionary<string, object>> Objects(Dictionary<string, object> p, string key)
        {
            object list;
            // This is an iterator, so nothing is read until the caller enumerates it. A missing or
            // null value yields an empty sequence.
            if (!p.TryGetValue(key, out list) || list == null) yield break;
            var seq = list as IEnumerable;
            // A string is an IEnumerable of chars, so it is excluded here instead of being walked
            // character by character.
            if (seq == null || list is string) yield break;
            // Items that are not dictionaries are skipped without error, and each one yielded is a
            // shallow copy of the request item.
            foreach (var o in seq)
                if (o is Dictionary<string, object> d) yield return new Dictionary<string, object>(d);
        }

        internal static List<string> Strings(Dictionary<string, object> p, string key)
        {
            var result = new List<string>();
            object list;
            if (!p.TryGetValue(key, out list) || list == null) return result;
            var seq = list as IEnumerable;
            if (seq == null || list is string) return result;
            // Non-string items, nulls and empty strings are dropped, so ["a", 3, ""] gives ["a"].
            foreach (var o in seq) { var s = o as string; if (s != null && s.Length > 0) result.Add(s); }
            return result;
        }

        /// <summary>
        /// Metres to mm, 4 decimals: 0.0254 becomes 25.4. With the unit Degree, radians to degrees.
        /// </summary>
        private static double[] Mm(double[] metres, double unit = MM)
        {
            // Math.Round uses its default to-even rule on ties. Example: 0.0123456 m becomes
            // 12.3456, and Math.PI / 2 with the unit Degree becomes 90.
            return metres.Select(x => Math.Round(x / unit, 4)).ToArray();
        }

        /// <summary>
        /// Resolution order: blank means the active document; then an exact full path; then title,
        /// stem or file name, unless a full path was given. More than one name match throws rather
        /// than picking one.
        /// </summary>
        internal static IModelDoc2 Doc(ISldWorks sw, string which)
        {
            // A null document list from SOLIDWORKS is treated as empty. The list is used only for
            // the path and name matches and for the titles named in the not-found message.
            var docs = (sw.GetDocuments() as object[] ?? new object[0]).OfType<IModelDoc2>().ToList();
            // A blank or whitespace name takes the active document and throws only when nothing is
            // active.
            if (string.IsNullOrWhiteSpace(which))
                return sw.IActiveDoc2 ?? throw new InvalidOperationException("no document is open");
            var want = which.Trim();
            // The path comparison ignores case, so c:\a\part1.sldprt matches C:\A\Part1.SLDPRT. A
            // document that was never saved has an empty path and cannot match here.
            var exact = docs.FirstOrDefault(d => string.Equals(d.GetPathName(), want, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;
            // BareTitle trims the trailing marker, so "Part1 *" matches "Part1". Stems compare
            // "Part1.SLDPRT" with "Part1". A full path names one file, never another folder's.
            var byName = docs.Where(d => !Path.IsPathRooted(want) && (string.Equals(BareTitle(d), want, StringComparison.OrdinalIgnoreCase)
                                      || string.Equals(Stem(BareTitle(d)), Stem(want), StringComparison.OrdinalIgnoreCase)
                                      || string.Equals(Path.GetFileName(d.GetPathName()), want, StringComparison.OrdinalIgnoreCase))).ToList();
            // Each document is tried three ways: its bare title, the stem of its bare title
            // against the stem of the request, and its saved file name. A rooted request skips all
            // three, so a full path that missed above ends in the not-found error. Example:
            // "Part1" matches a document titled "Part1.SLDPRT *" through the stem test.
            if (byName.Count == 1) return byName[0];
            // Two or more matches, for example two open files named Part1 in different folders,
            // stop the request instead of choosing one.
            if (byName.Count > 1)
                throw new InvalidOperationException("more than one open document is called " + want + "; give the full path");
            // The message lists the title of every open document so the caller can pick a name
            // that resolves.
            throw new InvalidOperationException("no open document called " + want + " (open: " + string.Join(", ", docs.Select(d => d.GetTitle())) + ")");
        }

        /// <summary>
        /// A part is reported as part, an assembly as assembly, anything else as other.
        /// </summary>
        private static Dictionary<string, object> DocInfo(IModelDoc2 d)
        {
            // GetType here is IModelDoc2's document-type method, which returns an int, not
            // object.GetType; a drawing is reported as other. The path is empty for a document
            // that was never saved, as Activate also allows.
            return new Dictionary<string, object>
            {
                { "title", d.GetTitle() },
                { "path", d.GetPathName() },
                { "type", d.GetType() == (int)swDocumentTypes_e.swDocPART ? "part" : d.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY ? "assembly" : "other" }
            };
        }

        private static void Activate(ISldWorks sw, IModelDoc2 doc)
        {
            // Nothing needs doing when the document is already in front, either as the same object
            // or with the same non-empty path. The length check stops two unsaved documents, both
            // with empty paths, from counting as the same one.
            if (ReferenceEquals(sw.IActiveDoc2, doc) || (sw.IActiveDoc2?.GetPathName() == doc.GetPathName() && doc.GetPathName().Length > 0)) return;
            int error = 0;
            var title = doc.GetTitle();
            // Activation is by title and without a rebuild. The error code is not read; the result
            // is checked below against what is actually active.
            sw.ActivateDoc3(title, false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref error);
            var active = sw.IActiveDoc2;
            // A saved document is compared by path and an unsaved one by title. A mismatch throws,
            // so no later selection or feature lands in the wrong window.
            if (active == null || (doc.GetPathName().Length > 0
                ? !string.Equals(active.GetPathName(), doc.GetPathName(), StringComparison.OrdinalIgnoreCase)
                : active.GetTitle() != title))
                throw new InvalidOperationException("could not bring " + title + " to the front (another window may share its name)");
        }

        /// <summary>The first three reference planes and their normals (elements 6..8 of the
        /// plane's transform).</summary>
        private static List<object> Planes(IModelDoc2 doc)
        {
            // Walks the top-level features in tree order and stops once three RefPlane features
            // are collected, so later planes in the tree are not listed.
            var planes = new List<object>();
            for (var f = doc.FirstFeature() as IFeature; f != null && planes.Count < 3; f = f.GetNextFeature() as IFeature)
            {
                if (f.GetTypeName2() != "RefPlane") continue;
                var rp = f.GetSpecificFeature2() as IRefPlane;
                if (rp == null) continue;
                var data = rp.Transform?.ArrayData as double[];
                // A missing or short transform gives a zero normal instead of an error, and
                // rounding to four places turns floating noise such as 1e-17 into 0.
                var normal = data != null && data.Length >= 9 ? new[] { data[6], data[7], data[8] } : new double[3];
                planes.Add(new Dictionary<string, object>
                {
                    { "name", f.Name },
                    { "normal", normal.Select(x => Math.Round(x, 4)).ToArray() }
                });
            }
            return planes;
        }

        // ---------------------------------------------------------------- part documents

        /// <summary>Create a scratch part document and leave it the active document.</summary>
        public static Dictionary<string, object> NewPart(ISldWorks sw, Dictionary<string, object> p, List<string> warnings)
        {
            // The name is checked before any folder or document work, so a bad name changes
            // nothing in SOLIDWORKS or on disk.
            var name = Str(p, "name");
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("name is required");
            // Characters a file name cannot hold, path separators among them, are refused, so the
            // name cannot reach into another folder.
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException("name has characters a file name cannot hold");

            var folder = Str(p, "folder");
            if (string.IsNullOrWhiteSpace(folder))
            {
                // Beside the active document when it lies in an allowed folder, otherwise a
                // OblaRo scratch under the user temp.
                var active = sw.IActiveDoc2?.GetPathName();
                // The active document counts only when it has been saved, giving a non-empty path,
                // and lies inside one of the allowed roots.
                folder = !string.IsNullOrEmpty(active) && ComponentEditor.IsInside(active, ComponentEditor.AllowedRoots())
                    ? Path.GetDirectoryName(active)
                    : Path.Combine(Path.GetTempPath(), "oblaro-scratch");
            }
            // The extension is added unless it is already there in any case, so "Bracket" becomes
            // Bracket.SLDPRT while "Bracket.sldprt" is kept as given.
            string path = Path.Combine(folder, name.EndsWith(".SLDPRT", StringComparison.OrdinalIgnoreCase) ? name : name + ".SLDPRT");
            // The test runs on the final path, so an explicit folder and the default folder both
            // face the same allowed-roots check.
            if (!ComponentEditor.IsInside(path, ComponentEditor.AllowedRoots()))
                throw new InvalidOperationException("refused: " + path + " is outside the OblaRo scratch folders");
            // All refusals come before NewDocument, so a refused request leaves no new window
            // behind.
            if (File.Exists(path))
                throw new InvalidOperationException("a file called " + Path.GetFileName(path) + " already exists in that folder; choose another name");

            // An open document already carrying the name would make both saves ambiguous; refuse
            // rather than let SOLIDWORKS refuse partway and leave state behind.
            var clash = (sw.GetDocuments() as object[] ?? new object[0]).OfType<IModelDoc2>()
                .FirstOrDefault(d => string.Equals(Path.GetFileNameWithoutExtension(d.GetPathName()), Path.GetFileNameWithoutExtension(path), StringComparison.OrdinalIgnoreCase));
            // Clashes are found by file stem across every open document, so an open Bracket.SLDASM
            // also blocks a new Bracket part. Unsaved documents have empty stems and cannot clash
            // with a non-empty name.
            if (clash != null)
                throw new InvalidOperationException("a document called " + clash.GetTitle() + " is already open; SOLIDWORKS cannot save another with that name. Choose another name");

            // The part is built from the user's default part template setting, and an empty
            // setting stops here before any document exists.
            string template = sw.GetUserPreferenceStringValue((int)swUserPreferenceStringValue_e.swDefaultTemplatePart);
            if (string.IsNullOrEmpty(template)) throw new InvalidOperationException("no default part template is set in SOLIDWORKS");

            // A null result throws before any save is tried.
            var doc = sw.NewDocument(template, (int)swDwgPaperSizes_e.swDwgPaperAsize, 0, 0) as IModelDoc2
                      ?? throw new InvalidOperationException("SOLIDWORKS did not create the part");
            int error = 0, warning = 0;
            // A silent SaveAs3 in the current version gives the new document its path, so DocInfo
            // and later requests can address it by that path.
            if (!doc.Extension.SaveAs3(path, (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                                       (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null, null, ref error, ref warning))
            {
                // The unsaved new part is closed, so a failed save leaves nothing behind.
                sw.CloseDoc(doc.GetTitle());
                // The numeric error from SaveAs3 goes into the message for the caller.
                throw new InvalidOperationException("the new part could not be saved as " + path + " (error " + error + ")");
            }

            var info = DocInfo(doc);
            // The plane names and normals let the next request choose a sketch plane and predict
            // which way an extrusion from it runs.
            info["planes"] = Planes(doc);
            // Only the template's file name is reported, not its folder.
            info["template"] = Path.GetFileName(template);
            info["note"] = "A sketch on a plane extrudes along that plane's normal. Lengths are in mm.";
            return info;
        }

        /// <summary>Save the document under a new path (SaveAs) inside the allowed folders.</summary>
        public static Dictionary<string, object> SaveAs(ISldWorks sw, Dictionary<string, object> p, List<string> warnings)
        {
            // The document may be given by title or path; a blank value means the active one.
            var doc = Doc(sw, Str(p, "document"));
            var path = Str(p, "path") ?? throw new ArgumentException("path is required");
            // A path with no folder must not become a relative path under whatever folder the
            // SOLIDWORKS process happens to be in.
            string docFolder = string.IsNullOrEmpty(doc.GetPathName()) ? null : Path.GetDirectoryName(doc.GetPathName());
            // GetFullPath also collapses ".." segments, so the allowed-roots test sees the real
            // target. Example: a document in D:\w\a and the path "b\c" give D:\w\a\b\c.
            string full = Path.IsPathRooted(path) ? Path.GetFullPath(path)
                        : Path.GetFullPath(Path.Combine(docFolder
                                                        ?? Path.Combine(Path.GetTempPath(), "oblaro-scratch"), path));
            // Either SOLIDWORKS extension is kept as given. Otherwise an assembly gets .SLDASM and
            // a part gets .SLDPRT, so "c" for a part becomes c.SLDPRT.
            if (!full.EndsWith(".SLDPRT", StringComparison.OrdinalIgnoreCase) &&
                !full.EndsWith(".SLDASM", StringComparison.OrdinalIgnoreCase))
                full += doc.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY ? ".SLDASM" : ".SLDPRT";
            // Checked after the extension is settled, on the exact path that SaveAs3 will write.
            if (!ComponentEditor.IsInside(full, ComponentEditor.AllowedRoots()))
                throw new InvalidOperationException("refused: " + full + " is outside the OblaRo scratch folders");
            // Unlike NewPart, the document being saved is left out of the clash search, so a
            // document can be saved again under its own stem in another allowed folder.
            var clash = (sw.GetDocuments() as object[] ?? new object[0]).OfType<IModelDoc2>()
                .FirstOrDefault(d => !ReferenceEquals(d, doc)
                    && string.Equals(Path.GetFileNameWithoutExtension(d.GetPathName()), Path.GetFileNameWithoutExtension(full), StringComparison.OrdinalIgnoreCase));
            if (clash != null)
                throw new InvalidOperationException("a document called " + clash.GetTitle() + " is already open; SOLIDWORKS cannot save another with that name");
            int error = 0, warning = 0;
            // SaveAs3 runs silently in the current version; on failure its numeric error is
            // reported and the document stays open under its old path.
            if (!doc.Extension.SaveAs3(full, (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                                       (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null, null, ref error, ref warning))
                throw new InvalidOperationException("save-as failed (error " + error + ")");
            // Built after the save, so path shows the new location.
            return DocInfo(doc);
        }

        // ---------------------------------------------------------------- sketches

        /// <summary>Sketch entities on a plane or on a face of the active part. Paired with an extrude.</summary>
        public static Dictionary<string, object> Sketch(ISldWorks sw, Dictionary<string, object> p, List<string> warnings)
        {
            // The document is named as in every other operation, by title, path or blank for the
            // active one.
            var doc = Doc(sw, Str(p, "document"));
            // Only a part can take the sketch and the features that follow it here.
            if (doc.GetType() != (int)swDocumentTypes_e.swDocPART)
                throw new InvalidOperationException(doc.GetTitle() + " is not a part; sketches for new features are made in a part document");
            // The plane selection, InsertSketch and the sketch-manager calls below run against the
            // front document, and Activate throws if a different window ends up in front.
            Activate(sw, doc);
            var extension = doc.Extension;
            // InsertSketch(true) toggles sketch editing, so a sketch left open would be closed by
            // the call below instead of a new one being opened.
            if (doc.SketchManager.ActiveSketch != null)
            {
                doc.SketchManager.InsertSketch(true);
                warnings.Add("a sketch was still open from an earlier step; it was closed first");
            }
            // The plane or face chosen next is then the only selected item when the sketch opens
            // on it.
            doc.ClearSelection2(true);

            string plane = Str(p, "plane");
            string faceRef = Str(p, "face");
            IFace2 selectedFace = null;    // kept for the face extent reported below
            // A plane name wins when both plane and face are given; the face is used only when no
            // plane is named.
            if (!string.IsNullOrEmpty(plane))
            {
                // Selected by feature name as a PLANE, for example a name NewPart reports under
                // planes.
                if (!extension.SelectByID2(plane, "PLANE", 0, 0, 0, false, 0, null, 0))
                    throw new ArgumentException("no plane called " + plane + " in " + doc.GetTitle());
            }
            else if (!string.IsNullOrEmpty(faceRef))
            {
                // The face comes as a persistent reference such as Find returns, and a reference
                // that no longer holds resolves to null and is refused.
                var face = Resolve(doc, faceRef) as IEntity;
                if (face == null) throw new ArgumentException("the face reference does not resolve in " + doc.GetTitle());
                if (!face.Select4(false, null)) throw new InvalidOperationException("the face could not be selected");
                // Kept as IFace2 only for the face-extent report after the sketch closes.
                selectedFace = face as IFace2;
            }
            else throw new ArgumentException("plane or face is required");

            var mgr = doc.SketchManager;
            // With the plane or face selected, this opens the new sketch on it.
            mgr.InsertSketch(true);
            var sketch = mgr.ActiveSketch ?? throw new InvalidOperationException("SOLIDWORKS did not open a sketch");
            // The sketch is cast to its feature so it can be named in the result and selected for
            // deletion if a later step fails.
            var sketchFeature = (IFeature)sketch;

            // Only the word model, in any case, switches to model space; any other value or none
            // means sketch coordinates.
            bool modelSpace = string.Equals(Str(p, "space"), "model", StringComparison.OrdinalIgnoreCase);
            // positions arrive in mm; with space model they are part coordinates and are mapped
            // through the model-to-sketch transform.
            var toSketch = modelSpace ? sketch.ModelToSketchTransform : null;
            var mu = (MathUtility)sw.GetMathUtility();
            // Converts one input point from mm to sketch metres. In sketch space z is ignored, so
            // (10, 20) becomes (0.01, 0.02, 0). In model space the point goes through
            // ModelToSketchTransform, and its sketch z, the offset from the plane, is dropped.
            double[] Xf(double x, double y, double z = 0)
            {
                if (toSketch == null) return new[] { x * MM, y * MM, 0.0 };
                var pm = (MathPoint)mu.CreatePoint(new[] { x * MM, y * MM, z * MM });
                var q = (MathPoint)pm.MultiplyTransform(toSketch);
                var d = (double[])q.ArrayData;
                return new[] { d[0], d[1], 0.0 };   // the point is projected onto the sketch plane
            }
            // A required number. A missing key passes null to Num, which throws with a name such
            // as r1.x2 that points at the entity and field.
            double Dm(string k, Dictionary<string, object> e2, string id)
            {
                object v; return Num(e2.TryGetValue(k, out v) ? v : null, id + "." + k);
            }
            // An optional number that defaults to 0, used for z coordinates, which only matter in
            // model space.
            double Dz(string k, Dictionary<string, object> e2, string id)
            {
                object v; return e2.TryGetValue(k, out v) && v != null ? Num(v, id + "." + k) : 0;
            }

            // Holds each entity id with the segment or array of segments made for it, and
            // SelectSegment reads dimension targets from it. Assigning to a repeated id replaces
            // the earlier entry.
            var made = new Dictionary<string, object>();   // id -> created object(s)
            // Filled only for polygons that ask for orthogonal edges or fixed corners, and worked
            // through after the corners are joined.
            var outlineRelations = new List<(string id, bool orth, List<int> fix)>();   // per polygon: orthogonal flag and fixed corners
            var createdDims = new List<object>();
            var entities = new List<object>();

            // --- sketch entities ---
            // The entities go straight into the sketch database, so SOLIDWORKS infers no
            // relations while they are drawn.
            try
            {
            // Set inside the outer try, so the catch below can switch it off again and remove the
            // partial sketch.
            mgr.AddToDB = true;
            try
            {
            // Entities are made in request order. Any bad field or unknown type throws, and the
            // outer catch then deletes the whole sketch.
            foreach (var e in Objects(p, "entities"))
            {
                // An unnamed entity gets e plus one more than the number of ids stored so far, so
                // the first unnamed entity is e1.
                var id = Str(e, "id") ?? ("e" + (made.Count + 1));
                // Type names ignore case, so centerRect arrives here as centerrect.
                var kind = (Str(e, "type") ?? "").ToLowerInvariant();
                switch (kind)
                {
                    case "rect":
                    {
                        var at = Xf(Dm("x1", e, id), Dm("y1", e, id), Dz("z1", e, id));
                        var to = Xf(Dm("x2", e, id), Dm("y2", e, id), Dz("z2", e, id));
                        // A corner pair with no width or no height in sketch coordinates is
                        // refused. In model space this happens when the two corners differ only
                        // along the plane's normal.
                        if (Math.Abs(at[0] - to[0]) < 1e-7 || Math.Abs(at[1] - to[1]) < 1e-7)
                            throw new ArgumentException(id + ": the two corners give a rectangle with no width or no height in this sketch (sketch corners " +
                                                        Math.Round(at[0] / MM, 3) + "," + Math.Round(at[1] / MM, 3) + " and " + Math.Round(to[0] / MM, 3) + "," + Math.Round(to[1] / MM, 3) + ")" +
                                                        (modelSpace ? ": with space model, vary the two coordinates that lie in the sketch plane, not the one along its normal" : ""));
                        // The created segments come back as an object array, and a null result
                        // means creation failed.
                        var r = mgr.CreateCornerRectangle(at[0], at[1], 0, to[0], to[1], 0) as object[]
                                ?? throw new InvalidOperationException(id + ": the rectangle was not created");
                        // SelectSegment finds a side by its midpoint position, not by its place in
                        // this array.
                        made[id] = r;   // bottom, right, top, left
                        entities.Add(new Dictionary<string, object> {
                            { "id", id }, { "type", "rect" }, { "edges", "bottom, right, top, left (use id.bottom etc. in dimensions)" } });
                        break;
                    }
                    case "centerrect":
                    {
                        // The centre goes through Xf like every other position, while w and h are
                        // sizes in sketch units and are not transformed.
                        var c = Xf(Dm("cx", e, id), Dm("cy", e, id), Dz("cz", e, id));
                        // w and h are full width and height in mm, halved to reach a corner: w 40
                        // and h 20 put the corner 20 mm right of the centre and 10 mm above it.
                        double w = Dm("w", e, id) * MM / 2, h = Dm("h", e, id) * MM / 2;
                        var r = mgr.CreateCenterRectangle(c[0], c[1], 0, c[0] + w, c[1] + h, 0) as object[]
                                ?? throw new InvalidOperationException(id + ": the rectangle was not created");
                        made[id] = r;
                        entities.Add(new Dictionary<string, object> { { "id", id }, { "type", "centerRect" } });
                        break;
                    }
                    case "circle":
                    {
                        var c = Xf(Dm("cx", e, id), Dm("cy", e, id), Dz("cz", e, id));
                        // d wins when both d and r are given. d 10 gives a radius of 0.005 m,
                        // while r 10 gives 0.01 m.
                        double r = e.ContainsKey("d") ? Dm("d", e, id) * MM / 2 : Dm("r", e, id) * MM;
                        var circle = mgr.CreateCircleByRadius(c[0], c[1], 0, r)
                                     ?? throw new InvalidOperationException(id + ": the circle was not created");
                        made[id] = circle;
                        // Reports the diameter back in mm: a radius of 0.005 m gives 10.
                        entities.Add(new Dictionary<string, object> { { "id", id }, { "type", "circle" }, { "d_mm", Math.Round(r * 2 / MM, 4) } });
                        break;
                    }
                    case "line":
                    {
                        var a = Xf(Dm("x1", e, id), Dm("y1", e, id), Dz("z1", e, id));
                        var b = Xf(Dm("x2", e, id), Dm("y2", e, id), Dz("z2", e, id));
                        // A single open line. Lines meant to close a region must meet end to end,
                        // and end points at the same place are joined after all entities exist.
                        var line = mgr.CreateLine(a[0], a[1], 0, b[0], b[1], 0)
                                   ?? throw new InvalidOperationException(id + ": the line was not created");
                        made[id] = line;
                        entities.Add(new Dictionary<string, object> { { "id", id }, { "type", "line" } });
                        break;
                    }
                    case "polygon":
                    {
                        object rawPts;
                        // points must be an object array with at least three entries before any
                        // cleaning.
                        if (!e.TryGetValue("points", out rawPts) || !(rawPts is object[] plist) || plist.Length < 3)
                            throw new ArgumentException(id + ": points must list at least 3 [x, y] pairs");
                        var pts = new List<double[]>();
                        foreach (var pp in plist)
                        {
                            // Each point is [x, y] or [x, y, z], and values after z are ignored.
                            var pt = pp as object[];
                            if (pt == null || pt.Length < 2) throw new ArgumentException(id + ": each point is [x, y]");
                            pts.Add(Xf(Num(pt[0], id + ".points"), Num(pt[1], id + ".points"), pt.Length > 2 ? Num(pt[2], id + ".points") : 0));
                        }
                        // A pasted shape's trailing duplicate of its first point and any back-to-back
                        // repeats close a zero-length edge that SOLIDWORKS refuses; drop them.
                        var cleaned = new List<double[]>();
                        // A point within 1e-9 m of the one before it, in sketch x and y, is
                        // dropped, so [0,0], [0,0], [10,0] keeps two points.
                        foreach (var q in pts)
                            if (cleaned.Count == 0 || Math.Abs(q[0] - cleaned[cleaned.Count - 1][0]) > 1e-9 || Math.Abs(q[1] - cleaned[cleaned.Count - 1][1]) > 1e-9)
                                cleaned.Add(q);
                        // A last point equal to the first is removed: a square given as five
                        // points, the first repeated at the end, becomes four.
                        if (cleaned.Count > 1 && Math.Abs(cleaned[0][0] - cleaned[cleaned.Count - 1][0]) < 1e-9 && Math.Abs(cleaned[0][1] - cleaned[cleaned.Count - 1][1]) < 1e-9)
                            cleaned.RemoveAt(cleaned.Count - 1);
                        // The minimum of three is checked again after cleaning, since duplicates
                        // may have brought the count below it.
                        if (cleaned.Count < 3) throw new ArgumentException(id + ": fewer than 3 distinct points");
                        pts = cleaned;
                        var segs = new List<object>();
                        // Edge i runs from point i to point i+1 and the last edge wraps back to
                        // the first point, so n points make n edges and edge 1 starts at point 1.
                        for (int i = 0; i < pts.Count; i++)
                        {
                            var a = pts[i]; var b = pts[(i + 1) % pts.Count];
                            var seg = mgr.CreateLine(a[0], a[1], 0, b[0], b[1], 0) ?? throw new InvalidOperationException(id + ": edge " + (i + 1) + " was not created (two equal points?)");
                            segs.Add(seg);
                        }
                        made[id] = segs.ToArray();
                        // The edges are the outline, so the outline is what constraints name.
                        bool ortho = e.TryGetValue("orthogonal", out var ov) && ov is bool && (bool)ov;
                        var fix = new List<int>();
                        // fix must be an object array, and each entry is truncated to an int, so
                        // 2.7 names corner 2.
                        if (e.TryGetValue("fix", out var fv) && fv is object[] fa)
                            foreach (var one in fa) fix.Add((int)Num(one, id + ".fix"));
                        // Shared corners are joined after every entity exists (below).
                        if (ortho || fix.Count > 0) outlineRelations.Add((id, ortho, fix));
                        // The edge count reported is the count after cleaning, which is also the
                        // valid range for id.1 and up in dimensions.
                        entities.Add(new Dictionary<string, object> {
                            { "id", id }, { "type", "polygon" }, { "edges", pts.Count + " edges, closed (use id.1 .. id." + pts.Count + " in dimensions)" } });
                        break;
                    }
                    default:
                        // Any other type, or a missing one, stops the sketch; the outer catch
                        // removes what was already made.
                        throw new ArgumentException(id + ": type must be rect, centerRect, circle, line or polygon");
                }
            }
            }
            finally
            {
                // AddToDB is switched off whether the loop finishes or throws, before relations
                // and dimensions are added.
                mgr.AddToDB = false;
            }

            // --- join each polygon where its edges meet ---
            int joined = 0;
            // Each pass reads the sketch points again, merges the first pair found within 1e-8 m
            // and starts over, because a merge changes the point list. The loop stops when no pair
            // is left or after 400 merges. Points from any entity count. Example: a triangle drawn
            // as three lines has six end points at three corners, so three passes merge and the
            // fourth finds nothing.
            for (int pass = 0; pass < 400; pass++)
            {
                var joints = (sketch.GetSketchPoints2() as object[] ?? new object[0])
                             .OfType<ISketchPoint>().ToList();
                ISketchPoint ja = null, jb = null;
                for (int i = 0; i < joints.Count && ja == null; i++)
                    for (int j = i + 1; j < joints.Count; j++)
                        if (Math.Abs(joints[i].X - joints[j].X) < 1e-8 && Math.Abs(joints[i].Y - joints[j].Y) < 1e-8)
                        { ja = joints[i]; jb = joints[j]; break; }
                if (ja == null) break;
                doc.ClearSelection2(true);
                ja.Select4(false, null);
                jb.Select4(true, null);
                // With both points selected, sgMERGEPOINTS makes them a single point, joining the
                // two edges at that corner.
                doc.SketchAddConstraints("sgMERGEPOINTS");
                joined++;
            }
            doc.ClearSelection2(true);
            // The caller is told how many corners were joined, and nothing is said when there were
            // none.
            if (joined > 0) warnings.Add(joined + " pairs of end points were joined into corners");

            // --- outline relations: orthogonal links, anchor corners ---
            foreach (var (polId, ortho, fix) in outlineRelations)
            {
                // The polygon's edges in creation order, so index f - 1 holds edge f.
                var segs = ((object[])made[polId]).OfType<ISketchLine>().ToList();
                if (ortho)
                    foreach (var seg in segs)
                    {
                        var st = (ISketchPoint)seg.GetStartPoint2(); var en = (ISketchPoint)seg.GetEndPoint2();
                        // Only edges already horizontal or vertical within 1e-9 m get a relation.
                        // A slanted edge is left alone, so orthogonal does not square up a skewed
                        // outline.
                        string relation = Math.Abs(st.Y - en.Y) < 1e-9 ? "sgHORIZONTAL2D" : Math.Abs(st.X - en.X) < 1e-9 ? "sgVERTICAL2D" : null;
                        if (relation != null)
                        {
                            doc.ClearSelection2(true);
                            ((ISketchSegment)seg).Select4(false, null);
                            doc.SketchAddConstraints(relation);
                        }
                    }
                foreach (int f in fix)
                {
                    // A corner number out of range becomes a warning and the remaining corners
                    // still run: for a four-edge polygon, fix 5 warns.
                    if (f < 1 || f > segs.Count) { warnings.Add(polId + ": fix " + f + " is not a corner number (1.." + segs.Count + ")"); continue; }
                    doc.ClearSelection2(true);
                    ((ISketchPoint)segs[f - 1].GetStartPoint2()).Select4(false, null);
                    // Corner f is the start of edge f, which is point f after cleaning, so a
                    // dropped duplicate shifts later corner numbers down by one.
                    doc.SketchAddConstraints("sgFIXED");
                }
                doc.ClearSelection2(true);
            }

            // --- dimensions ---
            foreach (var d in Objects(p, "dimensions"))
            {
                // An unlabelled dimension gets dim plus one more than the count of dimensions
                // added so far, and a dimension skipped after a warning does not count.
                var label = Str(d, "label") ?? ("dim" + (createdDims.Count + 1));
                doc.ClearSelection2(true);
                // between wins over of, and only when it holds exactly two non-empty strings; any
                // other count falls through to of.
                var between = Strings(d, "between");
                string of = Str(d, "of");
                bool selected;
                // The second selection is appended to the first, so both are selected when the
                // dimension is added, and && stops at the first selection that fails.
                if (between.Count == 2) selected = SelectSegment(made, between[0], false) && SelectSegment(made, between[1], true);
                else if (!string.IsNullOrEmpty(of)) selected = SelectSegment(made, of, false);
                else throw new ArgumentException(label + ": give of (one edge, line or circle) or between (two circles or lines)");
                if (!selected) throw new ArgumentException(label + ": could not select " + (of ?? string.Join(" and ", between)));

                // where the dimension text is placed
                double tx, ty;
                object at;
                // at is given in the same space as the entities and goes through Xf. Without it,
                // each new dimension is placed 5 mm further out along both sketch axes, the first
                // at (5, 5) mm and the second at (10, 10).
                if (d.TryGetValue("at", out at) && at is object[] pa2 && pa2.Length >= 2)
                {
                    var xy = Xf(Num(pa2[0], "at"), Num(pa2[1], "at"));
                    tx = xy[0]; ty = xy[1];
                }
                else { tx = MM * (createdDims.Count + 1) * 5; ty = MM * (createdDims.Count + 1) * 5; }

                // AddDimension2 dimensions the current selection. A null display dimension or
                // dimension becomes a warning and the loop moves to the next request.
                var disp = doc.AddDimension2(tx, ty, 0) as IDisplayDimension;
                var dim = disp?.GetDimension2(0);
                if (dim == null) { warnings.Add(label + ": SOLIDWORKS did not add the dimension"); continue; }
                var dname = dim.FullName;
                // val[0] is the value in mm, or in degrees for an angle (two lines that are not parallel).
                double unit = dim.GetType() == ModelReader.AngleDimensionType ? Degree : MM;
                // Only the first element of the returned array is reported.
                var val = Mm(dim.GetSystemValue3((int)swInConfigurationOpts_e.swThisConfiguration, null) as double[], unit);
                object setTo;
                if (d.TryGetValue("value", out setTo) && setTo != null)
                {
                    // The value is taken in mm (degrees), set in metres (radians), then read back so
                    // the report shows what SOLIDWORKS accepted.
                    dim.SetSystemValue3(Num(setTo, label + ".value") * unit, (int)swInConfigurationOpts_e.swThisConfiguration, null);
                    // Read back, so value_mm shows what SOLIDWORKS holds and not simply the number
                    // sent.
                    val = Mm(dim.GetSystemValue3((int)swInConfigurationOpts_e.swThisConfiguration, null) as double[], unit);
                }
                // A driven dimension is still reported, with driving false, and the warning tells
                // the caller to dimension another edge.
                bool driving = dim.DrivenState == (int)swDimensionDrivenState_e.swDimensionDriving;
                if (!driving)
                    warnings.Add(label + ": SOLIDWORKS made this a driven (reference) dimension because the sketch was already defined there; it cannot be set. Dimension another edge instead.");
                createdDims.Add(new Dictionary<string, object> {
                    { "label", label }, { "name", dname }, { "value_mm", val[0] }, { "unit", unit == MM ? "mm" : "deg" }, { "driving", driving } });
            }

            doc.ClearSelection2(true);
            // The sketch is closed only after every entity, relation and dimension has gone
            // through.
            mgr.InsertSketch(true);   // close it
            }
            catch
            {
                // A failed step leaves no half-made sketch behind.
                mgr.AddToDB = false;
                // Errors during cleanup are swallowed, so the exception rethrown is the one that
                // stopped the sketch.
                try
                {
                    // The sketch is closed first, so its feature can be selected and deleted from
                    // the tree.
                    if (mgr.ActiveSketch != null) mgr.InsertSketch(true);
                    doc.ClearSelection2(true);
                    // swDelete_Children also removes anything already built on the sketch.
                    if (sketchFeature.Select2(false, 0))
                        doc.Extension.DeleteSelection2((int)swDeleteSelectionOptions_e.swDelete_Children);
                }
                catch { }
                // A bare throw rethrows the original exception with its stack trace.
                throw;
            }

            var info = DocInfo(doc);
            info["sketch"] = sketchFeature.Name;
            // A correct closed outline has exactly one region. Zero means an open path or lines that
            // do not meet to close; an extrusion from it is refused.
            int regions = 0;
            // A failing call reads as -1, which is reported without a warning; only exactly zero
            // raises the warning.
            try { regions = sketch.GetSketchRegionCount(); } catch { regions = -1; }
            info["closed_regions"] = regions;
            if (regions == 0)
                warnings.Add("the sketch has no closed region, so it cannot be extruded or cut: close the outline (rect, polygon or a closed chain of lines)");

            // Sketch extent in model mm and, for a sketch on a face, that face's extent in sketch
            // coordinates. A boss feature's sketch must sit on the target face or nothing fuses.
            try
            {
                // The inverse of model-to-sketch takes sketch points back to part coordinates.
                var sketchToModel = sketch.ModelToSketchTransform.IInverse();
                var modelPts = new List<double[]>();
                // Every sketch point counts, including points of entities that belong to no closed
                // region.
                foreach (var sp in (sketch.GetSketchPoints2() as object[] ?? new object[0]).OfType<ISketchPoint>())
                {
                    var q = (MathPoint)mu.CreatePoint(new[] { sp.X, sp.Y, sp.Z });
                    var m = (MathPoint)q.MultiplyTransform(sketchToModel);
                    modelPts.Add((double[])m.ArrayData);
                }
                if (modelPts.Count > 0)
                    info["model_extent_mm"] = new Dictionary<string, object> {
                        { "min", Mm(new[] { modelPts.Min(v => v[0]), modelPts.Min(v => v[1]), modelPts.Min(v => v[2]) }) },
                        { "max", Mm(new[] { modelPts.Max(v => v[0]), modelPts.Max(v => v[1]), modelPts.Max(v => v[2]) }) }
                    };
                if (selectedFace != null)
                {
                    // GetBox gives two opposite corners as six numbers. All eight box corners are
                    // mapped into sketch coordinates and their minimum and maximum taken, so the
                    // range covers the face's box, which can be larger than the face.
                    var b = (double[])selectedFace.GetBox();
                    var corners = new List<double[]>();
                    foreach (double qx in new[] { b[0], b[3] })
                        foreach (double qy in new[] { b[1], b[4] })
                            foreach (double qz in new[] { b[2], b[5] })
                            {
                                var pm = (MathPoint)mu.CreatePoint(new[] { qx, qy, qz });
                                var m = (MathPoint)pm.MultiplyTransform(sketch.ModelToSketchTransform);
                                corners.Add((double[])m.ArrayData);
                            }
                    // Values are sketch x and y in mm, rounded to three places.
                    info["face_extent_in_sketch_mm"] = new Dictionary<string, object> {
                        { "x", new[] { Math.Round(corners.Min(c => c[0]) / MM, 3), Math.Round(corners.Max(c => c[0]) / MM, 3) } },
                        { "y", new[] { Math.Round(corners.Min(c => c[1]) / MM, 3), Math.Round(corners.Max(c => c[1]) / MM, 3) } },
                        { "note", "a boss on this face must be drawn inside this range (sketch coordinates); or give space model and part coordinates" }
                    };
                }
            }
            catch (Exception geoErr) { warnings.Add("sketch extent not read: " + geoErr.Message); }

            info["entities"] = entities;
            info["dimensions"] = createdDims;
            // Read after the sketch is closed, and any status other than the three named reads
            // unknown.
            int constrained = sketch.GetConstrainedStatus();
            info["constrained"] = constrained == (int)swConstrainedStatus_e.swFullyConstrained ? "fully defined"
                                : constrained == (int)swConstrainedStatus_e.swUnderConstrained ? "under defined"
                                : constrained == (int)swConstrainedStatus_e.swOverConstrained ? "over defined" : "unknown";
            return info;
        }

        /// <summary>
        /// Selects the segment a key names in made, replacing or extending the selection as append
        /// says, and returns false when nothing got selected. A key is id or id.part: poly.3 is
        /// edge 3 of a polygon, box.top a side of a rectangle.
        /// </summary>
        private static bool SelectSegment(Dictionary<string, object> made, string key, bool append)
        {
            // Midpoint x and midpoint y of a line, used to rank a rectangle's sides.
            double Mx(ISketchLine line) { return (((ISketchPoint)line.GetStartPoint2()).X + ((ISketchPoint)line.GetEndPoint2()).X) / 2; }
            double My(ISketchLine line) { return (((ISketchPoint)line.GetStartPoint2()).Y + ((ISketchPoint)line.GetEndPoint2()).Y) / 2; }

            // bits[0] is the entity id, and bits[1], when present, names the edge or side.
            var bits = key.Split('.');
            object obj;
            if (!made.TryGetValue(bits[0], out obj)) return false;
            ISketchSegment seg = null;
            var parts = obj as object[];
            // An array that is not four long is taken as a polygon and addressed by number. A
            // four-item array is addressed by number only when the part after the dot is an
            // integer, so a four-edge polygon can also be named by side, and a number picks by
            // creation order.
            if (parts != null && (parts.Length != 4 || bits.Length > 1 && int.TryParse(bits[1], out _)))
            {
                // An edge by its 1-based number; the first edge when none is given.
                int number;
                // No part after the dot means edge 1, index 0; .0 and negative numbers fail the
                // range check.
                int idx = bits.Length > 1 && int.TryParse(bits[1], out number) ? number - 1 : 0;
                if (idx < 0 || idx >= parts.Length) return false;
                seg = parts[idx] as ISketchSegment;
                return seg != null && seg.Select4(append, null);
            }
            if (parts != null)
            {
                // Four edges: the side named after the dot, the bottom when none is given.
                var edges = parts.OfType<ISketchLine>().ToList();
                // All four items must be lines, or the side lookup fails.
                if (edges.Count != 4) return false;
                // Sides ignore case, and anything other than top, left or right means bottom.
                // Bottom is the line with the lowest midpoint y. For a rectangle from 0,0 to
                // 40,20, bottom has midpoint y 0 and top has 20.
                string side = bits.Length > 1 ? bits[1].ToLowerInvariant() : "bottom";
                ISketchLine line;
                switch (side)
                {
                    case "top": line = edges.OrderByDescending(My).First(); break;
                    case "left": line = edges.OrderBy(Mx).First(); break;
                    case "right": line = edges.OrderByDescending(Mx).First(); break;
                    default: line = edges.OrderBy(My).First(); break;
                }
                seg = (ISketchSegment)line;
            }
            else seg = obj as ISketchSegment;
            if (seg == null) return false;
            return seg.Select4(append, null);
        }

        /// <summary>
        /// Maps the mate names a request may use to SOLIDWORKS mate-type codes, ignoring case;
        /// AddMate refuses any name not listed.
        /// </summary>
        private static readonly Dictionary<string, int> MateTypes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) {
            { "coincident", (int)swMateType_e.swMateCOINCIDENT }, { "concentric", (int)swMateType_e.swMateCONCENTRIC },
            { "parallel", (int)swMateType_e.swMatePARALLEL }, { "perpendicular", (int)swMateType_e.swMatePERPENDICULAR },
            { "distance", (int)swMateType_e.swMateDISTANCE }, { "angle", (int)swMateType_e.swMateANGLE },
            { "tangent", (int)swMateType_e.swMateTANGENT },
        };

        /// <summary>
        /// A null title gives an empty string instead of an exception.
        /// </summary>
        internal static string BareTitle(IModelDoc2 d) { return (d.GetTitle() ?? "").TrimEnd('*', ' '); }

        /// <summary>
        /// Drops the folder and the last extension: "Part1.SLDPRT" gives "Part1", and "a.b.SLDPRT"
        /// gives "a.b".
        /// </summary>
        internal static string Stem(string s) { return Path.GetFileNameWithoutExtension(s); }

        /// <summary>
        /// Leaves only the named sketch selected. Extrude calls it right before the feature call
        /// that works on the selection, and an unknown name throws.
        /// </summary>
        private static void SelectSketch(IModelDoc2 doc, string sketch)
        {
            doc.ClearSelection2(true);
            if (!doc.Extension.SelectByID2(sketch, "SKETCH", 0, 0, 0, false, 0, null, 0))
                throw new ArgumentException("no sketch called " + sketch + " in " + doc.GetTitle());
        }

        // --- features ---

        /// <summary>Walk every feature in the tree in order, each followed by its sub-features.</summary>
        private static IEnumerable<IFeature> Walk(IModelDoc2 doc)
        {
            // Lazily yields each top-level feature and then its direct sub-features; sub-features
            // of sub-features are not visited.
            for (var f = doc.FirstFeature() as IFeature; f != null; f = f.GetNextFeature() as IFeature)
            {
                yield return f;
                for (var sub = f.GetFirstSubFeature() as IFeature; sub != null; sub = sub.GetNextSubFeature() as IFeature)
                    yield return sub;
            }
        }

        /// <summary>
        /// Builds the shared report after a feature call. A null feature is how failure shows up
        /// here, and it throws with the likely causes.
        /// </summary>
        private static Dictionary<string, object> FeatureResult(IModelDoc2 doc, IFeature f, string what)
        {
            if (f == null) throw new InvalidOperationException(what + " failed: SOLIDWORKS made no feature. Usual causes: a boss sketched off the face it should sit on (compare the sketch's model_extent_mm with the part), a cut that removes nothing in that direction (try reverse or bothDirections), or a fillet larger than the edges allow");
            // Rebuilt before the error code and mass properties are read, so both reflect the new
            // feature.
            doc.ForceRebuild3(false);
            var info = DocInfo(doc);
            info["feature"] = f.Name;
            bool warn;
            // A nonzero code is reported with "(warning)" added when the flag is set, and zero
            // reports null.
            int err = f.GetErrorCode2(out warn);
            info["error"] = err == 0 ? null : err + (warn ? " (warning)" : "");
            var part = doc as IPartDoc;
            if (part != null)
            {
                var mass = doc.Extension.CreateMassProperty2() as IMassProperty2;
                // Volume arrives in cubic metres and is multiplied by 1e9 for mm³, so 1e-6 m³
                // reports 1000.
                if (mass != null) info["volume_mm3"] = Math.Round(mass.Volume * 1e9, 3);
                var bodies = part.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[];
                // Counts the solid bodies after the rebuild; a cut that splits the part shows as
                // 2.
                info["bodies"] = bodies != null ? bodies.Length : 0;
            }
            return info;
        }

        /// <summary>
        /// True when any parent feature of f has the sketch's name; Extrude uses it to find a
        /// sketch another feature already uses.
        /// </summary>
        private static bool IsParentOf(string sketch, IFeature f)
        {
            var parents = f.GetParents() as object[] ?? new object[0];
            foreach (var q in parents.OfType<IFeature>())
                if (q.Name == sketch) return true;
            return false;
        }

        /// <summary>Extrude or cut the selected sketch. depth is the length in mm; throughAll overrides it.</summary>
        public static Dictionary<string, object> Extrude(ISldWorks sw, Dictionary<string, object> p, bool cut, List<string> warnings)
        {
            var doc = Doc(sw, Str(p, "document"));
            Activate(sw, doc);
            string sketch = Str(p, "sketch") ?? throw new ArgumentException("sketch is required");

            // A sketch with no closed region, or one a feature already uses, cannot make a new
            // feature: check both before selecting.
            var skF = Walk(doc).FirstOrDefault(x => x.Name == sketch);
            // A sketch not found in the tree skips both checks, and SelectSketch then throws on
            // the unknown name.
            var sk = skF?.GetSpecificFeature2() as ISketch;
            if (sk != null)
            {
                int regions;
                // A failing region count reads -1 and lets the feature go ahead; only zero is
                // refused.
                try { regions = sk.GetSketchRegionCount(); } catch { regions = -1; }
                if (regions == 0)
                    throw new InvalidOperationException(sketch + " has no closed region (an open outline or lines that do not meet), so nothing can be extruded or cut from it");
                // The sketch itself is left out, so only another feature that has it as a parent
                // counts as already using it.
                if (Walk(doc).Any(x => x.Name != sketch && IsParentOf(sketch, x)))
                    throw new InvalidOperationException(sketch + " is already used by a feature; make a new sketch");
            }
            SelectSketch(doc, sketch);
            bool throughAll = Bool(p, "throughAll", false);
            double? depthMm = OptNum(p, "depth");
            if (depthMm == null && !throughAll) throw new ArgumentException("depth (mm) or throughAll is required");
            // depth is in mm, so 25 becomes 0.025 m. With throughAll and no depth, 10 mm is passed
            // as the depth.
            double depth = (depthMm ?? 10) * MM;
            bool reverse = Bool(p, "reverse", false), both = Bool(p, "bothDirections", false), midPlane = Bool(p, "midPlane", false);
            // throughAll wins over midPlane, and midPlane wins over blind.
            int endType = throughAll ? (int)swEndConditions_e.swEndCondThroughAll
                        : midPlane ? (int)swEndConditions_e.swEndCondMidPlane : (int)swEndConditions_e.swEndCondBlind;
            var fm = doc.FeatureManager;
            IFeature f;
            // The cut passes !both as its single-direction flag and, with bothDirections, repeats
            // the end condition and depth for the second direction. The extrusion call passes a
            // fixed single direction, so bothDirections changes only cuts.
            if (cut)
                f = fm.FeatureCut4(!both, false, reverse, endType, both ? endType : 0, depth, depth, false,
                                   false, false, false, 0, 0, false, false, false, false, false,
                                   true, true, true, true, false, 0, 0, false, false);
            else
                f = fm.FeatureExtrusion3(true, false, reverse, endType, 0, depth, 0, false, false,
                                         false, false, 0, 0, false, false, false, false, true, true, true,
                                         (int)swStartConditions_e.swStartSketchPlane, 0, false);
            // The label names the operation in FeatureResult's failure message.
            return FeatureResult(doc, f, cut ? "the cut" : "the extrusion");
        }

        /// <summary>Fillet or chamfer edges named by reference (see cad.find_geometry).</summary>
        public static Dictionary<string, object> Fillet(ISldWorks sw, Dictionary<string, object> p, bool chamfer, List<string> warnings)
        {
            var doc = Doc(sw, Str(p, "document"));
            Activate(sw, doc);
            // Edge references are the ref values Find returns with kind edge.
            var refs = Strings(p, "edges");
            if (refs.Count == 0) throw new ArgumentException("edges (references from cad.find_geometry) are required");
            // A fillet reads radius and a chamfer reads distance, both in mm and both required: 2
            // becomes 0.002 m.
            double size = Num((p.TryGetValue(chamfer ? "distance" : "radius", out var sv) ? sv : null), chamfer ? "distance" : "radius") * MM;
            doc.ClearSelection2(true);
            int selected = 0;
            foreach (var r in refs)
            {
                var edge = Resolve(doc, r) as IEntity;
                // A reference that no longer resolves is warned about with only its first 12
                // characters and skipped; the rest still go in.
                if (edge == null) { warnings.Add("an edge reference no longer resolves (the geometry changed): " + r.Substring(0, Math.Min(12, r.Length))); continue; }
                // Each edge is appended to the selection, and selected counts the ones actually
                // picked up, reported as edges.
                if (edge.Select4(true, null)) selected++;
            }
            if (selected == 0) throw new InvalidOperationException("none of the edges could be selected");
            // chamfer: the given distance at 45 degrees; fillet: a constant radius of the given size.
            IFeature f = chamfer
                ? doc.FeatureManager.InsertFeatureChamfer((int)swFeatureChamferOption_e.swFeatureChamferTangentPropagation, (int)swChamferType_e.swChamferAngleDistance, size, Math.PI / 4, 0, 0, 0, 0) as IFeature
                : doc.FeatureManager.FeatureFillet3(195, size, 0, 0, 0, 0, 0, null, null, null, null, null, null, null) as IFeature;
            // The count of selected edges is added to the shared feature report.
            var info = FeatureResult(doc, f, chamfer ? "the chamfer" : "the fillet");
            info["edges"] = selected;
            return info;
        }

        /// <summary>Assign a material from a material database.</summary>
        public static Dictionary<string, object> SetMaterial(ISldWorks sw, Dictionary<string, object> p, List<string> warnings)
        {
            var doc = Doc(sw, Str(p, "document"));
            var part = doc as IPartDoc;
            if (part == null) throw new InvalidOperationException(doc.GetTitle() + " is not a part");
            string name = Str(p, "material") ?? throw new ArgumentException("material is required, for example 6061 Alloy");
            // With no database given, the SOLIDWORKS Materials library is used.
            string database = Str(p, "database") ?? "SOLIDWORKS Materials";
            string before, dbBefore;
            // The empty configuration name is passed to the get and set calls alike, and before
            // keeps the previous material for the report.
            before = part.GetMaterialPropertyName2("", out dbBefore);
            part.SetMaterialPropertyName2("", database, name);
            string after, dbAfter;
            after = part.GetMaterialPropertyName2("", out dbAfter);
            // Whether the set worked is judged by reading the name back and comparing it without
            // regard to case.
            if (!string.Equals(after, name, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("SOLIDWORKS did not set " + name + " from " + database + " (the material is " + (string.IsNullOrEmpty(after) ? "none" : after) + "); check the name in the material library");
            var info = DocInfo(doc);
            // An empty previous material is reported as null.
            info["before"] = string.IsNullOrEmpty(before) ? null : before;
            info["material"] = after;
            info["database"] = dbAfter;
            // Density is computed from mass and volume.
            var mass = doc.Extension.CreateMassProperty2() as IMassProperty2;
            if (mass != null) {
                info["mass_kg"] = Math.Round(mass.Mass, 6);
                // Mass is in kg and volume in m³: 0.27 kg over 0.0001 m³ gives 2700 kg/m³. A zero
                // volume reports null.
                info["density_kg_m3"] = mass.Volume > 0 ? (double?)Math.Round(mass.Mass / mass.Volume, 1) : null;
            }
            return info;
        }

        // --- geometry references ------------------------------------------------

        private static string Ref(IModelDoc2 doc, object entity)
        {
            // Encodes the persistent reference bytes as base64 so they travel as text in results;
            // Resolve decodes them again.
            return Convert.ToBase64String(doc.Extension.GetPersistReference3(entity) as byte[]
                ?? throw new InvalidOperationException("SOLIDWORKS gave no persistent reference"));
        }

        internal static object Resolve(IModelDoc2 doc, string reference)
        {
            byte[] bytes;
            // Text that is not base64 is reported as not being a reference, instead of passing the
            // decode error on.
            try { bytes = Convert.FromBase64String(reference); }
            catch { throw new ArgumentException("not a geometry reference (use the ref values cad.find_geometry returns)"); }
            int error;
            // The status, not the returned object, tells whether the reference still holds.
            var obj = doc.Extension.GetObjectByPersistReference3(bytes, out error);
            // Any status other than Ok gives null, and each caller turns that null into its own
            // error or warning.
            return error == (int)swPersistReferencedObjectStates_e.swPersistReferencedObject_Ok ? obj : null;
        }

        /// <summary>Faces or edges of the part or of the visible components, with persistent
        /// references the other geometry skills act on. Lengths are in mm.</summary>
        public static Dictionary<string, object> Find(ISldWorks sw, Dictionary<string, object> p, List<string> warnings)
        {
            var doc = Doc(sw, Str(p, "document"));
            // kind defaults to face, and any value other than edge walks faces.
            string kind = (Str(p, "kind") ?? "face").ToLowerInvariant();
            string surface = (Str(p, "surface") ?? "").ToLowerInvariant();
            string component = Str(p, "component");
            double? radius = OptNum(p, "radius");
            double? diameter = OptNum(p, "diameter");
            // A diameter overrides radius when both are given: diameter 8 gives radius 4.
            if (diameter != null) radius = diameter / 2;   // the geometry is given as a diameter
            // normal and near must be arrays of exactly three numbers, or they count as not given.
            // normal is compared by dot product and so should have length 1, and near is a point
            // in mm.
            double[] normal = p.TryGetValue("normal", out var nv) && nv is object[] na && na.Length == 3
                ? na.Select(x => Num(x, "normal")).ToArray() : null;
            double[] near = p.TryGetValue("near", out var nnv) && nnv is object[] ra && ra.Length == 3
                ? ra.Select(x => Num(x, "near")).ToArray() : null;
            double? limit = OptNum(p, "limit");
            // At most 40 items are returned unless limit says otherwise, while the total match
            // count is still reported.
            int limitN = (int)(limit ?? 40);

            // bodies to walk, each with the transform that places it at its use
            var bodies = new List<(IBody2 body, string comp, MathTransform xf)>();
            // In an assembly, GetComponents(false) gives components at every level, and suppressed
            // or hidden ones are skipped.
            if (doc.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY)
            {
                var asm = (IAssemblyDoc)doc;
                foreach (var comp in (asm.GetComponents(false) as object[] ?? new object[0]).OfType<IComponent2>())
                {
                    if (comp.IsSuppressed() || comp.IsHidden(true)) continue;
                    // The component filter compares Name2 exactly, ignoring case.
                    if (!string.IsNullOrEmpty(component) && !string.Equals(comp.Name2, component, StringComparison.OrdinalIgnoreCase)) continue;
                    object solid;
                    var list = comp.GetBodies3((int)swBodyType_e.swSolidBody, out solid) as object[];
                    // Each body keeps its component's transform, so reported positions are in
                    // assembly coordinates.
                    var xf = comp.Transform2;   // component -> assembly
                    foreach (var b in (list ?? new object[0]).OfType<IBody2>()) bodies.Add((b, comp.Name2, xf));
                }
                // A component filter that matched no visible body throws instead of returning an
                // empty list.
                if (!string.IsNullOrEmpty(component) && bodies.Count == 0) throw new ArgumentException("no visible component called " + component);
            }
            else
            {
                var part = doc as IPartDoc;
                // In a part, bodies carry no transform and positions stay in part coordinates.
                if (part != null) foreach (var b in (part.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[] ?? new object[0]).OfType<IBody2>()) bodies.Add((b, null, null));
            }

            var results = new List<Dictionary<string, object>>();
            // Holds the radii rejected by the radius filter, sorted and without repeats, for the
            // hint shown when nothing matches.
            var foundRadii = new SortedSet<double>();
            int total = 0;
            var mu = (MathUtility)sw.GetMathUtility();
            foreach (var (body, placed, xf) in bodies)
            {
                // points, directions and boxes from the body's own coordinates into the assembly's
                double[] Pt(double[] p3)
                {
                    if (xf == null) return p3;
                    return (double[])((MathPoint)((MathPoint)mu.CreatePoint(new[] { p3[0], p3[1], p3[2] })).MultiplyTransform(xf)).ArrayData;
                }
                double[] Dir(double[] v3)
                {
                    if (xf == null) return v3;
                    return (double[])((MathVector)((MathVector)mu.CreateVector(new[] { v3[0], v3[1], v3[2] })).MultiplyTransform(xf)).ArrayData;
                }
                // Maps all eight corners and takes their minimum and maximum, so a rotated
                // component's box grows to stay aligned with the assembly axes.
                double[] Box(double[] b6)
                {
                    if (xf == null) return b6;
                    var pts = new List<double[]>();
                    foreach (double x in new[] { b6[0], b6[3] })
                        foreach (double y in new[] { b6[1], b6[4] })
                            foreach (double z in new[] { b6[2], b6[5] }) pts.Add(Pt(new[] { x, y, z }));
                    return new[] { pts.Min(q => q[0]), pts.Min(q => q[1]), pts.Min(q => q[2]), pts.Max(q => q[0]), pts.Max(q => q[1]), pts.Max(q => q[2]) };
                }
                if (kind == "edge")
                {
                    foreach (var e in (body.GetEdges() as object[] ?? new object[0]).OfType<IEdge>())
                    {
                        var c = e.IGetCurve();
                        var item = new Dictionary<string, object> { { "component", placed } };
                        var sv = e.GetStartVertex() as IVertex; var ev = e.GetEndVertex() as IVertex;
                        // An edge without vertices has no start or end, so no length or near
                        // distance is reported for it.
                        double[] start = sv != null ? Pt((double[])sv.GetPoint()) : null;
                        double[] end = ev != null ? Pt((double[])ev.GetPoint()) : null;
                        if (c.IsLine())
                        {
                            // Edge filters use line and circle. Face filters use plane and
                            // cylinder, and any non-empty surface drops other face types. A radius
                            // keeps only circles and cylinders.
                            if (surface == "circle" || radius != null) continue;
                            // The direction is taken from elements 3 to 5 of LineParams and mapped
                            // like any direction.
                            var prm = (double[])c.LineParams;
                            var d = Dir(new[] { prm[3], prm[4], prm[5] });
                            item["curve"] = "line";
                            item["direction"] = new[] { Math.Round(d[0], 4), Math.Round(d[1], 4), Math.Round(d[2], 4) };
                            // A line must be parallel or anti-parallel to normal, within 0.001 on
                            // the dot product, so a direction of (0,0,-1) passes for normal
                            // (0,0,1).
                            if (normal != null && Math.Abs(Math.Abs(d[0] * normal[0] + d[1] * normal[1] + d[2] * normal[2]) - 1) > 0.001) continue;
                        }
                        else if (c.IsCircle())
                        {
                            if (surface == "line") continue;
                            // The centre is read from elements 0 to 2 of CircleParams and the
                            // radius from element 6, in metres.
                            var prm = (double[])c.CircleParams;
                            item["curve"] = "circle";
                            item["centre_mm"] = Mm(Pt(new[] { prm[0], prm[1], prm[2] }));
                            item["radius_mm"] = Math.Round(prm[6] / MM, 4);
                            // A circle within 0.05 mm of the asked radius is kept. With radius 5,
                            // 4.96 is kept while 5.1 is dropped and added to the hint list.
                            if (radius != null && Math.Abs(prm[6] / MM - radius.Value) > 0.05) { foundRadii.Add(Math.Round(prm[6] / MM, 3)); continue; }
                        }
                        else if (surface == "line" || surface == "circle" || radius != null) continue;
                        else item["curve"] = "other";
                        if (start != null) item["start_mm"] = Mm(start);
                        if (end != null) item["end_mm"] = Mm(end);
                        // This is the straight distance between the end points, so for an arc it
                        // is the chord, not the arc length.
                        if (start != null && end != null) item["length_mm"] = Math.Round(Math.Sqrt(Math.Pow(start[0] - end[0], 2) + Math.Pow(start[1] - end[1], 2) + Math.Pow(start[2] - end[2], 2)) / MM, 4);
                        if (near != null && start != null && end != null)
                        {
                            // Distance to near is measured from the midpoint between the end
                            // points, in mm.
                            var mid = new[] { (start[0] + end[0]) / 2 / MM, (start[1] + end[1]) / 2 / MM, (start[2] + end[2]) / 2 / MM };
                            item["distance_to_near_mm"] = Math.Round(Math.Sqrt(Math.Pow(mid[0] - near[0], 2) + Math.Pow(mid[1] - near[1], 2) + Math.Pow(mid[2] - near[2], 2)), 3);
                        }
                        // total counts every match, including those past the limit.
                        total++;
                        item["ref"] = Ref(doc, e);
                        results.Add(item);
                    }
                    // Edge mode never falls through to the face loop below.
                    continue;
                }
                foreach (var f in (body.GetFaces() as object[] ?? new object[0]).OfType<IFace2>())
                {
                    var s = (ISurface)f.GetSurface();
                    // GetArea in m² times 1e6 gives mm².
                    var item = new Dictionary<string, object> { { "component", placed }, { "area_mm2", Math.Round(f.GetArea() * 1e6, 3) } };
                    double[] box = Box((double[])f.GetBox());
                    // The centre is the middle of the bounding box, which for a curved face can
                    // lie off the face.
                    double[] centre = { (box[0] + box[3]) / 2, (box[1] + box[4]) / 2, (box[2] + box[5]) / 2 };
                    if (s.IsPlane())
                    {
                        if (surface == "cylinder" || radius != null) continue;
                        var n = Dir((double[])f.Normal);
                        item["surface"] = "plane";
                        item["normal"] = n.Select(x => Math.Round(x, 4)).ToArray();
                        // Unlike lines and cylinders, a plane must face the same way as normal,
                        // with a dot product of at least 0.999, so a face with normal (0,0,-1) is
                        // dropped for (0,0,1).
                        if (normal != null && n[0] * normal[0] + n[1] * normal[1] + n[2] * normal[2] < 0.999) continue;
                    }
                    else if (s.IsCylinder())
                    {
                        if (surface == "plane") continue;
                        // The axis direction is read from elements 3 to 5 and the radius from
                        // element 6 of CylinderParams.
                        var prm = (double[])s.CylinderParams;
                        var axis = Dir(new[] { prm[3], prm[4], prm[5] });
                        item["surface"] = "cylinder";
                        item["axis"] = new[] { Math.Round(axis[0], 4), Math.Round(axis[1], 4), Math.Round(axis[2], 4) };
                        item["radius_mm"] = Math.Round(prm[6] / MM, 4);
                        if (radius != null && Math.Abs(prm[6] / MM - radius.Value) > 0.05) { foundRadii.Add(Math.Round(prm[6] / MM, 3)); continue; }
                        // The cylinder axis may point either way along normal.
                        if (normal != null && Math.Abs(Math.Abs(axis[0] * normal[0] + axis[1] * normal[1] + axis[2] * normal[2]) - 1) > 0.001) continue;
                    }
                    else
                    {
                        // Other surface types are kept only when neither a surface nor a radius
                        // filter is set.
                        if (surface.Length > 0 || radius != null) continue;
                        item["surface"] = "other";
                    }
                    item["centre_mm"] = Mm(centre);
                    item["box_mm"] = Mm(box);
                    // Measured from the box centre to near, in mm.
                    if (near != null) item["distance_to_near_mm"] = Math.Round(Math.Sqrt(Math.Pow(centre[0] / MM - near[0], 2) + Math.Pow(centre[1] / MM - near[1], 2) + Math.Pow(centre[2] / MM - near[2], 2)), 3);
                    total++;
                    item["ref"] = Ref(doc, f);
                    results.Add(item);
                }
            }
            // With near, results are sorted nearest first before the limit is applied, so the
            // limit keeps the closest; items without a distance sort last.
            if (near != null) results = results.OrderBy(r => r.TryGetValue("distance_to_near_mm", out var d2) && d2 is double dd ? dd : double.MaxValue).ToList();
            var info = DocInfo(doc);
            info["matches"] = total;
            // The hint appears only when nothing matched and the radius filter turned some radii
            // away, listing up to 20 of them.
            if (total == 0 && foundRadii.Count > 0)
                info["hint"] = "nothing at that size; radii present (mm): " + string.Join(", ", foundRadii.Take(20));
            info["items"] = results.Take(limitN).ToList();
            // The note tells the caller that more items matched than were returned.
            if (total > limitN) info["note"] = total + " matched; " + limitN + " shown. Narrow with surface, radius, normal, near or component.";
            // States the coordinate frame the reported positions use.
            info["units"] = doc.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY ? "mm, assembly coordinates" : "mm, part coordinates";
            return info;
        }

        // --- assembly mates -----------------------------------------------------

        public static Dictionary<string, object> AddMate(ISldWorks sw, Dictionary<string, object> p, List<string> warnings)
        {
            var doc = Doc(sw, Str(p, "document"));
            if (doc.GetType() != (int)swDocumentTypes_e.swDocASSEMBLY) throw new InvalidOperationException(doc.GetTitle() + " is not an assembly");
            Activate(sw, doc);
            string type = Str(p, "type") ?? throw new ArgumentException("type is required: coincident, concentric, parallel, perpendicular, distance, angle or tangent");
            // Mate names ignore case, following the MateTypes comparer.
            if (!MateTypes.TryGetValue(type, out var mateType)) throw new ArgumentException("unknown mate type " + type);
            string ra = Str(p, "a") ?? throw new ArgumentException("a (a face or edge reference) is required");
            string rb = Str(p, "b") ?? throw new ArgumentException("b (a face or edge reference) is required");
            // mm and degrees in; the API is SI (metres, radians)
            string align = (Str(p, "align") ?? "closest").ToLowerInvariant();
            // align accepts aligned, anti or anti-aligned, and any other value, a typo included,
            // means closest.
            int alignment = align == "aligned" ? (int)swMateAlign_e.swMateAlignALIGNED
                          : align == "anti" || align == "anti-aligned" ? (int)swMateAlign_e.swMateAlignANTI_ALIGNED : (int)swMateAlign_e.swMateAlignCLOSEST;
            // distance and angle default to 0 and are passed in metres and radians: 5 becomes
            // 0.005 and 90 becomes about 1.5708.
            double dist = (OptNum(p, "distance") ?? 0) * MM;
            double ang = (OptNum(p, "angle") ?? 0) * Degree;
            bool flip = Bool(p, "flip", false);

            doc.ClearSelection2(true);
            var a = Resolve(doc, ra) as IEntity;
            if (a == null) throw new ArgumentException("reference a does not resolve in " + doc.GetTitle());
            var b = Resolve(doc, rb) as IEntity;
            if (b == null) throw new ArgumentException("reference b does not resolve in " + doc.GetTitle());
            // a is selected fresh and b is appended, so the mate gets exactly that pair.
            if (!a.Select4(false, null) || !b.Select4(true, null)) throw new InvalidOperationException("the two entities could not be selected");

            int error;
            var asm = (IAssemblyDoc)doc;
            // The same distance goes into all three distance arguments, and the same angle into
            // all three angle arguments.
            var mate = asm.AddMate5(mateType, alignment, flip, dist, dist, dist, 0, 0, ang, ang, ang, false, false, 0, out error) as IMate2;
            doc.ClearSelection2(true);
            // Either a null mate or any status other than NoError throws, with MateError putting
            // the status into words.
            if (mate == null || error != (int)swAddMateError_e.swAddMateError_NoError)
                throw new InvalidOperationException("SOLIDWORKS refused the " + type + " mate (status " + error + "): " + MateError(error));
            // Rebuilt before the mate's error code and the component statuses are read.
            doc.EditRebuild3();
            var f = (IFeature)mate;
            bool warn;
            int fe = f.GetErrorCode2(out warn);
            var info = DocInfo(doc);
            info["mate"] = f.Name;
            info["type"] = type;
            info["error"] = fe == 0 ? null : fe + (warn ? " (warning)" : "");
            var comps = new List<object>();
            // Each mated entity's component is reported with its constrained status, and entities
            // with no component are skipped.
            for (int i = 0; i < mate.GetMateEntityCount(); i++)
            {
                var e = mate.MateEntity(i);
                var comp = e?.ReferenceComponent;
                if (comp != null) comps.Add(new Dictionary<string, object> { { "component", comp.Name2 }, { "constrained", Constrained(comp.GetConstrainedStatus()) } });
            }
            info["components"] = comps;
            return info;
        }

        /// <summary>
        /// Codes not listed read unknown; AddMate's message already carries the number.
        /// </summary>
        private static string MateError(int status)
        {
            switch (status)
            {
                case (int)swAddMateError_e.swAddMateError_IncorrectSelections: return "the selections do not suit this mate type";
                case (int)swAddMateError_e.swAddMateError_IncorrectMateType: return "wrong mate type for these entities";
                case (int)swAddMateError_e.swAddMateError_IncorrectAlignment: return "the alignment cannot be met";
                case (int)swAddMateError_e.swAddMateError_IncorrectGearRatios: return "gear ratio";
                default: return "unknown";
            }
        }

        /// <summary>
        /// Unknown codes keep their number in the text, unlike the sketch status in Sketch.
        /// </summary>
        internal static string Constrained(int s)
        {
            switch (s)
            {
                case (int)swConstrainedStatus_e.swFullyConstrained: return "fully defined";
                case (int)swConstrainedStatus_e.swUnderConstrained: return "under defined";
                case (int)swConstrainedStatus_e.swOverConstrained: return "over defined";
                default: return "unknown (" + s + ")";
            }
        }

        /// <summary>Delete a named feature or sketch, with its absorbed and child features, and rebuild.</summary>
        public static Dictionary<string, object> DeleteFeature(ISldWorks sw, Dictionary<string, object> p, List<string> warnings)
        {
            var doc = Doc(sw, Str(p, "document"));
            Activate(sw, doc);
            string name = Str(p, "name") ?? throw new ArgumentException("name is required");
            // The feature is looked up through FeatureByName on a part or an assembly first, then
            // by walking the tree and its sub-features, ignoring case.
            IFeature f = (doc as IPartDoc)?.FeatureByName(name) as IFeature
                         ?? (doc as IAssemblyDoc)?.FeatureByName(name) as IFeature
                         ?? Walk(doc).FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (f == null) throw new ArgumentException("no feature called " + name + " in " + doc.GetTitle());
            doc.ClearSelection2(true);
            if (!f.Select2(false, 0)) throw new InvalidOperationException("could not select " + name);
            // Absorbed and child features go with it, and a false return throws.
            if (!doc.Extension.DeleteSelection2((int)swDeleteSelectionOptions_e.swDelete_Absorbed | (int)swDeleteSelectionOptions_e.swDelete_Children)) throw new InvalidOperationException("SOLIDWORKS did not delete " + name);
            // The rebuild runs before the report, so DocInfo describes the document after the
            // deletion.
            doc.ForceRebuild3(false);
            var info = DocInfo(doc);
            info["deleted"] = name;
            return info;
        }

        /// <summary>Delete a top-level component from the assembly, with its children, and rebuild.</summary>
        public static Dictionary<string, object> DeleteComponent(ISldWorks sw, Dictionary<string, object> p, List<string> warnings)
        {
            var doc = Doc(sw, Str(p, "document"));
            if (doc.GetType() != (int)swDocumentTypes_e.swDocASSEMBLY)
                throw new InvalidOperationException(doc.GetTitle() + " is not an assembly");
            Activate(sw, doc);
            string name = Str(p, "component") ?? throw new ArgumentException("component is required");
            var asm = (IAssemblyDoc)doc;
            // Only top-level components are searched, matched by Name2 ignoring case.
            var comp = (asm.GetComponents(true) as object[] ?? new object[0]).OfType<IComponent2>()
                .FirstOrDefault(c => string.Equals(c.Name2, name, StringComparison.OrdinalIgnoreCase));
            if (comp == null) throw new ArgumentException("no top-level component called " + name);
            doc.ClearSelection2(true);
            if (!comp.Select4(false, null, false)) throw new InvalidOperationException("could not select " + name);
            // Child features of the component go with it, and a false return throws.
            if (!doc.Extension.DeleteSelection2((int)swDeleteSelectionOptions_e.swDelete_Children))
                throw new InvalidOperationException("SOLIDWORKS did not delete " + name);
            doc.EditRebuild3();
            var info = DocInfo(doc);
            info["deleted"] = name;
            return info;
        }

        public static Dictionary<string, object> Measure(ISldWorks sw, Dictionary<string, object> p, List<string> warnings)
        {
            // The measure works in the active document, so the named document is brought up
            // for the duration and the previous one restored after.
            var doc = Doc(sw, Str(p, "document"));
            // The front document is recorded before Activate, so the finally block can bring it
            // back even when measuring throws.
            var previous = sw.IActiveDoc2;
            try
            {
                Activate(sw, doc);
                return MeasureIn(sw, doc, p);
            }
            finally
            {
                // Restored only when something was in front before and a different document is in
                // front now; the restore's error code is not read.
                if (previous != null && !ReferenceEquals(previous, sw.IActiveDoc2))
                {
                    int err = 0;
                    sw.ActivateDoc3(previous.GetTitle(), false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref err);
                }
            }
        }

        private static Dictionary<string, object> MeasureIn(ISldWorks sw, IModelDoc2 doc, Dictionary<string, object> p)
        {
            // results come back in metres and radians; reported in mm and degrees, -1 where not measured
            Func<double, object> LengthMm = x => x < 0 ? (object)-1.0 : Math.Round(x / MM, 4);
            var a = Resolve(doc, Str(p, "a") ?? throw new ArgumentException("a is required")) as IEntity ?? throw new ArgumentException("reference a does not resolve");
            var b = Resolve(doc, Str(p, "b") ?? throw new ArgumentException("b is required")) as IEntity ?? throw new ArgumentException("reference b does not resolve");
            doc.ClearSelection2(true);
            // The selection results are not checked here; Calculate reports the failure instead.
            a.Select4(false, null); b.Select4(true, null);
            var m = (IMeasure)(doc.Extension.CreateMeasure() ?? throw new InvalidOperationException("SOLIDWORKS could not create a measure"));
            m.ArcOption = 1;
            // Measures the two entities selected just above.
            bool ok = m.Calculate(null);
            // The selection is cleared before the result is checked, so a failed measure leaves
            // nothing selected.
            doc.ClearSelection2(true);
            if (!ok) throw new InvalidOperationException("SOLIDWORKS could not measure between these two");

            var info = DocInfo(doc);
            info["distance_mm"] = LengthMm(m.Distance);
            info["normal_distance_mm"] = LengthMm(m.NormalDistance);
            info["centre_distance_mm"] = LengthMm(m.CenterDistance);
            // A negative angle, which means not measured, is reported as null and not -1, unlike
            // the lengths.
            info["angle_deg"] = m.Angle < 0 ? (object)null : Math.Round(m.Angle / Degree, 4);
            info["is_parallel"] = m.IsParallel;
            info["is_perpendicular"] = m.IsPerpendicular;
            return info;
        }
    }
}
