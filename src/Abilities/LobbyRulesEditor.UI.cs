/*
 * Builds and styles the rules editor's buttons, then runs the modal panel that holds them.
 * AddButton clones a template control and strips its extra behaviours. It wraps the label in a
 * clipped text area and registers an Entry in either the page list or the dock list. ApplyTint and
 * FitScale turn an entry's state into colour and size, UpdateTints eases each entry's Highlight
 * every frame, and Highlight moves focus with wraparound. Open, Close, ChangePage, Edit and Change
 * manage the panel's lifetime and send rule changes to the local draft or the online room, each
 * ending in Redraw or teardown.
 */
using System;
using System.Collections.Generic;
using BoplReborn.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace BoplReborn.Abilities;

public sealed partial class LobbyRulesEditor : MonoBehaviour
{
    /// <summary>
    /// Centres a box of the given size at (x, y) in parent-relative anchor units and zeroes the
    /// offsets, so the anchors alone set the rect. For example, x = .5 and width = .88 give anchors
    /// .06 to .94. Each property is written only when it differs, so repeated calls leave an
    /// already placed rect untouched.
    /// </summary>
    private static void Place(RectTransform slot, float x, float y, float width, float height)
    {
        Vector2 anchorMin = new(x - width / 2f, y - height / 2f), anchorMax = new(x + width / 2f, y + height / 2f);
        if (slot.anchorMin != anchorMin) slot.anchorMin = anchorMin;
        if (slot.anchorMax != anchorMax) slot.anchorMax = anchorMax;
        if (slot.offsetMin != Vector2.zero) slot.offsetMin = Vector2.zero;
        if (slot.offsetMax != Vector2.zero) slot.offsetMax = Vector2.zero;
    }

