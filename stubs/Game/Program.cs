// Stand-in for the game's executable: starts the host and feeds it the lines read from standard input (game not available here)
using System;
using System.Collections.Concurrent;
using System.Threading;

public static class Program
{
    public static int Main(string[] args)
    {
        Host host;
        try
        {
            host = Host.Start(args, System.Console.WriteLine);
        }
        catch (Exception e)
        {
            System.Console.Error.WriteLine("Game: " + e.Message);
            System.Console.Error.WriteLine("usage: Game [--server | --client] [--port N] [--admins a,b] [--name NAME] [--dir PATH]");
            return 2;
        }
        var lines = new BlockingCollection<string>();
        var reader = new Thread(() =>
        {
            string line;
            while ((line = System.Console.ReadLine()) != null) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true };
        reader.Start();
        using (host)
        {
            // A dedicated server keeps running frames while no line waits; the other modes run frames when asked.
            bool idleFrames = host.Mode == NetMode.Server;
            while (!host.Finished && !lines.IsCompleted)
            {
                if (lines.TryTake(out string line, idleFrames ? 0 : Timeout.Infinite)) host.Run(line);
                else if (idleFrames) host.Frames(1);
            }
        }
        return 0;
    }
}
