/*
 * These xUnit tests check a running host from outside, through the named pipe that PipeClient
 * connects to. Each request returns a result dictionary, and each failure returns an error
 * dictionary. LifecycleTests starts and closes its own RunningHost so that it can check startup
 * and teardown. ProtocolTests share a single HostFixture, so every protocol test talks to the same
 * live pipe server.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace OblaRo.Tests
{
    public class LifecycleTests
    {
        [Fact]
        public void ConnectsServesThePipeShowsThePaneAndDisconnectsWhenTheWindowCloses()
        {
            var host = new RunningHost();
            Assert.True(host.Window.Connected);
            var pane = host.OnUi(() => host.Window.App.PaneArea.Controls.Cast<Control>().SingleOrDefault());
            Assert.NotNull(pane);
            Assert.True(host.OnUi(() => pane.Visible));
            // The single task pane must list exactly six icon paths that exist on disk.
            Assert.Equal(6, host.OnUi(() => host.Window.App.TaskPanes.Single().Icons.Count(System.IO.File.Exists)));
            using (var client = new PipeClient())
                Assert.Equal(true, client.Result("ping")["ok"]);

            host.Close();
            Assert.True(host.Window.Disconnected);
            Assert.Empty(host.Window.App.PaneArea.Controls);
            // After close, a connect attempt with a 1000 ms limit must time out, which shows that
            // nothing is serving the pipe name any more.
            using (var gone = new NamedPipeClientStream(".", RunningHost.PipeName, PipeDirection.InOut))
                Assert.Throws<TimeoutException>(() => gone.Connect(1000));
        }
    }

    /// <summary>
    /// xUnit creates one HostFixture for the whole class, so any state one test leaves on the host
    /// is seen by the tests that follow.
    /// </summary>
    public class ProtocolTests : IClassFixture<HostFixture>
    {
        [Fact]
        public void CapabilitiesListEveryOperation()
        {
            using (var client = new PipeClient())
            {
                var result = client.Result("oblaro.capabilities");
                Assert.Equal("solidworks", result["product"]);
                Assert.Equal("1.0.0.0", result["addin_version"]);
                var ops = ((object[])result["ops"]).Cast<Dictionary<string, object>>().Select(o => (string)o["op"]).ToList();
                // Counting distinct names means a duplicated operation entry cannot make up the
                // 53.
                Assert.Equal(53, ops.Distinct().Count());
                Assert.Contains("selection.pick_face", ops);
            }
        }

        [Fact]
        public void ErrorsAreRepliesAndThePipeGoesOnServing()
        {
            using (var client = new PipeClient())
            {
                Assert.Equal(true, client.Result("ping")["ok"]);
                Assert.Equal("MissingMethodException", client.Error("no.such.method")["type"]);
                // An ordinal sent without a component is rejected with an ArgumentException reply.
                var missing = client.Error("selection.pick_face", new Dictionary<string, object> { ["ordinal"] = 2 });
                Assert.Equal("ArgumentException", missing["type"]);
                Assert.Equal("component is required", missing["message"]);
                // The malformed line still gets an error reply, with a null id because no id could
                // be read. The ping afterwards proves the connection keeps serving.
                var garbled = client.SendLine("{not json");
                Assert.True(garbled.ContainsKey("error"));
                Assert.Null(garbled["id"]);
                Assert.Equal(true, client.Result("ping")["ok"]);
            }
        }

        [Fact]
        public void ANewClientIsSentStateThenSelectionAndTheNextClientIsServedToo()
        {
            using (var first = new PipeClient())
            {
                // A client receives these notices on connect, before it sends anything: cad.state
                // first, then selection.changed.
                Assert.Equal("cad.state", first.Notice()["method"]);
                Assert.Equal("selection.changed", first.Notice()["method"]);
                var state = first.Result("cad.state");
                Assert.True(state.ContainsKey("revision"));
                Assert.Null(state["active"]);
                Assert.Empty((object[])state["documents"]);
            }
            // A second client connecting after the first is disposed must also get the cad.state
            // notice and be served.
            using (var second = new PipeClient())
            {
                Assert.Equal("cad.state", second.Notice()["method"]);
                Assert.Equal(true, second.Result("ping")["ok"]);
            }
        }

        [Fact]
        public void PaneNavigateNeedsAUrl()
        {
            using (var client = new PipeClient())
            {
                Assert.Equal(true, client.Result("pane.navigate", new Dictionary<string, object> { ["url"] = "http://127.0.0.1:9/other" })["ok"]);
                Assert.Equal("InvalidOperationException", client.Error("pane.navigate")["type"]);
            }
        }
    }
}
