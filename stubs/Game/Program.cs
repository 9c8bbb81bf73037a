// The game stand-in program: `Game --dir DIR [--world FILE] [--name NAME] [--host PORT | --join PORT] [--no-mod]`.
// Starts a game session (GameSession.cs) in the game folder DIR, then reads one typed command a line from standard
// input (a terminal or a pipe) and prints what each did, until quit or the end of the input. A background thread
// reads the input; while no line waits, the main thread keeps running frames of 0.05 s at about real time, so the
// plugin's timers, file watchers and the network are served between commands.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

public static class Program
{
    private const string Usage = "usage: Game --dir DIR [--world FILE] [--name NAME] [--host PORT | --join PORT] [--no-mod]";

    public static int Main(string[] args)
    {
        string dir = null, world = null, name = "Player";
        int host = 0, join = 0;
        bool mod = true;
        try
        {
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--dir": dir = args[++i]; break;
                    case "--world": world = args[++i]; break;
                    case "--name": name = args[++i]; break;
                    case "--host": host = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
                    case "--join": join = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
                    case "--no-mod": mod = false; break;
                    default: throw new ArgumentException("unknown option " + args[i]);
                }
            }
            if (dir == null) throw new ArgumentException("--dir is needed");
            if (host != 0 && join != 0) throw new ArgumentException("--host or --join, not both");
        }
        catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
        {
            System.Console.Error.WriteLine(e.Message);
            System.Console.Error.WriteLine(Usage);
            return 2;
        }

        var session = new GameSession();
        try
        {
            System.Console.WriteLine(session.Start(dir, world, name, mod, host, join));
        }
        catch (Exception e)
        {
            bool bad = e is System.IO.IOException || e is System.IO.InvalidDataException;
            System.Console.Error.WriteLine("The game didn't start: " + (bad ? e.Message : e.ToString()));
            return 1;
        }

        // The reader hands over each line; null marks the end of the input.
        var lines = new BlockingCollection<string>();
        var reader = new Thread(() =>
        {
            string line;
            while ((line = System.Console.In.ReadLine()) != null) lines.Add(line);
            lines.Add(null);
        }) { IsBackground = true, Name = "stdin" };
        reader.Start();

        bool echo = System.Console.IsInputRedirected;
        var tick = Stopwatch.StartNew();
        while (true)
        {
            // A line waiting (or coming within this 50 ms tick) runs at once; otherwise the tick ends with a frame.
            int left = Math.Max(0, 50 - (int)tick.ElapsedMilliseconds);
            if (!lines.TryTake(out string line, left))
            {
                session.Wait(0.05f);
                tick.Restart();
                continue;
            }
            if (line == null) break;
            if (line.Trim().Length == 0) continue;
            if (echo) System.Console.WriteLine("> " + line);
            string printed = session.Do(line);
            if (printed.Length > 0) System.Console.WriteLine(printed);
            if (session.Quit) break;
        }
        session.Stop();
        return 0;
    }
}
