/*
 * Rebuilds the lobby rules panel from scratch on every state change while reusing pooled cells and
 * captions. Redraw creates the panel layer on first use and resets the visible counters. It then
 * draws one page body, chosen by the page number and by training, online and picker state.
 * FinishPanel adds the shared note and Back button, then hides every pooled entry this pass left
 * unused. Control callbacks call Edit, ChangePage or Redraw, so each change ends in a full re-lay
 * of the current page. Captions are cloned from an original label, and backdrops are cloned from
 * the lobby backdrop or built as plain images.
 */
using System;
using System.Linq;
using BepInEx;
using BoplReborn.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BoplReborn.Abilities;

public sealed partial class LobbyRulesEditor : MonoBehaviour
{
    private void Redraw()
    {
        // The layer is built once. Outside training the lobby backdrop is shown behind it. In
        // training, a backdrop is cloned inside the layer instead and set as a raycast target, so
        // clicks stop at the panel.
        if (panel == null)
        {
            if (!InTraining) ShowLobbyBackdrop();
            var layer = Slot(lobbyLayer ?? canvas, "Local match rules", 0.5f, 0.5f, 0f, 0f);
            panel = layer.gameObject;
            panel.transform.SetAsLastSibling();
            if (InTraining) CloneBackdrop(layer, "Training menu backdrop").raycastTarget = true;
            ResizePanel();
        }
        // Runs on every pass, not only on creation, because the panel size depends on the page:
        // page 3 uses the wide layout.
        ResizePanel();
        // Cell and Caption claim pooled entries from these counters upward, so resetting them lets
        // this pass reuse entries from index 0. FinishPanel hides whatever lies beyond them.
        visibleEntries = 0;
        visibleCaptions = 0;
        modeDescription = null;
        // Arena previews only stay alive on page 3.
        if (page != 3) StopArenaPreviews();
        // The room state is captured once here so the status check below and the note in
        // FinishPanel both read the same values.
        shownOnlineSnapshot = onlineRoom?.Current;
        shownOnlineEditor = onlineRoom?.CanEdit == true;
        shownOnlineStatus = onlineRoom?.Status ?? OnlineLobbyStatus.Disabled;
        // When online with neither a rules snapshot nor edit rights, only the status page and
        // footer are drawn.
        if (online && shownOnlineSnapshot == null && !shownOnlineEditor)
        {
            OnlineStatusPage(shownOnlineStatus);
            FinishPanel();
            return;
        }

        // Page 6 shows the online draft if the room has one; with no draft it falls through to the
        // normal page logic.
        if (online && page == 6)
        {
            var onlineDraft = onlineRoom?.Draft;
            if (onlineDraft != null)
            {
                DrawOnlineDraft(onlineDraft);
                FinishPanel();
                return;
            }
        }

        // The description box exists only on pages 0, 1, 2 and 5, and never while a training
        // physics draft or the arena picker is open.
        if (trainingPhysicsDraft == null && (page < 3 || page == 5) && !trainingArenaPicker)
        {
            var normalMode = !InTraining && page == 5 && rules.Mode.Mode == GameMode.Training;
            var trainingPage = InTraining && trainingTab == 0 && !trainingArenaPicker;
            var normalText = page == 2 || page == 3;
            // The Training mode page in the lobby gets a tall box at 0.39. Training tab 0 gets
            // 0.050 height at 0.184, page 2 gets 0.044 at 0.173, and the other pages get 0.081 at
            // 0.18.
            var y = normalMode ? 0.39f : trainingPage ? 0.184f : normalText ? 0.173f : 0.18f;
            var height = normalMode ? 0.23f : trainingPage ? 0.050f : normalText ? 0.044f : 0.081f;
            // Created once and then repositioned on each pass, because y and height change with
            // the page.
            if (details == null) details = CloneCaption(Slot(panel.transform, "Match rule description", 0.5f, y, 0.82f, height));
            var holder = (RectTransform)details.transform.parent;
            Place(holder, 0.5f, y, 0.82f, height);
            FitLabel(details, holder.rect.size, wrap: true, left: false);
            if (!details.gameObject.activeSelf) details.gameObject.SetActive(true);
        }
        else if (details != null && details.gameObject.activeSelf) details.gameObject.SetActive(false);

        if (matchTabs)
        {
            var tabs = new[] { T("General", "Общие"), T("Physics", "Физика"), T("Abilities", "Способности"), T("Presets", "Пресеты") };
            for (var tab = 0; tab < tabs.Length; tab++)
            {
                // The for variable is shared by every iteration, so each tab's lambda captures its
                // own copy of the target page. The tab for the current page is marked.
                var target = MatchPages[tab];
                Cell(tabs[tab], _ => ChangePage(target), tab, tabs.Length, 0.9f, marked: target == page);
            }
        }

        // Rules are immutable copies: every control builds a new value with With and hands it to
        // Edit.
        var draft = SelectedRules;
        // Training states take precedence over the page number, so the arena picker, the physics
        // draft and the training actions replace every lobby page.
        if (trainingArenaPicker) TrainingArenaPage();
        else if (trainingPhysicsDraft != null)
        {
            // The training physics draft is edited locally. Only Apply passes it to
            // ReloadTraining, which matches the restart caption.
            PhysicsPage(trainingPhysicsDraft, next =>
            {
                trainingPhysicsDraft = next;
                Redraw();
            });
            Caption(T("Applies on restart", "Применится с перезапуском"), 0.5f, 0.888f, 0.7f, 0.078f, true);
            // Reset restores vanilla physics with infinite abilities on, not plain vanilla.
            Cell(T("Reset", "Сбросить"), _ => { trainingPhysicsDraft = MatchRules.Vanilla.With(infinite: true); Redraw(); },
                0, 2, 0.135f, 0.32f, T("Default Training physics", "Стандартная физика тренировки"), height: 0.08f);
            Cell(T("Apply", "Применить"), _ => training?.ReloadTraining(null, trainingPhysicsDraft), 1, 2, 0.135f, 0.32f, null, height: 0.08f);
        }
        else if (InTraining) TrainingActions();
        else if (page == 0)
        {
            // Zero wins means no limit, and the stepper moves within 0 to 30.
            Rule(T("Wins", "Победы"), draft.Wins == 0 ? T("No limit", "Без лимита") : $"{draft.Wins}",
                delta => Edit(draft.With(wins: Cycle(draft.Wins + delta, 0, 30))), 0, marked: false, stepper: true,
                hint: T("Round wins needed to end the match", "Сколько раундов нужно выиграть"));
            Toggle(T("Friendly fire", "Огонь по своим"), draft.FriendlyFire, _ => Edit(draft.With(friendlyFire: !draft.FriendlyFire)), 1,
                T("Allow teammates to kill each other", "Союзники могут убивать друг друга"));
            Toggle(T("Drop abilities", "Выпадение способностей"), draft.Drops, _ => Edit(draft.With(drops: !draft.Drops)), 2,
                T("Players leave abilities on death", "После гибели остаются способности"));
            Toggle(T("Infinite abilities", "Бесконечные способности"), draft.Infinite, _ => Edit(draft.With(infinite: !draft.Infinite)), 3,
                T("Remove the cooldown between casts", "Убирает ожидание между применениями"));
            // A value of 0 stands for the arena's own timing and is shown as Default.
            Rule(T("Time to sudden death", "До внезапной смерти"), draft.SuddenDeathSeconds == 0 ? T("Default", "По умолчанию") : Seconds(draft.SuddenDeathSeconds),
                delta =>
                {
                    var current = draft.SuddenDeathSeconds;
                    // From Default, stepping up gives 15 and stepping down gives 300; otherwise
                    // the value moves by 5 seconds.
                    var next = current == 0 ? (delta > 0 ? 15 : 300) : current + delta * 5;
                    // Leaving 15 to 300 returns to Default. For example, 15 stepped down gives 10,
                    // which becomes 0, and 300 stepped up gives 305, which also becomes 0.
                    Edit(draft.With(suddenDeathSeconds: next is < 15 or > 300 ? 0 : next));
                }, 4, marked: false, stepper: true,
                hint: T("Time before the arena's native sudden death", "Время до штатной внезапной смерти арены"));
            // The Bots row appears only offline and only when a bot controller exists.
            if (!online && AbilitySession.LobbyBots != null)
                Row(T("Bots", "Боты"), _ => ChangePage(7), 5);
        }
        else if (page == 1) PhysicsPage(draft, Edit);
        else if (page == 2) AbilityPage(draft);
        else if (page == 3) MapPage(draft);
        else if (page == 4) PresetPage();
        else if (page == 8 && homeMenu != null)
        {
            Row(T("Modes", "Режимы"), _ => ChangePage(5), 0);
            // matchTabs is set before changing page so the tab strip is drawn on the match pages.
            Row(T("Match settings", "Настройки матча"), _ => { matchTabs = true; ChangePage(0); }, 1);
            // The player limit appears only when a menu capacity is reported, and it steps between
            // 2 and the live seat limit.
            if (BwfNetwork.MenuCapacity is { } capacity)
                Rule(T("Player limit", "Лимит игроков"), capacity.ToString(), delta =>
                {
                    BwfNetwork.SetMenuCapacity(Cycle(capacity + delta, 2, BwfNetwork.LiveSeatLimit));
                    Redraw();
                }, 2, marked: false, stepper: true);
            Toggle(T("Training hints", "Подсказки тренировки"), AbilitySession.TrainingHintsEnabled,
                _ =>
                {
                    AbilitySession.TrainingHintsEnabled = !AbilitySession.TrainingHintsEnabled;
                    Redraw();
                }, 4);
            if (AbilitySession.PresentationSettings != null)
                Row(T("Graphics and sound", "Графика и звук"), _ => ChangePage(12), 5);
        }
        else if (page == 9 && homeMenu != null) MapToolsPage();
        else if ((page == 10 || page == 11) && homeMenu != null) MapDetailsPage();
        else if (page == 12 && homeMenu != null && AbilitySession.PresentationSettings is { } graphicsSettings)
        {
            // A negative profile is treated as custom. Stepping from custom goes to Quality when
            // moving down and to Performance when moving up. Any value outside 0 to 2 is labelled
            // Custom.
            var active = graphicsSettings.GraphicsProfile;
            Rule(T("Quality preset", "Пресет качества"), active switch
            {
                0 => T("Performance", "Производительность"),
                1 => T("Balanced", "Баланс"),
                2 => T("Quality", "Качество"),
                _ => T("Custom", "Пользовательский"),
            }, delta => { graphicsSettings.UseGraphicsProfile(active < 0 ? (delta < 0 ? 2 : 0) : Cycle(active + delta, 0, 2)); Redraw(); }, 0, marked: false, stepper: true);
            Rule(T("Decorative effects", "Декоративные эффекты"), graphicsSettings.EffectsLimit.Value.ToString(),
                delta => { graphicsSettings.EffectsLimit.Value = Cycle(graphicsSettings.EffectsLimit.Value + delta, 0, 12); Redraw(); }, 1, false, true);
            // Effects size moves in steps of 5 percent within 50 to 150.
            Rule(T("Extra effects size", "Размер эффектов"), graphicsSettings.EffectsScale.Value + "%",
                delta => { graphicsSettings.EffectsScale.Value = Cycle(graphicsSettings.EffectsScale.Value + delta * 5, 50, 150); Redraw(); }, 2, false, true);
            Toggle(T("Projectile trails", "Следы снарядов"), graphicsSettings.DecorativeTrails.Value,
                _ => { graphicsSettings.DecorativeTrails.Value = !graphicsSettings.DecorativeTrails.Value; Redraw(); }, 3);
            // Camera shake moves in steps of 5 percent within 0 to 100.
            Rule(T("Camera shake", "Тряска камеры"), graphicsSettings.CameraShake.Value + "%",
                delta => { graphicsSettings.CameraShake.Value = Cycle(graphicsSettings.CameraShake.Value + delta * 5, 0, 100); Redraw(); }, 4, false, true);
            Row(T("Previews and sound", "Превью и звук"), _ => ChangePage(13), 5);
        }
        else if (page == 13 && homeMenu != null && AbilitySession.PresentationSettings is { } media)
        {
            // Either direction flips resolution: 100 becomes 50, and any other value becomes 100.
            Rule(T("Preview resolution", "Качество превью"), media.ThumbnailPercent.Value + "%",
                _ => { media.ThumbnailPercent.Value = media.ThumbnailPercent.Value == 100 ? 50 : 100; Redraw(); }, 0, false, true);
            // Frames between loads move within 1 to 4.
            Rule(T("Frames between loads", "Кадров между загрузками"), media.PreviewReadFrames.Value.ToString(),
                delta => { media.PreviewReadFrames.Value = Cycle(media.PreviewReadFrames.Value + delta, 1, 4); Redraw(); }, 1, false, true);
            Rule(T("Extra sounds", "Звук эффектов"), media.EffectsVolume.Value + "%",
                delta => { media.EffectsVolume.Value = Cycle(media.EffectsVolume.Value + delta * 5, 0, 100); Redraw(); }, 2, false, true);
            Toggle(T("Mode warning sound", "Сигнал режимов"), media.ModeWarningSound.Value,
                _ => { media.ModeWarningSound.Value = !media.ModeWarningSound.Value; Redraw(); }, 3);
            // The soundtrack toggle is drawn only when that integration reports itself available.
            if (MoreSongsIntegration.Available)
                Toggle(T("Extended soundtrack", "Расширенный саундтрек"), media.ExtendedSoundtrack.Value,
                    _ => { media.ExtendedSoundtrack.Value = !media.ExtendedSoundtrack.Value; Redraw(); }, 4);
        }
        else if (page == 7 && AbilitySession.LobbyBots is { } bots)
        {
            Caption($"{T("Bots", "Боты")} · {bots.Count}", 0.5f, 0.84f, 0.48f, 0.09f, true);
            // The loop bound keeps the index valid for both the bot slots and the boxes array.
            for (var index = 0; index < Math.Min(bots.SlotCount, boxes.Length); index++)
            {
                // A per-iteration copy is needed because the lambda would otherwise see the shared
                // loop variable.
                var sameIndex = index;
                var box = boxes[sameIndex];
                var selected = bots.Selected(sameIndex);
                // A slot counts as free when its box exists and its menu state equals the default
                // CharSelectMenu value.
                var available = box != null && box.menuState == default(CharSelectMenu);
                var action = selected ? T("Remove bot", "Удалить бота") : available ? T("Add bot", "Добавить бота") : T("Occupied", "Занят");
                // Slots form two columns and step down 0.13 per row from 0.69; for example, index
                // 2 sits in column 0 at y 0.56. A slot that is neither selected nor free is
                // disabled.
                Cell($"{T("Slot ", "Слот ")}{sameIndex + 1} · {action}", _ =>
                {
                    // Availability is checked again at click time, since the box can change
                    // between drawing and clicking. The panel redraws only when Toggle reports a
                    // change.
                    if (bots.Toggle(sameIndex, box != null && box.menuState == default(CharSelectMenu)))
                        Redraw();
                }, sameIndex % 2, 2, 0.69f - (sameIndex / 2) * 0.13f, 0.43f, null, selected, 0.105f, null, !selected && !available);
            }
            // The button is disabled when no bots are present.
            Cell(T("Remove all bots", "Удалить всех ботов"), _ => { if (bots.RemoveAll()) Redraw(); }, 0, 1, 0.36f, 0.43f, null, false, 0.105f, null, bots.Count == 0);
        }
        else ModePage();
        // Every path that reaches the end, including ModePage, closes with the shared footer and
        // the hiding pass.
        FinishPanel();
    }

