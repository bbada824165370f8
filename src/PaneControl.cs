using System;
using System.Windows.Forms;

namespace OblaRo.SolidWorks.AddIn
{
    /// <summary>The task pane's content: a web browser showing the OblaRo web app.</summary>
    internal sealed class PaneControl : UserControl
    {
        private readonly WebBrowser _browser;
        private Action _ready;

        /// <param name="ready">Called once, when the first page has loaded.</param>
        public PaneControl(string url, Action ready)
        {
            _ready = ready;
            _browser = new WebBrowser { Dock = DockStyle.Fill, ScriptErrorsSuppressed = true };
            _browser.DocumentCompleted += (sender, e) =>
            {
                var once = _ready;
                _ready = null;
                once?.Invoke();
            };
            Controls.Add(_browser);
            _browser.Navigate(url);
        }

        /// <summary>Fills the window that the host put the pane into.</summary>
        public void FitToHost()
        {
            Dock = DockStyle.Fill;
            if (Parent != null) Bounds = Parent.ClientRectangle;
        }

        public void Navigate(string url)
        {
            _browser.Navigate(url);
        }
    }
}
