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
//                                             origin in metres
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

        /// <summary>The document type that a file's extension names, or 0.</summary>
        public static int TypeOf(string path)
        {
            switch (Path.GetExtension(path).ToUpperInvariant())
            {
                case ".SLDPRT": case ".PRTDOT": return (int)swDocumentTypes_e.swDocPART;
                case ".SLDASM": case ".ASMDOT": return (int)swDocumentTypes_e.swDocASSEMBLY;
                case ".SLDDRW": case ".DRWDOT": return (int)swDocumentTypes_e.swDocDRAWING;
                default: return 0;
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
                    case "feature":
                        var numbers = t.Skip(3).Select(v => double.Parse(v, Inv)).ToArray();
                        var feature = new HostFeature(doc, t[1], t[2]);
                        if (t[1] == "RefPlane") feature.Specific = new RefPlane(new Transform(numbers));
                        doc.Features.Add(feature);
                        break;
                    default:
                        throw new InvalidDataException(path + ": unknown record " + t[0]);
                }
            }
            if (doc == null) throw new InvalidDataException(path + " is empty");
            doc.Path = Path.GetFullPath(path);
            doc.Title = Path.GetFileName(path);
            return doc;
        }

        public static void Write(HostDoc doc, string path)
        {
            var lines = new List<string> { doc.Type == swDocumentTypes_e.swDocPART ? "part" : doc.Type == swDocumentTypes_e.swDocASSEMBLY ? "assembly" : "drawing" };
            foreach (var scope in doc.Properties)
                foreach (var p in scope.Value) lines.Add(Line("property", scope.Key, p.Key, p.Value));
            foreach (var f in doc.Features)
            {
                var numbers = f.Specific is RefPlane plane ? ((Transform)plane.Transform).Data.Take(12) : Enumerable.Empty<double>();
                lines.Add(Line(new[] { "feature", f.TypeName, f.Name }.Concat(numbers.Select(n => n.ToString("R", Inv))).ToArray()));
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
                    text = "ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION(('" + doc.Title + "'),'2;1');\nFILE_NAME('" + Path.GetFileName(path) + "','" +
                           DateTime.UtcNow.ToString("s", Inv) + "',(''),(''),'stand-in host','','');\nFILE_SCHEMA(('CONFIG_CONTROL_DESIGN'));\nENDSEC;\nDATA;\n" +
                           string.Concat(data.Select((d, i) => "#" + (i + 1) + "=DESCRIPTIVE_REPRESENTATION_ITEM('" + d.Replace("'", "''") + "','');\n")) +
                           "ENDSEC;\nEND-ISO-10303-21;\n";
                    break;
                case ".igs": case ".iges":
                    var records = new[] { doc.Title }.Concat(data).ToList();
                    text = string.Concat(records.Select((d, i) => (d.Length > 72 ? d.Substring(0, 72) : d).PadRight(72) + "S" + (i + 1).ToString().PadLeft(7) + "\n")) +
                           "S" + records.Count.ToString().PadLeft(7) + "G      0D      0P      0".PadRight(72) + "T      1\n";
                    break;
                case ".stl":
                    text = "solid " + doc.Title + "\n" + string.Concat(data.Select(d => "  # " + d + "\n")) + "endsolid " + doc.Title + "\n";
                    break;
                default:
                    return (int)swFileSaveError_e.swFileSaveFormatNotAvailable;
            }
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return 0;
        }

        /// <summary>The document's own data, one line an item, as the exports carry it.</summary>
        private static IEnumerable<string> Describe(HostDoc doc)
        {
            foreach (var f in doc.Features) yield return f.TypeName + " " + f.Name;
            foreach (var scope in doc.Properties)
                foreach (var p in scope.Value) yield return "property " + scope.Key + " " + p.Key + "=" + p.Value;
        }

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
