using System;
using System.Collections.Generic;
using LiteNetLib;
using SailwindCoop.Avatar;
using SailwindCoop.Net;
using SailwindCoop.Sync;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SailwindCoop.Runtime
{
    /// <summary>
    /// The one object that runs co-op: it creates, ticks and clears every co-op part.
    /// </summary>
    public sealed class CoopBehaviour : MonoBehaviour
    {
        /// <summary>How often and how far apart an unexpected disconnect is retried.</summary>
        private const int ReconnectAttempts = 5;
        private const float ReconnectDelaySeconds = 5f;

        public static CoopBehaviour Instance { get; private set; }

        public CoopNet Net { get; private set; }
        internal CoopMenuUI Window { get; private set; }
        /// <summary>The co-op pages in the game's own menu: the title's Co-op entry, the pause page, co-op settings.</summary>
        internal GameMenuUI GameMenu { get; private set; }
        internal AutoReconnectController Reconnect { get; } = new AutoReconnectController();
        internal WorldTransfer Transfer { get; private set; }
        internal ModSync Mods { get; private set; }
        internal PlayerSync Players { get; private set; }
        /// <summary>Each member's belt, worn on its avatar.</summary>
        internal BeltSync Belts { get; private set; }
        /// <summary>Each member's look from the character studio, worn by its avatar.</summary>
        internal AvatarLookSync Looks { get; private set; }
        internal DiceSync Dice { get; } = new DiceSync();
        internal VoiceSync Voice { get; private set; }
        internal ItemSync Items { get; private set; }
        internal WalletSync Wallet { get; private set; }
        /// <summary>Money handed from one player to another on the offer key.</summary>
        internal MoneyOfferSync Offers { get; private set; }
        /// <summary>The missions: the host's boards and journal, a guest's accepts, deliveries and rewards asked of the host.</summary>
        internal MissionSync Missions { get; private set; }
        /// <summary>The shared island markets (with Economy Overhaul or a trade book's bulk trades).</summary>
        internal MarketSync Markets { get; private set; }
        /// <summary>Economy Overhaul's financed cargo: locked for a guest as on the host.</summary>
        internal FinancedCargoSync Financed { get; private set; }
        /// <summary>Economy Overhaul's trade office: the host's, on every guest.</summary>
        internal OfficeStateSync Office { get; private set; }
        /// <summary>The players' action sounds: this player's go out, the others' play at their avatars.</summary>
        internal PlayerActionSoundSync PlayerSounds { get; private set; }
        /// <summary>Pushes on hulls: a guest's oar strokes, played back by the host.</summary>
        internal DeckForceSync DeckForces { get; private set; }
        /// <summary>The bilge pumps' cranks: everyone's strokes turn every handle, the host's hull drains.</summary>
        internal BilgePumpSync BilgePumps { get; private set; }
        /// <summary>A guest's actions on a hull, done in the host's world too.</summary>
        internal BoatDamageSync BoatDamages { get; private set; }
        /// <summary>The sails' damage: the host's, with a guest's mends shown until the host takes them.</summary>
        internal SailDamageSync Sails { get; private set; }
        /// <summary>The shops' stock: a good taken on one side leaves its bin on the others.</summary>
        internal ShopSync Shops { get; private set; }
        /// <summary>The dogs for sale: the host sells them, a guest's purchase is asked of it and paid once.</summary>
        internal PetSync Pets { get; private set; }
        /// <summary>The boats' anchors: a guest's drop, throw and raise go to the host, whose anchors everyone's follow.</summary>
        internal AnchorSync Anchors { get; private set; }
        /// <summary>The boats' wheels, winches and trapdoors: a guest's input goes to the host, whose controls everyone's follow.</summary>
        internal BoatControlSync Controls { get; private set; }
        /// <summary>The shared sleep: the host's clock rules the time of day and the sleep's pace.</summary>
        internal SleepSync Sleep { get; private set; }
        /// <summary>The boats' refits at the shipyard: the host's, on every guest; a guest's, asked of the host.</summary>
        internal ShipyardSync Refits { get; private set; }
        internal BoatTeleport Teleport { get; } = new BoatTeleport();
        /// <summary>Knocks the local player down when a fast loose item hits them; Space gets them up.</summary>
        internal PlayerKnockdown Knockdown { get; private set; }
        /// <summary>Sitting and leaning on the sit and lean keys.</summary>
        internal PlayerSit Sit { get; } = new PlayerSit();
        /// <summary>Catches a thrown item in mid-air on the grab press, a crewmate's throw or the player's own.</summary>
        internal ItemCatchSync ItemCatch { get; private set; }
        /// <summary>The forage spots: a take on one machine empties the spot on all.</summary>
        internal ForageSync Forage { get; private set; }
        /// <summary>Climate's pressure cells and systems: the host's, on every guest.</summary>
        internal ClimateCompat Climate { get; private set; }
        /// <summary>Better Storm's nine storms, driven by the host's through <see cref="Storms"/>.</summary>
        internal BetterStormCompat BetterStorm { get; private set; }
        /// <summary>The storms: the host's, on every guest.</summary>
        internal StormSync Storms { get; private set; }
        /// <summary>The world pause: while a guest loads and settles, and the players' own pause.</summary>
        internal JoinPause Pause { get; } = new JoinPause();
        /// <summary>
        /// How long the world stays stopped after a guest has loaded it, while the world's state
        /// sent on its load (SendWorldBaseline) reaches it, so play goes on from the same world.
        /// </summary>
        private const float SettleSeconds = 1f;
        /// <summary>The world pause's hold on the local player: it takes control while the world is paused.</summary>
        internal HostPause HostPause { get; private set; }
        /// <summary>Guest: the revision of the host's pause state applied last.</summary>
        private uint _hostPauseRevision;
        /// <summary>Host: the guests loading the world, each holding the world pause.</summary>
        private readonly HashSet<uint> _loadingGuests = new HashSet<uint>();
        /// <summary>The members of the roster as it was last, so that those who leave it are forgotten.</summary>
        private HashSet<uint> _members = new HashSet<uint>();

        /// <summary>The character studio, made the first time it opens.</summary>
        private AvatarSelectUI _avatarMenu;

        /// <summary>The host being joined, or the one joined last.</summary>
        private JoinTarget _target;
        private bool _wasJoining;
        private bool _wasJoined;

        /// <summary>The game is going back to the title from a world.</summary>
        public bool LeavingWorld { get; private set; }
        /// <summary>The player's own world is being saved before a join takes the game out of it.</summary>
        public bool SavingBeforeJoin { get; private set; }

        /// <summary>A join asked for while a world is played, waiting for the player to confirm it.</summary>
        private JoinTarget _pendingJoin;
        /// <summary>A confirmed join, started once the game is back at the title.</summary>
        private JoinTarget _joinAtTitle;

        public bool HasPendingWorldJoin => _pendingJoin != null;
        /// <summary>A confirmed join is under way: leaving the world, connecting or loading the host's.</summary>
        internal bool JoinConfirmed => _joinAtTitle != null;
        /// <summary>The world played now is a copy of a host's world, not one of the player's own.</summary>
        internal bool PlayingHostCopy => GameState.playing && WorldTransfer.IsHostCopy(SaveLoadManager.instance.currentSlot);
        /// <summary>The player's own world is in the co-op save slot, which the host's world will replace.</summary>
        public bool PendingJoinReplacesOwnSave => GameState.playing && !PlayingHostCopy
            && SaveLoadManager.instance.currentSlot == CoopSettingsLogic.ClampSaveSlot(Plugin.Cfg.CoopSaveSlot.Value);
        public bool CoopMenuOpen => Window.Visible;
        public bool AvatarMenuOpen => _avatarMenu != null && _avatarMenu.Visible;
        /// <summary>A text field of the character studio has the keyboard.</summary>
        public bool AvatarTypingText => _avatarMenu != null && _avatarMenu.IsTypingText;
        /// <summary>The character studio took this frame's Esc; the menus under it leave it alone.</summary>
        public bool AvatarConsumedEscapeThisFrame { get; private set; }
        /// <summary>A co-op window is over the game and takes the keyboard.</summary>
        public bool ModalOverlayOpen => CoopMenuOpen || AvatarMenuOpen;
        public bool ClientJoined => Net.Role == Role.Client && Net.State == LinkState.Connected;
        /// <summary>A shared world is being played: the host's, or a guest's copy that it has loaded.</summary>
        public bool PlayingCoop => GameState.playing && !GameState.currentlyLoading && Net.State == LinkState.Connected
            && (Net.Role == Role.Host || (Net.Role == Role.Client && Net.IsMemberReady(Net.MyNetId)));

        /// <summary>How long a notice stays on screen.</summary>
        private const float NoticeSeconds = 6f;
        private string _notice = "";
        private float _noticeUntil;

        /// <summary>Tells the player something that happened to the session, on screen for a few seconds.</summary>
        public static void Notice(string text)
        {
            Plugin.Logger.LogInfo("[Notice] " + text);
            if (Instance == null) return;
            Instance._notice = text ?? "";
            Instance._noticeUntil = Time.unscaledTime + NoticeSeconds;
        }

        public string JoinDestination => (_pendingJoin ?? _target)?.Label ?? "";
        public string JoinProgress => Net.Role == Role.Client && Net.State == LinkState.Connecting
            ? "Connecting to " + JoinDestination
            : Transfer.Progress;

        private void Awake()
        {
            Instance = this;
            Net = new CoopNet(Plugin.Cfg, Plugin.Logger);
            Transfer = new WorldTransfer(Net);
            Mods = new ModSync(Net, Transfer);
            // A guest plays in the host's world, which the host sends once their mods are checked.
            Net.OnPeerJoined += Mods.SendList;
            Window = new CoopMenuUI(this);
            Players = new PlayerSync(Net);
            Net.On<PlayerPoseMsg>(Players.Receive);
            Belts = new BeltSync(Net, Players);
            Net.On<BeltStateMsg>(Belts.Receive);
            Looks = new AvatarLookSync(Net, Players);
            Net.On<AvatarChangeMsg>(Looks.Receive);
            // Sends the pose, places the belts and the voices after everything else has moved.
            gameObject.AddComponent<AvatarSnapshotSender>().Owner = this;
            Voice = new VoiceSync(Net, Players);
            Net.On<VoiceDataMsg>(Voice.OnRemoteVoice);
            Items = new ItemSync(Net);
            Net.On<ItemStateMsg>(Items.Receive);
            Net.On<ItemPoseMsg>(Items.ReceivePose);
            Net.On<ItemOperationRequestMsg>(Items.ReceiveOperation);
            Net.On<ItemOperationResultMsg>(Items.ReceiveOperationResult);
            Net.On<FishCatchMsg>(Items.ReceiveMade);
            Wallet = new WalletSync(Net);
            Net.On<WalletStateMsg>(Wallet.Receive);
            Offers = new MoneyOfferSync(Net, Players, Wallet);
            Net.On<MoneyOfferMsg>(Offers.ReceiveOffer);
            Net.On<MoneyTransferMsg>(Offers.ReceiveTransfer);
            Net.On<WalletDeltaMsg>(Wallet.ReceiveDelta);
            Missions = new MissionSync(Net);
            Net.On<MissionAcceptMsg>(Missions.OnAccept);
            Net.On<MissionAbandonMsg>(Missions.OnAbandon);
            Net.On<MissionJournalMsg>(Missions.OnJournal);
            Net.On<MissionDeliverMsg>(Missions.OnDeliver);
            Net.On<MissionDeliverResultMsg>(Missions.OnDeliverResult);
            Net.On<MissionRewardMsg>(Missions.OnReward);
            Net.On<PostalBoardRequestMsg>(Missions.OnBoardRequest);
            Net.On<PostalBoardMsg>(Missions.OnBoard);
            Net.On<TradePurchaseMsg>(Items.ReceiveTrade);
            Net.On<TradeSaleReceiptMsg>(Items.ReceiveTradeReceipt);
            Markets = new MarketSync(Net);
            Net.On<EconomyStateMsg>((msg, peer) => Markets.OnEconomyState(msg));
            Net.On<EconomyDeltaMsg>(Markets.OnEconomyDelta);
            Financed = new FinancedCargoSync(Net);
            Net.On<FinancedCargoMsg>((msg, peer) => Financed.Receive(msg));
            Office = new OfficeStateSync(Net);
            Net.On<OfficeStateMsg>((msg, peer) => Office.Receive(msg));
            // A guest that has loaded the world gets the host's state of it.
            Net.On<ClientWorldLoadedMsg>((msg, peer) => { if (msg.Ok) SendWorldBaseline(peer); });
            PlayerSounds = new PlayerActionSoundSync(Net);
            Net.On<PlayerSoundMsg>(PlayerSounds.OnMessage);
            DeckForces = new DeckForceSync(Net);
            Net.On<DeckForceRequest>(DeckForces.Receive);
            Net.On<OarStrokeMsg>(DeckForces.Receive);
            // The host shows the stroke's wake at the rower's avatar.
            Net.On<OarStrokeMsg>((msg, peer) => Players.NotifyOarStroke(Net.PlayerNetIdForPeer(peer)));
            BilgePumps = new BilgePumpSync(Net);
            Net.On<PumpStrokeMsg>(BilgePumps.Receive);
            BoatDamages = new BoatDamageSync(Net);
            Net.On<DamageRequestMsg>(BoatDamages.Receive);
            Sails = new SailDamageSync(Net);
            Net.On<SailDamageMsg>(Sails.Receive);
            Shops = new ShopSync(Net);
            Net.On<ShopTakenMsg>(Shops.OnShopTaken);
            Pets = new PetSync(Net);
            Net.On<PetRequestMsg>(Pets.OnRequest);
            Net.On<PetStateMsg>(Pets.OnState);
            Anchors = new AnchorSync(Net);
            Net.On<AnchorRequestMsg>(Anchors.Receive);
            Net.On<AnchorStateMsg>(Anchors.Receive);
            Controls = new BoatControlSync(Net);
            Net.On<SteerRequestMsg>(Controls.Receive);
            Net.On<WheelLockRequestMsg>(Controls.Receive);
            Net.On<ControlRequestMsg>(Controls.Receive);
            Net.On<ControlEventMsg>(Controls.Receive);
            Net.On<ControlStateMsg>(Controls.Receive);
            Sleep = new SleepSync(Net);
            Net.On<EnvStateMsg>(Sleep.ReceiveClock);
            // The host's day, which a guest's crew is paid to.
            Net.On<EnvStateMsg>((msg, peer) => { if (Net.IsHostPeer(peer)) VirtualCrewCompat.ObserveHostDay(msg.Day); });
            Net.On<SleepStateMsg>(Sleep.ReceiveCycle);
            Knockdown = new PlayerKnockdown(Net);
            ItemCatch = new ItemCatchSync(Net);
            Forage = new ForageSync(Net);
            Net.On<ForageTakenMsg>(Forage.OnForageTaken);
            Net.On<HookAttachmentMsg>(HooksHangMoreCompat.OnRemoteAttachment);
            Net.On<ClotheslineRequestMsg>(ClotheslineCompat.OnRequest);
            Net.On<ClotheslineStateMsg>((msg, peer) => ClotheslineCompat.OnState(msg));
            Net.On<CrewNoteMsg>(CrewMusic.Receive);
            Net.On<VittlesPourRequestMsg>(BetterStovesCompat.OnVittlesPour);
            Net.On<SoupMugStateMsg>(BetterStovesCompat.OnRemote);
            Net.On<OvenDoorRequestMsg>(BetterStovesDoorCompat.OnRequest);
            Net.On<VittlesActionMsg>(VittlesCompat.OnAction);
            // The host's refusal of this player's action, shown to the player.
            Net.On<GameplayNoticeMsg>((msg, peer) => { if (Net.IsHostPeer(peer)) Notice(msg.Detail); });
            Net.On<AlarmClockStateMsg>(AlarmClockCompat.OnRemote);
            Net.On<EconomicEventsStateMsg>(EconomicEventsCompat.OnRemote);
            Net.On<ResyncRequestMsg>(OnResyncRequest);
            Climate = new ClimateCompat(Net);
            Net.On<ClimateStateMsg>((msg, peer) => Climate.Receive(msg));
            BetterStorm = new BetterStormCompat(Net);
            Storms = new StormSync(Net, BetterStorm);
            Net.On<StormStateMsg>(Storms.Receive);
            Net.On<SailPaintMsg>(SailCustomizationCompat.Receive);
            Net.On<ThrowingHookPullMsg>(ThrowingHooksCompat.OnPull);
            Net.On<SeaLifeMsg>((msg, peer) => SeaLifeCompat.Receive(msg));
            Net.On<KeepsakeStateMsg>(SailorsKeepsakesCompat.OnRemote);
            Net.On<BetterPortsDockMsg>(BetterPortsDockSync.OnRemote);
            Refits = new ShipyardSync(Net);
            Net.On<RefitRequestMsg>(Refits.Receive);
            Net.On<RefitStateMsg>(Refits.Receive);
            HostPause = new HostPause(Pause);
            // The host's world stops while a guest loads it, so nothing moves under the copy.
            Transfer.Sending += peer => HoldForLoad(Net.PlayerNetIdForPeer(peer));
            Net.On<ClientWorldLoadedMsg>((msg, peer) =>
            {
                // Settling first, so the world does not run between the load and the settle.
                if (msg.Ok) Pause.HoldToSettle(SettleSeconds);
                ReleaseLoad(Net.PlayerNetIdForPeer(peer));
            });
            Net.OnRosterChanged += ForgetLeftMembers;
            Pause.Changed += SendPauseState;
            Net.On<PauseStateMsg>(OnPauseState);
            Net.On<PauseRequestMsg>(OnPauseRequest);
            GameMenu = new GameMenuUI(this, Window);
        }

        private void Start()
        {
            // The other mods' co-op parts this game has, announced as it connects; by now every
            // plug-in has loaded.
            if (EconomyOverhaulCompat.Present) Net.ModFeatures |= ModFeatures.EconomyOverhaul;
            if (EconomyOverhaulCompat.MarketsOn) Net.ModFeatures |= ModFeatures.SharedMarkets;
            if (MissionReworkCompat.Ready) Net.ModFeatures |= ModFeatures.MissionRework;
            if (HooksHangMoreCompat.SyncEnabled) Net.ModFeatures |= ModFeatures.HooksHangMore;
            if (ClotheslineCompat.Ready) Net.ModFeatures |= ModFeatures.Clothesline;
            Net.ModFeatures |= BetterStovesCompat.Feature;
            // A guest's Vittles actions go to a host that has Vittles, with or without Better Stoves.
            if (VittlesCompat.Ready) Net.ModFeatures |= ModFeatures.VittlesSoup;
            if (AlarmClockCompat.Ready) Net.ModFeatures |= ModFeatures.AlarmClock;
            if (EconomicEventsCompat.Ready) Net.ModFeatures |= ModFeatures.EconomicEvents;
            if (ClimateCompat.Ready) Net.ModFeatures |= ModFeatures.Climate;
            if (SailCustomizationCompat.Ready) Net.ModFeatures |= ModFeatures.SailCustomization;
            if (ThrowingHooksCompat.Ready) Net.ModFeatures |= ModFeatures.ThrowingHooks;
            if (VirtualCrewCompat.IsInstalled) Net.ModFeatures |= ModFeatures.VirtualCrewTrade;
            if (SeaLifeCompat.Enabled) Net.ModFeatures |= ModFeatures.SeaLife;
            if (SailorsKeepsakesCompat.SyncEnabled) Net.ModFeatures |= ModFeatures.SailorsKeepsakes;
            // The world content mods this game has (the gaff sail pack, Better Ports' dry docks).
            Net.ModFeatures |= WorldContentCompat.Features;
            // A game started from a friend's Steam invite joins that friend.
            ulong host = SteamJoinLink.Parse(Environment.GetCommandLineArgs());
            if (host != 0) Join(new JoinTarget(JoinTransport.Steam, host.ToString(), 0, Plugin.Cfg.PlayerName.Value, ""));
        }

        private void Update()
        {
            // Before gameplay reads input, so a key that ends a capture is not also played.
            CoopKeybinds.Tick();
            // The studio lets go of a focused field on Esc before anything else reads the key.
            AvatarConsumedEscapeThisFrame = AvatarMenuOpen && !Window.Visible && Input.GetKeyDown(KeyCode.Escape);
            if (AvatarConsumedEscapeThisFrame) _avatarMenu.HandleEscapeKey();
            if (!CoopKeybinds.SuppressGameplayInput)
            {
                if (Input.GetKeyDown(Plugin.Cfg.MenuKey.Value)) Window.Toggle();
                else if (Window.Visible && Input.GetKeyDown(KeyCode.Escape)) Window.Hide();
            }
            if (LeavingWorld && !GameState.playing && FindObjectOfType<StartMenu>() != null)
            {
                LeavingWorld = false;
                if (_joinAtTitle != null) Join(_joinAtTitle);
            }
            float now = Time.unscaledTime;
            Net.Poll(now);
            Transfer.Tick();
            FollowLink(now);
            if (Reconnect.Tick(now, out JoinTarget retry)) Join(retry);
            // After the poll, so poses received this frame are played; it also clears the
            // avatars once the session or the world ends.
            Players.Tick(Voice);
            Belts.Tick();
            Looks.Tick();
            Dice.Tick(PlayingCoop);
            // After the poll, so the states a guest received this frame are on its items.
            Items.Tick();
            Wallet.Tick();
            Offers.Tick(PlayingCoop, !ModalOverlayOpen && !CoopKeybinds.SuppressGameplayInput);
            // Once the session is over, the host's journal keeps only its own missions.
            if (Net.Role == Role.None) Missions.Clear();
            else Missions.Tick();
            // Once the session is over, the markets' mirror ends and no cargo trade stays captured.
            if (Net.Role == Role.None)
            {
                Markets.Clear();
                CargoTradeCapture.Reset();
            }
            else Markets.Tick();
            if (Net.Role == Role.None)
            {
                Financed.Clear();
                Office.Clear();
            }
            else
            {
                Financed.Tick();
                Office.Tick();
            }
            Sleep.Tick();
            // Once the session is over, the sounds' edges, throttles and hook state start afresh.
            if (Net.Role == Role.None) PlayerSounds.Clear();
            else PlayerSounds.Tick();
            Teleport.Tick();
            if (Net.Role == Role.None) BilgePumps.Clear();
            else BilgePumps.Tick(Time.deltaTime);
            if (Net.Role == Role.None) Sails.Clear();
            else Sails.Tick();
            if (Net.Role == Role.None) Pets.Clear();
            else Pets.Tick();
            // Once the session is over, takes kept for a load and removals still to come are dropped.
            if (Net.Role == Role.None) Forage.Clear();
            if (Net.Role == Role.None) HooksHangMoreCompat.Reset();
            else HooksHangMoreCompat.Tick();
            if (Net.Role == Role.None) ClotheslineCompat.Reset();
            else ClotheslineCompat.Tick();
            if (Net.Role == Role.None) CrewMusic.Clear();
            else CrewMusic.Tick();
            if (Net.Role == Role.None) BetterTablesCompat.Reset();
            if (Net.Role == Role.None) BetterStovesCompat.Reset();
            else BetterStovesCompat.Tick();
            if (Net.Role == Role.None) VittlesCompat.Reset();
            else VittlesCompat.Tick(Time.deltaTime);
            if (Net.Role == Role.None) HangingHammocksCompat.Clear();
            if (Net.Role == Role.None) EconomicEventsCompat.Reset();
            else EconomicEventsCompat.Tick();
            if (Net.Role == Role.None) Climate.Clear();
            else Climate.Tick();
            // Once the session is over, Better Storm's storms go back to this game's own settings.
            if (Net.Role == Role.None)
            {
                Storms.Clear();
                BetterStorm.Clear();
            }
            else Storms.Tick();
            if (Net.Role == Role.None) SailCustomizationCompat.Reset();
            else SailCustomizationCompat.Tick();
            // Once the session is over, the guests' ropes are dropped and this player's lets go.
            if (Net.Role == Role.None) ThrowingHooksCompat.Reset();
            else ThrowingHooksCompat.Tick();
            // Once the session is over, the player's own crew is back.
            if (Net.Role == Role.None) VirtualCrewCompat.Reset();
            else VirtualCrewCompat.Tick();
            if (Net.Role == Role.None) SeaLifeCompat.Reset();
            else SeaLifeCompat.Tick();
            if (Net.Role == Role.None) SailorsKeepsakesCompat.Reset();
            if (Net.Role == Role.None) BetterPortsDockSync.Reset();
            else BetterPortsDockSync.Tick();
            if (Net.Role == Role.None) Refits.Clear();
            else Refits.Tick();
            // After the poll, so the host's anchors and controls received this frame are shown.
            if (Net.Role == Role.None)
            {
                Anchors.Clear();
                Controls.Clear();
            }
            else
            {
                Anchors.Tick();
                Controls.Tick();
            }
            // Before the knockdown, so an item caught this frame does not also knock the player down.
            if (Net.Role == Role.None) ItemCatch.Clear();
            else ItemCatch.Tick();
            // Once the session is over, a player still down stands up and the camera is let go.
            if (Net.Role == Role.None) Knockdown.Clear();
            else Knockdown.Tick();
            // After the knockdown, which a seated player stands up from.
            if (Net.Role == Role.None && Sit.Sitting) Sit.Clear();
            else Sit.Tick();
            // The world pause belongs to a session; without one the world runs as the game has it.
            if (Net.Role == Role.None && (Pause.Active || _loadingGuests.Count > 0))
            {
                Pause.Clear();
                _loadingGuests.Clear();
                HostPause.Clear();
            }
            GameMenu.Tick();
            Pause.Tick();
            HostPause.Tick();
            // Push-to-talk is not read while a co-op window or a key capture has the keyboard.
            // Outside a session the microphone test plays back on its own.
            bool pushToTalk = !ModalOverlayOpen && !CoopKeybinds.SuppressGameplayInput;
            if (Net.Role == Role.None && Voice.MicTestActive) Voice.TickIdlePreview(pushToTalk);
            else Voice.Tick(pushToTalk);
            Window.Tick();
        }

        private void FixedUpdate()
        {
            DeckForces.FixedTick(Time.fixedDeltaTime);
            // The host pulls the items on its guests' ropes, each physics step.
            ThrowingHooksCompat.HostFixedUpdate();
        }

        private void LateUpdate()
        {
            // After the avatars' pose, before AvatarSnapshotSender places the belts and voices.
            Players.LateTick();
            _avatarMenu?.TickLate(Time.unscaledTime);
        }

        private void OnGUI()
        {
            if (_notice.Length > 0 && Time.unscaledTime < _noticeUntil)
            {
                GUILayout.BeginArea(new Rect(Screen.width / 2f - 300f, 40f, 600f, 60f));
                GUILayout.Label(_notice);
                GUILayout.EndArea();
            }
            // The co-op window draws last, on top of the studio.
            _avatarMenu?.Draw();
            Window.OnGUI();
        }

        private void OnApplicationQuit()
        {
            Net.Stop("The game was closed");
        }

        private void OnDestroy()
        {
            _avatarMenu?.Dispose();
            Voice.Dispose();
            if (Instance == this) Instance = null;
        }

        public void ToggleAvatarMenu()
        {
            if (AvatarMenuOpen)
            {
                CloseAvatarMenu();
                return;
            }
            if (_avatarMenu == null) _avatarMenu = new AvatarSelectUI(AvatarCatalog.CurrentSelection, Looks.ResolvePreview);
            _avatarMenu.Open();
        }

        public void CloseAvatarMenu() => _avatarMenu?.Close();

        /// <summary>The shared world is stopped, for everyone in the session.</summary>
        public bool WorldGameplayPaused => Pause.Active;
        /// <summary>Any player in a shared world may stop it for everyone, except while a guest loads.</summary>
        public bool CanUseWorldPause => PlayingCoop && !Pause.Technical;
        public string WorldPauseLabel => WorldGameplayPaused ? "Resume world" : "Pause world";

        /// <summary>The host stops or resumes the world; a guest asks the host to.</summary>
        public void ToggleWorldPause()
        {
            if (!CanUseWorldPause) return;
            if (Net.Role == Role.Host) Pause.SetManual(!Pause.Manual);
            else Net.Broadcast(new PauseRequestMsg { Paused = !WorldGameplayPaused }, DeliveryMethod.ReliableOrdered);
        }

        private void HoldForLoad(uint guest)
        {
            _loadingGuests.Add(guest);
            Pause.Hold(guest);
        }

        private void ReleaseLoad(uint guest)
        {
            _loadingGuests.Remove(guest);
            Pause.Release(guest);
        }

        private void SendPauseState()
        {
            if (Net.Role != Role.Host) return;
            float scale = Pause.Active ? 0f : Time.timeScale;
            Net.Broadcast(new PauseStateMsg { Revision = Pause.Revision, Reasons = Pause.Reasons, HostTimeScale = scale },
                DeliveryMethod.ReliableOrdered);
        }

        /// <summary>Guest: the world stops and goes on with the host's.</summary>
        private void OnPauseState(PauseStateMsg msg, NetPeer peer)
        {
            if (!Net.IsHostPeer(peer) || msg.Revision <= _hostPauseRevision) return;
            _hostPauseRevision = msg.Revision;
            bool paused = msg.Reasons != WorldPauseReason.None;
            // The host's time scale, which comes while this world is still paused, is the one it resumes to.
            if (!paused) Pause.SetResumeTimeScale(msg.HostTimeScale);
            Pause.SetManual(paused);
            // A world already stopped as the pause began is not the pause's to start: it follows the host's too.
            if (!paused && Time.timeScale == 0f) Time.timeScale = msg.HostTimeScale;
        }

        /// <summary>Host: a ready guest asked to stop or resume the world.</summary>
        private void OnPauseRequest(PauseRequestMsg msg, NetPeer peer)
        {
            if (Net.Role == Role.Host && Net.IsMemberReady(Net.PlayerNetIdForPeer(peer)) && !Pause.Technical)
                Pause.SetManual(msg.Paused);
        }

        /// <summary>
        /// The members the roster lost since it last changed: a guest that leaves while it loads
        /// holds the world no longer, and what the other mods' parts keep for each (crew music's
        /// notes, pours and Vittles actions waiting, a report of being in the dry dock) is dropped.
        /// </summary>
        private void ForgetLeftMembers()
        {
            var present = new HashSet<uint>();
            foreach (SessionMemberInfo member in Net.RosterSnapshot) present.Add(member.NetId);
            foreach (uint guest in new List<uint>(_loadingGuests))
                if (!present.Contains(guest)) ReleaseLoad(guest);
            _members.ExceptWith(present);
            foreach (uint actor in _members)
            {
                CrewMusic.ClearRemoteActor(actor);
                BetterStovesCompat.ForgetActor(actor);
                VittlesCompat.ForgetActor(actor);
                BetterPortsDockSync.ClearRemoteActor(actor);
            }
            _members = present;
        }

        /// <summary>Host: a ready guest lost track of the world's state and gets what a guest gets once it has loaded the world.</summary>
        private void OnResyncRequest(ResyncRequestMsg msg, NetPeer peer)
        {
            if (Net.Role != Role.Host || msg.Domain != ResyncDomain.World || !Net.IsMemberReady(Net.PlayerNetIdForPeer(peer))) return;
            SendWorldBaseline(peer);
        }

        /// <summary>
        /// The host's state of the world that the save does not carry, to a guest in it: financed
        /// cargo, the trade office, hook attachments, clotheslines, soup mugs, alarms, economic
        /// events, the pressure state, sail paint (then the baseline's end), wildlife, the
        /// keepsakes' racks, stands and lit incense, and whether Better Ports' dry dock is shut.
        /// </summary>
        private void SendWorldBaseline(NetPeer peer)
        {
            Financed.SendBaseline(peer);
            Office.SendBaseline(peer);
            HooksHangMoreCompat.ResyncTo(peer);
            ClotheslineCompat.ResyncTo(peer);
            BetterStovesCompat.ResyncTo(peer);
            AlarmClockCompat.ResyncTo(peer);
            EconomicEventsCompat.ResyncTo(peer);
            Climate.Resync();
            SailCustomizationCompat.ResyncTo(peer);
            SeaLifeCompat.ResyncTo(peer);
            SailorsKeepsakesCompat.ResyncTo(peer);
            BetterPortsDockSync.ResyncTo(peer);
        }

        internal void Join(JoinTarget target)
        {
            _target = target;
            _joinAtTitle = null;
            _wasJoined = false;
            bool started = target.Transport == JoinTransport.Steam
                ? ulong.TryParse(target.Address, out ulong host) && Net.JoinSteam(host)
                : Net.Join(target.Address, target.Port);
            _wasJoining = true;
            if (!started) FollowLink(Time.unscaledTime);
        }

        /// <summary>
        /// A join from inside a world takes the game out of it, so the player confirms it first;
        /// from the title it starts at once.
        /// </summary>
        internal void RequestJoin(JoinTarget target)
        {
            if (GameState.playing && Net.Role == Role.None) _pendingJoin = target;
            else Join(target);
        }

        /// <summary>Saves the player's own world (a host's copy is only left), goes to the title and joins from there.</summary>
        internal void ConfirmWorldJoin()
        {
            if (_pendingJoin == null) return;
            _joinAtTitle = _pendingJoin;
            _pendingJoin = null;
            _target = _joinAtTitle;
            if (!PlayingHostCopy)
            {
                SavingBeforeJoin = true;
                try
                {
                    SaveLoadManager.instance.SaveGame();
                }
                finally
                {
                    SavingBeforeJoin = false;
                }
            }
            LeavingWorld = true;
            SceneManager.LoadScene(0);
        }

        public void CancelWorldJoin() => _pendingJoin = null;

        public void RetryJoin()
        {
            if (_target != null) Join(_target);
        }

        public void DismissJoinFailure() => Window.DismissJoinFailure();
        public void CancelReconnect() => Reconnect.Cancel();
        public void TriggerReconnectNow() => Reconnect.TriggerNow(Time.unscaledTime);

        /// <summary>
        /// The host's world was only a copy to play in: when the session ends the game goes back to
        /// the title, and the player's own saves stay as they were.
        /// </summary>
        private void LeaveHostWorld()
        {
            Mods.Clear();
            Pause.Clear();
            HostPause.Clear();
            _hostPauseRevision = 0;
            if (Transfer.HoldsHostWorld)
            {
                LeavingWorld = true;
                SceneManager.LoadScene(0);
            }
            Transfer.Clear();
        }

        /// <summary>The host player's name from the roster, else what the join was aimed at.</summary>
        private string HostName()
        {
            foreach (SessionMemberInfo member in Net.RosterSnapshot)
                if (member.IsHost && !string.IsNullOrEmpty(member.Name)) return member.Name;
            return _target.HostName;
        }

        /// <summary>Follows the link to the host: a join that made it, failed, or a session that was lost.</summary>
        private void FollowLink(double now)
        {
            bool joined = Net.Role == Role.Client && Net.State == LinkState.Connected && Net.MyNetId != 0;
            if (joined && !_wasJoined)
            {
                _wasJoining = false;
                Reconnect.Cancel();
                Window.RecordJoined(_target, HostName());
            }
            else if (_wasJoining && Net.Role == Role.None)
            {
                _wasJoining = false;
                LeaveHostWorld();
                if (!Reconnect.Active || !Reconnect.OnAttemptFailed(now)) Window.ShowJoinFailure(_target, Net.JoinFailure);
            }
            else if (_wasJoined && Net.Role == Role.None)
            {
                LeaveHostWorld();
                // A stop from this side leaves no error behind; the host's stop or a lost link does.
                bool userLeft = Net.LastError.Length == 0;
                if (AutoReconnectController.ShouldAutoReconnect(Plugin.Cfg.AutoReconnect.Value, true, userLeft,
                        Net.Rejected, Net.LastDisconnectReason, Net.LastError))
                    Reconnect.Arm(_target, ReconnectAttempts, ReconnectDelaySeconds, now);
                else if (!userLeft)
                    Window.ShowJoinFailure(_target, Net.LastDisconnectReason.Length > 0 ? Net.LastDisconnectReason : "The connection was lost");
                else if (Transfer.Problem.Length > 0)
                    Window.ShowJoinFailure(_target, Transfer.Problem);
            }
            _wasJoined = joined;
        }
    }
}