    private Entry AddButton(Transform holder, string text, Action<int> action, bool dockButton = false, string hint = null)
    {
        // The holder stays inactive while the clone is configured, and both are reactivated just
        // before returning.
        holder.gameObject.SetActive(false);
        GameObject button = Instantiate(template, holder, false);
        RectTransform root = (RectTransform)button.transform;
        root.anchorMin = root.anchorMax = new(.5f, .5f); root.pivot = new(.5f, .5f);
        // Centred anchors and the native start button's size give FitButton a known base to scale
        // against the slot.
        root.anchoredPosition = Vector2.zero; root.sizeDelta = nativeStart.rect.size;
        if (button.TryGetComponent(out CanvasGroup group)) { group.alpha = 1; group.interactable = true; group.blocksRaycasts = true; group.ignoreParentGroups = false; }
        CallOnHover hover = button.GetComponent<CallOnHover>();
        // Every non-graphic behaviour except the hover handler is disabled, leaving only visuals
        // and hover/click routing. Animators survive only on page buttons while the panel
        // animates, and then they animate just this root.
        foreach (MonoBehaviour behaviour in button.GetComponentsInChildren<MonoBehaviour>(true))
            if (behaviour is not Graphic && behaviour != hover)
            {
                if (behaviour is AnimateInOutUI animator) { animator.enabled = !dockButton && animatePanel; animator.animatedTransforms = animator.enabled ? new[] { root } : Array.Empty<RectTransform>(); animator.autoCallAnimateInOnStart = animator.enabled; animator.startHeight = animator.endHeight = -17; }
                else behaviour.enabled = false;
            }
        TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>(true);
        // A template without a text child gets a copy of originalLabel, with that copy's other
        // behaviours disabled.
        if (label == null)
        {
            label = Instantiate(originalLabel, root, false);
            foreach (MonoBehaviour own in label.GetComponents<MonoBehaviour>())
                if (own != label)
                    own.enabled = false;
        }
        // Every button document must share this uniform visible frame so wrapped
        // text never escapes the transferred button or determines its size.
        RectTransform textArea = Slot(root, "Visible text area", .5f, .5f, .76f, .62f);
        RebornTypography.Apply(label);
        textArea.gameObject.AddComponent<RectMask2D>();
        // Parenting the label under the RectMask2D area clips any overflow to the 76% by 62%
        // frame.
        label.rectTransform.SetParent(textArea, false);
        label.rectTransform.localScale = Vector3.one;
        label.gameObject.SetActive(true);
        Image graphic = button.GetComponent<Image>();
        graphic.raycastTarget = true;
        // New event objects drop the template's listeners, so only the handlers added below fire.
        hover.onHover = new(); hover.onClick = new(); hover.onExitHover = new();

        Entry entry = new(action, graphic, label, textArea, hint);
        // Dock buttons and page buttons live in separate lists, and index is this entry's position
        // in its own list, which the hover handler passes to Highlight.
        List<Entry> owner = dockButton ? dockNavigation : navigation;
        int index = owner.Count;
        owner.Add(entry);
        FitButton(entry);
        // FitLabel computes the font limits, then auto-sizing is switched off and the label is
        // stretched over the whole clipped area.
        FitLabel(label, root.rect.size, false); label.enableAutoSizing = false;
        Place(label.rectTransform, .5f, .5f, 1, 1);
        SafeText(label, text, ref entry.TextSource);
        ApplyTint(entry);
        // The left half of a stepper control is only a decrement target; the
        // rest of the whole setting remains the increment target.
        hover.onHover.AddListener(() => { if (page == 6 && draftHint != null && entry.Hint != null) SafeText(draftHint.Label, entry.Hint, ref draftHint.Source); if (entry.Disabled) return; entry.Hovered = true; if (!dockButton) Highlight(index, false); });
        // The hint is cleared only if it still shows this entry's text, so leaving one button
        // after entering another keeps the newer hint.
        hover.onExitHover.AddListener(() => { entry.Hovered = false; if (page == 6 && draftHint != null && draftHint.Source == entry.Hint) SafeText(draftHint.Label, "", ref draftHint.Source); });
        hover.onClick.AddListener(() =>
        {
            if (entry.Disabled) return;
            inputFrame = Time.frameCount;
            AudioManager.Get()?.Play("navigateMenu2");
            // A right-button release, or on a stepper a click left of the centred pivot (local x <
            // 0), gives -1; anything else gives +1. For example, a left click 20 px left of a
            // stepper's centre decrements.
            bool right = Mouse.current?.rightButton.wasReleasedThisFrame ?? false;
            if (entry.Stepper && Mouse.current != null && RectTransformUtility.ScreenPointToLocalPointInRectangle(root, Mouse.current.position.ReadValue(),
                CanvasCamera(), out Vector2 point)) right |= point.x < 0;
            entry.Activate(right ? -1 : 1);
        });
        button.SetActive(true); holder.gameObject.SetActive(true);
        return entry;
    }

    /// <summary>
    /// Rewrites the first dock button's title with the draft state. It returns early when there is
    /// no dock or when all four values are unchanged, so repeated calls with the same values touch
    /// nothing.
    /// </summary>
    internal void ShowDraftTurn(int player, int seconds, DraftPhase phase = DraftPhase.Complete, int remainingBans = 0)
    {
        if (dockNavigation.Count == 0 || (draftPlayer == player && draftSeconds == seconds && draftPhase == phase && draftBans == remainingBans)) return;
        draftPlayer = player; draftSeconds = seconds; draftPhase = phase; draftBans = remainingBans;
        Entry entry = dockNavigation[0];
        // A negative player shows the modes label. Player 2 in the ban phase with 1 ban left and
        // 12 seconds gives "P2 Bans 1 " followed by Seconds(12).
        string text = player < 0 ? T("Modes", "Режимы") : T("P", "И") + player + " " +
            (phase == DraftPhase.Bans ? T("Bans", "Баны") + " " + remainingBans : T("Pick", "Выбор")) + " " + Seconds(seconds);
        SafeText(entry.Title, text, ref entry.TextSource);
        layoutPending = true;
    }

