/*
 * Builds a private overlay of rule controls on top of the native local lobby, online lobby, main
 * menu or training canvas, and keeps it from covering the native owners. The entry points are
 * Attach, AttachOnline, OpenFromMainMenu and AttachTraining, and each fills the same shared
 * fields: rules, canvas, template, nativeStart, colours and dock. AttachNative checks the native
 * Start button, reads its authored position and creates a separately sorted layer with a row of
 * dock buttons. LayoutDock then fits that row between Start and the top of the safe area. Text
 * goes through SafeText, which replaces glyphs the font lacks, and training mode stores and later
 * restores each player's input flags.
 */
using System;
using System.Buffers.Text;
using System.IO;
using System.Linq;
using BoplReborn.Core;
using HarmonyLib;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace BoplReborn.Abilities;

// Reborn's lobby page is deliberately a private layer. The native handler keeps its
// game-mode selector and Start button; this page never overlaps either of those owners.
public sealed partial class LobbyRulesEditor : MonoBehaviour
{
    private const int PageSize = 8;
    private const float PanelWidth = 2850f;
    private const float PanelHeight = 1740f;
    private const float FocusScale = 1.035f;
    // Only bitmap label glyphs are allowed. TMP's selected Unicode face has no Cyrillic tables,
    // but its robust CJK fallback chain would render every unknown character as Han.
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-_ ";

    /// <summary>
    /// Set only on the instance created by OpenFromMainMenu.
    /// </summary>
    private MainMenu homeMenu;
    private bool browseMaps;
    private int homePage;
    private bool searchingMaps;
    private bool movementPage;
    private bool materialPage;
    private string archiveMessage;
    private string inspectedArena;
    private (string Path, string Name)? pendingImport;
    private int importedCount;
    private int importErrors;
    private string importError;
    private TextMeshProUGUI originalLabel;
    private float originalFontSize;
    private Color blue;
    private Color darkBlue;
    private Color orange;
    private float fadeSpeed;
    private bool online;
    private OnlineRulesLobby onlineRoom;
    private OnlineHostCrown hostCrown;
    /// <summary>
    /// Last online snapshot, editor flag, status and draft that were drawn.
    /// </summary>
    private OnlineRoomRules.Snapshot shownOnlineSnapshot;
    private bool shownOnlineEditor;
    private OnlineLobbyStatus shownOnlineStatus;
    private OnlineDraft shownDraft;
    private CaptionEntry draftHint;
    private LocalMatchRules rules;
    private RectTransform canvas;
    private GameObject template;
    private RectTransform nativeStart;
    private RectTransform lobbyHeading;
    private RectTransform lobbyLayer;
    private Image lobbyBackdrop;
    private Image modalBackdrop;
    private RectTransform dock;
    private Vector2 startPosition;
    private Vector2 lastCanvasSize;
    private Rect lastSafeArea;
    /// <summary>
    /// Horizontal centre of the dock, taken from Start's authored x or from the midpoint between
    /// Start and an aligned neighbour button.
    /// </summary>
    private float dockCenterX;
    private bool dockDraftStatus;
    /// <summary>
    /// Set by AttachNative to one second of unscaled time after attaching.
    /// </summary>
    private float inspectAfter;
    private DraftPhase draftPhase;
    private int draftBans;
    private GameObject panel;
    private TextMeshProUGUI details;
    /// <summary>
    /// The last raw string passed to SafeText for the details label, so an unchanged value is not
    /// processed again.
    /// </summary>
    private string detailsSource;
    private int visibleEntries;
    private bool layoutPending;
    private int visibleCaptions;
    private bool controllerFocus;
    private Image nativeLeftArrow;
    private Image nativeRightArrow;
    /// <summary>
    /// The font for which the supportedGlyphs cache is valid; a different font clears the cache.
    /// </summary>
    private TMP_FontAsset checkedFont;
    private int offset;
    private int filter;
    private int focus;
    private int character;
    private bool matchTabs;
    private bool animatePanel;
    private bool editingRandom;
    private string error;
    private string editName;
    private string renameFrom;
    private string modeDescription;
    private string selectedPreset;
    private bool suppressSubmit;
    private bool destroyed;
    private Keyboard nameKeyboard;
    private TrainingInput trainingInput;
    private AbilitySession training;
    private int trainingTab;
    private MatchRules trainingPhysicsDraft;
    private TextMeshProUGUI trainingHints;
    private string hintTextSource;
    /// <summary>
    /// Keyboard layout, devices and language last used to build the training hints; any change
    /// rebuilds them.
    /// </summary>
    private string hintKeyboardLayout;
    private Keyboard hintKeyboard;
    private Gamepad hintGamepad;
    private CallOnHover fallbackHover;
    private CallOnHover fallbackPress;
    private Language hintLanguage;
    private bool trainingArenaPicker;
    private ArenaPreviewLibrary arenaPreviews;
    private float retryPreviewAt;
    private bool previewLookupDone;
    private bool previewSubscribed;
    private int previewDirty;
    private int arenaFilter;
    private int nextPreviewCard;

