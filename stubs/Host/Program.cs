// Stand-in for the CAD host program: it does the host's part of starting an add-in. It loads the
// add-in assembly named on its command line, creates the class that implements ISwAddin, calls
// ConnectToSW on its UI thread, runs the message loop, and calls DisconnectFromSW when its window
// closes (Ctrl+C or SIGTERM closes it).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Mono.Unix;
using Mono.Unix.Native;
using SolidWorks.Interop.swpublished;

namespace OblaRo.StandIn.Host
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Host.exe <add-in assembly>");
                return 2;
            }
            var window = new HostWindow(new HostApp(), LoadAddIn(args[0]));
            // Ctrl+C or a kill (SIGINT, SIGTERM) closes the window, as closing it by hand would.
            new Thread(() =>
            {
                UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });
                window.BeginInvoke((Action)window.Close);
            }) { IsBackground = true }.Start();
            Application.Run(window);
            return window.Connected && window.Disconnected ? 0 : 1;
        }

        /// <summary>Loads the add-in assembly and creates its ISwAddin class, as the host does.</summary>
        public static ISwAddin LoadAddIn(string path)
        {
            var assembly = Assembly.LoadFrom(Path.GetFullPath(path));
            var type = assembly.GetTypes().FirstOrDefault(t => typeof(ISwAddin).IsAssignableFrom(t) && !t.IsAbstract)
                       ?? throw new InvalidOperationException(path + " holds no ISwAddin class");
            return (ISwAddin)Activator.CreateInstance(type);
        }
    }

    /// <summary>The host's main window: the model area and, on the right, the task-pane area.</summary>
    public sealed class HostWindow : Form
    {
        public HostApp App { get; }
        public bool Connected { get; private set; }
        public bool Disconnected { get; private set; }

        public HostWindow(HostApp app, ISwAddin addIn)
        {
            App = app;
            Text = "Stand-in CAD host";
            Width = 1000;
            Height = 700;
            Controls.Add(app.PaneArea);
            Load += (sender, e) =>
            {
                Connected = addIn.ConnectToSW(app, 1);
                Console.WriteLine(Connected
                    ? "add-in connected; pipe oblaro-solidworks-" + System.Diagnostics.Process.GetCurrentProcess().Id
                    : "the add-in did not connect");
            };
            FormClosed += (sender, e) =>
            {
                Disconnected = addIn.DisconnectFromSW();
                Console.WriteLine("add-in disconnected: " + Disconnected);
            };
        }
    }
}