    /// <summary>
    /// Scale is the smaller slot-to-native ratio divided by FocusScale. A 200×60 slot over a 160×40
    /// native button gives min(1.25, 1.5) = 1.25 before that division. Entries without a border are
    /// skipped.
    /// </summary>
    private void FitButton(Entry entry)
    {
        if (entry.Border == null) return;
        Rect native = nativeStart.rect, slot = ((RectTransform)entry.Border.rectTransform.parent).rect;
        // Scale the native control only, so its scaled backdrop remains coplanar with the label.
        entry.Scale = Mathf.Min(slot.width / native.width, slot.height / native.height) / FocusScale;
        FitScale(entry);
        if (entry.ShowAbilityTile && entry.AbilityTile != null)
        {
            RectTransform tile = (RectTransform)entry.AbilityTile.transform;
            Vector2 source = tile.rect.size;
            // A tile with a zero-size rect is left unscaled, avoiding a division by zero.
            if (source.x > 0 && source.y > 0)
                tile.localScale = Vector3.one * Mathf.Min(slot.width / source.x, slot.height / source.y);
        }
    }

    /// <summary>
    /// A selected entry reaches Scale × FocusScale, exactly the slot fit from FitButton, while an
    /// unselected one stays at Scale.
    /// </summary>
    private static void FitScale(Entry entry)
    {
        // Pre-divide the short focus enlargement so the visible focused button stays
        // inside its uniform host.
        Vector3 target = Vector3.one * (entry.Scale * (entry.Selected ? FocusScale : 1f));
        if (entry.Border != null && entry.Border.rectTransform.localScale != target)
            entry.Border.rectTransform.localScale = target;
    }

    private Camera CanvasCamera()
    {
        Canvas owner = canvas.GetComponent<Canvas>();
        // Overlay canvases convert screen points without a camera, so null is returned; other
        // render modes use the canvas's world camera.
        return owner.renderMode == RenderMode.ScreenSpaceOverlay ? null : owner.worldCamera;
    }

    // Text is measured in the button's own coordinates.
    private void FitLabel(TextMeshProUGUI label, Vector2 size, bool wrap, bool left = false, bool stepper = false)
    {
        // Stepper labels take 58% of the width instead of 88%.
        Place(label.rectTransform, .5f, .5f, stepper ? .58f : .88f, .79f);
        if (label.raycastTarget) label.raycastTarget = false;
        if (label.richText) label.richText = false;
        if (label.margin != Vector4.zero) label.margin = Vector4.zero;
        TextAlignmentOptions alignment = left ? TextAlignmentOptions.MidlineLeft : TextAlignmentOptions.Top;
        if (label.alignment != alignment) label.alignment = alignment;
        if (label.enableWordWrapping != wrap) label.enableWordWrapping = wrap;
        if (label.overflowMode != TextOverflowModes.Truncate) label.overflowMode = TextOverflowModes.Truncate;
        if (!label.enableAutoSizing) label.enableAutoSizing = true;
        // Long equal-width documents must use the same reduced size to remain a
        // stable table.
        float fit = Mathf.Max(1, Mathf.Min(originalFontSize, size.y * (left ? .47f : wrap ? .38f : .57f)));
        if (!Mathf.Approximately(label.fontSizeMax, fit)) { label.fontSizeMax = fit; label.fontSizeMin = fit * .65f; }
    }

    private void ApplyTint(Entry entry)
    {
        // The slight base colour change is intentionally retained. Smoothly move
        // between it and the stronger border colour; its stored state prevents
        // repeated UI writes on every frame of a settled selection.
        Color active = entry.Marked ? orange : blue;
        Color target = entry.Marked ? Color.Lerp(orange, Color.white, .25f)
            : entry.Hovered ? Color.Lerp(blue, orange, .55f)
            : Color.Lerp(blue, Color.white, .68f);
        Color border = Color.Lerp(active, target, entry.Highlight);
        Color clearText = Color.Lerp(darkBlue, Color.white, entry.Highlight);
        if (entry.Disabled) { border.a *= .46f; clearText.a *= .6f; }
        ArenaCard arena = entry.Arena;
        if (arena != null)
        {
            float alpha = entry.Disabled ? .42f : .84f;
            // Arena cards take a darkened, per-channel scaled copy of the border colour and stop
            // taking clicks while disabled.
            arena.Surface.color = new (border.r * .6f, border.g * .71f, border.b * .79f, alpha);
            arena.Surface.raycastTarget = !entry.Disabled;
        }
        if (entry.Border != null)
        {
            // With an ability tile shown, the border turns transparent and ignores raycasts, and
            // the tile takes the colour instead. Disabled but inspectable entries still receive
            // raycasts.
            entry.Border.color = entry.ShowAbilityTile ? Color.clear : border;
            entry.Border.raycastTarget = (!entry.Disabled || entry.Inspectable) && !entry.ShowAbilityTile;
        }
        if (entry.ShowAbilityTile && entry.AbilityTile != null) entry.AbilityTile.SetColor(border);
        entry.Title.color = clearText;
        if (entry.LeftArrow != null) entry.LeftArrow.color = clearText;
        if (entry.RightArrow != null) entry.RightArrow.color = clearText;
        FitScale(entry);
    }

