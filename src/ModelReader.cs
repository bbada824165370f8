/*
 * Reads a document's features and dimensions into dictionaries and changes one dimension. Values
 * go out converted from the host's metres and radians to mm and degrees, and come back in
 * converted the other way. Node and Walk both recurse through sub-features: Node builds the nested
 * tree that Tree returns, and Walk flattens it so Dimensions can visit every feature's display
 * dimensions. Describe formats one dimension for both Dimensions and SetDimension, so a value that
 * was set is reported the same way it is listed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace OblaRo.SolidWorks.AddIn
{
    /// <summary>The feature tree and the dimensions of a document, and setting a dimension.</summary>
    internal static class ModelReader
    {
        private const double M2Mm = 1000.0;
        // IDimension.GetType value of an angle (1 is a length).
        internal const int AngleDimensionType = 2;

        private static Dictionary<string, object> Node(IFeature f)
        {
            var subs = new List<object>();
            // Sub-features are built recursively before their parent's entry is made, so the tree
            // mirrors any depth of nesting.
            for (var sub = f.GetFirstSubFeature() as IFeature; sub != null; sub = sub.GetNextSubFeature() as IFeature)
                subs.Add(Node(sub));
            return new Dictionary<string, object>
            {
                ["name"] = f.Name,
                ["type"] = f.GetTypeName2(),
                ["suppressed"] = f.IsSuppressed(),
                ["features"] = subs,
            };
        }

        /// <summary>The active document's feature tree in order, each feature with its sub-features.</summary>
        public static Dictionary<string, object> Tree(ISldWorks sw, List<string> warnings)
        {
            var doc = sw.IActiveDoc2 ?? throw new InvalidOperationException("no active document");
            var features = new List<object>();
            for (var f = doc.FirstFeature() as IFeature; f != null; f = f.GetNextFeature() as IFeature)
                features.Add(Node(f));
            return new Dictionary<string, object>
            {
                ["title"] = doc.GetTitle(),
                ["path"] = doc.GetPathName(),
                ["type"] = StateReader.Kind(doc.GetType()),
                ["features"] = features,
            };
        }

        /// <summary>Every feature of the document, each followed by its sub-features.</summary>
        private static IEnumerable<IFeature> Walk(IModelDoc2 doc)
        {
            IEnumerable<IFeature> With(IFeature f)
            {
                // A feature is yielded before its sub-features, so every parent comes first. The
                // walk is lazy and reads the tree only as far as the caller enumerates.
                yield return f;
                for (var sub = f.GetFirstSubFeature() as IFeature; sub != null; sub = sub.GetNextSubFeature() as IFeature)
                    foreach (var g in With(sub)) yield return g;
            }
            for (var f = doc.FirstFeature() as IFeature; f != null; f = f.GetNextFeature() as IFeature)
                foreach (var g in With(f)) yield return g;
        }

        private static Dictionary<string, object> Describe(IDimension dim)
        {
            bool angle = dim.GetType() == AngleDimensionType;
            // The value is read in system units for this configuration. A missing or empty array
            // gives a null value; otherwise 0.025 m gives 25 mm and π/4 rad gives 45 deg.
            var value = dim.GetSystemValue3((int)swInConfigurationOpts_e.swThisConfiguration, null) as double[];
            return new Dictionary<string, object>
            {
                ["name"] = dim.FullName,
                ["value"] = value == null || value.Length == 0 ? null
                    : Json.Finite(Math.Round(angle ? value[0] * 180 / Math.PI : value[0] * M2Mm, 4)),
                ["unit"] = angle ? "deg" : "mm",
                ["driving"] = dim.DrivenState == (int)swDimensionDrivenState_e.swDimensionDriving,
            };
        }

        /// <summary>Every dimension of the named or active document, with the name dimension.set takes.</summary>
        public static List<object> Dimensions(ISldWorks sw, List<string> warnings, string document)
        {
            var doc = Modeler.Doc(sw, document);
            var list = new List<object>();
            foreach (var f in Walk(doc))
            {
                // Each feature is read under its own try, so a failure costs only that feature's
                // dimensions and becomes a warning.
                try
                {
                    for (var dd = f.GetFirstDisplayDimension() as IDisplayDimension; dd != null; dd = f.GetNextDisplayDimension(dd) as IDisplayDimension)
                    {
                        var item = Describe(dd.GetDimension2(0));
                        item["feature"] = f.Name;
                        list.Add(item);
                    }
                }
                catch (Exception e) { warnings.Add("dimensions of " + f.Name + ": " + e.Message); }
            }
            return list;
        }

        /// <summary>Set one dimension (mm, or degrees for an angle), rebuild, and read it back.</summary>
        public static Dictionary<string, object> SetDimension(ISldWorks sw, string name, double value, string document)
        {
            var doc = Modeler.Doc(sw, document);
            // The name is looked up exactly as given, so it should be the full name that
            // Dimensions reports.
            var dim = doc.Parameter(name) as IDimension
                      ?? throw new ArgumentException("no dimension called " + name + " in " + doc.GetTitle() + " (dimensions.get lists them)");
            bool angle = dim.GetType() == AngleDimensionType;
            // Input is turned back into system units: 30 mm becomes 0.03 m and 45 deg becomes
            // about 0.7854 rad. The host's status code is passed on without being checked.
            int status = dim.SetSystemValue3(angle ? value * Math.PI / 180 : value / M2Mm,
                                             (int)swInConfigurationOpts_e.swThisConfiguration, null);
            bool rebuilt = doc.EditRebuild3();
            // Reading back after the rebuild reports the value the model now holds.
            var read = Describe(dim);
            return new Dictionary<string, object>
            {
                ["document"] = StateReader.PathOrTitle(doc),
                ["name"] = dim.FullName,
                ["value"] = read["value"],
                ["unit"] = read["unit"],
                ["status"] = status,
                ["rebuilt"] = rebuilt,
            };
        }
    }
}
