/*
 * Connects the add-in to the host's document lifecycle. Start hooks the application's
 * active-document, new-file and open-file events and then calls AttachActive. Attach gives each
 * document one Sink, whose Detach removes exactly the selection, rebuild and destroy handlers that
 * were added. Dispose sets _disposed first, which makes any later Attach do nothing. It then stops
 * and disposes both timers, runs every Detach and unhooks the application events.
 */
using System;
using SolidWorks.Interop.sldworks;

namespace OblaRo.SolidWorks.AddIn
{
    internal sealed partial class DocWatcher
    {
        /// <summary>Subscribes to the host's document events and watches the active document.</summary>
        public void Start()
        {
            _sw.ActiveDocChangeNotify += OnActiveDocChanged;
            _sw.FileNewNotify2 += OnFileNew;
            _sw.FileOpenNotify2 += OnFileOpened;
            AttachActive();
        }

        /// <summary>Subscribes once per document to its selection, rebuild and destroy events.</summary>
        private void Attach(IModelDoc2 doc)
        {
            // A document already in _sinks, matched by reference, is skipped, so repeated
            // notifications never add its handlers twice.
            if (doc == null || _disposed || _sinks.Exists(s => ReferenceEquals(s.Doc, doc))) return;
            var sink = new Sink { Doc = doc };
            if (doc is ModelDoc2 events)
            {
                // The handlers are kept in locals so that Detach removes the very delegate
                // instances that were added.
                DModelDocEvents_NewSelectionNotifyEventHandler selection = OnSelectionEvent;
                DModelDocEvents_RegenPostNotifyEventHandler regenerated = OnRegenerated;
                DModelDocEvents_DestroyNotify2EventHandler destroyed = _ => OnDestroyed(sink);
                events.NewSelectionNotify += selection;
                events.RegenPostNotify += regenerated;
                events.DestroyNotify2 += destroyed;
                sink.Detach = () =>
                {
                    events.NewSelectionNotify -= selection;
                    events.RegenPostNotify -= regenerated;
                    events.DestroyNotify2 -= destroyed;
                };
            }
            _sinks.Add(sink);
            Log.Write("watching " + SafeTitle(doc));
        }

        public void Dispose()
        {
            _disposed = true;
            _selectionTimer.Stop();
            _stateTimer.Stop();
            _selectionTimer.Dispose();
            _stateTimer.Dispose();
            foreach (var sink in _sinks.ToArray())
            {
                try { sink.Detach(); } catch (Exception e) { Log.Write("detach: " + e.Message); }
            }
            _sinks.Clear();
            _sw.ActiveDocChangeNotify -= OnActiveDocChanged;
            _sw.FileNewNotify2 -= OnFileNew;
            _sw.FileOpenNotify2 -= OnFileOpened;
        }
    }
}
