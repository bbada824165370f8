// Stand-in for the CAD host's application object (SldWorks): the host's state in memory, kept
// plain. Members that a later issue fills throw NotImplementedException until then.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;

namespace OblaRo.StandIn.Host
{
    public sealed class HostApp : SldWorks
    {
        /// <summary>The task-pane area of the host's window.</summary>
        public Panel PaneArea { get; } = new Panel { Dock = DockStyle.Right, Width = 360 };
        public List<TaskPane> TaskPanes { get; } = new List<TaskPane>();
        public object AddInCallbacks { get; private set; }
        public int AddInCookie { get; private set; }

        public event DSldWorksEvents_ActiveDocChangeNotifyEventHandler ActiveDocChangeNotify;
        public event DSldWorksEvents_FileNewNotify2EventHandler FileNewNotify2;
        public event DSldWorksEvents_FileOpenNotify2EventHandler FileOpenNotify2;

        public bool SetAddinCallbackInfo2(int ModuleHandle, object AddinCallbacks, int Cookie)
        {
            AddInCallbacks = AddinCallbacks;
            AddInCookie = Cookie;
            return true;
        }

        public TaskpaneView CreateTaskpaneView3(object BitmapPaths, string ToolTip)
        {
            var pane = new TaskPane(PaneArea, BitmapPaths as string[], ToolTip);
            TaskPanes.Add(pane);
            return pane;
        }

        public IModelDoc2 IActiveDoc2 => null;
        public object GetDocuments() => new object[0];
        public object GetOpenDocumentByName(string DocumentName) => null;
        public ModelDoc2 ActivateDoc3(string Name, bool UseUserPreferences, int Option, ref int Errors) => throw new NotImplementedException();
        public void CloseDoc(string Name) => throw new NotImplementedException();
        public IMathUtility GetMathUtility() => throw new NotImplementedException();
        public object GetOpenDocSpec(string FileName) => throw new NotImplementedException();
        public ModelDoc2 OpenDoc7(object Specification) => throw new NotImplementedException();
        public string GetUserPreferenceStringValue(int UserPreferenceValue) => throw new NotImplementedException();
        public object NewDocument(string TemplateName, int PaperSize, double Width, double Height) => throw new NotImplementedException();
    }
}