    private void UpdateTints(List<Entry> entries)
    {
        // Highlight moves toward 1 when hovered, .65 when selected and 0 otherwise, always 0 when
        // disabled, at fadeSpeed per second. Entries already at their target, or with inactive
        // titles, are skipped without updating Highlight.
        float change = Time.deltaTime * fadeSpeed;
        foreach (Entry entry in entries)
        {
            float target = entry.Disabled ? 0 : entry.Hovered ? 1 : entry.Selected ? .65f : 0;
            float value = Mathf.MoveTowards(entry.Highlight, target, change);
            if (value == entry.Highlight || !entry.Title.gameObject.activeInHierarchy) continue;
            entry.Highlight = value; ApplyTint(entry);
        }
    }

    private void Highlight(int index, bool? fromController = null)
    {
        // Passing null keeps the current controller-focus mode. Mouse hover passes false, so it
        // moves focus without the focus enlargement.
        if (visibleEntries == 0) return;
        if (fromController.HasValue) controllerFocus = fromController.Value;
        if (focus >= 0 && focus < visibleEntries && navigation[focus].Selected)
        {
            navigation[focus].Selected = false; FitScale(navigation[focus]);
        }
        // The index wraps: with 5 visible entries, -1 becomes 4 and 5 becomes 0. A disabled target
        // becomes the focus but is not selected.
        focus = (index + visibleEntries) % visibleEntries;
        if (navigation[focus].Disabled) return;
        navigation[focus].Selected = controllerFocus;
        FitScale(navigation[focus]);
        if (details != null && details.gameObject.activeSelf)
            SafeText(details, navigation[focus].Hint ?? modeDescription ?? "", ref detailsSource);
        if (page == 6 && draftHint != null) SafeText(draftHint.Label, navigation[focus].Hint ?? "", ref draftHint.Source);
    }

    // The shared overlay is lazy. Suppress the first frame's confirmation so an
    // explicit Quick Play/Find Match Enter press cannot also submit the page.
    private void Open(int target, bool random = false, bool showMatchTabs = false)
    {
        // Opening is refused while already open, during replays, drafts, the shift pool or the
        // native grid, with frozen rules, or when the lobby's online state differs from this
        // editor's without a home menu.
        if (Opened || ((homeMenu == null && GameLobby.isOnlineGame != online) || GameLobby.isPlayingAReplay || rules.Frozen != null || NativeGridOpen || AbilitySession.DraftInProgress || AbilitySession.ShiftPoolOpen)) return;
        page = target;
        // The arena page rescans the map folder before drawing.
        if (target == 3) ScanMapFolder();
        // Scroll, focus and filter reset. Controller focus starts on when the editor sits on the
        // home menu or a dock button had focus.
        trainingArenaPicker = false; matchTabs = target == 0 || showMatchTabs; editingRandom = random; offset = focus = filter = 0; controllerFocus = homeMenu != null || dockFocus >= 0; HighlightDock(-1);
        foreach (Entry entry in dockNavigation) entry.Hovered = false;
        if (dock != null) dock.gameObject.SetActive(false); animatePanel = true; suppressSubmit = true;
        // A failed rebuild must not leave a modal on top of a usable match.
        try { Redraw(); } catch { Close(); throw; }
        AbilitySession.Log($"lobby_panel_open scene={gameObject.scene.name} page={page} readonly={online} random={random}");
    }

