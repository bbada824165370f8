/*
 * Exercises the assembly commands over the pipe against a rig written fresh for each test:
 * component tree, bill of materials, insert, move, replace, suppress, delete, mates, limits,
 * interference, and per-component find and extract. The constructor writes the part and assembly
 * files, Open starts a client with the rig loaded, and Dispose closes every document in the shared
 * host so the next test can reuse the same file names. Part and At pick a component out of an
 * assembly.get reply and read its translation in millimetres.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static OblaRo.Tests.Req;

namespace OblaRo.Tests
{
    /// <summary>Assemblies written by hand in the stand-in host's file format: a fixed plate, two
    /// pins (one excluded from the bill of materials) and a sub-assembly holding a third pin.</summary>
    public class AssemblyTests : IClassFixture<HostFixture>, IDisposable
    {
        /// <summary>
        /// Built once per test instance, so every test writes into a fresh, uniquely named folder
        /// under Scratch.
        /// </summary>
        private readonly string _dir = Path.Combine(Scratch, Unique("rig"));
        /// <summary>
        /// The host is shared by every test in the class; Dispose uses it to close what a test left
        /// open.
        /// </summary>
        private readonly HostFixture _host;
        private string Rig => Path.Combine(_dir, "rig.SLDASM");
        private string Heavy => Path.Combine(_dir, "heavy.SLDASM");

        /// <summary>Each test's files have the same names, so the host starts each test with none open.</summary>
        public void Dispose() => _host.CloseAll();

        /// <summary>
        /// xUnit builds a new instance for each test, so these files are rewritten before every
        /// test and no test sees another test's edits.
        /// </summary>
        public AssemblyTests(HostFixture host)
        {
            _host = host;
            // The text names 6061 Alloy as the plate's material, Brass for its Heavy configuration
            // and a PartNo property; the BOM and extract tests read all three back.
            Files.PlateAndPin(_dir, "material \"6061 Alloy\"\nmaterial Brass Heavy\nproperty \"\" PartNo P-100\n");
            File.WriteAllText(Path.Combine(_dir, "sub.SLDASM"), "assembly\ncomponent pin.SLDPRT pin-1 0.01 0 0\n");
            // Each component line gives file, instance name and an x y z offset in metres, then
            // flags: 0.1 becomes 100 mm in the replies, and pin-2 is both excluded from the BOM
            // and lightweight.
            File.WriteAllText(Rig, "assembly\nproperty \"\" Project Rig\ncomponent plate.SLDPRT plate-1 0 0 0 fixed\ncomponent pin.SLDPRT pin-1 0.1 0 0\n" +
                "component pin.SLDPRT pin-2 0.2 0 0 excluded lightweight\ncomponent sub.SLDASM sub-1 0 0.1 0\n");
            // Uses only the plate, in its Heavy configuration, so a BOM of it has exactly one row.
            File.WriteAllText(Heavy, "assembly\ncomponent plate.SLDPRT plate-1 0 0 0 fixed config=Heavy\n");
        }

        /// <summary>
        /// Single throws if the name is missing or appears twice, so a bad tree fails the test
        /// here.
        /// </summary>
        private static Dictionary<string, object> Part(Dictionary<string, object> assembly, string name) => List(assembly["components"]).Single(c => (string)c["name"] == name);
        private static double[] At(Dictionary<string, object> component) => ((object[])component["translation"]).Select(Convert.ToDouble).ToArray();

        /// <summary>
        /// The caller owns the returned client and disposes it; the rig is the active document when
        /// it returns.
        /// </summary>
        private PipeClient Open()
        {
            var client = new PipeClient();
            client.Result("document.open", P("path", Rig));
            return client;
        }

        [Fact]
        public void GetGivesTheComponentTreeWithTransformsBoxesAndNestedComponents()
        {
            using (var client = Open())
            {
                var assembly = client.Result("assembly.get");
                // The order shows a depth-first listing: sub-1 comes before its child, which is
                // named parent/child.
                Assert.Equal(new[] { "plate-1", "pin-1", "pin-2", "sub-1", "sub-1/pin-1" }, List(assembly["components"]).Select(c => (string)c["name"]));
                var nested = Part(assembly, "sub-1/pin-1");
                Assert.Equal("sub-1", nested["parent"]);
                // The nested pin's position is sub-1's offset plus its own: (0.01, 0, 0) m + (0,
                // 0.1, 0) m gives (10, 100, 0) mm.
                Assert.Equal(new[] { 10.0, 100, 0 }, At(nested));
                Assert.Equal(true, Part(assembly, "sub-1")["subAssembly"]);
                Assert.Equal(new object[] { 0, 0, 0, 40, 40, 10 }, (object[])Part(assembly, "plate-1")["bbox"]);
                Assert.Empty((object[])assembly["rebuildErrors"]);
                // Only pin-2 is marked lightweight, so the first get resolves one component and
                // the second finds none left to resolve.
                Assert.Equal(1, assembly["lightweightResolved"]);
                Assert.Equal(0, client.Result("assembly.get")["lightweightResolved"]);

                client.Result("document.open", P("path", Path.Combine(_dir, "pin.SLDPRT")));
                // A part is not an error for assembly.get; the reply carries a warning instead.
                Assert.Contains("not an assembly", string.Join(" ", (object[])client.Result("assembly.get")["warnings"]));
            }
        }

        [Fact]
        public void BomGroupsEqualPartsAndLeavesOutExcludedAndSuppressedComponents()
        {
            using (var client = Open())
            {
                var rows = List(client.Result("assembly.bom")["rows"]);
                var pin = rows.Single(r => (string)r["file"] == "pin.SLDPRT");
                // pin-1 and sub-1/pin-1 count, while pin-2 is excluded, so the quantity is 2 even
                // though three pins exist.
                Assert.Equal(2, pin["quantity"]);
                Assert.Equal(new object[] { "pin-1", "sub-1/pin-1" }, (object[])pin["instances"]);
                var plate = rows.Single(r => (string)r["file"] == "plate.SLDPRT");
                Assert.Equal("6061 Alloy", plate["material"]);
                // The plate's 40 × 40 × 10 mm box is 1.6e-5 m³, so 0.0432 kg works out to 2700
                // kg/m³.
                Assert.Equal(0.0432, Convert.ToDouble(plate["massKg"]), 4);
                Assert.Equal("P-100", ((Dictionary<string, object>)plate["properties"])["PartNo"]);

                // With topLevelOnly the sub-assembly is a row of its own and its pin is no longer
                // counted, leaving pin-1 alone.
                var top = List(client.Result("assembly.bom", P("topLevelOnly", true))["rows"]);
                Assert.Equal("assembly", top.Single(r => (string)r["file"] == "sub.SLDASM")["kind"]);
                Assert.Equal(1, top.Single(r => (string)r["file"] == "pin.SLDPRT")["quantity"]);
                client.Result("component.set_suppression", P("components", new object[] { "pin-1" }));
                // Suppressing pin-1 drops it from the full BOM, leaving sub-1/pin-1 as the only
                // counted pin.
                Assert.Equal(1, List(client.Result("assembly.bom")["rows"]).Single(r => (string)r["file"] == "pin.SLDPRT")["quantity"]);

                // A plate used in its Heavy configuration (brass) weighs as brass.
                client.Result("document.open", P("path", Heavy));
                // The same 1.6e-5 m³ at 0.136 kg is 8500 kg/m³, so the configuration's material is
                // the one that counts.
                Assert.Equal(0.136, Convert.ToDouble(Assert.Single(List(client.Result("assembly.bom")["rows"]))["massKg"]), 4);
            }
        }

        [Fact]
        public void InsertPlacesAPartAtAPositionOrLikeAnotherAndRefusesOtherFiles()
        {
            using (var client = Open())
            {
                var pin = Path.Combine(_dir, "pin.SLDPRT");
                var at = client.Result("component.insert", P("file", pin, "position", new object[] { 5, 6, 7 }));
                // pin-1 and pin-2 already exist, so the new instance takes the next free number.
                Assert.Equal("pin-3", at["component"]);
                Assert.Equal(new object[] { 5, 6, 7 }, (object[])at["at"]);
                var like = client.Result("component.insert", P("file", pin, "copyPlacementOf", "pin-2"));
                // Copying pin-2's placement puts the new pin at its 0.2 m offset, which is 200 mm.
                Assert.Equal(new object[] { 200, 0, 0 }, (object[])like["at"]);

                client.Result("document.open", P("path", pin));
                // With the pin part active, the document parameter names the assembly by title to
                // choose where the insert goes; the reply gives the assembly's full path.
                var into = client.Result("component.insert", P("file", pin, "document", "rig.SLDASM"));
                Assert.Equal(Rig, into["assembly"]);
                // A path outside the allowed roots is refused before any lookup, while a missing
                // file inside them reports FileNotFoundException.
                Assert.Contains("refused", (string)client.Error("component.insert", P("file", "/etc/hosts"))["message"]);
                Assert.Equal("FileNotFoundException", client.Error("component.insert", P("file", Path.Combine(_dir, "none.SLDPRT")))["type"]);
            }
        }

        [Fact]
        public void MoveMovesAFreeComponentAndWarnsWhenAMateHoldsIt()
        {
            using (var client = Open())
            {
                var moved = client.Result("component.move", P("component", "pin-2", "delta", new object[] { 1, 2, 3 }));
                // pin-2 is free at (200, 0, 0) mm, so a delta of (1, 2, 3) lands it exactly at
                // (201, 2, 3) with no warnings.
                Assert.Equal(new object[] { 201, 2, 3 }, (object[])moved["translationAfterMm"]);
                Assert.Empty((object[])moved["warnings"]);
                // Mating the plate's top face to the pin's bottom face places the pin on the 10 mm
                // plate, which then holds pin-1 in z.
                client.Result("mate.add", P("type", "coincident", "a", Ref(client, "component", "plate-1", "normal", new object[] { 0, 0, 1 }),
                    "b", Ref(client, "component", "pin-1", "surface", "plane", "normal", new object[] { 0, 0, -1 })));
                var held = client.Result("component.move", P("component", "pin-1", "delta", new object[] { 0, 0, 5 }));
                Assert.Contains("did not reach", string.Join(" ", (object[])held["warnings"]));
                // The 5 mm lift is undone by the mate, so the pin stays at z = 10 and the reply
                // warns that it did not reach the target.
                Assert.Equal(10, Convert.ToDouble(((object[])held["translationAfterMm"])[2]));
            }
        }

        [Fact]
        public void ReplaceSwapsTheFileAndRefusesASuppressedComponent()
        {
            using (var client = Open())
            {
                var plate = Path.Combine(_dir, "plate.SLDPRT");
                var replaced = client.Result("component.replace", P("component", "pin-1", "file", plate));
                // plate-1 already exists, so the replacement instance is renamed plate-2.
                Assert.Equal("plate-2", replaced["nowNamed"]);
                // The replacement keeps pin-1's old placement of (100, 0, 0) mm.
                Assert.Equal(new[] { 100.0, 0, 0 }, At(Part(client.Result("assembly.get"), "plate-2")));
                client.Result("component.set_suppression", P("components", new object[] { "pin-2" }));
                // pin-2 is suppressed first so the refusal comes from its suppression and not from
                // the file.
                Assert.Contains("suppressed", (string)client.Error("component.replace", P("component", "pin-2", "file", plate))["message"]);
            }
        }

        [Fact]
        public void SuppressionSuppressesAndRestoresAndAnUnknownNameChangesNothing()
        {
            using (var client = Open())
            {
                var rows = List(client.Result("component.set_suppression", P("components", new object[] { "pin-1", "sub-1" }))["components"]);
                Assert.All(rows, r => Assert.Equal(true, r["suppressedAfter"]));
                // Suppressing sub-1 also shows its child as suppressed.
                Assert.Equal(true, Part(client.Result("assembly.get"), "sub-1/pin-1")["suppressed"]);
                var restored = List(client.Result("component.set_suppression", P("components", new object[] { "pin-1" }, "suppress", false))["components"]);
                Assert.Equal(false, restored[0]["suppressedAfter"]);
                // The unknown name is reported by name, and the check below shows pin-1, listed
                // with it, was left unsuppressed.
                Assert.Contains("nope", (string)client.Error("component.set_suppression", P("components", new object[] { "pin-1", "nope" }))["message"]);
                Assert.Equal(false, Part(client.Result("assembly.get"), "pin-1")["suppressed"]);
            }
        }

        [Fact]
        public void DeleteRemovesATopLevelComponent()
        {
            using (var client = Open())
            {
                client.Result("component.delete", P("component", "pin-2"));
                Assert.DoesNotContain(List(client.Result("assembly.get")["components"]), c => (string)c["name"] == "pin-2");
                // Only top-level components can be deleted; a nested name is rejected as an
                // argument error.
                Assert.Equal("ArgumentException", client.Error("component.delete", P("component", "sub-1/pin-1"))["type"]);
            }
        }

        [Fact]
        public void MatesMoveTheFreeComponentIntoPlaceAndBadOnesAreErrors()
        {
            using (var client = Open())
            {
                // Each Ref selects one face of a component by its normal or surface type; the
                // plate's top face has normal +z.
                string top = Ref(client, "component", "plate-1", "normal", new object[] { 0, 0, 1 });
                string side = Ref(client, "component", "plate-1", "normal", new object[] { 1, 0, 0 });
                string bottom = Ref(client, "component", "pin-1", "surface", "plane", "normal", new object[] { 0, 0, -1 });
                var coincident = client.Result("mate.add", P("type", "coincident", "a", top, "b", bottom));
                // Mates are named by type plus a count, so the first coincident mate is
                // Coincident1.
                Assert.Equal("Coincident1", coincident["mate"]);
                Assert.Null(coincident["error"]);
                // The pin is the free component and moves up onto the plate's top face at z = 10
                // mm.
                Assert.Equal(10, At(Part(client.Result("assembly.get"), "pin-1"))[2]);

                client.Result("mate.add", P("type", "concentric", "a", Ref(client, "component", "pin-1", "surface", "cylinder"), "b", Ref(client, "component", "pin-2", "surface", "cylinder")));
                // Concentric lines pin-2's axis up with pin-1's, moving it from x = 200 to x = 100
                // mm.
                Assert.Equal(new[] { 100.0, 0 }, At(Part(client.Result("assembly.get"), "pin-2")).Take(2));
                client.Result("mate.add", P("type", "distance", "a", top, "b", Ref(client, "component", "pin-2", "surface", "plane", "normal", new object[] { 0, 0, -1 }), "distance", 15));
                // A 15 mm distance from the plate's top at z = 10 puts pin-2's bottom at z = 25.
                Assert.Equal(25, At(Part(client.Result("assembly.get"), "pin-2"))[2]);
                var parallel = client.Result("mate.add", P("type", "parallel", "a", top, "b", bottom));
                Assert.Equal("Parallel1", parallel["mate"]);
                var mates = List(client.Result("assembly.get")["mates"]);
                Assert.Equal(15, Convert.ToDouble(mates.Single(m => (string)m["name"] == "Distance1")["value"]));
                // mates[0] is Coincident1, which joins exactly two entities.
                Assert.Equal(2, List(mates[0]["entities"]).Count);

                // An unknown mate type is an argument error, while concentric on two flat faces is
                // refused as geometry.
                Assert.Equal("ArgumentException", client.Error("mate.add", P("type", "weld", "a", top, "b", bottom))["type"]);
                Assert.Contains("refused", (string)client.Error("mate.add", P("type", "concentric", "a", top, "b", bottom))["message"]);
                // The hand-built reference names pin-9, which is not in the assembly, so it cannot
                // be resolved.
                Assert.Contains("does not resolve", (string)client.Error("mate.add", P("type", "coincident", "a", top, "b", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("in|pin-9|face|x"))))["message"]);
                Assert.NotNull(side);
            }
        }

        [Fact]
        public void SetLimitGivesADistanceMateLimitsAndRefusesTheRest()
        {
            using (var client = Open())
            {
                string top = Ref(client, "component", "plate-1", "normal", new object[] { 0, 0, 1 });
                string bottom = Ref(client, "component", "pin-1", "surface", "plane", "normal", new object[] { 0, 0, -1 });
                // A distance mate exists first so that Distance1 has a limit to set.
                client.Result("mate.add", P("type", "distance", "a", top, "b", bottom, "distance", 5));
                client.Result("mate.set_limit", P("mate", "Distance1", "min", 2, "max", 8));
                var limit = (Dictionary<string, object>)List(client.Result("assembly.get")["mates"]).Single()["limit"];
                Assert.Equal(2, Convert.ToDouble(limit["min"]));
                Assert.Equal(8, Convert.ToDouble(limit["max"]));
                // A limit needs min below max, so equal bounds are an argument error.
                Assert.Equal("ArgumentException", client.Error("mate.set_limit", P("mate", "Distance1", "min", 8, "max", 8))["type"]);
                client.Result("mate.add", P("type", "parallel", "a", top, "b", bottom));
                // Limits apply only to distance or angle mates; a parallel mate is refused, and an
                // unknown name gives its own message.
                Assert.Contains("not a distance or angle", (string)client.Error("mate.set_limit", P("mate", "Parallel1", "min", 1, "max", 2))["message"]);
                Assert.Contains("no mate named", (string)client.Error("mate.set_limit", P("mate", "Distance9", "min", 1, "max", 2))["message"]);
            }
        }

        [Fact]
        public void InterferenceListsOverlappingComponentsUntilTheyAreMovedApart()
        {
            using (var client = Open())
            {
                // pin-1 moves from (100, 0, 0) to (20, 20, 0) mm, inside the plate's 40 × 40 mm
                // footprint.
                client.Result("component.move", P("component", "pin-1", "delta", new object[] { -80, 20, 0 }));
                // Both detection methods must report the same single pair.
                foreach (var method in new[] { "manager", "bodies" })
                {
                    var overlap = List(client.Result("assembly.interference", P("method", method))["interferences"]).Single();
                    Assert.Equal(new object[] { "plate-1", "pin-1" }, (object[])overlap["components"]);
                    // π × 3² × 10 matches a 3 mm radius cylinder overlapping the plate's full 10
                    // mm thickness.
                    Assert.Equal(Math.PI * 9 * 10, Convert.ToDouble(overlap["volume"]), 1);
                }
                // Moving back 80 mm in x returns pin-1 to x = 100, clear of the plate, so neither
                // method finds an overlap.
                client.Result("component.move", P("component", "pin-1", "delta", new object[] { 80, 0, 0 }));
                Assert.Empty((object[])client.Result("assembly.interference")["interferences"]);
                Assert.Empty((object[])client.Result("assembly.interference", P("method", "bodies"))["interferences"]);
            }
        }

        [Fact]
        public void FindAndExtractWorkByComponentInAnAssembly()
        {
            using (var client = Open())
            {
                var found = List(client.Result("geometry.find", P("component", "pin-2", "surface", "cylinder"))["items"]).Single();
                Assert.Equal("pin-2", found["component"]);
                // pin-2's cylinder centre is at its 200 mm offset and 10 mm up.
                Assert.Equal(new object[] { 200, 0, 10 }, (object[])found["centre_mm"]);
                // An unknown component is an argument error, not an empty list.
                Assert.Equal("ArgumentException", client.Error("geometry.find", P("component", "pin-9"))["type"]);

                var components = List(client.Result("design.extract", P("components", new object[] { "plate-1", "pin-1" }))["components"]);
                var plate = components.Single(c => (string)c["name"] == "plate-1");
                Assert.Equal(true, plate["fixed"]);
                Assert.Equal("6061 Alloy", plate["material"]);
                var frame = (Dictionary<string, object>)components.Single(c => (string)c["name"] == "pin-1")["frame"];
                // The frame origin is the component's translation in millimetres.
                Assert.Equal(new object[] { 100, 0, 0 }, (object[])frame["origin"]);
                client.Result("document.open", P("path", Heavy));
                // With the Heavy configuration in use, the extracted material is the
                // configuration's, not the plate's default.
                Assert.Equal("Brass", List(client.Result("design.extract")["components"]).Single()["material"]);
            }
        }
    }
}
