using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

namespace OblaRo.SolidWorks.AddIn
{
    /// <summary>Drawings of parts and assemblies (filled by the drawings issue).</summary>
    internal static class Drawing
    {
        public static Dictionary<string, object> Create(ISldWorks sw, Dictionary<string, object> p, List<string> warnings) => throw new NotImplementedException();
        public static Dictionary<string, object> Read(ISldWorks sw, Dictionary<string, object> p, List<string> warnings) => throw new NotImplementedException();
        public static Dictionary<string, object> Annotate(ISldWorks sw, Dictionary<string, object> p, List<string> warnings) => throw new NotImplementedException();
        public static Dictionary<string, object> Export(ISldWorks sw, Dictionary<string, object> p, List<string> warnings) => throw new NotImplementedException();
    }
}