    private void Close()
    {
        StopArenaPreviews();
        // Destroying the panel and clearing navigation and captions leaves no stale Entry that
        // later focus or tint updates could reach.
        if (panel != null) { panel.SetActive(false); Destroy(panel); } panel = null; lastLoggedPanel = -1; arenaCards.Clear();
        searchingMaps = false; mapSearch = ""; archiveMessage = inspectedArena = null; importQueue.Clear(); pendingImport = null;
        importError = null; trainingPhysicsDraft = null; movementPage = materialPage = false;
        details = null; detailsSource = null; draftHint = null; ListenForName(null); navigation.Clear(); captions.Clear(); ResizePanel(); visibleEntries = visibleCaptions = 0;
        error = editName = renameFrom = null;
        if (modalBackdrop != null) modalBackdrop.gameObject.SetActive(false);
        // Restores the surface underneath: the dock in training, otherwise the home menu,
        // otherwise the lobby dock.
        if (InTraining) { if (dock != null) dock.gameObject.SetActive(true); }
        else if (homeMenu != null) homeMenu.EnableAll();
        else UpdateLobbyDock();
    }

    internal void ShowError(string key)
    {
        error = key switch
        {
            "maps" => T("Enable at least one arena", "Включите хотя бы одну арену"),
            "expanded_maps" => T("Select arenas with eight spawn points", "Выберите арены с восемью местами"),
            "random" => T("Enable more random abilities", "Добавьте способности в случайный пул"),
            "pool" => T("Enable more abilities", "Включите больше способностей"),
            "draft_pool" => T("Not enough abilities for Draft", "Мало способностей для отбора"),
            _ => T("Change disabled selections", "Замените отключённые способности")
        };
        bool maps = key == "maps" || key == "expanded_maps";
        // Arena errors open page 3, a draft pool error opens page 5, and the rest open page 2 with
        // match tabs. Only "random" opens the random pool, and an unknown key gets the generic
        // message.
        Open(key == "draft_pool" ? 5 : maps ? 3 : 2, key == "random", !maps && key != "draft_pool");
    }

    private void ChangePage(int value)
    {
        // Leaving a page drops the random-pool editing, rename and map search state, so they never
        // carry over to the next page.
        page = value; offset = focus = 0; editingRandom = false; editName = null; searchingMaps = false;
        ListenForName(null); Redraw();
    }

    private void Edit(MatchRules value)
    {
        // An edit is ignored when the room cannot be edited, or when its hash matches the current
        // rules and no error is showing. A matching edit with an error still clears it.
        if (!CanEditRoom || value.Hash == SelectedRules.Hash && error == null) return;
        if (online)
            error = onlineRoom?.Edit(SelectedMode, value) == true ? null : T("Rules not accepted", "Правила не приняты");
        else { rules.SetDraft(value); error = null; }
        Redraw();
    }

    // A mode applies like a rules edit: offline through the local rules, online through the room.
    // Training's arena is taken only from the maps it was chosen from, or "" for Random.
    private void Change(ModeSettings mode, string[] maps = null, string selectedMap = null)
    {
        if (!CanEditRoom) return;
        if (online)
            error = onlineRoom?.Edit(mode, SelectedRules) == true ? null : T("Rules not accepted", "Правила не приняты");
        else
        {
            rules.Mode = mode;
            // The training arena changes only for "" (Random) or a name present in maps; null
            // leaves it as it was.
            if (selectedMap == "" || selectedMap != null && maps.Contains(selectedMap)) rules.TrainingArena = selectedMap;
            error = null;
        }
        Redraw();
    }

    private void OpenRandom() => Open(2, random: true);

    internal void ShowOnlineStartError(bool waiting, bool experimental)
    {
        // Ignored while the panel is open. Otherwise the reason is stored and page 5 opens.
        if (Opened) return;
        error = waiting ? T("Waiting for compatible players", "Ждём подтверждения игроков")
            : experimental ? T("This mode is not available online", "Режим ещё недоступен онлайн")
            : T("Only Classic can start in this beta", "В бета-версии запускается только Классика");
        Open(5, false);
    }
}