    /// <summary>
    /// Offline rooms are always editable; online ones only when a room exists and reports CanEdit,
    /// so a null room online gives false.
    /// </summary>
    private bool CanEditRoom => !online || (onlineRoom?.CanEdit ?? false);
    /// <summary>
    /// When an online room is present, its editor mode and rules take the place of the local draft.
    /// </summary>
    private ModeSettings SelectedMode => onlineRoom?.EditorMode ?? rules.Mode;
    private MatchRules SelectedRules => onlineRoom?.EditorRules ?? rules.Draft;
    private bool InTraining => trainingInput != null;
    internal bool Opened => panel != null;

    /// <summary>
    /// True while the panel is open, while a dock button has focus, during the frame in which input
    /// was consumed, or on the frame a gamepad d-pad up press could move focus into the dock.
    /// </summary>
    internal bool CapturesLobbyInput =>
        Opened || dockFocus >= 0 || inputFrame == Time.frameCount ||
        (CanFocusDock && (Gamepad.current?.dpad.up.wasPressedThisFrame ?? false));

    /// <summary>
    /// The dock can take focus only while it is visible, matches the current online state, and no
    /// replay, frozen rules, draft, shift pool or native ability grid is active.
    /// </summary>
    private bool CanFocusDock => !destroyed && dock != null && dock.gameObject.activeInHierarchy &&
                                 GameLobby.isOnlineGame == online && !GameLobby.isPlayingAReplay &&
                                 rules.Frozen == null && !AbilitySession.DraftInProgress &&
                                 !AbilitySession.ShiftPoolOpen && !NativeGridOpen;

    private bool NativeGridOpen => boxes.Any(box => box != null && box.menuState == CharSelectMenu.AbilityGrid);

    /// <summary>
    /// boxes must be assigned before AttachNative, which reads them for arrow images and grid
    /// visibility. The Random Pool button appears only when hasShift is false.
    /// </summary>
    internal void Attach(CharacterSelectHandler owner, LocalMatchRules state, bool hasShift)
    {
        boxes = owner.characterSelectBoxes;
        AttachNative(owner.startButton, owner.startText, owner.blue, owner.darkBlue, owner.orange,
            state, owner.fadeSpeed, addRandom: !hasShift);
    }

