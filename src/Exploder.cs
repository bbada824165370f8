using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace OblaRo.SolidWorks.AddIn
{
    /// <summary>Exploded views of the active assembly: made from steps or by the host's automatic
    /// explode, and collapsed again.</summary>
    internal static class Exploder
    {
        private const double M2Mm = 1000.0;

        /// <summary>Each component's translation in mm, by name.</summary>
        private static Dictionary<string, double[]> Places(IAssemblyDoc asm) =>
            ((asm.GetComponents(false) as object[]) ?? new object[0]).OfType<IComponent2>()
                .ToDictionary(c => c.Name2, c => ((double[])c.Transform2.ArrayData).Skip(9).Take(3).Select(v => Math.Round(v * M2Mm, 3)).ToArray());

        /// <summary>Explode the active assembly into a view named name (the host's default when none),
        /// from steps (components, direction, distance in mm) or, with auto, automatically.</summary>
        public static Dictionary<string, object> Explode(ISldWorks sw, List<Dictionary<string, object>> steps, bool auto,
            string name, bool check, List<string> warnings)
        {
            var asm = ComponentEditor.ActiveAssembly(sw, out var doc);
            if (steps.Count == 0 && !auto) throw new ArgumentException("give steps (components, direction, distance) or auto");
            var before = Places(asm);
            // Every step is read and checked before anything changes.
            var planned = new List<(string[] Components, double[] Direction, double DistanceMm)>();
            foreach (var step in steps)
            {
                var names = Modeler.Strings(step, "components").ToArray();
                if (names.Length == 0) throw new ArgumentException("each step names its components");
                foreach (var n in names)
                    if (!before.ContainsKey(n)) throw new InvalidOperationException("no component named " + n);
                var direction = step.TryGetValue("direction", out var d) && d is object[] dv && dv.Length == 3
                    ? dv.Select(v => Modeler.Num(v, "direction")).ToArray() : throw new ArgumentException("each step has a direction of three numbers");
                if (Math.Sqrt(direction.Sum(v => v * v)) < 1e-9) throw new ArgumentException("a step's direction is zero");
                planned.Add((names, direction, Modeler.OptNum(step, "distance") ?? throw new ArgumentException("each step has a distance in mm")));
            }

            string view = asm.CreateExplodedView(name ?? "") ?? throw new InvalidOperationException("SOLIDWORKS did not make the exploded view");
            asm.ShowExploded(view, true);
            if (auto && !asm.AutoExplode(view)) warnings.Add("the automatic explode moved nothing");
            foreach (var step in planned)
            {
                if (!asm.AddExplodeStep(view, step.Components, step.Direction, step.DistanceMm / M2Mm))
                    warnings.Add("SOLIDWORKS refused the step for " + string.Join(", ", step.Components));
                // Each step is repainted and held, so it can be watched.
                if (AssemblyReader.ShowMotion)
                {
                    try { doc.GraphicsRedraw2(); } catch { }
                    System.Threading.Thread.Sleep(AssemblyReader.ShowHoldMs);
                }
            }
            asm.ShowExploded(view, true);

            var after = Places(asm);
            var moved = after.Where(kv => before.TryGetValue(kv.Key, out var was) && !was.SequenceEqual(kv.Value))
                .Select(kv => (object)new Dictionary<string, object> { ["component"] = kv.Key, ["translation"] = kv.Value }).ToList();
            var result = new Dictionary<string, object>
            {
                ["view"] = view,
                ["auto"] = auto,
                ["steps"] = planned.Count,
                ["moved"] = moved,
            };
            // The interferences that remain once exploded.
            if (check) result["interferences"] = AssemblyReader.BodyInterference((AssemblyDoc)asm, warnings, null);
            return result;
        }

        /// <summary>Collapse the exploded view of the active assembly, putting every component back.</summary>
        public static Dictionary<string, object> Collapse(ISldWorks sw, List<string> warnings)
        {
            var asm = ComponentEditor.ActiveAssembly(sw, out var doc);
            var view = asm.ExplodedView;
            if (view == null)
            {
                warnings.Add("nothing is exploded");
                return new Dictionary<string, object> { ["collapsed"] = null };
            }
            asm.ShowExploded(view, false);
            doc.GraphicsRedraw2();
            return new Dictionary<string, object> { ["collapsed"] = view, ["components"] = Places(asm).Select(kv => (object)new Dictionary<string, object> { ["component"] = kv.Key, ["translation"] = kv.Value }).ToList() };
        }
    }
}
