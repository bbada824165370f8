using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace OblaRo.SolidWorks.AddIn
{
    /// <summary>Colouring components and turning the active view for the client.</summary>
    internal static class ViewHighlighter
    {
        /// <summary>The up vector that view.orient stores and view.focus turns isometric views to.</summary>
        public static double[] Up = { 0, 1, 0 };

        // What each coloured component showed before, by document and component name.
        private static readonly Dictionary<string, double[]> Before = new Dictionary<string, double[]>();

        private static IModelDoc2 Active(ISldWorks sw) => sw.IActiveDoc2 ?? throw new InvalidOperationException("no active document");

        /// <summary>The components the ids name (as assembly.get gives them, or by name); unknown ones are warnings.</summary>
        private static List<IComponent2> Components(IModelDoc2 doc, string[] ids, List<string> warnings)
        {
            var all = ((doc as IAssemblyDoc)?.GetComponents(false) as object[] ?? new object[0]).OfType<IComponent2>().ToList();
            var found = new List<IComponent2>();
            foreach (var id in ids)
            {
                var c = SelectionWriter.Resolve(doc, id) as IComponent2
                        ?? all.FirstOrDefault(x => string.Equals(x.Name2, id, StringComparison.OrdinalIgnoreCase));
                if (c == null) warnings.Add("no component " + id + " in " + doc.GetTitle());
                else found.Add(c);
            }
            return found;
        }

        /// <summary>Colour the components with the colour and transparency, keeping what each showed before.</summary>
        public static Dictionary<string, object> Highlight(ISldWorks sw, string[] ids, double[] rgb, double transparency, List<string> warnings)
        {
            var doc = Active(sw);
            var coloured = new List<string>();
            foreach (var c in Components(doc, ids, warnings))
            {
                var was = (double[])c.MaterialPropertyValues;
                var key = doc.GetPathName() + "|" + c.Name2;
                if (!Before.ContainsKey(key)) Before[key] = was;
                var now = (double[])was.Clone();
                now[0] = rgb[0]; now[1] = rgb[1]; now[2] = rgb[2]; now[7] = transparency;
                c.MaterialPropertyValues = now;
                coloured.Add(c.Name2);
            }
            doc.GraphicsRedraw2();
            return new Dictionary<string, object> { ["highlighted"] = coloured, ["rgb"] = rgb, ["transparency"] = transparency };
        }

        /// <summary>Zoom the view to the components, in an isometric view turned to Up when asked.</summary>
        public static Dictionary<string, object> Focus(ISldWorks sw, string[] ids, bool isometric, List<string> warnings)
        {
            var doc = Active(sw);
            var comps = Components(doc, ids, warnings);
            if (isometric)
            {
                doc.ShowNamedView2("*Isometric", 7);
                Orient(doc, Up, sw);
            }
            doc.ClearSelection2(true);
            foreach (var c in comps) c.Select4(true, null, false);
            if (comps.Count > 0) doc.ViewZoomToSelection(); else doc.ViewZoomtofit2();
            doc.ClearSelection2(true);
            doc.GraphicsRedraw2();
            return new Dictionary<string, object> { ["focused"] = comps.Select(c => c.Name2).ToList(), ["isometric"] = isometric };
        }

        /// <summary>Turn the document's active view, keeping its viewing direction, so that up points up on the screen.</summary>
        public static void Orient(IModelDoc2 doc, double[] up, ISldWorks sw)
        {
            var view = (ModelView)doc.ActiveView ?? throw new InvalidOperationException(doc.GetTitle() + " has no view");
            var r = (double[])view.Orientation3.ArrayData;
            var toward = new[] { r[6], r[7], r[8] };
            // Up, less its part along the viewing direction; straight along it, the view is left as it is.
            double along = up[0] * toward[0] + up[1] * toward[1] + up[2] * toward[2];
            var y = new[] { up[0] - along * toward[0], up[1] - along * toward[1], up[2] - along * toward[2] };
            double length = Math.Sqrt(y.Sum(v => v * v));
            if (length < 1e-9) return;
            y = y.Select(v => v / length).ToArray();
            var x = new[] { y[1] * toward[2] - y[2] * toward[1], y[2] * toward[0] - y[0] * toward[2], y[0] * toward[1] - y[1] * toward[0] };
            view.Orientation3 = sw.GetMathUtility().CreateTransform(x.Concat(y).Concat(toward).Concat(new double[] { 0, 0, 0, 1 }).ToArray());
            doc.GraphicsRedraw2();
        }

        /// <summary>Take the colours back, and return the view to its standard orientation, zoomed to fit.</summary>
        public static Dictionary<string, object> Reset(ISldWorks sw, List<string> warnings)
        {
            var doc = Active(sw);
            var restored = new List<string>();
            var prefix = doc.GetPathName() + "|";
            foreach (var c in ((doc as IAssemblyDoc)?.GetComponents(false) as object[] ?? new object[0]).OfType<IComponent2>())
                if (Before.TryGetValue(prefix + c.Name2, out var was))
                {
                    c.MaterialPropertyValues = was;
                    Before.Remove(prefix + c.Name2);
                    restored.Add(c.Name2);
                }
            doc.ShowNamedView2("*Isometric", 7);
            doc.ViewZoomtofit2();
            doc.GraphicsRedraw2();
            return new Dictionary<string, object> { ["restored"] = restored, ["view"] = "isometric" };
        }
    }
}
