/*
 * Starts the built GameHost with dotnet on a game folder, sends it text commands on stdin and
 * collects its stdout lines through a background reader. Run writes one command and reads forward
 * from where the last Run stopped, until a line starting '> ok' or '> error'. Log lines printed
 * between commands therefore land in the next answer. Printed searches every line ever collected.
 * Dispose asks the game to quit and kills it if it lingers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace SailwindCoop.Tests
{
    /// <summary>Runs stubs/GameHost on a game folder and talks to it through stdin and stdout.</summary>
    internal sealed class GameHostProcess : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// Filled by the output event on another thread, so every access locks it. _read is the
        /// index of the first line Run has not yet returned.
        /// </summary>
        private readonly List<string> _lines = new List<string>();
        private int _read;

        public GameHostProcess(string gameFolder, params string[] options)
        {
            GameFolder = gameFolder;
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            start.ArgumentList.Add(Path.Combine(BuiltHostFolder(), "GameHost.dll"));
            start.ArgumentList.Add("--game");
            start.ArgumentList.Add(gameFolder);
            foreach (string option in options) start.ArgumentList.Add(option);
            _process = Process.Start(start);
            _process.OutputDataReceived += (sender, e) =>
            {
                // A null line means stdout has closed.
                if (e.Data == null) return;
                lock (_lines) _lines.Add(e.Data);
            };
            _process.BeginOutputReadLine();
        }

        public string GameFolder { get; }

        public static string NewGameFolder() =>
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "coop-game-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>Whether the game has printed a line containing <paramref name="text"/> so far.</summary>
        public bool Printed(string text)
        {
            // Searches all lines, including ones Run already returned, so a log line is found
            // whenever it was printed.
            lock (_lines) return _lines.Exists(line => line.Contains(text));
        }

        /// <summary>Sends one command and returns what was printed until its answer ended.</summary>
        public string Run(string command, int timeoutSeconds = 60)
        {
            _process.StandardInput.WriteLine(command);
            _process.StandardInput.Flush();
            var output = new StringBuilder();
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < timeoutSeconds)
            {
                string line = null;
                lock (_lines)
                    if (_read < _lines.Count) line = _lines[_read++];
                // The exit only counts once no line is waiting, so output printed just before the
                // game ended is still read first.
                if (line == null && _process.HasExited)
                    throw new InvalidOperationException("GameHost exited:\n" + output);
                if (line == null)
                {
                    System.Threading.Thread.Sleep(10);
                    continue;
                }
                output.AppendLine(line);
                if (line.StartsWith("> ok") || line.StartsWith("> error")) return output.ToString();
            }
            // The timeout is in wall-clock seconds, 60 by default, and the partial output goes
            // into the message.
            throw new TimeoutException("no answer to '" + command + "':\n" + output);
        }

        /// <summary>The game dies at once, as a crash or a pulled cable would end it.</summary>
        public void Kill()
        {
            // Kill(true) ends the whole process tree, and the wait ensures it is gone before
            // returning.
            _process.Kill(true);
            _process.WaitForExit();
        }

        public void Dispose()
        {
            try
            {
                // A game that has already ended, for example by Kill, gets no quit. One that does
                // not exit within 10 s is killed.
                if (!_process.HasExited)
                {
                    _process.StandardInput.WriteLine("quit");
                    if (!_process.WaitForExit(10000)) _process.Kill(true);
                }
            }
            catch (InvalidOperationException) { }
            _process.Dispose();
        }

        internal static string BuiltHostFolder()
        {
            // The tests run from tests/bin/<Configuration>/net10.0; GameHost builds beside them.
            string testBin = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
            // For tests/bin/Release/net10.0 the configuration is Release. The root, four levels
            // up, is the folder holding tests, which gives stubs/GameHost/bin/Release/net10.0.
            string configuration = new DirectoryInfo(testBin).Parent.Name;
            string root = Path.GetFullPath(Path.Combine(testBin, "..", "..", "..", ".."));
            return Path.Combine(root, "stubs", "GameHost", "bin", configuration, "net10.0");
        }
    }
}
