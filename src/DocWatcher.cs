using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using SolidWorks.Interop.sldworks;

namespace OblaRo.SolidWorks.AddIn
{
    /// <summary>
    /// <para>Subscribes to SolidWorks' COM callbacks and decides when something that
    /// matters to us changed. Two things are watched: which part is selected and
    /// whether the document state changed.</para>
    ///
    /// <para>Every caller here is a live COM callback. None of its exceptions may
    /// escape into SolidWorks, so the notifications run guarded.</para>
    /// </summary>
    internal sealed partial class DocWatcher : IDisposable
    {
        /// <summary>
        /// Detach starts as a no-op, so detaching a sink that was never wired does nothing.
        /// </summary>
        private sealed class Sink { public IModelDoc2 Doc; public Action Detach = () => { }; }
        private readonly List<Sink> _sinks = new List<Sink>();
        private readonly Action _selectionChanged;
        private readonly Action _stateChanged;
        private readonly SldWorks _sw;
        private bool _disposed;

        // Coalesce: one change can arrive as several callbacks. Trailing edge on
        // purpose — each new event restarts the timer.
        private readonly Timer _selectionTimer = new Timer { Interval = 80 };
        private readonly Timer _stateTimer = new Timer { Interval = 150 };

        public DocWatcher(SldWorks sw, Action selectionChanged, Action stateChanged)
        {
            _sw = sw;
            _selectionChanged = selectionChanged;
            _stateChanged = stateChanged;
            // Stop first, or the timer would fire again every interval; each burst of events gives
            // one notice.
            _selectionTimer.Tick += (_, __) => { _selectionTimer.Stop(); Guard(_selectionChanged, "selection callback"); };
            _stateTimer.Tick += (_, __) => { _stateTimer.Stop(); Guard(_stateChanged, "state callback"); };
        }

        private int OnActiveDocChanged()
        {
            // The user opened or switched a document.
            StateReader.Bump();
            AttachActive();
            StateChanged();
            SelectionChanged();
            return 0;
        }

        private int OnFileNew(object newDoc, int docType, string templateName)
        {
            StateReader.Bump();
            AttachActive();
            StateChanged();
            return 0;
        }

        private int OnFileOpened(string fileName)
        {
            StateReader.Bump();
            AttachActive();
            StateChanged();
            return 0;
        }

        private void AttachActive()
        {
            // An attach failure is only logged, so the caller still restarts the state timer.
            try { Attach(_sw.IActiveDoc2); }
            catch (Exception ex) { Log.Write("attach: " + ex.Message); }
        }

        private int OnSelectionEvent()
        {
            SelectionChanged();
            return 0;
        }

        // Regen and save don't change what's selected, but they can change the
        // document's state.
        private int OnRegenerated()
        {
            StateReader.Bump();
            StateChanged();
            return 0;
        }

        private int OnDestroyed(Sink sink)
        {
            // This document is going away.
            try { sink.Detach(); } catch { }
            _sinks.Remove(sink);
            StateReader.Bump();
            StateChanged();
            SelectionChanged();
            return 0;
        }

        private void SelectionChanged()
        {
            // After disposal, late callbacks start no new countdown.
            if (_disposed) return;
            // Restarting resets the full interval: five callbacks 20 ms apart give one notice 80
            // ms after the last.
            _selectionTimer.Stop();
            _selectionTimer.Start();
        }

        private void StateChanged()
        {
            if (_disposed) return;
            _stateTimer.Stop();
            _stateTimer.Start();
        }

        private static void Guard(Action action, string what)
        {
            // Any exception stops here; the host gets only a log line with its type and message.
            try { action(); }
            catch (Exception ex) { Log.Write($"{what}: {ex.GetType().Name}: {ex.Message}"); }
        }

        private static string SafeTitle(IModelDoc2 doc)
        {
            // Falls back to "document" when the title can't be read.
            try { return doc.GetTitle(); } catch { return "document"; }
        }
    }
}