    /// <summary>
    /// The first call adds and sets up the component on the menu, and later calls reuse it. Page 9
    /// opens the map browser with homePage 3, page 3 also browses maps, and any other page turns
    /// browsing off. Open still receives the original page number.
    /// </summary>
    internal static void OpenFromMainMenu(MainMenu owner, RectTransform root, Image source,
        TextMeshProUGUI label, int page)
    {
        LocalMatchRules state = LocalMatchRules.Instance;
        // Does nothing while the menu is disabled or local rules are not installed.
        if (!owner.IsEnabled || state == null || !state.Installed) return;

        LobbyRulesEditor editor = owner.GetComponent<LobbyRulesEditor>();
        if (editor == null)
        {
            editor = owner.gameObject.AddComponent<LobbyRulesEditor>();
            editor.homeMenu = owner;
            editor.rules = state;
            Canvas nativeCanvas = root.GetComponentInParent<Canvas>().rootCanvas;
            editor.canvas = nativeCanvas.transform as RectTransform;
            editor.originalLabel = label;
            editor.originalFontSize = label.fontSizeMax;
            editor.lobbyBackdrop = editor.canvas.Find("gradientBG")?.GetComponent<Image>();
            editor.blue = new Color32(37, 154, 226, 255);
            editor.darkBlue = new Color32(20, 74, 115, 255);
            editor.orange = new Color32(238, 164, 32, 255);
            editor.fadeSpeed = 6f;
            // A full-canvas layer moved to the last sibling so it draws above the menu's other
            // children.
            RectTransform layer = Slot(editor.canvas, "Reborn main menu layer", 0.5f, 0.5f, 1f, 1f);
            layer.SetAsLastSibling();
            editor.lobbyLayer = layer;
            // The cloned menu button is kept inactive as the button template and also serves as
            // nativeStart for layout sizes.
            GameObject nativeTemplate = Instantiate(source.gameObject, layer, false);
            nativeTemplate.SetActive(false);
            nativeTemplate.AddComponent<CallOnHover>();
            editor.template = nativeTemplate;
            editor.nativeStart = (RectTransform)nativeTemplate.transform;
            editor.lastCanvasSize = editor.canvas.rect.size;
            editor.lastSafeArea = Screen.safeArea;
        }

        state.LoadMaps();
        editor.browseMaps = page == 3 || page == 9;
        editor.homePage = page == 9 ? 3 : page;
        if (editor.browseMaps) editor.ScanMapFolder();
        owner.DisableAll();
        editor.Open(page);
        // If Open did not create a panel, the native menu is enabled again so it is not left
        // locked.
        if (!editor.Opened) owner.EnableAll();
    }

    /// <summary>
    /// Online lobbies have a single selection box. The find-players button is passed as the
    /// neighbour so the dock centres between it and Start, and the host crown is created only after
    /// AttachNative has made lobbyLayer.
    /// </summary>
    internal void AttachOnline(CharacterSelectHandler_online owner, LocalMatchRules state,
        OnlineRulesLobby room)
    {
        online = true;
        onlineRoom = room;
        boxes = [owner.characterSelectBox];
        AttachNative(owner.startButton, owner.startText, owner.blue, owner.darkBlue, owner.orange,
            state, owner.fadeSpeed, owner.findPlayersButton, addRandom: false);
        hostCrown = new OnlineHostCrown(owner, lobbyLayer);
    }

    /// <summary>
    /// Training attaches without the native checks: the training button becomes the template, and
    /// the dock and hint frame are anchored near the canvas's top right.
    /// </summary>
    internal void AttachTraining(Canvas nativeCanvas, CallOnHover button, TextMeshProUGUI label,
        Image backdrop, LocalMatchRules state, TrainingInput input, AbilitySession session)
    {
        rules = state;
        trainingInput = input;
        training = session;
        canvas = nativeCanvas.transform as RectTransform;
        template = button.gameObject;
        nativeStart = (RectTransform)template.transform;
        originalLabel = label;
        originalFontSize = label.fontSize;
        lobbyBackdrop = backdrop;
        blue = template.GetComponent<Image>().color;
        darkBlue = label.color;
        orange = new Color32(238, 164, 32, 255);
        fadeSpeed = 6f;
        lastCanvasSize = canvas.rect.size;
        lastSafeArea = Screen.safeArea;
        dock = Slot(canvas, "Training tools", 0.864f, 0.942f, 0.220f, 0.062f);
        AddButton(dock, T("Training", "Тренировка"), _ => ToggleTraining(), dockButton: true);
        RectTransform panelArea = Slot(canvas, "Training bindings", 0.803f, 0.761f, 0.346f, 0.273f);
        // The material comes from the localization table's font for the current language; if the
        // table or font is missing, null is passed.
        trainingHints = CloneCaption(panelArea,
            LocalizedText.localizationTable?.GetFont(Settings.Get().Language, true)?.material);
        trainingHints.alignment = TextAlignmentOptions.TopRight;
        trainingHints.enableAutoSizing = true;
        trainingHints.fontSizeMin = 24f;
        trainingHints.fontSizeMax = 40f;
        trainingHints.raycastTarget = false;
        // Rich text is off so binding text is shown literally and not parsed as tags.
        trainingHints.richText = false;
        trainingHints.overflowMode = TextOverflowModes.Truncate;
        Place(trainingHints.rectTransform, 0.5f, 0.5f, 0.93f, 0.90f);
        layoutPending = true;
        RefreshTrainingHints();
    }

