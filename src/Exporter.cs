using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

namespace OblaRo.SolidWorks.AddIn
{
    /// <summary>Exports of a document to a neutral format (filled by the documents issue).</summary>
    internal static class Exporter
    {
        public static Dictionary<string, object> Export(ISldWorks sw, Dictionary<string, object> p, List<string> warnings) => throw new NotImplementedException();
    }
}
