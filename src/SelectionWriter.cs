using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

namespace OblaRo.SolidWorks.AddIn
{
    /// <summary>Selecting by id, picking faces and clearing the selection (filled by the selection issue).</summary>
    internal static class SelectionWriter
    {
        public static int Select(ISldWorks sw, List<string> ids, bool append, List<string> warnings) => throw new NotImplementedException();
        public static bool PickFace(ISldWorks sw, string component, int ordinal, bool append, List<string> warnings) => throw new NotImplementedException();
        public static void Clear(ISldWorks sw) => throw new NotImplementedException();
    }
}
