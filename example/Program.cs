// The host's part: loads the plug-in like the game's loader would and plays a session from
// commands typed on standard input, one per line. Frames keep running while it waits for input.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace PoVBalanceLog.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Session session;
            try { session = new Session(args, Console.Out); }
            catch (ArgumentException error)
            {
                Console.Error.WriteLine(error.Message);
                Console.Error.WriteLine(Session.Usage);
                return 2;
            }
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();
            while (!session.Ended)
            {
                if (lines.TryTake(out string line, 20))
                    session.Execute(line);
                else if (lines.IsCompleted)
                    session.Execute("quit");
                else
                    session.Frame();
            }
            return 0;
        }
    }
}
