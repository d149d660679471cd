/*
 * Builds a co-op settings page inside the game's pause menu by cloning the game's recovery page
 * and a row/button prefab, swapping their StartMenuButton components for co-op pointer buttons,
 * and grouping rows under three tab containers: General, Audio and Controls. Bind builds the panel
 * once; OpenPage and ClosePage show and hide it; the owner calls Tick every frame to handle
 * Escape, name typing and a Refresh every 0.2 s. Button handlers write straight to Plugin.Cfg
 * entries or call the co-op window, then call Refresh, which redraws only the active tab from
 * config and network state. Caught exceptions are counted, and the third one tears the page down
 * and disables it for the life of this instance.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using SailwindCoop.Avatar;
using SailwindCoop.Net;
using UnityEngine;

namespace SailwindCoop.Runtime
{
    // Game-pause-menu Co-op Settings panel: General, Audio, Controls.
    internal sealed class GameCoopSettingsUI
    {
        /// <summary>
        /// Build and runtime failures both add to _failures, so this limit covers the two combined;
        /// reaching it sets _broken, which is never cleared.
        /// </summary>
        const int MaxFailures = 3;

        /// <summary>
        /// Tab indices index the per-tab arrays and are compared with _activeTab. TabCount sizes
        /// those arrays and drives every tab loop, so a new tab needs a higher TabCount plus
        /// entries in tabNames and tabX in BuildPanel.
        /// </summary>
        const int TabGeneral = 0;
        const int TabAudio = 1;
        const int TabControls = 2;
        const int TabCount = 3;
        /// <summary>
        /// Local Z used for every button (ArrangeButton and the Back button) and every label
        /// (CreateLabel and the hint), which keeps buttons and labels on two separate depth planes
        /// in front of the page.
        /// </summary>
        const float FrontZ = -0.1f;
        const float LabelZ = -0.06f;

        /// <summary>
        /// Panel-local Y positions for elements that all tabs share and that sit outside the tab
        /// containers: the tab row, the hint text, the primary button and Back.
        /// </summary>
        const float TabY = 1.2f;
        const float HintY = -0.17f;
        const float PrimaryY = -0.54f;
        const float BackY = -0.83f;

        const float LabelX = -0.84f;

        /// <summary>
        /// Row n of a tab sits at TopY - n * StepY. For example, the sixth General row (n = 5) sits
        /// at 0.92 - 0.93 = -0.01, just above the hint at -0.17.
        /// </summary>
        const float GeneralTopY = 0.92f;
        const float GeneralStepY = 0.186f;
        const float AudioTopY = 0.92f;
        const float AudioStepY = 0.186f;

        /// <summary>
        /// Reflection handles to the game toggle's private on/off materials. If a field is absent
        /// the handle is null, and the ?. in ResolveTabMaterials then yields null instead of
        /// throwing.
        /// </summary>
        static readonly FieldInfo ToggleOnMat =
            AccessTools.Field(typeof(GPButtonControlToggle), "onMaterial");

        static readonly FieldInfo ToggleOffMat =
            AccessTools.Field(typeof(GPButtonControlToggle), "offMaterial");

        /// <summary>
        /// Materials copied from the game's own settings tabs. When they are null,
        /// ApplyTabVisibility leaves the tab renderers' material as cloned.
        /// </summary>
        Material _tabOnMat;
        Material _tabOffMat;

        readonly CoopBehaviour _coop;
        readonly CoopMenuUI _window;
        /// <summary>
        /// Callbacks from the owner. Back invokes _onBackToCoop after closing, the General primary
        /// button invokes _onTeleport, and _registerScrollBg receives the finished panel once in
        /// BuildPanel.
        /// </summary>
        readonly Action _onBackToCoop;
        readonly Action _onTeleport;
        readonly Action<GameObject> _registerScrollBg;

        // -- panel construction/teardown --------------------------------
        StartMenu _menu;

        /// <summary>
        /// Root of the cloned page. It is null before a successful Bind and after Destroy, and Open
        /// and Refresh test it for that reason.
        /// </summary>
        GameObject _panel;
        // Tab row.
        readonly GameObject[] _tabContainers = new GameObject[TabCount];
        /// <summary>
        /// Parallel arrays indexed by the tab constants. An entry can be null if the prefab lacks
        /// that component, so each use checks for null.
        /// </summary>
        readonly CoopMenuButton[] _tabButtons = new CoopMenuButton[TabCount];
        readonly TextMesh[] _tabTexts = new TextMesh[TabCount];
        readonly Renderer[] _tabRenderers = new Renderer[TabCount];
        /// <summary>
        /// Text colour of the row prefab's first TextMesh, used as the normal ink for every row
        /// button and tab label.
        /// </summary>
        Color _baseButtonColor = Color.black;
        /// <summary>
        /// Starts at General and is not reset by ClosePage, so reopening the page shows the last
        /// tab used.
        /// </summary>
        int _activeTab;

        // -- General tab elements --------------------------------------
        CoopMenuButton _primaryBtn;
        TextMesh _primaryText;
        Color _basePrimaryColor = Color.black;
        TextMesh _hintText;
        Color _baseHintColor = Color.black;
        /// <summary>
        /// _open is the logical open flag. _typingName is true while the name row collects keyboard
        /// text into _nameDraft; the draft reaches the window only through CommitNameDraft.
        /// </summary>
        bool _open, _typingName;
        string _nameDraft = "";
        const float LabelScale = 0.0138f;   // player-facing labels
        const float ButtonTextScale = 0.013f;

        CoopMenuButton _nameBtn;
        TextMesh _nameText;
        CoopMenuButton _avatarBtn;
        TextMesh _avatarText;
        CoopMenuButton _walletBtn;
        TextMesh _walletText;
        CoopMenuButton _slotBtn;
        TextMesh _slotText;
        CoopMenuButton _reconnectBtn;
        TextMesh _reconnectText;
        CoopMenuButton _warningsBtn;
        TextMesh _warningsText;

        // -- Audio tab elements ------------------------------------------
        AudioRowView[] _audioRows;

        /// <summary>
        /// View of one volume row: the config entry it edits, its upper limit (1 or 2), and the
        /// minus/value/plus widgets that RefreshAudio rewrites.
        /// </summary>
        sealed class AudioRowView
        {
            internal ConfigEntry<float> Entry;
            internal float MaxVolume = 1f;
            internal CoopMenuButton MinusBtn;
            internal TextMesh MinusText;
            internal TextMesh ValueText;
            internal CoopMenuButton PlusBtn;
            internal TextMesh PlusText;
        }

        CoopMenuButton _voiceModeBtn;
        TextMesh _voiceModeText;

        // Avatar wave style row in the audio column.
        CoopMenuButton _voiceWavesBtn;
        TextMesh _voiceWavesText;

        // -- Keyboard tab: inline keysetting ---------------------------
        // Keep capture inside the co-op pause panel.
        TextMesh[] _keyButtonTexts;
        // Reused RefreshControls buffers.
        string[] _labelsBuf;
        string[] _conflictsBuf;
        /// <summary>
        /// ListenColor marks a field waiting for input (name typing or key capture); WarnColor
        /// marks keybind conflicts.
        /// </summary>
        static readonly Color ListenColor =
            new Color(0.003f, 0.035f, 0.22f, 1f);
        static readonly Color WarnColor =
            new Color(0.18f, 0.01f, 0f, 1f);

        // -- runtime state ----------------------------------------------
        float _refreshAt;
        /// <summary>
        /// Set once failures reach MaxFailures; Bind, OpenPage and Tick then return at once.
        /// </summary>
        bool _broken;
        /// <summary>
        /// Keeps the layout-mismatch warning in Bind to a single log line per instance.
        /// </summary>
        bool _layoutWarned;
        int _failures;

        /// <summary>
        /// Frame on which name typing ended through Escape or Back. ConsumeEscape compares it with
        /// the current frame so the press that ended typing is reported as handled.
        /// </summary>
        int _typingEndedFrame = -1;

        /// <summary>
        /// The constructor only stores references; no game object exists until Bind succeeds.
        /// </summary>
        internal GameCoopSettingsUI(CoopBehaviour coop, CoopMenuUI window, Action onBackToCoop, Action onTeleport,
            Action<GameObject> registerScrollBg = null)
        {
            _coop = coop; _window = window;
            _onBackToCoop = onBackToCoop;
            _onTeleport = onTeleport;
            _registerScrollBg = registerScrollBg;
        }

        /// <summary>
        /// Needs the flag, a live panel and an active panel, so if the panel is deactivated from
        /// outside the page counts as closed.
        /// </summary>
        internal bool Open => _open && _panel != null && _panel.activeSelf;
        /// <summary>
        /// Typing only counts while the General tab is shown. This getter reads _typingName and
        /// does not change it.
        /// </summary>
        internal bool TypingName => Open && _activeTab == TabGeneral && _typingName;

        /// <summary>
        /// Builds the page from objects the caller supplies: the menu root, the kit parent, the
        /// settings page (for tab materials), the recovery page (as the panel template) and a row
        /// prefab. A null argument or a permanent failure makes the call a no-op. Any exception
        /// goes to FailBuild, which removes partly built objects.
        /// </summary>
        internal void Bind(StartMenu menu, GameObject kit, GameObject settingsUI, GameObject recoveryUI, GameObject rowSource)
        {
            if (_broken) return;
            if (menu == null || kit == null || settingsUI == null || recoveryUI == null || rowSource == null)
                return;
            try
            {
                _menu = menu;
                // Copy the recovery page as the panel template and replace
                // every button on it, including Back.
                if (recoveryUI.transform.Find("button recover") == null ||
                    recoveryUI.transform.Find("button back") == null ||
                    recoveryUI.transform.Find("text") == null ||
                    recoveryUI.transform.Find("bg (1)") == null)
                {
                    if (!_layoutWarned)
                    {
                        _layoutWarned = true;
                        Plugin.Logger?.LogWarning("[GameSettings] Recovery panel layout differs from expected; use " + CoopKeybinds.FormatKey(Plugin.Cfg.MenuKey.Value) + " -> Settings");
                    }
                    return;
                }

                ResolveTabMaterials(settingsUI);

                BuildPanel(menu.transform, kit.transform, recoveryUI, rowSource);
                // Unsubscribing before subscribing leaves a single handler attached however many
                // times Bind succeeds.
                CoopKeybinds.Changed -= OnKeybindsChanged;
                CoopKeybinds.Changed += OnKeybindsChanged;
                Plugin.Logger?.LogInfo("[GameSettings] Native Co-op Settings page attached");
            }
            catch (Exception e) { FailBuild(e); }
        }

        // Reuse the settings template's own tab materials for the active tab.
        void ResolveTabMaterials(GameObject settingsUI)
        {
            _tabOnMat = null;
            _tabOffMat = null;
            // Takes the first GPButtonControlToggle found, including inactive ones. If there is
            // none, both materials stay null from the reset above.
            var firstTab = settingsUI.GetComponentInChildren<GPButtonControlToggle>(true);
            if (firstTab == null) return;
            _tabOnMat = ToggleOnMat?.GetValue(firstTab) as Material;
            _tabOffMat = ToggleOffMat?.GetValue(firstTab) as Material;
        }

        /// <summary>
        /// Order matters here. The clone is made and filled under kit, and each row button is also
        /// cloned under kit before being reparented into its tab container. Only at the end is the
        /// panel moved under menuRoot, hidden and stored in _panel.
        /// </summary>
        void BuildPanel(Transform menuRoot, Transform kit, GameObject recoveryUI, GameObject rowSource)
        {
            // Instantiate the recovery page directly into the kit.
            var panelObj = UnityEngine.Object.Instantiate(recoveryUI, kit);
            panelObj.name = "coop settings UI";
            var pt = panelObj.transform;

            var title = pt.Find("bg (1)")?.GetComponentInChildren<TextMesh>(true);
            if (title != null)
            {
                title.text = "Co-op Settings";
                // Shrinks the cloned title to 88% of its existing scale so the longer text fits.
                title.transform.localScale *= 0.88f;
            }

            // The recovery page's own buttons are reused. Back calls Back(), and Recover becomes
            // the shared primary button, whose action OnPrimaryPressed picks by active tab.
            var backBtn = pt.Find("button back")!.gameObject;
            SwapToButton<CoopMenuButton>(backBtn, b => b.Pressed = Back);
            backBtn.transform.localPosition = new Vector3(0f, BackY, FrontZ);

            var recoverBtn = pt.Find("button recover")!.gameObject;
            SwapToButton<CoopMenuButton>(recoverBtn, b => b.Pressed = OnPrimaryPressed);
            _primaryBtn = recoverBtn.GetComponentInChildren<CoopMenuButton>(true);
            _primaryText = recoverBtn.GetComponentInChildren<TextMesh>(true);
            _basePrimaryColor = _primaryText != null ? _primaryText.color : Color.black;
            // Primary button hit box is 1.18 x 0.22 panel units, with text scale 0.0135.
            ArrangeButton<CoopMenuButton>(recoverBtn.transform, 0f, PrimaryY, 1.18f, 0.22f, 0.0135f);

            // The page's text becomes the shared hint line, styled from the title. Its GameObject
            // is also the template CreateLabel clones, so it must be set up before any tab is
            // built.
            _hintText = pt.Find("text")!.GetComponent<TextMesh>();
            GameMenuUI.StyleParchmentText(_hintText, title);
            _baseHintColor = GameMenuUI.HintInkColor;
            _hintText.color = _baseHintColor;
            _hintText.anchor = TextAnchor.UpperCenter;
            _hintText.alignment = TextAlignment.Center;
            _hintText.transform.localPosition = new Vector3(0f, HintY, LabelZ);
            _hintText.transform.localScale = Vector3.one * 0.0108f;

            // The prefab's text colour is read before any clone changes it. If there is no
            // TextMesh it falls back to black.
            var template = rowSource.GetComponentInChildren<TextMesh>(true);
            _baseButtonColor = template != null ? template.color : Color.black;

            var tabNames = new[] { "General", "Audio", "Controls" };
            // Three tab buttons 0.58 units apart, centred on x = 0.
            var tabX = new float[] { -0.58f, 0f, 0.58f };
            for (int i = 0; i < TabCount; i++)
            {
                // Per-iteration copy so each tab lambda captures its own index, not the final loop
                // value.
                int tabIndex = i;
                CreateButton<CoopMenuButton>(kit, pt, rowSource, "tab button " + tabNames[i], tabX[i], TabY, 0.54f, 0.20f, 0.0135f,
                    btn => btn.Pressed = () => SelectTab(tabIndex), out var tabBtn, out var tabTm);
                if (tabTm != null)
                {
                    tabTm.text = tabNames[i];
                    tabTm.color = _baseButtonColor;
                }
                _tabButtons[i] = tabBtn;
                _tabTexts[i] = tabTm;
                _tabRenderers[i] = tabBtn != null ? tabBtn.GetComponent<Renderer>() : null;

                // An empty container per tab at identity under the panel. Each row of the tab is
                // parented here, so one SetActive on the container shows or hides the whole tab.
                var container = new GameObject("tab " + tabNames[i]);
                container.transform.SetParent(pt, false);
                container.transform.localPosition = Vector3.zero;
                container.transform.localRotation = Quaternion.identity;
                container.transform.localScale = Vector3.one;
                container.SetActive(false);
                _tabContainers[i] = container;
            }

            // These calls run after the hint text is set up, because CreateLabel clones it for
            // every label.
            BuildGeneralTab(kit, _tabContainers[TabGeneral].transform, rowSource);
            BuildAudioTab(kit, _tabContainers[TabAudio].transform, rowSource);
            BuildControlsTab(kit, _tabContainers[TabControls].transform, rowSource);
            _registerScrollBg?.Invoke(panelObj);

            // Passing false keeps the panel's local position, rotation and scale when it moves
            // under the menu root.
            pt.SetParent(menuRoot, false);
            panelObj.SetActive(false);
            _panel = panelObj;
        }

        void BuildGeneralTab(Transform kit, Transform parent, GameObject rowSource)
        {
            // Each General row puts a label at LabelX and a 0.92-wide button at x 0.38. The out
            // parameters fill the fields that RefreshGeneral rewrites and Destroy clears.
            CreateSettingRow(kit, parent, rowSource, "name", "Player name",
                GeneralTopY, LabelScale, 0.38f, 0.92f, 0.175f, ButtonTextScale,
                OnPlayerNamePressed, out _nameBtn, out _nameText);
            CreateSettingRow(kit, parent, rowSource, "avatar", "Avatar",
                GeneralTopY - GeneralStepY, LabelScale, 0.38f, 0.92f, 0.175f, ButtonTextScale,
                OnAvatarPressed, out _avatarBtn, out _avatarText);
            CreateSettingRow(kit, parent, rowSource, "wallet", "Host money",
                GeneralTopY - 2f * GeneralStepY, LabelScale, 0.38f, 0.92f, 0.175f, ButtonTextScale,
                OnWalletPressed, out _walletBtn, out _walletText);
            CreateSettingRow(kit, parent, rowSource, "slot", "Guest save slot",
                GeneralTopY - 3f * GeneralStepY, LabelScale, 0.38f, 0.92f, 0.175f, ButtonTextScale,
                OnSaveSlotPressed, out _slotBtn, out _slotText);
            CreateSettingRow(kit, parent, rowSource, "reconnect", "Auto-reconnect",
                GeneralTopY - 4f * GeneralStepY, LabelScale, 0.38f, 0.92f, 0.175f, ButtonTextScale,
                OnReconnectPressed, out _reconnectBtn, out _reconnectText);
            CreateSettingRow(kit, parent, rowSource, "warnings", "Link warnings",
                GeneralTopY - 5f * GeneralStepY, LabelScale, 0.38f, 0.92f, 0.175f, ButtonTextScale,
                OnWarningsPressed, out _warningsBtn, out _warningsText);
        }

        void BuildAudioTab(Transform kit, Transform parent, GameObject rowSource)
        {
            // Each tuple ties a row to its config entry and its top value. Crew voice goes up to
            // 2, the others to 1.
            var volumeRows = new[]
            {
                (id: "crew_steps", label: "Crew steps & work", entry: Plugin.Cfg.CrewSoundsVolume, max: 1f),
                (id: "emote_voice", label: "Emote shouts", entry: Plugin.Cfg.EmoteVoiceVolume, max: 1f),
                (id: "crew_music", label: "Crew instruments", entry: Plugin.Cfg.CrewMusicVolume, max: 1f),
                (id: "crew_voice", label: "Crew voice", entry: Plugin.Cfg.CrewVoiceVolume, max: 2f),
            };
            _audioRows = new AudioRowView[volumeRows.Length];
            for (int i = 0; i < volumeRows.Length; i++)
            {
                // Row i sits at 0.92 - 0.186 * i. The four volume rows use i = 0 to 3, so the two
                // setting rows below continue at 4 and 5.
                float y = AudioTopY - i * AudioStepY;
                var row = volumeRows[i];
                // Locals copied per iteration so each row's minus and plus lambdas step their own
                // entry with their own limit.
                var cfgEntry = row.entry;
                float maxVol = row.max;
                CreateLabel(parent, "label " + row.id, LabelX, y, LabelScale,
                    TextAnchor.MiddleLeft, TextAlignment.Left, row.label);
                CreateButton<CoopMenuButton>(kit, parent, rowSource, "minus " + row.id,
                    0.10f, y, 0.22f, 0.175f, ButtonTextScale + 0.0025f,
                    btn => btn.Pressed = () => StepAudio(cfgEntry, -1, maxVol), out var minusBtn, out var minusText);
                if (minusText != null) minusText.text = "-";
                // Initial text only; RefreshAudio later replaces it with the clamped value.
                var value = CreateLabel(parent, "value " + row.id, 0.41f, y, ButtonTextScale + 0.001f,
                    TextAnchor.MiddleCenter, TextAlignment.Center, CoopSettingsLogic.FormatVolume(cfgEntry.Value, maxVol));
                CreateButton<CoopMenuButton>(kit, parent, rowSource, "plus " + row.id,
                    0.72f, y, 0.22f, 0.175f, ButtonTextScale + 0.0025f,
                    btn => btn.Pressed = () => StepAudio(cfgEntry, +1, maxVol), out var plusBtn, out var plusText);
                if (plusText != null) plusText.text = "+";
                _audioRows[i] = new AudioRowView { Entry = cfgEntry, MaxVolume = maxVol, MinusBtn = minusBtn, MinusText = minusText,
                    ValueText = value, PlusBtn = plusBtn, PlusText = plusText };
            }

            CreateSettingRow(kit, parent, rowSource, "voice_mode", "Mic mode",
                AudioTopY - 4f * AudioStepY, LabelScale, 0.41f, 0.86f, 0.175f, ButtonTextScale,
                OnVoiceModePressed, out _voiceModeBtn, out _voiceModeText);
            CreateSettingRow(kit, parent, rowSource, "voice_waves", "Avatar waves",
                AudioTopY - 5f * AudioStepY, LabelScale, 0.41f, 0.86f, 0.175f, ButtonTextScale,
                OnVoiceWavesPressed, out _voiceWavesBtn, out _voiceWavesText);
        }

        /// <summary>
        /// Lays out one row per keybind entry. With more than six entries, rows are packed from y
        /// 0.96 down to -0.02. For example, 8 entries give stepY = 0.98 / 7 = 0.14, a button height
        /// of min(0.175, 0.122) = 0.122, and smaller text.
        /// </summary>
        void BuildControlsTab(Transform kit, Transform parent, GameObject rowSource)
        {
            var entries = CoopKeybinds.Entries;
            _keyButtonTexts = new TextMesh[entries.Length];
            bool dense = entries.Length > 6;
            float topY = dense ? 0.96f : GeneralTopY;
            float stepY = dense ? 0.98f / Mathf.Max(1, entries.Length - 1) : GeneralStepY;
            float buttonHeight = Mathf.Min(0.175f, stepY - 0.018f);
            float rowLabelScale = dense ? 0.0128f : LabelScale;
            float rowButtonScale = dense ? 0.0122f : 0.0132f;

            for (int i = 0; i < entries.Length; i++)
            {
                int index = i;
                float y = topY - stepY * i;
                CreateLabel(parent, "label " + entries[i].Id, LabelX, y, rowLabelScale,
                    TextAnchor.MiddleLeft, TextAlignment.Left, entries[i].Label);
                CreateButton<CoopKeybindButton>(kit, parent, rowSource, "key " + entries[i].Id,
                    0.40f, y, 0.88f, buttonHeight, rowButtonScale,
                    btn =>
                    {
                        // Clicking the row that is already listening cancels its capture and
                        // redraws it. Clicking any other row starts a capture for that row with
                        // the game-menu source.
                        btn.Pressed = () =>
                        {
                            if (CoopKeybinds.IsListening &&
                                CoopKeybinds.ActiveSource == KeyCaptureSource.GameMenu &&
                                CoopKeybinds.ActiveIndex == index)
                            {
                                CoopKeybinds.CancelCapture(KeyCaptureSource.GameMenu);
                                Refresh();
                            }
                            else
                            {
                                CoopKeybinds.BeginCapture(index, KeyCaptureSource.GameMenu);
                            }
                        };
                        // When the button reports it is disabled, any capture started from this
                        // page is dropped (see OnKeyButtonDisabled).
                        btn.Disabled = OnKeyButtonDisabled;
                    }, out _, out var keyTm);
                // Only the text is kept, because RefreshControls rewrites each key label and
                // colour.
                _keyButtonTexts[i] = keyTm;
            }
        }

        /// <summary>
        /// A setting row is a left-aligned label plus one button whose press runs the given
        /// handler.
        /// </summary>
        void CreateSettingRow(Transform kit, Transform parent, GameObject rowSource, string id, string label,
            float y, float labelScale, float btnX, float btnWidth, float btnHeight, float btnTextScale,
            Action pressed, out CoopMenuButton button, out TextMesh buttonText)
        {
            CreateLabel(parent, "label " + id, LabelX, y, labelScale, TextAnchor.MiddleLeft, TextAlignment.Left, label);
            CreateButton<CoopMenuButton>(kit, parent, rowSource, "btn " + id, btnX, y,
                btnWidth, btnHeight, btnTextScale, btn => btn.Pressed = pressed, out button, out buttonText);
        }

        /// <summary>
        /// Clones the hint text object, so each label inherits its font and material, then sets
        /// position, scale, anchor, ink and text. This needs _hintText to be set already.
        /// </summary>
        TextMesh CreateLabel(Transform parent, string name, float x, float y, float scale,
            TextAnchor anchor, TextAlignment alignment, string initialText)
        {
            var obj = UnityEngine.Object.Instantiate(_hintText.gameObject, parent);
            obj.name = name;
            obj.SetActive(true);
            obj.transform.localPosition = new Vector3(x, y, LabelZ);
            obj.transform.localScale = Vector3.one * scale;
            var tm = obj.GetComponent<TextMesh>();
            tm.anchor = anchor;
            tm.alignment = alignment;
            tm.color = GameMenuUI.InkColor;
            tm.text = initialText;
            return tm;
        }

        /// <summary>
        /// Clones the row prefab under kit and replaces its buttons with T. It then reparents the
        /// clone into the tab container at unit scale and positions it. SwapToButton throws when no
        /// button host exists, so once it returns the button out value is found; text can still be
        /// null.
        /// </summary>
        GameObject CreateButton<T>(Transform kit, Transform parent, GameObject rowSource, string name, float x, float y,
            float width, float height, float textScale, Action<T> configure, out T button, out TextMesh text)
            where T : GoPointerButton
        {
            // Use instantiated buttons as stable templates: copy the game's
            // own row/button prefab instead of building a standalone cube.
            var obj = UnityEngine.Object.Instantiate(rowSource, kit);
            obj.name = name;
            obj.SetActive(true);

            SwapToButton(obj, configure);
            button = obj.GetComponentInChildren<T>(true);
            text = obj.GetComponentInChildren<TextMesh>(true);
            if (text != null)
            {
                text.anchor = TextAnchor.MiddleCenter;
                text.alignment = TextAlignment.Center;
            }

            // Local values are kept and scale is forced to one, so the width and height set by
            // ArrangeButton are in panel units.
            obj.transform.SetParent(parent, false);
            obj.transform.localScale = Vector3.one;
            ArrangeButton<T>(obj.transform, x, y, width, height, textScale);
            return obj;
        }

        /// <summary>
        /// Replaces every StartMenuButton in the hierarchy with a new T on the same GameObject,
        /// also removing components whose type is named Outline. configure then wires the handler.
        /// DestroyImmediate makes the old components disappear before AddComponent and before later
        /// GetComponentInChildren lookups. Having no host, or a failed AddComponent, throws; during
        /// Bind that reaches FailBuild.
        /// </summary>
        static void SwapToButton<T>(GameObject button, Action<T> configure) where T : GoPointerButton
        {
            int swapped = 0;
            foreach (var sb in button.GetComponentsInChildren<StartMenuButton>(true))
            {
                var host = sb.gameObject;
                UnityEngine.Object.DestroyImmediate(sb);
                foreach (var component in host.GetComponents<Component>())
                    if (component != null && component.GetType().Name == "Outline")
                        UnityEngine.Object.DestroyImmediate(component);
                var pointerButton = host.AddComponent<T>();
                if (pointerButton == null)
                    throw new InvalidOperationException("Failed to attach " + typeof(T).Name + " to " + host.name);
                configure(pointerButton);
                swapped++;
            }
            if (swapped == 0)
                throw new InvalidOperationException("No StartMenuButton host found on " + button.name);
        }

        /// <summary>
        /// Puts the root at (x, y, FrontZ). The X and Y scale of the pointer button's object become
        /// the hit-box width and height, with its Z scale kept; the first TextMesh gets a uniform
        /// text scale.
        /// </summary>
        static void ArrangeButton<T>(Transform root, float x, float y, float width, float height, float textScale)
            where T : GoPointerButton
        {
            root.localPosition = new Vector3(x, y, FrontZ);
            var hit = root.GetComponentInChildren<T>(true)?.transform;
            if (hit != null)
                hit.localScale = new Vector3(width, height, hit.localScale.z);
            var tm = root.GetComponentInChildren<TextMesh>(true);
            if (tm != null)
                tm.transform.localScale = Vector3.one * textScale;
        }

        // -- public API ---------------------------------------------------
        internal void OpenPage()
        {
            // Cancels any capture started from the co-op window first, so only this page's capture
            // source can be active. It then shows the remembered tab and redraws it.
            if (_broken || _panel == null) return;
            try
            {
                CoopKeybinds.CancelCapture(KeyCaptureSource.CoopWindow);
                _typingName = false;
                _open = true;
                _panel.SetActive(true);
                ApplyTabVisibility();
                Refresh();
                // When automatic sync is off, this pushes the newly shown buttons' transforms to
                // physics so pointer raycasts this frame hit their colliders.
                if (!Physics.autoSyncTransforms) Physics.SyncTransforms();
            }
            catch (Exception e) { FailRuntime(e); }
        }

        /// <summary>
        /// Works in any state, even without Bind: it cancels game-menu capture, drops typing
        /// without committing and hides the panel if one exists.
        /// </summary>
        internal void ClosePage()
        {
            CoopKeybinds.CancelCapture(KeyCaptureSource.GameMenu);
            _typingName = false;
            _open = false;
            if (_panel != null) _panel.SetActive(false);
            if (!Physics.autoSyncTransforms) Physics.SyncTransforms();
        }

        /// <summary>
        /// Each call goes back one level. It first ends name typing without committing the draft,
        /// otherwise it cancels a capture started from this page, and only then closes the page and
        /// returns to the co-op window.
        /// </summary>
        internal void Back()
        {
            if (_typingName)
            {
                _typingName = false;
                _typingEndedFrame = Time.frameCount;
                UISoundPlayer.instance?.PlayUISound(UISounds.exit, 1f, 1.1f);
                Refresh();
                return;
            }
            if (CoopKeybinds.IsListening && CoopKeybinds.ActiveSource == KeyCaptureSource.GameMenu)
            {
                CoopKeybinds.CancelCapture(KeyCaptureSource.GameMenu, true);
                Refresh();
                return;
            }
            UISoundPlayer.instance?.PlayUISound(UISounds.exit, 1f, 1.1f);
            ClosePage();
            _onBackToCoop?.Invoke();
        }

        /// <summary>
        /// Returns true when Escape counts as handled by this page: ending name typing, a press on
        /// the frame typing already ended, cancelling this page's capture, or whatever SuppressFor
        /// reports for the game-menu source. Unlike Back, it never closes the page.
        /// </summary>
        internal bool ConsumeEscape()
        {
            if (_typingName)
            {
                _typingName = false;
                _typingEndedFrame = Time.frameCount;
                UISoundPlayer.instance?.PlayUISound(UISounds.exit, 1f, 1.1f);
                Refresh();
                return true;
            }
            // Covers Escape reaching this method after Tick or Back already ended typing in the
            // same frame.
            if (_typingEndedFrame == Time.frameCount) return true;
            if (CoopKeybinds.IsListening && CoopKeybinds.ActiveSource == KeyCaptureSource.GameMenu)
            {
                CoopKeybinds.CancelCapture(KeyCaptureSource.GameMenu, true);
                Refresh();
                return true;
            }
            if (CoopKeybinds.SuppressFor(KeyCaptureSource.GameMenu)) return true;
            return false;
        }

        /// <summary>
        /// Per-frame driver. Escape calls Back only outside the playing-and-not-loading state, and
        /// only when no modal overlay, avatar-menu Escape or keybind suppression has claimed the
        /// press. Exceptions count toward MaxFailures through FailRuntime.
        /// </summary>
        internal void Tick()
        {
            if (_broken || !Open) return;
            try
            {
                bool gameplayLocked = GameState.playing && !GameState.currentlyLoading;
                if (!gameplayLocked &&
                    !_coop.ModalOverlayOpen &&
                    !_coop.AvatarConsumedEscapeThisFrame &&
                    !CoopKeybinds.SuppressGameplayInput &&
                    Input.GetKeyDown(KeyCode.Escape))
                { Back(); return; }
                // The name draft reads keys only when no modal overlay is open and keybinds are
                // not suppressing gameplay input.
                if (_typingName && !_coop.ModalOverlayOpen &&
                    !CoopKeybinds.SuppressGameplayInput)
                    ReadNameTyping();
                // Picks up changes made elsewhere, such as network role, host wallet or config, at
                // most once every 0.2 s of unscaled time.
                if (Open && Time.unscaledTime >= _refreshAt) Refresh();
            }
            catch (Exception e) { FailRuntime(e); }
        }

        /// <summary>
        /// Out-of-range indices are ignored. Switching tabs drops name typing without committing,
        /// and cancels a capture only when the tab actually changes.
        /// </summary>
        void SelectTab(int tabIndex)
        {
            if (tabIndex < 0 || tabIndex >= TabCount) return;
            UISoundPlayer.instance?.PlayUISound(UISounds.buttonForward, 1f, 1.1f);
            if (_typingName) _typingName = false;
            if (_activeTab != tabIndex)
                CoopKeybinds.CancelCapture(KeyCaptureSource.GameMenu);
            _activeTab = tabIndex;
            ApplyTabVisibility();
            Refresh();
            if (!Physics.autoSyncTransforms) Physics.SyncTransforms();
        }

        /// <summary>
        /// Calls SetActive only when a container's state differs, swaps tab materials only if both
        /// lookups found them, and resets each tab label to the base ink.
        /// </summary>
        void ApplyTabVisibility()
        {
            for (int i = 0; i < TabCount; i++)
            {
                bool on = i == _activeTab;
                if (_tabContainers[i] != null && _tabContainers[i].activeSelf != on)
                    _tabContainers[i].SetActive(on);

                if (_tabRenderers[i] != null)
                {
                    var mat = on ? _tabOnMat : _tabOffMat;
                    if (mat != null)
                        _tabRenderers[i].sharedMaterial = mat;
                }
                if (_tabTexts[i] != null)
                    _tabTexts[i].color = _baseButtonColor;
            }
        }

        // -- General tab button handlers ---------------------------------
        void OnPlayerNamePressed()
        {
            // A click on the name row ends any pending key capture. The first click starts editing
            // from the window's current name (falling back to config, then "Player"); the next
            // click commits the draft.
            CoopKeybinds.CancelCapture(KeyCaptureSource.GameMenu);
            // Click the row once to edit. Esc cancels, Enter commits.
            if (_typingName)
            {
                CommitNameDraft();
                UISoundPlayer.instance?.PlayUISound(UISounds.buttonForward, 1f, 1.1f);
                Refresh();
                return;
            }
            _nameDraft = _window.PlayerNameField ?? Plugin.Cfg.PlayerName.Value ?? "Player";
            _typingName = true;
            UISoundPlayer.instance?.PlayUISound(UISounds.buttonForward, 1f, 1.25f);
            Refresh();
        }

        void OnAvatarPressed()
        {
            // Never strand a half-edited name draft while opening another
            // panel.
            CommitNameDraftIfTyping();
            // The draft was committed just above, so the avatar menu opens with no text edit
            // pending.
            UISoundPlayer.instance?.PlayUISound(UISounds.buttonForward, 1f, 1.10f);
            _coop.ToggleAvatarMenu();
        }

        void OnWalletPressed()
        {
            _typingName = false;
            // While connected as a client the host decides the wallet mode, so the press is
            // ignored; RefreshGeneral greys the button in that same state.
            if (_coop.Net.Role == Role.Client && _coop.Net.State == LinkState.Connected) return;
            _window.SharedWallet(!Plugin.Cfg.SharedWallet.Value);
            UISoundPlayer.instance?.PlayUISound(UISounds.buttonForward, 1f, 1.1f);
            Refresh();
        }

        void OnSaveSlotPressed()
        {
            _typingName = false;
            // The guest save slot can change only while not networked and not leaving the world or
            // saving before a join. CycleSaveSlot advances it by one under its own wrap rules.
            if (_coop.Net.Role != Role.None ||
                _coop.LeavingWorld || _coop.SavingBeforeJoin) return;
            Plugin.Cfg.CoopSaveSlot.Value =
                CoopSettingsLogic.CycleSaveSlot(Plugin.Cfg.CoopSaveSlot.Value, +1);
            UISoundPlayer.instance?.PlayUISound(UISounds.buttonForward, 1f, 1.1f);
            Refresh();
        }

        void OnReconnectPressed()
        {
            _typingName = false;
            // Config entries are written directly; the new value appears in the button after
            // Refresh.
            Plugin.Cfg.AutoReconnect.Value = !Plugin.Cfg.AutoReconnect.Value;
            UISoundPlayer.instance?.PlayUISound(UISounds.buttonForward, 1f, 1.1f);
            Refresh();
        }

        void OnWarningsPressed()
        {
            _typingName = false;
            Plugin.Cfg.ConnectionIndicator.Value =
                !Plugin.Cfg.ConnectionIndicator.Value;
            UISoundPlayer.instance?.PlayUISound(UISounds.buttonForward, 1f, 1.1f);
            Refresh();
        }

        // -- Audio tab button handlers -----------------------------------
        void OnVoiceModePressed()
        {
            // Three mic states stored in two booleans, cycling off, then push-to-talk, then open
            // mic, then off again.
            _typingName = false;
            if (!Plugin.Cfg.VoiceEnabled.Value)
            {
                // off -> Push-to-Talk
                Plugin.Cfg.VoiceEnabled.Value = true;
                // Turning the mic off leaves VoiceOpenMic true. Resetting it here makes the cycle
                // go from off to push-to-talk instead of straight to open mic.
                Plugin.Cfg.VoiceOpenMic.Value = false;
            }
            else if (!Plugin.Cfg.VoiceOpenMic.Value)
            {
                // PTT -> Open Mic
                Plugin.Cfg.VoiceOpenMic.Value = true;
            }
            else
            {
                // Open Mic -> off
                Plugin.Cfg.VoiceEnabled.Value = false;
            }
            UISoundPlayer.instance?.PlayUISound(UISounds.buttonForward, 1f, 1.1f);
            Refresh();
        }

        // see CoopSettingsLogic.CycleVoiceWavesMode
        void OnVoiceWavesPressed()
        {
            // The mode is stored as an int. CycleVoiceWavesMode steps it, and FormatVoiceWavesMode
            // turns it into the button text in RefreshAudio.
            Plugin.Cfg.VoiceVisualMode.Value =
                CoopSettingsLogic.CycleVoiceWavesMode(Plugin.Cfg.VoiceVisualMode.Value, +1);
            UISoundPlayer.instance?.PlayUISound(UISounds.buttonForward, 1f, 1.1f);
            Refresh();
        }

        /// <summary>
        /// StepVolume picks the step and clamps to the row's limit. The click sound's pitch is 0.95
        /// for minus and 1.15 for plus.
        /// </summary>
        void StepAudio(ConfigEntry<float> entry, int delta, float maxVolume = 1f)
        {
            if (entry == null) return;
            entry.Value = CoopSettingsLogic.StepVolume(entry.Value, delta, maxVolume);
            UISoundPlayer.instance?.PlayUISound(UISounds.buttonForward, 1f,
                delta < 0 ? 0.95f : 1.15f);
            Refresh();
        }

        /// <summary>
        /// The shared primary button acts per tab. General teleports only when teleport is
        /// available and the player is not in bed, the same test that greys it in RefreshGeneral.
        /// Audio restores the audio and voice defaults. Controls resets the co-op keybinds.
        /// </summary>
        void OnPrimaryPressed()
        {
            if (_activeTab == TabGeneral)
            {
                if (!_coop.Teleport.Available || GameState.inBed) return;
                CommitNameDraftIfTyping();
                UISoundPlayer.instance?.PlayUISound(UISounds.buttonForward, 1f, 1.1f);
                _onTeleport?.Invoke();
            }
            else if (_activeTab == TabAudio)
            {
                // Besides the four volumes and the mic mode, this also resets noise suppression,
                // input device, mic gain, detection threshold and waves mode, which have no row on
                // this tab.
                Plugin.Cfg.CrewSoundsVolume.Value = 0.7f;
                Plugin.Cfg.EmoteVoiceVolume.Value = 1f;
                Plugin.Cfg.CrewMusicVolume.Value = 1f;
                Plugin.Cfg.CrewVoiceVolume.Value = 1f;
                Plugin.Cfg.VoiceEnabled.Value = true;
                Plugin.Cfg.VoiceOpenMic.Value = false;
                Plugin.Cfg.VoiceNoiseSuppression.Value = true;
                Plugin.Cfg.VoiceInputDevice.Value = "";
                Plugin.Cfg.VoiceMicGain.Value = 1f;
                Plugin.Cfg.VoiceVadThreshold.Value = 0.45f;
                Plugin.Cfg.VoiceVisualMode.Value = 2;
                // Voice may be null, hence the ?.; the mic test is switched off.
                _coop.Voice?.SetMicTest(false); // fresh test state
                UISoundPlayer.instance?.PlayUISound(UISounds.buttonForward, 1f, 1.4f);
                Refresh();
            }
            else if (_activeTab == TabControls)
            {
                CoopKeybinds.ResetAllToDefaults(true);
                Refresh();
            }
        }

        /// <summary>
        /// Used before leaving the name row for another action (avatar menu, teleport) so a typed
        /// draft is kept instead of dropped.
        /// </summary>
        void CommitNameDraftIfTyping()
        {
            if (!_typingName) return;
            CommitNameDraft();
        }

        /// <summary>
        /// Typing is cleared before the draft is handed to the window's SetPlayerName.
        /// </summary>
        void CommitNameDraft()
        {
            _typingName = false;
            _window.SetPlayerName(_nameDraft);
        }

        /// <summary>
        /// Reads one frame of keys into the draft. Escape cancels without saving and Ctrl+V appends
        /// the trimmed clipboard text. Backspace deletes one character, Enter or Return commits at
        /// once and ignores the rest of that frame's input, and other non-control characters are
        /// appended. Refresh runs only when the draft changed.
        /// </summary>
        void ReadNameTyping()
        {
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                _typingName = false;
                _typingEndedFrame = Time.frameCount;
                UISoundPlayer.instance?.PlayUISound(UISounds.exit, 1f, 1.1f);
                Refresh();
                return;
            }
            string draft = _nameDraft ?? "";
            string original = draft;
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            if (ctrl && Input.GetKeyDown(KeyCode.V))
            {
                string clip = GUIUtility.systemCopyBuffer ?? "";
                draft += clip.Trim();
            }
            string input = Input.inputString;
            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                if (c == '\b')
                {
                    if (draft.Length > 0) draft = draft.Substring(0, draft.Length - 1);
                }
                else if (c == '\n' || c == '\r')
                {
                    _nameDraft = draft;
                    CommitNameDraft();
                    UISoundPlayer.instance?.PlayUISound(UISounds.buttonForward, 1f, 1.1f);
                    Refresh();
                    return;
                }
                else if (!char.IsControl(c))
                {
                    draft += c;
                }
            }
            // The 32-character cap applies after all of this frame's input. For example, a
            // 30-character draft plus a 5-character paste keeps only the first 32.
            if (draft.Length > 32) draft = draft.Substring(0, 32);
            if (draft == original)
                return;

            _nameDraft = draft;
            _refreshAt = 0f;
            Refresh();
        }

        // -- refresh ----------------------------------------------------
        internal void Refresh()
        {
            // No-op before Bind or after Destroy. It redraws the co-op window view and then only
            // the active tab, so hidden tabs are brought up to date when selected. It also
            // schedules the next periodic refresh 0.2 s ahead.
            if (_panel == null) return;
            _refreshAt = Time.unscaledTime + 0.2f;
            _window.RefreshView();

            if (_activeTab == TabGeneral) { RefreshGeneral(); return; }
            if (_activeTab == TabAudio) { RefreshAudio(); return; }
            RefreshControls();
        }

        void RefreshGeneral()
        {
            string personalName = _window.PlayerNameField ?? Plugin.Cfg.PlayerName.Value ?? "Player";
            if (_typingName)
            {
                // The caret toggles every half second of unscaled time and is redrawn by the 0.2 s
                // periodic refresh or by typing.
                string caret = (int)(Time.unscaledTime * 2f) % 2 == 0 ? "_" : " ";
                // The draft shows its end, so the caret stays visible. Tail(…, 18) turns a
                // 25-character draft into "..." plus its last 15 characters, 18 characters in all.
                SetButton(_nameBtn, _nameText, Tail(_nameDraft ?? "", 18) + caret, _baseButtonColor, true, ListenColor);
            }
            else SetButton(_nameBtn, _nameText, Clip(personalName, 20), _baseButtonColor, true);

            SetButton(_avatarBtn, _avatarText, Clip(AvatarCatalog.DisplayNameFor(AvatarCatalog.CurrentSelection), 20),
                _baseButtonColor, true);

            // As a connected client the text shows the host's wallet mode from the window's view
            // and the button is disabled.
            bool locked = _coop.Net.Role == Role.Client && _coop.Net.State == LinkState.Connected;
            string walletText = locked
                ? (_window.ViewSharedWallet ? "Shared (host)" : "Personal (host)")
                : (Plugin.Cfg.SharedWallet.Value ? "Shared wallet" : "Personal (split)");
            SetButton(_walletBtn, _walletText, walletText, _baseButtonColor, !locked);

            // Same condition as the guard in OnSaveSlotPressed, so the greyed look matches when
            // presses are ignored.
            bool slotEditable = _coop.Net.Role == Role.None &&
                                !_coop.LeavingWorld && !_coop.SavingBeforeJoin;
            SetButton(_slotBtn, _slotText,
                CoopSettingsLogic.FormatSaveSlot(Plugin.Cfg.CoopSaveSlot.Value), _baseButtonColor, slotEditable);
            SetButton(_reconnectBtn, _reconnectText,
                Plugin.Cfg.AutoReconnect.Value ? "ON" : "OFF", _baseButtonColor, true);
            SetButton(_warningsBtn, _warningsText,
                Plugin.Cfg.ConnectionIndicator.Value ? "ON" : "OFF", _baseButtonColor, true);

            // Same test as the teleport branch of OnPrimaryPressed.
            bool tpOk = _coop.Teleport.Available && !GameState.inBed;
            SetButton(_primaryBtn, _primaryText, "Teleport to boat", _basePrimaryColor, tpOk);
            if (_hintText != null)
            {
                if (_typingName)
                {
                    _hintText.color = ListenColor;
                    _hintText.text = "Type your player name\nEnter: save   |   Esc: cancel";
                }
                else
                {
                    _hintText.color = _baseHintColor;
                    _hintText.text = locked
                        ? "Host money is controlled by the host\nSave slot is used when joining a host"
                        : "Click a setting to edit or toggle\nSave slot is used when joining a host";
                }
            }
        }

        void RefreshAudio()
        {
            if (_audioRows != null)
            {
                for (int i = 0; i < _audioRows.Length; i++)
                {
                    var row = _audioRows[i];
                    // A MaxVolume of 0.1 or less is treated as 1. The shown value is clamped, and
                    // minus or plus greys out within 0.005 of 0 or the limit; for example, crew
                    // voice at 2.0 with limit 2 greys the plus button.
                    float maxVol = row.MaxVolume > 0.1f ? row.MaxVolume : 1f;
                    float v = Mathf.Clamp(row.Entry.Value, 0f, maxVol);
                    if (row.ValueText != null) row.ValueText.text = CoopSettingsLogic.FormatVolume(v, maxVol);
                    SetButton(row.MinusBtn, row.MinusText, "-", _baseButtonColor, v > 0.005f);
                    SetButton(row.PlusBtn, row.PlusText, "+", _baseButtonColor, v < maxVol - 0.005f);
                }
            }

            string modeText = !Plugin.Cfg.VoiceEnabled.Value ? "Mic off"
                : (Plugin.Cfg.VoiceOpenMic.Value ? "Open mic" : "Push-to-Talk");
            SetButton(_voiceModeBtn, _voiceModeText, modeText, _baseButtonColor, true);

            SetButton(_voiceWavesBtn, _voiceWavesText,
                CoopSettingsLogic.FormatVoiceWavesMode(Plugin.Cfg.VoiceVisualMode.Value),
                _baseButtonColor, true);

            SetButton(_primaryBtn, _primaryText, "Reset Audio Defaults", _basePrimaryColor, true);
            if (_hintText != null)
            {
                _hintText.color = _baseHintColor;
                _hintText.text = "Volume for crew sounds, voice chat & music\nChanges apply immediately";
            }
        }

        void RefreshControls()
        {
            if (_keyButtonTexts == null) return;
            var entries = CoopKeybinds.Entries;
            // Buffers are reallocated only when the entry count changes. FillConflicts then writes
            // each key's label and its conflict text into them.
            if (_labelsBuf == null || _labelsBuf.Length != entries.Length)
            {
                _labelsBuf = new string[entries.Length];
                _conflictsBuf = new string[entries.Length];
            }
            CoopKeybinds.FillConflicts(_labelsBuf, _conflictsBuf);
            int listeningIndex = CoopKeybinds.IsListening && CoopKeybinds.ActiveSource == KeyCaptureSource.GameMenu
                ? CoopKeybinds.ActiveIndex : -1;
            int conflictIndex = -1;
            string conflictNames = "";
            // The capturing row shows a prompt and conflicting rows use the warning ink. The hint
            // names the first conflicting row, unless the last changed row also conflicts, in
            // which case it names that one.
            for (int i = 0; i < entries.Length && i < _keyButtonTexts.Length; i++)
            {
                var tm = _keyButtonTexts[i];
                if (tm == null) continue;
                if (listeningIndex == i)
                {
                    tm.text = "(press key)";
                    tm.color = ListenColor;
                }
                else
                {
                    string conflict = _conflictsBuf[i] ?? "";
                    tm.text = _labelsBuf[i];
                    tm.color = conflict.Length > 0 ? WarnColor : _baseButtonColor;
                    if (conflict.Length > 0 &&
                        (conflictIndex < 0 || i == CoopKeybinds.LastChangedIndex))
                    {
                        conflictIndex = i;
                        conflictNames = conflict;
                    }
                }
            }
            SetButton(_primaryBtn, _primaryText, "Reset Co-op Keys", _basePrimaryColor, true);
            if (_hintText != null)
            {
                // Hint priority: the capture prompt first, then the chosen conflict, then the
                // general help line.
                if (listeningIndex >= 0 && listeningIndex < entries.Length)
                {
                    _hintText.color = ListenColor;
                    _hintText.text = "Press a key for " + entries[listeningIndex].Label +
                        (entries[listeningIndex].AllowNone ? "\nBackspace/Del: clear   |   Esc: cancel" : "\nEsc: cancel");
                }
                else if (conflictIndex >= 0)
                {
                    _hintText.color = WarnColor;
                    _hintText.text = entries[conflictIndex].Label + " (" + _labelsBuf[conflictIndex] +
                        "): " + conflictNames + (entries[conflictIndex].AllowNone
                            ? "\nClick a key to rebind   |   Backspace/Del: clear" : "\nClick a key to rebind");
                }
                else
                {
                    _hintText.color = _baseHintColor;
                    _hintText.text = "Click a key to rebind\nBackspace/Del: clear   |   Esc: cancel";
                }
            }
        }

        /// <summary>
        /// A disabled button keeps its text but gets 40% of the colour's alpha and is marked
        /// unclickable. An override colour, such as ListenColor for typing, replaces the base
        /// colour before the alpha change.
        /// </summary>
        static void SetButton(GoPointerButton btn, TextMesh tm, string text, Color baseColor, bool enabled,
            Color? overrideColor = null)
        {
            if (tm != null)
            {
                tm.text = text;
                var color = overrideColor ?? baseColor;
                if (!enabled) color.a *= 0.4f;
                tm.color = color;
            }
            if (btn != null) btn.unclickable = !enabled;
        }

        /// <summary>
        /// Null or empty gives "". A 25-character name with width 20 becomes its first 17
        /// characters plus "...", 20 characters in all.
        /// </summary>
        static string Clip(string text, int width)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return text.Length > width ? text.Substring(0, width - 3) + "..." : text;
        }

        /// <summary>
        /// Keeps the end of the text: once longer than width, the result is "..." plus the last
        /// width - 3 characters.
        /// </summary>
        static string Tail(string text, int width)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return text.Length > width
                ? "..." + text.Substring(text.Length - width + 3)
                : text;
        }

        /// <summary>
        /// Raised by CoopKeybinds; it redraws only while the page is open.
        /// </summary>
        void OnKeybindsChanged()
        {
            if (_panel != null && Open) Refresh();
        }

        /// <summary>
        /// When a key button is disabled, any capture started from this page is dropped.
        /// </summary>
        void OnKeyButtonDisabled()
        {
            if (CoopKeybinds.IsListening &&
                CoopKeybinds.ActiveSource == KeyCaptureSource.GameMenu)
                CoopKeybinds.CancelCapture(KeyCaptureSource.GameMenu);
        }

        /// <summary>
        /// Build failures always tear down partly built objects and leave _panel null, so a later
        /// Bind can try again until failures reach MaxFailures.
        /// </summary>
        void FailBuild(Exception error)
        {
            Plugin.Logger?.LogError("[GameSettings] " + error);
            _failures++;
            Destroy();
            if (_failures >= MaxFailures)
            {
                _broken = true;
                Plugin.Logger?.LogWarning("[GameSettings] Native Co-op Settings disabled after " + _failures + " failures; use " + CoopKeybinds.FormatKey(Plugin.Cfg.MenuKey.Value) + " -> Settings");
            }
        }

        /// <summary>
        /// Runtime failures keep the panel until the limit and try to back out of the current level
        /// with Back. If Back itself throws, the page is disabled at once.
        /// </summary>
        void FailRuntime(Exception error)
        {
            Plugin.Logger?.LogError("[GameSettings] " + error);
            _failures++;
            if (_failures >= MaxFailures)
            {
                _broken = true;
                Destroy();
                Plugin.Logger?.LogWarning("[GameSettings] Native Co-op Settings disabled after " + _failures + " failures; use " + CoopKeybinds.FormatKey(Plugin.Cfg.MenuKey.Value) + " -> Settings");
                return;
            }
            try { Back(); }
            catch { _broken = true; Destroy(); }
        }

        /// <summary>
        /// Unsubscribes, cancels this page's capture, destroys the panel along with its children,
        /// then drops every cached reference so the null checks elsewhere see an unbuilt page.
        /// _failures and _broken are left as they are, so Bind can rebuild unless the page is
        /// already disabled.
        /// </summary>
        internal void Destroy()
        {
            CoopKeybinds.Changed -= OnKeybindsChanged;
            CoopKeybinds.CancelCapture(KeyCaptureSource.GameMenu);
            _typingName = false;
            _open = false;
            // Unity removes the object at the end of the frame; the references are cleared now
            // either way.
            try { if (_panel != null) UnityEngine.Object.Destroy(_panel); } catch { }
            _panel = null;
            for (int i = 0; i < TabCount; i++)
            {
                _tabContainers[i] = null;
                _tabButtons[i] = null;
                _tabTexts[i] = null;
                _tabRenderers[i] = null;
            }
            _tabOnMat = _tabOffMat = null;
            _primaryBtn = null;
            _primaryText = null; _hintText = null;
            _nameBtn = _avatarBtn = _walletBtn = _slotBtn = _reconnectBtn = _warningsBtn = null;
            _nameText = _avatarText = _walletText = _slotText = _reconnectText = _warningsText = null;
            _audioRows = null;
            _voiceModeBtn = null;
            _voiceModeText = null;
            _voiceWavesBtn = null;
            _voiceWavesText = null;
            _keyButtonTexts = null;
            _labelsBuf = null;
            _conflictsBuf = null;
            _menu = null;
        }
    }
}
