using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

namespace OblaRo.SolidWorks.AddIn
{
    /// <summary>Exploded views of an assembly (filled by the motion issue).</summary>
    internal static class Exploder
    {
        public static Dictionary<string, object> Explode(ISldWorks sw, List<Dictionary<string, object>> steps, bool auto, string name, bool check, List<string> warnings) => throw new NotImplementedException();
        public static Dictionary<string, object> Collapse(ISldWorks sw, List<string> warnings) => throw new NotImplementedException();
    }
}
