using System;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;

namespace OblaRo.SolidWorks.AddIn
{
    /// <summary>
    /// The host's UI thread, captured where ConnectToSW runs. Work from other threads (the pipe)
    /// is marshalled onto it through a hidden control, so every host call stays on that thread.
    /// </summary>
    internal sealed class UiThread : IDisposable
    {
        private readonly Control _control = new Control();

        public UiThread()
        {
            // The handle ties the control to the thread that creates it.
            _ = _control.Handle;
        }

        /// <summary>Runs the work on the UI thread, waits for it, and rethrows what it threw.</summary>
        public object Invoke(Func<object> work)
        {
            if (!_control.InvokeRequired) return work();
            object result = null;
            ExceptionDispatchInfo error = null;
            _control.Invoke((Action)(() =>
            {
                try { result = work(); }
                catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
            }));
            error?.Throw();
            return result;
        }

        /// <summary>Queues the work on the UI thread without waiting for it.</summary>
        public void Post(Action work)
        {
            _control.BeginInvoke(work);
        }

        public void Dispose()
        {
            _control.Dispose();
        }
    }
}