    /// <summary>
    /// Pressing while open closes the panel. Otherwise it opens only in offline, non-replay,
    /// unpaused play whose frozen mode is Training.
    /// </summary>
    internal void ToggleTraining()
    {
        if (Opened)
        {
            CloseTraining();
            return;
        }

        if (!InTraining || GameSessionHandler.GameIsPaused || GameLobby.isOnlineGame ||
            GameLobby.isPlayingAReplay || rules.FrozenMode?.Mode != GameMode.Training)
            return;

        // Restores any flags still held from an earlier session before recording new ones, so the
        // saved values are the players' real states.
        ReleaseTrainingPlayers();
        // Each player's prior ignoreAllInputs is saved before being forced to true, so the players
        // do not act while the panel is open.
        foreach (Player player in PlayerHandler.Get().PlayerList())
        {
            trainingPlayers.Add((player, player.ignoreAllInputs));
            player.ignoreAllInputs = true;
        }

        // Page 5 is the same target the Modes dock button opens.
        page = 5;
        trainingTab = 0;
        trainingArenaPicker = false;
        focus = offset = 0;
        suppressSubmit = true;
        if (dock != null) dock.gameObject.SetActive(false);
        // If drawing fails, the panel is closed and player input restored before the exception is
        // rethrown.
        try { Redraw(); }
        catch
        {
            CloseTraining();
            throw;
        }

        RefreshTrainingHints();
    }

    /// <summary>
    /// Player flags are not restored here. If the panel was open, inputFrame keeps
    /// CapturesLobbyInput true for this frame and releaseTrainingOnFrame schedules the restore for
    /// the next one.
    /// </summary>
    internal void CloseTraining()
    {
        if (!InTraining) return;
        if (Opened)
        {
            inputFrame = Time.frameCount;
            releaseTrainingOnFrame = Time.frameCount + 1;
        }

        Close();
        RefreshTrainingHints();
    }

    /// <summary>
    /// Puts back every saved ignoreAllInputs value and sets the release frame to -1, meaning no
    /// release is pending.
    /// </summary>
    private void ReleaseTrainingPlayers()
    {
        foreach ((Player player, bool ignored) in trainingPlayers)
            player.ignoreAllInputs = ignored;
        trainingPlayers.Clear();
        releaseTrainingOnFrame = -1;
    }

    /// <summary>
    /// The hint frame (the caption's parent) is hidden while the panel is open, hints are off, or
    /// the game is paused, online or in a replay. Text is rebuilt only when the input revision,
    /// devices, keyboard layout or language changed.
    /// </summary>
    private void RefreshTrainingHints()
    {
        if (trainingHints == null || trainingInput == null) return;
        bool visible = !Opened && trainingInput.ShowHints && !GameSessionHandler.GameIsPaused &&
                       !GameLobby.isOnlineGame && !GameLobby.isPlayingAReplay;
        GameObject frame = trainingHints.transform.parent.gameObject;
        if (frame.activeSelf != visible) frame.SetActive(visible);
        if (!visible) return;

        Keyboard keyboard = Keyboard.current;
        Gamepad gamepad = Gamepad.current;
        string layout = keyboard?.keyboardLayout;
        Language language = Settings.Get().Language;
        if (hintRevision == trainingInput.Revision && hintKeyboard == keyboard && hintGamepad == gamepad &&
            hintKeyboardLayout == layout && hintLanguage == language)
            return;
        hintRevision = trainingInput.Revision;
        hintKeyboard = keyboard;
        hintGamepad = gamepad;
        hintKeyboardLayout = layout;
        hintLanguage = language;
        SafeText(trainingHints, string.Join("\n", trainingInput.Lines(keyboard, gamepad)),
            ref hintTextSource);
    }

