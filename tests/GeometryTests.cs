/*
 * Drives geometry requests over a PipeClient against a part built by Box, or by Block, which makes
 * a 40 × 20 × 10 box with an 8 mm hole cut along z. Each test opens its own client and builds its
 * model. It then checks what geometry.find, measure.distance, feature.fillet, feature.chamfer and
 * design.extract report, both the numbers and the messages of refused calls. References returned
 * by one call are passed to later calls, so the order of steps inside a test matters: a reference
 * taken before a feature changes or is deleted is expected to stop resolving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static OblaRo.Tests.Req;

namespace OblaRo.Tests
{
    public class GeometryTests : IClassFixture<HostFixture>
    {
        /// <summary>A 40 × 20 × 10 mm block with an 8 mm hole through it along z.</summary>
        private static void Block(PipeClient client)
        {
            Box(client, 40, 20, 10);
            // The circle is centred on the 40 × 20 face, so the cut below leaves a hole whose axis
            // runs along z through the 10 mm thickness.
            client.Result("sketch.create", P("plane", "Front Plane", "entities", new object[] { P("type", "circle", "cx", 20, "cy", 10, "d", 8) }));
            client.Result("feature.cut", P("sketch", "Sketch2", "throughAll", true, "bothDirections", true));
        }

        [Fact]
        public void FindFiltersFacesAndEdgesBySurfaceSizeNormalAndNearness()
        {
            using (var client = new PipeClient())
            {
                Block(client);
                var hole = List(client.Result("geometry.find", P("surface", "cylinder", "diameter", 8))["items"]);
                Assert.Single(hole);
                Assert.Equal(4, Convert.ToDouble(hole[0]["radius_mm"]));
                Assert.Equal(new object[] { 0, 0, 1 }, (object[])hole[0]["axis"]);
                // Radius 7 matches nothing, and the hint is expected to mention the 4 mm radius
                // that does exist, both with and without the surface filter.
                var none = client.Result("geometry.find", P("surface", "cylinder", "radius", 7));
                Assert.Equal(0, none["matches"]);
                Assert.Contains("4", (string)none["hint"]);
                Assert.Contains("4", (string)client.Result("geometry.find", P("radius", 7))["hint"]);
                // The hole ends in two circles, one on each z face, so diameter 8 matches two
                // edges.
                Assert.Equal(2, client.Result("geometry.find", P("kind", "edge", "diameter", 8))["matches"]);
                // Only one plane has normal (0, 1, 0), and its area is 40 × 10 = 400 mm².
                var top = List(client.Result("geometry.find", P("surface", "plane", "normal", new object[] { 0, 1, 0 }))["items"]);
                Assert.Equal(400, Convert.ToDouble(Assert.Single(top)["area_mm2"]), 3);

                // The box has 12 straight edges; limit trims the items to 3, while matches still
                // counts all 12.
                var edges = client.Result("geometry.find", P("kind", "edge", "surface", "line", "near", new object[] { 40, 20, 10 }, "limit", 3));
                Assert.Equal(12, edges["matches"]);
                var nearest = List(edges["items"]);
                Assert.Equal(3, nearest.Count);
                // The corner (40, 20, 10) lies on three edges, yet the nearest reports 5, which is
                // half of the 10 mm edge along z that ends there.
                Assert.Equal(5, Convert.ToDouble(nearest[0]["distance_to_near_mm"]));
                // Sketching on the face with normal (0, 0, 1) puts the sketch at z = 10, so its
                // extent's min z is 10. Its circle is not counted among the circular edges, which
                // stay the hole's two of radius 4.
                var onFace = client.Result("sketch.create", P("face", Ref(client, "normal", new object[] { 0, 0, 1 }),
                    "entities", new object[] { P("type", "circle", "cx", 5, "cy", 5, "r", 1) }));
                Assert.Equal(10, Convert.ToDouble(((object[])((Dictionary<string, object>)onFace["model_extent_mm"])["min"])[2]));
                var circles = List(client.Result("geometry.find", P("kind", "edge", "surface", "circle"))["items"]);
                Assert.Equal(2, circles.Count);
                Assert.All(circles, c => Assert.Equal(4, Convert.ToDouble(c["radius_mm"])));

                // A reference is gone once the feature that made it is deleted.
                client.Result("feature.delete", P("name", "Cut-Extrude1"));
                Assert.Contains("does not resolve", (string)client.Error("measure.distance", P("a", hole[0]["ref"], "b", top[0]["ref"]))["message"]);
            }
        }

        [Fact]
        public void FilletAndChamferTakeMaterialFromFoundEdgesAndStaleReferencesWarn()
        {
            using (var client = new PipeClient())
            {
                Box(client, 40, 20, 10);
                var edges = List(client.Result("geometry.find", P("kind", "edge", "normal", new object[] { 1, 0, 0 }))["items"]);
                // A radius-2 fillet along a 40 mm edge removes 40 · 2² · (1 − π/4) ≈ 34.3 mm³, so
                // 8000 becomes about 7965.7, checked to ±0.5.
                var fillet = client.Result("feature.fillet", P("edges", new object[] { edges[0]["ref"] }, "radius", 2));
                Assert.InRange(Convert.ToDouble(fillet["volume_mm3"]), 8000 - 40 * 4 * (1 - Math.PI / 4) - 0.5, 8000 - 40 * 4 * (1 - Math.PI / 4) + 0.5);
                // Call returns the whole reply, so the warnings can be read beside the result. The
                // fillet consumed edges[0], so only edges[1] is chamfered: 1 mm on a 40 mm edge
                // removes ½ · 1 · 1 · 40 = 20 mm³, and the stale reference only adds a warning.
                var chamfer = client.Call("feature.chamfer", P("edges", new object[] { edges[0]["ref"], edges[1]["ref"] }, "distance", 1));
                var result = (Dictionary<string, object>)chamfer["result"];
                Assert.Equal(Convert.ToDouble(fillet["volume_mm3"]) - 20, Convert.ToDouble(result["volume_mm3"]), 3);
                Assert.Contains("no longer resolves", string.Join(" ", (object[])result["warnings"]));
                // When every given edge is stale the fillet is refused rather than warned about,
                // and text that is no reference at all fails as an ArgumentException.
                Assert.Contains("none of the edges", (string)client.Error("feature.fillet", P("edges", new object[] { edges[0]["ref"] }, "radius", 1))["message"]);
                Assert.Equal("ArgumentException", client.Error("feature.fillet", P("edges", new object[] { "not a reference!" }, "radius", 1))["type"]);
            }
        }

        [Fact]
        public void SetMaterialGivesMassAndDensityAndNamesTheMaterialInPlaceOfAnUnknownOne()
        {
            using (var client = new PipeClient())
            {
                Box(client, 10, 10, 10);
                // A 10 mm cube is 1e-6 m³, and at 2700 kg/m³ that is 0.0027 kg.
                var set = client.Result("part.set_material", P("material", "6061 Alloy"));
                Assert.Equal(0.0027, Convert.ToDouble(set["mass_kg"]), 6);
                Assert.Equal(2700, Convert.ToDouble(set["density_kg_m3"]));
                // An unknown material is refused, and the message names the material already set,
                // which part.measure still reports afterwards.
                Assert.Contains("the material is 6061 Alloy", (string)client.Error("part.set_material", P("material", "Unobtainium"))["message"]);
                Assert.Equal("6061 Alloy", client.Result("part.measure")["material"]);
            }
        }

        [Fact]
        public void MeasureGivesTheDistanceOfParallelFacesAndTheAngleOfPerpendicularOnes()
        {
            using (var client = new PipeClient())
            {
                Box(client, 40, 20, 10);
                // On the 40 × 20 × 10 box, the faces with normals (0, 0, 1) and (0, 0, −1) are 10
                // mm apart.
                string front = Ref(client, "normal", new object[] { 0, 0, 1 }), back = Ref(client, "normal", new object[] { 0, 0, -1 });
                string side = Ref(client, "normal", new object[] { 1, 0, 0 });
                var parallel = client.Result("measure.distance", P("a", front, "b", back));
                Assert.Equal(10, Convert.ToDouble(parallel["distance_mm"]));
                Assert.Equal(10, Convert.ToDouble(parallel["normal_distance_mm"]));
                Assert.Equal(true, parallel["is_parallel"]);
                var square = client.Result("measure.distance", P("a", front, "b", side));
                Assert.Equal(90, Convert.ToDouble(square["angle_deg"]));
                // For faces that are not parallel, normal_distance_mm comes back as −1, and the
                // angle between their normals is 90.
                Assert.Equal(-1, Convert.ToDouble(square["normal_distance_mm"]));
                Assert.Equal(true, square["is_perpendicular"]);
            }
        }

        [Fact]
        public void ExtractDescribesPlanesCylindersAndMarksTheHole()
        {
            using (var client = new PipeClient())
            {
                Block(client);
                // design.extract gives one entry per component, so a single part yields exactly
                // one. Its faces carry their type under t, radius under r and normal under n.
                var part = ((object[])client.Result("design.extract")["components"]).Cast<Dictionary<string, object>>().Single();
                var faces = List(part["faces"]);
                Assert.Equal(6, faces.Count(f => (string)f["t"] == "plane"));
                // Only the cut's cylinder has type cyl, and it is flagged as a hole with radius 4
                // and an axis along z.
                var hole = faces.Single(f => (string)f["t"] == "cyl");
                Assert.Equal(true, hole["hole"]);
                Assert.Equal(4, Convert.ToDouble(hole["r"]));
                Assert.Equal(new object[] { 0, 0, 1 }, (object[])hole["axis"]);
                Assert.Contains(faces, f => (string)f["t"] == "plane" && ((object[])f["n"]).SequenceEqual(new object[] { 0, 1, 0 }));
            }
        }
    }
}
