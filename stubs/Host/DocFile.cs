// The stand-in host's document files, plain text that it writes on save and reads on open, so
// that a test or a person can write one by hand.
//
// One record a line; blank lines and lines that start with # are skipped. Tokens are separated by
// spaces; a token that holds spaces or is empty is written in double quotes ("" is empty; a quote
// inside is written \"). The first record names the type:
//
//   part | assembly | drawing
//
// then, in any order:
//
//   property <configuration> <name> <value>   a custom property; configuration "" is the document's own
//   feature <type> <name> <numbers...>        a feature, in tree order; a RefPlane carries 12 numbers:
//                                             its rotation rows (x axis, y axis, normal) and its
//                                             origin in metres; so does a sketch (ProfileFeature),
//                                             whose records follow it:
//     point <x> <y> [fixed]                   a sketch point in metres, numbered from 1
//     line <point> <point> [horizontal] [vertical]
//     circle <centre point> <radius>          lines and circles are segments, numbered from 1
//     dimension <name> <length|diameter|distance|centres|angle> <segment> [<segment>] [driven]
//   feature Extrusion|Cut <name> <sketch> <end type> <depth> <reverse> <both directions>
//                                             end type 0 blind, 1 through all, 6 mid-plane; depth
//                                             in metres; the flags 0 or 1
//   feature Fillet|Chamfer <name> <size> <edge...>
//                                             size in metres; each edge as its reference names it
//   material <name> [<configuration>]         a part's material, or another configuration's
//   component <file> <name> <numbers> [flags] an assembly's component: the part or assembly file
//                                             (relative to the assembly's folder, or absolute), its
//                                             instance name (<file stem>-<n>), then 3 numbers (its
//                                             translation in metres) or 12 (rotation rows and
//                                             translation), then any of fixed, suppressed, hidden,
//                                             excluded (from the bill of materials), virtual,
//                                             lightweight, config=<configuration>
//   sheet <name> <width> <height> <scale>    a drawing's sheet, its size in metres; its views and notes follow it
//     view <name> <orientation> <model file> <scale> <x> <y> [dimensions]
//                                             a view of a model (*Front, *Top, *Right, *Isometric ...)
//                                             centred at x, y on the sheet (m); dimensions: it shows
//                                             the model's dimensions
//     note <view> <x> <y> <text>              a note at x, y on the sheet (m), in a view or ("") on the sheet
//   mate <type> <name> <alignment> <flip> <value> <component> <face|edge> <key> <component> <face|edge> <key> [limit <min> <max>] [suppressed]
//                                             a mate in the assembly's mate folder: type 0 coincident,
//                                             1 concentric, 2 perpendicular, 3 parallel, 4 tangent,
//                                             5 distance, 6 angle; value in metres or radians; keys
//                                             as the component's face and edge references name them
//
// Example, the default part template:
//
//   part
//   feature OriginProfileFeature Origin
//   feature RefPlane "Front Plane" 1 0 0 0 1 0 0 0 1 0 0 0
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using SolidWorks.Interop.swconst;

namespace OblaRo.StandIn.Host
{
    public static class DocFile
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The document type that a file's extension names, or swDocNONE.</summary>
        public static int TypeOf(string path)
        {
            switch (Path.GetExtension(path).ToUpperInvariant())
            {
                case ".SLDPRT": case ".PRTDOT": return (int)swDocumentTypes_e.swDocPART;
                case ".SLDASM": case ".ASMDOT": return (int)swDocumentTypes_e.swDocASSEMBLY;
                case ".SLDDRW": case ".DRWDOT": return (int)swDocumentTypes_e.swDocDRAWING;
                default: return (int)swDocumentTypes_e.swDocNONE;
            }
        }

