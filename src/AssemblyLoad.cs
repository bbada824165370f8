using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

namespace OblaRo.SolidWorks.AddIn
{
    /// <summary>
    /// Assembly loading state shared by the mate and BOM readers.
    /// </summary>
    internal static class AssemblyLoad
    {
        /// <summary>
        /// Resolves lightweight components so component and mate data are complete.
        /// </summary>
        public static int ResolveLightweight(IAssemblyDoc asm, List<string> warnings)
        {
            // Returns how many components were resolved: 0 when none were lightweight, and -1 when
            // the check itself threw, so callers can tell "nothing to resolve" from "unknown".
            try
            {
                int lightweight = asm.GetLightWeightComponentCount();
                if (lightweight > 0)
                {
                    asm.ResolveAllLightWeightComponents(false);
                    warnings.Add(string.Format(
                        "{0} lightweight components were resolved before reading, so counts " +
                        "and mates are complete", lightweight));
                }

                return lightweight;
            }
            catch (Exception e)
            {
                warnings.Add("could not check for lightweight components: " + e.Message);
                return -1;
            }
        }
    }
}