    /// <summary>
    /// Copies the native Start button's look and position, then builds the layer and dock over it.
    /// Any missing native piece throws InvalidOperationException before the layer exists. With
    /// auto-sizing, the label's maximum size is used as its base font size.
    /// </summary>
    private void AttachNative(AnimateInOutUI button, TextMeshProUGUI label, Color normal,
        Color selectedText, Color selectedBorder, LocalMatchRules state, float nativeFade,
        AnimateInOutUI neighbor = null, bool addRandom = false)
    {
        rules = state;
        originalLabel = label;
        originalFontSize = label.enableAutoSizing ? label.fontSizeMax : label.fontSize;
        blue = normal;
        darkBlue = selectedText;
        orange = selectedBorder;
        fadeSpeed = nativeFade;
        // Start must be a RectTransform with a click handler and an image, its label must be
        // inside it, and it must be a direct child of the canvas root so canvas and anchored
        // coordinates agree.
        if (button == null || button.transform is not RectTransform start)
            throw new InvalidOperationException("The native Start transform is missing.");
        if (button.GetComponent<CallOnHover>() == null ||
            button.GetComponent<Image>() == null)
            throw new InvalidOperationException("The native Start click handler or image is missing.");
        if (label == null || !label.transform.IsChildOf(start))
            throw new InvalidOperationException("The native Start label is outside its button.");
        template = button.gameObject;
        Canvas nativeCanvas = start.GetComponentInParent<Canvas>(includeInactive: true);
        canvas = nativeCanvas == null ? throw new InvalidOperationException("The native lobby Canvas was not found.") :
            nativeCanvas.transform as RectTransform;
        if (start.parent != canvas)
            throw new InvalidOperationException("The native Start button is outside the lobby Canvas root.");
        nativeStart = start;
        // Arrow images are taken from the first box that has both arrows; if none has them, both
        // stay null.
        CharacterSelectBox referenceBox = boxes.FirstOrDefault(box => box != null && box.arrowL != null && box.arrowR != null);
        nativeLeftArrow = referenceBox?.arrowL.GetComponentInChildren<Image>(true);
        nativeRightArrow = referenceBox?.arrowR.GetComponentInChildren<Image>(true);
        lobbyHeading = canvas.Find("localGame_text") as RectTransform;
        // The authored position is used instead of the live one, which may still be mid-animation.
        startPosition = AuthoredPosition(button, start);

        dockCenterX = startPosition.x;
        // The neighbour is used only if it shares Start's parent and anchors. For example, Start
        // at x -300 and the neighbour at x 300 give dockCenterX 0.
        if (neighbor != null && neighbor.transform is RectTransform neighborTransform &&
            neighborTransform.parent == canvas && neighborTransform.anchorMin == start.anchorMin &&
            neighborTransform.anchorMax == start.anchorMax)
            dockCenterX = (startPosition.x + AuthoredPosition(neighbor, neighborTransform).x) * 0.5f;

        // Forces canvas layout so the rect sizes read in LayoutDock are current.
        Canvas.ForceUpdateCanvases();

        lobbyLayer = Slot(canvas, "Reborn lobby layer", 0.5f, 0.5f, 1f, 1f);
        lobbyLayer.SetAsLastSibling();
        // A nested canvas with override sorting one order above the native canvas draws the layer
        // on top, and its own raycaster, copying the native settings, lets clicks reach it.
        Canvas layerCanvas = lobbyLayer.gameObject.AddComponent<Canvas>();
        layerCanvas.overrideSorting = true;
        layerCanvas.sortingLayerID = nativeCanvas.sortingLayerID;
        layerCanvas.sortingOrder = nativeCanvas.sortingOrder + 1;
        layerCanvas.worldCamera = nativeCanvas.worldCamera;
        layerCanvas.additionalShaderChannels = nativeCanvas.additionalShaderChannels;
        GraphicRaycaster layerRaycaster = lobbyLayer.gameObject.AddComponent<GraphicRaycaster>();
        if (nativeCanvas.TryGetComponent(out GraphicRaycaster nativeRaycaster))
        {
            layerRaycaster.ignoreReversedGraphics = nativeRaycaster.ignoreReversedGraphics;
            layerRaycaster.blockingObjects = nativeRaycaster.blockingObjects;
            layerRaycaster.blockingMask = nativeRaycaster.blockingMask;
        }

        lobbyBackdrop = canvas.Find("gradientBG")?.GetComponent<Image>();

        // Each ability grid gets a CanvasGroup so its visibility can be controlled. Grids that
        // already have one are skipped and not tracked.
        foreach (CharacterSelectBox box in boxes)
        {
            if (box == null || box.abilityGrid == null || box.abilityGrid.TryGetComponent<CanvasGroup>(out _))
                continue;
            gridVisibility.Add((box, box.abilityGrid.gameObject.AddComponent<CanvasGroup>()));
        }
        SyncNativeGrids();

        dock = new GameObject("Reborn lobby controls", typeof(RectTransform)).GetComponent<RectTransform>();
        dock.SetParent(lobbyLayer, false);
        dock.anchorMin = dock.anchorMax = new Vector2(0.5f, 1f);
        dock.pivot = new Vector2(0.5f, 0.5f);
        // Online without an enabled room gives 2 buttons (Modes, Invite), online with one gives 4
        // (Modes, Match settings, Maps, Invite), offline gives 3, or 4 with Random Pool.
        int count = online && onlineRoom?.Enabled != true ? 2 : online || addRandom ? 4 : 3;
        LayoutDock(count);

        AddPage(T("Modes", "Режимы"), 5, false);
        if (!online || (onlineRoom?.Enabled ?? false))
        {
            AddPage(T("Match settings", "Настройки"), 0, false);
            AddPage(T("Maps", "Карты"), 3, false);
            if (addRandom) AddPage(T("Random Pool", "Случайный пул"), 2, true);
        }

        if (online)
        {
            string invite = T("Invite", "Пригласить");
            // The slot sits at the centre of column dockNavigation.Count out of count equal
            // columns with 96% of the column's width. For example, count 4 and Count 2 give x
            // 0.625 and width 0.24.
            RectTransform slot = Slot(dock, invite, (dockNavigation.Count + 0.5f) / count, 0.5f, 0.96f / count, 1f);
            AddButton(slot, invite, _ =>
            {
                // Opens the Steam invite overlay only when the Steam client is valid and the
                // manager exists; otherwise the click does nothing.
                if (SteamClient.IsValid && SteamManager.instance != null)
                {
                    Steamworks.Data.Lobby lobby = SteamManager.instance.currentLobby;
                    SteamFriends.OpenGameInviteOverlay(lobby.Id);
                }
            }, dockButton: true);
        }
        inspectAfter = Time.unscaledTime + 1f;
        AbilitySession.Log("lobby_controls_attached scene=" + gameObject.scene.name +
            " parent=" + canvas.name + " " + $"live_start={start.anchoredPosition} " +
            $"authored_start={startPosition} dock={dock.anchoredPosition} controls={count}");

        // Dock targets 5, 0 and 3 open the Modes, Match settings and Maps pages; the random flag
        // routes to OpenRandom.
        void AddPage(string text, int target, bool random)
        {
            RectTransform slot = Slot(dock, text, (dockNavigation.Count + 0.5f) / count, 0.5f, 0.96f / count, 1f);
            AddButton(slot, text, _ =>
            {
                if (random) OpenRandom();
                else Open(target);
            }, dockButton: true);
        }
    }

