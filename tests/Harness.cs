using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using OblaRo.StandIn.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OblaRo.Tests
{
    /// <summary>The stand-in host with the add-in, started the way the host program starts it: its
    /// window on an STA thread that runs the message loop, ConnectToSW when the window loads.</summary>
    public sealed class RunningHost : IDisposable
    {
        private readonly Thread _thread;
        public HostWindow Window { get; private set; }
        public static string PipeName => "oblaro-solidworks-" + System.Diagnostics.Process.GetCurrentProcess().Id;

        public RunningHost()
        {
            Environment.SetEnvironmentVariable("OBLARO_WEB_URL", "http://127.0.0.1:9/oblaro-test");
            var loaded = new ManualResetEventSlim();
            _thread = new Thread(() =>
            {
                var addIn = Program.LoadAddIn(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OblaRo.AddIn.dll"));
                Window = new HostWindow(new HostApp(), addIn);
                Window.Load += (sender, e) => loaded.Set();
                Application.Run(Window);
            });
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.IsBackground = true;
            _thread.Start();
            Assert.True(loaded.Wait(TimeSpan.FromSeconds(30)), "the host window did not load");
        }

        public T OnUi<T>(Func<T> work) => (T)Window.Invoke(work);

        public void Close()
        {
            if (!_thread.IsAlive) return;
            Window.BeginInvoke((Action)Window.Close);
            Assert.True(_thread.Join(TimeSpan.FromSeconds(30)), "the host did not close");
        }

        public void Dispose() => Close();
    }

    /// <summary>A client on the add-in's pipe, as the web client talks to it.</summary>
    public sealed class PipeClient : IDisposable
    {
        private readonly NamedPipeClientStream _pipe;
        private readonly StreamWriter _writer;
        private readonly BlockingCollection<Dictionary<string, object>> _replies = new BlockingCollection<Dictionary<string, object>>();
        private readonly BlockingCollection<Dictionary<string, object>> _notices = new BlockingCollection<Dictionary<string, object>>();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private int _id;

        public PipeClient(int timeoutMs = 10000)
        {
            _pipe = new NamedPipeClientStream(".", RunningHost.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            _pipe.Connect(timeoutMs);
            var utf8 = new UTF8Encoding(false);
            _writer = new StreamWriter(_pipe, utf8) { AutoFlush = true, NewLine = "\n" };
            var reader = new StreamReader(_pipe, utf8);
            // Reads go through the asynchronous calls, so that closing the client ends a pending
            // read and the add-in sees the client leave.
            Task.Run(async () =>
            {
                try
                {
                    string line;
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        var message = (Dictionary<string, object>)_json.DeserializeObject(line);
                        (message.ContainsKey("id") ? _replies : _notices).Add(message);
                    }
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            });
        }

        /// <summary>Sends a raw line and waits for the next reply.</summary>
        public Dictionary<string, object> SendLine(string line)
        {
            _writer.WriteLine(line);
            Assert.True(_replies.TryTake(out var reply, TimeSpan.FromSeconds(60)), "no reply to " + line);
            return reply;
        }

        public Dictionary<string, object> Call(string method, object parameters = null)
        {
            var id = Interlocked.Increment(ref _id);
            var request = new Dictionary<string, object> { ["id"] = id, ["method"] = method };
            if (parameters != null) request["params"] = parameters;
            var reply = SendLine(_json.Serialize(request));
            Assert.Equal(id, reply["id"]);
            return reply;
        }

        /// <summary>The result of a call that must succeed.</summary>
        public Dictionary<string, object> Result(string method, object parameters = null)
        {
            var reply = Call(method, parameters);
            Assert.False(reply.ContainsKey("error"), method + ": " + (reply.TryGetValue("error", out var e) ? _json.Serialize(e) : ""));
            return (Dictionary<string, object>)reply["result"];
        }

        /// <summary>The error of a call that must fail.</summary>
        public Dictionary<string, object> Error(string method, object parameters = null)
        {
            var reply = Call(method, parameters);
            Assert.True(reply.ContainsKey("error"), method + " was expected to fail");
            return (Dictionary<string, object>)reply["error"];
        }

        /// <summary>The next notification, waiting for it.</summary>
        public Dictionary<string, object> Notice(int timeoutMs = 10000)
        {
            Assert.True(_notices.TryTake(out var notice, timeoutMs), "no notification came");
            return notice;
        }

        /// <summary>The next notification of this method, skipping others.</summary>
        public Dictionary<string, object> Notice(string method, int timeoutMs = 10000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (true)
            {
                var left = (int)Math.Max(0, (until - DateTime.UtcNow).TotalMilliseconds);
                Assert.True(_notices.TryTake(out var notice, left), "no " + method + " notification came");
                if ((string)notice["method"] == method) return notice;
            }
        }

        public void Dispose() => _pipe.Dispose();
    }

    /// <summary>Request parameters and scratch names.</summary>
    public static class Req
    {
        public static readonly string Scratch = Path.Combine(Path.GetTempPath(), "oblaro-scratch");

        public static Dictionary<string, object> P(params object[] pairs)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2) d[(string)pairs[i]] = pairs[i + 1];
            return d;
        }

        /// <summary>A JSON array of objects as dictionaries.</summary>
        public static List<Dictionary<string, object>> List(object value) => ((object[])value).Cast<Dictionary<string, object>>().ToList();

        /// <summary>The reference of the first face or edge that geometry.find gives for the filter.</summary>
        public static string Ref(PipeClient client, params object[] filter) => (string)List(client.Result("geometry.find", P(filter))["items"])[0]["ref"];

        public static string Unique(string stem) => stem + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>A new part in the scratch folder holding a box of x by y (Front Plane) by z mm.</summary>
        public static string Box(PipeClient client, double x, double y, double z, string name = null)
        {
            Directory.CreateDirectory(Scratch);
            var path = (string)client.Result("part.new", P("name", name ?? Unique("box")))["path"];
            var sketch = (string)client.Result("sketch.create", P("plane", "Front Plane",
                "entities", new object[] { P("id", "r", "type", "rect", "x1", 0, "y1", 0, "x2", x, "y2", y) }))["sketch"];
            client.Result("feature.extrude", P("sketch", sketch, "depth", z));
            return path;
        }

        public static double Volume(PipeClient client) => Convert.ToDouble(client.Result("part.measure")["volumeMm3"]);
    }

    public sealed class HostFixture : IDisposable
    {
        public RunningHost Host { get; } = new RunningHost();
        public void Dispose() => Host.Dispose();

        /// <summary>Forgets every open document, for tests whose files share names.</summary>
        public void CloseAll() => Host.OnUi(() => { Host.Window.App.Documents.Clear(); Host.Window.App.Active = null; return 0; });
    }

    /// <summary>Part files written by hand in the stand-in host's format (see stubs/Host/DocFile.cs).</summary>
    public static class Files
    {
        private const string Planes = "part\nfeature OriginProfileFeature Origin\nfeature RefPlane \"Front Plane\" 1 0 0 0 1 0 0 0 1 0 0 0\n" +
                                      "feature ProfileFeature Sketch1 1 0 0 0 1 0 0 0 1 0 0 0\n";

        /// <summary>plate.SLDPRT, a 40 × 40 × 10 mm block, and pin.SLDPRT, a 6 mm pin 20 mm long, each with more records after.</summary>
        public static void PlateAndPin(string dir, string plateMore = "", string pinMore = "")
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "plate.SLDPRT"), Planes +
                "point 0 0\npoint 0.04 0\npoint 0.04 0.04\npoint 0 0.04\nline 1 2 horizontal\nline 2 3 vertical\nline 3 4 horizontal\nline 4 1 vertical\n" +
                "feature Extrusion Boss-Extrude1 Sketch1 0 0.01 0 0\n" + plateMore);
            File.WriteAllText(Path.Combine(dir, "pin.SLDPRT"), Planes + "point 0 0\ncircle 1 0.003\nfeature Extrusion Boss-Extrude1 Sketch1 0 0.02 0 0\n" + pinMore);
        }
    }
}
