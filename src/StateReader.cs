using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace OblaRo.SolidWorks.AddIn
{
    /// <summary>The cad.state answer: which documents are open, which is in front, and a revision
    /// number that rises with every change the watcher sees.</summary>
    internal static class StateReader
    {
        private static int _revision;

        public static void Bump()
        {
            Interlocked.Increment(ref _revision);
        }

        public static Dictionary<string, object> Read(ISldWorks sw)
        {
            var active = sw.IActiveDoc2;
            var documents = (sw.GetDocuments() as object[] ?? new object[0]).OfType<IModelDoc2>()
                .Select(d => (object)Describe(d)).ToList();
            return new Dictionary<string, object>
            {
                ["revision"] = _revision,
                ["active"] = active == null ? null : Describe(active),
                ["documents"] = documents,
            };
        }

        private static Dictionary<string, object> Describe(IModelDoc2 doc)
        {
            return new Dictionary<string, object>
            {
                ["title"] = doc.GetTitle(),
                ["path"] = doc.GetPathName(),
                ["type"] = Kind(doc.GetType()),
                ["dirty"] = doc.GetSaveFlag(),
            };
        }

        /// <summary>A document type as the answers name it: part, assembly, drawing or other.</summary>
        internal static string Kind(int type)
        {
            return type == (int)swDocumentTypes_e.swDocPART ? "part"
                 : type == (int)swDocumentTypes_e.swDocASSEMBLY ? "assembly"
                 : type == (int)swDocumentTypes_e.swDocDRAWING ? "drawing" : "other";
        }

        /// <summary>A document's path, or its title while it has never been saved.</summary>
        internal static string PathOrTitle(IModelDoc2 doc)
        {
            return string.IsNullOrEmpty(doc.GetPathName()) ? doc.GetTitle() : doc.GetPathName();
        }
    }
}
