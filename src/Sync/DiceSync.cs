using SailwindCoop.Runtime;
using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>The dice close-up: its key turns it on and off while a shared world is played.</summary>
    internal sealed class DiceSync
    {
        internal DiceInput Input { get; } = new DiceInput();

        internal void Tick(bool playingCoop) => Input.Tick(playingCoop);

        internal void Clear() => Input.CloseUp.Active = false;
    }

    /// <summary>The player's input to the dice view.</summary>
    internal sealed class DiceInput
    {
        internal DiceCloseUp CloseUp { get; } = new DiceCloseUp();

        /// <summary>The key flips the close-up, Esc leaves it; it ends with the shared world.</summary>
        internal void Tick(bool playingCoop)
        {
            if (!playingCoop)
            {
                CloseUp.Active = false;
                return;
            }
            if (CoopKeybinds.SuppressGameplayInput) return;
            KeyCode key = Plugin.Cfg.DiceViewKey.Value;
            if (key != KeyCode.None && UnityEngine.Input.GetKeyDown(key)) CloseUp.Active = !CloseUp.Active;
            else if (CloseUp.Active && UnityEngine.Input.GetKeyDown(KeyCode.Escape)) CloseUp.Active = false;
        }
    }

    /// <summary>
    /// The close look at the dice: while it is on, the player is at the table, so flying items
    /// and catches leave them be.
    /// </summary>
    internal sealed class DiceCloseUp
    {
        internal bool Active { get; set; }
    }
}
