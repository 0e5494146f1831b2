/*
 * Builds and maintains the arena selection cards and draws the training and online-draft menus of
 * the lobby rules editor. Arena cards get a preview image over a status caption.
 * RefreshArenaPreview fills the cards from arenaPreviews, starting one card later on each call,
 * and OnArenaPreviewReady only sets a shared dirty flag. StopArenaPreviews and
 * DisableArenaPreviews tear that source down. Training tabs and the draft grid are laid out as
 * Cell and Caption calls, each ending in Redraw or a queued training action, with Pager turning
 * the shared offset field into a page index.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using BoplReborn.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace BoplReborn.Abilities;
public sealed partial class LobbyRulesEditor : MonoBehaviour
{
    /// <summary>
    /// Background, thumbnail and status caption all ignore raycasts, so hover and clicks reach the
    /// card's own Image and its CallOnHover. The thumbnail starts disabled until a preview sprite
    /// is assigned.
    /// </summary>
    private ArenaCard CreateArenaCard()
    {
        RectTransform card = Slot(panel.transform, "Arena card", 0.5f, 0.5f, 0.2f, 0.23f);
        Image image = card.gameObject.AddComponent<Image>();
        CallOnHover hover = card.gameObject.AddComponent<CallOnHover>();
        RectTransform background = Slot(card, "Preview background", 0.5f, 0.671f, 0.94f, 0.61f);
        Image surface = background.gameObject.AddComponent<Image>();
        surface.color = new Color(0.071f, 0.21f, 0.36f, 0.74f);
        surface.raycastTarget = false;
        Image artwork = Slot(background, "Arena thumbnail", 0.5f, 0.5f, 1f, 1f).gameObject.AddComponent<Image>();
        artwork.preserveAspect = true;
        artwork.raycastTarget = false;
        artwork.enabled = false;
        TextMeshProUGUI status = CloneCaption(Slot(background, "Preview status", 0.5f, 0.5f, 0.95f, 0.34f));
        SetCardLabel(status, T("No preview", "Нет снимка"), 0.135f);
        TextMeshProUGUI name = CloneCaption(Slot(card, "Arena name", 0.5f, 0.229f, 0.95f, 0.265f));
        TextMeshProUGUI description = CloneCaption(Slot(card, "Arena status", 0.5f, 0.055f, 0.96f, 0.11f));
        return new ArenaCard(image, artwork, hover, name, description, status);
    }
    /// <summary>
    /// Text is compared after the label's preprocessor runs, so an unchanged label is not
    /// reassigned. Font size follows panel height: a 1000-unit panel at scale 0.135 gives a maximum
    /// of 32.4 and a minimum of 26.568, with auto-sizing between them.
    /// </summary>
    private void SetCardLabel(TextMeshProUGUI label, string text, float scale)
    {
        Place(label.rectTransform, 0.5f, 0.5f, 1f, 1f);
        string rendered = label.textPreprocessor?.PreprocessText(text) ?? text;
        if (label.text != rendered) label.text = rendered;
        label.enableWordWrapping = true;
        label.overflowMode = TextOverflowModes.Overflow;
        label.richText = false;
        label.raycastTarget = false;
        label.alignment = TextAlignmentOptions.Center;
        label.margin = Vector4.zero;
        float size = panel.GetComponent<RectTransform>().rect.height * 0.24f * scale;
        label.fontSizeMax = size;
        label.fontSizeMin = size * 0.82f;
        label.enableAutoSizing = true;
    }
    /// <summary>
    /// Builds "source / players / state". For the player count, a bundled loaded arena with exactly
    /// 8 expanded spawns reads "2–8" and other bundled arenas read "2–4". Custom maps are unknown,
    /// and titles ending in "2v2" read "4". For the state, a pending restart wins over a
    /// restriction, which wins over "Playtested" (offline only), which wins over "Experimental" for
    /// bundled arenas. An empty state drops the last separator.
    /// </summary>
    private string ArenaCardDetails(string id)
    {
        ArenaMapLoader.Arena? loaded = rules.LoadedArena(id);
        string size = loaded?.Bundled == true ? (loaded.ExpandedSpawns.Length == 8 ? "2–8" : "2–4")
            : rules.IsCustomMap(id) ? T("slots unknown", "слоты ?")
            : ArenaTitle(id).EndsWith("2v2", StringComparison.Ordinal) ? "4" : "2–4";
        string restriction = ArenaRestriction(id);
        string state = pendingMaps.ContainsKey(id) ? T("Restart", "Перезапуск")
            : restriction.Length != 0 ? restriction
            : ArenaMapLoader.IsAccepted(id) && !online ? T("Playtested", "Проверена")
            : ArenaMapLoader.IsBundled(id) ? T("Experimental", "Эксперимент") : "";
        return ArenaSourceName(id) + " / " + size + (state.Length == 0 ? "" : " / " + state);
    }
    /// <summary>
    /// The level is ignored; any ready preview just raises the flag atomically, and
    /// StopArenaPreviews clears it the same way.
    /// </summary>
    private void OnArenaPreviewReady(int level)
    {
        Interlocked.Exchange(ref previewDirty, 1);
    }
    /// <summary>
    /// Does nothing until the editor is open and a preview source exists. Every card is updated on
    /// each call, but the loop starts at nextPreviewCard: with 3 cards and nextPreviewCard 2 the
    /// order is 2, 0, 1, and the start then moves to 0.
    /// </summary>
    private void RefreshArenaPreview()
    {
        if (!Opened || arenaPreviews == null) return;
        arenaPreviews.BeginRefresh();
        // Schedules the next retry 0.14 seconds of unscaled time ahead.
        retryPreviewAt = Time.unscaledTime + 0.14f;
        int cards = cardLevels.Count;
        for (int offset = 0; offset < cards; offset++)
        {
            int index = (nextPreviewCard + offset) % cards;
            ArenaCard card = arenaCards[index];
            var (level, custom) = cardLevels[index];
            // A negative level yields no artwork. The second argument is true only outside
            // training and offline.
            Sprite? artwork = level < 0 ? null : arenaPreviews.GetPreview(level, !InTraining && !online, custom);
            // Each property is written only when it differs, so repeated refreshes leave unchanged
            // cards untouched.
            if (card.Preview.sprite != artwork) card.Preview.sprite = artwork;
            if (card.Preview.enabled != (artwork != null)) card.Preview.enabled = artwork != null;
            string status = level < 0 ? T("Restart to load", "После перезапуска")
                : arenaPreviews.IsPreparing(level, custom) ? T("Preparing preview", "Готовится снимок")
                : T("No preview", "Нет снимка");
            // The status text is kept only while there is no artwork, and its object is shown
            // exactly when artwork is missing.
            if (artwork == null && card.PreviewStatus.text != status) card.PreviewStatus.text = status;
            if (card.PreviewStatus.gameObject.activeSelf != (artwork == null)) card.PreviewStatus.gameObject.SetActive(artwork == null);
        }
        // The guard avoids a modulo by zero when no cards are listed.
        if (cards > 0) nextPreviewCard = (nextPreviewCard + 1) % cards;
    }
    /// <summary>
    /// Forgets the card list, hides every card surface and clears its sprite, then unsubscribes if
    /// needed.
    /// </summary>
    private void StopArenaPreviews()
    {
        cardLevels.Clear();
        nextPreviewCard = 0;
        Interlocked.Exchange(ref previewDirty, 0);
        foreach (ArenaCard card in arenaCards)
        {
            card.Surface.gameObject.SetActive(false);
            card.Preview.enabled = false;
            card.Preview.sprite = null;
        }
        if (!previewSubscribed) return;
        // The flag is cleared before unsubscribing, so a failed attempt is not repeated. The
        // non-null assertion relies on a subscription implying a preview source.
        previewSubscribed = false;
        try { arenaPreviews!.Unsubscribe(OnArenaPreviewReady); }
        catch (Exception error)
        {
            // If unsubscribing throws, the preview source is disposed and dropped instead of being
            // kept half-attached.
            arenaPreviews?.Dispose();
            arenaPreviews = null;
            AbilitySession.Log("map_preview_unsubscribe_failed error=" + error.GetType().Name);
        }
    }
    /// <summary>
    /// Only the exception type name is logged. Unsubscribing is best effort and its own failure is
    /// logged but not rethrown.
    /// </summary>
    private void DisableArenaPreviews(Exception error)
    {
        AbilitySession.Log("map_preview_disabled error=" + error.GetType().Name);
        if (previewSubscribed)
        {
            previewSubscribed = false;
            try { arenaPreviews?.Unsubscribe(OnArenaPreviewReady); }
            catch (Exception unsubscribeError)
            {
                AbilitySession.Log("map_preview_unsubscribe_failed error=" + unsubscribeError.GetType().Name);
            }
        }
        // Every card falls back to a visible "No preview" caption.
        foreach (ArenaCard card in arenaCards)
        {
            card.Preview.enabled = false;
            card.Preview.sprite = null;
            card.PreviewStatus.text = T("No preview", "Нет снимка");
            card.PreviewStatus.gameObject.SetActive(true);
        }
        // With the source disposed and nulled, later RefreshArenaPreview calls return at their
        // first check.
        arenaPreviews?.Dispose();
        arenaPreviews = null;
    }
    private void TrainingActions()
    {
        // Each tab button copies the loop index into tab so its callback keeps its own value.
        // Switching tabs resets focus and paging to the start.
        string[] tabs = [T("Abilities", "Способности"), T("Arena", "Арена"), T("Character", "Персонаж"), T("Targets", "Цели")];
        for (int index = 0; index < tabs.Length; index++)
        {
            int tab = index;
            Cell(tabs[tab], _ =>
            {
                trainingTab = tab;
                focus = offset = 0;
                Redraw();
            }, tab, tabs.Length, 0.892f, 0.223f, marked: trainingTab == tab, height: 0.073f);
        }
        switch (trainingTab)
        {
            case 0:
                TrainingAbilityPage();
                break;
            case 1:
                Cell(T("Choose arena", "Выбрать арену"), _ => OpenTrainingArenas(), 0, 2, 0.73f, 0.39f, height: 0.105f);
                // Random passes an empty string while Restart passes null, so ReloadTraining
                // receives two different requests.
                Cell(T("Random arena", "Случайная арена"), _ => training?.ReloadTraining(""), 1, 2, 0.73f, 0.39f, height: 0.105f);
                Cell(T("Restart arena", "Перезапустить"), _ => training?.ReloadTraining(null), 0, 2, 0.58f, 0.39f, height: 0.105f);
                Cell(T("Leave Training", "Выйти"), _ => training?.ExitTraining(), 1, 2, 0.58f, 0.39f, height: 0.105f);
                break;
            case 2:
                Cell(T("Respawn", "Возродиться"), _ => RunTraining(TrainingAction.Respawn), 0, 2, 0.73f, 0.39f, height: 0.105f);
                Cell(T("Physics", "Физика"), _ =>
                {
                    // Physics opens page 1 with a draft copied from the frozen rules.
                    trainingPhysicsDraft = rules.Frozen;
                    page = 1;
                    focus = 0;
                    Redraw();
                }, 1, 2, 0.73f, 0.39f, height: 0.105f);
                Cell(T("Control hints", "Подсказки"), _ =>
                {
                    trainingInput.ShowHints = !trainingInput.ShowHints;
                    Redraw();
                }, 0, 2, 0.58f, 0.39f, marked: trainingInput.ShowHints, height: 0.105f);
                TrainingRespawnMode respawnMode = trainingInput.RespawnMode;
                string respawnLocation = respawnMode switch
                {
                    TrainingRespawnMode.Random => T("Random safe start", "Случайный старт"),
                    TrainingRespawnMode.LastSafe => T("Last safe position", "Последнее безопасное"),
                    _ => T("Standard start", "Штатный старт"),
                };
                Caption(T("Respawn location", "Место возрождения"), 0.25f, 0.43f, 0.39f, 0.079f);
                // The stepper adds its delta to the mode captured at draw time and passes it to
                // Cycle with bounds 0 and 2.
                Cell(respawnLocation, delta => { trainingInput.RespawnMode = (TrainingRespawnMode)Cycle((int)respawnMode + delta, 0, 2); Redraw(); },
                    1, 2, 0.43f, 0.44f, height: 0.105f, stepper: true);
                break;
            case 3:
                // This tab asserts that a training session exists. Place, Clear targets and Clear
                // pickups are disabled when placement is not allowed, no targets exist or no
                // pickups exist. The caption shows the count against
                // AbilitySession.MaxTrainingTargets.
                Cell(T("Place target", "Поставить цель"), _ => RunTraining(TrainingAction.PlaceTarget), 0, 2, 0.73f, 0.4f, height: 0.105f, disabled: !training!.CanPlaceTrainingTarget);
                Cell(T("Clear targets", "Удалить цели"), _ => RunTraining(TrainingAction.ClearTargets), 1, 2, 0.73f, 0.4f, height: 0.105f, disabled: training!.TrainingTargetCount == 0);
                Caption(T("Targets", "Цели") + " " + training.TrainingTargetCount + " / " + AbilitySession.MaxTrainingTargets, 0.5f, 0.6f, 0.5f, 0.07f);
                Cell(T("Clear pickups", "Удалить предметы"), _ => RunTraining(TrainingAction.ClearPickups), 0, 1, 0.47f, 0.38f, height: 0.105f, disabled: !training.HasTrainingPickups);
                break;
        }
    }
    /// <summary>
    /// Slot buttons and the ability grid are drawn only when the training player has ability slots.
    /// The bottom row of controls is always drawn.
    /// </summary>
    private void TrainingAbilityPage()
    {
        AbilitySession active = training!;
        List<GameObject>? slots = active.TrainingPlayer?.CurrentAbilities;
        int slotCount = slots?.Count ?? 0;
        IReadOnlyList<NamedSprite> choices = active.TrainingChoices;
        if (slotCount > 0)
        {
            // Clamps a stale slot index: slot 3 with only 2 slots becomes 1.
            active.TrainingSlot = Math.Min(active.TrainingSlot, slotCount - 1);
            for (int index = 0; index < slotCount; index++)
            {
                int slot = index;
                Cell(T("Slot", "Слот") + " " + (slot + 1).ToString(), _ => { active.TrainingSlot = slot; Redraw(); },
                    slot, slotCount, 0.789f, 0.23f, marked: slot == active.TrainingSlot, height: 0.069f);
            }
            // Shows 15 choices per page in 5 columns. Integer division picks the row, so index 7
            // lands in column 2 at 0.657 − 0.14 = 0.517.
            foreach (var (choice, index) in choices.Skip(offset * 15).Take(15).Select((item, index) => (item, index)))
            {
                string id = LocalMatchRules.AbilityId(choice.name);
                // Known vanilla or reborn ids use the rules label; anything else falls back to the
                // raw sprite name.
                string label = (rules.VanillaAbilities.Contains(id) || rules.RebornAbilities.Contains(id)) ? rules.AbilityLabel(id) : choice.name;
                AbilityGridEntry? tile = active.TrainingGridTile;
                // With a grid tile prefab the cell text is blank and the icon tile is attached to
                // the entry just added. A choice is marked when its object is the active slot's
                // current object.
                Cell(tile != null ? "" : label, _ => RunTraining(TrainingAction.SelectAbility, choice),
                    index % 5, 5, 0.657f - index / 5 * 0.14f, 0.157f, label,
                    slots![active.TrainingSlot] == choice.associatedGameObject, 0.112f);
                if (tile != null) SetTrainingTile(navigation[visibleEntries - 1], tile, choice.sprite);
            }
            Pager(choices.Count, T("Abilities", "Способности"), 15);
        }
        Cell(T("Reset cooldowns", "Сбросить КД"), _ => RunTraining(TrainingAction.ResetCooldowns), 0, 3,
            0.257f, 0.28f, height: 0.065f, disabled: slotCount == 0);
        MatchRules rulesForRound = rules.Frozen;
        // The frozen rules are captured when drawn, and the click reloads training with only
        // Infinite flipped.
        Cell(T("No cooldown", "Без КД"), _ => active.ReloadTraining(null, rulesForRound.With(null, null, null, null, null, null, null, null, !rulesForRound.Infinite)),
            1, 3, 0.257f, 0.28f, T("Applies on restart", "Применится с перезапуском"), rulesForRound.Infinite, 0.065f);
        Cell(T("Spawn pickup", "Создать предмет"), _ => RunTraining(TrainingAction.Pickup), 2, 3, 0.257f, 0.28f,
            T("Spawn the active slot as a pickup", "Создаёт предмет из выбранного слота"), height: 0.065f,
            disabled: slotCount == 0 || choices.Count == 0);
    }
    /// <summary>
    /// Records the draft, its turn and the remaining seconds before drawing. During bans the status
    /// shows the remaining ban count; otherwise it shows the 1-based slot.
    /// </summary>
    private void DrawOnlineDraft(OnlineDraft draft)
    {
        shownDraft = draft;
        shownDraftTurn = draft.Turn;
        shownDraftSeconds = onlineRoom!.DraftSeconds;
        string clock = Seconds(shownDraftSeconds);
        string turn = onlineRoom.CanPickDraft ? T("Your turn", "Ваш ход") : T("Other player", "Другой игрок");
        string status = draft.Phase == DraftPhase.Bans ? T("Bans", "Баны") + " " + draft.RemainingBans : T("Slot", "Слот") + " " + (draft.Slot + 1);
        Caption(status + " / " + turn + " / " + clock, 0.5f, 0.81f, 0.8f, 0.08f);
        string[] tiles = draft.Tiles.ToArray();
        AbilityGridEntry? grid = boxes.FirstOrDefault()?.abilityGrid?.entryPrefab;
        // The hint caption is recreated with the previous hint's source text, and draftHint is
        // then pointed at this new caption so the text carries across redraws.
        Caption(draftHint?.Source ?? "", 0.5f, 0.191f, 0.65f, 0.052f);
        draftHint = captions[visibleCaptions - 1];
        foreach (var (id, index) in tiles.Skip(offset * 15).Take(15).Select((item, index) => (item, index)))
        {
            string label = id == "vanilla.random" ? T("Random", "Случайно") : rules.AbilityLabel(id);
            var block = draft.Block(id);
            string state = block switch
            {
                DraftBlock.RandomDuringBans => T("Available in picks", "Доступно на этапе выбора"),
                DraftBlock.AlreadyPicked => T("Already picked", "Уже выбрано"),
                DraftBlock.Banned => T("Banned", "Под запретом"),
                _ => label,
            };
            Sprite? icon = AbilitySession.OnlineDraftIcon(id);
            string text = grid != null && icon != null ? "" : label;
            // The block state is passed as the cell's extra text. Picking is disabled when it is
            // not this player's turn or when the tile is blocked.
            Cell(text, _ => onlineRoom.PickDraft(id), index % 5, 5, 0.66f - index / 5 * 0.14f,
                0.157f, state, false, 0.112f, disabled: !onlineRoom.CanPickDraft || block != DraftBlock.None);
            if (grid != null && icon != null) SetTrainingTile(navigation[visibleEntries - 1], grid, icon);
            // Banned and already-picked tiles get a red X centred on their column: column 2 gives
            // (2 + 0.5) / 5 = 0.5. Random during bans is disabled without an X.
            if (block == DraftBlock.Banned || block == DraftBlock.AlreadyPicked)
                Caption("X", (index % 5 + 0.5f) / 5f, 0.66f - index / 5 * 0.14f, 0.075f, 0.093f,
                    true, new Color(0.86f, 0.14f, 0.14f));
        }
        Pager(tiles.Length, T("Abilities", "Способности"), 15);
    }
    /// <summary>
    /// The tile clone is created once per entry and reused on later redraws.
    /// </summary>
    private void SetTrainingTile(Entry entry, AbilityGridEntry source, Sprite icon)
    {
        if (entry.AbilityTile == null)
        {
            Transform parent = entry.Border.transform.parent;
            AbilityGridEntry clone = Instantiate(source, parent, false);
            RectTransform rect = (RectTransform)clone.transform;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            // Every behaviour that is not a Graphic is disabled, leaving the clone as display
            // only.
            foreach (MonoBehaviour behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour is not Graphic) behaviour.enabled = false;
            clone.Init(null!, 0, false);
            Image image = clone.GetComponent<Image>() ?? clone.GetComponentInChildren<Image>(true);
            CallOnHover tileHover = image.gameObject.AddComponent<CallOnHover>();
            CallOnHover borderHover = entry.Border.GetComponent<CallOnHover>();
            // The border's hover, exit and click callbacks are copied onto the tile image, so
            // pointing at the icon acts like pointing at the border.
            tileHover.onHover = borderHover.onHover;
            tileHover.onExitHover = borderHover.onExitHover;
            tileHover.onClick = borderHover.onClick;
            entry.AbilityTile = clone;
        }
        entry.AbilityTile.gameObject.SetActive(true);
        entry.AbilityTile.SetSprite(icon);
        entry.ShowAbilityTile = true;
        // The thumbnail is re-read before tinting and fitting so ApplyTint and FitButton see the
        // tile's image.
        entry.Thumbnail = entry.AbilityTile.GetComponent<Image>() ?? entry.AbilityTile.GetComponentInChildren<Image>(true);
        ApplyTint(entry);
        FitButton(entry);
    }
    /// <summary>
    /// The menu is closed before the command is queued. Without a training session the queue call
    /// is skipped.
    /// </summary>
    private void RunTraining(TrainingAction command, NamedSprite? choice = null)
    {
        CloseTraining();
        training?.QueueTraining(command, choice);
    }
    /// <summary>
    /// Page count is a ceiling division with a minimum of 1: 31 items at 15 per page give 3. A
    /// single page draws nothing. Previous and Next wrap, so Previous on the first page goes to
    /// page 3. The offset field is the page index that callers multiply by their page size.
    /// </summary>
    private void Pager(int count, string label, int pageSize = PageSize)
    {
        int pages = Math.Max(1, (count + pageSize - 1) / pageSize);
        if (pages <= 1) return;
        Cell(T("Previous", "Пред."), _ => { offset = (offset + pages - 1) % pages; Redraw(); }, 0, 3, 0.119f, height: 0.062f);
        Caption(label + " " + (offset + 1) + "/" + pages, 0.5f, 0.119f, 0.29f, 0.062f);
        Cell(T("Next", "След."), _ => { offset = (offset + 1) % pages; Redraw(); }, 2, 3, 0.119f, height: 0.062f);
    }
}
