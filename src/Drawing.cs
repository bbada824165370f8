/*
 * Builds, reads, annotates and exports drawings through the host API, converting every length
 * between the host's metres and the caller's millimetres. Create checks the model, opens a new
 * drawing from the user's default template and places each requested view at a share of the first
 * sheet's size. Read walks every sheet and view into nested dictionaries. Annotate adds notes on
 * the first sheet and, optionally, the model's dimensions. Export checks the document and the
 * extension, then hands off to Exporter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace OblaRo.SolidWorks.AddIn
{
    /// <summary>Drawings of parts and assemblies: made from the default drawing template, read back,
    /// annotated and exported. Lengths are in mm, as the other skills speak them.</summary>
    internal static class Drawing
    {
        /// <summary>
        /// Metres per millimetre: dividing a host length by it gives mm, and multiplying a mm value
        /// by it gives metres.
        /// </summary>
        private const double MM = 0.001;
        private static readonly string[] StandardViews = { "*Front", "*Top", "*Right", "*Isometric" };
        // Where each standard view sits on the sheet, as a share of its width and height: third-angle
        // projection, top above front, right beside it, the isometric view at the upper right.
        private static readonly Dictionary<string, double[]> Places = new Dictionary<string, double[]>
        {
            ["*Front"] = new[] { 0.3, 0.35 }, ["*Top"] = new[] { 0.3, 0.75 }, ["*Right"] = new[] { 0.7, 0.35 }, ["*Isometric"] = new[] { 0.7, 0.75 },
        };

        /// <summary>
        /// The cast happens only after the type check, so a part or assembly fails with a message
        /// naming it rather than with an invalid cast.
        /// </summary>
        private static IDrawingDoc AsDrawing(IModelDoc2 doc) =>
            doc.GetType() == (int)swDocumentTypes_e.swDocDRAWING ? (IDrawingDoc)doc
                : throw new InvalidOperationException(doc.GetTitle() + " is not a drawing");

        /// <summary>
        /// Converts a host array of metres to mm rounded to 3 places, so 0.1234567 becomes 123.457.
        /// </summary>
        private static double[] Mm(object metres) => ((double[])metres).Select(v => Math.Round(v / MM, 3)).ToArray();

        private static Dictionary<string, object> ViewInfo(IView v) => new Dictionary<string, object>
        {
            ["name"] = v.GetName2(),
            ["orientation"] = v.GetOrientationName().TrimStart('*').ToLowerInvariant(),
            ["model"] = v.GetReferencedModelName(),
            ["scale"] = Math.Round(v.ScaleDecimal, 6),
            ["positionMm"] = Mm(v.Position),
        };

        private static List<object> Notes(object notes) =>
            ((notes as object[]) ?? new object[0]).OfType<INote>()
                .Select(n => (object)new Dictionary<string, object> { ["text"] = n.GetText(), ["positionMm"] = Mm(n.GetTextPoint2()).Take(2).ToArray() }).ToList();

        private static Dictionary<string, object> SheetInfo(ISheet sheet)
        {
            // Properties are read by index: 5 and 6 are used as width and height in metres, and 2
            // over 3 as the scale. A zero at index 3 gives a scale of 1 instead of a division by
            // zero; values of 1 and 2 give 0.5.
            var p = (double[])sheet.GetProperties2();
            return new Dictionary<string, object>
            {
                ["name"] = sheet.GetName(),
                ["sizeMm"] = new[] { Math.Round(p[5] / MM, 1), Math.Round(p[6] / MM, 1) },
                ["scale"] = p[3] == 0 ? 1 : Math.Round(p[2] / p[3], 6),
            };
        }

        /// <summary>A new drawing of the named or active part or assembly, with its standard views or those named.</summary>
        public static Dictionary<string, object> Create(ISldWorks sw, Dictionary<string, object> p, List<string> warnings)
        {
            var model = Modeler.Doc(sw, Modeler.Str(p, "document"));
            if (model.GetType() == (int)swDocumentTypes_e.swDocDRAWING) throw new ArgumentException(model.GetTitle() + " is a drawing; give a part or assembly");
            if (string.IsNullOrEmpty(model.GetPathName()))
                throw new InvalidOperationException(model.GetTitle() + " has never been saved; a drawing needs the model's file (document.save_as first)");
            // "front", "*Front" and "FRONT" all name the *Front view.
            var names = Modeler.Strings(p, "views").Select(v => v.TrimStart('*')).Where(v => v.Length > 0)
                .Select(v => "*" + char.ToUpperInvariant(v[0]) + v.Substring(1).ToLowerInvariant()).ToList();
            // When no names are given, or every given name is empty once stars are trimmed, the
            // four standard views are used; a lone "*" is dropped because it leaves no letters.
            if (names.Count == 0) names = StandardViews.ToList();
            double? scale = Modeler.OptNum(p, "scale");
            if (scale != null && scale <= 0) throw new ArgumentException("scale must be above 0");

            // The drawing comes from the user's default drawing template, so without one the
            // request fails before any document is opened.
            string template = sw.GetUserPreferenceStringValue((int)swUserPreferenceStringValue_e.swDefaultTemplateDrawing);
            if (string.IsNullOrEmpty(template)) throw new InvalidOperationException("no default drawing template is set in SOLIDWORKS");
            var doc = sw.NewDocument(template, (int)swDwgPaperSizes_e.swDwgPaperAsize, 0, 0) as IModelDoc2
                      ?? throw new InvalidOperationException("SOLIDWORKS did not create the drawing");
            var drawing = AsDrawing(doc);
            // Only the first sheet is used, and its properties give the size that view positions
            // are scaled against.
            var sheet = drawing.Sheet(((object[])drawing.GetSheetNames())[0] as string);
            var size = (double[])sheet.GetProperties2();

            var views = new List<object>();
            for (int i = 0; i < names.Count; i++)
            {
                // Standard views sit at their share of the sheet, so *Front on a 0.4 × 0.3 m sheet
                // goes to (0.12, 0.105) m. Any other name goes along a row at 15% of the height,
                // with x at 0.2, 0.4, 0.6 and 0.8, then back to 0.2 for the fifth.
                var at = Places.TryGetValue(names[i], out var place) ? place : new[] { 0.2 + 0.2 * (i % 4), 0.15 };
                // Views are made from the model's saved file path, which is why an unsaved model
                // is refused above.
                var view = drawing.CreateDrawViewFromModelView3(model.GetPathName(), names[i], at[0] * size[5], at[1] * size[6], 0) as IView;
                // A view the host will not make becomes a warning and is left out, so the result
                // can hold fewer views than were asked for.
                if (view == null) { warnings.Add("SOLIDWORKS made no " + names[i].TrimStart('*') + " view"); continue; }
                if (scale != null) view.ScaleDecimal = scale.Value;
                views.Add(ViewInfo(view));
            }
            return new Dictionary<string, object>
            {
                ["drawing"] = doc.GetTitle(),
                ["model"] = model.GetPathName(),
                ["sheet"] = SheetInfo(sheet),
                ["views"] = views,
            };
        }

        /// <summary>The named or active drawing's sheets, with their views, dimensions and notes.</summary>
        public static Dictionary<string, object> Read(ISldWorks sw, Dictionary<string, object> p, List<string> warnings)
        {
            var doc = Modeler.Doc(sw, Modeler.Str(p, "document"));
            var drawing = AsDrawing(doc);
            var sheets = new List<object>();
            foreach (var name in ((object[])drawing.GetSheetNames()).OfType<string>())
            {
                var sheet = drawing.Sheet(name);
                var info = SheetInfo(sheet);
                var views = new List<object>();
                foreach (var v in ((sheet.GetViews() as object[]) ?? new object[0]).OfType<IView>())
                {
                    var view = ViewInfo(v);
                    // Each value is read in system units for this configuration. Angles are
                    // divided by π/180 and lengths by MM, so π/2 rad reads 90 and 0.025 m reads
                    // 25; unit tells which one it is.
                    view["dimensions"] = ((v.GetDisplayDimensions() as object[]) ?? new object[0]).OfType<IDisplayDimension>()
                        .Select(d => d.GetDimension2(0)).Select(d => (object)new Dictionary<string, object>
                        {
                            ["name"] = d.FullName,
                            ["valueMm"] = Math.Round(((double[])d.GetSystemValue3((int)swInConfigurationOpts_e.swThisConfiguration, null))[0]
                                                     / (d.GetType() == ModelReader.AngleDimensionType ? Math.PI / 180 : MM), 4),
                            ["unit"] = d.GetType() == ModelReader.AngleDimensionType ? "deg" : "mm",
                        }).ToList();
                    view["notes"] = Notes(v.GetNotes());
                    views.Add(view);
                }
                info["views"] = views;
                info["notes"] = Notes(sheet.GetNotes());
                sheets.Add(info);
            }
            return new Dictionary<string, object> { ["drawing"] = doc.GetTitle(), ["path"] = doc.GetPathName(), ["sheets"] = sheets };
        }

        /// <summary>Add notes (text and position in mm, on the sheet or on a named view) and, with
        /// modelDimensions, the model's dimensions to the named or active drawing.</summary>
        public static Dictionary<string, object> Annotate(ISldWorks sw, Dictionary<string, object> p, List<string> warnings)
        {
            var doc = Modeler.Doc(sw, Modeler.Str(p, "document"));
            var drawing = AsDrawing(doc);
            // Views are looked up on the first sheet only, so a note aimed at a view on another
            // sheet is reported as not found.
            var sheet = drawing.Sheet(((object[])drawing.GetSheetNames())[0] as string);
            var views = ((sheet.GetViews() as object[]) ?? new object[0]).OfType<IView>().ToList();
            var added = new List<object>();
            foreach (var n in Modeler.Objects(p, "notes"))
            {
                var text = Modeler.Str(n, "text") ?? throw new ArgumentException("each note has a text");
                // A note's at needs at least two numbers; otherwise the offset is (0, 0).
                var at = n.TryGetValue("at", out var a) && a is object[] xy && xy.Length >= 2
                    ? new[] { Modeler.Num(xy[0], "at"), Modeler.Num(xy[1], "at") } : new[] { 0.0, 0.0 };
                var viewName = Modeler.Str(n, "view");
                var view = viewName == null ? null : views.FirstOrDefault(v => string.Equals(v.GetName2(), viewName, StringComparison.OrdinalIgnoreCase));
                // An unknown view name, matched without regard to case, skips the note with a
                // warning before anything is inserted.
                if (viewName != null && view == null) { warnings.Add("no view called " + viewName + "; the note \"" + text + "\" was not added"); continue; }
                // The target view, or the empty name when the note is for the sheet, is activated
                // so that the note is inserted into it.
                drawing.ActivateView(view?.GetName2() ?? "");
                var note = drawing.InsertNote(text) as INote;
                if (note == null) { warnings.Add("SOLIDWORKS did not add the note \"" + text + "\""); continue; }
                // A position on a view is taken from the view's centre.
                var origin = view == null ? new double[2] : (double[])view.Position;
                // The mm offset is added in metres: a view at (0.12, 0.105) m with at [10, -5]
                // puts the text at (0.13, 0.1) m.
                note.SetTextPoint(origin[0] + at[0] * MM, origin[1] + at[1] * MM, 0);
                added.Add(new Dictionary<string, object> { ["text"] = text, ["view"] = view?.GetName2(), ["positionMm"] = Mm(note.GetTextPoint2()).Take(2).ToArray() });
            }
            // The empty name is activated again after the loop, so the last note's view does not
            // stay active.
            drawing.ActivateView("");
            int dimensions = 0;
            if (Modeler.Bool(p, "modelDimensions", false))
                dimensions = ((drawing.InsertModelDimensions(true) as object[]) ?? new object[0]).Length;
            doc.GraphicsRedraw2();
            return new Dictionary<string, object> { ["drawing"] = doc.GetTitle(), ["notes"] = added, ["dimensionsAdded"] = dimensions };
        }

        /// <summary>Write the named or active drawing to path as PDF or DXF (by the extension), inside the allowed roots.</summary>
        public static Dictionary<string, object> Export(ISldWorks sw, Dictionary<string, object> p, List<string> warnings)
        {
            var doc = Modeler.Doc(sw, Modeler.Str(p, "document"));
            // The cast result is unused; the call is there to throw for a part or assembly.
            AsDrawing(doc);
            string full = Exporter.Target(doc, Modeler.Str(p, "path") ?? throw new ArgumentException("path is required"));
            // The format comes from the resolved path's extension in upper case, so "plan.Pdf"
            // gives PDF, and any other extension is refused before writing.
            string format = Path.GetExtension(full).TrimStart('.').ToUpperInvariant();
            if (format != "PDF" && format != "DXF") throw new ArgumentException("path must end in .pdf or .dxf");
            long bytes = Exporter.Write(doc, full, warnings);
            return new Dictionary<string, object> { ["path"] = full, ["format"] = format, ["bytes"] = bytes };
        }
    }
}