    // Shown in lieu of the rules body while a room is joined but its host hasn't been
    // confirmed as a Reborn participant with online rules. Back is the only escape, so the status
    // explains the wait instead of offering a host edit that would come up empty.
    private void OnlineStatusPage(OnlineLobbyStatus status)
    {
        // Any status not listed, including Disabled, falls to the disabled-profile text.
        var text = status switch
        {
            OnlineLobbyStatus.ShiftLoaded => T("Bopl Shift online requires the expanded adapter", "Для онлайна с Bopl Shift нужен расширенный режим"),
            OnlineLobbyStatus.MapLoaderConflict => T("Map Loader has a separate online start", "У Map Loader свой сетевой запуск"),
            OnlineLobbyStatus.ExtraMods => T("Additional mods are active", "В профиле включены другие моды"),
            OnlineLobbyStatus.AdapterConflict => T("A dependency changed its online adapter", "Изменился сетевой адаптер зависимости"),
            OnlineLobbyStatus.TransportUnavailable => T("D10 needs EntwinedFixed 1.1.0", "Для D10 нужен EntwinedFixed 1.1.0"),
            OnlineLobbyStatus.CatalogMismatch => T("The ability catalogue differs from vanilla", "Каталог способностей отличается от ванильного"),
            OnlineLobbyStatus.WaitingForPlayers => T("Waiting for the host's room", "Ждём комнату хоста"),
            OnlineLobbyStatus.WaitingForPeer => T("A player has not enabled D10", "У одного из игроков D10 ещё не включён"),
            OnlineLobbyStatus.PeerMismatch => T("Player builds or mods differ", "У игроков разные сборки или моды"),
            OnlineLobbyStatus.WaitingForRules => T("Receiving host rules", "Получаем правила хоста"),
            OnlineLobbyStatus.Starting => T("Connecting to Steam", "Подключение к Steam"),
            OnlineLobbyStatus.Ready => T("Host room ready", "Комната хоста готова"),
            _ => T("D10 is disabled in this profile", "D10 выключен в этом профиле"),
        };
        Caption(T("Online lobby", "Онлайн-лобби"), 0.5f, 0.65f, 0.6f, 0.105f, true);
        Caption(text, 0.5f, 0.47f, 0.88f, 0.1f, true);
        // The version hint is shown only for mismatch and configuration statuses. Waiting,
        // starting and ready states never get it.
        if (status is OnlineLobbyStatus.ShiftLoaded or OnlineLobbyStatus.MapLoaderConflict or OnlineLobbyStatus.ExtraMods
            or OnlineLobbyStatus.AdapterConflict or OnlineLobbyStatus.TransportUnavailable or OnlineLobbyStatus.CatalogMismatch
            or OnlineLobbyStatus.PeerMismatch or OnlineLobbyStatus.Disabled)
            Caption(T("Check Reborn and dependency versions", "Проверьте версии Reborn и зависимостей"), 0.5f, 0.34f, 0.86f, 0.078f, true);
    }

