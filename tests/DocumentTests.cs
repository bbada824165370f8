/*
 * Drives the document commands over the pipe: new part, save, save as, close, open, export, and
 * the state notices pushed after each change. Every path is checked against the allowed roots:
 * files under Scratch are accepted and files under Outside are refused. Tests build their own
 * documents with unique names, so they do not rely on each other's files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static OblaRo.Tests.Req;

namespace OblaRo.Tests
{
    public class DocumentTests : IClassFixture<HostFixture>
    {
        /// <summary>
        /// A folder under the system temp path but outside the accepted roots, used to provoke
        /// refusals.
        /// </summary>
        private static readonly string Outside = Path.Combine(Path.GetTempPath(), "oblaro-outside");

        /// <summary>
        /// Runs before every test, so both folders exist even if a test or the machine has cleared
        /// them.
        /// </summary>
        public DocumentTests()
        {
            Directory.CreateDirectory(Scratch);
            Directory.CreateDirectory(Outside);
        }

        private static IEnumerable<string> Titles(Dictionary<string, object> state) =>
            List(state["documents"]).Select(d => (string)d["title"]);

        [Fact]
        public void PartNewSavesAPartWithItsPlanesAndRefusesClashesAndOtherFolders()
        {
            using (var client = new PipeClient())
            {
                var name = Unique("bracket");
                var part = client.Result("part.new", P("name", name));
                // With no folder given, the part goes into Scratch and gets the .SLDPRT extension.
                Assert.Equal(Path.Combine(Scratch, name + ".SLDPRT"), part["path"]);
                Assert.True(File.Exists((string)part["path"]));
                var planes = List(part["planes"]);
                Assert.Equal(new[] { "Front Plane", "Top Plane", "Right Plane" }, planes.Select(p => (string)p["name"]));
                // Top Plane is the second listed and faces +y.
                Assert.Equal(new object[] { 0, 1, 0 }, (object[])planes[1]["normal"]);

                // The order matters: with the file on disk the clash is "already exists"; once
                // deleted, the part is still open, so the clash becomes "already open".
                Assert.Contains("already exists", (string)client.Error("part.new", P("name", name))["message"]);
                File.Delete((string)part["path"]);
                Assert.Contains("already open", (string)client.Error("part.new", P("name", name))["message"]);
                Assert.Contains("refused", (string)client.Error("part.new", P("name", Unique("x"), "folder", Outside))["message"]);
            }
        }

        [Fact]
        public void SaveAsTakesAPathBesideTheDocumentAndRefusesOneOutsideTheRoots()
        {
            using (var client = new PipeClient())
            {
                client.Result("part.new", P("name", Unique("first")));
                var name = Unique("second");
                // A bare name is taken as beside the active document, so it lands in Scratch with
                // the part extension added.
                var saved = client.Result("document.save_as", P("path", name));
                Assert.Equal(Path.Combine(Scratch, name + ".SLDPRT"), saved["path"]);
                Assert.True(File.Exists((string)saved["path"]));
                Assert.Contains("refused", (string)client.Error("document.save_as", P("path", Path.Combine(Outside, "o")))["message"]);
            }
        }

        [Fact]
        public void SaveSavesTheDocumentAndRefusesOneOutsideTheRootsOrReadOnly()
        {
            using (var client = new PipeClient())
            {
                var path = (string)client.Result("part.new", P("name", Unique("saved")))["path"];
                // Deleting the file shows that save writes it again and does not just report
                // success.
                File.Delete(path);
                var result = client.Result("document.save");
                Assert.Equal(true, result["saved"]);
                Assert.True(File.Exists(path));

                var other = Box(client, 10, 10, 10);
                client.Result("part.new", P("name", Unique("active")));
                var both = client.Result("document.save");
                // Saving with a new part active also saves the other open document, and its file
                // now holds the extrude feature.
                Assert.Contains(Path.GetFileName(other), ((object[])both["documentsSaved"]).Cast<string>());
                Assert.Contains("Boss-Extrude1", File.ReadAllText(other));

                var outside = Path.Combine(Outside, Unique("outside") + ".SLDPRT");
                File.Copy(path, outside);
                client.Result("document.open", P("path", outside));
                // The copy opens, but saving it is refused because its path lies outside the
                // roots.
                Assert.Contains("refused", (string)client.Error("document.save")["message"]);
                // Documents are matched by full path: the same file name under Scratch is not the
                // open copy.
                Assert.Contains("no open document", (string)client.Error("document.save", P("document", Path.Combine(Scratch, Path.GetFileName(outside))))["message"]);

                var locked = Path.Combine(Scratch, Unique("locked") + ".SLDPRT");
                File.Copy(path, locked);
                File.SetAttributes(locked, FileAttributes.ReadOnly);
                var opened = client.Result("document.open", P("path", locked));
                // A read-only file still opens, with warning code 2, and saving it is refused with
                // a read-only message.
                Assert.Equal(2, opened["warningCode"]);
                Assert.Contains("read-only", (string)client.Error("document.save", P("document", locked))["message"]);
            }
        }

        [Fact]
        public void CloseClosesByPathAndKeepsTheFrontDocument()
        {
            using (var client = new PipeClient())
            {
                var back = (string)client.Result("part.new", P("name", Unique("back")))["path"];
                var front = (string)client.Result("part.new", P("name", Unique("front")))["path"];
                var closed = client.Result("document.close", P("path", back));
                Assert.Equal(true, closed["closed"]);
                // The closed document is no longer loaded in the host at all.
                Assert.Equal(false, closed["stillLoaded"]);
                var state = client.Result("cad.state");
                // Closing a background document leaves the front one active.
                Assert.Equal(front, ((Dictionary<string, object>)state["active"])["path"]);
                Assert.DoesNotContain(Path.GetFileName(back), Titles(state));

                // Closing something already closed reports closed false instead of raising an
                // error.
                Assert.Equal(false, client.Result("document.close", P("path", back))["closed"]);
                Assert.Contains("refused", (string)client.Error("document.close", P("path", Path.Combine(Outside, "a.SLDPRT")))["message"]);
            }
        }

        [Fact]
        public void OpenShowsOrHidesTheFileAndAMissingFileIsAnError()
        {
            using (var client = new PipeClient())
            {
                var first = (string)client.Result("part.new", P("name", Unique("shown")))["path"];
                var second = (string)client.Result("part.new", P("name", Unique("hidden")))["path"];
                client.Result("document.close", P("path", first));
                client.Result("document.close", P("path", second));

                var shown = client.Result("document.open", P("path", first));
                Assert.Equal(false, shown["hidden"]);
                var hidden = client.Result("document.open", P("path", second, "hidden", true));
                // A hidden open does not take focus, so the first file stays active while the
                // second is still listed.
                Assert.Equal(true, hidden["hidden"]);
                var state = client.Result("cad.state");
                Assert.Equal(first, ((Dictionary<string, object>)state["active"])["path"]);
                Assert.Contains(Path.GetFileName(second), Titles(state));

                Assert.Equal("FileNotFoundException", client.Error("document.open", P("path", Path.Combine(Scratch, "missing.SLDPRT")))["type"]);
            }
        }

        [Fact]
        public void ExportWritesTheFormatAndRefusesOtherFoldersAndFormats()
        {
            using (var client = new PipeClient())
            {
                client.Result("part.new", P("name", Unique("exported")));
                var step = client.Result("document.export", P("path", Unique("out") + ".step"));
                // The format is taken from the .step extension.
                Assert.Equal("STEP", step["format"]);
                var text = File.ReadAllText((string)step["path"]);
                Assert.StartsWith("ISO-10303-21;", text);
                Assert.Contains("Front Plane", text);
                // The byte count equals the character count, which holds only while the text is
                // single-byte.
                Assert.Equal(text.Length, Convert.ToInt32(step["bytes"]));
                var stl = client.Result("document.export", P("path", Unique("mesh"), "format", "stl"));
                // With an explicit format and no extension, the matching extension is added.
                Assert.EndsWith(".stl", (string)stl["path"]);

                // An assembly's exports carry its components as placed, the suppressed one left out.
                var dir = Path.Combine(Scratch, Unique("export"));
                Files.PlateAndPin(dir);
                // The apostrophe in the name checks quoting in the STEP header, and pin-2 is
                // suppressed so the exports should leave it out.
                File.WriteAllText(Path.Combine(dir, "o'rig.SLDASM"), "assembly\ncomponent plate.SLDPRT plate-1 0 0 0 fixed\ncomponent pin.SLDPRT pin-1 0.1 0 0\ncomponent pin.SLDPRT pin-2 0.2 0 0 suppressed\n");
                client.Result("document.open", P("path", Path.Combine(dir, "o'rig.SLDASM")));
                // Each STL facet lists three vertex lines in metres, read with the invariant
                // culture.
                var vertices = File.ReadAllLines((string)client.Result("document.export", P("path", Unique("rig") + ".stl"))["path"]).Select(l => l.Trim().Split(' '))
                    .Where(t => t[0] == "vertex").Select(t => t.Skip(1).Select(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray()).ToList();
                double enclosed = 0;
                for (int i = 0; i < vertices.Count; i += 3)
                {
                    double[] a = vertices[i], b = vertices[i + 1], c = vertices[i + 2];
                    // Each triangle adds the signed volume of the tetrahedron it forms with the
                    // origin, a · (b × c) / 6; summed over a closed mesh this gives the enclosed
                    // volume.
                    enclosed += (a[0] * (b[1] * c[2] - b[2] * c[1]) - a[1] * (b[0] * c[2] - b[2] * c[0]) + a[2] * (b[0] * c[1] - b[1] * c[0])) / 6;
                }
                // Scaled from m³ to mm³: the 40 × 40 × 10 plate plus one 3 mm radius, 20 mm pin; a
                // second pin counted here would mean the suppressed one was exported.
                Assert.Equal(40 * 40 * 10 + Math.PI * 9 * 20, enclosed * 1e9, 0);
                var rig = File.ReadAllText((string)client.Result("document.export", P("path", Unique("rig") + ".step"))["path"]);
                // STEP doubles an apostrophe inside a string, so o'rig appears as o''rig.
                Assert.Contains("FILE_DESCRIPTION(('o''rig", rig);
                Assert.Contains("component plate-1", rig);
                Assert.Contains("component pin-1", rig);
                Assert.DoesNotContain("pin-2", rig);
                // IGES uses fixed 80-column records, so every line must be exactly 80 characters.
                Assert.All(File.ReadAllLines((string)client.Result("document.export", P("path", Unique("rig") + ".igs"))["path"]), line => Assert.Equal(80, line.Length));

                Assert.Contains("refused", (string)client.Error("document.export", P("path", Path.Combine(Outside, "o.step")))["message"]);
                // Drawing formats such as DWG and PDF are argument errors for a model export.
                Assert.Equal("ArgumentException", client.Error("document.export", P("path", "o.dwg"))["type"]);
                Assert.Equal("ArgumentException", client.Error("document.export", P("path", "o.pdf"))["type"]);
            }
        }

        [Fact]
        public void AConnectedClientIsSentTheStateAfterEachDocumentChange()
        {
            using (var client = new PipeClient())
            {
                client.Notice("selection.changed");
                // Reads the revision counter from a notice's params.
                int Revision(Dictionary<string, object> notice) => (int)((Dictionary<string, object>)notice["params"])["revision"];
                int before = (int)client.Result("cad.state")["revision"];
                var path = (string)client.Result("part.new", P("name", Unique("pushed")))["path"];
                var afterNew = Revision(client.Notice("cad.state"));
                // Each document change must push a state notice with a higher revision than the
                // last one seen.
                Assert.True(afterNew > before, "the host's new-document events reach the watcher");
                client.Result("document.close", P("path", path));
                var afterClose = Revision(client.Notice("cad.state"));
                Assert.True(afterClose > afterNew);
                client.Result("document.open", P("path", path));
                Assert.True(Revision(client.Notice("cad.state")) > afterClose);
            }
        }
    }
}
