// Stand-in for the host's task pane: it puts the add-in's window, named by its handle, into the
// task-pane area of the host's window.
using System;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;

namespace OblaRo.StandIn.Host
{
    public sealed class TaskPane : TaskpaneView
    {
        private readonly Control _area;
        public string ToolTip { get; }
        public string[] Icons { get; }
        public Control Content { get; private set; }

        public TaskPane(Control area, string[] icons, string toolTip)
        {
            _area = area;
            Icons = icons;
            ToolTip = toolTip;
        }

        public bool DisplayWindowFromHandlex64(long Handle)
        {
            // Only this process's WinForms controls work here; other handles give false, though
            // the host's pane takes any window handle.
            var control = Control.FromHandle(new IntPtr(Handle));
            if (control == null) return false;
            control.Visible = false;
            _area.Controls.Add(control);
            Content = control;
            return true;
        }

        public bool ShowView()
        {
            if (Content == null) return false;
            Content.Visible = true;
            return true;
        }

        public bool DeleteView()
        {
            if (Content != null) _area.Controls.Remove(Content);
            Content = null;
            return true;
        }
    }
}
