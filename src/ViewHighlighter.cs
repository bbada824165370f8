using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

namespace OblaRo.SolidWorks.AddIn
{
    /// <summary>Colouring components and turning the view (filled by the selection issue).</summary>
    internal static class ViewHighlighter
    {
        public static double[] Up = { 0, 1, 0 };
        public static Dictionary<string, object> Highlight(ISldWorks sw, string[] ids, double[] rgb, double transparency, List<string> warnings) => throw new NotImplementedException();
        public static Dictionary<string, object> Focus(ISldWorks sw, string[] ids, bool isometric, List<string> warnings) => throw new NotImplementedException();
        public static void Orient(IModelDoc2 doc, double[] up, ISldWorks sw) => throw new NotImplementedException();
        public static Dictionary<string, object> Reset(ISldWorks sw, List<string> warnings) => throw new NotImplementedException();
    }
}
