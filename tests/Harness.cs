/*
 * Test fixtures run the example host either inside the test process (Run) or as a separate dotnet
 * process (Host), each in its own root folder that Dispose deletes. Run redirects Console.Out
 * before building the Session so the plug-in's log lands in Log, feeds script lines to
 * Session.Execute and reads the JSON-lines files back. Host parses the listening port from the
 * child's standard output and reads one label's file. Test parallelisation is off because Run
 * swaps the process-wide Console.Out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using PoVBalanceLog.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PoVBalanceLog.Tests
{
    /// <summary>
    /// One example-host session in this process, in a fresh root folder, with the console (where
    /// the plug-in logs) captured.
    /// </summary>
    public sealed class Run : IDisposable
    {
        public readonly string Root;
        public readonly StringWriter Log = new StringWriter();
        public readonly Session Session;
        private readonly TextWriter console = Console.Out;

        public Run(string config = null, params string[] args)
        {
            int given = Array.IndexOf(args, "--root");
            Root = given >= 0 ? args[given + 1] : Path.Combine(Path.GetTempPath(), "povlog-" + Guid.NewGuid().ToString("N"));
            // A given config is written before the Session exists, so the plug-in finds it at
            // load.
            if (config != null)
            {
                Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
                File.WriteAllText(Path.Combine(Root, "BepInEx", "config", Plugin.Guid + ".cfg"), config);
            }
            // Redirecting first also captures what the plug-in prints while the Session starts;
            // Dispose restores the saved writer.
            Console.SetOut(Log);
            // With no args the mode is host, and --root Root is always appended; a caller's own
            // --root gets repeated with the same folder.
            Session = new Session((args.Length > 0 ? args : new[] { "host" }).Concat(new[] { "--root", Root }).ToArray(), Log);
        }

        public string Day { get { return Path.Combine(Root, "BepInEx", Plugin.Name, DateTime.Today.ToString("yyyy-MM-dd")); } }

        public Run Do(params string[] lines)
        {
            foreach (string line in lines)
                Session.Execute(line);
            return this;
        }

        /// <summary>
        /// Every record written under the root, in file order, optionally of one type.
        /// </summary>
        public List<JsonElement> Records(string type = null)
        {
            // Each line must parse as one JSON object, and when type is given each must have a t
            // property, or parsing or GetProperty throws.
            return Files().SelectMany(File.ReadAllLines)
                .Select(line => JsonDocument.Parse(line).RootElement)
                .Where(record => type == null || record.GetProperty("t").GetString() == type).ToList();
        }

        public string[] Files()
        {
            string logs = Path.Combine(Root, "BepInEx", Plugin.Name);
            // Before the plug-in has made its folder this gives an empty array, so tests can
            // assert that nothing was written.
            return Directory.Exists(logs) ? Directory.GetFiles(logs, "*.jsonl", SearchOption.AllDirectories) : new string[0];
        }

        public void Quit() { Session.Quit(); }

        /// <summary>
        /// Lets real time pass, frame by frame, until the condition holds.
        /// </summary>
        public void Until(Func<bool> condition, string what)
        {
            // The 15-second limit is wall-clock time. Each round calls Session.Wait(0.05) and
            // sleeps 10 ms, and a timeout fails with the captured log.
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.Elapsed.TotalSeconds < 15, "timed out waiting for " + what + "\n" + Log);
                Session.Wait(0.05);
                Thread.Sleep(10);
            }
        }

        public void Dispose()
        {
            // Tests that already called Quit reach Quit a second time here. An IOException from
            // the delete is ignored, leaving the folder behind.
            Session.Quit();
            Console.SetOut(console);
            try { Directory.Delete(Root, true); }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// The example host started as its own process, for the other end of a network session.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "povlog-" + Guid.NewGuid().ToString("N"));
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();

        public Host(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
            // The child runs example.dll from the test output folder, with 0, --root and Root
            // appended after the caller's arguments.
            foreach (string arg in args.Concat(new[] { "0", "--root", Root }))
                start.ArgumentList.Add(arg);
            process = Process.Start(start);
            // Lines arrive on another thread, so appends take the same lock that Output reads
            // under. The handler is attached before BeginOutputReadLine starts delivery.
            process.OutputDataReceived += (sender, line) => { lock (output) output.AppendLine(line.Data); };
            process.BeginOutputReadLine();
            string listening = Wait("listening on 127.0.0.1:");
            int at = listening.IndexOf("127.0.0.1:", StringComparison.Ordinal) + 10;
            Port = listening.Substring(at).Split('\n')[0].Trim();
        }

        public string Port { get; }
        public string Output { get { lock (output) return output.ToString(); } }

        public void Send(string line) { process.StandardInput.WriteLine(line); }

        public string Wait(string text)
        {
            var clock = Stopwatch.StartNew();
            while (!Output.Contains(text))
            {
                // The returned text is all output so far, not just the matching line.
                Assert.True(clock.Elapsed.TotalSeconds < 30, "host never printed " + text + "\n" + Output);
                Thread.Sleep(20);
            }
            return Output;
        }

        /// <summary>
        /// The lines the server wrote for one label today.
        /// </summary>
        public string[] Lines(string label)
        {
            string file = Path.Combine(Root, "BepInEx", Plugin.Name, DateTime.Today.ToString("yyyy-MM-dd"), label + ".jsonl");
            return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
        }

        public void Dispose()
        {
            try
            {
                // The child gets quit on stdin and is killed if it has not exited within 10
                // seconds or if writing throws IOException.
                Send("quit");
                if (!process.WaitForExit(10000))
                    process.Kill();
            }
            catch (IOException) { process.Kill(); }
            try { Directory.Delete(Root, true); }
            catch (IOException) { }
        }
    }
}
