/*
 * Exercises the motion requests on a small assembly. These are sweeping a distance mate, turning
 * or sliding one component about an axis, moving several components along an axis until a new
 * interference, and exploding then collapsing. Each test writes a Unique folder under Scratch and
 * opens rig.SLDASM through Open, and Dispose calls CloseAll on the fixture's host afterwards.
 * Sweeps are expected to put the model back, which later reads through Z confirm.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static OblaRo.Tests.Req;

namespace OblaRo.Tests
{
    /// <summary>A fixed plate, a pin held 10 mm above it by a distance mate, and a free pin.</summary>
    public class MotionTests : IClassFixture<HostFixture>, IDisposable
    {
        /// <summary>
        /// Unique gives each test its own folder, since xUnit builds a new class instance for every
        /// test.
        /// </summary>
        private readonly string _dir = Path.Combine(Scratch, Unique("motion"));
        private readonly HostFixture _host;

        public MotionTests(HostFixture host)
        {
            _host = host;
            Files.PlateAndPin(_dir);
            // Translations in the file are in metres, so pin-1 is written at (20, 20, 10) mm and
            // pin-2 at x 100 mm. The mate line relates a plate face to a pin face at 0.01 m, the
            // 10 mm that the sweep later puts back.
            File.WriteAllText(Path.Combine(_dir, "rig.SLDASM"), "assembly\ncomponent plate.SLDPRT plate-1 0 0 0 fixed\ncomponent pin.SLDPRT pin-1 0.02 0.02 0.01\n" +
                "component pin.SLDPRT pin-2 0.1 0 0\nfeature MateGroup Mates\nmate 5 Distance1 2 0 0.01 plate-1 face \"Boss-Extrude1|1\" pin-1 face \"Boss-Extrude1|0\"\n");
        }

        public void Dispose() => _host.CloseAll();

        private PipeClient Open()
        {
            var client = new PipeClient();
            client.Result("document.open", P("path", Path.Combine(_dir, "rig.SLDASM")));
            return client;
        }

        /// <summary>
        /// Reads the z of the named component's translation from assembly.get; Single throws if the
        /// name is missing or repeated.
        /// </summary>
        private static double Z(PipeClient client, string component) =>
            Convert.ToDouble(((object[])List(client.Result("assembly.get")["components"]).Single(c => (string)c["name"] == component)["translation"])[2]);

        [Fact]
        public void SweepDrivesTheMateReportsEachStepAndPutsTheValueBack()
        {
            using (var client = Open())
            {
                // Each method runs the same sweep, so each must leave the mate at its original
                // value for the next one to start from the same state.
                foreach (var method in new[] { "manager", "bodies", "bodies-full" })
                {
                    var sweep = client.Result("assembly.sweep", P("mate", "Distance1", "values", new object[] { 0, 5, 30 }, "interference", true, "method", method));
                    var steps = List(sweep["steps"]);
                    // At value 5, pin-1 moves to z 15, and at value 0 no interference is reported.
                    Assert.Equal(new object[] { 20, 20, 15 }, (object[])List(steps[1]["moved"]).Single()["translation"]);
                    Assert.Equal(true, sweep["restored"]);
                    Assert.Empty((object[])steps[0]["interferences"]);
                }
                // After the sweeps, pin-1 stands at z 20, matching the 10 mm mate value on the
                // same scale where a value of 5 gave 15.
                Assert.Equal(20, Z(client, "pin-1"));
                // An empty list and a list of 61 values are both refused.
                Assert.Equal("ArgumentException", client.Error("assembly.sweep", P("mate", "Distance1", "values", new object[0]))["type"]);
                Assert.Equal("ArgumentException", client.Error("assembly.sweep", P("mate", "Distance1", "values", Enumerable.Range(0, 61).Cast<object>().ToArray()))["type"]);
                // The mate is suppressed directly on the host's model, on its UI thread and not
                // through the pipe, so the sweep then refuses it.
                _host.Host.OnUi(() => _host.Host.Window.App.Active.Features.Single(f => f.Name == "Distance1").Suppressed = true);
                Assert.Contains("suppressed", (string)client.Error("assembly.sweep", P("mate", "Distance1", "values", new object[] { 1 }))["message"]);
            }
        }

        [Fact]
        public void JointSweepTurnsOrSlidesAComponentAndPutsItBack()
        {
            using (var client = Open())
            {
                // Turning pin-2 by 90° about the x axis through its own position reports 90
                // reached.
                var turn = client.Result("joint.sweep", P("component", "pin-2", "origin", new object[] { 100, 0, 0 }, "direction", new object[] { 1, 0, 0 }, "values", new object[] { 0, 90 }));
                Assert.Equal(90, Convert.ToDouble(List(turn["steps"])[1]["reached"]));
                Assert.Equal(true, turn["restored"]);
                // Sliding along −x by 80 carries pin-2 from x 100 to x 20, where it meets the
                // plate, and its z stays 0.
                var slide = client.Result("joint.sweep", P("component", "pin-2", "kind", "prismatic", "origin", new object[] { 100, 0, 0 }, "direction", new object[] { -1, 0, 0 },
                    "values", new object[] { 80 }, "interference", true));
                var step = List(slide["steps"]).Single();
                Assert.Equal(80, Convert.ToDouble(step["reached"]));
                Assert.Equal(new object[] { "plate-1", "pin-2" }, (object[])List(step["interferences"]).Single()["components"]);
                Assert.Equal(0, Z(client, "pin-2"));
                // A fixed component can't be moved, and a zero direction defines no axis, so both
                // are refused.
                Assert.Contains("fixed", (string)client.Error("joint.sweep", P("component", "plate-1", "origin", new object[] { 0, 0, 0 }, "direction", new object[] { 1, 0, 0 }, "values", new object[] { 1 }))["message"]);
                Assert.Contains("zero", (string)client.Error("joint.sweep", P("component", "pin-2", "origin", new object[] { 0, 0, 0 }, "direction", new object[] { 0, 0, 0 }, "values", new object[] { 1 }))["message"]);
            }
        }

        [Fact]
        public void AxisSweepMovesComponentsTogetherAndStopsAtTheFirstNewInterference()
        {
            using (var client = Open())
            {
                // stopAtNew ends the sweep at the first value with a new interference. That is 80
                // here, so the step for 100 is not run and three steps come back.
                var sweep = client.Result("axis.sweep", P("components", new object[] { "pin-2" }, "kind", "prismatic", "origin", new object[] { 0, 0, 0 },
                    "direction", new object[] { -1, 0, 0 }, "values", new object[] { 0, 40, 80, 100 }, "stopAtNew", true));
                Assert.Equal(80, Convert.ToDouble(sweep["firstNewAt"]));
                Assert.Equal(3, ((object[])sweep["steps"]).Length);
                Assert.Equal(true, sweep["restored"]);
                // Leaving out origin and kind makes the call fail as an ArgumentException.
                Assert.Equal("ArgumentException", client.Error("axis.sweep", P("components", new object[] { "pin-2" }, "direction", new object[] { 1, 0, 0 }, "values", new object[] { 1 }))["type"]);
            }
        }

        [Fact]
        public void ExplodeMovesComponentsOutAndCollapsePutsThemBack()
        {
            using (var client = Open())
            {
                // pin-1 moves 50 along z, from 20 to 70, and check looks for interferences in the
                // exploded state.
                var steps = client.Result("assembly.explode", P("steps", new object[] { P("components", new object[] { "pin-1" }, "direction", new object[] { 0, 0, 1 }, "distance", 50) }, "check", true));
                Assert.Equal("ExplView1", steps["view"]);
                Assert.Equal(new object[] { 20, 20, 70 }, (object[])List(steps["moved"]).Single()["translation"]);
                Assert.Empty((object[])steps["interferences"]);
                // Collapse names the view it undid and puts pin-1 back at z 20.
                Assert.Equal("ExplView1", client.Result("assembly.collapse")["collapsed"]);
                Assert.Equal(20, Z(client, "pin-1"));

                // auto moves only the two pins and leaves the fixed plate in place.
                var auto = client.Result("assembly.explode", P("auto", true, "name", "Apart"));
                Assert.Equal("Apart", auto["view"]);
                Assert.Equal(new[] { "pin-1", "pin-2" }, List(auto["moved"]).Select(m => (string)m["component"]).OrderBy(n => n));
                client.Result("assembly.collapse");
                Assert.Equal(0, Z(client, "pin-2"));
                // A collapse with nothing exploded returns a warning instead of failing.
                Assert.Contains("nothing is exploded", string.Join(" ", (object[])client.Result("assembly.collapse")["warnings"]));
                Assert.Equal("ArgumentException", client.Error("assembly.explode", P("steps", new object[0]))["type"]);
                Assert.Contains("no component named", (string)client.Error("assembly.explode", P("steps", new object[] { P("components", new object[] { "pin-9" }, "direction", new object[] { 0, 0, 1 }, "distance", 5) }))["message"]);
            }
        }
    }
}
