/*
 * Checks the drawing commands over the pipe: create views of a saved model, annotate with notes
 * and model dimensions, read the sheet back, and export PDF and DXF. Drawn builds the shared
 * starting point, a dimensioned block saved to disk with a default drawing, and returns the create
 * reply, whose model and drawing fields later calls reuse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static OblaRo.Tests.Req;

namespace OblaRo.Tests
{
    public class DrawingTests : IClassFixture<HostFixture>
    {
        /// <summary>
        /// Gives access to the host's UI thread, for making a document the pipe commands would save
        /// at once.
        /// </summary>
        private readonly HostFixture _host;
        public DrawingTests(HostFixture host) { _host = host; }


        /// <summary>A saved 40 × 20 × 10 mm block with a dimension on its sketch, and a drawing of it.</summary>
        private static Dictionary<string, object> Drawn(PipeClient client)
        {
            Directory.CreateDirectory(Scratch);
            var path = (string)client.Result("part.new", P("name", Unique("drawn")))["path"];
            // The dimension on the rectangle's bottom edge is the 40 mm D1@Sketch1 that annotation
            // later pulls into the front view.
            client.Result("sketch.create", P("plane", "Front Plane", "entities", new object[] { P("id", "r", "type", "rect", "x1", 0, "y1", 0, "x2", 40, "y2", 20) },
                "dimensions", new object[] { P("of", "r.bottom") }));
            client.Result("feature.extrude", P("sketch", "Sketch1", "depth", 10));
            // The model must be saved first, since drawing.create refuses a document with no path.
            client.Result("document.save");
            return client.Result("drawing.create", P("document", path));
        }

        [Fact]
        public void CreateMakesTheStandardViewsOfASavedModelOnly()
        {
            using (var client = new PipeClient())
            {
                var made = Drawn(client);
                Assert.Equal(new[] { "front", "top", "right", "isometric" }, List(made["views"]).Select(v => (string)v["orientation"]));
                // The default sheet is 11 × 8.5 inches in landscape, given in millimetres as
                // decimals.
                Assert.Equal(new object[] { 279.4m, 215.9m }, (object[])((Dictionary<string, object>)made["sheet"])["sizeMm"]);
                var two = client.Result("drawing.create", P("document", made["model"], "views", new object[] { "front", "right" }, "scale", 0.5));
                Assert.Equal(2, ((object[])two["views"]).Length);
                Assert.All(List(two["views"]), v => Assert.Equal(0.5, Convert.ToDouble(v["scale"])));

                // A drawing cannot be the model of another drawing.
                Assert.Contains("drawing", (string)client.Error("drawing.create", P("document", made["drawing"]))["message"]);
                Assert.Contains("never been saved", (string)client.Error("document.save", P("document", made["drawing"]))["message"]);
                var template = Path.Combine(OblaRo.StandIn.Host.HostApp.TemplateFolder, "Part.prtdot");
                // The document is made directly through the host's application object on its UI
                // thread, so it has a title but no saved path.
                var unsaved = _host.Host.OnUi(() => ((global::SolidWorks.Interop.sldworks.IModelDoc2)_host.Host.Window.App.NewDocument(template, 0, 0, 0)).GetTitle());
                Assert.Contains("never been saved", (string)client.Error("drawing.create", P("document", unsaved))["message"]);
            }
        }

        [Fact]
        public void AnnotateAddsNotesAndTheModelsDimensionsThatReadLists()
        {
            using (var client = new PipeClient())
            {
                var made = Drawn(client);
                var annotated = client.Result("drawing.annotate", P("notes", new object[]
                {
                    P("text", "BREAK EDGES", "at", new object[] { 20, 20 }),
                    P("text", "datum A", "view", "Drawing View1", "at", new object[] { 0, -15 }),
                    P("text", "lost", "view", "Drawing View9"),
                }, "modelDimensions", true));
                // The note aimed at a view that does not exist is skipped with a warning, leaving
                // two of the three.
                Assert.Equal(2, ((object[])annotated["notes"]).Length);
                Assert.Contains("Drawing View9", string.Join(" ", (object[])annotated["warnings"]));
                Assert.True((int)annotated["dimensionsAdded"] > 0);

                var sheet = List(client.Result("drawing.read")["sheets"]).Single();
                // Only the note placed without a view sits on the sheet; the view note is listed
                // under the front view.
                Assert.Equal("BREAK EDGES", List(sheet["notes"]).Single()["text"]);
                var front = List(sheet["views"]).First();
                Assert.Equal("front", front["orientation"]);
                Assert.Contains(List(front["dimensions"]), d => (string)d["name"] == "D1@Sketch1" && Convert.ToDouble(d["valueMm"]) == 40);
                Assert.Equal("datum A", List(front["notes"]).Single()["text"]);
                Assert.Equal(4, ((object[])sheet["views"]).Length);

                client.Result("document.open", P("path", made["model"]));
                // With the model active again, drawing.read refuses because the active document is
                // not a drawing.
                Assert.Contains("not a drawing", (string)client.Error("drawing.read")["message"]);
            }
        }

        [Fact]
        public void ExportWritesThePdfInsideTheRootsOnly()
        {
            using (var client = new PipeClient())
            {
                Drawn(client);
                client.Result("drawing.annotate", P("notes", new object[] { P("text", "NOTE ONE", "at", new object[] { 10, 10 }) }));
                var name = Unique("sheet");
                var pdf = client.Result("drawing.export", P("path", name + ".pdf"));
                // A bare name is written into Scratch.
                Assert.Equal(Path.Combine(Scratch, name + ".pdf"), pdf["path"]);
                var text = File.ReadAllText((string)pdf["path"]);
                Assert.StartsWith("%PDF-1.4", text);
                Assert.Contains("(NOTE ONE)", text);
                Assert.EndsWith("%%EOF\n", text);
                // The same name with .dxf chooses DXF, checked by its ENTITIES section.
                Assert.Contains("ENTITIES", File.ReadAllText((string)client.Result("drawing.export", P("path", name + ".dxf"))["path"]));
                Assert.Contains("refused", (string)client.Error("drawing.export", P("path", Path.Combine(Path.GetTempPath(), "elsewhere.pdf")))["message"]);
                // PNG is not a drawing export format, so it is an argument error.
                Assert.Equal("ArgumentException", client.Error("drawing.export", P("path", name + ".png"))["type"]);
            }
        }
    }
}