    private void FinishPanel()
    {

        // An error always takes the note. Otherwise, online with rules or edit rights, an editor
        // without a snapshot is told compatible players are needed. Everyone else sees Host rules
        // or Read only, depending on CanEditRoom.
        var note = error ?? (online && (shownOnlineSnapshot != null || shownOnlineEditor) ? (shownOnlineEditor && shownOnlineSnapshot == null
            ? T("Compatible players needed to start", "Для старта нужны совместимые игроки")
            : CanEditRoom ? T("Host rules", "Правила хоста") : T("Read only", "Только просмотр")) : null);
        // Page 5 puts the note in a wide centered strip low down; other pages put a small note at
        // the lower right.
        if (note != null) Caption(note, page == 5 ? 0.5f : 0.785f, page == 5 ? 0.112f : 0.048f,
            page == 5 ? 0.82f : 0.32f, page == 5 ? 0.05f : 0.054f, true);
        // Back is added after the page body, so it claims a pooled entry like any other cell.
        Cell(T("Back", "Назад"), _ => Back(), 0, 1, 0.048f, 0.27f, height: 0.073f);
        // Leftover entries are hidden, and their selected and hovered flags are cleared so a
        // reused entry does not return highlighted.
        for (var index = visibleEntries; index < navigation.Count; index++)
        {
            var hidden = navigation[index];
            hidden.Selected = hidden.Hovered = false;
            var holder = hidden.Border.transform.parent.gameObject;
            if (holder.activeSelf) holder.SetActive(false);
        }
        for (var index = visibleCaptions; index < captions.Count; index++)
            if (captions[index].Label.transform.parent.gameObject.activeSelf) captions[index].Label.transform.parent.gameObject.SetActive(false);
        // If focus lands on a disabled entry, it moves to the first enabled one among the visible
        // entries. FindIndex gives -1 when all of them are disabled.
        if (visibleEntries != 0 && navigation[Math.Min(focus, visibleEntries - 1)].Disabled)
            focus = navigation.FindIndex(0, visibleEntries, entry => !entry.Disabled);
        // Focus is clamped to the last visible entry; for example, focus 7 with 5 entries
        // highlights index 4.
        Highlight(Math.Min(focus, visibleEntries - 1));
        animatePanel = false;
        layoutPending = true;
    }

