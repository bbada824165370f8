/*
 * Builds parts through sketch.create, feature.extrude, feature.cut, feature.delete and
 * dimension.set, and checks the volumes, extents, dimension values and messages sent back. Each
 * test starts a fresh part, either under a Unique name or from Box. The sketch checks cover entity
 * types, dimension kinds, closed regions and constraint state. The other tests follow the feature
 * tree as features are added, refused, deleted, changed and saved. Names such as Sketch2,
 * Boss-Extrude1 and D1@Sketch2 are relied on as the host numbers them, so adding or removing a
 * step ahead of them shifts the names that later steps use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static OblaRo.Tests.Req;

namespace OblaRo.Tests
{
    public class ModellingTests : IClassFixture<HostFixture>
    {
        /// <summary>
        /// Gives the names of the tree's top-level features in order; nested features, such as an
        /// extrude's sketch, are not among them.
        /// </summary>
        private static List<string> Names(Dictionary<string, object> tree) => List(tree["features"]).Select(f => (string)f["name"]).ToList();

        [Fact]
        public void SketchDrawsEachEntityWithDimensionsAndReportsRegionsExtentsAndState()
        {
            using (var client = new PipeClient())
            {
                client.Result("part.new", P("name", Unique("sketch")));
                // The rect, the centerRect, both circles and the polygon are closed while the two
                // lines are open, which is why five closed regions are expected. The polygon
                // repeats its first point at the end to close itself.
                var sketch = client.Result("sketch.create", P("plane", "Front Plane", "entities", new object[]
                {
                    P("id", "r", "type", "rect", "x1", 0, "y1", 0, "x2", 40, "y2", 20),
                    P("id", "c", "type", "centerRect", "cx", 60, "cy", 10, "w", 10, "h", 6),
                    P("id", "h", "type", "circle", "cx", 10, "cy", 10, "d", 5),
                    P("id", "k", "type", "circle", "cx", 30, "cy", 10, "r", 2),
                    P("id", "l", "type", "line", "x1", 0, "y1", 30, "x2", 10, "y2", 30),
                    P("id", "m", "type", "line", "x1", 0, "y1", 30, "x2", 10, "y2", 40),
                    P("id", "p", "type", "polygon", "points", new object[] { new object[] { 80, 0 }, new object[] { 90, 0 }, new object[] { 90, 10 }, new object[] { 80, 10 }, new object[] { 80, 0 } },
                      "orthogonal", true, "fix", new object[] { 1 }),
                }, "dimensions", new object[]
                {
                    P("of", "r.bottom"),
                    P("between", new object[] { "h", "k" }, "value", 25),
                    P("between", new object[] { "p.1", "p.3" }),
                    P("between", new object[] { "l", "m" }, "value", 90),
                }));
                Assert.Equal(5, sketch["closed_regions"]);
                var dims = List(sketch["dimensions"]);
                // r.bottom runs from x 0 to 40, giving 40. Dimensions are named D1, D2 and so on
                // after the sketch, in the order they are given.
                Assert.Equal(40, Convert.ToDouble(dims[0]["value_mm"]));
                Assert.Equal("D2@" + sketch["sketch"], dims[1]["name"]);
                // The circles' centres start 20 apart, and the given value of 25 drives them to
                // 25.
                Assert.Equal(25, Convert.ToDouble(dims[1]["value_mm"]));
                // With no value given, the p.1 to p.3 dimension reads 10, the polygon's height.
                Assert.Equal(10, Convert.ToDouble(dims[2]["value_mm"]));
                // A dimension between two lines is an angle; it takes its value in degrees and
                // reports unit deg.
                Assert.Equal(90, Convert.ToDouble(dims[3]["value_mm"]));
                Assert.Equal("deg", dims[3]["unit"]);
                var extent = (Dictionary<string, object>)sketch["model_extent_mm"];
                // Line m starts at (0, 30) and is √200 long. The 90° angle to the horizontal line
                // l stands it upright, so the top of the extent is 30 + √200 ≈ 44.14.
                Assert.Equal(30 + Math.Sqrt(200), Convert.ToDouble(((object[])extent["max"])[1]), 3);
                Assert.Equal(new object[] { 0, 0, 0 }, (object[])extent["min"]);
                // The polygon's right side, at x = 90, sets the largest x.
                Assert.Equal(90, Convert.ToDouble(((object[])extent["max"])[0]));
                // Fixing only point 1 and giving these dimensions still leaves the sketch under
                // defined.
                Assert.Equal("under defined", sketch["constrained"]);
                // With space set to model, the circle's cx, cy and cz are read as model
                // coordinates, and the reported max is (5, 0, −7).
                var model = (Dictionary<string, object>)client.Result("sketch.create", P("plane", "Top Plane", "space", "model", "entities",
                    new object[] { P("type", "circle", "cx", 5, "cy", 0, "cz", -7, "r", 1) }))["model_extent_mm"];
                Assert.Equal(new object[] { 5, 0, -7 }, (object[])model["max"]);
            }
        }

        [Fact]
        public void SketchWarnsOfAnOpenOutlineRefusesBadShapesAndAssembliesAndLeavesNoFailedSketch()
        {
            using (var client = new PipeClient())
            {
                client.Result("part.new", P("name", Unique("refused")));
                // An open outline is still created with only a warning, which is why Call here
                // gets back a reply that holds a result.
                var open = client.Call("sketch.create", P("plane", "Front Plane", "entities", new object[] { P("type", "line", "x1", 0, "y1", 0, "x2", 5, "y2", 5) }));
                Assert.Contains("no closed region", string.Join(" ", (object[])((Dictionary<string, object>)open["result"])["warnings"]));
                // With all three corners fixed, the dimension on p.1 can only report a value, so
                // it comes back as driven and a warning says so.
                var pinned = client.Call("sketch.create", P("plane", "Front Plane", "entities", new object[] { P("id", "p", "type", "polygon",
                    "points", new object[] { new object[] { 0, 0 }, new object[] { 5, 0 }, new object[] { 5, 5 } }, "fix", new object[] { 1, 2, 3 }) },
                    "dimensions", new object[] { P("of", "p.1") }));
                var driven = (Dictionary<string, object>)((object[])((Dictionary<string, object>)pinned["result"])["dimensions"])[0];
                Assert.Equal(false, driven["driving"]);
                Assert.Contains("driven", string.Join(" ", (object[])((Dictionary<string, object>)pinned["result"])["warnings"]));
                // Refusing a sketch because of its zero-width rect must leave the tree as it was,
                // even though the circle alone was valid.
                var before = Names(client.Result("tree.get"));
                Assert.Contains("no width", (string)client.Error("sketch.create", P("plane", "Front Plane",
                    "entities", new object[] { P("type", "circle", "cx", 0, "cy", 0, "r", 3), P("type", "rect", "x1", 0, "y1", 0, "x2", 0, "y2", 10) }))["message"]);
                Assert.Equal(before, Names(client.Result("tree.get")));

                // The file is plain text. Opening it gives an assembly document, where sketching
                // is refused.
                var assembly = Path.Combine(Scratch, Unique("empty") + ".SLDASM");
                File.WriteAllText(assembly, "assembly\n");
                client.Result("document.open", P("path", assembly));
                Assert.Contains("not a part", (string)client.Error("sketch.create", P("plane", "Front Plane", "entities", new object[0]))["message"]);
            }
        }

        [Fact]
        public void ExtrudeMakesTheBodyAndRefusesAUsedOrOpenSketch()
        {
            using (var client = new PipeClient())
            {
                client.Result("part.new", P("name", Unique("extrude")));
                // A 20 × 10 rectangle extruded by 5 gives 1000 mm³ in one body.
                client.Result("sketch.create", P("plane", "Front Plane", "entities", new object[] { P("type", "rect", "x1", 0, "y1", 0, "x2", 20, "y2", 10) }));
                var made = client.Result("feature.extrude", P("sketch", "Sketch1", "depth", 5));
                Assert.Equal(1000, Convert.ToDouble(made["volume_mm3"]));
                Assert.Equal(1, made["bodies"]);
                // A sketch that already feeds a feature can't be extruded again, and a sketch with
                // no closed region can't be extruded at all.
                Assert.Contains("already used", (string)client.Error("feature.extrude", P("sketch", "Sketch1", "depth", 5))["message"]);
                client.Result("sketch.create", P("plane", "Top Plane", "entities", new object[] { P("type", "line", "x1", 0, "y1", 0, "x2", 5, "y2", 5) }));
                Assert.Contains("no closed region", (string)client.Error("feature.extrude", P("sketch", "Sketch2", "depth", 5))["message"]);
            }
        }

        [Fact]
        public void CutThroughAllTakesAwayTheCylinderAndACutThatMissesMakesNoFeature()
        {
            using (var client = new PipeClient())
            {
                Box(client, 40, 20, 10);
                client.Result("sketch.create", P("plane", "Front Plane", "entities", new object[] { P("type", "circle", "cx", 20, "cy", 10, "d", 8) }));
                // Cut through all in both directions, the 8 mm hole crosses the full 10 mm: 8000 −
                // π · 4² · 10 ≈ 7497.35 mm³, checked to one decimal place.
                var cut = client.Result("feature.cut", P("sketch", "Sketch2", "throughAll", true, "bothDirections", true));
                Assert.Equal(8000 - Math.PI * 16 * 10, Convert.ToDouble(cut["volume_mm3"]), 1);
                // A circle at (100, 100) lies outside the 40 × 20 face, so the cut would remove
                // nothing and is refused instead of adding an empty feature.
                client.Result("sketch.create", P("plane", "Front Plane", "entities", new object[] { P("type", "circle", "cx", 100, "cy", 100, "r", 2) }));
                Assert.Contains("made no feature", (string)client.Error("feature.cut", P("sketch", "Sketch3", "throughAll", true))["message"]);
            }
        }

        [Fact]
        public void DeleteRemovesTheFeatureWithItsSketchAndTheVolumeFollows()
        {
            using (var client = new PipeClient())
            {
                Box(client, 10, 10, 10);
                // This rect on the Top Plane sits apart from the cube and is extruded by 10,
                // adding a second 1000 mm³ block for 2000 in all.
                client.Result("sketch.create", P("plane", "Top Plane", "entities", new object[] { P("type", "rect", "x1", 0, "y1", -20, "x2", 10, "y2", -10) }));
                client.Result("feature.extrude", P("sketch", "Sketch2", "depth", 10));
                Assert.Equal(2000, Volume(client), 3);
                // Boss-Extrude1 is Box's extrude. Deleting it takes Sketch1 with it and leaves
                // only the second block's 1000.
                client.Result("feature.delete", P("name", "Boss-Extrude1"));
                Assert.DoesNotContain("Sketch1", Names(client.Result("tree.get")));
                Assert.Equal(1000, Volume(client), 3);
                // The name no longer exists, so a second delete fails as an ArgumentException.
                Assert.Equal("ArgumentException", client.Error("feature.delete", P("name", "Boss-Extrude1"))["type"]);
            }
        }

        [Fact]
        public void TreeAndDimensionsListTheModelAndSettingADimensionMovesTheVolume()
        {
            using (var client = new PipeClient())
            {
                var path = Box(client, 20, 10, 5);
                var tree = client.Result("tree.get");
                // A new part's tree holds the origin and three planes ahead of the first feature,
                // and Sketch1 sits inside Boss-Extrude1's own features list.
                Assert.Equal(new[] { "Origin", "Front Plane", "Top Plane", "Right Plane", "Boss-Extrude1" }, Names(tree));
                Assert.Equal("Sketch1", List(List(tree["features"])[4]["features"])[0]["name"]);
                // r.left spans y 20 to 30, so D1@Sketch2 is 10, while D1@Boss-Extrude1 is Box's
                // depth of 5.
                client.Result("sketch.create", P("plane", "Front Plane", "entities", new object[] { P("id", "r", "type", "rect", "x1", 0, "y1", 20, "x2", 20, "y2", 30) },
                    "dimensions", new object[] { P("of", "r.left") }));
                var dims = client.Result("dimensions.get")["dimensions"];
                Assert.Contains(List(dims), d => (string)d["name"] == "D1@Boss-Extrude1" && Convert.ToDouble(d["value"]) == 5);
                Assert.Contains(List(dims), d => (string)d["name"] == "D1@Sketch2" && Convert.ToDouble(d["value"]) == 10);

                // Setting the depth to 8 rebuilds the part: 20 × 10 × 8 = 1600.
                var set = client.Result("dimension.set", P("name", "D1@Boss-Extrude1", "value", 8));
                Assert.Equal(8, Convert.ToDouble(set["value"]));
                Assert.Equal(true, set["rebuilt"]);
                Assert.Equal(1600, Volume(client), 3);
                // An unknown name and a missing value are both refused as ArgumentException.
                Assert.Equal("ArgumentException", client.Error("dimension.set", P("name", "D9@Nothing", "value", 1))["type"]);
                Assert.Equal("ArgumentException", client.Error("dimension.set", P("name", "D1@Sketch2"))["type"]);

                // Saving, then closing and reopening by the path Box returned, must keep the
                // changed depth.
                client.Result("document.save");
                client.Result("document.close", P("path", path));
                client.Result("document.open", P("path", path));
                Assert.Equal(1600, Volume(client), 3);
            }
        }

        [Fact]
        public void MeasureGivesTheMassProperties()
        {
            using (var client = new PipeClient())
            {
                Box(client, 20, 10, 5);
                var m = client.Result("part.measure");
                // For a 20 × 10 × 5 block the area is 2 · (200 + 100 + 50) = 700, and the centre
                // lies at half of each side. With no material set, 1000 mm³ weighs 0.001 kg, which
                // is 1000 kg/m³.
                Assert.Equal(1000, Convert.ToDouble(m["volumeMm3"]), 3);
                Assert.Equal(2 * (200 + 100 + 50), Convert.ToDouble(m["surfaceAreaMm2"]), 3);
                Assert.Equal(0.001, Convert.ToDouble(m["massKg"]), 6);
                Assert.Equal(new object[] { 10, 5, 2.5m }, (object[])m["centreOfMassMm"]);
                Assert.Equal(new object[] { 20, 10, 5 }, (object[])((Dictionary<string, object>)m["boxMm"])["max"]);
                Assert.Null(m["material"]);
            }
        }
    }
}
