/*
 * Covers selection, geometry export and view requests against an assembly of a fixed plate and two
 * pins with no mates. The assembly is written to a fresh folder together with part properties.
 * Open returns the client and a map from component names to the ids that assembly.get reports, so
 * tests can address components by id as well as by name. Some checks go through OnUi to the host's
 * objects to set or read state directly, such as suppression, material colours and the view's
 * centre and orientation. Dispose closes every document after each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static OblaRo.Tests.Req;

namespace OblaRo.Tests
{
    /// <summary>An assembly of a plate and two pins, written by hand.</summary>
    public class SelectionTests : IClassFixture<HostFixture>, IDisposable
    {
        private readonly string _dir = Path.Combine(Scratch, Unique("view"));
        private readonly HostFixture _host;

        public SelectionTests(HostFixture host)
        {
            _host = host;
            // One property line is written under an empty configuration name and the other under
            // Default, and the selection test expects both to appear for pin-2.
            Files.PlateAndPin(_dir, "", "property \"\" Vendor Acme\nproperty Default Finish Zinc\n");
            // Without a mate line the pins stay where the file puts them, which places pin-1 at
            // (20, 20, 10) mm.
            File.WriteAllText(Path.Combine(_dir, "rig.SLDASM"), "assembly\ncomponent plate.SLDPRT plate-1 0 0 0 fixed\ncomponent pin.SLDPRT pin-1 0.02 0.02 0.01\ncomponent pin.SLDPRT pin-2 0.1 0 0\n");
        }

        public void Dispose() => _host.CloseAll();

        private PipeClient Open(out Dictionary<string, string> ids)
        {
            var client = new PipeClient();
            client.Result("document.open", P("path", Path.Combine(_dir, "rig.SLDASM")));
            ids = List(client.Result("assembly.get")["components"]).ToDictionary(c => (string)c["name"], c => (string)c["id"]);
            return client;
        }


        [Fact]
        public void SelectionIsSetFromIdsReadWithAxesAndPropertiesPickedByFaceAndCleared()
        {
            using (var client = Open(out var ids))
            {
                client.Notice("selection.changed");
                var hole = (string)List(client.Result("geometry.find", P("component", "pin-1", "surface", "cylinder"))["items"]).Single()["ref"];
                // Three ids go in: pin-2's component id, the face reference, and a base64 id that
                // resolves to nothing. Two items are therefore selected and a warning is given.
                var set = client.Result("selection.set", P("ids", new object[] { ids["pin-2"], hole, Convert.ToBase64String(new byte[] { 1, 2 }) }));
                Assert.Equal(2, set["selected"]);
                Assert.Contains("no longer resolves", string.Join(" ", (object[])set["warnings"]));
                // The selection.changed notice carries the two selected items.
                Assert.Equal(2, ((object[])((Dictionary<string, object>)client.Notice("selection.changed")["params"])["items"]).Length);

                var items = List(client.Result("selection.get")["items"]);
                Assert.Equal(new[] { "component", "face" }, items.Select(i => (string)i["type"]));
                Assert.Equal(ids["pin-2"], items[0]["id"]);
                // The cylinder face in pin-1 reports an axis through pin-1's position (20, 20,
                // 10), running along z.
                var axis = (Dictionary<string, object>)items[1]["axis"];
                Assert.Equal(new object[] { 20, 20, 10 }, (object[])axis["origin"]);
                Assert.Equal(new object[] { 0, 0, 1 }, (object[])axis["direction"]);
                // The first item is pin-2, and its properties show Vendor and Finish from the two
                // property lines.
                var properties = (Dictionary<string, object>)List(client.Result("selection.properties")["items"])[0]["properties"];
                Assert.Equal("Acme", properties["Vendor"]);
                Assert.Equal("Zinc", properties["Finish"]);
                var pin2 = _host.Host.OnUi(() => ((OblaRo.StandIn.Host.HostAssembly)_host.Host.Window.App.Active).Component("pin-2"));
                // A lightweight component still gives its properties. Once suppressed it has no
                // model, so its item is dropped with a warning, and suppression is then undone for
                // the checks below.
                pin2.Lightweight = true;
                Assert.Equal("Acme", ((Dictionary<string, object>)List(client.Result("selection.properties")["items"])[0]["properties"])["Vendor"]);
                pin2.Suppressed = true;
                var suppressed = client.Result("selection.properties");
                Assert.Single((object[])suppressed["items"]);
                Assert.Contains("pin-2 has no model", string.Join(" ", (object[])suppressed["warnings"]));
                pin2.Suppressed = false;

                // Picking face 2 of pin-1 replaces the earlier selection with that one face.
                Assert.Equal(1, client.Result("selection.pick_face", P("component", "pin-1", "ordinal", 2))["selected"]);
                Assert.Equal("face", Assert.Single(List(client.Result("selection.get")["items"]))["type"]);
                // An ordinal past pin-1's faces selects nothing and warns, and an unknown
                // component also selects nothing without failing.
                var missing = client.Result("selection.pick_face", P("component", "pin-1", "ordinal", 9));
                Assert.Equal(0, missing["selected"]);
                Assert.NotEmpty((object[])missing["warnings"]);
                Assert.Equal(0, client.Result("selection.pick_face", P("component", "pin-9", "ordinal", 1))["selected"]);
                client.Result("selection.clear");
                Assert.Empty((object[])client.Result("selection.get")["items"]);
                // After clear, the next selection.changed notice lists no items.
                Assert.Empty((object[])((Dictionary<string, object>)client.Notice("selection.changed")["params"])["items"]);
            }
        }

        [Fact]
        public void GeometryGivesEachPartsTrianglesOnceLimitsByComponentSkipsPartsAndCutsAtTheLimit()
        {
            using (var client = Open(out var ids))
            {
                // Three components share two part files, and each part's triangles come once,
                // keyed by the part's full path.
                var all = client.Result("geometry.get");
                Assert.Equal(3, ((object[])all["components"]).Length);
                var parts = (Dictionary<string, object>)all["parts"];
                Assert.Equal(2, parts.Count);
                var plate = List(((Dictionary<string, object>)parts[Path.Combine(_dir, "plate.SLDPRT")])["faces"]);
                Assert.Equal(6, plate.Count);
                // Each plate face is two triangles, each of three points with three numbers,
                // giving 2 × 9 = 18 values.
                Assert.Equal(2 * 9, ((object[])plate[0]["triangles"]).Length);
                Assert.Equal(false, all["truncated"]);

                // Components are chosen by id, and pin.SLDPRT is still listed for pin-2 but marked
                // skipped.
                var one = client.Result("geometry.get", P("components", new object[] { ids["pin-2"] }, "skipParts", new object[] { "pin.SLDPRT" }));
                Assert.Equal("pin-2", List(one["components"]).Single()["name"]);
                Assert.Equal(true, ((Dictionary<string, object>)((Dictionary<string, object>)one["parts"])[Path.Combine(_dir, "pin.SLDPRT")])["skipped"]);
                // The cap of 20 triangles sets truncated and adds a warning.
                var cut = client.Result("geometry.get", P("maxTriangles", 20));
                Assert.Equal(true, cut["truncated"]);
                Assert.NotEmpty((object[])cut["warnings"]);
                // In boxes mode each component carries a box in mm.
                Assert.NotNull(List(client.Result("geometry.get", P("mode", "boxes"))["components"])[0]["boxMm"]);

                // With a single part open, geometry.get gives only that part.
                client.Result("document.open", P("path", Path.Combine(_dir, "pin.SLDPRT")));
                Assert.Single((Dictionary<string, object>)client.Result("geometry.get")["parts"]);
            }
        }

        [Fact]
        public void ViewsColourFocusOrientAndResetAndWarnOfUnknownComponents()
        {
            using (var client = Open(out var ids))
            {
                // Components may be named by id or by name. ghost matches none and is only warned
                // about.
                var lit = client.Result("view.highlight", P("components", new object[] { ids["pin-1"], "pin-2", "ghost" }, "rgb", new object[] { 0, 1, 0 }, "transparency", 0.5));
                Assert.Equal(new object[] { "pin-1", "pin-2" }, (object[])lit["highlighted"]);
                Assert.Contains("ghost", string.Join(" ", (object[])lit["warnings"]));
                var app = _host.Host.Window.App;
                // The first three material values of pin-1 hold the rgb, and the check pairs them
                // with the 0.5 transparency that was asked for.
                Assert.Equal(new[] { 0, 1, 0, 0.5 }, _host.Host.OnUi(() => ((double[])((OblaRo.StandIn.Host.HostAssembly)app.Active).Component("pin-1").MaterialPropertyValues)).Take(3).Concat(new[] { 0.5 }));

                var focus = client.Result("view.focus", P("components", new object[] { "pin-2" }, "isometric", true));
                Assert.Equal(new object[] { "pin-2" }, (object[])focus["focused"]);
                var centre = _host.Host.OnUi(() => app.Active.View.Centre);
                // The view's centre is in metres, so pin-2 at 100 mm reads 0.1.
                Assert.Equal(0.1, centre[0], 6);

                Assert.Equal(new object[] { 0, 0, 1 }, (object[])client.Result("view.orient", P("up", new object[] { 0, 0, 1 }))["up"]);
                // Values 3 to 5 of Orientation3 are read as the screen's up vector. After
                // orienting to z, its z part is large and its x and y parts are equal.
                var up = _host.Host.OnUi(() => ((double[])app.Active.View.Orientation3.ArrayData).Skip(3).Take(3).ToArray());
                Assert.True(up[2] > 0.8 && Math.Abs(up[0] - up[1]) < 1e-9, "the screen's up turns towards z");

                var reset = client.Result("view.reset");
                Assert.Equal(new object[] { "pin-1", "pin-2" }, (object[])reset["restored"]);
                // Reset puts back the highlighted components' colours, and pin-1's first value
                // returns to 0.8.
                Assert.Equal(0.8, _host.Host.OnUi(() => ((double[])((OblaRo.StandIn.Host.HostAssembly)app.Active).Component("pin-1").MaterialPropertyValues)[0]));
                // An unknown component given to view.focus is warned about, not refused.
                Assert.Contains("ghost", string.Join(" ", (object[])client.Result("view.focus", P("components", new object[] { "ghost" }))["warnings"]));
            }
        }
    }
}