        public static HostDoc Read(HostApp app, string path)
        {
            HostDoc doc = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var t = Tokens(line);
                if (doc == null)
                {
                    doc = t[0] == "part" ? new HostPart(app) : t[0] == "assembly" ? new HostAssembly(app)
                        : t[0] == "drawing" ? (HostDoc)new HostDrawing(app)
                        : throw new InvalidDataException(path + ": the first record must be part, assembly or drawing");
                    continue;
                }
                switch (t[0])
                {
                    case "property":
                        if (!doc.Properties.TryGetValue(t[1], out var values))
                            doc.Properties[t[1]] = values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        values[t[2]] = t[3];
                        break;
                    case "feature" when t[1] == "Extrusion" || t[1] == "Cut":
                        var sketch = doc.Features.OfType<HostSketch>().First(f => f.Name == t[3]);
                        var extrusion = new HostExtrusion((HostPart)doc, t[2], sketch, t[1] == "Cut", int.Parse(t[4], Inv), Num(t[5]), t[6] == "1", t[7] == "1");
                        extrusion.Parents.Add(sketch);
                        sketch.Owner = extrusion;
                        doc.Features.Add(extrusion);
                        break;
                    case "feature" when t[1] == "Fillet" || t[1] == "Chamfer":
                        doc.Features.Add(new HostFillet((HostPart)doc, t[2], t[1] == "Chamfer", Num(t[3]), t.Skip(4).ToList()));
                        break;
                    case "feature":
                        var numbers = t.Skip(3).Select(Num).ToArray();
                        var feature = t[1] == "ProfileFeature" ? new HostSketch(doc, t[2], new Transform(numbers)) : new HostFeature(doc, t[1], t[2]);
                        if (t[1] == "RefPlane") feature.Specific = new RefPlane(new Transform(numbers));
                        doc.Features.Add(feature);
                        break;
                    case "point":
                        var last = (HostSketch)doc.Features.Last();
                        last.Point(Num(t[1]), Num(t[2])).Fixed = t.Contains("fixed");
                        break;
                    case "line":
                        last = (HostSketch)doc.Features.Last();
                        last.Segments.Add(new SketchLine(last, last.Points[int.Parse(t[1]) - 1], last.Points[int.Parse(t[2]) - 1])
                            { Horizontal = t.Contains("horizontal"), Vertical = t.Contains("vertical") });
                        break;
                    case "circle":
                        last = (HostSketch)doc.Features.Last();
                        last.Segments.Add(new SketchCircle(last, last.Points[int.Parse(t[1]) - 1], Num(t[2])));
                        break;
                    case "dimension":
                        last = (HostSketch)doc.Features.Last();
                        var items = t.Skip(3).Where(v => v != "driven").Select(v => (object)last.Segments[int.Parse(v) - 1]).ToArray();
                        last.Dimensions.Add(new HostDimension(last, t[1], t[2], items, !t.Contains("driven")));
                        break;
                    case "component":
                        var assembly = (HostAssembly)doc;
                        var file = Path.IsPathRooted(t[1]) ? t[1] : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), t[1]);
                        var placeNumbers = t.Skip(3).TakeWhile(v => double.TryParse(v, NumberStyles.Float, Inv, out _)).Select(Num).ToArray();
                        var place = placeNumbers.Length == 3 ? Transform.Identity : new Transform(placeNumbers.Concat(new double[] { 1 }).ToArray());
                        if (placeNumbers.Length == 3) { place.Data[9] = placeNumbers[0]; place.Data[10] = placeNumbers[1]; place.Data[11] = placeNumbers[2]; }
                        var flags = t.Skip(3 + placeNumbers.Length).ToList();
                        assembly.Components.Add(new HostComponent(assembly, null, app.Load(file), t[2], place)
                        {
                            Fixed = flags.Contains("fixed"), Suppressed = flags.Contains("suppressed"), Hidden = flags.Contains("hidden"),
                            ExcludeFromBOM = flags.Contains("excluded"), IsVirtual = flags.Contains("virtual"), Lightweight = flags.Contains("lightweight"),
                            ReferencedConfiguration = flags.FirstOrDefault(f => f.StartsWith("config="))?.Substring(7) ?? "Default",
                        });
                        break;
                    case "mate":
                        var asm = (HostAssembly)doc;
                        var mate = new HostMate(asm, t[2], int.Parse(t[1], Inv), int.Parse(t[3], Inv), t[4] == "1", Num(t[5]),
                            new[] { new MateRef(t[6], t[7], t[8]), new MateRef(t[9], t[10], t[11]) });
                        int limit = t.IndexOf("limit");
                        if (limit > 0) { mate.IsAdvancedMate = true; mate.MinimumDistance = Num(t[limit + 1]); mate.MaximumDistance = Num(t[limit + 2]); }
                        mate.Suppressed = t.Contains("suppressed");
                        mate.Owner = asm.MateFolder();
                        asm.Features.Add(mate);
                        break;
                    case "sheet":
                        ((HostDrawing)doc).Sheets.Add(new HostSheet(t[1], Num(t[2]), Num(t[3]), Num(t[4])));
                        break;
                    case "view":
                        var drawing = (HostDrawing)doc;
                        drawing.Current.Views.Add(new HostView2D(drawing, t[1], t[2], t[3], Num(t[4]), Num(t[5]), Num(t[6])) { ShowsDimensions = t.Contains("dimensions") });
                        break;
                    case "note":
                        var sheet = ((HostDrawing)doc).Current;
                        var note = new HostNote(t[4]);
                        note.SetTextPoint(Num(t[2]), Num(t[3]), 0);
                        (sheet.Views.FirstOrDefault(v => v.Name == t[1])?.Notes ?? sheet.Notes).Add(note);
                        break;
                    case "material":
                        if (t.Count > 2) ((HostPart)doc).ConfigurationMaterials[t[2]] = t[1];
                        else ((HostPart)doc).Material = t[1];
                        break;
                    default:
                        throw new InvalidDataException(path + ": unknown record " + t[0]);
                }
            }
            if (doc == null) throw new InvalidDataException(path + " is empty");
            doc.ForceRebuild3(false);
            doc.Dirty = false;
            doc.Path = Path.GetFullPath(path);
            doc.Title = Path.GetFileName(path);
            return doc;
        }

        public static void Write(HostDoc doc, string path)
        {
            var lines = new List<string> { doc.Type == swDocumentTypes_e.swDocPART ? "part" : doc.Type == swDocumentTypes_e.swDocASSEMBLY ? "assembly" : "drawing" };
            foreach (var scope in doc.Properties)
                foreach (var p in scope.Value) lines.Add(Line("property", scope.Key, p.Key, p.Value));
            if (doc is HostPart part && part.Material.Length > 0) lines.Add(Line("material", part.Material));
            foreach (var m in (doc as HostPart)?.ConfigurationMaterials ?? new Dictionary<string, string>()) lines.Add(Line("material", m.Value, m.Key));
            if (doc is HostDrawing drawingDoc)
                foreach (var sheet in drawingDoc.Sheets)
                {
                    lines.Add(Line("sheet", sheet.Name, Text(sheet.Width), Text(sheet.Height), Text(sheet.Scale)));
                    foreach (var v in sheet.Views)
                        lines.Add(Line("view", v.Name, v.Orientation, v.ModelPath, Text(v.ScaleDecimal), Text(v.X), Text(v.Y)) + (v.ShowsDimensions ? " dimensions" : ""));
                    foreach (var (view, n) in sheet.Notes.Select(n => ("", n)).Concat(sheet.Views.SelectMany(v => v.Notes.Select(n => (v.Name, n)))))
                    {
                        var at = (double[])n.GetTextPoint2();
                        lines.Add(Line("note", view, Text(at[0]), Text(at[1]), n.GetText()));
                    }
                }
            if (doc is HostAssembly assemblyDoc)
                foreach (var c in assemblyDoc.Components)
                {
                    var folder = Path.GetDirectoryName(Path.GetFullPath(path)) + Path.DirectorySeparatorChar;
                    var file = c.Doc.Path.StartsWith(folder, StringComparison.OrdinalIgnoreCase) ? c.Doc.Path.Substring(folder.Length) : c.Doc.Path;
                    lines.Add(Line(new[] { "component", file, c.Name }.Concat(c.Local.Data.Take(12).Select(Text)).ToArray())
                        + (c.Fixed ? " fixed" : "") + (c.Suppressed ? " suppressed" : "") + (c.Hidden ? " hidden" : "") + (c.ExcludeFromBOM ? " excluded" : "")
                        + (c.IsVirtual ? " virtual" : "") + (c.Lightweight ? " lightweight" : "") + " " + Line("config=" + c.ReferencedConfiguration));
                }
            foreach (var f in doc.Features)
            {
                if (f is HostMate m)
                {
                    lines.Add(Line(new[] { "mate", m.Type.ToString(Inv), m.Name, m.Alignment.ToString(Inv), m.Flip ? "1" : "0", Text(m.Value) }
                        .Concat(m.Entities.SelectMany(e => new[] { e.Component, e.Kind, e.Key }))
                        .Concat(m.IsAdvancedMate ? new[] { "limit", Text(m.MinimumDistance), Text(m.MaximumDistance) } : new string[0]).ToArray())
                        + (m.Suppressed ? " suppressed" : ""));
                    continue;
                }
                if (f is HostFillet r)
                {
                    lines.Add(Line(new[] { "feature", f.TypeName, f.Name, Text(r.Size) }.Concat(r.Edges).ToArray()));
                    continue;
                }
                if (f is HostExtrusion e)
                {
                    lines.Add(Line("feature", f.TypeName, f.Name, e.Sketch.Name, e.EndType.ToString(Inv), Text(e.Depth), e.Reverse ? "1" : "0", e.Both ? "1" : "0"));
                    continue;
                }
                var frame = f.Specific is RefPlane plane ? (Transform)plane.Transform : (f as HostSketch)?.ToModel;
                lines.Add(Line(new[] { "feature", f.TypeName, f.Name }.Concat((frame?.Data.Take(12) ?? Enumerable.Empty<double>()).Select(Text)).ToArray()));
                if (!(f is HostSketch sketch)) continue;
                foreach (var p in sketch.Points) lines.Add(Line("point", Text(p.X), Text(p.Y)) + (p.Fixed ? " fixed" : ""));
                foreach (var segment in sketch.Segments)
                    lines.Add(segment is SketchLine l
                        ? Line("line", Number(sketch.Points, l.Start), Number(sketch.Points, l.End)) + (l.Horizontal ? " horizontal" : "") + (l.Vertical ? " vertical" : "")
                        : Line("circle", Number(sketch.Points, ((SketchCircle)segment).Centre), Text(((SketchCircle)segment).Radius)));
                foreach (var d in sketch.Dimensions)
                    lines.Add(Line(new[] { "dimension", d.Name, d.Kind }.Concat(d.Items.Select(i => Number(sketch.Segments, i))).ToArray()) + (d.Driving ? "" : " driven"));
            }
            File.WriteAllLines(path, lines);
        }

        /// <summary>Writes an export of the document in the format its extension names; 0, or
        /// the host's save error code.</summary>
        public static int Export(HostDoc doc, string path)
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            if (!Directory.Exists(Path.GetDirectoryName(path))) return (int)swFileSaveError_e.swGenericSaveError;
            var data = Describe(doc);
            string text;
            switch (ext)
            {
                case ".step": case ".stp":
                    text = "ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION(('" + doc.Title.Replace("'", "''") + "'),'2;1');\nFILE_NAME('" + Path.GetFileName(path) + "','" +
                           DateTime.UtcNow.ToString("s", Inv) + "',(''),(''),'stand-in host','','');\nFILE_SCHEMA(('CONFIG_CONTROL_DESIGN'));\nENDSEC;\nDATA;\n" +
                           string.Concat(data.Select((d, i) => "#" + (i + 1) + "=DESCRIPTIVE_REPRESENTATION_ITEM('" + d.Replace("'", "''") + "','');\n")) +
                           "ENDSEC;\nEND-ISO-10303-21;\n";
                    break;
                case ".igs": case ".iges":
                    var records = new[] { doc.Title }.Concat(data).ToList();
                    text = string.Concat(records.Select((d, i) => (d.Length > 72 ? d.Substring(0, 72) : d).PadRight(72) + "S" + (i + 1).ToString().PadLeft(7) + "\n")) +
                           ("S" + records.Count.ToString().PadLeft(7) + "G      0D      0P      0").PadRight(72) + "T      1\n";
                    break;
                case ".stl":
                    // An assembly's facets are those of each component that is not suppressed, as placed.
                    var solids = doc is HostAssembly assembly ? assembly.All.Where(c => !c.IsSuppressed()).Select(c => c.WorldSolid) : new[] { (doc as HostPart)?.Body ?? Solid.Empty };
                    var facets = new StringBuilder();
                    foreach (var polygon in solids.SelectMany(solid => solid.Polygons))
                        foreach (var tri in Solid.Fan(polygon))
                            facets.Append("  facet normal " + string.Join(" ", polygon.Normal.Select(Text)) + "\n    outer loop\n" +
                                          string.Concat(tri.Select(v => "      vertex " + string.Join(" ", v.Select(Text)) + "\n")) + "    endloop\n  endfacet\n");
                    text = "solid " + doc.Title + "\n" + facets + "endsolid " + doc.Title + "\n";
                    break;
                case ".pdf" when doc is HostDrawing d:
                    File.WriteAllBytes(path, Pdf(d));
                    return 0;
                case ".dxf" when doc is HostDrawing d:
                    text = Dxf(d);
                    break;
                default:
                    return (int)swFileSaveError_e.swFileSaveFormatNotAvailable;
            }
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return 0;
        }

        /// <summary>What a drawing's sheet shows: each view's outline and name, its dimensions, and the notes (all in metres).</summary>
        private static IEnumerable<(double[] Box, string Text, double X, double Y)> Marks(HostSheet sheet)
        {
            foreach (var v in sheet.Views)
            {
                var box = (double[])v.GetOutline();
                yield return (box, v.Name + " (" + v.Orientation.TrimStart('*') + ", 1:" + Text(Math.Round(1 / v.ScaleDecimal, 3)) + ")", box[0], box[1] - 0.005);
                int k = 0;
                foreach (var d in v.Dimensions.Cast<DisplayDim>())
                    yield return (null, d.Dimension.FullName + " = " + Text(Math.Round(d.Dimension.Value * 1000, 3)) + " mm", box[2] + 0.003, box[3] - 0.005 * ++k);
            }
            foreach (var n in sheet.Notes.Concat(sheet.Views.SelectMany(v => v.Notes)))
            {
                var at = (double[])n.GetTextPoint2();
                yield return (null, n.GetText(), at[0], at[1]);
            }
        }

        /// <summary>A PDF of the drawing: a page a sheet, outlines as rectangles, text in Helvetica.</summary>
        private static byte[] Pdf(HostDrawing drawing)
        {
            const double Pt = 72 / 0.0254;
            string Esc(string t) => t.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
            var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
            var pages = new List<int>();
            foreach (var sheet in drawing.Sheets)
            {
                var content = new StringBuilder("0.5 w\n");
                foreach (var (box, text, x, y) in Marks(sheet))
                {
                    if (box != null) content.Append(string.Join(" ", new[] { box[0], box[1], box[2] - box[0], box[3] - box[1] }.Select(v => (v * Pt).ToString("F2", Inv))) + " re S\n");
                    content.Append("BT /F1 8 Tf " + (x * Pt).ToString("F2", Inv) + " " + (y * Pt).ToString("F2", Inv) + " Td (" + Esc(text) + ") Tj ET\n");
                }
                objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "endstream");
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + (sheet.Width * Pt).ToString("F2", Inv) + " " + (sheet.Height * Pt).ToString("F2", Inv) +
                            "] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (objects.Count) + " 0 R >>");
                pages.Add(objects.Count);
            }
            objects[1] = "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select(p => p + " 0 R")) + "] /Count " + pages.Count + " >>";
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(Encoding.ASCII.GetByteCount(pdf.ToString()));
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = Encoding.ASCII.GetByteCount(pdf.ToString());
            pdf.Append("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
            foreach (var o in offsets) pdf.Append(o.ToString("D10") + " 00000 n \n");
            pdf.Append("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        /// <summary>A DXF of the drawing's first sheet, in millimetres: outlines as lines, text as TEXT.</summary>
        private static string Dxf(HostDrawing drawing)
        {
            var dxf = new StringBuilder("0\nSECTION\n2\nENTITIES\n");
            string Mm(double v) => (v * 1000).ToString("0.###", Inv);
            foreach (var (box, text, x, y) in drawing.Current == null ? Enumerable.Empty<(double[], string, double, double)>() : Marks(drawing.Current))
            {
                if (box != null)
                {
                    var corners = new[] { new[] { box[0], box[1] }, new[] { box[2], box[1] }, new[] { box[2], box[3] }, new[] { box[0], box[3] } };
                    for (int i = 0; i < 4; i++)
                    {
                        var a = corners[i]; var b = corners[(i + 1) % 4];
                        dxf.Append("0\nLINE\n8\n0\n10\n" + Mm(a[0]) + "\n20\n" + Mm(a[1]) + "\n11\n" + Mm(b[0]) + "\n21\n" + Mm(b[1]) + "\n");
                    }
                }
                dxf.Append("0\nTEXT\n8\n0\n10\n" + Mm(x) + "\n20\n" + Mm(y) + "\n40\n2.5\n1\n" + text + "\n");
            }
            return dxf.Append("0\nENDSEC\n0\nEOF\n").ToString();
        }

        /// <summary>The document's own data, one line an item, as the exports carry it.</summary>
        private static IEnumerable<string> Describe(HostDoc doc)
        {
            foreach (var f in doc.Features) yield return f.TypeName + " " + f.Name;
            if (doc is HostPart part && !part.Body.IsEmpty)
                yield return "body volume " + Text(part.Body.Volume()) + " m3, box " + string.Join(" ", part.Body.Box().Select(Text)) + " m";
            if (doc is HostAssembly assembly)
                foreach (var c in assembly.All.Where(c => !c.IsSuppressed())) yield return "component " + c.Name2 + " " + c.GetPathName();
            foreach (var scope in doc.Properties)
                foreach (var p in scope.Value) yield return "property " + scope.Key + " " + p.Key + "=" + p.Value;
        }

        private static double Num(string v) => double.Parse(v, Inv);
        private static string Text(double v) => v.ToString("R", Inv);
        private static string Number<T>(List<T> list, object item) => (list.IndexOf((T)item) + 1).ToString(Inv);

        private static string Line(params string[] tokens) =>
            string.Join(" ", tokens.Select(t => t.Length > 0 && t.IndexOfAny(new[] { ' ', '"', '\t' }) < 0 ? t : "\"" + t.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));

        private static List<string> Tokens(string line)
        {
            var tokens = new List<string>();
            for (int i = 0; i < line.Length;)
            {
                if (char.IsWhiteSpace(line[i])) { i++; continue; }
                var token = new StringBuilder();
                if (line[i] == '"')
                {
                    for (i++; i < line.Length && line[i] != '"'; i++)
                        token.Append(line[i] == '\\' && i + 1 < line.Length ? line[++i] : line[i]);
                    i++;
                }
                else
                    for (; i < line.Length && !char.IsWhiteSpace(line[i]); i++) token.Append(line[i]);
                tokens.Add(token.ToString());
            }
            return tokens;
        }
    }
}
