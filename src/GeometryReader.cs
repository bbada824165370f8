using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

namespace OblaRo.SolidWorks.AddIn
{
    /// <summary>Shaded geometry for the client's viewer (filled by the selection issue).</summary>
    internal static class GeometryReader
    {
        public static Dictionary<string, object> Read(ISldWorks sw, int maxTriangles, int maxFaces, List<string> warnings, string mode, HashSet<string> filter, HashSet<string> skip) => throw new NotImplementedException();
    }
}
