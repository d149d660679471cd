// Stand-in for the game executable with BepInEx installed: it loads the plug-ins from the game
// folder as the Chainloader does, shows the title screen and runs frames in real time while it
// reads commands from stdin, one a line, printing the log and each command's answer to stdout.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace GameHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string game = null;
            ulong steamId = 0;
            var friends = new List<ulong>();
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "--game") game = args[i + 1];
                else if (args[i] == "--steam-id") steamId = ulong.Parse(args[i + 1], CultureInfo.InvariantCulture);
                else if (args[i] == "--friends")
                    friends.AddRange(args[i + 1].Split(',', StringSplitOptions.RemoveEmptyEntries).Select(f => ulong.Parse(f, CultureInfo.InvariantCulture)));
            }
            if (game == null)
            {
                Console.Error.WriteLine("usage: GameHost --game DIR [--steam-id N] [--friends N,...] [+sailwind_coop_join N]");
                return 2;
            }
            // Without a Steam id the game runs as if the Steam client were closed.
            if (steamId != 0) Steamworks.SteamClient.Init(0, steamId, new Steamworks.Friend(steamId).Name, friends);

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
            UnityEngine.EngineHost.Quit();
            frames.Run(1);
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
                if (Steamworks.SteamClient.IsValid) Steamworks.SteamClient.RunCallbacks();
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
