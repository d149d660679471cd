using System;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// The world pause's hold on the local player. While the shared world is paused (coop.Pause is
    /// active: a guest is loading, or a player paused it) and a world is played, the player must not
    /// walk about in a stopped world: the pause takes the player's control and is Frozen, and gives
    /// control back when the pause ends.
    ///
    /// It takes control only from a player who has it, and a player has it when the game's
    /// character controller (Refs.charController) is on: the game turns it off itself whenever it
    /// holds the player (in bed, asleep, seated, knocked down), and a player held so keeps being held
    /// by its owner, who is not handed control it never had. While Frozen the check runs every
    /// frame, so control the game gives back during the pause is taken again, and returned at the end.
    ///
    /// Whoever would hand control back while the pause holds the player (PlayerSit standing up,
    /// PlayerKnockdown getting up) calls RestoreControlWhenReady instead, and the pause gives it
    /// back at its end as if it had taken it.
    /// </summary>
    internal sealed class HostPause
    {
        private readonly JoinPause _pause;
        /// <summary>The pause turned the player's controllers off and owes them back.</summary>
        private bool _tookControl;
        /// <summary>Someone asked for control back while the pause held the player.</summary>
        private bool _restoreAsked;
        /// <summary>A failure is logged once per hold.</summary>
        private bool _reported;

        internal HostPause(JoinPause pause)
        {
            _pause = pause ?? throw new ArgumentNullException(nameof(pause));
        }

        /// <summary>The world pause holds the local player: the pause is active while a world is played.</summary>
        public bool Frozen { get; private set; }

        /// <summary>
        /// Control goes back to the player when the pause ends (now, at the next Tick, if no pause
        /// holds the player any more).
        /// </summary>
        public void RestoreControlWhenReady() => _restoreAsked = true;

        /// <summary>Once a frame, after the world pause's own Tick.</summary>
        public void Tick()
        {
            try
            {
                if (_pause.Active && GameState.playing && !GameState.currentlyLoading)
                {
                    if (!Frozen)
                    {
                        Frozen = true;
                        _reported = false;
                        Plugin.Logger?.LogInfo("[HostPause] the world pause holds the player");
                    }
                    TakeControl();
                }
                else if (Frozen || (_restoreAsked && !_pause.Active))
                {
                    Release();
                }
            }
            catch (Exception e)
            {
                if (_reported) return;
                _reported = true;
                Plugin.Logger?.LogWarning("[HostPause] could not hold or free the player: " + e.Message);
            }
        }

        /// <summary>The session ended: control goes back if the pause holds it.</summary>
        public void Clear()
        {
            try
            {
                Release();
            }
            catch (Exception e)
            {
                Plugin.Logger?.LogWarning("[HostPause] could not give control back: " + e.Message);
            }
            finally
            {
                Frozen = false;
                _tookControl = false;
                _restoreAsked = false;
            }
        }

        /// <summary>Turns the controllers off if the player has control (its character controller is on).</summary>
        private void TakeControl()
        {
            var body = Refs.charController;
            if (body == null || !body.enabled) return;
            Refs.SetPlayerControl(false);
            if (!_tookControl) Plugin.Logger?.LogInfo("[HostPause] took the player's control");
            _tookControl = true;
        }

        /// <summary>Ends the hold; control goes back if the pause took it or was asked to return it.</summary>
        private void Release()
        {
            bool give = _tookControl || _restoreAsked;
            bool wasFrozen = Frozen;
            Frozen = false;
            _tookControl = false;
            _restoreAsked = false;
            if (give && Refs.charController != null && Refs.ovrController != null)
            {
                Refs.SetPlayerControl(true);
                Plugin.Logger?.LogInfo("[HostPause] gave the player's control back");
            }
            else if (wasFrozen)
            {
                Plugin.Logger?.LogInfo("[HostPause] the world pause lets the player go");
            }
        }
    }
}