    /// <summary>
    /// Copies the native button as static artwork for training. The copy is centred, sized to
    /// Start, and needs the native override sprite. Fresh events replace the hover, exit and click
    /// events. Every behaviour except graphics and the hover is disabled, and any animation's
    /// transform list is emptied so it cannot move the copy.
    /// </summary>
    internal (CallOnHover Hover, TextMeshProUGUI Label, Image Backdrop) CopyTrainingArtwork(
        RectTransform storage)
    {
        GameObject copied = Instantiate(template, storage, false);
        RectTransform transform = (RectTransform)copied.transform;
        transform.anchorMin = transform.anchorMax = new Vector2(0.5f, 0.5f);
        transform.anchoredPosition = Vector2.zero;
        transform.sizeDelta = nativeStart.rect.size;
        Image copiedBackdrop = copied.GetComponent<Image>();
        if (copiedBackdrop.overrideSprite == null)
            throw new InvalidOperationException("Training requires the native lobby button sprite.");
        copiedBackdrop.color = blue;
        CallOnHover hover = copied.GetComponent<CallOnHover>();
        hover.onHover = new UnityEvent();
        hover.onExitHover = new UnityEvent();
        hover.onClick = new UnityEvent();

        TextMeshProUGUI caption = copied.GetComponentInChildren<TextMeshProUGUI>(true);
        RebornTypography.Apply(caption);
        caption.enableAutoSizing = false;
        caption.fontSize = originalFontSize;
        caption.color = darkBlue;
        foreach (MonoBehaviour behaviour in copied.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (behaviour is Graphic || behaviour == hover) continue;
            behaviour.enabled = false;
            if (behaviour is AnimateInOutUI animation)
                animation.animatedTransforms = Array.Empty<RectTransform>();
        }

        return (hover, caption, CloneBackdrop(storage, "Training background artwork"));
    }