    private void ShowLobbyBackdrop()
    {
        // Without a lobby layer, no backdrop is shown.
        if (lobbyLayer == null) return;
        if (modalBackdrop == null)
        {
            // The backdrop is created once and placed first so it draws behind the panel. As a
            // raycast target it stops clicks from reaching the lobby underneath.
            modalBackdrop = CloneBackdrop(lobbyLayer, "Reborn lobby backdrop");
            modalBackdrop.rectTransform.SetAsFirstSibling();
            modalBackdrop.raycastTarget = true;
        }
        modalBackdrop.gameObject.SetActive(true);
    }

    private Image CloneBackdrop(RectTransform parent, string name)
    {
        Image source;
        // The captured lobby backdrop is copied when available; otherwise a full-size slot gets a
        // plain blue Image.
        if (lobbyBackdrop != null)
        {
            source = Instantiate(lobbyBackdrop, parent, false);
        }
        else
        {
            source = Slot(parent, name, 0.5f, 0.5f, 1f, 1f).gameObject.AddComponent<Image>();
            source.color = blue;
        }
        // Both branches receive the requested name and full stretch, so callers get the same
        // placement either way.
        source.gameObject.name = name;
        Place(source.rectTransform, 0.5f, 0.5f, 1f, 1f);
        return source;
    }

