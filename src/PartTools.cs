using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

namespace OblaRo.SolidWorks.AddIn
{
    /// <summary>Opening files and measuring parts (filled by the documents and part modelling issues).</summary>
    internal static class PartTools
    {
        public static Dictionary<string, object> OpenFile(ISldWorks sw, string path, List<string> warnings, bool hidden) => throw new NotImplementedException();
        public static Dictionary<string, object> Measure(ISldWorks sw, List<string> warnings, string document) => throw new NotImplementedException();
    }
}