    /// <summary>
    /// When the target is one of the animation's transforms, the authored value read by reflection
    /// replaces y, or x when horizontalInstead is set. For example, live (120, -900) with authored
    /// -400 gives (120, -400). Targets the animation does not move keep their live position.
    /// </summary>
    private static Vector2 AuthoredPosition(AnimateInOutUI animation, RectTransform target)
    {
        int index = Array.IndexOf(animation.animatedTransforms, target);
        Vector2 position = target.anchoredPosition;
        if (index < 0) return position;

        float[] positions = AnimationPositions?.GetValue(animation) as float[];
        if (positions == null || index >= positions.Length)
            throw new InvalidOperationException("The native lobby animation lost its authored position.");
        if (animation.horizontalInstead) position.x = positions[index];
        else position.y = positions[index];
        return position;
    }

    /// <summary>
    /// Works in canvas-local units. The dock sits above the Start button's upper edge and below the
    /// top of the safe area, with a gap of 4.5% of button height. Its height is capped at 54% of
    /// button height and its width at 48% of button width per control, and both shrink to the room
    /// available. For example, a 200-high Start gives a gap of 9 and at most 108 of height.
    /// </summary>
    private void LayoutDock(int count)
    {
        Rect nativeRect = canvas.rect;
        lastCanvasSize = nativeRect.size;
        lastSafeArea = Screen.safeArea;
        Rect safe = CanvasSafeRect();
        float buttonWidth = nativeStart.rect.width;
        float buttonHeight = nativeStart.rect.height;
        Vector2 authoredTop = new Vector2(nativeRect.center.x, nativeRect.yMax);
        Vector2 startAnchor = nativeRect.min + Vector2.Scale(nativeRect.size, nativeStart.anchorMin);
        float gap = buttonHeight * 0.045f;
        float startBottom = startAnchor.y + startPosition.y + buttonHeight * (1f - nativeStart.pivot.y);
        float upper = safe.yMax - gap;
        float lower = Mathf.Max(safe.yMin + gap, startBottom + gap);
        float height = Mathf.Min(buttonHeight * 0.54f, Mathf.Max(0f, upper - lower));
        float y = lower + height * 0.5f;
        float xMin = safe.xMin + gap;
        float xMax = safe.xMax - gap;
        // If the lobby heading overlaps the dock's vertical band, the right limit is pulled to the
        // left of the heading.
        if (lobbyHeading != null)
        {
            Bounds heading = RectTransformUtility.CalculateRelativeRectTransformBounds(canvas, lobbyHeading);
            if (heading.min.y < lower + height && heading.max.y > lower)
                xMax = Mathf.Min(xMax, heading.min.x - gap);
        }
        float width = Mathf.Min(buttonWidth * 0.48f * count, Mathf.Max(0f, xMax - xMin));
        dock.sizeDelta = new Vector2(width, height);
        // The centre is clamped so the whole dock stays inside the limits. The position is stored
        // relative to the top-centre anchor, which is why authoredTop is subtracted.
        float centerX = Mathf.Clamp(startAnchor.x + dockCenterX, xMin + width * 0.5f, xMax - width * 0.5f);
        dock.anchoredPosition = new Vector2(centerX, y) - authoredTop;
        foreach (Entry entry in dockNavigation)
            FitButton(entry);
        layoutPending = true;
    }

