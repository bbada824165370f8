// Stand-in for the web client at the other end of the add-in's pipe: it connects to the pipe of
// the host process whose id it is given, sends each line of standard input as one request, prints
// every line that comes back (replies and notifications), and ends once every request has its reply.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace OblaRo.StandIn.Client
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out var pid))
            {
                Console.Error.WriteLine("usage: Client.exe <host process id> [timeout seconds] < requests.jsonl");
                return 2;
            }
            var timeout = TimeSpan.FromSeconds(args.Length > 1 ? int.Parse(args[1]) : 60);
            var utf8 = new UTF8Encoding(false);
            using (var pipe = new NamedPipeClientStream(".", "oblaro-solidworks-" + pid, PipeDirection.InOut))
            {
                pipe.Connect(10000);
                var reader = new StreamReader(pipe, utf8);
                var writer = new StreamWriter(pipe, utf8) { AutoFlush = true, NewLine = "\n" };
                int sent = 0, answered = 0;
                bool pipeClosed = false;
                var gate = new object();
                var listener = new Thread(() =>
                {
                    var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        Console.WriteLine(line);
                        var message = json.DeserializeObject(line) as Dictionary<string, object>;
                        if (message != null && (message.ContainsKey("result") || message.ContainsKey("error")))
                            lock (gate) { answered++; Monitor.PulseAll(gate); }
                    }
                    lock (gate) { pipeClosed = true; answered = int.MaxValue; Monitor.PulseAll(gate); }
                }) { IsBackground = true };
                listener.Start();
                string request;
                while ((request = Console.In.ReadLine()) != null)
                {
                    if (request.Trim().Length == 0) continue;
                    lock (gate) sent++;
                    writer.WriteLine(request);
                }
                var until = DateTime.UtcNow + timeout;
                lock (gate)
                    while (answered < sent && DateTime.UtcNow < until)
                        Monitor.Wait(gate, until - DateTime.UtcNow);
                if (pipeClosed) Console.Error.WriteLine("the add-in closed the pipe");
                return answered >= sent && !pipeClosed ? 0 : 1;
            }
        }
    }
}
