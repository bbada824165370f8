/*
 * Reads the active SolidWorks assembly and groups its unsuppressed, BOM-included component
 * occurrences into rows keyed by file path plus referenced configuration, each with a quantity and
 * the instance names it covers. Read first resolves lightweight components through AssemblyLoad.
 * It then walks the components and opens the model behind each new row to collect custom
 * properties, a toolbox flag, material, a feature-history flag and mass. Properties merges
 * document-level and configuration-level values, and HasHistory scans the feature tree. A failure
 * on one component or one value becomes a warning or a default instead of ending the read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace OblaRo.SolidWorks.AddIn
{
    /// <summary>
    /// Bills of materials. A BOM with 400 copies of the same bearing is 400 rows — so
    /// Read() collapses identical part-and-configuration occurrences into one row with
    /// a quantity AND keeps the real occurrences for auditing the grouping.
    /// </summary>
    internal static class BomReader
    {
        /// <summary>
        /// Counts distinct rows, not occurrences; once the cap is reached, the first new key ends
        /// the loop, so later occurrences, including repeats of existing rows, go uncounted.
        /// </summary>
        private const int MaxRows = 2000;

        /// <summary>
        /// Every exit returns the same dictionary, so callers always get "document", "rows" and
        /// "topLevelOnly"; the counts and "lightweightResolved" appear only when an assembly was
        /// read.
        /// </summary>
        public static Dictionary<string, object> Read(ISldWorks sw, bool topLevelOnly,
            List<string> warnings)
        {
            var result = new Dictionary<string, object>
            {
                ["document"] = null,
                ["rows"] = new List<object>(),
                ["topLevelOnly"] = topLevelOnly
            };

            var doc = sw.IActiveDoc2;
            if (doc == null)
            {
                warnings.Add("no document is open");
                return result;
            }

            result["document"] = doc.GetPathName();
            // For a part or drawing, the path is still reported but rows stay empty.
            if (doc.GetType() != (int)swDocumentTypes_e.swDocASSEMBLY)
            {
                warnings.Add("this document is not an assembly");
                return result;
            }

            IAssemblyDoc asm = (IAssemblyDoc)doc;
            // Stores the resolved count, or -1 when the check itself failed.
            result["lightweightResolved"] = AssemblyLoad.ResolveLightweight(asm, warnings);

            // A null or non-array result becomes an empty array, so the loop simply produces no
            // rows.
            object[] comps = asm.GetComponents(topLevelOnly) as object[] ?? new object[0];

            // Keyed on file path + configuration, the same thing SolidWorks groups a
            // BOM on. Each row keeps the Instance names it groups.
            var rows = new Dictionary<string, Dictionary<string, object>>(
                StringComparer.OrdinalIgnoreCase);

            int suppressed = 0;
            int unresolved = 0;

            foreach (object o in comps)
            {
                IComponent2 comp = o as IComponent2;
                if (comp == null)
                {
                    continue;
                }

                try
                {
                    // Suppressed components are counted for the result, while BOM-excluded ones
                    // are dropped without a count.
                    if (comp.IsSuppressed())
                    {
                        suppressed++;
                        continue;
                    }
                    if (comp.ExcludeFromBOM)
                    {
                        continue; // excluded components stay out of the BOM
                    }

                    string path = comp.GetPathName() ?? "";
                    string config = comp.ReferencedConfiguration ?? "";
                    // Two occurrences of bearing.sldprt in configuration Default share the key
                    // "…bearing.sldprt|Default", so the second raises quantity to 2 and appends
                    // its Name2. Matching ignores case.
                    string key = path + "|" + config;

                    Dictionary<string, object> row;
                    if (rows.TryGetValue(key, out row))
                    {
                        row["quantity"] = (int)row["quantity"] + 1;
                        ((List<string>)row["instances"]).Add(comp.Name2);
                        continue;
                    }

                    // Checked only after the existing-row lookup, so repeats of rows already
                    // present are merged before the cap can stop the loop.
                    if (rows.Count >= MaxRows)
                    {
                        warnings.Add(string.Format("stopped at {0} distinct rows", MaxRows));
                        break;
                    }

                    // A component whose model is not loaded is counted as unresolved and still
                    // gets a row, with kind "unresolved" and no properties, material or mass.
                    IModelDoc2 model = comp.GetModelDoc2() as IModelDoc2;
                    if (model == null)
                    {
                        unresolved++;
                    }

                    row = new Dictionary<string, object>
                    {
                        ["file"] = Path.GetFileName(path),
                        ["path"] = path,
                        ["configuration"] = config,
                        ["quantity"] = 1,
                        ["instances"] = new List<string> { comp.Name2 },
                        ["kind"] = model == null ? "unresolved"
                            : model.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY ? "assembly"
                            : "part",
                        ["virtual"] = SafeBool(() => comp.IsVirtual)
                    };

                    if (model != null)
                    {
                        row["properties"] = Properties(model, config);
                        // Any nonzero toolbox type marks the row as toolbox; a failing lookup
                        // counts as 0.
                        row["toolbox"] = SafeInt(() => model.Extension.ToolboxPartType, 0) != 0;

                        IPartDoc part = model as IPartDoc;
                        if (part != null)
                        {
                            string database = "";
                            // The material database name from the out parameter is discarded.
                            row["material"] = SafeString(() =>
                                part.GetMaterialPropertyName2(config, out database));
                            row["featureHistory"] = HasHistory(model);
                        }

                        string shown = null;
                        try
                        {
                            // The mass is the row's configuration's: when another one is shown,
                            // the row's is shown while it is measured, and the mass is left out
                            // when it cannot be.
                            string active = (model.GetActiveConfiguration() as Configuration)?.Name;
                            // The configuration is switched only when the row names one and it
                            // differs, ignoring case, from the active one.
                            if (config.Length > 0 && active != null && !string.Equals(active, config, StringComparison.OrdinalIgnoreCase))
                            {
                                // Throwing here skips the measurement, leaving massKg absent;
                                // shown is still null, so the finally block changes nothing.
                                if (!model.ShowConfiguration2(config)) throw new InvalidOperationException(config + " cannot be shown");
                                shown = active;
                            }
                            MassProperty mp = model.Extension.CreateMassProperty();
                            if (mp != null)
                            {
                                // Rounded to four decimals, for example 1.234567 becomes 1.2346.
                                row["massKg"] = Math.Round(mp.Mass, 4);
                            }
                        }
                        catch
                        {
                            // Some component types have no geometry to measure.
                        }
                        finally
                        {
                            // Restores the configuration that was active before, even when
                            // measuring failed.
                            if (shown != null) model.ShowConfiguration2(shown);
                        }
                    }

                    // The row is stored only after every lookup; an exception earlier skips the
                    // component entirely, so it adds to no quantity.
                    rows[key] = row;
                }
                catch (Exception e)
                {
                    warnings.Add("bom: skipped a component: " + e.Message);
                }
            }

            result["rows"] = rows.Values.Cast<object>().ToList();
            result["suppressedSkipped"] = suppressed;
            result["unresolved"] = unresolved;
            return result;
        }

        /// <summary>
        /// Collects resolved custom property values for one model. Because the configuration scope
        /// is read after the document scope, a name present in both keeps the configuration's
        /// value.
        /// </summary>
        internal static Dictionary<string, string> Properties(IModelDoc2 model, string config)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Document-level properties first, then configuration-specific ones win.
            foreach (string scope in new[] { "", config })
            {
                // Read never passes null, but a null configuration is skipped instead of querying
                // that scope.
                if (scope == null)
                {
                    continue;
                }
                try
                {
                    CustomPropertyManager cpm = model.Extension[scope];
                    object[] names = cpm?.GetNames() as object[];
                    if (names == null)
                    {
                        continue;
                    }

                    foreach (string name in names.OfType<string>())
                    {
                        string resolved;
                        string raw;
                        bool wasResolved;
                        bool linked;
                        // Only the resolved value is used; the raw text and the link flags are
                        // ignored.
                        cpm.Get6(name, false, out raw, out resolved, out wasResolved, out linked);
                        // Blank resolved values are skipped, so an empty configuration-level entry
                        // never hides a document-level value.
                        if (!string.IsNullOrWhiteSpace(resolved))
                        {
                            values[name] = resolved;
                        }
                    }
                }
                catch
                {
                    // A broken property block never takes the whole BOM row with it.
                }
            }

            return values;
        }

        private static bool HasHistory(IModelDoc2 model)
        {
            try
            {
                // Walks the feature tree from the first feature and returns true at the first type
                // name in the list. It returns false when none match or when the walk throws.
                for (IFeature f = model.FirstFeature() as IFeature; f != null;
                     f = f.GetNextFeature() as IFeature)
                {
                    string type = f.GetTypeName2();
                    switch (type)
                    {
                        case "Extrusion": case "Boss": case "Loft": case "Cut": case "ICE":
                        case "Revolution": case "CirPattern": case "RevCut": case "Fillet":
                        case "Sweep": case "Shell": case "Chamfer": case "HoleWzd":
                        case "LPattern": case "SMBaseFlange": case "WeldMemberFeat":
                            return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// These helpers turn any exception into a fallback (false, the given default or ""), and
        /// SafeString also maps null to "".
        /// </summary>
        private static bool SafeBool(Func<bool> f) { try { return f(); } catch { return false; } }
        private static int SafeInt(Func<int> f, int d) { try { return f(); } catch { return d; } }
        private static string SafeString(Func<string> f) { try { return f() ?? ""; } catch { return ""; } }
    }
}
