// Stand-in for the NANDCommand mod (a BepInEx plug-in): a console of cheat commands. The back-quote
// key opens and closes it; the player types a line in its field ("NAME ARGS...") and runs it with
// its button, which hands the arguments after the name to that command's OnRun. Two of its world
// commands are here: addmoney AMOUNT [CURRENCY] and settimescale SCALE.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx;
using NANDCommand.Commands;
using UnityEngine;

namespace NANDCommand
{
    [BepInPlugin("com.nandbrew.nandcommand", "NANDCommand", "1.0.0")]
    public class NANDCommandPlugin : BaseUnityPlugin
    {
        private readonly Dictionary<string, Command> _commands = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase)
        {
            { "addmoney", new AddMoneyCommand() },
            { "settimescale", new SetTimescaleCommand() },
        };
        private bool _open;
        private string _line = "";

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.BackQuote)) _open = !_open;
        }

        private void OnGUI()
        {
            if (!_open) return;
            GUILayout.Label("Console");
            _line = GUILayout.TextField(_line);
            if (!GUILayout.Button("Run command")) return;
            var words = new List<string>(_line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            _line = "";
            if (words.Count == 0) return;
            if (!_commands.TryGetValue(words[0], out Command command))
            {
                Logger.LogInfo("Unknown command " + words[0]);
                return;
            }
            words.RemoveAt(0);
            command.OnRun(words);
        }
    }
}

namespace NANDCommand.Commands
{
    /// <summary>A console command, run with the words after its name.</summary>
    public abstract class Command
    {
        public abstract void OnRun(List<string> args);
    }

    /// <summary>addmoney AMOUNT [CURRENCY]: the player's purse gains AMOUNT of that currency (the first by default).</summary>
    public class AddMoneyCommand : Command
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnRun(List<string> args)
        {
            int amount = int.Parse(args[0], CultureInfo.InvariantCulture);
            int currency = args.Count > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 0;
            PlayerGold.currency[currency] += amount;
        }
    }

    /// <summary>settimescale SCALE: the game's clock runs at SCALE.</summary>
    public class SetTimescaleCommand : Command
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnRun(List<string> args)
        {
            Sun.timescale = float.Parse(args[0], CultureInfo.InvariantCulture);
        }
    }
}
