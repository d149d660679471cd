/*
 * Runs an immediate-mode character designer that lets the local player pick an appearance: a
 * modular NPC look edited slot by slot and color by color, a saved outfit, an asset bundle, or a
 * captured world NPC. Each appearance choice ends as a selection key passed to
 * AvatarCatalog.SetSelection, and the editor reads AvatarCatalog.CurrentSelection back to rebuild
 * its working draft when the key changes elsewhere. Draw takes a snapshot of all displayed state
 * on each Layout event and draws every control from those _view fields, so a click changes the
 * live fields and shows up at the next layout pass. TickLate, called separately each frame,
 * resolves the same selection into an NpcPreviewStudio target and renders the preview texture that
 * Draw shows. Open rescans the catalog and resyncs the draft before showing the window, and
 * Dispose destroys every texture the class created.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SailwindCoop.Runtime;
using UnityEngine;

namespace SailwindCoop.Avatar
{
    /// <summary>
    /// Native Unity IMGUI character designer that edits the local player's
    /// appearance selection.
    /// </summary>
    public sealed class AvatarSelectUI : IDisposable
    {
        /// <summary>
        /// Resolves the preview target for the current selection (local only):
        /// an AppearanceDesc key yields the draft's resolved appearance; an
        /// NPC key without a draft yields the legacy key to show.
        /// </summary>
        public delegate bool PreviewResolver(
            string selection,
            out NpcAppearance? resolved,
            out bool isLegacy,
            out string legacyKey,
            out uint tintId,
            out string sig);

        /// <summary>
        /// Public so the host can toggle it. The studio's visibility callback and IsTypingText read
        /// it with Volatile.Read, while Draw only honours a change at the next Layout event,
        /// through _layoutVisible.
        /// </summary>
        public bool Visible;

        /// <summary>
        /// Optional override for preview resolution. When null, ResolveSelectionForStudio falls
        /// back to its own parsing of auto, custom and legacy NPC keys.
        /// </summary>
        public PreviewResolver? ResolvePreview;

        /// <summary>
        /// When set, both Esc and the header Back button invoke it instead of calling Close, so the
        /// caller decides what happens to the window.
        /// </summary>
        public Action? OnBack;

        /// <summary>
        /// Upper bounds only: Draw shrinks the window to keep a 12-pixel margin on each side of
        /// smaller screens.
        /// </summary>
        private const float MaxWindowWidth = 760f;
        private const float MaxWindowHeight = 520f;
        private const float LeftColumnWidth = 266f;

        /// <summary>
        /// Main tab indices. They also index _tabScrolls, so each tab keeps its own scroll
        /// position.
        /// </summary>
        private const int TabCustomize = 0;
        private const int TabOutfits = 1;
        private const int TabBundles = 2;

        /// <summary>
        /// Sub-tab indices inside the Customize tab, stored in _subTab.
        /// </summary>
        private const int SubBody = 0;
        private const int SubGear = 1;
        private const int SubColors = 2;

        /// <summary>
        /// Appearance slot indices grouped for the Body and Gear sub-tabs. Each entry indexes
        /// NpcAppearance.Slots and the _viewSlot arrays, and the order within each array is the
        /// on-screen row order.
        /// </summary>
        private static readonly int[] BodySlots = { 1, 2, 3, 4 };
        private static readonly int[] GearHeadSlots = { 5, 9, 10 };
        private static readonly int[] GearUpperSlots = { 6, 12, 13, 16 };
        private static readonly int[] GearLowerSlots = { 15, 7, 14, 8, 11 };

        /// <summary>
        /// Renders the 3D preview into a texture. It is created once in the constructor and closed
        /// whenever the window hides or the selection has nothing to preview.
        /// </summary>
        private readonly NpcPreviewStudio _studio;
        /// <summary>
        /// Every texture made by MakeSolidTex is added here, including swatch and active-color
        /// textures, so Dispose can destroy them all in one pass.
        /// </summary>
        private readonly List<Texture2D> _ownedTextures = new List<Texture2D>();
        /// <summary>
        /// Swatch textures keyed by the packed 24-bit RGB value, so each distinct palette color
        /// gets one texture that is reused across frames.
        /// </summary>
        private readonly Dictionary<int, Texture2D> _swatchTextures = new Dictionary<int, Texture2D>();

        /// <summary>
        /// Working appearance being edited. ApplyDraft replaces it, and SyncDraftFromSelection
        /// rebuilds it when the catalog selection changes from outside this window.
        /// </summary>
        private NpcAppearance _draft = NpcAppearance.Default();
        /// <summary>
        /// Selection string the draft was last synchronized with. A selection equal to it makes a
        /// non-forced SyncDraftFromSelection return without touching the draft.
        /// </summary>
        private string _syncedSelection = "";
        /// <summary>
        /// Custom key produced by the latest ApplyDraft. A selection equal to it is accepted as
        /// synced without reparsing, so the draft object is kept as is.
        /// </summary>
        private string _lastAppliedDraftKey = "";

        private int _mainTab;
        private int _subTab;
        /// <summary>
        /// Color channel index into NpcAppearance.ColorSlots. It starts at 2 because part scopes
        /// only offer channels 2 to 5, and SnapshotColorsTab moves it back to 2 when a part scope
        /// is active and the channel is outside that range.
        /// </summary>
        private int _colorChannel = 2;

        /// <summary>
        /// Per-body-part color scope. 0 is the whole-outfit scope; any other
        /// value paints that one part's channel override.
        /// </summary>
        private int _paintSlot;

        /// <summary>
        /// Text of the hex field. It is rewritten from the displayed color only when _hexSyncTag
        /// changes and the field lacks focus, so the player's typing is not overwritten mid-edit.
        /// </summary>
        private string _hexInput = "";
        /// <summary>
        /// Last paint slot, channel and color written into _hexInput. Setting it to empty forces
        /// the next snapshot to refresh the hex text.
        /// </summary>
        private string _hexSyncTag = "";
        private string _outfitNameInput = "";

        /// <summary>
        /// Status line text. It shows while Time.unscaledTime is at or before _statusUntil, which
        /// SetStatus puts 3.5 seconds ahead.
        /// </summary>
        private string _statusMessage = "";
        private float _statusUntil;

        /// <summary>
        /// True between a left-button press inside the preview and its release; mouse drags turn
        /// the model only while it is set.
        /// </summary>
        private bool _draggingPreview;
        private Vector2 _lastDragMouse;
        /// <summary>
        /// One scroll offset per main tab, indexed by the Tab constants.
        /// </summary>
        private readonly Vector2[] _tabScrolls = new Vector2[3];

        /// <summary>
        /// Set at the end of each Draw when the focused control's name starts with Avatar, which
        /// covers the hex field and the outfit name field.
        /// </summary>
        private bool _isTypingText;
        /// <summary>
        /// Copy of Visible taken on the Layout event. Every later event of that frame, Repaint
        /// included, follows it, so a window shown or hidden by a click mid-frame never draws
        /// controls that Layout did not lay out.
        /// </summary>
        private bool _layoutVisible;
        /// <summary>
        /// The _view fields below are filled by Snapshot on each Layout event and only read by the
        /// drawing code. Layout and Repaint therefore see the same values within a frame, even if a
        /// button changes the live state between them.
        /// </summary>
        private int _viewMainTab;
        private int _viewSubTab;
        private string _viewCurrentSelection = "";
        private string _viewCurrentLabel = "";
        private string _viewBundleMissingNote = "";
        private bool _viewCanBuild;
        private bool _viewIsAuto;
        private bool _viewIsCustom;
        private bool _viewIsBundle;
        private bool _viewIsLegacyNpc;
        private NpcAppearance _viewDisplayApp = NpcAppearance.Default();
        private NpcPreviewStudio.FramingMode _viewFraming;
        private bool _viewHasStudioTex;
        private bool _viewEffectiveFemale;
        private bool _viewHasFemaleRig;
        private bool _viewHoodHidesHairHat;
        private bool _viewFaceHidesBeard;
        private byte _viewStubble;
        /// <summary>
        /// Per-slot snapshot arrays sized to NpcAppearance.Slots: the available wearable count, the
        /// slider range, and the value to show, normalized against the count when one is known.
        /// </summary>
        private readonly int[] _viewSlotCounts = new int[NpcAppearance.Slots.Length];
        private readonly int[] _viewSlotMins = new int[NpcAppearance.Slots.Length];
        private readonly int[] _viewSlotMaxs = new int[NpcAppearance.Slots.Length];
        private readonly byte[] _viewSlotValues = new byte[NpcAppearance.Slots.Length];
        private int _viewPaintSlot;
        /// <summary>
        /// Paint-scope buttons. Entry 0 is always the whole outfit, followed by paintable parts
        /// that are populated or already carry a color override.
        /// </summary>
        private PaintTargetView[] _viewPaintTargets = Array.Empty<PaintTargetView>();
        private int _viewColorChannel;
        private int[] _viewColorChannels = Array.Empty<int>();
        private Rgb24 _viewActiveColor;
        private bool _viewHasActiveOverride;
        private SwatchButtonView[] _viewSwatches = Array.Empty<SwatchButtonView>();
        private int _viewPartOverrideRows;
        private bool _viewOutfitsLoadFailed;
        private AvatarOutfitStore.OutfitEntry[] _viewOutfits = Array.Empty<AvatarOutfitStore.OutfitEntry>();
        private AvatarCatalog.Entry[] _viewBundles = Array.Empty<AvatarCatalog.Entry>();
        private AvatarCatalog.Entry[] _viewWorldNpcs = Array.Empty<AvatarCatalog.Entry>();
        private string _viewStatus = "";

        /// <summary>
        /// True once EnsureStyles has built the textures and styles; Dispose clears it so the next
        /// Draw rebuilds them.
        /// </summary>
        private bool _stylesReady;
        private Texture2D? _backdropTex;
        private Texture2D? _windowTex;
        private Texture2D? _borderTex;
        private Texture2D? _lineTex;
        private GUIStyle? _titleStyle;
        private GUIStyle? _captionStyle;
        private GUIStyle? _textStyle;
        private GUIStyle? _mutedStyle;
        private GUIStyle? _warnStyle;
        private GUIStyle? _cardStyle;
        private GUIStyle? _darkBoxStyle;
        private GUIStyle? _pillStyle;
        private GUIStyle? _buttonStyle;
        private GUIStyle? _primaryButtonStyle;
        private GUIStyle? _dangerButtonStyle;
        private GUIStyle? _smallButtonStyle;
        private GUIStyle? _ghostButtonStyle;
        private GUIStyle? _tabStyle;
        private GUIStyle? _tabOnStyle;
        private GUIStyle? _fieldStyle;
        private GUIStyle? _stepValueStyle;
        private GUIStyle? _swatchStyle;
        private GUIStyle? _swatchSelectedStyle;
        private Texture2D? _activeColorTex;
        /// <summary>
        /// Packed RGB currently written into _activeColorTex. The value -1 never equals a packed
        /// 24-bit color, which is always non-negative.
        /// </summary>
        private int _activeColorTexRgb = -1;

        /// <summary>
        /// Constructor without a preview resolver or back action, so Esc and Back close the window.
        /// </summary>
        public AvatarSelectUI(string currentSelection)
            : this(currentSelection, null, null)
        {
        }

        public AvatarSelectUI(
            string currentSelection,
            PreviewResolver? previewResolver,
            Action? onBack = null)
        {
            ResolvePreview = previewResolver;
            OnBack = onBack;
            // The studio holds this lambda and reads Visible through Volatile.Read each time it
            // calls it.
            _studio = new NpcPreviewStudio(() => System.Threading.Volatile.Read(ref Visible));
            // Forced so the equality shortcuts are skipped, including when currentSelection is
            // empty and would match the empty _syncedSelection.
            SyncDraftFromSelection(currentSelection, force: true);
        }

        /// <summary>
        /// Tells the host whether keystrokes belong to one of this window's text fields. It is
        /// false whenever the window is hidden, even if the last Draw left the flag set.
        /// </summary>
        public bool IsTypingText => System.Threading.Volatile.Read(ref Visible) && _isTypingText;

        public void Open()
        {
            // Rescans bundles and NPCs and rereads the outfits file before showing, then forces
            // the draft from the catalog's current selection so changes made while the window was
            // closed are picked up.
            AvatarCatalog.Scan();
            AvatarCatalog.ReloadOutfits();
            SyncDraftFromSelection(AvatarCatalog.CurrentSelection, force: true);
            Visible = true;
            _isTypingText = false;
        }

        public void Close()
        {
            // FlushPending runs only when the window was actually open, so repeated Close calls do
            // not flush again.
            if (Visible)
            {
                Visible = false;
                AvatarCatalog.FlushPending();
            }

            // The cleanup below runs even when the window was already hidden: drag and typing
            // state reset, keyboard focus is released and the preview studio shuts down.
            _draggingPreview = false;
            _isTypingText = false;
            GUIUtility.keyboardControl = 0;
            _studio.Close();
        }

        /// <summary>
        /// On Esc: release an active text field first, then either go back
        /// (multiplayer entry flow) or close.
        /// </summary>
        public void HandleEscapeKey()
        {
            if (!Visible)
            {
                return;
            }

            // Esc first only drops keyboard focus from a text field; a second Esc then goes back
            // or closes.
            if (_isTypingText)
            {
                GUI.FocusControl(null);
                GUIUtility.keyboardControl = 0;
                _isTypingText = false;
                return;
            }

            // The back action takes precedence over closing, the same as the header Back button.
            if (OnBack != null)
            {
                OnBack.Invoke();
                return;
            }

            Close();
        }

        /// <summary>
        /// Keeps the character studio in sync with the current selection and
        /// renders it for this frame.
        /// </summary>
        public void TickLate(float unscaledTime)
        {
            // While hidden, this only makes sure the studio is shut down.
            if (!Visible)
            {
                if (_studio.IsActive)
                {
                    _studio.Close();
                }

                return;
            }

            // Retries the NPC template scan on each visible frame until a template can build, so
            // the preview starts once one becomes available.
            if (!NpcSkinLibrary.CanBuild)
            {
                NpcSkinLibrary.Scan();
            }

            string sel = AvatarCatalog.CurrentSelection;
            // Bundle selections and frames without a template get no studio preview; Snapshot then
            // sees an inactive studio and Draw shows the bundle notice or the waiting message
            // instead.
            if (!NpcSkinLibrary.CanBuild || !NpcAppearance.IsNpcKey(sel))
            {
                if (_studio.IsActive)
                {
                    _studio.Close();
                }

                return;
            }

            // Legacy keys are shown by key and tint, and every other NPC key by its resolved
            // appearance. RenderNow runs only when the show call succeeded, and a selection that
            // fails to resolve closes the studio.
            if (ResolveSelectionForStudio(
                    sel,
                    out NpcAppearance? cand,
                    out bool legacy,
                    out string legacyKey,
                    out uint tintId,
                    out string sig))
            {
                bool ok = legacy
                    ? _studio.ShowLegacyKey(legacyKey, tintId, sig)
                    : _studio.ShowAppearance(cand!, sig);
                if (ok)
                {
                    _studio.RenderNow(unscaledTime);
                }
            }
            else if (_studio.IsActive)
            {
                _studio.Close();
            }
        }

        public void Draw()
        {
            // IMGUI calls Draw once per event. The snapshot is taken only on Layout, so Repaint
            // and input events of the same frame read identical view values and the control layout
            // matches between passes.
            if (Event.current.type == EventType.Layout)
            {
                _layoutVisible = Visible;
                if (_layoutVisible)
                {
                    Snapshot();
                }
            }

            if (!_layoutVisible)
            {
                return;
            }

            EnsureStyles();

            // Window size is clamped to the screen minus 24 pixels and centred. For a 1280x720
            // screen: w = 760, h = 520, ox = 260, oy = 100. For a 700-pixel-wide screen, w = 676
            // and ox = 12.
            float w = Mathf.Min(MaxWindowWidth, Screen.width - 24f);
            float h = Mathf.Min(MaxWindowHeight, Screen.height - 24f);
            float ox = (Screen.width - w) * 0.5f;
            float oy = (Screen.height - h) * 0.5f;
            var winRect = new Rect(ox, oy, w, h);

            // The dimming backdrop is skipped while the coop menu is open, and also when no
            // CoopBehaviour instance exists only if the backdrop texture is missing.
            if (CoopBehaviour.Instance?.CoopMenuOpen != true && _backdropTex != null)
            {
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), _backdropTex, ScaleMode.StretchToFill);
            }

            // The border texture is drawn one pixel larger on every side, then the window texture
            // over it, leaving a one-pixel frame.
            GUI.DrawTexture(new Rect(winRect.x - 1f, winRect.y - 1f, winRect.width + 2f, winRect.height + 2f), _borderTex!, ScaleMode.StretchToFill);
            GUI.DrawTexture(winRect, _windowTex!, ScaleMode.StretchToFill);

            // Content area inset 12 pixels horizontally and 10 vertically inside the window
            // rectangle.
            GUILayout.BeginArea(new Rect(ox + 12f, oy + 10f, w - 24f, h - 20f));
            DrawHeader();
            GUILayout.Space(4f);

            GUILayout.BeginHorizontal(GUILayout.ExpandHeight(true));
            DrawLeftPreviewColumn();
            GUILayout.Space(8f);
            DrawRightEditorColumn();
            GUILayout.EndHorizontal();

            GUILayout.EndArea();

            // Recomputed after all controls are drawn, so IsTypingText reflects the focus state of
            // this frame's last event.
            string focused = GUI.GetNameOfFocusedControl();
            _isTypingText = !string.IsNullOrEmpty(focused)
                && focused.StartsWith("Avatar", StringComparison.Ordinal);
        }

        public void Dispose()
        {
            // Destroys each owned texture, including swatches and the active-color texture, since
            // all were created by MakeSolidTex.
            _studio.Dispose();
            for (int i = 0; i < _ownedTextures.Count; i++)
            {
                if (_ownedTextures[i] != null)
                {
                    UnityEngine.Object.Destroy(_ownedTextures[i]);
                }
            }

            // References are nulled and _stylesReady cleared; because _windowTex is null,
            // EnsureStyles rebuilds everything if Draw runs again. The swatch cache is emptied
            // since its textures were just destroyed.
            _ownedTextures.Clear();
            _swatchTextures.Clear();
            _backdropTex = null;
            _windowTex = null;
            _borderTex = null;
            _lineTex = null;
            _activeColorTex = null;
            _stylesReady = false;
        }

        private void Snapshot()
        {
            // Classifies the selection: auto and custom keys are recognized first, any other NPC
            // key counts as a legacy NPC, and a key that is not an NPC key counts as a bundle.
            string sel = AvatarCatalog.CurrentSelection;
            _viewCurrentSelection = sel;
            _viewCurrentLabel = AvatarCatalog.DisplayNameFor(sel);
            _viewCanBuild = NpcSkinLibrary.CanBuild;
            _viewIsAuto = NpcAppearance.IsAutoKey(sel, out _, out _);
            _viewIsCustom = NpcAppearance.IsCustomKey(sel);
            _viewIsLegacyNpc = !_viewIsAuto && !_viewIsCustom && NpcAppearance.IsNpcKey(sel);
            _viewIsBundle = !NpcAppearance.IsNpcKey(sel);
            // The missing-file note is set only for bundle keys the catalog reports as
            // unavailable; otherwise it is empty and Draw skips the label.
            _viewBundleMissingNote = _viewIsBundle && !AvatarCatalog.IsAvailable(sel)
                ? "(bundle file not found)"
                : string.Empty;

            // Non-forced sync: only a selection that differs from both the synced key and the last
            // applied draft key rebuilds the draft.
            SyncDraftFromSelection(sel, force: false);

            // What the editor shows: the draft for custom keys; for other NPC keys the resolved
            // appearance, or the appearance extracted from a legacy NPC skin. Bundle keys and
            // failed resolution fall back to the draft.
            NpcAppearance displayApp = _draft;
            if (!_viewIsCustom && ResolveSelectionForStudio(sel, out NpcAppearance? resolved, out bool isLegacy, out string legacyKey, out _, out _))
            {
                if (!isLegacy && resolved != null)
                {
                    displayApp = resolved;
                }
                else if (isLegacy && NpcSkinLibrary.TryExtractAppearance(legacyKey, out NpcAppearance extracted))
                {
                    displayApp = extracted;
                }
            }

            // Cloned so later edits to the draft or resolved object cannot change values already
            // used by this frame's controls.
            _viewDisplayApp = displayApp.Clone();

            _viewMainTab = _mainTab;
            _viewSubTab = _subTab;
            _viewFraming = _studio.Framing;
            // The preview texture is shown only when a template exists, the selection is not a
            // bundle, and TickLate has an active studio with a texture.
            _viewHasStudioTex = _viewCanBuild && !_viewIsBundle && _studio.IsActive && _studio.Texture != null;
            // Without a template this is treated as true, so the male-fallback note stays hidden
            // until the template's female torso and head groups can actually be counted.
            _viewHasFemaleRig = !_viewCanBuild
                || (NpcSkinLibrary.GetGroupCount("Female_03_Torso") > 0
                    && NpcSkinLibrary.GetGroupCount("Female_Head_All_Elements") > 0);
            // With a template the effective gender is derived from the template's group counts;
            // without one the appearance's declared gender is used.
            _viewEffectiveFemale = _viewCanBuild
                ? _viewDisplayApp.IsEffectiveFemale(NpcSkinLibrary.GetGroupCount)
                : _viewDisplayApp.IsFemale;

            // For each slot: a slot that allows None ranges from 0, otherwise from 1, up to the
            // wearable count. With 5 wearables that is 0..5 or 1..5; with no wearables the range
            // collapses to 0..0 and the raw stored value is shown unnormalized.
            for (int i = 0; i < NpcAppearance.Slots.Length; i++)
            {
                int count = _viewCanBuild
                    ? NpcSkinLibrary.GetWearableCount(i, _viewEffectiveFemale)
                    : NpcAppearance.GetFallbackWearableCount(i, _viewEffectiveFemale);
                _viewSlotCounts[i] = count;
                int min = NpcAppearance.Slots[i].AllowsNone ? 0 : 1;
                _viewSlotMins[i] = count > 0 ? min : 0;
                _viewSlotMaxs[i] = count;
                _viewSlotValues[i] = count > 0
                    ? NpcAppearance.NormalizeValue(i, count, _viewDisplayApp[i])
                    : _viewDisplayApp[i];
            }

            _viewStubble = _viewDisplayApp.Stubble;
            // Slot 9 and slot 10 having a wearable selected drive the hood and face-cover notes on
            // the Body and Gear sub-tabs.
            _viewHoodHidesHairHat = _viewSlotCounts[9] > 0 && _viewSlotValues[9] > 0;
            _viewFaceHidesBeard = _viewSlotCounts[10] > 0 && _viewSlotValues[10] > 0;

            SnapshotColorsTab();

            // Outfits are copied to an array so the list drawn this frame stays fixed even if a
            // button edits the store mid-frame.
            _viewOutfitsLoadFailed = AvatarCatalog.Outfits.LoadFailed;
            _viewOutfits = AvatarCatalog.Outfits.Outfits.ToArray();

            // Catalog entries are split in one pass into bundle files and captured world NPCs,
            // keeping their catalog order.
            var bundleList = new List<AvatarCatalog.Entry>();
            var npcList = new List<AvatarCatalog.Entry>();
            IReadOnlyList<AvatarCatalog.Entry> entries = AvatarCatalog.Entries;
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i].IsNpc)
                {
                    npcList.Add(entries[i]);
                }
                else
                {
                    bundleList.Add(entries[i]);
                }
            }

            _viewBundles = bundleList.ToArray();
            _viewWorldNpcs = npcList.ToArray();
            // The status message is blanked once its display time has passed.
            _viewStatus = Time.unscaledTime <= _statusUntil ? _statusMessage : string.Empty;
        }

        /// <summary>
        /// Fills the Colors sub-tab snapshot: which paint scopes exist, which channels they offer,
        /// the color currently shown, which palette swatch is ticked, and the hex field text.
        /// </summary>
        private void SnapshotColorsTab()
        {
            // Paint scope: "Whole Outfit" plus one entry per paintable part
            // that currently hosts something (a wearable prefab, or an
            // existing per-part override).
            var targets = new List<PaintTargetView>(12)
            {
                new PaintTargetView { SlotIndex = 0, Label = "Whole Outfit", HasCustom = false }
            };
            // Tracks whether the stored paint slot still has a button; if a part lost its wearable
            // and override, the scope falls back to the whole outfit.
            bool currentTargetExists = _paintSlot == 0;
            for (int i = 1; i < NpcAppearance.Slots.Length; i++)
            {
                NpcPartSlot slot = NpcAppearance.Slots[i];
                if (!slot.Paintable)
                {
                    continue;
                }

                // A part counts as populated when it has wearables and either a selected item or
                // no None option. For example, a slot that allows None with value 0 is skipped
                // unless it already carries part colors.
                bool populated = _viewSlotCounts[i] > 0
                    && (_viewSlotValues[i] > 0 || !slot.AllowsNone);
                bool hasCustom = _viewDisplayApp.HasPartColors(i);
                if (!populated && !hasCustom)
                {
                    continue;
                }

                targets.Add(new PaintTargetView { SlotIndex = i, Label = slot.Label, HasCustom = hasCustom });
                if (_paintSlot == i)
                {
                    currentTargetExists = true;
                }
            }

            if (!currentTargetExists)
            {
                _paintSlot = 0;
            }

            _viewPaintTargets = targets.ToArray();
            _viewPaintSlot = _paintSlot;
            // Four buttons per row, rounded up: 7 targets give (7 + 3) / 4 = 2 rows, and 8 targets
            // also give 2.
            _viewPartOverrideRows = (_viewPaintTargets.Length + 3) / 4;

            // A whole-outfit target colors all six channels; part targets
            // cover the last four.
            if (_viewPaintSlot == 0)
            {
                _viewColorChannels = new[] { 0, 1, 2, 3, 4, 5 };
            }
            else
            {
                _viewColorChannels = new[] { 2, 3, 4, 5 };
                // Part scopes only accept channels 2 to 5; a channel left over from the
                // whole-outfit scope, or out of range, resets to 2. The whole-outfit scope keeps
                // whatever channel is stored.
                if (_colorChannel < 2 || _colorChannel >= NpcAppearance.ColorSlots.Length)
                {
                    _colorChannel = 2;
                }
            }

            _viewColorChannel = _colorChannel;

            // For a part scope with its own override this returns that override; otherwise the
            // body color for the channel, with the template material as fallback. The out flag is
            // only ever true for part scopes.
            Rgb24 active = ResolveDisplayedColor(_viewDisplayApp, _viewPaintSlot, _viewColorChannel, out _viewHasActiveOverride);
            _viewActiveColor = active;

            NpcColorSlot cs = NpcAppearance.ColorSlots[_viewColorChannel];
            int paletteIdx;
            // Palette index is 1-based, with 0 meaning no palette entry. For part scopes and
            // per-part channels an active override zeroes it; for other whole-outfit channels a
            // custom RGB zeroes it; otherwise the stored color index is used.
            if (_viewPaintSlot != 0 || cs.PerPart)
            {
                paletteIdx = _viewHasActiveOverride ? 0 : _viewDisplayApp.GetColor(_viewColorChannel);
            }
            else
            {
                paletteIdx = _viewDisplayApp.TryGetRgb(_viewColorChannel, out _) ? 0 : _viewDisplayApp.GetColor(_viewColorChannel);
            }

            _viewSwatches = new SwatchButtonView[cs.Palette.Length];
            for (int i = 0; i < cs.Palette.Length; i++)
            {
                Rgb24 c = cs.Palette[i].Color;
                // In the whole-outfit scope, a swatch is ticked when the channel has no custom RGB
                // and its 1-based index matches. In a part scope, a swatch is ticked when the
                // part's override exactly equals the swatch color.
                bool sel = _viewPaintSlot == 0
                    ? !_viewDisplayApp.TryGetRgb(_viewColorChannel, out _) && paletteIdx == i + 1
                    : _viewHasActiveOverride && active.Equals(c);
                _viewSwatches[i] = new SwatchButtonView
                {
                    Name = cs.Palette[i].Name,
                    Color = c,
                    Selected = sel,
                };
            }

            // The tag combines scope, channel and color, for example paint slot 3 and channel 2
            // give "3:2:" followed by the hex digits. Any change of the three refreshes the hex
            // text.
            string syncTag = _viewPaintSlot.ToString(CultureInfo.InvariantCulture) + ":"
                + _viewColorChannel.ToString(CultureInfo.InvariantCulture) + ":" + active.ToHex();
            // The refresh is skipped while the hex field has focus; the tag stays stale, so the
            // text updates once focus leaves.
            if (!string.Equals(_hexSyncTag, syncTag, StringComparison.Ordinal)
                && GUI.GetNameOfFocusedControl() != "AvatarHexField")
            {
                _hexSyncTag = syncTag;
                _hexInput = "#" + active.ToHex();
            }
        }

        private void DrawHeader()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Character Studio", _titleStyle);
            GUILayout.FlexibleSpace();
            GUILayout.Label(
                _viewCurrentLabel,
                _pillStyle,
                GUILayout.Height(24f),
                GUILayout.MaxWidth(260f));
            GUILayout.Space(6f);
            // Same rule as Esc: the back action is preferred, and Close runs only when none is
            // set.
            if (GUILayout.Button("Back", _buttonStyle, GUILayout.Width(74f), GUILayout.Height(26f)))
            {
                if (OnBack != null)
                {
                    OnBack.Invoke();
                }
                else
                {
                    Close();
                }
            }

            GUILayout.EndHorizontal();

            // Reserves a one-pixel row across the full width, painted only on Repaint, as a
            // divider under the header.
            Rect lineRect = GUILayoutUtility.GetRect(1f, 1f, GUILayout.ExpandWidth(true));
            if (Event.current.type == EventType.Repaint)
            {
                GUI.DrawTexture(lineRect, _lineTex!, ScaleMode.StretchToFill);
            }
        }

        private void DrawLeftPreviewColumn()
        {
            GUILayout.BeginVertical(GUILayout.Width(LeftColumnWidth), GUILayout.ExpandHeight(true));

            GUILayout.BeginVertical(_darkBoxStyle!, GUILayout.ExpandHeight(true));
            // The viewport takes the remaining column space; input is handled before drawing so a
            // press inside it starts a drag in the same event.
            if (_viewHasStudioTex)
            {
                Rect vpRect = GUILayoutUtility.GetRect(
                    10f,
                    10f,
                    GUILayout.ExpandWidth(true),
                    GUILayout.ExpandHeight(true));
                HandlePreviewMouse(vpRect);

                // Viewport size is sent to the studio only on Repaint and only when both sides
                // exceed 16 pixels, so tiny layout rectangles do not resize the render target.
                if (Event.current.type == EventType.Repaint && vpRect.width > 16f && vpRect.height > 16f && _studio.Texture != null)
                {
                    _studio.SetViewportSize(
                        Mathf.RoundToInt(vpRect.width),
                        Mathf.RoundToInt(vpRect.height));
                    GUI.DrawTexture(vpRect, _studio.Texture, ScaleMode.ScaleToFit, false);
                }
            }
            else if (_viewIsBundle)
            {
                GUILayout.FlexibleSpace();
                GUILayout.Label("AssetBundle Active", _captionStyle);
                GUILayout.Space(4f);
                GUILayout.Label(_viewCurrentSelection, _textStyle);
                if (_viewBundleMissingNote.Length > 0)
                {
                    GUILayout.Label(_viewBundleMissingNote, _warnStyle);
                }
                GUILayout.Space(6f);
                GUILayout.Label(
                    "Custom .bundle prefabs render directly in multiplayer.",
                    _mutedStyle);
                GUILayout.Label(
                    "Click Auto Sailor or Customize to edit a modular NPC look.",
                    _mutedStyle);
                GUILayout.FlexibleSpace();
            }
            else
            {
                GUILayout.FlexibleSpace();
                GUILayout.Label("Preview Waiting for NPC Rig", _captionStyle);
                GUILayout.Space(6f);
                GUILayout.Label(
                    "Sailwind loads the shared NPC template once you load a save or approach a populated port.",
                    _mutedStyle);
                GUILayout.Space(8f);
                // Rescans the catalog on demand and reports whether a template became available.
                if (GUILayout.Button("Scan NPCs", _buttonStyle, GUILayout.Height(26f)))
                {
                    AvatarCatalog.Scan();
                    SetStatus(NpcSkinLibrary.CanBuild ? "NPC template ready." : "No NPC template loaded yet.");
                }

                GUILayout.FlexibleSpace();
            }

            GUILayout.EndVertical();

            GUILayout.BeginHorizontal();
            // Framing buttons change the studio directly; the highlighted state comes from the
            // snapshot, so it updates on the next layout.
            if (GUILayout.Button("Full", _viewFraming == NpcPreviewStudio.FramingMode.FullBody ? _tabOnStyle : _tabStyle, GUILayout.Height(24f), GUILayout.Width(52f)))
            {
                _studio.Framing = NpcPreviewStudio.FramingMode.FullBody;
            }

            if (GUILayout.Button("Head", _viewFraming == NpcPreviewStudio.FramingMode.HeadAndHat ? _tabOnStyle : _tabStyle, GUILayout.Height(24f), GUILayout.Width(52f)))
            {
                _studio.Framing = NpcPreviewStudio.FramingMode.HeadAndHat;
            }

            GUILayout.Space(4f);
            // Each arrow turns the model by 30 degrees; "<" adds to the yaw and ">" subtracts.
            if (GUILayout.Button("<", _smallButtonStyle, GUILayout.Height(24f), GUILayout.ExpandWidth(true)))
            {
                _studio.YawDegrees += 30f;
            }

            if (GUILayout.Button("0°", _smallButtonStyle, GUILayout.Height(24f), GUILayout.Width(38f)))
            {
                _studio.ResetYaw();
            }

            if (GUILayout.Button(">", _smallButtonStyle, GUILayout.Height(24f), GUILayout.ExpandWidth(true)))
            {
                _studio.YawDegrees -= 30f;
            }

            GUILayout.EndHorizontal();

            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Randomize", _primaryButtonStyle, GUILayout.Height(28f), GUILayout.ExpandWidth(true)))
            {
                // Seed mixes the tick count with the frame count multiplied by a large constant,
                // truncated to int in an unchecked cast, so clicks in different frames get
                // different random looks.
                var rng = new System.Random(unchecked((int)(Environment.TickCount ^ (Time.frameCount * 2654435761L))));
                NpcAppearance next = NpcAppearance.CreateRandom(rng, keepGender: false, 0);
                ApplyDraft(next, immediate: true);
                _mainTab = TabCustomize;
                SetStatus("Randomized sailor.");
            }

            GUILayout.Space(4f);
            if (GUILayout.Button(
                    "Auto Sailor",
                    _viewIsAuto ? _tabOnStyle : _buttonStyle,
                    GUILayout.Height(28f),
                    GUILayout.Width(104f)))
            {
                // Selects the plain auto key; the draft then follows on the next snapshot through
                // SyncDraftFromSelection.
                AvatarCatalog.SetSelection("npc:auto", true, Time.unscaledTime);
                SetStatus("Auto Sailor selected.");
            }

            GUILayout.EndHorizontal();

            if (_viewStatus.Length > 0)
            {
                GUILayout.Space(2f);
                GUILayout.Label(_viewStatus, _mutedStyle);
            }

            GUILayout.EndVertical();
        }

        private void HandlePreviewMouse(Rect vpRect)
        {
            Event ev = Event.current;
            if (ev == null)
            {
                return;
            }

            // Ends a drag whose release was not seen as a MouseUp here, for example when the
            // button was let go outside the window.
            if (_draggingPreview && !Input.GetMouseButton(0))
            {
                _draggingPreview = false;
            }

            // A left press inside the viewport starts dragging and clears text focus; the event is
            // consumed so no other control reacts to it.
            if (ev.type == EventType.MouseDown && ev.button == 0 && vpRect.Contains(ev.mousePosition))
            {
                _draggingPreview = true;
                _lastDragMouse = ev.mousePosition;
                GUI.FocusControl(null);
                ev.Use();
                return;
            }

            // Horizontal movement turns the model by 0.6 degrees per pixel: dragging 50 pixels to
            // the right lowers the yaw by 30 degrees, the same as one ">" click.
            if (ev.type == EventType.MouseDrag && _draggingPreview)
            {
                float dx = ev.mousePosition.x - _lastDragMouse.x;
                _lastDragMouse = ev.mousePosition;
                _studio.YawDegrees -= dx * 0.6f;
                ev.Use();
                return;
            }

            if (ev.type == EventType.MouseUp && _draggingPreview)
            {
                _draggingPreview = false;
                ev.Use();
                return;
            }

            // Scrolling up inside the viewport (negative delta) switches to head framing,
            // scrolling down to full body.
            if (ev.type == EventType.ScrollWheel && vpRect.Contains(ev.mousePosition))
            {
                _studio.Framing = ev.delta.y < 0f
                    ? NpcPreviewStudio.FramingMode.HeadAndHat
                    : NpcPreviewStudio.FramingMode.FullBody;
                ev.Use();
            }
        }

        private void DrawRightEditorColumn()
        {
            GUILayout.BeginVertical(GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));

            GUILayout.BeginHorizontal();
            // Tab clicks write to _mainTab, while the highlight reads _viewMainTab, so the new tab
            // appears from the next Layout pass.
            if (GUILayout.Button("Customize", _viewMainTab == TabCustomize ? _tabOnStyle : _tabStyle, GUILayout.Height(28f)))
            {
                _mainTab = TabCustomize;
            }

            if (GUILayout.Button($"Outfits ({_viewOutfits.Length})", _viewMainTab == TabOutfits ? _tabOnStyle : _tabStyle, GUILayout.Height(28f)))
            {
                _mainTab = TabOutfits;
            }

            if (GUILayout.Button("Bundles & NPCs", _viewMainTab == TabBundles ? _tabOnStyle : _tabStyle, GUILayout.Height(28f)))
            {
                _mainTab = TabBundles;
            }

            GUILayout.EndHorizontal();
            GUILayout.Space(6f);

            GUILayout.BeginVertical(_cardStyle!, GUILayout.ExpandHeight(true));
            if (_viewMainTab == TabCustomize)
            {
                DrawCustomizeTab();
            }
            else if (_viewMainTab == TabOutfits)
            {
                DrawOutfitsTab();
            }
            else
            {
                DrawBundlesTab();
            }

            GUILayout.EndVertical();
            GUILayout.EndVertical();
        }

        private void DrawCustomizeTab()
        {
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Body & Head", _viewSubTab == SubBody ? _tabOnStyle : _tabStyle, GUILayout.Height(24f)))
            {
                _subTab = SubBody;
            }

            if (GUILayout.Button("Clothes & Gear", _viewSubTab == SubGear ? _tabOnStyle : _tabStyle, GUILayout.Height(24f)))
            {
                _subTab = SubGear;
            }

            if (GUILayout.Button("Colors", _viewSubTab == SubColors ? _tabOnStyle : _tabStyle, GUILayout.Height(24f)))
            {
                _subTab = SubColors;
            }

            GUILayout.EndHorizontal();
            GUILayout.Space(6f);

            if (!_viewCanBuild)
            {
                GUILayout.Label("Editing slots without an active NPC template; range updates automatically once loaded.", _mutedStyle);
                GUILayout.Space(4f);
            }

            // Scroll position is stored per main tab, so the three sub-tabs share one scroll
            // offset.
            _tabScrolls[TabCustomize] = GUILayout.BeginScrollView(_tabScrolls[TabCustomize], GUILayout.ExpandHeight(true));
            if (_viewSubTab == SubBody)
            {
                DrawBodySubTab();
            }
            else if (_viewSubTab == SubGear)
            {
                DrawGearSubTab();
            }
            else
            {
                DrawColorsSubTab();
            }

            GUILayout.EndScrollView();
        }

        private void DrawBodySubTab()
        {
            GUILayout.Label("IDENTITY", _captionStyle);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Gender", _textStyle, GUILayout.Width(96f));
            // Gender buttons highlight by the displayed appearance's declared gender, not the
            // effective gender.
            bool wantFemale = _viewDisplayApp.IsFemale;
            if (GUILayout.Button("Male", !wantFemale ? _tabOnStyle : _tabStyle, GUILayout.Height(24f), GUILayout.ExpandWidth(true)))
            {
                // Slot 0 holds gender: Male writes 1 and Female writes 2. Editing an auto or
                // legacy look turns it into a custom key through ApplyDraft.
                NpcAppearance app = EnsureEditableDraft();
                app[0] = 1;
                ApplyDraft(app, immediate: true);
            }

            if (GUILayout.Button("Female", wantFemale ? _tabOnStyle : _tabStyle, GUILayout.Height(24f), GUILayout.ExpandWidth(true)))
            {
                NpcAppearance app = EnsureEditableDraft();
                app[0] = 2;
                ApplyDraft(app, immediate: true);
            }

            GUILayout.EndHorizontal();

            // Shown only when a template is loaded but lacks female torso or head groups.
            if (wantFemale && !_viewHasFemaleRig)
            {
                GUILayout.Label("Note: Captured template uses male parts fallback.", _mutedStyle);
            }

            GUILayout.Space(6f);
            GUILayout.Label("FACE & HAIR", _captionStyle);
            for (int i = 0; i < BodySlots.Length; i++)
            {
                DrawSlotRow(BodySlots[i]);
            }

            if (_viewHoodHidesHairHat)
            {
                GUILayout.Label("Hood equipped: Hair & Hat hidden until Hood is set to None.", _mutedStyle);
            }

            if (_viewFaceHidesBeard)
            {
                GUILayout.Label("Face cover equipped: Beard hidden until Face cover is set to None.", _mutedStyle);
            }

            GUILayout.Space(6f);
            GUILayout.Label("STUBBLE", _captionStyle);
            GUILayout.BeginHorizontal();
            // One button per stubble name; the button index is stored as the stubble value.
            for (byte i = 0; i < NpcAppearance.StubbleNames.Length; i++)
            {
                if (GUILayout.Button(NpcAppearance.StubbleNames[i], _viewStubble == i ? _tabOnStyle : _tabStyle, GUILayout.Height(24f)))
                {
                    NpcAppearance app = EnsureEditableDraft();
                    app.Stubble = i;
                    ApplyDraft(app, immediate: true);
                }
            }

            GUILayout.EndHorizontal();

            // Warning only; the chosen stubble is still stored in the draft.
            if (_viewEffectiveFemale)
            {
                GUILayout.Label("Note: Stubble applies only when using Male body parts.", _mutedStyle);
            }
        }

        private void DrawGearSubTab()
        {
            GUILayout.Label("HEADWEAR & FACE", _captionStyle);
            for (int i = 0; i < GearHeadSlots.Length; i++)
            {
                DrawSlotRow(GearHeadSlots[i]);
            }

            if (_viewHoodHidesHairHat)
            {
                GUILayout.Label("Hood hides Hat & Hair until removed.", _mutedStyle);
            }

            GUILayout.Space(6f);
            GUILayout.Label("UPPER BODY & ARMS", _captionStyle);
            for (int i = 0; i < GearUpperSlots.Length; i++)
            {
                DrawSlotRow(GearUpperSlots[i]);
            }

            GUILayout.Space(6f);
            GUILayout.Label("LOWER BODY & BACK", _captionStyle);
            for (int i = 0; i < GearLowerSlots.Length; i++)
            {
                DrawSlotRow(GearLowerSlots[i]);
            }
        }

        /// <summary>
        /// Draws one slot row: a label, step buttons, the current value and, when the range allows,
        /// a slider. Each change goes through EnsureEditableDraft and ApplyDraft.
        /// </summary>
        private void DrawSlotRow(int slotIndex)
        {
            NpcPartSlot slot = NpcAppearance.Slots[slotIndex];
            int count = _viewSlotCounts[slotIndex];
            int minValue = _viewSlotMins[slotIndex];
            int maxValue = _viewSlotMaxs[slotIndex];
            int value = _viewSlotValues[slotIndex];

            GUILayout.BeginHorizontal();
            GUILayout.Label(slot.Label, _textStyle, GUILayout.Width(96f));

            // With no wearables the row shows text only. Slots with neither a female nor an
            // all-gender group read "Male rig only" for female looks; otherwise it is "N/A on
            // template" with a template, or the raw number without one.
            if (count <= 0)
            {
                GUILayout.Label(
                    _viewEffectiveFemale && slot.FemaleGroup == null && slot.AllGenderGroup == null
                        ? "Male rig only"
                        : (_viewCanBuild ? "N/A on template" : "#" + value.ToString(CultureInfo.InvariantCulture)),
                    _mutedStyle,
                    GUILayout.ExpandWidth(true));
                GUILayout.EndHorizontal();
                return;
            }

            // Step buttons pass value minus or plus one through NormalizeValue, and apply
            // immediately.
            if (GUILayout.Button("<", _smallButtonStyle, GUILayout.Width(24f), GUILayout.Height(22f)))
            {
                NpcAppearance app = EnsureEditableDraft();
                app[slotIndex] = NpcAppearance.NormalizeValue(slotIndex, count, value - 1);
                ApplyDraft(app, immediate: true);
            }

            // Value 0 reads "Auto" for slots that match the torso and "None" for others; otherwise
            // it shows position and count, such as "#3/7".
            GUILayout.Label(
                value == 0
                    ? (slot.MatchesTorso ? "Auto" : "None")
                    : "#" + value.ToString(CultureInfo.InvariantCulture) + "/" + count.ToString(CultureInfo.InvariantCulture),
                _stepValueStyle,
                GUILayout.Width(58f),
                GUILayout.Height(22f));

            if (GUILayout.Button(">", _smallButtonStyle, GUILayout.Width(24f), GUILayout.Height(22f)))
            {
                NpcAppearance app = EnsureEditableDraft();
                app[slotIndex] = NpcAppearance.NormalizeValue(slotIndex, count, value + 1);
                ApplyDraft(app, immediate: true);
            }

            // A slider appears only when the range has more than one value; a slot without None
            // and one wearable gets a spacer instead.
            if (maxValue > minValue)
            {
                float slider = GUILayout.HorizontalSlider(
                    value,
                    minValue,
                    maxValue,
                    GUILayout.ExpandWidth(true));
                // The rounded slider position is clamped to the range, and only a change from the
                // shown value is applied, with immediate false, unlike the step buttons.
                int sliderInt = Mathf.Clamp(Mathf.RoundToInt(slider), minValue, maxValue);
                if (sliderInt != value)
                {
                    NpcAppearance app = EnsureEditableDraft();
                    app[slotIndex] = (byte)sliderInt;
                    ApplyDraft(app, immediate: false);
                }
            }
            else
            {
                GUILayout.FlexibleSpace();
            }

            GUILayout.EndHorizontal();
            GUILayout.Space(2f);
        }

        private void DrawColorsSubTab()
        {
            GUILayout.Label("PAINT SCOPE", _captionStyle);

            // Lays out paint-scope buttons four per row; a starred label marks parts that already
            // carry their own colors.
            for (int row = 0; row < _viewPartOverrideRows; row++)
            {
                GUILayout.BeginHorizontal();
                for (int col = 0; col < 4; col++)
                {
                    int i = row * 4 + col;
                    if (i >= _viewPaintTargets.Length)
                    {
                        break;
                    }

                    PaintTargetView target = _viewPaintTargets[i];
                    bool sel = _viewPaintSlot == target.SlotIndex;
                    string btnLabel = target.HasCustom ? target.Label + "*" : target.Label;
                    if (GUILayout.Button(btnLabel, sel ? _tabOnStyle : _tabStyle, GUILayout.Height(22f), GUILayout.ExpandWidth(true)))
                    {
                        // Changing scope clears the sync tag, so the hex text follows the new
                        // scope's color at the next snapshot.
                        _paintSlot = target.SlotIndex;
                        _hexSyncTag = "";
                    }
                }

                GUILayout.EndHorizontal();
            }

            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            GUILayout.Label(
                _viewPaintSlot == 0
                    ? "Target: Whole Outfit"
                    : "Target: " + NpcAppearance.Slots[_viewPaintSlot].Label + " only",
                _mutedStyle);
            GUILayout.FlexibleSpace();
            // Part scope offers Reset Part, which clears only that part's colors; the whole-outfit
            // scope offers Reset All Colors.
            if (_viewPaintSlot > 0)
            {
                if (GUILayout.Button("Reset Part", _smallButtonStyle, GUILayout.Width(90f), GUILayout.Height(22f)))
                {
                    NpcAppearance app = EnsureEditableDraft();
                    app.ClearPartColors(_viewPaintSlot);
                    ApplyDraft(app, immediate: true);
                }
            }
            else if (GUILayout.Button("Reset All Colors", _smallButtonStyle, GUILayout.Width(116f), GUILayout.Height(22f)))
            {
                NpcAppearance app = EnsureEditableDraft();
                app.ClearAllColors();
                ApplyDraft(app, immediate: true);
            }

            GUILayout.EndHorizontal();

            GUILayout.Space(4f);
            GUILayout.Label("CHANNEL", _captionStyle);
            GUILayout.BeginHorizontal();
            for (int i = 0; i < _viewColorChannels.Length; i++)
            {
                int idx = _viewColorChannels[i];
                bool sel = _viewColorChannel == idx;
                if (GUILayout.Button(NpcAppearance.ColorSlots[idx].Label, sel ? _tabOnStyle : _tabStyle, GUILayout.Height(22f)))
                {
                    _colorChannel = idx;
                    _hexSyncTag = "";
                }
            }

            GUILayout.EndHorizontal();

            GUILayout.Space(6f);
            GUILayout.Label("PALETTE", _captionStyle);

            // Seven swatches per row, rounded up: 16 swatches give (16 + 6) / 7 = 3 rows, and the
            // last row's 5 empty cells get 30-pixel spacers to keep the grid aligned.
            const int swatchCols = 7;
            int swatchRows = (_viewSwatches.Length + swatchCols - 1) / swatchCols;
            for (int r = 0; r < swatchRows; r++)
            {
                GUILayout.BeginHorizontal();
                for (int c = 0; c < swatchCols; c++)
                {
                    int idx = r * swatchCols + c;
                    if (idx >= _viewSwatches.Length)
                    {
                        GUILayout.Space(30f);
                        continue;
                    }

                    SwatchButtonView sw = _viewSwatches[idx];
                    DrawColorSwatch(sw, idx + 1);
                }

                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GUILayout.Space(2f);
            }

            GUILayout.Space(6f);
            GUILayout.Label("CUSTOM RGB & HEX", _captionStyle);
            GUILayout.BeginHorizontal();

            // The preview square is drawn only on Repaint, from a single reused texture updated to
            // the active color.
            Texture2D? activeTex = GetActiveColorTexture(_viewActiveColor);
            Rect swatchOut = GUILayoutUtility.GetRect(32f, 26f, GUILayout.Width(32f), GUILayout.Height(26f));
            if (Event.current.type == EventType.Repaint && activeTex != null)
            {
                GUI.DrawTexture(swatchOut, activeTex, ScaleMode.StretchToFill);
            }

            // The control name starts with Avatar so Draw counts it as text entry, and it matches
            // the focus check in SnapshotColorsTab. The field accepts up to 7 characters, enough
            // for a leading hash and six hex digits.
            GUI.SetNextControlName("AvatarHexField");
            _hexInput = GUILayout.TextField(
                _hexInput ?? "",
                7,
                _fieldStyle!,
                GUILayout.Width(82f),
                GUILayout.Height(26f));

            // Apply Hex passes palette index 0, so the whole-outfit scope stores a custom RGB
            // rather than a palette entry. A failed parse leaves the draft unchanged and shows a
            // status message.
            if (GUILayout.Button("Apply Hex", _smallButtonStyle, GUILayout.Width(82f), GUILayout.Height(26f)))
            {
                if (Rgb24.TryParseHex(_hexInput, out Rgb24 parsed))
                {
                    SetEditedColor(parsed, 0, immediate: true);
                    _hexSyncTag = "";
                }
                else
                {
                    SetStatus("Invalid hex (expected #RRGGBB).");
                }
            }

            GUILayout.FlexibleSpace();
            // Clears the current channel for the active scope and resets the hex sync.
            if (GUILayout.Button("Clear Channel", _smallButtonStyle, GUILayout.Width(96f), GUILayout.Height(26f)))
            {
                ClearEditedChannel();
            }

            GUILayout.EndHorizontal();

            GUILayout.Space(4f);
            // Each slider starts from the snapshot color. If any channel moved, a new RGB is
            // applied as a custom color (palette index 0) with immediate false, as during a drag.
            int r8 = _viewActiveColor.R;
            int g8 = _viewActiveColor.G;
            int b8 = _viewActiveColor.B;

            int outR = DrawRgbSliderRow("R", r8);
            int outG = DrawRgbSliderRow("G", g8);
            int outB = DrawRgbSliderRow("B", b8);

            if (outR != r8 || outG != g8 || outB != b8)
            {
                SetEditedColor(new Rgb24((byte)outR, (byte)outG, (byte)outB), 0, immediate: false);
            }
        }

        /// <summary>
        /// Draws one labelled 0 to 255 slider with its current value, and returns the slider
        /// position rounded and clamped to that range.
        /// </summary>
        private int DrawRgbSliderRow(string axis, int value)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(axis, _textStyle, GUILayout.Width(18f));
            float slider = GUILayout.HorizontalSlider(value, 0f, 255f, GUILayout.ExpandWidth(true));
            GUILayout.Label(value.ToString(CultureInfo.InvariantCulture), _stepValueStyle, GUILayout.Width(34f));
            GUILayout.EndHorizontal();
            return Mathf.Clamp(Mathf.RoundToInt(slider), 0, 255);
        }

        /// <summary>
        /// Draws a palette swatch as a colored texture under a transparent button. The selected
        /// swatch gets a one-pixel border and a check mark. A click passes the 1-based palette
        /// index on to SetEditedColor.
        /// </summary>
        private void DrawColorSwatch(SwatchButtonView sw, int oneBasedPaletteIndex)
        {
            Texture2D? tex = GetPaletteSwatchTexture(sw.Color);
            Rect outRect = GUILayoutUtility.GetRect(26f, 22f, GUILayout.Width(26f), GUILayout.Height(22f));
            // Textures are drawn only on Repaint; the border is one pixel larger than the button
            // rectangle and the color one pixel smaller, so the frame stays visible.
            if (Event.current.type == EventType.Repaint)
            {
                if (sw.Selected)
                {
                    GUI.DrawTexture(new Rect(outRect.x - 1f, outRect.y - 1f, outRect.width + 2f, outRect.height + 2f), _borderTex!, ScaleMode.StretchToFill);
                }

                if (tex != null)
                {
                    GUI.DrawTexture(
                        new Rect(outRect.x + 1f, outRect.y + 1f, outRect.width - 2f, outRect.height - 2f),
                        tex,
                        ScaleMode.StretchToFill);
                }
            }

            // The button uses a transparent background, so it takes the click while the textures
            // drawn under it remain visible.
            if (GUI.Button(outRect, sw.Selected ? "✓" : "", sw.Selected ? _swatchSelectedStyle! : _swatchStyle!))
            {
                SetEditedColor(sw.Color, oneBasedPaletteIndex, immediate: true);
                _hexSyncTag = "";
            }

            GUILayout.Space(2f);
        }

        private void DrawOutfitsTab()
        {
            // When the outfits file failed to parse, saving, updating and deleting are all hidden;
            // only Reload and Wear remain available.
            if (_viewOutfitsLoadFailed)
            {
                GUILayout.Label("Warning: outfits.txt could not be parsed cleanly. Fix the file or click Reload before saving.", _warnStyle);
                GUILayout.Space(4f);
                if (GUILayout.Button("Reload outfits.txt", _primaryButtonStyle, GUILayout.Height(26f), GUILayout.Width(160f)))
                {
                    AvatarCatalog.ReloadOutfits();
                    SetStatus(AvatarCatalog.Outfits.LoadFailed ? "outfits.txt still has parse errors." : "outfits.txt reloaded.");
                }

                GUILayout.Space(6f);
            }
            else
            {
                GUILayout.Label("SAVE CURRENT APPEARANCE", _captionStyle);
                GUILayout.BeginHorizontal();
                GUI.SetNextControlName("AvatarOutfitName");
                _outfitNameInput = GUILayout.TextField(
                    _outfitNameInput ?? "",
                    48,
                    _fieldStyle!,
                    GUILayout.ExpandWidth(true),
                    GUILayout.Height(26f));

                GUILayout.Space(6f);
                // A blank name takes the store's next generated name. The key saved depends on the
                // current selection type, as described in BuildSaveableCurrentKey.
                if (GUILayout.Button("Save New", _primaryButtonStyle, GUILayout.Width(96f), GUILayout.Height(26f)))
                {
                    string saveKey = BuildSaveableCurrentKey();
                    string name = string.IsNullOrWhiteSpace(_outfitNameInput)
                        ? AvatarCatalog.Outfits.NextName()
                        : _outfitNameInput;
                    // The file is written only if the upsert succeeded; on success the saved key
                    // becomes the selection and the name field is cleared.
                    if (AvatarCatalog.Outfits.Upsert(name, saveKey, out string actual) && AvatarCatalog.SaveOutfits())
                    {
                        _outfitNameInput = "";
                        AvatarCatalog.SetSelection(saveKey, immediate: true, Time.unscaledTime);
                        SetStatus($"Saved outfit: {actual}");
                    }
                    else
                    {
                        SetStatus("Could not save outfit.");
                    }
                }

                GUILayout.EndHorizontal();
                GUILayout.Space(8f);
            }

            GUILayout.Label("SAVED OUTFITS", _captionStyle);
            _tabScrolls[TabOutfits] = GUILayout.BeginScrollView(_tabScrolls[TabOutfits], GUILayout.ExpandHeight(true));

            if (_viewOutfits.Length == 0)
            {
                GUILayout.Label("No saved outfits yet. Customize a sailor and click Save New.", _mutedStyle);
            }
            else
            {
                for (int i = 0; i < _viewOutfits.Length; i++)
                {
                    AvatarOutfitStore.OutfitEntry outfit = _viewOutfits[i];
                    // An outfit is marked current when its key equals the selection exactly, using
                    // a case-sensitive comparison.
                    bool current = string.Equals(outfit.Key, _viewCurrentSelection, StringComparison.Ordinal);
                    GUILayout.BeginHorizontal();
                    GUILayout.Label((current ? "✓ " : "") + outfit.Name, _textStyle, GUILayout.ExpandWidth(true));
                    if (GUILayout.Button("Wear", current ? _tabOnStyle : _buttonStyle, GUILayout.Width(64f), GUILayout.Height(24f)))
                    {
                        AvatarCatalog.SetSelection(outfit.Key, immediate: true, Time.unscaledTime);
                        SetStatus($"Wearing: {outfit.Name}");
                    }

                    // Update overwrites the entry of the same name with the current look; a failed
                    // upsert or save leaves no status message.
                    if (!_viewOutfitsLoadFailed)
                    {
                        if (GUILayout.Button("Update", _smallButtonStyle, GUILayout.Width(64f), GUILayout.Height(24f)))
                        {
                            string updateKey = BuildSaveableCurrentKey();
                            if (AvatarCatalog.Outfits.Upsert(outfit.Name, updateKey, out string actual)
                                && AvatarCatalog.SaveOutfits())
                            {
                                SetStatus($"Updated: {actual}");
                            }
                        }

                        if (GUILayout.Button("X", _dangerButtonStyle, GUILayout.Width(28f), GUILayout.Height(24f)))
                        {
                            // The index comes from the snapshot array, which was copied from the
                            // store at this frame's Layout pass.
                            AvatarCatalog.Outfits.DeleteAt(i);
                            AvatarCatalog.SaveOutfits();
                            SetStatus($"Deleted: {outfit.Name}");
                        }
                    }

                    GUILayout.EndHorizontal();
                    GUILayout.Space(2f);
                }
            }

            GUILayout.EndScrollView();
        }

        private void DrawBundlesTab()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("AssetBundles come from the mod folder; NPC skins come from nearby islands.", _mutedStyle);
            if (GUILayout.Button("Refresh", _smallButtonStyle, GUILayout.Width(74f), GUILayout.Height(24f)))
            {
                AvatarCatalog.Scan();
                SetStatus("Catalog refreshed.");
            }

            GUILayout.EndHorizontal();
            GUILayout.Space(4f);

            _tabScrolls[TabBundles] = GUILayout.BeginScrollView(_tabScrolls[TabBundles], GUILayout.ExpandHeight(true));

            GUILayout.Label("ASSET BUNDLES", _captionStyle);
            for (int i = 0; i < _viewBundles.Length; i++)
            {
                AvatarCatalog.Entry entry = _viewBundles[i];
                // Bundle and NPC file names are compared to the selection ignoring case, unlike
                // outfit keys.
                bool current = string.Equals(entry.FileName, _viewCurrentSelection, StringComparison.OrdinalIgnoreCase);
                GUILayout.BeginHorizontal();
                GUILayout.Label(
                    (entry.Exists ? "● " : "○ ") + entry.DisplayName + (entry.Exists ? "" : " (missing)"),
                    entry.Exists ? _textStyle : _mutedStyle,
                    GUILayout.ExpandWidth(true));
                // Bundles whose file is missing are listed, greyed, with no Select button.
                if (entry.Exists)
                {
                    if (GUILayout.Button(current ? "Selected" : "Select", current ? _tabOnStyle : _buttonStyle, GUILayout.Width(84f), GUILayout.Height(24f)))
                    {
                        AvatarCatalog.SetSelection(entry.FileName, immediate: true, Time.unscaledTime);
                    }
                }

                GUILayout.EndHorizontal();
                GUILayout.Space(2f);
            }

            GUILayout.Space(8f);
            GUILayout.Label("CAPTURED WORLD NPCS (" + _viewWorldNpcs.Length.ToString(CultureInfo.InvariantCulture) + ")", _captionStyle);

            if (_viewWorldNpcs.Length == 0)
            {
                GUILayout.Label("No world NPCs captured yet. Load a world or sail close to an island, then click Refresh.", _mutedStyle);
            }
            else
            {
                for (int i = 0; i < _viewWorldNpcs.Length; i++)
                {
                    AvatarCatalog.Entry entry = _viewWorldNpcs[i];
                    bool current = string.Equals(entry.FileName, _viewCurrentSelection, StringComparison.OrdinalIgnoreCase);
                    GUILayout.BeginHorizontal();
                    GUILayout.Label((current ? "✓ " : "") + entry.DisplayName, _textStyle, GUILayout.ExpandWidth(true));
                    if (GUILayout.Button("Use NPC", current ? _tabOnStyle : _smallButtonStyle, GUILayout.Width(72f), GUILayout.Height(24f)))
                    {
                        AvatarCatalog.SetSelection(entry.FileName, immediate: true, Time.unscaledTime);
                    }

                    if (GUILayout.Button("Customize", _smallButtonStyle, GUILayout.Width(84f), GUILayout.Height(24f)))
                    {
                        // Customize copies the NPC's parts into the draft as a new custom key;
                        // this needs a loaded template to extract from.
                        if (NpcSkinLibrary.TryExtractAppearance(entry.FileName, out NpcAppearance extracted))
                        {
                            ApplyDraft(extracted, immediate: true);
                            _mainTab = TabCustomize;
                            SetStatus($"Loaded {entry.DisplayName} into editor.");
                        }
                        else
                        {
                            SetStatus("NPC template needed to extract parts.");
                        }
                    }

                    GUILayout.EndHorizontal();
                    GUILayout.Space(2f);
                }
            }

            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Returns a copy to edit: the draft for custom keys, otherwise the displayed look. Editing
        /// an auto, legacy or extracted look therefore starts from what is on screen, not from a
        /// stale draft.
        /// </summary>
        private NpcAppearance EnsureEditableDraft()
        {
            return _viewIsCustom ? _draft.Clone() : _viewDisplayApp.Clone();
        }

        /// <summary>
        /// Makes a copy the new draft, records its custom key as both synced and last applied so
        /// SyncDraftFromSelection will not rebuild the draft from it, then hands the key to the
        /// catalog.
        /// </summary>
        private void ApplyDraft(NpcAppearance next, bool immediate)
        {
            if (next == null)
            {
                return;
            }

            _draft = next.Clone();
            string key = _draft.ToCustomKey();
            _lastAppliedDraftKey = key;
            _syncedSelection = key;
            AvatarCatalog.SetSelection(key, immediate, Time.unscaledTime);
        }

        /// <summary>
        /// Writes a color for the active scope and channel: a part override for part scopes, a
        /// palette index for whole-outfit swatch clicks, or a custom RGB otherwise.
        /// </summary>
        private void SetEditedColor(Rgb24 rgb, int paletteIndex, bool immediate)
        {
            NpcAppearance app = EnsureEditableDraft();
            if (_viewPaintSlot != 0)
            {
                // Paints only this part's channel override.
                app.SetPartRgb(_viewPaintSlot, _viewColorChannel, rgb);
            }
            else if (paletteIndex > 0)
            {
                // Clears the custom RGB first, so the chosen palette entry is the one shown.
                app.SetRgbRaw(_viewColorChannel, null);
                app.SetColor(_viewColorChannel, (byte)paletteIndex);
            }
            else
            {
                // Whole-outfit custom color from the hex field or RGB sliders.
                app.SetRgb(_viewColorChannel, rgb);
            }

            ApplyDraft(app, immediate);
        }

        /// <summary>
        /// Clears the current channel: for a part scope, its override for that channel; for the
        /// whole outfit, both the custom RGB and the palette index (set to 0).
        /// </summary>
        private void ClearEditedChannel()
        {
            NpcAppearance app = EnsureEditableDraft();
            if (_viewPaintSlot != 0)
            {
                app.SetPartRgb(_viewPaintSlot, _viewColorChannel, null);
            }
            else
            {
                app.SetRgbRaw(_viewColorChannel, null);
                app.SetColor(_viewColorChannel, 0);
            }

            ApplyDraft(app, immediate: true);
            _hexSyncTag = "";
        }

        /// <summary>
        /// Builds the key to save: the draft's custom key for custom selections, the raw key for
        /// legacy NPCs, and otherwise the displayed look as a custom key. For bundle selections
        /// that is the current draft.
        /// </summary>
        private string BuildSaveableCurrentKey()
        {
            if (_viewIsCustom)
            {
                return _draft.ToCustomKey();
            }

            if (_viewIsLegacyNpc)
            {
                return _viewCurrentSelection;
            }

            return _viewDisplayApp.ToCustomKey();
        }

        /// <summary>
        /// Turns a selection into a preview target. It returns false when the key is not an NPC
        /// key; otherwise it fills either a resolved appearance or a legacy key, along with a
        /// signature string.
        /// </summary>
        private bool ResolveSelectionForStudio(
            string selection,
            out NpcAppearance? resolved,
            out bool isLegacy,
            out string legacyKey,
            out uint tintId,
            out string sig)
        {
            // A supplied resolver replaces all the logic below.
            if (ResolvePreview != null)
            {
                return ResolvePreview(
                    selection,
                    out resolved,
                    out isLegacy,
                    out legacyKey,
                    out tintId,
                    out sig);
            }

            resolved = null;
            isLegacy = false;
            legacyKey = "";
            tintId = 0u;
            sig = "";

            string sel = NpcAppearance.SanitizeSelection(selection);
            if (!NpcAppearance.IsNpcKey(sel))
            {
                return false;
            }

            // Auto keys use their explicit seed when present, and otherwise a seed computed from
            // fixed arguments, so every plain auto key resolves the same way here.
            if (NpcAppearance.IsAutoKey(sel, out ulong seed, out bool explicitSeed))
            {
                ulong identity = explicitSeed
                    ? seed
                    : NpcAppearance.ComputeIdentitySeed("", "Player");
                resolved = NpcAppearance.FromSeed(identity);
                // Signatures encode the target: "auto:" plus the seed as 16 lowercase hex digits,
                // "custom:" plus the serialized appearance, or "legacy:" plus the key.
                sig = "auto:" + identity.ToString("x16", CultureInfo.InvariantCulture);
                return true;
            }

            if (NpcAppearance.TryParseCustomKey(sel, out NpcAppearance app))
            {
                resolved = app;
                sig = "custom:" + app.Serialize();
                return true;
            }

            // Any NPC key that is neither auto nor custom is passed to the studio as a legacy key
            // with tint 0.
            isLegacy = true;
            legacyKey = sel;
            sig = "legacy:" + sel;
            return true;
        }

        /// <summary>
        /// Rebuilds the draft from a selection. The attempts run in order: parse a custom key,
        /// extract from a captured NPC, then derive from an auto seed.
        /// </summary>
        private void SyncDraftFromSelection(string selection, bool force)
        {
            string sel = selection ?? "";
            // Unforced calls skip selections already synced, and selections that ApplyDraft itself
            // produced.
            if (!force && string.Equals(sel, _syncedSelection, StringComparison.Ordinal))
            {
                return;
            }

            if (!force && string.Equals(sel, _lastAppliedDraftKey, StringComparison.Ordinal))
            {
                _syncedSelection = sel;
                return;
            }

            _syncedSelection = sel;
            // The synced key is recorded before parsing, so a selection that fails every attempt
            // is not retried each frame.
            if (NpcAppearance.TryParseCustomKey(sel, out NpcAppearance parsed))
            {
                _draft = parsed;
                return;
            }

            if (NpcSkinLibrary.TryExtractAppearance(sel, out NpcAppearance extracted))
            {
                _draft = extracted;
                return;
            }

            if (NpcAppearance.IsAutoKey(sel, out ulong seed, out bool explicitSeed))
            {
                ulong identity = explicitSeed
                    ? seed
                    : NpcAppearance.ComputeIdentitySeed("", "Player");
                _draft = NpcAppearance.FromSeed(identity);
                return;
            }

            // When nothing matches, such as for a bundle key, a forced call resets to the default
            // look, while an unforced one keeps the previous draft for later edits.
            if (force)
            {
                _draft = NpcAppearance.Default();
            }
        }

        /// <summary>
        /// Color shown for a scope and channel: a part's own override when present, otherwise the
        /// appearance's effective body color with template colors as the fallback source.
        /// </summary>
        private static Rgb24 ResolveDisplayedColor(
            NpcAppearance app,
            int paintSlot,
            int colorChannel,
            out bool hasPartOverride)
        {
            hasPartOverride = false;
            if (paintSlot > 0 && app.TryGetPartRgb(paintSlot, colorChannel, out Rgb24 part))
            {
                hasPartOverride = true;
                return part;
            }

            return app.EffectiveBodyColor(colorChannel, ReadTemplateColorOrFallback);
        }

        /// <summary>
        /// Reads a named color from the shared template material. When there is no material, the
        /// property name is empty or missing, the fixed color (160, 140, 120) is returned.
        /// </summary>
        private static Rgb24 ReadTemplateColorOrFallback(string propName)
        {
            Material? mat = NpcSkinLibrary.SharedBaseMaterial;
            if (mat != null && !string.IsNullOrEmpty(propName) && mat.HasProperty(propName))
            {
                Color c = mat.GetColor(propName);
                return Rgb24.FromFloats(c.r, c.g, c.b);
            }

            return new Rgb24(160, 140, 120);
        }

        /// <summary>
        /// A null text is stored as empty, which hides the status line.
        /// </summary>
        private void SetStatus(string text)
        {
            _statusMessage = text ?? string.Empty;
            _statusUntil = Time.unscaledTime + 3.5f;
        }

        private Texture2D? GetPaletteSwatchTexture(Rgb24 color)
        {
            // Packs RGB into one int, for example (160, 140, 120) becomes 160 * 65536 + 140 * 256
            // + 120 = 10521720.
            int key = unchecked((int)((uint)color.R << 16 | (uint)color.G << 8 | (uint)color.B));
            // The second check uses Unity's null comparison, so an entry whose texture was
            // destroyed is rebuilt rather than returned.
            if (_swatchTextures.TryGetValue(key, out Texture2D existing) && existing != null)
            {
                return existing;
            }

            existing = MakeSolidTex(new Color(color.Rf, color.Gf, color.Bf, 1f));
            _swatchTextures[key] = existing;
            return existing;
        }

        /// <summary>
        /// Keeps one 1x1 texture for the active color and rewrites its pixel only when the packed
        /// color differs from the last one written, which avoids an Apply call every frame.
        /// </summary>
        private Texture2D? GetActiveColorTexture(Rgb24 color)
        {
            int key = unchecked((int)((uint)color.R << 16 | (uint)color.G << 8 | (uint)color.B));
            if (_activeColorTex == null)
            {
                _activeColorTex = MakeSolidTex(new Color(color.Rf, color.Gf, color.Bf, 1f));
            }
            else if (_activeColorTexRgb != key)
            {
                _activeColorTex.SetPixel(0, 0, new Color(color.Rf, color.Gf, color.Bf, 1f));
                _activeColorTex.Apply();
            }

            _activeColorTexRgb = key;
            return _activeColorTex;
        }

        private void EnsureStyles()
        {
            // Styles are rebuilt when never built or after the window texture was lost, as happens
            // after Dispose clears it.
            if (_stylesReady && _windowTex != null)
            {
                return;
            }

            _stylesReady = true;

            Color cCream = new Color(0.96f, 0.90f, 0.78f);
            Color cCreamMuted = new Color(0.74f, 0.70f, 0.62f);
            Color cBrass = new Color(0.86f, 0.68f, 0.38f);

            _backdropTex = MakeSolidTex(new Color(0f, 0f, 0f, 0.45f));
            _windowTex = MakeSolidTex(new Color(0.045f, 0.040f, 0.034f, 0.98f));
            _borderTex = MakeSolidTex(new Color(0.55f, 0.43f, 0.27f, 0.95f));
            _lineTex = MakeSolidTex(new Color(0.55f, 0.43f, 0.27f, 0.55f));

            Texture2D cardTex = MakeSolidTex(new Color(0.095f, 0.084f, 0.070f, 0.96f));
            Texture2D darkTex = MakeSolidTex(new Color(0.065f, 0.075f, 0.095f, 0.98f));

            Texture2D buttonTex = MakeSolidTex(new Color(0.24f, 0.19f, 0.14f, 0.98f));
            Texture2D buttonHoverTex = MakeSolidTex(new Color(0.33f, 0.26f, 0.18f, 0.98f));
            Texture2D primaryTex = MakeSolidTex(new Color(0.62f, 0.45f, 0.20f, 0.98f));
            Texture2D primaryHoverTex = MakeSolidTex(new Color(0.74f, 0.55f, 0.26f, 0.98f));
            Texture2D dangerTex = MakeSolidTex(new Color(0.42f, 0.15f, 0.12f, 0.98f));
            Texture2D dangerHoverTex = MakeSolidTex(new Color(0.55f, 0.20f, 0.15f, 0.98f));

            Texture2D ghostTex = MakeSolidTex(new Color(0.14f, 0.12f, 0.10f, 0.96f));
            Texture2D fieldTex = MakeSolidTex(new Color(0.02f, 0.02f, 0.018f, 0.95f));
            Texture2D fieldFocusTex = MakeSolidTex(new Color(0.07f, 0.06f, 0.045f, 0.98f));
            Texture2D pillTex = MakeSolidTex(new Color(0.18f, 0.15f, 0.11f, 0.98f));

            Texture2D swatchTransparent = MakeSolidTex(new Color(0f, 0f, 0f, 0f));

            _titleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 18,
                fontStyle = FontStyle.Bold,
                normal = { textColor = cCream }
            };
            _captionStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11,
                fontStyle = FontStyle.Bold,
                normal = { textColor = cBrass }
            };
            _textStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                wordWrap = true,
                normal = { textColor = cCream }
            };
            _mutedStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11,
                wordWrap = true,
                normal = { textColor = cCreamMuted }
            };
            _warnStyle = new GUIStyle(_mutedStyle) { normal = { textColor = new Color(1f, 0.72f, 0.38f) } };
            _cardStyle = new GUIStyle(GUI.skin.box)
            {
                normal = { background = cardTex },
                border = new RectOffset(0, 0, 0, 0),
                padding = new RectOffset(10, 10, 8, 8),
            };
            _darkBoxStyle = new GUIStyle(GUI.skin.box)
            {
                normal = { background = darkTex },
                border = new RectOffset(0, 0, 0, 0),
                padding = new RectOffset(6, 6, 6, 6),
                margin = new RectOffset(0, 0, 0, 6)
            };
            _pillStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                clipping = TextClipping.Clip,
                padding = new RectOffset(8, 8, 2, 2),
                normal = { background = pillTex, textColor = cCream }
            };

            _buttonStyle = new GUIStyle(GUI.skin.button)
            {
                fontSize = 12,
                fontStyle = FontStyle.Bold,
                border = new RectOffset(0, 0, 0, 0),
                normal = { background = buttonTex, textColor = cCream },
                hover = { background = buttonHoverTex, textColor = Color.white },
                active = { background = buttonHoverTex, textColor = Color.white }
            };
            _primaryButtonStyle = new GUIStyle(_buttonStyle)
            {
                normal = { background = primaryTex, textColor = Color.white },
                hover = { background = primaryHoverTex, textColor = Color.white },
                active = { background = primaryHoverTex, textColor = Color.white }
            };
            _dangerButtonStyle = new GUIStyle(_buttonStyle)
            {
                fontSize = 11,
                normal = { background = dangerTex, textColor = new Color(1f, 0.88f, 0.82f) },
                hover = { background = dangerHoverTex, textColor = Color.white },
                active = { background = dangerHoverTex, textColor = Color.white }
            };
            _smallButtonStyle = new GUIStyle(_buttonStyle) { fontSize = 11 };
            _ghostButtonStyle = new GUIStyle(_buttonStyle)
            {
                fontSize = 11,
                normal = { background = ghostTex, textColor = cCreamMuted },
                hover = { background = buttonTex, textColor = cCream },
                active = { background = buttonTex, textColor = cCream }
            };
            // Unselected tabs reuse the muted ghost button look, and the selected tab the primary
            // one at the smaller font size.
            _tabStyle = new GUIStyle(_ghostButtonStyle);
            _tabOnStyle = new GUIStyle(_primaryButtonStyle) { fontSize = 11 };

            _fieldStyle = new GUIStyle(GUI.skin.textField)
            {
                fontSize = 12,
                border = new RectOffset(0, 0, 0, 0),
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(6, 6, 3, 3),
                normal = { background = fieldTex, textColor = Color.white },
                hover = { background = fieldTex, textColor = Color.white },
                focused = { background = fieldFocusTex, textColor = Color.white }
            };
            _stepValueStyle = new GUIStyle(_mutedStyle)
            {
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = cCream }
            };
            _swatchStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 11,
                fontStyle = FontStyle.Bold,
                normal = { background = swatchTransparent, textColor = Color.white }
            };
            _swatchSelectedStyle = new GUIStyle(_swatchStyle)
            {
                normal = { background = swatchTransparent, textColor = Color.white }
            };
        }

        /// <summary>
        /// Makes a 1x1 texture of one color. HideAndDontSave keeps it out of scene saving and scene
        /// unloading, so Dispose must destroy it, and registering it in _ownedTextures is what
        /// allows that.
        /// </summary>
        private Texture2D MakeSolidTex(Color c)
        {
            var tex = new Texture2D(1, 1)
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            tex.SetPixel(0, 0, c);
            tex.Apply();
            _ownedTextures.Add(tex);
            return tex;
        }

        /// <summary>
        /// One paint-scope button: the slot it targets (0 for the whole outfit), its label, and
        /// whether the part already has its own colors.
        /// </summary>
        private struct PaintTargetView
        {
            public int SlotIndex;
            public string Label;
            public bool HasCustom;
        }

        /// <summary>
        /// One palette swatch as drawn: the palette entry's name and color, and whether it shows as
        /// ticked.
        /// </summary>
        private struct SwatchButtonView
        {
            public string Name;
            public Rgb24 Color;
            public bool Selected;
        }
    }
}
