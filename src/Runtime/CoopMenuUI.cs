/*
 * Draws the co-op window with Unity's immediate-mode GUI and turns its buttons into calls on
 * CoopBehaviour and its CoopNet. Tick runs every frame to start or stop the LAN search and refresh
 * the host list. OnGUI draws only while Visible, and DrawWindow shows either a pending prompt or
 * the body for the current ViewMode. Actions clear the last note and failure, then hand the work
 * on; results come back through ShowJoinFailure, RecordJoined and the View* properties, which the
 * game's pages read as well. Recent hosts live in HostBookmarks, written to a file in the BepInEx
 * config folder on every change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using SailwindCoop.Avatar;
using SailwindCoop.Net;
using SailwindCoop.Sync;
using Steamworks;
using UnityEngine;

namespace SailwindCoop.Runtime
{
    /// <summary>
    /// The co-op window that the menu key opens: host this world, join by address or Steam ID, a
    /// LAN host or a recent host, run or end the session, each member's voice (mute, volume), the
    /// microphone (its test and device) and the co-op keys. Its View* state is
    /// what the game's own pages show of the session.
    /// </summary>
    internal sealed class CoopMenuUI
    {
        public enum Mode
        {
            Closed,
            Connecting,
            Hosting,
            Joined,
        }

        /// <summary>
        /// Unity tells GUI windows apart by this id, so no other window drawn in the same GUI may
        /// use it.
        /// </summary>
        private const int WindowId = 0x5C00;
        /// <summary>A member's voice goes up to twice its own loudness, as the crew voice volume does.</summary>
        private const float MaxPeerVolume = 2f;

        private readonly CoopBehaviour _coop;
        private readonly HostBookmarks _bookmarks;
        private readonly string _bookmarksPath;
        /// <summary>
        /// CoopKeybinds.FillConflicts fills both arrays each draw, and DrawKeys draws no more rows
        /// than they hold.
        /// </summary>
        private readonly string[] _keyLabels = new string[8];
        private readonly string[] _keyConflicts = new string[8];
        /// <summary>
        /// This rect is kept between frames so a dragged position survives, since GUILayout.Window
        /// returns the moved rect.
        /// </summary>
        private Rect _rect = new Rect(40, 40, 420, 520);
        /// <summary>
        /// Stays null until the name field is changed; it becomes null again when the name is set
        /// or the window hides.
        /// </summary>
        private string _nameDraft;
        /// <summary>
        /// Holds the player's choice of network. SteamMode also requires a live Steam client each
        /// time it is read, so without Steam it is false whatever this field holds.
        /// </summary>
        private bool _steamMode;

        public CoopMenuUI(CoopBehaviour coop)
        {
            _coop = coop;
            // The recent-host list is loaded once here; every later change passes this same path
            // so the file is rewritten.
            _bookmarksPath = Path.Combine(Paths.ConfigPath, Plugin.Guid + ".hosts.txt");
            _bookmarks = new HostBookmarks(message => Plugin.Logger.LogWarning(message));
            _bookmarks.Load(_bookmarksPath);
            _steamMode = SteamClient.IsValid;
        }

        public bool Visible { get; private set; }

        /// <summary>What the player typed to join: an address with an optional port, or a Steam ID.</summary>
        public string JoinField { get; set; } = "";

        /// <summary>The name being edited, or null when the name is not being edited.</summary>
        public string PlayerNameField => _nameDraft;

        /// <summary>A game page that lists LAN hosts sets this each refresh while it shows.</summary>
        public bool PageWantsLanSearch { private get; set; }

        public bool SteamMode => _steamMode && SteamReady;
        public bool SteamReady => SteamClient.IsValid;
        public string SteamError => SteamReady ? "" : "Steam is not running";
        public bool SteamFriendsOnly => _coop.Net.SteamFriendsOnly;

        /// <summary>The Steam friends, and whether each hosts a session this game can join.</summary>
        public IEnumerable<SteamFriendInfo> SteamFriends
        {
            get
            {
                // Without Steam the list is simply empty.
                if (!SteamReady) yield break;
                foreach (Friend friend in Steamworks.SteamFriends.GetFriends())
                {
                    // A missing or different protocol presence never equals the version text, so
                    // SameVersion is false. Hosting needs only a non-empty connect presence.
                    string protocol = friend.GetRichPresence(CoopNet.PresenceProtocol);
                    yield return new SteamFriendInfo
                    {
                        SteamId = friend.Id,
                        Name = friend.Name,
                        Hosting = !string.IsNullOrEmpty(friend.GetRichPresence(CoopNet.PresenceConnect)),
                        SameVersion = protocol == Protocol.Version.ToString(),
                    };
                }
            }
        }

        /// <summary>
        /// Hosting wins whatever the link state. A client shows Joined only once it is connected
        /// and has a non-zero net id, so a connected guest still waiting for its id shows
        /// Connecting. Any other role shows Closed.
        /// </summary>
        public Mode ViewMode
        {
            get
            {
                CoopNet net = _coop.Net;
                if (net.Role == Role.Host) return Mode.Hosting;
                if (net.Role != Role.Client) return Mode.Closed;
                return net.State == LinkState.Connected && net.MyNetId != 0 ? Mode.Joined : Mode.Connecting;
            }
        }

        /// <summary>Why the last join failed, with a hint on what to check; "" when it did not.</summary>
        public string ViewJoinFailure { get; private set; } = "";
        /// <summary>A short note on the last action, such as a copied address.</summary>
        public string ViewMessage { get; private set; } = "";
        /// <summary>The host to join again: the one joined last.</summary>
        public string ViewSavedTarget => LastHost()?.DisplayLabel ?? "";
        /// <summary>
        /// Empty over Steam, where the Steam ID is the way in; CopyHostAddress copies the ID
        /// instead.
        /// </summary>
        public string ViewHostAddress => _coop.Net.Role == Role.Host && !_coop.Net.OverSteam ? _coop.Net.HostLabel : "";
        public LanHost[] ViewLanHosts { get; private set; } = Array.Empty<LanHost>();
        /// <summary>
        /// A fresh snapshot on every read, so pins and removals show at once.
        /// </summary>
        public SavedHostEntry[] ViewBookmarks => _bookmarks.Snapshot();

        public void Show()
        {
            Visible = true;
            // Refreshing on open keeps the window from showing the host list left from the last
            // time it was visible.
            RefreshView();
        }

        public void Hide()
        {
            Visible = false;
            // Closing drops an unsaved name edit and any key capture started from this window.
            _nameDraft = null;
            CoopKeybinds.CancelCapture(KeyCaptureSource.CoopWindow, false);
        }

        public void Toggle()
        {
            if (Visible) Hide();
            else Show();
        }

        /// <summary>Clears the note on the last action; a join failure stays until it is dismissed or a new join starts.</summary>
        public void ClearStatus() => ViewMessage = "";

        public void DismissJoinFailure() => ViewJoinFailure = "";

        public void RefreshView()
        {
            // Copied so the view does not share the collection CoopNet returns.
            var hosts = new List<LanHost>(_coop.Net.LanHosts);
            ViewLanHosts = hosts.ToArray();
        }

        /// <summary>Per frame: the LAN search runs while a list of LAN hosts is on screen.</summary>
        public void Tick()
        {
            // The search runs only outside a session and not in Steam mode, and only while this
            // window or a page wants the list. PageWantsLanSearch keeps the last value a page set,
            // since nothing here resets it.
            bool search = (Visible || PageWantsLanSearch) && _coop.Net.Role == Role.None && !SteamMode;
            _coop.Net.SearchLan(search, Time.unscaledTime);
            if (Visible) RefreshView();
        }

        public void HostWorld()
        {
            ClearStatus();
            DismissJoinFailure();
            // A blocker stops hosting silently here; the window shows its reason at the top.
            if (PatchHealth.Blocker != null) return;
            // Guests join the world the host plays, so there is none to host from the title.
            if (!GameState.playing)
            {
                ViewMessage = "Load a world to host it";
                return;
            }
            // A refused start shows the network's own failure text; a started session goes on to
            // GameMenuPause.
            if (!_coop.Net.Host(SteamMode)) ViewJoinFailure = _coop.Net.JoinFailure;
            else GameMenuPause.AfterSessionStart();
        }

        public void JoinFromField()
        {
            JoinTarget target = JoinPreferences.Parse(JoinField, Plugin.Cfg.Port.Value, Plugin.Cfg.PlayerName.Value);
            // Text the parser cannot read gives null. The hint names the configured port, 7777 by
            // default.
            if (target == null)
            {
                ViewJoinFailure = "Type an address (with :port if it is not " + Plugin.Cfg.Port.Value + ") or a Steam ID.";
                return;
            }
            Join(target);
        }

        public void JoinLan(LanHost host) =>
            Join(new JoinTarget(JoinTransport.Lan, host.Address, host.Port, Plugin.Cfg.PlayerName.Value, host.HostName));

        public void JoinBookmark(SavedHostEntry entry) => Join(entry.ToTarget(Plugin.Cfg.PlayerName.Value));

        public void JoinFriend(SteamFriendInfo friend) =>
            Join(new JoinTarget(JoinTransport.Steam, friend.SteamId.ToString(), 0, Plugin.Cfg.PlayerName.Value, friend.Name));

        public void JoinSaved()
        {
            SavedHostEntry last = LastHost();
            // Does nothing when no host has been recorded yet.
            if (last != null) JoinBookmark(last);
        }

        private void Join(JoinTarget target)
        {
            ClearStatus();
            DismissJoinFailure();
            if (PatchHealth.Blocker != null) return;
            // The join goes through CoopBehaviour, which may hold it for the confirmation that
            // ViewConfirmWorldJoin shows.
            _coop.RequestJoin(target);
        }

        /// <summary>A join from inside a world waits for the player to confirm it.</summary>
        public bool ViewConfirmWorldJoin => _coop.HasPendingWorldJoin;
        /// <summary>The world to leave is a host's copy, which is left rather than saved.</summary>
        public bool ViewLeavesHostCopy => _coop.PlayingHostCopy;
        public bool JoinConfirmationAccepted => _coop.JoinConfirmed;

        public void ConfirmJoin() => _coop.ConfirmWorldJoin();

        /// <summary>The host's mods differ: the player joins anyway or cancels.</summary>
        public bool ViewModsPrompt => _coop.Mods.Deciding;
        public ModSync ViewMods => _coop.Mods;

        /// <summary>The join reached its host: it becomes the first recent host.</summary>
        public void RecordJoined(JoinTarget target, string hostName) =>
            _bookmarks.RecordSuccess(target, hostName, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), _bookmarksPath);

        /// <summary>A recent host is pinned, so newer ones do not push it off the list, or unpinned.</summary>
        public void TogglePin(SavedHostEntry entry) => _bookmarks.TogglePin(entry.Transport, entry.Address, entry.Port, _bookmarksPath);

        /// <summary>A recent host leaves the list.</summary>
        public void Forget(SavedHostEntry entry) => _bookmarks.Remove(entry.Transport, entry.Address, entry.Port, _bookmarksPath);

        /// <summary>The join failed: the reason, and a hint on what to check.</summary>
        public void ShowJoinFailure(JoinTarget target, string failure)
        {
            // The hint weighs the transport, address, port, failure text, the net's last
            // disconnect reason and whether Steam runs. An empty hint leaves just the failure.
            ConnectionHint hint = ConnectionHints.Explain(target.Transport, target.Address, target.Port,
                failure, _coop.Net.LastDisconnectReason, SteamReady);
            ViewJoinFailure = string.IsNullOrEmpty(hint.Text) ? failure : failure + "\n" + hint.Text;
        }

        public void EndSession(string reason)
        {
            // The pending auto-reconnect is cancelled along with the session, and the reason stays
            // on screen as the note.
            _coop.Reconnect.Cancel();
            _coop.Net.Stop(reason);
            ViewMessage = reason;
        }

        public void ToggleAccepting() => _coop.Net.AcceptingClients = !_coop.Net.AcceptingClients;

        /// <summary>Whether guests spend from the host's purse: the host's own setting, as a guest last heard it.</summary>
        public bool ViewSharedWallet => _coop.Net.Role == Role.Client ? _coop.Wallet.HostShared : Plugin.Cfg.SharedWallet.Value;
        public void SharedWallet(bool on) => _coop.Wallet.SharedWallet(on);

        public void UseSteam(bool steam) => _steamMode = steam;

        public void FriendsOnly(bool on) => _coop.Net.SteamFriendsOnly = on;

        public void CopyHostAddress()
        {
            // Over Steam the host is reached by its Steam ID; otherwise by the address label,
            // which is empty when not hosting.
            string reach = _coop.Net.OverSteam ? SteamClient.SteamId.ToString() : ViewHostAddress;
            GUIUtility.systemCopyBuffer = reach;
            ViewMessage = "Copied " + reach;
        }

        public void SetPlayerName(string name)
        {
            // The draft is cleared so the field shows the stored, sanitised name.
            Plugin.Cfg.PlayerName.Value = CoopSettingsLogic.SanitizePlayerName(name);
            _nameDraft = null;
        }

        private SavedHostEntry LastHost()
        {
            SavedHostEntry last = null;
            foreach (SavedHostEntry entry in _bookmarks.Snapshot())
                if (last == null || entry.LastUsedUnix > last.LastUsedUnix) last = entry;
            return last;
        }

        public void OnGUI()
        {
            if (!Visible) return;
            // The returned rect carries any drag, and DrawWindow draws the window's contents.
            _rect = GUILayout.Window(WindowId, _rect, DrawWindow, "Co-op");
        }

        private void DrawWindow(int id)
        {
            CoopNet net = _coop.Net;
            string blocker = PatchHealth.Blocker;
            if (blocker != null) GUILayout.Label("Co-op is unavailable: " + blocker);
            // A pending world-join confirmation or mods prompt takes the whole window, with the
            // join confirmation shown first. Returning early hides the session controls until the
            // prompt is answered.
            if (ViewConfirmWorldJoin || ViewModsPrompt)
            {
                if (ViewConfirmWorldJoin) DrawJoinConfirmation();
                else DrawModsPrompt();
                GUI.DragWindow();
                return;
            }
            switch (ViewMode)
            {
                case Mode.Connecting:
                    GUILayout.Label(_coop.JoinProgress);
                    if (GUILayout.Button("Cancel")) EndSession("Connection cancelled");
                    break;
                case Mode.Hosting:
                    // PeerCount counts guests against MaxClients, for example 2 of 4.
                    GUILayout.Label("You are hosting: " + net.PeerCount + " of " + Plugin.Cfg.MaxClients.Value + " guests");
                    GUILayout.Label(net.OverSteam ? "Steam: " + net.HostLabel : "Address: " + ViewHostAddress);
                    DrawRoster(net);
                    if (GUILayout.Button(net.AcceptingClients ? "Lock session" : "Open session")) ToggleAccepting();
                    if (net.OverSteam && GUILayout.Button("Who can join: " + (SteamFriendsOnly ? "friends" : "anyone")))
                        FriendsOnly(!SteamFriendsOnly);
                    if (GUILayout.Button("Money: " + (ViewSharedWallet ? "shared" : "personal"))) SharedWallet(!ViewSharedWallet);
                    if (GUILayout.Button(net.OverSteam ? "Copy my Steam ID" : "Copy address")) CopyHostAddress();
                    if (GUILayout.Button("End session")) EndSession("Session stopped");
                    break;
                case Mode.Joined:
                    GUILayout.Label("Sailing with " + net.HostLabel);
                    GUILayout.Label("Money: " + (ViewSharedWallet ? "shared" : "personal"));
                    if (_coop.JoinProgress.Length > 0) GUILayout.Label(_coop.JoinProgress);
                    DrawRoster(net);
                    if (GUILayout.Button("Disconnect")) EndSession("Left the session");
                    break;
                default:
                    DrawJoinList(blocker == null);
                    break;
            }
            if (_coop.WorldGameplayPaused) GUILayout.Label("World paused");
            // The world pause button shows only when CoopBehaviour allows it, labelled with its
            // current action.
            if (_coop.CanUseWorldPause && GUILayout.Button(_coop.WorldPauseLabel)) _coop.ToggleWorldPause();
            if (ViewMessage.Length > 0) GUILayout.Label(ViewMessage);
            if (GUILayout.Button("Avatar: " + AvatarCatalog.DisplayNameFor(AvatarCatalog.CurrentSelection))) _coop.ToggleAvatarMenu();
            if (_coop.Teleport.Available && GUILayout.Button("Teleport to boat")) _coop.Teleport.Request();
            DrawMicrophone();
            DrawKeys();
            if (GUILayout.Button("Close")) Hide();
            GUI.DragWindow();
        }

        private void DrawJoinConfirmation()
        {
            GUILayout.Label((ViewLeavesHostCopy ? "Leave this host's world and join " : "Save this world and join ") + _coop.JoinDestination + "?");
            if (_coop.PendingJoinReplacesOwnSave)
                GUILayout.Label("This world is in " + CoopSettingsLogic.FormatSaveSlot(Plugin.Cfg.CoopSaveSlot.Value) + ": the host's world will REPLACE it.");
            if (GUILayout.Button(ViewLeavesHostCopy ? "Leave and join" : "Save and join")) ConfirmJoin();
            if (GUILayout.Button("Cancel")) _coop.CancelWorldJoin();
        }

        private void DrawModsPrompt()
        {
            GUILayout.Label("The host's mods differ from yours:");
            GUILayout.Label(ViewMods.Text);
            // Join anyway is greyed out when ModSync does not allow it. GUI.enabled is reset
            // afterwards so Cancel can always be pressed.
            GUI.enabled = ViewMods.CanJoinAnyway;
            if (GUILayout.Button("Join anyway")) ViewMods.JoinAnyway();
            GUI.enabled = true;
            if (GUILayout.Button("Cancel")) ViewMods.Cancel();
        }

        /// <summary>Each member, and for the others their voice: mute and a volume step of 10%.</summary>
        private void DrawRoster(CoopNet net)
        {
            VoiceSync voice = _coop.Voice;
            foreach (SessionMemberInfo member in net.RosterSnapshot)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label((member.IsHost ? "Host: " : "Guest: ") + member.Name + " (" + member.State + ")");
                // No mute or volume controls are drawn for a member without a net id yet, nor for
                // the local player.
                if (member.NetId != 0 && member.NetId != net.MyNetId)
                {
                    bool muted = voice.IsPeerMuted(member.NetId);
                    if (GUILayout.Button((muted ? "Unmute " : "Mute ") + member.Name)) voice.SetPeerMuted(member.NetId, !muted);
                    float volume = voice.GetPeerVolume(member.NetId);
                    if (GUILayout.Button(member.Name + " volume -")) voice.SetPeerVolume(member.NetId, CoopSettingsLogic.StepVolume(volume, -1, MaxPeerVolume));
                    GUILayout.Label(CoopSettingsLogic.FormatVolume(volume, MaxPeerVolume));
                    if (GUILayout.Button(member.Name + " volume +")) voice.SetPeerVolume(member.NetId, CoopSettingsLogic.StepVolume(volume, 1, MaxPeerVolume));
                }
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// The microphone: a test that plays it back with its level, which device it is (the
        /// default, then each one the system has, in turn), the one in use and why it fails.
        /// </summary>
        private void DrawMicrophone()
        {
            VoiceSync voice = _coop.Voice;
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Mic test: " + (voice.MicTestActive ? "on" : "off"))) voice.SetMicTest(!voice.MicTestActive);
            // The level is clamped to 0 to 1 before it becomes a percentage, so 0.456 shows 46%
            // and anything above 1 shows 100%.
            if (voice.MicTestActive) GUILayout.Label("Mic level " + Mathf.RoundToInt(Mathf.Clamp01(voice.LocalInputLevel) * 100f) + "%");
            GUILayout.EndHorizontal();
            string device = Plugin.Cfg.VoiceInputDevice.Value;
            if (GUILayout.Button("Microphone: " + (device.Length > 0 ? device : "default")))
            {
                string[] devices = voice.GetInputDevices(true);
                // Each press moves to the next device: with devices A and B, the choice goes
                // default, A, B, then back to default. A name not in the list has index -1, so it
                // moves to the first device, and an empty list always gives the default.
                int at = Array.IndexOf(devices, device);
                Plugin.Cfg.VoiceInputDevice.Value = at + 1 < devices.Length ? devices[at + 1] : "";
            }
            // A chosen microphone that is not there leaves the voice on the default one.
            if (voice.MicCapturing && device.Length > 0 && voice.ActiveMicLabel != device)
                GUILayout.Label("In use: " + voice.ActiveMicLabel + " (" + device + " not found)");
            if (!string.IsNullOrEmpty(voice.StatusError)) GUILayout.Label(voice.StatusError);
        }

        private void DrawJoinList(bool unblocked)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Name:");
            string name = GUILayout.TextField(_nameDraft ?? Plugin.Cfg.PlayerName.Value);
            // A draft starts only when the typed text differs from the stored name, which makes
            // the Set name button appear.
            if (name != (_nameDraft ?? Plugin.Cfg.PlayerName.Value)) _nameDraft = name;
            if (_nameDraft != null && GUILayout.Button("Set name")) SetPlayerName(_nameDraft);
            GUILayout.EndHorizontal();

            if (SteamReady && GUILayout.Button("Network: " + (SteamMode ? "Steam" : "LAN"))) UseSteam(!SteamMode);
            // GUI.enabled greys out every later control until it is set again, so with a blocker
            // nothing below can host or join. It is restored to true after the recent-host list.
            GUI.enabled = unblocked;
            if (GUILayout.Button("Host this world")) HostWorld();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Join by address/Steam ID:");
            JoinField = GUILayout.TextField(JoinField ?? "");
            if (GUILayout.Button("Join")) JoinFromField();
            GUILayout.EndHorizontal();

            if (SteamMode)
            {
                foreach (SteamFriendInfo friend in SteamFriends)
                {
                    if (!friend.Hosting) continue;
                    // A friend on another protocol version is listed but cannot be pressed.
                    GUI.enabled = unblocked && friend.SameVersion;
                    if (GUILayout.Button("Join " + friend.Name + (friend.SameVersion ? "" : " (other version)"))) JoinFriend(friend);
                }
                GUI.enabled = unblocked;
            }
            foreach (LanHost host in ViewLanHosts)
            {
                bool compatible = host.ProtocolVersion == Protocol.Version;
                bool full = host.Players >= host.MaxPlayers;
                // Only the first problem is named, in the order version, locked, full; the button
                // is enabled only when none applies.
                string note = !compatible ? " (other version)" : !host.Accepting ? " (locked)" : full ? " (full)" : "";
                GUI.enabled = unblocked && compatible && host.Accepting && !full;
                if (GUILayout.Button("Join " + host.HostName + " " + host.Players + "/" + host.MaxPlayers + note)) JoinLan(host);
            }
            GUI.enabled = unblocked;
            string again = ViewSavedTarget;
            if (again.Length > 0 && GUILayout.Button("Join again: " + again)) JoinSaved();
            foreach (SavedHostEntry entry in ViewBookmarks)
            {
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Recent: " + entry.DisplayLabel)) JoinBookmark(entry);
                if (GUILayout.Button((entry.Pinned ? "Unpin " : "Pin ") + entry.DisplayLabel)) TogglePin(entry);
                if (GUILayout.Button("Forget " + entry.DisplayLabel)) Forget(entry);
                GUILayout.EndHorizontal();
            }
            GUI.enabled = true;

            if (ViewJoinFailure.Length > 0)
            {
                GUILayout.Label("Could not join " + _coop.JoinDestination + ": " + ViewJoinFailure);
                if (GUILayout.Button("Try again")) _coop.RetryJoin();
            }
            AutoReconnectController reconnect = _coop.Reconnect;
            if (reconnect.Active)
            {
                // Unscaled time keeps the countdown running while the game's time scale is zero.
                double now = Time.unscaledTime;
                // Attempt counts from zero, so the first retry reads attempt 1.
                GUILayout.Label("Reconnecting to " + reconnect.Target?.Label + " in " + reconnect.SecondsRemaining(now) +
                    "s (attempt " + (reconnect.Attempt + 1) + "/" + reconnect.MaxAttempts + ")");
                if (GUILayout.Button("Reconnect now")) _coop.TriggerReconnectNow();
                if (GUILayout.Button("Stop reconnecting")) _coop.CancelReconnect();
            }
        }

        private void DrawKeys()
        {
            // Both arrays are refilled each draw, so a conflict shows as soon as a key is set.
            CoopKeybinds.FillConflicts(_keyLabels, _keyConflicts);
            CoopKeybindEntry[] entries = CoopKeybinds.Entries;
            for (int i = 0; i < entries.Length && i < _keyLabels.Length; i++)
            {
                // A row waits for a key only when the capture was started from this window on this
                // row; a capture started elsewhere leaves the row showing its key.
                bool listening = CoopKeybinds.IsListening && CoopKeybinds.ActiveIndex == i
                    && CoopKeybinds.ActiveSource == KeyCaptureSource.CoopWindow;
                GUILayout.BeginHorizontal();
                GUILayout.Label(entries[i].Label + ": " + (listening ? "(press key)" : _keyLabels[i])
                    + (_keyConflicts[i].Length > 0 ? "  " + _keyConflicts[i] : ""));
                if (GUILayout.Button(listening ? "Cancel " + entries[i].Label : "Set " + entries[i].Label))
                {
                    if (listening) CoopKeybinds.CancelCapture(KeyCaptureSource.CoopWindow);
                    else CoopKeybinds.BeginCapture(i, KeyCaptureSource.CoopWindow);
                }
                GUILayout.EndHorizontal();
            }
        }
    }
}
