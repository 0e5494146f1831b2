/*
 * Drives the lobby rules editor's preset page and its per-frame work: building the preset
 * controls, committing typed preset names, routing keyboard, gamepad and fallback mouse input, and
 * keeping the layout and diagnostics current. PresetPage and CommitName share a small edit state:
 * editName is non-null while a name is being typed, renameFrom separates a rename from a new save,
 * and selectedPreset is the chosen saved preset. Update runs in a fixed order: it polls the online
 * room, then handles training, then handles only the dock when the panel is closed, then handles
 * panel navigation. LateUpdate follows it and refits text when layoutPending is set. It also logs
 * dock diagnostics whenever the joined, ready or draft stage changes.
 */
using System;
using System.Linq;
using System.Threading;
using BoplReborn.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace BoplReborn.Abilities
{
    public sealed partial class LobbyRulesEditor : MonoBehaviour
    {
        /// <summary>
        /// Builds one of two views. A non-null editName shows only the name editor rows and returns
        /// early. Otherwise it shows the built-in rule sets and, when offline, the saved-preset
        /// controls.
        /// </summary>
        private void PresetPage()
        {
            // New sets editName to "" and Rename sets it to the selected name, which enters this
            // mode. CommitName sets it back to null, which leaves it.
            if (editName != null)
            {
                // Pairs with ListenForName(null) in CommitName, which stops listening once the
                // name is saved.
                ListenForName(Keyboard.current);
                // The trailing underscore only marks the typing position on screen. Activating
                // this row commits the name, the same as Save.
                Row(editName + "_", _ => CommitName(), 0);
                Rule(T("Character", "Символ"), Alphabet[character].ToString(),
                    delta =>
                    {
                        // Cycle bounds the character index to 0..Alphabet.Length-1, so stepping
                        // past either end stays inside the alphabet.
                        character = Cycle(character + delta, 0, Alphabet.Length - 1);
                        Redraw();
                    }, 1, false, true, false, null);
                Row(T("Add letter", "Добавить символ"), _ =>
                {
                    // Names are capped at 18 characters. A press at the cap still redraws but adds
                    // nothing.
                    if (editName.Length < 18) editName += Alphabet[character];
                    Redraw();
                }, 2);
                Row(T("Erase letter", "Стереть символ"), _ =>
                {
                    if (editName.Length > 0) editName = editName.Substring(0, editName.Length - 1);
                    Redraw();
                }, 3);
                Row(T("Save", "Сохранить"), _ => CommitName(), 4);
                return;
            }

            // Label i is paired with rules.BuiltIns[i] below, so this order must match that list.
            string[] builtIns =
            { T("Vanilla", "Ваниль"), "Reborn",
              T("Low Gravity", "Низкая гравитация"), T("Fast Battle", "Быстрый бой"),
              T("Giant Slimes", "Гиганты") };
            for (int i = 0; i < builtIns.Length; i++)
            {
                // The lambda captures a per-iteration copy. A C# for loop shares one variable
                // across iterations, so capturing i directly would make every button read 5 and
                // index past the end of BuiltIns.
                int target = i;
                // Three buttons fit per row, and integer division moves every third entry down by
                // 0.104. For example, i=4 gives column 1 at 0.775-0.104=0.671. A button is marked
                // when its hash equals the active rules, and all are disabled when the room cannot
                // be edited.
                Cell(builtIns[i], _ => Edit(rules.BuiltIns[target]), i % 3, 3,
                    0.775f - i / 3 * 0.104f, null, null, rules.BuiltIns[target].Hash == SelectedRules.Hash,
                    0.085f, null, !CanEditRoom);
            }
            // Online rooms offer only the built-ins. Saved presets are managed only offline.
            if (online) return;
            var names = rules.Presets.Names;
            Cell(selectedPreset ?? T("Select preset", "Выбрать набор"), delta =>
            {
                if (names.Count > 0)
                {
                    // With no selection, or a stale one, current is -1 and the first step picks
                    // names[0] whatever the direction. With [A,B,C], B selected and delta +1,
                    // Cycle(2) picks C.
                    int current = Array.IndexOf(names.ToArray(), selectedPreset);
                    selectedPreset = names[Cycle((current < 0 ? 0 : current + delta), 0, names.Count - 1)];
                    Redraw();
                }
            }, 0, 2, 0.540f, null, null, false, 0.087f, null, names.Count == 0, true, selectedPreset != null);
            Cell(T("Load", "Загрузить"), _ =>
            {
                if (selectedPreset != null) Edit(rules.Presets.Get(selectedPreset));
            }, 1, 2, 0.540f, disabled: selectedPreset == null);

            // A null renameFrom tells CommitName to save a new preset from the draft rather than
            // rename one.
            Cell(T("New", "Новый"), _ => { renameFrom = null; editName = ""; Redraw(); },
                0, 2, 0.425f);
            Cell(T("Rename", "Переименовать"), _ =>
            {
                // Both fields start as the selected name. CommitName then renames renameFrom to
                // whatever was typed.
                if (selectedPreset != null) { renameFrom = editName = selectedPreset; Redraw(); }
            }, 1, 2, 0.425f, disabled: selectedPreset == null);

            Cell(T("Delete", "Удалить"), _ =>
            {
                // The selection is cleared and the presets saved only when Delete reports success.
                if (selectedPreset != null && rules.Presets.Delete(selectedPreset))
                {
                    selectedPreset = null; rules.SavePresets(); Redraw();
                }
            }, 0, 2, 0.310f, disabled: selectedPreset == null);
            Cell(T("Restore last", "Восстановить"), _ =>
            {
                // Restore's result gates saving, so a failed restore neither writes nor redraws.
                if (rules.Presets.Restore()) { rules.SavePresets(); Redraw(); }
            }, 1, 2, 0.310f, disabled: !rules.Presets.CanRestore);

            // Loads MatchRules.Vanilla into the editor through Edit and leaves the saved presets
            // untouched.
            Cell(T("Restore defaults", "Сбросить настройки"), _ => Edit(MatchRules.Vanilla), 0, 1, 0.19f, 0.370f);
        }

        private void CommitName()
        {
            // Surrounding spaces are dropped, and a null editName becomes an empty name. Whether
            // that is accepted is left to Save or Rename.
            string name = editName?.Trim() ?? "";
            // A new name already in the list is rejected before Save runs. A rename depends only
            // on Rename's own result.
            bool saved = renameFrom == null
                ? !rules.Presets.Names.Contains(name) && rules.Presets.Save(name, rules.Draft)
                : rules.Presets.Rename(renameFrom, name);
            // On failure the editor stays open with the typed text kept, so the user can change it
            // and retry.
            if (!saved)
            {
                error = T("Use a unique preset name", "Введите уникальное имя");
                Redraw();
                return;
            }
            selectedPreset = name;
            // Clearing editName leaves edit mode, and clearing error removes any earlier message.
            // Presets are written only after a successful save or rename.
            editName = renameFrom = error = null;
            ListenForName(null);
            rules.SavePresets();
            Redraw();
        }

        /// <summary>
        /// Polling the room first means the draft and room state read below reflect this frame.
        /// </summary>
        private void Update()
        {
            if (destroyed || rules == null) return;
            if (onlineRoom != null)
            {
                onlineRoom.Poll();
                hostCrown?.Refresh(!Opened);
                OnlineDraft draft = onlineRoom.Draft;
                // While a draft is running, page 6 is reopened when it is not showing and the
                // draft object or its turn differs from shownDraft or shownDraftTurn. If the
                // player closes it with nothing changed, it stays closed until the next turn.
                if (draft != null && draft.Phase != DraftPhase.Complete)
                {
                    if ((!Opened || page != 6)
                        && (!ReferenceEquals(shownDraft, draft) || shownDraftTurn != draft.Turn))
                    {
                        // The current page is closed before page 6 opens in its place.
                        if (Opened) Close();
                        Open(6, false);
                    }
                    else if (Opened && page == 6
                             && (shownDraftTurn != draft.Turn || shownDraftSeconds != onlineRoom.DraftSeconds))
                        Redraw();
                }
                else if (Opened && page == 6)
                    Close();
                else if (Opened
                         && (!ReferenceEquals(shownOnlineSnapshot, onlineRoom.Current)
                             || shownOnlineEditor != onlineRoom.CanEdit || shownOnlineStatus != onlineRoom.Status))
                    Redraw();
            }

            if (InTraining)
            {
                // A negative releaseTrainingOnFrame means nothing is pending. Release waits for
                // both the target frame and a closed panel.
                if (releaseTrainingOnFrame >= 0 && !Opened && Time.frameCount >= releaseTrainingOnFrame)
                    ReleaseTrainingPlayers();
                UpdateTrainingPointer();
            }

            var keyboard = Keyboard.current;
            var gamepad = Gamepad.current;
            // A closed panel handles only the dock and returns before any panel navigation runs.
            if (!Opened)
            {
                if (InTraining)
                {
                    // The shortcut dock is hidden while paused, and SetActive is called only when
                    // visibility actually changes.
                    bool showShortcuts = !GameSessionHandler.GameIsPaused;
                    if (dock != null && dock.gameObject.activeSelf != showShortcuts)
                        dock.gameObject.SetActive(showShortcuts);
                    RefreshTrainingHints();
                    UpdateTints(dockNavigation);
                }
                else
                {
                    UpdateLobbyDock();
                    UpdateDockInput(gamepad);
                    UpdateTints(dockNavigation);
                }
                return;
            }
            UpdateTints(navigation);
            // Interlocked.Exchange reads and clears previewDirty in one step, so each dirty mark
            // triggers one refresh. Deferred stock captures are retried once retryPreviewAt
            // passes. Any exception disables previews instead of breaking Update.
            if (Interlocked.Exchange(ref previewDirty, 0) != 0
                || cardLevels.Count > 0 && (arenaPreviews?.StockCaptureDeferred ?? false)
                   && Time.unscaledTime >= retryPreviewAt)
            {
                try { RefreshArenaPreview(); }
                catch (Exception error) { DisableArenaPreviews(error); }
            }
            // While page 3 is open offline outside training, custom previews are warmed every
            // frame.
            if (page == 3 && !InTraining && !online && cardLevels.Count > 0)
            {
                try { arenaPreviews?.WarmCustom(rules); }
                catch (Exception error) { DisableArenaPreviews(error); }
            }
            inputFrame = Time.frameCount;
            // In map search only Escape, Enter, gamepad East and Backspace are handled, and the
            // early return keeps arrows and submit from acting on the list. Backspace resets
            // offset and focus to 0 so the filtered list starts from the top.
            if (searchingMaps)
            {
                if (keyboard?.escapeKey.wasPressedThisFrame == true || keyboard?.enterKey.wasPressedThisFrame == true
                    || gamepad?.buttonEast.wasPressedThisFrame == true)
                { searchingMaps = false; ListenForName(null); Redraw(); return; }
                if (keyboard?.backspaceKey.wasPressedThisFrame == true && mapSearch.Length > 0)
                { mapSearch = mapSearch.Substring(0, mapSearch.Length - 1); offset = focus = 0; Redraw(); }
                return;
            }
            // The panel backs out when the lobby's online state no longer matches this editor
            // (outside the home menu), during a replay, when the shift pool opens, or on cancel.
            if ((!homeMenu && GameLobby.isOnlineGame != online)
                || GameLobby.isPlayingAReplay
                || AbilitySession.ShiftPoolOpen
                || keyboard?.escapeKey.wasPressedThisFrame == true
                || gamepad?.buttonEast.wasPressedThisFrame == true)
            { Back(); return; }
            // Skips exactly one frame of input and then clears itself.
            if (suppressSubmit)
            {
                suppressSubmit = false;
                return;
            }
            // The length check is false when editName is null, so Backspace only trims while a
            // name is being typed.
            if (editName?.Length > 0 && keyboard?.backspaceKey.wasPressedThisFrame == true)
            { editName = editName.Substring(0, editName.Length - 1); Redraw(); return; }

            if (keyboard?.upArrowKey.wasPressedThisFrame == true || gamepad?.dpad.up.wasPressedThisFrame == true)
                MoveFocus(Vector2.up);
            if (keyboard?.downArrowKey.wasPressedThisFrame == true || gamepad?.dpad.down.wasPressedThisFrame == true)
                MoveFocus(Vector2.down);
            // Shoulders cycle through MatchPages, and adding Length keeps the modulo non-negative.
            // With 4 pages at index 0, left gives (0-1+4)%4=3. If both shoulders are pressed,
            // right wins.
            if (matchTabs && gamepad != null && (gamepad.leftShoulder.wasPressedThisFrame || gamepad.rightShoulder.wasPressedThisFrame))
            {
                int direction = gamepad.rightShoulder.wasPressedThisFrame ? 1 : -1;
                ChangePage(MatchPages[(Array.IndexOf(MatchPages, page) + direction + MatchPages.Length) % MatchPages.Length]);
                return;
            }

            bool left = keyboard?.leftArrowKey.wasPressedThisFrame == true
                        || gamepad?.dpad.left.wasPressedThisFrame == true;
            bool right = keyboard?.rightArrowKey.wasPressedThisFrame == true
                         || gamepad?.dpad.right.wasPressedThisFrame == true;
            bool submit = keyboard?.enterKey.wasPressedThisFrame == true
                          || gamepad?.buttonSouth.wasPressedThisFrame == true;
            // A focus outside the visible entries ignores left, right and submit.
            if (focus < 0 || focus >= visibleEntries) return;
            Entry entry = navigation[focus];
            // Left/right on an entry that is not a stepper moves the focus instead.
            if ((left || right) && !entry.Stepper)
            { MoveFocus(left ? Vector2.left : Vector2.right); return; }
            // Left passes -1, while right and submit pass +1 to the entry's action.
            if ((left || right || submit) && !entry.Disabled)
            {
                AudioManager.Get()?.Play("navigateMenu2");
                Highlight(focus, true);
                entry.Activate(left ? -1 : 1);
            }
        }

        /// <summary>
        /// Emulates hover and click through CallOnHover when no EventSystem exists. Arena entries
        /// are hit-tested on their surface and others on their border, while ability tiles respond
        /// only through their thumbnail. The first hit in list order wins.
        /// </summary>
        private void UpdateTrainingPointer()
        {
            var mouse = Mouse.current;
            bool pointerActive = EventSystem.current == null && mouse != null && !GameSessionHandler.GameIsPaused;
            CallOnHover current = null;
            if (pointerActive)
            {
                Vector2 point = mouse.position.ReadValue();
                Camera camera = CanvasCamera();
                var list = Opened ? navigation : dockNavigation;
                int count = Opened ? visibleEntries : dockNavigation.Count;
                for (int i = 0; i < count; i++)
                {
                    Entry entry = list[i];
                    Image target = entry.Arena?.Surface ?? entry.Border;
                    if (entry.Disabled || !target || !target.isActiveAndEnabled) continue;
                    bool buttonHit = !entry.ShowAbilityTile && RectTransformUtility.RectangleContainsScreenPoint(target.rectTransform, point, camera);
                    bool inHitbox = entry.Thumbnail && entry.Thumbnail.isActiveAndEnabled
                        && RectTransformUtility.RectangleContainsScreenPoint(entry.Thumbnail.rectTransform, point, camera);
                    if (buttonHit || inHitbox)
                    {
                        current = target.GetComponent<CallOnHover>();
                        break;
                    }
                }
            }
            // On a change of target, the old target gets its exit before the new one gets its
            // hover.
            if (current != fallbackHover)
            {
                if (fallbackHover != null) fallbackHover.onExitHover.Invoke();
                fallbackHover = current;
                if (current != null) current.onHover.Invoke();
            }
            // Without an active pointer, any half-finished press is dropped.
            if (!pointerActive)
            {
                fallbackPress = null;
                return;
            }
            // A click fires only if the button was pressed and released over the same target.
            // Moving off in between cancels it.
            if (mouse.leftButton.wasPressedThisFrame) fallbackPress = current;
            if (!mouse.leftButton.wasReleasedThisFrame) return;
            CallOnHover pressed = fallbackPress;
            fallbackPress = null;
            if (current != null && current == pressed) current.onClick.Invoke();
        }

        /// <summary>
        /// Picks the nearest enabled entry ahead in the given direction, comparing the centres of
        /// each entry's parent slot in anchor space. It expects focus to index a visible entry.
        /// </summary>
        private void MoveFocus(Vector2 direction)
        {
            Vector2 Center(Entry entry)
            {
                var slot = (RectTransform)entry.Border.rectTransform.parent;
                return (slot.anchorMin + slot.anchorMax) * 0.5f;
            }
            Vector2 from = Center(navigation[focus]);
            int target = focus;
            float best = float.PositiveInfinity;
            for (int i = 0; i < visibleEntries; i++)
            {
                if (navigation[i].Disabled) continue;
                Vector2 delta = Center(navigation[i]) - from;
                float distance = Vector2.Dot(delta, direction);
                // Entries level with or behind the current one are skipped. If none are ahead,
                // target stays at focus and the current entry is highlighted again.
                if (distance <= 0.001f) continue;
                // The sideways offset costs three times the forward distance. Moving up with delta
                // (0.1,0.2) scores 0.2+0.3=0.5, so an entry at (0,0.4) scoring 0.4 wins.
                float score = distance + Mathf.Abs(delta.x * direction.y - delta.y * direction.x) * 3f;
                if (score < best) { best = score; target = i; }
            }
            Highlight(target, true);
        }

        private void UpdateLobbyDock()
        {
            if (dock == null) return;
            // The dock shows only when the panel and shift pool are closed, the native grid is
            // closed unless a draft runs, and the dock has a non-zero size. Showing it sets
            // layoutPending and resets lastLoggedStage so LateUpdate refits and logs again.
            bool drafting = AbilitySession.DraftInProgress && draftPlayer >= 0;
            bool show = !Opened && !AbilitySession.ShiftPoolOpen
                && (drafting || !NativeGridOpen) && dock.rect.width > 0 && dock.rect.height > 0;
            if (dock.gameObject.activeSelf != show)
            {
                dock.gameObject.SetActive(show);
                if (show) { layoutPending = true; lastLoggedStage = -1; }
            }
            // Slots are rearranged only when the drafting state flips. While drafting, every slot
            // is centred and disabled with raycasts off, and only slot 0 stays visible. Otherwise
            // three entries sit at 1/6, 1/2 and 5/6, each 0.32 wide.
            if (dockDraftStatus == drafting) return;
            dockDraftStatus = drafting;
            for (int i = 0; i < dockNavigation.Count; i++)
            {
                Entry entry = dockNavigation[i];
                var slot = (RectTransform)entry.Border.transform.parent;
                Place(slot, drafting ? 0.5f : (i + 0.5f) / dockNavigation.Count, 0.5f,
                      0.96f / dockNavigation.Count, 1f);
                slot.gameObject.SetActive(!drafting || i == 0);
                entry.Disabled = drafting;
                entry.Border.raycastTarget = !drafting;
            }
            layoutPending = true;
        }

        /// <summary>
        /// Only a gamepad drives the dock, and a dockFocus of -1 means it is not focused. D-pad up
        /// enters at entry 0, down or East leaves, and left or right wrap. With 3 entries at 0,
        /// left gives (0+3-1)%3=2.
        /// </summary>
        private void UpdateDockInput(Gamepad pad)
        {
            if (!CanFocusDock || pad == null)
            {
                if (dockFocus >= 0) HighlightDock(-1);
                return;
            }
            if (dockFocus < 0)
            {
                if (pad.dpad.up.wasPressedThisFrame) { inputFrame = Time.frameCount; HighlightDock(0); }
                return;
            }
            inputFrame = Time.frameCount;
            if (pad.dpad.down.wasPressedThisFrame || pad.buttonEast.wasPressedThisFrame)
            { HighlightDock(-1); return; }
            if (pad.dpad.left.wasPressedThisFrame)
            { HighlightDock((dockFocus + dockNavigation.Count - 1) % dockNavigation.Count); return; }
            if (pad.dpad.right.wasPressedThisFrame)
            { HighlightDock((dockFocus + 1) % dockNavigation.Count); return; }
            if (pad.buttonSouth.wasPressedThisFrame)
            {
                AudioManager.Get()?.Play("navigateMenu2");
                dockNavigation[dockFocus].Activate(1);
            }
        }

        /// <summary>
        /// The old entry is unselected and rescaled before the new one is selected, so at most one
        /// dock entry is marked.
        /// </summary>
        private void HighlightDock(int index)
        {
            if (dockFocus >= 0) { dockNavigation[dockFocus].Selected = false; FitScale(dockNavigation[dockFocus]); }
            dockFocus = index;
            if (dockFocus >= 0) { dockNavigation[dockFocus].Selected = true; FitScale(dockNavigation[dockFocus]); }
        }

        private void LateUpdate()
        {
            if (canvas == null) return;
            SyncNativeGrids();
            // On a canvas size or safe area change, outside the dock path the new sizes are
            // recorded here and a refit is queued. An open panel is resized and redrawn.
            if (canvas.rect.size != lastCanvasSize || Screen.safeArea != lastSafeArea)
            {
                if (dock != null && !InTraining) LayoutDock(dockNavigation.Count);
                else { lastCanvasSize = canvas.rect.size; lastSafeArea = Screen.safeArea; layoutPending = true; }
                if (Opened) { ResizePanel(); Redraw(); }
                lastLoggedStage = -1;
            }
            if (layoutPending)
            {
                layoutPending = false;
                // Forcing a canvas update gives current rect sizes before text is fitted.
                Canvas.ForceUpdateCanvases();
                var visible = (Opened ? navigation : dockNavigation)
                    .Where(entry => !entry.ShowAbilityTile && entry.Title.isActiveAndEnabled).ToArray();
                foreach (var entry in visible) { FitButton(entry); FitVisibleText(entry); }
                // Share one font size across entries of the same kind and slot size.
                foreach (var row in visible.GroupBy(entry =>
                {
                    var slot = (RectTransform)entry.Border.transform.parent;
                    var size = slot.rect.size;
                    return (entry.Stepper, entry.VariableName, Mathf.RoundToInt(size.x), Mathf.RoundToInt(size.y));
                }))
                {
                    float size = row.Min(entry => entry.Title.fontSize);
                    foreach (var entry in row) entry.Title.fontSize = size;
                }
                foreach (var entry in visible)
                {
                    VerifyTextBounds(entry.Title);
                    if (AbilitySession.CombatDiagnostics) VerifyButtonBounds(entry);
                }
                foreach (var card in arenaCards)
                {
                    if (!card.Surface.isActiveAndEnabled) continue;
                    VerifyTextBounds(card.Title);
                    VerifyTextBounds(card.Summary);
                }
                foreach (var caption in captions)
                {
                    if (caption.Label.isActiveAndEnabled) VerifyTextBounds(caption.Label);
                }
                if (details != null && details.isActiveAndEnabled) VerifyTextBounds(details);

                // Packs page, tab and a physics draft flag into one key. Page 2, tab 3 with a
                // draft gives 16+3+64=83. The panel view is logged once per new key.
                int panelKind = InTraining ? page * 8 + trainingTab + (trainingPhysicsDraft != null ? 64 : 0) : page;
                if (Opened && lastLoggedPanel != panelKind)
                {
                    lastLoggedPanel = panelKind;
                    var shown = navigation.Take(visibleEntries).Where(entry => !entry.ShowAbilityTile).ToArray();
                    int visibleButtons = shown.Count(entry => entry.Border != null && entry.Border.isActiveAndEnabled
                        && entry.Border.color.a * entry.Border.canvasRenderer.GetInheritedAlpha() > 0);
                    Image backing = InTraining ? panel.GetComponentInChildren<Image>() : modalBackdrop;
                    AbilitySession.Log($"lobby_panel_view scene={gameObject.scene.name} page={page} training={InTraining} "
                        + $"visible_buttons={visibleButtons}/{shown.Length} backdrop={backing?.isActiveAndEnabled}");
                }
            }
            // Dock diagnostics run only outside training, while the dock is active, and after
            // inspectAfter.
            if (InTraining || dock == null || !dock.gameObject.activeInHierarchy) return;
            if (Time.unscaledTime < inspectAfter) return;
            int ready = boxes.Count(box => box != null
                && box.menuState == CharSelectMenu.Ready);
            int joined = boxes.Count(box => box != null && box.menuState != CharSelectMenu.Join);
            // Encodes joined, ready and the draft flag as one number. Because ready never exceeds
            // boxes.Length, the multiplier Length+1 keeps combinations apart. With 4 boxes, 2
            // joined, 1 ready and a draft, the result is ((2*5+1)*2)+1=23.
            int stage = ((((joined * (boxes.Length + 1)) + ready) * 2) + (dockDraftStatus ? 1 : 0));
            if (stage == lastLoggedStage) return;
            lastLoggedStage = stage;

            var canvasComponent = canvas.GetComponent<Canvas>();
            // Overlay canvases convert points with a null camera, as RectTransformUtility expects.
            Camera camera = canvasComponent.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvasComponent.worldCamera;
            var viewport = canvasComponent.pixelRect;
            // The safe rect is the overlap of the canvas pixel rect and Screen.safeArea, used to
            // report whether each button lies fully inside it.
            var safe = new Rect(Vector2.Max(viewport.min, Screen.safeArea.min),
                                Vector2.Min(viewport.max, Screen.safeArea.max) - Vector2.Max(viewport.min, Screen.safeArea.min));
            if (AbilitySession.CombatDiagnostics)
            {
                AbilitySession.Log($"lobby_native_layout scene={gameObject.scene.name} viewport={viewport} safe={safe} "
                    + $"canvas={canvas.rect.size} start={nativeStart.anchoredPosition} heading={lobbyHeading?.anchoredPosition} "
                    + $"slots={string.Join("/", boxes.Where(box => box != null).Select(box => box.transform.localPosition))}");
            }
            foreach (var entry in dockNavigation)
            {
                var image = entry.Border;
                if (!image.isActiveAndEnabled) continue;
                var rect = image.rectTransform;
                // Corners 0 and 2 are bottom-left and top-right, and the raycast probes their
                // midpoint. A button counts as covered when the topmost hit is neither its image
                // nor a child of it. Without an EventSystem the hit is reported as none.
                rect.GetWorldCorners(buttonCorners);
                var minPoint = RectTransformUtility.WorldToScreenPoint(camera, buttonCorners[0]);
                var maxPoint = RectTransformUtility.WorldToScreenPoint(camera, buttonCorners[2]);
                var point = (minPoint + maxPoint) * 0.5f;
                buttonHits.Clear();
                var system = EventSystem.current;
                var eventData = new PointerEventData(system) { position = point };
                system?.RaycastAll(eventData, buttonHits);
                var hit = buttonHits.Count == 0 ? null : buttonHits[0].gameObject;
                bool covered = hit != null && hit != image.gameObject && !hit.transform.IsChildOf(rect);
                int masks = image.GetComponentsInParent<RectMask2D>(false).Length
                    + image.GetComponentsInParent<Mask>(false).Length;
                var groups = image.GetComponentsInParent<CanvasGroup>(false);
                AbilitySession.Log("lobby_control_view scene=" + gameObject.scene.name
                    + " text='" + entry.Title.text + "' "
                    + $"joined={joined} ready={ready} activeSelf={image.gameObject.activeSelf} activeInHierarchy={image.gameObject.activeInHierarchy} "
                    + $"anchors={rect.anchorMin}/{rect.anchorMax} pivot={rect.pivot} scale={rect.localScale} bounds={minPoint}/{maxPoint} "
                    + $"inside={safe.Contains(minPoint) && safe.Contains(maxPoint)} cull={image.canvasRenderer.cull} "
                    + $"alpha={image.canvasRenderer.GetInheritedAlpha():0.##} interactable={groups.All(group => group.interactable)} "
                    + $"masks={masks} sorting={image.canvas?.sortingLayerName}/{image.canvas?.sortingOrder} "
                    + $"hit={hit?.name ?? "none"} covered={covered}");
            }
        }
    }
}
