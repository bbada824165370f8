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
        private static readonly string Outside = Path.Combine(Path.GetTempPath(), "oblaro-outside");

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
                Assert.Equal(Path.Combine(Scratch, name + ".SLDPRT"), part["path"]);
                Assert.True(File.Exists((string)part["path"]));
                var planes = ((object[])part["planes"]).Cast<Dictionary<string, object>>().ToList();
                Assert.Equal(new[] { "Front Plane", "Top Plane", "Right Plane" }, planes.Select(p => (string)p["name"]));
                Assert.Equal(new object[] { 0, 1, 0 }, (object[])planes[1]["normal"]);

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
                File.Delete(path);
                var result = client.Result("document.save");
                Assert.Equal(true, result["saved"]);
                Assert.True(File.Exists(path));

                var other = Req.Box(client, 10, 10, 10);
                client.Result("part.new", P("name", Unique("active")));
                var both = client.Result("document.save");
                Assert.Contains(Path.GetFileName(other), ((object[])both["documentsSaved"]).Cast<string>());
                Assert.Contains("Boss-Extrude1", File.ReadAllText(other));

                var outside = Path.Combine(Outside, Unique("outside") + ".SLDPRT");
                File.Copy(path, outside);
                client.Result("document.open", P("path", outside));
                Assert.Contains("refused", (string)client.Error("document.save")["message"]);

                var locked = Path.Combine(Scratch, Unique("locked") + ".SLDPRT");
                File.Copy(path, locked);
                File.SetAttributes(locked, FileAttributes.ReadOnly);
                var opened = client.Result("document.open", P("path", locked));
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
                Assert.Equal(false, closed["stillLoaded"]);
                var state = client.Result("cad.state");
                Assert.Equal(front, ((Dictionary<string, object>)state["active"])["path"]);
                Assert.DoesNotContain(Path.GetFileName(back), Titles(state));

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
                Assert.Equal("STEP", step["format"]);
                var text = File.ReadAllText((string)step["path"]);
                Assert.StartsWith("ISO-10303-21;", text);
                Assert.Contains("Front Plane", text);
                Assert.Equal(text.Length, Convert.ToInt32(step["bytes"]));
                var stl = client.Result("document.export", P("path", Unique("mesh"), "format", "stl"));
                Assert.EndsWith(".stl", (string)stl["path"]);

                Assert.Contains("refused", (string)client.Error("document.export", P("path", Path.Combine(Outside, "o.step")))["message"]);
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
                int Revision(Dictionary<string, object> notice) => (int)((Dictionary<string, object>)notice["params"])["revision"];
                int before = (int)client.Result("cad.state")["revision"];
                var path = (string)client.Result("part.new", P("name", Unique("pushed")))["path"];
                var afterNew = Revision(client.Notice("cad.state"));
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
