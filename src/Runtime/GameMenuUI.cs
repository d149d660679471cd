/*
 * Adds co-op pages to the game's StartMenu: a pause page shown in place of the game's in-session
 * settings menu, a Co-op page used on the title screen and in a running world, and a Co-op button
 * on the start page. Apply patches StartMenu and GameInput so that menu-key presses, the menu
 * opening and closing, and Back or Resume clicks all reach the GameMenuUI found through
 * CoopBehaviour.Instance.GameMenu, and so that movement input is swallowed while a menu holds it.
 * Each Tick binds to the StartMenu by polling every half second and builds the pages by cloning
 * the game's recovery page and buttons. It then closes any page the game state no longer allows
 * and rebuilds row labels on a 0.2 s timer. Which page shows is decided by _place, _pauseOpen and
 * the GameCoopSettingsUI page together, and row contents come from CoopMenuUI view state. An
 * exception in Tick tears the pages down for a rebuild, and the third one switches the co-op page
 * off.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using SailwindCoop.Net;
using UnityEngine;

namespace SailwindCoop.Runtime
{
    // The Co-op entry points, inside the game's own menu. Esc mid-session opens the game's pause
    // menu with small co-op buttons; the full co-op window remains on CoopKeybinds.MenuKey.
    internal sealed class GameMenuUI
    {
        /// <summary>
        /// Read by IsMenuAnimating through reflection; when StartMenu has no such field this is
        /// null and the menu is treated as never animating.
        /// </summary>
        private static readonly FieldInfo AnimsPlaying = AccessTools.Field(typeof(StartMenu), "animsPlaying");
        /// <summary>
        /// Invoked by RefreshWorldMenu after each StartMenu.LateUpdate while the world menu is
        /// open; the null-conditional call skips it when the method is absent.
        /// </summary>
        private static readonly MethodInfo MoveToPlayer = AccessTools.Method(typeof(StartMenu), "MoveMenuToPlayer");

        /// <summary>
        /// Which Co-op page is open: Title on the title screen, World during a session. The pause
        /// page is tracked apart from this, in _pauseOpen, and the settings page in _settings.Open.
        /// </summary>
        private enum Place
        {
            Closed,
            Title,
            World
        }

        /// <summary>
        /// Copy is the private material put on the renderers. BaseColor is the copy's colour when
        /// it was made, and UpdateScrollLighting recomputes the tint from it each time, so tints
        /// never build on one another.
        /// </summary>
        private struct ScrollMatEntry
        {
            internal Material Copy;
            internal Color BaseColor;
        }

        /// <summary>
        /// One row as Refresh or RefreshPausePage describes it. default(Entry) has a null Label,
        /// which Fill reads as "hide this row". Enabled false keeps the row visible but dimmed and
        /// unclickable.
        /// </summary>
        private struct Entry
        {
            internal string Label;
            internal Action Action;
            internal bool Enabled;

            internal Entry(string label, Action action, bool enabled = true)
            {
                Label = label;
                Action = action;
                Enabled = enabled;
            }
        }

        /// <summary>
        /// A cloned button: its root, the first CoopMenuButton and TextMesh under it, the label's
        /// starting colour (Fill restores it before dimming, so the alpha loss never compounds),
        /// and the action a click runs now.
        /// </summary>
        private sealed class Row
        {
            internal GameObject Root;
            internal CoopMenuButton Button;
            internal TextMesh Text;
            internal Color Color;
            internal Action Action;
        }

        /// <summary>
        /// Rows is the count of list rows on the Co-op page; PauseRows is the count of rows on the
        /// pause page.
        /// </summary>
        private const int Rows = 5;
        private const int PauseRows = 5;
        private const int BodyLines = 4;
        /// <summary>
        /// BodyWidth and BodyLines bound Wrap, RowWidth bounds Clip for row labels, and FieldLength
        /// caps the typed join field.
        /// </summary>
        private const int BodyWidth = 48;
        private const int RowWidth = 37;
        private const int FieldLength = 64;
        private const int MaxFailures = 3;
        /// <summary>
        /// Local positions inside the cloned recovery page: body text on top, rows stepping down
        /// from FirstRowY, then the primary button and Back at the bottom, all pushed FrontZ toward
        /// the camera.
        /// </summary>
        private const float BodyY = 1.25f;
        private const float FirstRowY = 0.82f;
        private const float RowStep = 0.255f;
        private const float PrimaryY = -0.48f;
        private const float BackY = -0.82f;
        private const float FrontZ = -0.1f;

        private readonly CoopBehaviour _coop;
        private readonly Action _togglePause;

        private readonly CoopMenuUI _window;
        private GameCoopSettingsUI _settings;
        private StartMenu _menu;
        private GameObject _kit;
        private GameObject _startUI;
        private GameObject _settingsUI;
        private GameObject _recoveryUI;
        private GameObject _confirmQuitUI;
        private readonly Row[] _rows = new Row[Rows];
        private readonly Row[] _pauseRows = new Row[PauseRows];
        /// <summary>
        /// -1 never equals a real row count, so the first RefreshPausePage always syncs physics.
        /// </summary>
        private int _lastPauseRowCount = -1;
        private GameObject _page;
        private GameObject _pausePage;
        private GameObject _titleEntry;
        private TextMesh _body;
        private TextMesh _pauseTitle;
        private TextMesh _pauseBody;
        private Row _primary;
        private Row _windowEntry;

        private Place _place;
        private bool _pauseOpen;
        private bool _quitOpenedFromPause;
        /// <summary>
        /// Unscaled time at which Tick next rebuilds the pause page; 0 makes it happen on the next
        /// Tick.
        /// </summary>
        private float _pauseRefreshAt;
        private bool _typing;
        /// <summary>
        /// Frame in which Escape ended typing. TakeMenuKey compares against it so that the same
        /// Escape press does not also close the Co-op page.
        /// </summary>
        private int _typingEndedFrame = -1;
        private bool _confirmEndSession;
        /// <summary>
        /// Set by ConfirmWorldJoin so that the Title page reopens once the player is back on the
        /// title screen. Tick clears it whenever a session or world is running normally.
        /// </summary>
        private bool _reopenTitle;
        /// <summary>
        /// _bindAt throttles the search for a StartMenu. _boundAt is when binding succeeded, and
        /// Tick waits a second after it before reopening the title page.
        /// </summary>
        private float _bindAt;
        private float _boundAt;
        private float _refreshAt;
        /// <summary>
        /// Once set, Tick does nothing and the game menu hooks fall through to the game. A failed
        /// Build or MaxFailures exceptions set it.
        /// </summary>
        private bool _broken;
        private bool _layoutWarned;
        /// <summary>
        /// True once physics was synced after the menu moved in the current stretch of open-menu
        /// frames, so RefreshWorldMenu afterwards syncs only when the menu actually moves.
        /// </summary>
        private bool _poseSyncedWhilePaused;
        /// <summary>
        /// Records that GameMenuPause reported an open world menu when the page opened; Tick then
        /// closes the page as soon as that report turns false.
        /// </summary>
        private bool _worldOpenedViaMenuPause;

        private int _failures;

        /// <summary>
        /// Keyed by the renderer's original shared material, so every renderer that used one
        /// original shares one copy. _lastScrollNight starts at -1, outside the 0..1 night range,
        /// so the first update always applies.
        /// </summary>
        private readonly Dictionary<Material, ScrollMatEntry> _scrollBgMats = new Dictionary<Material, ScrollMatEntry>();
        private float _lastScrollNight = -1f;

        public GameMenuUI(CoopBehaviour coop, CoopMenuUI window)
        {
            _coop = coop;
            _window = window;
            _togglePause = coop.ToggleWorldPause;
            // The settings page gets callbacks into this class: back to the Co-op page, teleport,
            // and registration of its own backgrounds for the day/night tint.
            _settings = new GameCoopSettingsUI(coop, window,
                ReturnFromSettingsToCoopPage, TeleportFromSettings, RegisterScrollBackground);
        }

        public bool Open { get { return _place != Place.Closed; } }

        /// <summary>
        /// True only while a world is playing and some menu page is up: the pause page, the World
        /// page, the co-op settings page, or one of the game's settings, recovery or quit-confirm
        /// pages.
        /// </summary>
        internal bool WorldMenuOpen
        {
            get
            {
                return GameState.playing && (_pauseOpen || _place == Place.World ||
                    (_settings != null && _settings.Open) ||
                    (_settingsUI != null && _settingsUI.activeInHierarchy) ||
                    (_recoveryUI != null && _recoveryUI.activeInHierarchy) ||
                    (_confirmQuitUI != null && _confirmQuitUI.activeInHierarchy));
            }
        }

        internal static void Apply(Harmony harmony)
        {
            PatchHookCatalog catalog = new PatchHookCatalog();
            // StartMenu.LateUpdate gets a prefix that may skip the game's own menu-key handling
            // for a frame, and a postfix that keeps the menu posed at the player while paused.
            catalog.Install(typeof(StartMenu), "LateUpdate", Type.EmptyTypes, method =>
                harmony.Patch(method,
                    new HarmonyMethod(typeof(GameMenuUI), "MenuKeyPrefix"),
                    new HarmonyMethod(typeof(GameMenuUI), "KeepWorldMenuInView")));
            catalog.Install(typeof(StartMenu), "GameToSettings", Type.EmptyTypes, method =>
                harmony.Patch(method, postfix: new HarmonyMethod(typeof(GameMenuUI), "AfterGameToSettings")));
            catalog.Install(typeof(StartMenu), "SettingsToGame", Type.EmptyTypes, method =>
                harmony.Patch(method, postfix: new HarmonyMethod(typeof(GameMenuUI), "AfterSettingsToGame")));
            catalog.Install(typeof(StartMenu), "ButtonClick", new Type[] { typeof(StartMenuButtonType) },
                method => harmony.Patch(method,
                    prefix: new HarmonyMethod(typeof(GameMenuUI), "BeforeMenuButtonClick")));
            // The catalog's outcome for the four StartMenu hooks is reported to PatchHealth under
            // "Game menu".
            PatchHealth.Report("Game menu", catalog);

            // GameInput is looked up by name. If it is missing, keys is null and each PatchKey
            // logs a warning instead of stopping Apply.
            Type keys = AccessTools.TypeByName("GameInput");
            foreach (string name in new string[] { "GetKeyDown", "GetKey", "GetKeyUp" })
            {
                PatchKey(harmony, keys, name, new Type[] { typeof(InputName) }, "KeyPrefix");
            }
            PatchKey(harmony, keys, "GetPrimaryVertical", Type.EmptyTypes, "PrimaryVerticalPrefix");
        }

        // A missing input method only loses its own hook.
        private static void PatchKey(Harmony harmony, Type keys, string name, Type[] args, string prefix)
        {
            try
            {
                // A missing method becomes an exception so that the same catch logs it alongside a
                // failing Patch.
                MethodInfo method = keys != null ? AccessTools.Method(keys, name, args) : null;
                if (method == null)
                {
                    throw new MissingMethodException("GameInput", name);
                }
                harmony.Patch(method, new HarmonyMethod(typeof(GameMenuUI), prefix));
            }
            catch (Exception error)
            {
                Plugin.Logger.LogWarning("[GameMenu] GameInput." + name + " not hooked: " + error.Message);
            }
        }

        /// <summary>
        /// Harmony prefix on GameInput key queries, where __0 is the queried input. Returning false
        /// skips the game's method, and the query answers __result, here false. Keys are swallowed
        /// while co-op suppresses gameplay input, while a modal overlay is open or the page takes
        /// typing, and movement keys while GameMenuPause holds movement. Any exception lets the
        /// game's method run.
        /// </summary>
        private static bool KeyPrefix(InputName __0, ref bool __result)
        {
            try
            {
                if (CoopKeybinds.SuppressGameplayInput)
                {
                    __result = false;
                    return false;
                }
                if (CoopBehaviour.Instance?.ModalOverlayOpen == true || CoopBehaviour.Instance?.GameMenu?.Typing == true)
                {
                    __result = false;
                    return false;
                }
                if (!IsMovementKey(__0) || !GameMenuPause.HoldsMovement)
                {
                    return true;
                }
                __result = false;
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Reports a zero vertical axis while GameMenuPause holds movement, matching KeyPrefix's
        /// handling of the movement keys.
        /// </summary>
        private static bool PrimaryVerticalPrefix(ref float __result)
        {
            if (!GameMenuPause.HoldsMovement)
            {
                return true;
            }
            __result = 0f;
            return false;
        }

        /// <summary>
        /// The InputName values 0 through 7 are the ones treated as movement keys.
        /// </summary>
        private static bool IsMovementKey(InputName key)
        {
            int index = (int)key;
            return index >= 0 && index <= 7;
        }

        /// <summary>
        /// True only while a Co-op page is open and either the join field or the settings page's
        /// name field takes keys; KeyPrefix reads it to swallow game keys while the player types.
        /// </summary>
        internal bool Typing { get { return _place != Place.Closed && (_typing || (_settings != null && _settings.TypingName)); } }

        /// <summary>
        /// Returns false, which skips this frame's StartMenu.LateUpdate, when TakeMenuKey handled
        /// the key. With no instance the comparison null != true is true, so the game's method
        /// runs.
        /// </summary>
        private static bool MenuKeyPrefix()
        {
            try
            {
                return CoopBehaviour.Instance?.GameMenu?.TakeMenuKey() != true;
            }
            catch (Exception error)
            {
                Report(error);
                return true;
            }
        }

        /// <summary>
        /// Postfix after StartMenu.LateUpdate, so the menu pose the game just set is corrected
        /// after the game has finished moving it.
        /// </summary>
        private static void KeepWorldMenuInView()
        {
            try
            {
                CoopBehaviour.Instance?.GameMenu?.RefreshWorldMenu();
            }
            catch (Exception error)
            {
                Report(error);
            }
        }

        /// <summary>
        /// __runOriginal is false when a prefix skipped the game's method; the menu then did not
        /// open, so there is nothing to follow.
        /// </summary>
        private static void AfterGameToSettings(StartMenu __instance, bool __runOriginal)
        {
            if (!__runOriginal)
            {
                return;
            }
            try
            {
                CoopBehaviour.Instance?.GameMenu?.OnGameOpenedMenu(__instance);
            }
            catch (Exception error)
            {
                Report(error);
            }
        }

        // Postfix on the "resume game" path: the game's pause menu closed without our page.
        private static void AfterSettingsToGame(StartMenu __instance, bool __runOriginal)
        {
            if (!__runOriginal)
            {
                return;
            }
            try
            {
                CoopBehaviour.Instance?.GameMenu?.OnGameClosedMenu(__instance);
            }
            catch (Exception error)
            {
                Report(error);
            }
        }

        /// <summary>
        /// Returns HandleMenuButtonClick's answer. Only an explicit false skips the game's
        /// ButtonClick; a missing instance gives null, which still runs it.
        /// </summary>
        private static bool BeforeMenuButtonClick(StartMenu __instance, StartMenuButtonType __0)
        {
            try
            {
                bool? runOriginal = CoopBehaviour.Instance?.GameMenu?.HandleMenuButtonClick(__instance, __0);
                return runOriginal != false;
            }
            catch (Exception error)
            {
                Report(error);
                return true;
            }
        }

        /// <summary>
        /// Logging failures are swallowed too, so a hook never throws into the game's own menu
        /// code.
        /// </summary>
        private static void Report(Exception error)
        {
            try
            {
                Plugin.Logger?.LogWarning("[GameMenu] " + error);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returning true makes MenuKeyPrefix skip the game's own handling for this frame. The
        /// checks run in order: overlays and the avatar menu hold the key; then the pause page, the
        /// settings page and the World page each close. Anything else, including the Title page,
        /// goes to the game, and Tick handles Escape on the Title page itself.
        /// </summary>
        private bool TakeMenuKey()
        {
            if (!Input.GetKeyDown(KeyCode.Escape) && !Input.GetKeyDown(KeyCode.F10) &&
                !Input.GetKeyDown(KeyCode.JoystickButton6))
            {
                return false;
            }
            // Same frame the avatar menu closed: do not move the game pause underneath.
            if (CoopKeybinds.SuppressGameplayInput || _coop.ModalOverlayOpen || _coop.AvatarConsumedEscapeThisFrame)
            {
                return true;
            }
            // The pause page stands in for the game's in-session menu, so closing it also runs the
            // game's SettingsToGame to resume play.
            if (_pauseOpen && GameState.playing)
            {
                ClosePausePage();
                Invoke("SettingsToGame");
                return true;
            }
            if (_settings != null && _settings.Open && GameState.playing)
            {
                // The settings page may use Escape itself; only otherwise does Escape close both
                // pages and resume the game.
                if (_settings.ConsumeEscape())
                {
                    return true;
                }
                _settings.ClosePage();
                ClosePage();
                Invoke("SettingsToGame");
                return true;
            }
            // No World page is showing, so the key belongs to the game.
            if (_place != Place.World || _page == null || !_page.activeSelf)
            {
                return false;
            }

            if (_typingEndedFrame == Time.frameCount)
            {
                return true;
            }
            ClosePage();
            Invoke("SettingsToGame");
            return true;
        }

        /// <summary>
        /// Runs after the game opens its in-session menu. It acts only while playing, not loading,
        /// and with the cursor menu up, and it binds lazily on first use. A different StartMenu
        /// instance than the bound one is ignored, and the game's settings page is hidden so the
        /// pause page shows in its place.
        /// </summary>
        private void OnGameOpenedMenu(StartMenu menu)
        {
            if (_broken || menu == null || !GameState.playing || GameState.currentlyLoading)
            {
                return;
            }
            if (!GameState.inCursorMenu)
            {
                return;
            }
            if (_menu == null && !BindMenu(menu))
            {
                return;
            }
            if (_menu != menu || _pausePage == null)
            {
                return;
            }

            // Remembered so Tick can close the pause page when GameMenuPause stops reporting the
            // world menu.
            _worldOpenedViaMenuPause = GameMenuPause.HasOpenWorldMenu(_menu);
            _quitOpenedFromPause = false;
            if (_settingsUI != null)
            {
                _settingsUI.SetActive(false);
            }
            OpenPausePage();
        }

        // Leaves this page hidden when the menu closed from the game's own Resume button or Esc.
        private void OnGameClosedMenu(StartMenu menu)
        {
            if (menu == null || menu != _menu)
            {
                return;
            }
            _quitOpenedFromPause = false;
            ClosePausePage();
            if (_settings != null && _settings.Open)
            {
                _settings.ClosePage();
            }
            if (_place == Place.World)
            {
                ClosePage();
            }
            // The avatar menu closes with the game menu unless the co-op window is open and keeps
            // it.
            if (!_coop.CoopMenuOpen && _coop.AvatarMenuOpen)
            {
                _coop.CloseAvatarMenu();
            }
        }

        /// <summary>
        /// Returns whether the game's ButtonClick should run. Back on a quit confirmation opened
        /// from the pause page returns to the pause page. Back on the recovery page goes to the
        /// game's settings page. Back on the game's settings page goes to the pause page instead of
        /// the game's default. Any other click, and any click while the menu animates, runs the
        /// game's handler.
        /// </summary>
        private bool HandleMenuButtonClick(StartMenu menu, StartMenuButtonType button)
        {
            if (_broken || _menu == null || menu != _menu || !GameState.playing || GameState.currentlyLoading ||
                _pausePage == null)
            {
                return true;
            }
            if (IsMenuAnimating(menu))
            {
                return true;
            }

            if (button == StartMenuButtonType.Resume)
            {
                // Resume from the game's settings page still runs the game's Resume; the quit flag
                // is cleared so a later Back on a quit page is not treated as coming from the
                // pause page.
                if (_settingsUI != null && _settingsUI.activeInHierarchy)
                {
                    _quitOpenedFromPause = false;
                }
            }
            if (button == StartMenuButtonType.Back)
            {
                if (_confirmQuitUI != null && _confirmQuitUI.activeInHierarchy && _quitOpenedFromPause)
                {
                    _quitOpenedFromPause = false;
                    UISoundPlayer.instance?.PlayUISound(UISounds.select_small, 1f, 1.1f);
                    _confirmQuitUI.SetActive(false);
                    OpenPausePage();
                    return false;
                }
                if (_recoveryUI != null && _recoveryUI.activeInHierarchy)
                {
                    UISoundPlayer.instance?.PlayUISound(UISounds.select_small, 1f, 1.1f);
                    Invoke("DisableRecoveryMenu");
                    Invoke("EnableSettingsMenu");
                    // With autoSyncTransforms off, toggled pages keep stale colliders until a
                    // sync, so pointer raycasts would hit the old buttons; this syncs them at
                    // once.
                    if (!Physics.autoSyncTransforms)
                    {
                        Physics.SyncTransforms();
                    }
                    return false;
                }
                if (_settingsUI != null && _settingsUI.activeInHierarchy)
                {
                    UISoundPlayer.instance?.PlayUISound(UISounds.select_small, 1f, 1.1f);
                    Invoke("DisableSettingsMenu");
                    OpenPausePage();
                    return false;
                }
            }
            return true;
        }

        public void Tick()
        {
            if (_broken)
            {
                return;
            }
            try
            {
                // When no StartMenu is bound, for example before one is found or after Destroy,
                // all page state is dropped and nothing else runs this tick.
                Bind();
                if (_menu == null)
                {
                    Forget();
                    return;
                }
                if (_settings != null)
                {
                    _settings.Tick();
                }
                // A join in progress (leaving, saving, a pending join, an accepted confirmation)
                // keeps _reopenTitle set; a joined client or a plain running world clears it.
                if (_coop.ClientJoined ||
                    (GameState.playing && !_coop.LeavingWorld &&
                     !_coop.SavingBeforeJoin && !_coop.HasPendingWorldJoin &&
                     !_window.JoinConfirmationAccepted))
                {
                    _reopenTitle = false;
                }

                // The Title page comes back only with nothing else open, on the title screen, not
                // loading, and at least a second after binding. OpenTitle returns early while the
                // menu animates, so the flag stays set and this retries on each Tick.
                if (_reopenTitle &&
                    _place == Place.Closed &&
                    (_settings == null || !_settings.Open) &&
                    !GameState.playing && !GameState.currentlyLoading &&
                    Time.unscaledTime >= _boundAt + 1f)
                {
                    OpenTitle();
                    if (_place == Place.Title)
                    {
                        _reopenTitle = false;
                    }
                }

                // The pause page closes once the session ends, the cursor menu goes away, or the
                // world menu it was opened over is no longer reported.
                bool inSession = GameState.playing && !GameState.currentlyLoading;
                if (_pauseOpen &&
                    (!inSession || !GameState.inCursorMenu ||
                        (_worldOpenedViaMenuPause && !GameMenuPause.HasOpenWorldMenu(_menu))))
                {
                    ClosePausePage();
                }
                // The Title page cannot outlive the title screen: once play or loading starts, it
                // closes with its settings page and any avatar menu.
                if (_place == Place.Title && (GameState.playing || GameState.currentlyLoading))
                {
                    if (_settings != null && _settings.Open)
                    {
                        _settings.ClosePage();
                    }
                    if (!_coop.CoopMenuOpen && _coop.AvatarMenuOpen)
                    {
                        _coop.CloseAvatarMenu();
                    }
                    ClosePage();
                }

                // Same closing rule as the pause page, applied to the World page and the settings
                // page above it.
                if (_place == Place.World &&
                    (!inSession || !GameState.inCursorMenu ||
                        (_worldOpenedViaMenuPause && !GameMenuPause.HasOpenWorldMenu(_menu))))
                {
                    if (_settings != null && _settings.Open)
                    {
                        _settings.ClosePage();
                    }
                    if (!_coop.CoopMenuOpen && _coop.AvatarMenuOpen)
                    {
                        _coop.CloseAvatarMenu();
                    }
                    ClosePage();
                }

                // Tinting runs only while some page is visible, and UpdateScrollLighting itself
                // skips changes under 0.01.
                if (_pauseOpen || _place != Place.Closed || (_settings != null && _settings.Open))
                {
                    UpdateScrollLighting();
                }
                if (_pauseOpen && Time.unscaledTime >= _pauseRefreshAt)
                {
                    RefreshPausePage();
                }
                // What follows concerns only the Co-op page's own input and labels, and the
                // settings page reads its own input in its Tick.
                if (_place == Place.Closed)
                {
                    return;
                }
                if (_settings != null && _settings.Open)
                {
                    return;
                }

                // Escape on the Title page acts as Back here, because TakeMenuKey leaves the Title
                // page to the game's LateUpdate.
                if (_place == Place.Title &&
                    !_typing &&
                    !_coop.ModalOverlayOpen &&
                    !_coop.AvatarConsumedEscapeThisFrame &&
                    !CoopKeybinds.SuppressGameplayInput &&
                    Input.GetKeyDown(KeyCode.Escape))
                {
                    Back();
                }
                else if (_typing && !_coop.ModalOverlayOpen && !CoopKeybinds.SuppressGameplayInput)
                {
                    ReadTyping();
                }

                // Labels refresh every 0.2 s while the page shows; actions set _refreshAt to 0 to
                // refresh on the next Tick.
                if (_place != Place.Closed && Time.unscaledTime >= _refreshAt)
                {
                    Refresh();
                }
            }
            catch (Exception error)
            {
                Fail(error);
            }
        }

        /// <summary>
        /// Drops all per-binding state and references to the game's pages and the settings page. It
        /// runs before each BindMenu, on every Tick while no menu is bound, and at the end of
        /// Destroy.
        /// </summary>
        private void Forget()
        {
            ResetPageState();
            _pauseOpen = false;
            _quitOpenedFromPause = false;
            _lastPauseRowCount = -1;
            if (_settings != null)
            {
                _settings.Destroy();
            }
            _windowEntry = null;
            _pauseTitle = null;
            _pauseBody = null;
            _settingsUI = null;
            _recoveryUI = null;
            _confirmQuitUI = null;
            ReleaseScrollBgMats();
        }

        /// <summary>
        /// The copies were made by AttachScrollMat with HideAndDontSave, so they are destroyed here
        /// explicitly; clearing _lastScrollNight makes the next registration retint at once.
        /// </summary>
        private void ReleaseScrollBgMats()
        {
            foreach (ScrollMatEntry entry in _scrollBgMats.Values)
            {
                if (entry.Copy != null)
                {
                    UnityEngine.Object.Destroy(entry.Copy);
                }
            }
            _scrollBgMats.Clear();
            _lastScrollNight = -1f;
        }

        internal static readonly Color InkColor = Color.black;
        internal static readonly Color HintInkColor = Color.black;

        /// <summary>
        /// Makes body text match the page title: same layer, same renderer materials and shadow and
        /// probe settings, and the title's font at the same on-screen glyph size. Text always ends
        /// up in InkColor. A null titleSource changes only the colour.
        /// </summary>
        internal static void StyleParchmentText(TextMesh target, TextMesh titleSource)
        {
            if (target == null)
            {
                return;
            }
            if (titleSource != null)
            {
                target.gameObject.layer = titleSource.gameObject.layer;
                MeshRenderer tm = titleSource.GetComponent<MeshRenderer>();
                MeshRenderer mr = target.GetComponent<MeshRenderer>();
                if (tm != null && mr != null && tm.sharedMaterials != null && tm.sharedMaterials.Length > 0)
                {
                    mr.sharedMaterials = tm.sharedMaterials;
                    mr.shadowCastingMode = tm.shadowCastingMode;
                    mr.receiveShadows = tm.receiveShadows;
                    mr.lightProbeUsage = tm.lightProbeUsage;
                    mr.reflectionProbeUsage = tm.reflectionProbeUsage;
                }
                if (titleSource.font != null && target.font != titleSource.font)
                {
                    // fontSize 0 means the font's own size; the glyphs keep their world size
                    // after the font changes.
                    int targetRef = target.fontSize > 0
                        ? target.fontSize
                        : (target.font != null ? target.font.fontSize : 16);
                    // Example: target fontSize 0 with a font of size 40 and characterSize 0.1
                    // gives worldSize 4; with the title's fontSize 80, characterSize becomes 4 /
                    // 80 = 0.05, so the glyphs keep their size. A target with no font counts as
                    // size 16.
                    float worldSize = targetRef * target.characterSize;
                    target.font = titleSource.font;
                    target.fontSize = titleSource.fontSize;
                    int titleRef = target.fontSize > 0
                        ? target.fontSize
                        : titleSource.font.fontSize;
                    // A zero title size or zero world size would make the division meaningless, so
                    // characterSize is left as it was.
                    if (titleRef > 0 && worldSize > 0f)
                    {
                        target.characterSize = worldSize / titleRef;
                    }
                }
            }
            target.color = InkColor;
        }

        // Gives the page backgrounds their own material copies, lit by the time of day.
        internal void RegisterScrollBackground(GameObject pageRoot)
        {
            if (pageRoot == null)
            {
                return;
            }

            // The page root's own renderer is tinted only when it is neither text nor a button.
            MeshRenderer rootRenderer = pageRoot.GetComponent<MeshRenderer>();
            if (rootRenderer != null && rootRenderer.GetComponent<TextMesh>() == null &&
                pageRoot.GetComponent<GoPointerButton>() == null)
            {
                AttachScrollMat(rootRenderer);
            }

            // A child that contains any button anywhere below it is skipped entirely, so button
            // faces keep their materials; text meshes under the remaining children are skipped one
            // by one.
            foreach (Transform child in pageRoot.transform)
            {
                if (child == null || child.GetComponentsInChildren<GoPointerButton>(true).Length > 0)
                {
                    continue;
                }
                foreach (MeshRenderer mr in child.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (mr == null || mr.GetComponent<TextMesh>() != null)
                    {
                        continue;
                    }
                    AttachScrollMat(mr);
                }
            }

            // Forced, because a newly registered page must take the current tint even when the
            // night value has not moved.
            UpdateScrollLighting(true);
        }

        /// <summary>
        /// Each distinct original material gets one copy, shared by every renderer that used it. A
        /// destroyed copy is made again, and its BaseColor is read from the original's colour at
        /// that moment.
        /// </summary>
        private void AttachScrollMat(MeshRenderer mr)
        {
            Material original = mr.sharedMaterial;
            if (original == null)
            {
                return;
            }

            if (!_scrollBgMats.TryGetValue(original, out ScrollMatEntry entry) || entry.Copy == null)
            {
                Material copy = new Material(original);
                copy.name = original.name + " (CoopScroll)";
                copy.hideFlags = HideFlags.HideAndDontSave;
                Color baseColor = copy.HasProperty("_Color") ? copy.color : Color.white;
                entry = new ScrollMatEntry { Copy = copy, BaseColor = baseColor };
                _scrollBgMats[original] = entry;
                // A new copy has no tint yet, so the next UpdateScrollLighting must apply even if
                // night is unchanged.
                _lastScrollNight = -1f;
            }

            mr.sharedMaterial = entry.Copy;
        }

        /// <summary>
        /// Lightens every copy between a day tint and a brighter night tint by the sun's night
        /// fraction, which is 0 off-session or when the call throws. Example: base grey 0.5 gives
        /// day (0.82, 0.70, 0.63) and night (1.08, 0.92, 0.81); at night 0.5 the colour is (0.95,
        /// 0.81, 0.72). Alpha always stays the base alpha.
        /// </summary>
        private void UpdateScrollLighting(bool force = false)
        {
            if (_scrollBgMats.Count == 0)
            {
                return;
            }
            float night = 0f;
            if (GameState.playing && Sun.sun != null)
            {
                try { night = Mathf.Clamp01(Sun.sun.GetNightLerp()); }
                catch { night = 0f; }
            }
            // Changes smaller than 0.01 are ignored so materials are not rewritten every frame;
            // _lastScrollNight keeps the value last applied.
            if (!force && Mathf.Abs(night - _lastScrollNight) < 0.01f)
            {
                return;
            }
            _lastScrollNight = night;

            foreach (ScrollMatEntry entry in _scrollBgMats.Values)
            {
                Material mat = entry.Copy;
                if (mat == null || !mat.HasProperty("_Color"))
                {
                    continue;
                }
                Color c = entry.BaseColor;
                Color dayLite = new Color(Mathf.Max(c.r * 1.28f, 0.82f), Mathf.Max(c.g * 1.28f, 0.70f),
                    Mathf.Max(c.b * 1.26f, 0.59f), c.a);
                Color nightLite = new Color(Mathf.Max(c.r * 1.65f, 1.08f), Mathf.Max(c.g * 1.65f, 0.92f),
                    Mathf.Max(c.b * 1.62f, 0.78f), c.a);
                mat.color = Color.Lerp(dayLite, nightLite, night);
            }
        }

        /// <summary>
        /// Also stops the window's LAN search request, which Refresh sets again while a page shows.
        /// </summary>
        private void ResetPageState()
        {
            _place = Place.Closed;
            _typing = false;
            _confirmEndSession = false;
            _worldOpenedViaMenuPause = false;
            _window.PageWantsLanSearch = false;
        }

        // Keeps the open menu at the player and its colliders in sync while the world is paused.
        private void RefreshWorldMenu()
        {
            // Only in a session, or while saving the player's own world, with a menu page up and
            // GameMenuPause reporting the world menu; otherwise the sync flag resets so the next
            // open stretch syncs at once.
            bool needsImmediateColliders =
                (GameMenuPause.InSession || GameMenuPause.SavingOwnWorld) && WorldMenuOpen &&
                GameMenuPause.HasOpenWorldMenu(_menu);
            if (!needsImmediateColliders)
            {
                _poseSyncedWhilePaused = false;
                return;
            }

            Vector3 before = _menu.transform.position;
            Quaternion beforeRot = _menu.transform.rotation;
            MoveToPlayer?.Invoke(_menu, null);
            // When physics auto-sync is off, the first frame of an open stretch always syncs, and
            // later frames sync only if MoveMenuToPlayer actually moved or turned the menu.
            bool collidersNeedImmediateSync = !Physics.autoSyncTransforms;
            if (collidersNeedImmediateSync &&
                (!_poseSyncedWhilePaused ||
                    _menu.transform.position != before ||
                    _menu.transform.rotation != beforeRot))
            {
                Physics.SyncTransforms();
            }
            _poseSyncedWhilePaused = collidersNeedImmediateSync;
        }

        /// <summary>
        /// Each exception caught in Tick is logged and destroys the pages. While fewer than
        /// MaxFailures have occurred, the next Tick rebinds and builds afresh, because Destroy
        /// clears _menu. The count is never reset in this class, so the third failure switches the
        /// page off for the rest of the run.
        /// </summary>
        private void Fail(Exception error)
        {
            Plugin.Logger.LogError("[GameMenu] " + error);
            _failures++;
            try
            {
                Destroy();
            }
            catch
            {
            }
            if (_failures >= MaxFailures)
            {
                _broken = true;
                Plugin.Logger.LogWarning("[GameMenu] The co-op page of the game menu is switched off after " +
                    _failures + " failures; the co-op window (" +
                    CoopKeybinds.FormatKey(Plugin.Cfg.MenuKey.Value) + ") still hosts and joins");
            }
        }

        private void Destroy()
        {
            Place open = _place;
            // The pause page, the World page and the settings page all hide the game's settings
            // menu, so any of them open means that menu must be shown again.
            bool hasSettings = _pauseOpen || open == Place.World ||
                (_settings != null && _settings.Open);

            // Gives the game its own menu pages back before the co-op pages go.
            try
            {
                if (_menu != null && open == Place.Title)
                {
                    Invoke("EnableStartMenu");
                }
                if (_menu != null && hasSettings && _settingsUI != null)
                {
                    try
                    {
                        // If the game's method fails, the settings menu object is activated
                        // directly as a fallback.
                        Invoke("EnableSettingsMenu");
                    }
                    catch
                    {
                        _settingsUI.SetActive(true);
                    }
                }
            }
            catch (Exception error)
            {
                Plugin.Logger.LogWarning("[GameMenu] The game's menu page was not given back: " + error.Message);
            }

            if (_settings != null)
            {
                _settings.Destroy();
            }

            // Destroy() may run from a cascade before _kit exists: guard every Destroy target.
            foreach (GameObject page in new GameObject[] { _titleEntry, _pausePage, _page, _kit })
            {
                if (page != null)
                {
                    UnityEngine.Object.Destroy(page);
                }
            }

            // Clearing _menu and calling Forget last means the next Tick searches for a StartMenu
            // and rebuilds, unless _broken is set.
            _titleEntry = _pausePage = _page = _kit = null;
            _menu = null;
            Forget();
        }

        /// <summary>
        /// Searches the scene for a StartMenu at most every half second, and only while none is
        /// bound.
        /// </summary>
        private void Bind()
        {
            if (_menu != null || Time.unscaledTime < _bindAt)
            {
                return;
            }
            _bindAt = Time.unscaledTime + 0.5f;

            StartMenu found = UnityEngine.Object.FindObjectOfType<StartMenu>();
            if (found == null)
            {
                return;
            }

            BindMenu(found);
        }

        /// <summary>
        /// Forget first clears references left from any earlier StartMenu. A Build failure is
        /// final: the partial pages are destroyed and _broken is set, unlike Fail, which allows
        /// rebuilds.
        /// </summary>
        private bool BindMenu(StartMenu menu)
        {
            if (menu == null)
            {
                return false;
            }
            Forget();
            if (!Build(menu))
            {
                Destroy();
                _broken = true;
                return false;
            }

            _menu = menu;
            _boundAt = Time.unscaledTime;
            Plugin.Logger.LogInfo("[GameMenu] Pause menu and Co-op pages attached to StartMenu");
            return true;
        }

        // Clones the recovery page and the game's buttons into the co-op pages.
        private bool Build(StartMenu menu)
        {
            // The game's private page fields are read by name; a missing field yields null and
            // fails the layout check below.
            _startUI = Field(menu, "startUI");
            _settingsUI = Field(menu, "settingsUI");
            _recoveryUI = Field(menu, "recoveryUI");
            _confirmQuitUI = Field(menu, "confirmQuitUI");
            // The recovery page is the template for both the pause page and the Co-op page.
            GameObject pause = _recoveryUI;
            Transform joinButton = Child(_startUI, "button settings");
            Transform quitButton = Child(_settingsUI, "button quit");
            // These are the exact children that the builders below look up with Find, so passing
            // this check keeps those lookups from returning null.
            if (joinButton == null || quitButton == null || pause == null ||
                Child(pause, "button recover") == null || Child(pause, "button back") == null ||
                Child(pause, "text") == null || Child(pause, "bg (1)") == null)
            {
                if (!_layoutWarned)
                {
                    Plugin.Logger.LogWarning("[GameMenu] The game's menu is not built as expected; host and join from the co-op window (" +
                        CoopKeybinds.FormatKey(Plugin.Cfg.MenuKey.Value) + ")");
                }
                _layoutWarned = true;
                return false;
            }

            // The kit is an inactive holder: clones instantiated under it stay inactive in the
            // hierarchy, and the game's scripts on them do not start, until Swap has replaced
            // those scripts and the clone is moved under its page.
            _kit = new GameObject("Coop menu kit");
            _kit.SetActive(false);
            _kit.transform.SetParent(menu.transform, false);

            // The title entry is a clone of the start page's settings button, placed inside the
            // start page and opening the Title page.
            _titleEntry = Copy(joinButton.gameObject, _startUI.transform, OpenTitle).Root;
            _titleEntry.name = "button coop";
            SetLabel(_titleEntry, "Co-op");
            PlaceTitleEntry(_titleEntry.transform, joinButton);

            BuildPausePage(menu, pause, quitButton.gameObject);
            BuildPage(menu, pause, quitButton.gameObject);
            if (_settings != null)
            {
                // The settings page is bound last, with the same kit and templates, once the co-op
                // pages exist.
                _settings.Bind(menu, _kit, _settingsUI, pause, quitButton.gameObject);
            }
            return true;
        }

        /// <summary>
        /// Clones the recovery page into the pause page: a title reading "Paused" or "Menu",
        /// centred status text, a Resume button in the back button's place, and PauseRows hidden
        /// rows cloned from the quit button for RefreshPausePage to fill.
        /// </summary>
        private void BuildPausePage(StartMenu menu, GameObject recovery, GameObject rowSource)
        {
            _pausePage = UnityEngine.Object.Instantiate(recovery, _kit.transform);
            _pausePage.name = "coop pause UI";
            Transform page = _pausePage.transform;

            _pauseTitle = page.Find("bg (1)").GetComponentInChildren<TextMesh>(true);
            if (_pauseTitle != null)
            {
                _pauseTitle.text = "Paused";
            }
            _pauseBody = page.Find("text").GetComponent<TextMesh>();
            StyleParchmentText(_pauseBody, _pauseTitle);
            _pauseBody.anchor = TextAnchor.UpperCenter;
            _pauseBody.alignment = TextAlignment.Center;
            // Fixed placement and scale for the status text under the title.
            _pauseBody.transform.localPosition = new Vector3(0f, 1.16f, -0.06f);
            _pauseBody.transform.localScale = Vector3.one * 0.0135f;

            // The back button resumes the game; the recover button is hidden.
            page.Find("button recover").gameObject.SetActive(false);
            GameObject resume = page.Find("button back").gameObject;
            Swap(resume, ResumeFromPauseMenu);
            resume.transform.localPosition = new Vector3(0f, BackY, FrontZ);

            for (int i = 0; i < PauseRows; i++)
            {
                // The loop variable is copied first, so each lambda keeps its own row number;
                // capturing i directly would leave every row with the final value, PauseRows.
                int index = i;
                Row row = Copy(rowSource, page, () => PressPauseRow(index));
                row.Root.name = "pause row " + i;
                row.Root.transform.localScale = Vector3.one;
                SetWidth(row.Root.transform, 1.38f);
                row.Root.SetActive(false);
                _pauseRows[i] = row;
            }

            // Backgrounds are registered before the page moves under the menu; the page is then
            // parented under the menu with its local pose kept and hidden until opened.
            RegisterScrollBackground(_pausePage);
            page.SetParent(menu.transform, false);
            _pausePage.SetActive(false);
        }

        // Clones the recovery page into the co-op page: body text, a primary button, Back, and the rows.
        private void BuildPage(StartMenu menu, GameObject recovery, GameObject rowSource)
        {
            _page = UnityEngine.Object.Instantiate(recovery, _kit.transform);
            _page.name = "coop UI";
            Transform page = _page.transform;

            GameObject primary = page.Find("button recover").gameObject;
            // The press reads _primary when clicked, so Fill can swap the primary action without
            // rewiring the button.
            Swap(primary, () => Press(_primary));
            GameObject back = page.Find("button back").gameObject;
            Swap(back, Back);

            TextMesh title = page.Find("bg (1)").GetComponentInChildren<TextMesh>(true);
            if (title != null)
            {
                title.text = "Co-op";
            }
            _body = page.Find("text").GetComponent<TextMesh>();
            StyleParchmentText(_body, title);
            Transform body = _body.transform;
            body.localPosition = new Vector3(body.localPosition.x, BodyY, -0.06f);
            body.localScale = Vector3.one * 0.013f;

            // The recover button already carries a CoopMenuButton from Swap, so RowOf finds it for
            // the primary row.
            _primary = RowOf(page.Find("button recover").gameObject);
            Arrange(_primary.Root.transform, PrimaryY, 0.26f, 0.014f);
            // Back sits under the primary row.
            back.transform.localPosition = new Vector3(0f, BackY, FrontZ);
            // The window button sits to the right of Back.
            _windowEntry = Copy(rowSource, page, _window.Show);
            _windowEntry.Root.name = "button coop window";
            _windowEntry.Root.transform.localScale = Vector3.one;
            Arrange(_windowEntry.Root.transform, BackY, 0.22f, 0.0135f);
            // Arrange puts every button at x 0, so the window entry's x is set afterwards to move
            // it beside Back.
            _windowEntry.Root.transform.localPosition = new Vector3(0.55f, BackY, FrontZ);
            SetWidth(_windowEntry.Root.transform, 0.56f);
            SetLabel(_windowEntry.Root, "More (" + CoopKeybinds.FormatKey(Plugin.Cfg.MenuKey.Value) + ")");

            for (int i = 0; i < Rows; i++)
            {
                int index = i;
                // Each row's press looks up _rows[index] at click time, for the same reason as the
                // primary button.
                Row row = Copy(rowSource, page, () => Press(_rows[index]));
                row.Root.name = "row " + i;
                row.Root.transform.localScale = Vector3.one;
                // Rows step down by RowStep: row 0 at 0.82, row 1 at 0.565, down to row 4 at -0.2.
                Arrange(row.Root.transform, FirstRowY - RowStep * i, 0.24f, 0.0125f);
                SetWidth(row.Root.transform, 1.7f);
                _rows[i] = row;
            }

            RegisterScrollBackground(_page);

            page.SetParent(menu.transform, false);
            _page.SetActive(false);
        }

        /// <summary>
        /// Reads a private StartMenu field by name; a missing field or a value that is not a
        /// GameObject gives null.
        /// </summary>
        private static GameObject Field(StartMenu menu, string name)
        {
            return AccessTools.Field(typeof(StartMenu), name)?.GetValue(menu) as GameObject;
        }

        private static Transform Child(GameObject parent, string name)
        {
            return parent == null ? null : parent.transform.Find(name);
        }

        /// <summary>
        /// The clone is built under the inactive kit, made active itself, given the co-op button,
        /// then moved under its page with its local pose kept, so the whole kit-to-page path never
        /// runs the game's button script.
        /// </summary>
        private Row Copy(GameObject source, Transform parent, Action pressed)
        {
            GameObject clone = UnityEngine.Object.Instantiate(source, _kit.transform);
            clone.SetActive(true);
            Swap(clone, pressed);
            clone.transform.SetParent(parent, false);
            return RowOf(clone);
        }

        // Replaces the game's button scripts and outlines with a co-op button that calls pressed.
        private static void Swap(GameObject button, Action pressed)
        {
            foreach (StartMenuButton stock in button.GetComponentsInChildren<StartMenuButton>(true))
            {
                GameObject root = stock.gameObject;
                // DestroyImmediate removes the game's script at once, so it never runs on the
                // clone and GetComponents below no longer sees it.
                UnityEngine.Object.DestroyImmediate(stock);
                foreach (Component component in root.GetComponents<Component>())
                {
                    // Outlines are matched by type name, so any component named Outline on that
                    // object is removed whatever its namespace.
                    if (component != null && component.GetType().Name == "Outline")
                    {
                        UnityEngine.Object.DestroyImmediate(component);
                    }
                }
                // Every game button script in the hierarchy is replaced by its own CoopMenuButton
                // running the same action.
                root.AddComponent<CoopMenuButton>().Pressed = pressed;
            }
        }

        /// <summary>
        /// Uses the first CoopMenuButton and first TextMesh under the root; the label's colour at
        /// this point becomes the row's base ink.
        /// </summary>
        private static Row RowOf(GameObject root)
        {
            Row row = new Row
            {
                Root = root,
                Button = root.GetComponentInChildren<CoopMenuButton>(true),
                Text = root.GetComponentInChildren<TextMesh>(true)
            };
            if (row.Text != null)
            {
                row.Color = row.Text.color;
            }
            return row;
        }

        private static void SetLabel(GameObject button, string text)
        {
            TextMesh label = button.GetComponentInChildren<TextMesh>(true);
            if (label != null)
            {
                label.text = text;
            }
        }

        /// <summary>
        /// Centres the button at height y and in front of the page, sets the clickable box's
        /// height, and scales the label uniformly.
        /// </summary>
        private static void Arrange(Transform button, float y, float height, float textScale)
        {
            button.localPosition = new Vector3(0f, y, FrontZ);
            Transform box = button.GetComponentInChildren<CoopMenuButton>(true)?.transform;
            if (box != null)
            {
                box.localScale = new Vector3(box.localScale.x, height, box.localScale.z);
            }
            TextMesh label = button.GetComponentInChildren<TextMesh>(true);
            if (label != null)
            {
                label.transform.localScale = Vector3.one * textScale;
            }
        }

        /// <summary>
        /// Only the box's x scale changes, so the height that Arrange set survives.
        /// </summary>
        private static void SetWidth(Transform button, float width)
        {
            Transform box = button.GetComponentInChildren<CoopMenuButton>(true)?.transform;
            if (box != null)
            {
                box.localScale = new Vector3(width, box.localScale.y, box.localScale.z);
            }
        }

        // Puts the entry one row below Settings, moving the lower rows down when that spot is taken.
        private static void PlaceTitleEntry(Transform entry, Transform settings)
        {
            float rowY = settings.localPosition.y;
            float spacing = 0f;
            List<Transform> rows = new List<Transform>();
            // The spacing is the smallest gap above 0.01 from Settings up to another game button.
            // Example: Settings at 0 with buttons at 0.3 and 0.6 above and -0.3 below gives
            // spacing 0.3 and a target of -0.3; the button at -0.3 is within 0.15, so every button
            // below Settings moves down to -0.6 and the entry takes -0.3.
            foreach (Transform sibling in settings.parent)
            {
                if (sibling == entry || sibling == settings || sibling.GetComponentInChildren<StartMenuButton>(true) == null)
                {
                    continue;
                }
                rows.Add(sibling);
                float gap = sibling.localPosition.y - rowY;
                if (gap > 0.01f && (spacing == 0f || gap < spacing))
                {
                    spacing = gap;
                }
            }
            // With no button above Settings there is no gap to measure, so 0.3 is used.
            if (spacing == 0f)
            {
                spacing = 0.3f;
            }

            float titleY = rowY - spacing;
            bool occupied = false;
            foreach (Transform row in rows)
            {
                if (Mathf.Abs(row.localPosition.y - titleY) < spacing * 0.5f)
                {
                    occupied = true;
                }
            }
            if (occupied)
            {
                foreach (Transform row in rows)
                {
                    if (row.localPosition.y < rowY - 0.01f)
                    {
                        row.localPosition -= new Vector3(0f, spacing, 0f);
                    }
                }
            }
            entry.localPosition = new Vector3(settings.localPosition.x, titleY, settings.localPosition.z);
        }

        /// <summary>
        /// A positive animsPlaying count means the game's menu transitions are running; menu
        /// actions and Co-op clicks wait while it is.
        /// </summary>
        internal static bool IsMenuAnimating(StartMenu menu)
        {
            return menu != null && AnimsPlaying != null && (int)AnimsPlaying.GetValue(menu) > 0;
        }

        /// <summary>
        /// Does nothing while the menu animates, so a click during a transition is lost; Tick's
        /// reopen retries instead.
        /// </summary>
        private void OpenTitle()
        {
            if (IsMenuAnimating(_menu))
            {
                return;
            }
            Invoke("DisableStartMenu");
            ShowPage(Place.Title);
        }

        /// <summary>
        /// Closes the Co-op page and settings page first so that only the pause page shows, then
        /// fills it at once rather than waiting for the timer.
        /// </summary>
        private void OpenPausePage()
        {
            if (_pausePage == null)
            {
                return;
            }
            ClosePage();
            if (_settings != null && _settings.Open)
            {
                _settings.ClosePage();
            }
            _pauseOpen = true;
            _pausePage.SetActive(true);
            UpdateScrollLighting();
            RefreshPausePage();
            if (!Physics.autoSyncTransforms)
            {
                Physics.SyncTransforms();
            }
        }

        private void ClosePausePage()
        {
            _pauseOpen = false;
            if (_pausePage != null && _pausePage.activeSelf)
            {
                _pausePage.SetActive(false);
            }
            if (!Physics.autoSyncTransforms)
            {
                Physics.SyncTransforms();
            }
        }

        private void RefreshPausePage()
        {
            if (_pausePage == null)
            {
                return;
            }
            // Rebuilt every 0.2 s while open, so the peer count and pause state stay current.
            _pauseRefreshAt = Time.unscaledTime + 0.2f;
            bool adminCanPause = _coop.CanUseWorldPause;
            // Outside co-op the title always reads "Paused"; in co-op it reads "Menu" unless the
            // world is paused or time is stopped.
            bool worldIsPaused = !_coop.PlayingCoop || _coop.WorldGameplayPaused ||
                Time.timeScale == 0f;
            if (_pauseTitle != null)
            {
                _pauseTitle.text = worldIsPaused ? "Paused" : "Menu";
            }
            if (_pauseBody != null)
            {
                if (_coop.Net.Role == Role.Host && _coop.Net.State == LinkState.Connected)
                {
                    _pauseBody.text = "Hosting co-op (" + _coop.Net.PeerCount + "/" + Plugin.Cfg.MaxClients.Value +
                        " guests)" + (_coop.WorldGameplayPaused ? "\nWorld paused" : "");
                }
                else if (_coop.Net.Role == Role.Client && _coop.Net.State == LinkState.Connected)
                {
                    _pauseBody.text = "Sailing with " + HostName(_coop.Net) +
                        (_coop.WorldGameplayPaused ? "\nWorld paused" : "");
                }
                else
                {
                    _pauseBody.text = "Game paused";
                }
            }

            // Resume, an optional world-pause toggle for players allowed to use it, Co-op,
            // Settings and Quit Game: four or five rows.
            List<Entry> rows = new List<Entry>(PauseRows) { new Entry("Resume", ResumeFromPauseMenu) };
            if (adminCanPause)
            {
                rows.Add(new Entry(_coop.WorldPauseLabel, ToggleWorldPauseFromMenu));
            }
            rows.Add(new Entry("Co-op", OpenWorldFromPauseMenu));
            rows.Add(new Entry("Settings", OpenVanillaSettingsFromPauseMenu));
            rows.Add(new Entry("Quit Game", OpenQuitConfirmFromPauseMenu));

            // Five rows sit closer together than four.
            bool roomy = rows.Count >= PauseRows;
            float top = roomy ? 0.8f : 0.74f;
            float spacing = roomy ? 0.29f : 0.33f;
            float height = roomy ? 0.235f : 0.25f;
            float scale = roomy ? 0.015f : 0.0155f;
            // Five rows start at 0.8 and step 0.29, giving 0.8, 0.51, 0.22, -0.07 and -0.36; four
            // start at 0.74 and step 0.33, giving 0.74, 0.41, 0.08 and -0.25. Unused rows get
            // default(Entry) and hide.
            for (int i = 0; i < PauseRows; i++)
            {
                Row row = _pauseRows[i];
                if (i < rows.Count)
                {
                    Arrange(row.Root.transform, top - spacing * i, height, scale);
                    Fill(row, rows[i]);
                }
                else
                {
                    Fill(row, default(Entry));
                }
            }
            // Rows move only when the count changes, so physics is synced only then.
            if (_lastPauseRowCount != rows.Count)
            {
                _lastPauseRowCount = rows.Count;
                if (!Physics.autoSyncTransforms)
                {
                    Physics.SyncTransforms();
                }
            }
        }

        /// <summary>
        /// Runs the row's current action, which Fill sets to null for a disabled row, then forces
        /// the page to rebuild on the next Tick.
        /// </summary>
        private void PressPauseRow(int index)
        {
            if (index < 0 || index >= PauseRows)
            {
                return;
            }
            _pauseRows[index]?.Action?.Invoke();
            _pauseRefreshAt = 0f;
        }

        /// <summary>
        /// Closes the pause page and resumes through the game's SettingsToGame, mirroring the
        /// game's own Resume.
        /// </summary>
        private void ResumeFromPauseMenu()
        {
            UISoundPlayer.instance?.PlayUISound(UISounds.select_small, 1f, 1.1f);
            ClosePausePage();
            if (GameState.playing)
            {
                Invoke("SettingsToGame");
            }
        }

        private void ToggleWorldPauseFromMenu()
        {
            UISoundPlayer.instance?.PlayUISound(UISounds.click_small, 1f, 1.1f);
            // Rebuilt at once so the toggle's label and the "World paused" line show the new
            // state.
            _togglePause();
            RefreshPausePage();
        }

        private void OpenWorldFromPauseMenu()
        {
            UISoundPlayer.instance?.PlayUISound(UISounds.click_small, 1f, 1.1f);
            ClosePausePage();
            // Remembered so Tick closes the World page when the world menu it opened over goes
            // away.
            _worldOpenedViaMenuPause = _menu != null && GameMenuPause.HasOpenWorldMenu(_menu);
            ShowPage(Place.World);
        }

        /// <summary>
        /// Shows the game's own settings page; HandleMenuButtonClick then turns its Back into a
        /// return to the pause page.
        /// </summary>
        private void OpenVanillaSettingsFromPauseMenu()
        {
            UISoundPlayer.instance?.PlayUISound(UISounds.click_small, 1f, 1.1f);
            ClosePausePage();
            _quitOpenedFromPause = false;
            Invoke("EnableSettingsMenu");
            if (!Physics.autoSyncTransforms)
            {
                Physics.SyncTransforms();
            }
        }

        private void OpenQuitConfirmFromPauseMenu()
        {
            UISoundPlayer.instance?.PlayUISound(UISounds.click_small, 1f, 1.1f);
            ClosePausePage();
            // Marks the quit confirmation as opened from here, so Back on it returns to the pause
            // page instead of the game's default.
            _quitOpenedFromPause = true;
            Invoke("EnableQuitConfirmMenu");
            if (!Physics.autoSyncTransforms)
            {
                Physics.SyncTransforms();
            }
        }

        /// <summary>
        /// Opens the Co-op page at place with typing and the end-session confirmation cleared and
        /// the window's status text reset, and fills it at once rather than on the timer.
        /// </summary>
        private void ShowPage(Place place)
        {
            if (_settings != null && _settings.Open)
            {
                _settings.ClosePage();
            }
            _place = place;
            _typing = false;
            _confirmEndSession = false;
            _window.ClearStatus();
            _page.SetActive(true);
            UpdateScrollLighting();
            Refresh();
            if (!Physics.autoSyncTransforms)
            {
                Physics.SyncTransforms();
            }
        }

        /// <summary>
        /// Back steps out one layer at a time: typing ends first, then a pending end-session
        /// confirmation, and only then does the page close, returning to the start page from Title
        /// or to the pause page from World.
        /// </summary>
        private void Back()
        {
            if (_typing)
            {
                _typing = false;
                Refresh();
                return;
            }
            if (_confirmEndSession)
            {
                CancelEndSessionConfirm();
                return;
            }
            Place op = _place;
            ClosePage();
            UISoundPlayer.instance?.PlayUISound(UISounds.select_small, 1f, 1.1f);
            if (op == Place.Title)
            {
                Invoke("EnableStartMenu");
            }
            else if (op == Place.World)
            {
                OpenPausePage();
            }
        }

        private void ClosePage()
        {
            ResetPageState();
            if (_page != null)
            {
                _page.SetActive(false);
            }
            if (!Physics.autoSyncTransforms)
            {
                Physics.SyncTransforms();
            }
        }

        /// <summary>
        /// Hides the Co-op page but keeps _place, so ReturnFromSettingsToCoopPage can show it
        /// again; with _place Closed there is no page to return to.
        /// </summary>
        private void OpenSettings()
        {
            if (_place == Place.Closed)
            {
                return;
            }
            _typing = false;
            _confirmEndSession = false;
            _window.PageWantsLanSearch = false;
            if (_page != null)
            {
                _page.SetActive(false);
            }
            UISoundPlayer.instance?.PlayUISound(UISounds.click_small, 1f, 1.1f);
            UpdateScrollLighting();
            _settings?.OpenPage();
            if (!Physics.autoSyncTransforms)
            {
                Physics.SyncTransforms();
            }
        }

        private void ReturnFromSettingsToCoopPage()
        {
            if (_place == Place.Closed)
            {
                return;
            }
            if (_page != null)
            {
                _page.SetActive(true);
            }
            Refresh();
            if (!Physics.autoSyncTransforms)
            {
                Physics.SyncTransforms();
            }
        }

        /// <summary>
        /// Closes every page and resumes the game before asking for the teleport.
        /// </summary>
        private void TeleportFromSettings()
        {
            _settings?.ClosePage();
            ClosePage();
            if (GameState.playing)
            {
                Invoke("SettingsToGame");
            }
            _coop.Teleport.Request();
        }

        /// <summary>
        /// Calls a StartMenu method by name on the bound menu. A missing method throws, which
        /// inside Tick reaches Fail; exceptions from the method itself arrive wrapped in
        /// TargetInvocationException.
        /// </summary>
        private void Invoke(string method)
        {
            MethodInfo handler = AccessTools.Method(typeof(StartMenu), method);
            if (handler == null)
            {
                throw new MissingMethodException("StartMenu", method);
            }
            handler.Invoke(_menu, null);
        }

        private void Press(Row row)
        {
            Action action = row?.Action;
            if (action == null)
            {
                return;
            }
            // StartTyping and JoinTyped manage _typing themselves; other rows defocus it.
            if (action != new Action(StartTyping) && action != new Action(JoinTyped))
            {
                _typing = false;
            }
            action();
            // Row actions change window state, so the page refreshes on the next Tick.
            _refreshAt = 0f;
        }

        private void StartTyping()
        {
            _typing = true;
            _refreshAt = 0f;
        }

        /// <summary>
        /// The page should come back on the title screen after this world is left for the join.
        /// </summary>
        private void ConfirmWorldJoin()
        {
            _reopenTitle = true;
            _window.ConfirmJoin();
        }

        private void RequestEndSessionConfirm()
        {
            UISoundPlayer.instance?.PlayUISound(UISounds.click_small, 1f, 1.1f);
            _confirmEndSession = true;
            Refresh();
            if (!Physics.autoSyncTransforms)
            {
                Physics.SyncTransforms();
            }
        }

        private void CancelEndSessionConfirm()
        {
            UISoundPlayer.instance?.PlayUISound(UISounds.select_small, 1f, 1.1f);
            _confirmEndSession = false;
            Refresh();
            if (!Physics.autoSyncTransforms)
            {
                Physics.SyncTransforms();
            }
        }

        private void ConfirmEndSession()
        {
            UISoundPlayer.instance?.PlayUISound(UISounds.click_small, 1f, 1.1f);
            _confirmEndSession = false;
            _window.EndSession("Session stopped");
        }

        private void JoinTyped()
        {
            _typing = false;
            _window.JoinFromField();
        }

        private void ReadTyping()
        {
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                _typing = false;
                _typingEndedFrame = Time.frameCount;
                _refreshAt = 0f;
                return;
            }
            string before = _window.JoinField ?? "";
            string value = before;
            if ((Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) &&
                Input.GetKeyDown(KeyCode.V))
            {
                value += (GUIUtility.systemCopyBuffer ?? "").Trim();
            }
            string typed = Input.inputString;
            for (int i = 0; i < typed.Length; i++)
            {
                char key = typed[i];
                if (key == '\b')
                {
                    if (value.Length > 0)
                    {
                        value = value.Substring(0, value.Length - 1);
                    }
                    continue;
                }
                if (key == '\n' || key == '\r')
                {
                    // Characters after Enter in the same frame are dropped, because the join
                    // starts with the text as it stands.
                    _window.JoinField = value;
                    JoinTyped();
                    _refreshAt = 0f;
                    return;
                }
                if (char.IsControl(key))
                {
                    continue;
                }
                value += key;
            }
            // Both pasted and typed text are cut to FieldLength, 64 characters.
            if (value.Length > FieldLength)
            {
                value = value.Substring(0, FieldLength);
            }
            if (value == before)
            {
                // Nothing changed: no page refresh.
                return;
            }
            _window.JoinField = value;
            _refreshAt = 0f;
        }

        private void Refresh()
        {
            // The window's LAN search stays requested while the page keeps refreshing.
            _refreshAt = Time.unscaledTime + 0.2f;
            _window.RefreshView();
            _window.PageWantsLanSearch = true;

            List<Entry> rows = new List<Entry>();
            Entry primary = default(Entry);
            CoopNet net = _coop.Net;
            CoopMenuUI.Mode mode = _window.ViewMode;
            // An end-session confirmation lapses once neither hosting nor joined, for example
            // after the session dropped.
            if (_confirmEndSession && mode != CoopMenuUI.Mode.Hosting && mode != CoopMenuUI.Mode.Joined)
            {
                _confirmEndSession = false;
            }
            string body;

            // Join confirmation: this world is saved, or the host's copy left, before joining.
            if (_window.ViewConfirmWorldJoin)
            {
                body = (_window.ViewLeavesHostCopy ? "Leave this host's world and join " : "Save this world and join ") + _coop.JoinDestination + "?" +
                    (_coop.PendingJoinReplacesOwnSave
                        ? "\nThis world is in " + CoopSettingsLogic.FormatSaveSlot(Plugin.Cfg.CoopSaveSlot.Value) +
                            ": the host's world will REPLACE it."
                        : _window.ViewLeavesHostCopy
                            ? "\nYour character's progress is kept in your guest profile."
                            : "\nThe host's world goes into its own save slot.");
                rows.Add(new Entry("Cancel", _coop.CancelWorldJoin));
                primary = new Entry(_window.ViewLeavesHostCopy ? "Leave and join" : "Save and join", ConfirmWorldJoin);
            }
            else if (_window.ViewModsPrompt &&
                _window.ViewMods.Deciding)
            {
                body = _window.ViewMods.Text ?? "";
                rows.Add(new Entry("Join anyway", _coop.Mods.JoinAnyway, _window.ViewMods.CanJoinAnyway));
                primary = new Entry("Cancel", _coop.Mods.Cancel);
            }
            else if (_confirmEndSession)
            {
                body = mode == CoopMenuUI.Mode.Hosting
                    ? "End this co-op session?\n" + (net.PeerCount > 0
                        ? net.PeerCount + (net.PeerCount == 1 ? " guest" : " guests") + " will be disconnected. Your world stays loaded."
                        : "You will stop hosting. Your world stays loaded.")
                    : "Disconnect from " + HostName(net) + "'s session?\nYour guest profile will be saved.";
                rows.Add(new Entry(mode == CoopMenuUI.Mode.Hosting ? "Yes, end session" : "Yes, disconnect", ConfirmEndSession));
                primary = new Entry("Cancel", CancelEndSessionConfirm);
            }

            // A failed join names the address and offers both ways out.
            else if (_window.ViewMode == CoopMenuUI.Mode.Closed && _window.ViewJoinFailure.Length > 0)
            {
                body = "Could not join " + _coop.JoinDestination + ".\n" + _window.ViewJoinFailure;
                rows.Add(new Entry("Back to the list", _coop.DismissJoinFailure));
                primary = new Entry("Retry", _coop.RetryJoin);
            }
            else if (_window.ViewMode == CoopMenuUI.Mode.Closed && _coop.Reconnect.Active)
            {
                // The attempt shown is one-based, so with Attempt 0 of MaxAttempts 3 the body
                // reads "attempt 1/3".
                int seconds = _coop.Reconnect.SecondsRemaining(Time.unscaledTime);
                body = "Connection lost. Reconnecting to " + (_coop.Reconnect.Target?.Label ?? "host") + "\n" +
                    "in " + seconds + "s (attempt " + (_coop.Reconnect.Attempt + 1) + "/" +
                    _coop.Reconnect.MaxAttempts + ")...";
                rows.Add(new Entry("Cancel reconnect", _coop.CancelReconnect));
                primary = new Entry("Reconnect now", _coop.TriggerReconnectNow);
            }
            else if (mode == CoopMenuUI.Mode.Connecting)
            {
                body = _coop.JoinProgress.Length > 0
                    ? _coop.JoinProgress + "..."
                    : "Connecting to " + (net.OverSteam ? net.HostLabel : _coop.JoinDestination) + "...";
                // Cancel is disabled while the world is being left, saved or loaded.
                primary = new Entry("Cancel", () => _window.EndSession("Connection cancelled"),
                    !_coop.LeavingWorld && !_coop.SavingBeforeJoin && !GameState.currentlyLoading);
            }
            else if (mode == CoopMenuUI.Mode.Hosting)
            {
                body = Hosting(net, rows, out primary);
            }
            else if (mode == CoopMenuUI.Mode.Joined)
            {
                body = "You sail in " + HostName(net) + "'s world." +
                    (_window.ViewSharedWallet
                        ? "\nThe crew spends the host's money."
                        : "\nWallets are personal; rewards are divided.");
                rows.Add(SettingsEntry());
                primary = new Entry("Disconnect", RequestEndSessionConfirm);
            }
            else
            {
                body = JoinList(rows, out primary, _place == Place.World);
            }

            if (_windowEntry != null && _windowEntry.Text != null)
            {
                _windowEntry.Text.text = Clip("More (" + CoopKeybinds.FormatKey(Plugin.Cfg.MenuKey.Value) + ")", 18);
            }
            // The window's status message is appended unless the body already contains it.
            string message = _window.ViewMessage;
            if (message.Length > 0 && body.IndexOf(message, StringComparison.Ordinal) < 0)
            {
                body += "\n" + message;
            }
            Show(body, rows, primary);
        }

        // Lists the sessions to join: Steam friends over Steam, found hosts over LAN.
        private string JoinList(List<Entry> rows, out Entry primary, bool world)
        {
            bool steam = _window.SteamMode;
            // Joins and hosting are disabled while PatchHealth reports a blocker or the world is
            // being left.
            bool unblocked = PatchHealth.Blocker == null && !_coop.LeavingWorld;
            // While typing the primary button joins the typed target; otherwise the World page
            // offers hosting and the Title page shows no primary button.
            primary = _typing ? new Entry("Join", JoinTyped, unblocked) :
                (world ? HostThisWorld() : default(Entry));

            // With a blocker only the network switch and settings remain, and the body names the
            // blocker.
            if (PatchHealth.Blocker != null)
            {
                rows.Add(Network());
                if (!_typing)
                {
                    rows.Add(SettingsEntry());
                }
                return "Co-op is unavailable: " + PatchHealth.Blocker;
            }

            // Entries in last always sit at the bottom; free is what remains for hosts and
            // bookmarks. Example: a saved target, LAN and not typing gives Join again, Join by
            // address, Network and Settings, so free is 1.
            List<Entry> last = new List<Entry>();
            if (_window.ViewSavedTarget.Length > 0)
            {
                last.Add(new Entry("Join again: " + _window.ViewSavedTarget, _window.JoinSaved, unblocked));
            }
            string typed = _window.JoinField ?? "";
            // The caret alternates between "_" and a space every half second.
            string caret = (int)(Time.unscaledTime * 2f) % 2 == 0 ? "_" : " ";
            if (!steam || _window.SteamReady)
            {
                // While typing, Tail keeps the end of a long entry, the part being typed, within
                // 23 characters.
                last.Add(_typing
                    ? new Entry((steam ? "Steam ID: " : "Address: ") + Tail(typed, 23) + caret, JoinTyped, unblocked)
                    : new Entry(steam
                        ? "Join by Steam ID" + (typed.Length > 0 ? ": " + typed : "")
                        : "Join by address: " + (typed.Length > 0 ? typed : "this PC"), StartTyping, unblocked));
            }
            last.Add(Network());
            if (!_typing)
            {
                last.Add(SettingsEntry());
            }
            int free = Rows - last.Count;

            string note;
            if (steam && !_window.SteamReady)
            {
                note = string.IsNullOrEmpty(_window.SteamError) ? "Starting Steam..." : _window.SteamError;
            }
            else if (steam)
            {
                // Only friends who host are listed, up to free rows; a friend on another version
                // is shown but disabled.
                int joinable = 0;
                foreach (SteamFriendInfo friend in _window.SteamFriends)
                {
                    if (!friend.Hosting || joinable >= free)
                    {
                        continue;
                    }
                    SteamFriendInfo chosen = friend;
                    rows.Add(new Entry("Join " + friend.Name + (friend.SameVersion ? "" : " (other version)"),
                        () => _window.JoinFriend(chosen), unblocked && friend.SameVersion));
                    joinable++;
                }
                note = joinable == 0
                    ? "No Steam friend hosts a game right now.\nA host who is not your friend is joined by Steam ID."
                    : "Steam friends who host a game:";
            }
            else
            {
                LanHost[] found = _window.ViewLanHosts;
                for (int i = 0; i < found.Length && i < free; i++)
                {
                    LanHost host = found[i];
                    // Only hosts that report this build's protocol version are joinable; the
                    // others are listed as another version.
                    bool compatible = host.ProtocolVersion == Protocol.Version;
                    // A LAN host is disabled when it reports another protocol version, is locked,
                    // or is full; the label names the first of these that applies.
                    bool full = host.Players >= host.MaxPlayers;
                    string name = string.IsNullOrEmpty(host.HostName) ? "Host" : host.HostName;
                    string status = !compatible ? " (other version)" : !host.Accepting ? " (locked)" : full ? " (full)" : "";
                    rows.Add(new Entry("Join " + name + "  " + host.Players + "/" + host.MaxPlayers + status,
                        () => _window.JoinLan(host), unblocked && compatible && host.Accepting && !full));
                }
                note = found.Length == 0 ? "Looking for games on this network..." : "Games on this network:";
            }
            if (_typing)
            {
                note = (steam ? "Type the host's Steam ID" : "Type the host's address, as the host's Co-op page shows it") + ", then press Enter.";
            }
            else if (world)
            {
                note = "Host this world, or join a game. " + note;
            }

            // Up to two recent hosts fill any slots left, skipping the one already offered as
            // "Join again", matched by label or endpoint ignoring case.
            SavedHostEntry[] saved = _window.ViewBookmarks;
            if (!_typing && saved != null && rows.Count < free)
            {
                for (int shown = 0, i = 0; i < saved.Length && rows.Count < free && shown < 2; i++)
                {
                    SavedHostEntry host = saved[i];
                    if (_window.ViewSavedTarget.Length > 0 &&
                        (string.Equals(host.DisplayLabel, _window.ViewSavedTarget, StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(host.ShortEndpoint, _window.ViewSavedTarget, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }
                    SavedHostEntry chosen = host;
                    rows.Add(new Entry("Recent: " + chosen.DisplayLabel,
                        () => _window.JoinBookmark(chosen), unblocked));
                    shown++;
                }
            }
            // The fixed entries go after the hosts and bookmarks, so they end up at the bottom of
            // the list.
            rows.AddRange(last);
            return note;
        }

        private Entry HostThisWorld()
        {
            bool unblocked = PatchHealth.Blocker == null && !_coop.LeavingWorld;
            // Over Steam, hosting waits until Steam is ready.
            return new Entry("Host this world", _window.HostWorld,
                unblocked && (!_window.SteamMode || _window.SteamReady));
        }

        private string Hosting(CoopNet net, List<Entry> rows, out Entry primary)
        {
            // Copying is disabled for LAN hosting until the window has an address to copy.
            rows.Add(new Entry(net.OverSteam ? "Copy my Steam ID" : "Copy address",
                _window.CopyHostAddress, net.OverSteam || _window.ViewHostAddress.Length > 0));
            rows.Add(new Entry(net.AcceptingClients ? "Lock session" : "Open session", _window.ToggleAccepting));
            rows.Add(new Entry(_window.ViewSharedWallet ? "Money: shared" : "Money: personal",
                () => _window.SharedWallet(!_window.ViewSharedWallet)));
            if (net.OverSteam)
            {
                rows.Add(WhoCanJoin());
            }
            rows.Add(SettingsEntry());
            primary = new Entry("End session", RequestEndSessionConfirm);
            string reach = !net.OverSteam ? "Address: " + _window.ViewHostAddress
                : net.SteamFriendsOnly ? "Over Steam, friends only." : "Over Steam, and on this network.";
            // The body states guests out of the configured maximum, whether the session is locked,
            // and how guests reach it.
            return "You are hosting: " + net.PeerCount + " of " + Plugin.Cfg.MaxClients.Value +
                " guests" + (net.AcceptingClients ? "." : ", locked.") + "\n" + reach;
        }

        // The host's name from the roster, else its Steam label or address.
        private string HostName(CoopNet net)
        {
            // The first roster entry marked as host with a name wins.
            foreach (SessionMemberInfo entry in net.RosterSnapshot)
            {
                if (entry.IsHost && !string.IsNullOrEmpty(entry.Name))
                {
                    return entry.Name;
                }
            }
            return net.OverSteam ? net.HostLabel : _coop.JoinDestination;
        }

        // Switches between Steam and LAN while no session runs.
        private Entry Network()
        {
            // Switching the network is disabled while a session role is active.
            return new Entry("Network: " + (_window.SteamMode ? "Steam" : "LAN"),
                () => _window.UseSteam(!_window.SteamMode), _coop.Net.Role == Role.None);
        }

        private Entry WhoCanJoin()
        {
            // Always enabled, and listed only while hosting over Steam.
            return new Entry("Who can join: " + (_window.SteamFriendsOnly ? "friends" : "anyone"),
                () => _window.FriendsOnly(!_window.SteamFriendsOnly), true);
        }

        private Entry SettingsEntry()
        {
            return new Entry("Settings", OpenSettings);
        }

        // Rows fill from the bottom; unused rows are hidden.
        private void Show(string body, List<Entry> rows, Entry primary)
        {
            _body.text = Wrap(body, BodyWidth, BodyLines);
            // Rows fill from the bottom: with 3 entries, top is 2, rows 0 and 1 hide, and rows 2
            // to 4 show entries 0 to 2. More than Rows entries show only the first Rows.
            int top = Rows - Mathf.Min(rows.Count, Rows);
            for (int i = 0; i < Rows; i++)
            {
                int index = i - top;
                Fill(_rows[i], index >= 0 && index < rows.Count ? rows[index] : default(Entry));
            }
            Fill(_primary, primary);
        }

        /// <summary>
        /// A null label hides the row. A disabled entry keeps its label but loses its action, gets
        /// 40% of the base alpha and becomes unclickable; an enabled entry gets the base ink back.
        /// </summary>
        private static void Fill(Row row, Entry entry)
        {
            bool used = entry.Label != null;
            if (row.Root.activeSelf != used)
            {
                row.Root.SetActive(used);
            }
            row.Action = entry.Enabled ? entry.Action : null;
            if (!used)
            {
                return;
            }
            row.Text.text = Clip(entry.Label, RowWidth);
            Color ink = row.Color;
            if (!entry.Enabled)
            {
                ink.a *= 0.4f;
            }
            row.Text.color = ink;
            if (row.Button != null)
            {
                row.Button.unclickable = !entry.Enabled;
            }
        }

        /// <summary>
        /// Keeps text within width by ending it with "...": a 40-character label at width 37
        /// becomes its first 34 characters plus "...".
        /// </summary>
        private static string Clip(string text, int width)
        {
            return text.Length > width ? text.Substring(0, width - 3) + "..." : text;
        }

        /// <summary>
        /// Keeps the end instead: 30 characters at width 23 become "..." plus the last 20.
        /// </summary>
        private static string Tail(string text, int width)
        {
            return text.Length > width ? "..." + text.Substring(text.Length - width + 3) : text;
        }

        private static string Wrap(string text, int width, int maxLines)
        {
            List<string> lines = new List<string>();
            foreach (string paragraph in (text ?? "").Split('\n'))
            {
                StringBuilder line = new StringBuilder();
                foreach (string word in paragraph.Split(' '))
                {
                    if (line.Length > 0 && line.Length + 1 + word.Length > width)
                    {
                        lines.Add(line.ToString());
                        line.Length = 0;
                    }
                    if (line.Length > 0)
                    {
                        line.Append(' ');
                    }
                    line.Append(word.Length > width ? word.Substring(0, width) : word);
                }
                lines.Add(line.ToString());
            }
            if (lines.Count > maxLines)
            {
                lines.RemoveRange(maxLines, lines.Count - maxLines);
                lines[maxLines - 1] = Clip(lines[maxLines - 1] + "...", width);
            }
            return string.Join("\n", lines.ToArray());
        }
    }
}