    private void ResizePanel()
    {
        if (panel == null) return;
        var rect = (RectTransform)panel.transform;
        var safe = CanvasSafeRect();
        // The panel is centered on the safe area, measured as an offset from the canvas center.
        rect.anchoredPosition = safe.center - canvas.rect.center;
        var wide = page == 3;
        // Page 3 fills most of the safe area, capped by aspect. At 1920×1080 the width is
        // min(1804.8, 2138.4) = 1804.8 and the height is 1004.4. Other pages are capped by
        // PanelWidth and PanelHeight.
        var width = wide ? Mathf.Min(safe.width * 0.94f, safe.height * 1.98f) : Mathf.Min(PanelWidth, safe.width * 0.79f);
        var height = wide ? safe.height * 0.93f : Mathf.Min(PanelHeight, safe.height * 0.84f);
        var size = new Vector2(width, height);
        // Size is written only when it differs, avoiding redundant writes on every redraw.
        if (rect.sizeDelta != size) rect.sizeDelta = size;
    }

    private TextMeshProUGUI CloneCaption(RectTransform holder, Material appearance = null)
    {
        // The holder is inactive while cloning, so the copied label's components do not start up
        // before they are configured.
        holder.gameObject.SetActive(false);
        var caption = Instantiate(originalLabel, holder, false);
        caption.rectTransform.localScale = Vector3.one;
        caption.rectTransform.localRotation = Quaternion.identity;
        // Every behaviour except the text itself is disabled, leaving a plain label.
        foreach (var behaviour in caption.GetComponents<MonoBehaviour>())
            if (behaviour != caption) behaviour.enabled = false;
        RebornTypography.Apply(caption, appearance);
        caption.gameObject.SetActive(true);
        holder.gameObject.SetActive(true);
        caption.color = Color.white;
        // Captions do not take raycasts, so they never block clicks on the controls beneath them.
        caption.raycastTarget = false;
        return caption;
    }

    private void Caption(string text, float x, float y, float width, float height, bool centered = false, Color? tint = null, bool wrap = false)
    {
        // The pool grows by one caption only when every existing entry is already in use this
        // pass.
        if (visibleCaptions == captions.Count)
            captions.Add(new(CloneCaption(Slot(panel.transform, "Reborn caption", x, y, width, height))));
        var entry = captions[visibleCaptions++];
        var holder = (RectTransform)entry.Label.transform.parent;
        Place(holder, x, y, width, height);
        if (!holder.gameObject.activeSelf) holder.gameObject.SetActive(true);
        FitLabel(entry.Label, holder.rect.size, wrap, left: !centered);
        SafeText(entry.Label, text, ref entry.Source);
        // The tint is reset each time so a reused caption does not keep an earlier color.
        entry.Label.color = tint ?? Color.white;
    }
}
