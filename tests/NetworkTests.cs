/*
 * Integration tests that start a server host, connect a client run to its port, drive the client
 * with text commands and read the lines the server writes under a session label. They check that
 * client batches reach the server, that malformed batches are dropped, that server-side collection
 * switches reach the client, and what happens when the server lacks the receiver.
 */
using System.Linq;
using Xunit;

namespace PoVBalanceLog.Tests
{
    /// <summary>
    /// A dedicated server runs as its own example-host process; this process is the client.
    /// </summary>
    public class NetworkTests
    {
        private static string Line(string type, string label)
        {
            // Builds one newline-terminated envelope, e.g. Line("marker", "p-1") gives
            // {"v":1,"t":"marker","ts":1.0,"p":"p-1"} followed by a newline.
            return "{\"v\":1,\"t\":\"" + type + "\",\"ts\":1.0,\"p\":\"" + label + "\"}\n";
        }

        private static void Batch(params string[] parts)
        {
            var batch = new ZPackage();
            foreach (string part in parts)
                batch.Write(part);
            // Each part is written as a string in order; the tests pass the label first and line
            // text after it.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.instance.GetServerPeer().m_uid, "PoVBalanceLog_Batch", batch);
        }

        [Fact]
        public void Client_batches_reach_the_server_file_and_forged_batches_are_dropped()
        {
            using var server = new Host("server");
            using var run = new Run(null, "client", "127.0.0.1", server.Port);
            // Waiting for the receiver confirmation ensures the commands below are not sent before
            // the server is known to accept batches.
            run.Until(() => run.Log.ToString().Contains("server telemetry receiver confirmed"), "Ready");
            string label = JobTests.Label(2002);
            run.Do("spawn 2002", "enemy g1 Greydwarf hp 60", "hit g1 slash 5", "wait 6");
            run.Until(() => server.Lines(label).Length >= 3, "the first batch");
            string[] lines = server.Lines(label);
            Assert.Contains("\"event\":\"start\"", lines[0]);
            Assert.Contains("\"server\":true", lines[0]);
            Assert.Contains("\"t\":\"hit\"", lines[2]);
            // No local files on the client shows the events went only to the server.
            Assert.Empty(run.Files());

            // Each batch here breaks one rule: an unknown label, a mismatched line label, an extra
            // part, a missing envelope, or a missing newline.
            Batch("p-00000000", Line("wrong_label", "p-00000000"));
            Batch(label, Line("other_p", "p-00000000"));
            Batch(label, Line("trailing", label), "more");
            Batch(label, "{\"t\":\"no_envelope\",\"p\":\"" + label + "\"}\n");
            Batch(label, Line("no_newline", label).TrimEnd('\n'));
            Batch(label, Line("marker", label));
            run.Until(() => server.Lines(label).Any(line => line.Contains("marker")), "the good batch");
            // Exactly one new line after the marker shows none of the earlier bad batches were
            // written.
            Assert.Equal(lines.Length + 1, server.Lines(label).Length);
            Assert.Empty(server.Lines("p-00000000"));
        }

        [Fact]
        public void Server_collect_changes_reach_the_client_and_stop_its_recording()
        {
            using var server = new Host("server");
            using var run = new Run(null, "client", "127.0.0.1", server.Port);
            string label = JobTests.Label(2002);
            run.Do("spawn 2002");
            run.Until(() => server.Lines(label).Length >= 2, "the session start");
            server.Send("collect off");
            run.Until(() => run.Log.ToString().Contains("collection disabled (Collect=false)"), "Collect off");
            run.Do("enemy g1 Greydwarf hp 60", "hit g1 slash 5", "wait 6");
            server.Send("collect on");
            // A second start event marks the session that begins once collection is switched back
            // on.
            run.Until(() => server.Lines(label).Count(line => line.Contains("\"event\":\"start\"")) == 2, "the second start");
            Assert.DoesNotContain(server.Lines(label), line => line.Contains("\"t\":\"hit\""));
        }

        [Fact]
        public void A_server_without_the_plugin_leaves_the_client_without_a_receiver_after_five_seconds()
        {
            using var server = new Host("server", "--no-plugin");
            using var run = new Run(null, "client", "127.0.0.1", server.Port);
            run.Do("spawn 2002");
            run.Until(() => run.Log.ToString().Contains("server has no telemetry receiver"), "the hello deadline");
            // The server still logged the peer, so the connection itself succeeded.
            Assert.Contains("[net] peer", server.Wait("[net] peer"));
        }
    }
}
