using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace OblaRo.SolidWorks.AddIn
{
    /// <summary>
    /// The local named pipe that the web client talks to: one JSON object per line each way.
    /// A request {"id", "method", "params"} gets {"id", "result"} or {"id", "error": {type,
    /// message}}; notifications {"method", "params"} go out at any time. One client at a time;
    /// when it leaves, the server waits for the next.
    /// </summary>
    internal sealed class PipeServer : IDisposable
    {
        private readonly string _name;
        private readonly Func<string, Dictionary<string, object>, object> _handler;
        private readonly Action<bool> _clientChanged;
        private readonly object _writeGate = new object();
        private NamedPipeServerStream _stream, _next;
        private StreamWriter _writer;
        private volatile bool _disposed;

        public PipeServer(string name, Func<string, Dictionary<string, object>, object> handler, Action<bool> clientChanged)
        {
            _name = name;
            _handler = handler;
            _clientChanged = clientChanged;
        }

        public bool HasClient { get { lock (_writeGate) return _writer != null; } }

        public void Start()
        {
            new Thread(Serve) { IsBackground = true, Name = "oblaro pipe" }.Start();
        }

        private NamedPipeServerStream Listen()
        {
            return new NamedPipeServerStream(_name, PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        private void Serve()
        {
            var utf8 = new UTF8Encoding(false);
            while (!_disposed)
            {
                bool connected = false;
                try
                {
                    using (var stream = _next ?? Listen())
                    {
                        _stream = stream;
                        _next = null;
                        if (_disposed) return;
                        stream.WaitForConnection();
                        // The next instance is made before this client is served, so the name
                        // stays served: a client that comes while this one is still here waits
                        // for it to leave, and is not lost between the two.
                        _next = Listen();
                        var reader = new StreamReader(stream, utf8);
                        lock (_writeGate) _writer = new StreamWriter(stream, utf8) { AutoFlush = true, NewLine = "\n" };
                        connected = true;
                        Changed(true);
                        string line;
                        while (!_disposed && (line = reader.ReadLine()) != null)
                            if (line.Trim().Length > 0) Send(Answer(line));
                    }
                }
                catch (Exception e)
                {
                    if (_disposed) return;
                    Log.Write("pipe: " + e.Message);
                    if (!connected) Thread.Sleep(200);
                }
                finally
                {
                    lock (_writeGate) _writer = null;
                    _stream = null;
                    if (connected && !_disposed) Changed(false);
                }
            }
        }

        private Dictionary<string, object> Answer(string line)
        {
            object id = null;
            try
            {
                var request = Json.Serializer().DeserializeObject(line) as Dictionary<string, object>
                              ?? throw new ArgumentException("a request is one JSON object");
                request.TryGetValue("id", out id);
                var method = request.TryGetValue("method", out var m) ? m as string : null;
                if (string.IsNullOrEmpty(method)) throw new ArgumentException("method is required");
                var parameters = request.TryGetValue("params", out var p) && p is Dictionary<string, object> d
                    ? d : new Dictionary<string, object>();
                return new Dictionary<string, object> { ["id"] = id, ["result"] = _handler(method, parameters) };
            }
            catch (Exception e)
            {
                return Error(id, e.GetType().Name, e.Message);
            }
        }

        private static Dictionary<string, object> Error(object id, string type, string message)
        {
            return new Dictionary<string, object>
            {
                ["id"] = id,
                ["error"] = new Dictionary<string, object> { ["type"] = type, ["message"] = message }
            };
        }

        private void Send(Dictionary<string, object> message)
        {
            string text;
            try { text = Json.Serializer().Serialize(message); }
            catch (Exception e)
            {
                message.TryGetValue("id", out var id);
                text = Json.Serializer().Serialize(Error(id, e.GetType().Name, "the answer could not be written as JSON: " + e.Message));
            }
            lock (_writeGate) _writer?.WriteLine(text);
        }

        /// <summary>Pushes a notification to the connected client; without one it does nothing.</summary>
        public void Notify(string method, object parameters)
        {
            if (!HasClient) return;
            try { Send(new Dictionary<string, object> { ["method"] = method, ["params"] = parameters }); }
            catch (Exception e) { Log.Write("notify " + method + ": " + e.Message); }
        }

        private void Changed(bool connected)
        {
            try { _clientChanged?.Invoke(connected); }
            catch (Exception e) { Log.Write("client changed: " + e.Message); }
        }

        public void Dispose()
        {
            _disposed = true;
            // Closing the stream ends a wait for a client or a read, so the serving thread stops
            // and the pipe name is free again.
            _stream?.Dispose();
            _next?.Dispose();
        }
    }
}
