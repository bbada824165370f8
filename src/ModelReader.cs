using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

namespace OblaRo.SolidWorks.AddIn
{
    /// <summary>The feature tree and dimensions of a document (filled by the part modelling issue).</summary>
    internal static class ModelReader
    {
        public static Dictionary<string, object> Tree(ISldWorks sw, List<string> warnings) => throw new NotImplementedException();
        public static List<object> Dimensions(ISldWorks sw, List<string> warnings, string document) => throw new NotImplementedException();
        public static Dictionary<string, object> SetDimension(ISldWorks sw, string name, double value, string document) => throw new NotImplementedException();
    }
}
