// Stand-in for the game executable with BepInEx installed: it loads the plug-ins from the game
// folder as the Chainloader does, shows the title screen and runs frames in real time while it
// reads commands from stdin, one a line, printing the log and each command's answer to stdout.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace GameHost
{
    public static class Program
    {
        private const float FrameSeconds = 1f / 60f;

        public static int Main(string[] args)
        {
            string game = null;
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "--game") game = args[i + 1];
            if (game == null)
            {
                Console.Error.WriteLine("usage: GameHost --game DIR");
                return 2;
            }

            var loader = new PluginLoader(game);
            loader.InstallBuiltPlugin(Path.Combine(AppContext.BaseDirectory, "plugin"));
            World.ShowTitle();
            loader.LoadAll();

            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();

            var frames = new FrameClock();
            var commands = new Commands(frames);
            while (!commands.Quit && !GameState.QuitRequested)
            {
                if (lines.TryTake(out string line))
                {
                    if (line.Trim().Length > 0) commands.Run(line.Trim());
                    continue;
                }
                if (lines.IsCompleted) break;
                frames.Run(1);
            }
            Console.WriteLine("[GameHost] quit");
            return 0;
        }
    }

    /// <summary>Runs frames paced to real time, each with the real time since the last.</summary>
    public sealed class FrameClock
    {
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private double _last;

        public void Run(int count)
        {
            for (int i = 0; i < count; i++)
            {
                double wait = _last + 1.0 / 60.0 - _clock.Elapsed.TotalSeconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
                double now = _clock.Elapsed.TotalSeconds;
                float delta = (float)Math.Min(now - _last, 0.1);
                _last = now;
                UnityEngine.EngineHost.Frame(delta);
            }
        }

        public void RunFor(double seconds)
        {
            double end = _clock.Elapsed.TotalSeconds + seconds;
            while (_clock.Elapsed.TotalSeconds < end) Run(1);
        }
    }
}