    /// <summary>
    /// Intersects the canvas's pixel rect with Screen.safeArea and maps the result into canvas
    /// units. For example, 1920 pixels over a 3840-wide canvas scale by 2, so a safe-area left edge
    /// at 60 pixels becomes xMin + 120. A zero-size canvas or an empty intersection falls back to
    /// the whole canvas rect.
    /// </summary>
    private Rect CanvasSafeRect()
    {
        Rect rect = canvas.rect;
        Rect pixels = canvas.GetComponent<Canvas>().pixelRect;
        Vector2 min = Vector2.Max(pixels.min, Screen.safeArea.min);
        Vector2 max = Vector2.Min(pixels.max, Screen.safeArea.max);
        if (pixels.width <= 0f || pixels.height <= 0f || max.x <= min.x || max.y <= min.y)
            return rect;
        Vector2 scale = new(rect.width / pixels.width, rect.height / pixels.height);
        return Rect.MinMaxRect(
            rect.xMin + (min.x - pixels.xMin) * scale.x,
            rect.yMin + (min.y - pixels.yMin) * scale.y,
            rect.xMin + (max.x - pixels.xMin) * scale.x,
            rect.yMin + (max.y - pixels.yMin) * scale.y);
    }

    /// <summary>
    /// Picks the English or Russian string through AbilitySession.LobbyText.
    /// </summary>
    private static string T(string en, string ru) => AbilitySession.LobbyText(en, ru);

    /// <summary>
    /// Labels using Reborn typography pass through their own preprocessor. Other labels have each
    /// character checked against the font, including fallbacks, with results cached per font and
    /// each missing glyph logged once. A missing character becomes its upper-case form when the
    /// font has that, otherwise a space. For example, a missing 'a' shows as 'A' if the font has
    /// 'A'. Newlines are kept, surrogate halves always become spaces, and a null font clears the
    /// label.
    /// </summary>
    private void SafeText(TextMeshProUGUI label, string value, ref string source)
    {
        if (source == value) return;
        source = value;
        if (RebornTypography.Uses(label))
        {
            string rendered = label.textPreprocessor.PreprocessText(value);
            if (label.text != rendered) label.text = rendered;
            layoutPending = true;
            return;
        }

        if (checkedFont != label.font)
        {
            checkedFont = label.font;
            supportedGlyphs.Clear();
        }
        if (checkedFont == null)
        {
            if (label.text.Length != 0) label.text = "";
            return;
        }

        char[] characters = value.ToCharArray();
        for (int i = 0; i < characters.Length; i++)
        {
            char character = characters[i];
            if (character == '\n') continue;
            if (!supportedGlyphs.TryGetValue(character, out bool supported))
            {
                supported = !char.IsSurrogate(character) && checkedFont.HasCharacter(character, true, true);
                supportedGlyphs.Add(character, supported);
                if (!supported) AbilitySession.CombatLog("ui_missing_glyph",
                    $"font={checkedFont.name} code=U{(int)character:X4}");
            }
            if (supported) continue;

            char fallback = char.ToUpperInvariant(character);
            characters[i] = fallback != character && checkedFont.HasCharacter(fallback, true, true) ? fallback : ' ';
        }
        string safe = new(characters);
        if (label.text != safe) label.text = safe;
        layoutPending = true;
    }

    /// <summary>
    /// Creates an empty child RectTransform with local coordinates (worldPositionStays false) and
    /// places it by fractional centre and size through Place.
    /// </summary>
    private static RectTransform Slot(Transform parent, string name, float x, float y,
        float width, float height)
    {
        RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        Place(rect, x, y, width, height);
        return rect;
    }
}
