using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace OblaRo.SolidWorks.AddIn
{
    /// <summary>Selecting in the active document by the ids that selection.get and assembly.get report.</summary>
    internal static class SelectionWriter
    {
        /// <summary>The object an id names in the document, or null when it no longer resolves or is no reference.</summary>
        internal static object Resolve(IModelDoc2 doc, string id)
        {
            try { return Modeler.Resolve(doc, id); }
            catch (ArgumentException) { return null; }
        }

        private static bool SelectOne(object obj, bool append) =>
            obj is IComponent2 c ? c.Select4(append, null, false)
            : obj is IEntity e ? e.Select4(append, null)
            : obj is IFeature f && f.Select2(append, 0);

        /// <summary>Select each object named by an id, adding to the selection with append, else replacing it.</summary>
        public static int Select(ISldWorks sw, List<string> ids, bool append, List<string> warnings)
        {
            var doc = sw.IActiveDoc2 ?? throw new InvalidOperationException("no active document");
            if (!append) doc.ClearSelection2(true);
            int selected = 0;
            foreach (var id in ids)
            {
                var obj = Resolve(doc, id);
                if (obj == null) warnings.Add(id + " no longer resolves in " + doc.GetTitle());
                else if (SelectOne(obj, true)) selected++;
                else warnings.Add(id + " could not be selected");
            }
            return selected;
        }

        /// <summary>Select the component's face number ordinal (from 1, in the order of its bodies' faces).</summary>
        public static bool PickFace(ISldWorks sw, string component, int ordinal, bool append, List<string> warnings)
        {
            var doc = sw.IActiveDoc2 ?? throw new InvalidOperationException("no active document");
            var comp = ((doc as IAssemblyDoc)?.GetComponents(false) as object[] ?? new object[0]).OfType<IComponent2>()
                .FirstOrDefault(c => string.Equals(c.Name2, component, StringComparison.OrdinalIgnoreCase));
            if (comp == null)
            {
                warnings.Add("no component called " + component + " in " + doc.GetTitle());
                return false;
            }
            var faces = ((comp.GetBodies3((int)swBodyType_e.swSolidBody, out _) as object[]) ?? new object[0]).OfType<IBody2>()
                .SelectMany(b => (b.GetFaces() as object[]) ?? new object[0]).ToList();
            if (ordinal > faces.Count)
            {
                warnings.Add(component + " has " + faces.Count + " faces, so there is no face " + ordinal);
                return false;
            }
            if (!append) doc.ClearSelection2(true);
            return SelectOne(faces[ordinal - 1], true);
        }

        /// <summary>Clear the active document's selection.</summary>
        public static void Clear(ISldWorks sw)
        {
            sw.IActiveDoc2?.ClearSelection2(true);
        }
    }
}
