/*
 * Draws the lobby editor's arena pages: the map pool grid with bulk enable and disable, the map
 * tools page with ZIP import, the details and removal page for one arena, and the training arena
 * picker. MapPage and TrainingArenaPage both merge the loaded map ids with installed but unloaded
 * archives, narrow the list through ArenaFilters (category tab plus title search) and pass it to
 * ArenaRows, which lays out paged preview cards. Import runs from SelectArchives, which fills
 * importQueue, to ContinueImport, which drains the queue until a conflict is parked in
 * pendingImport; MapToolsPage then offers Replace or Skip, and each choice calls ContinueImport
 * again. ScanMapFolder rebuilds pendingMaps, which ArenaTitle, ArenaSource and ArenaSummary read
 * for archives that are on disk but not yet loaded. Back chooses where to go from the page number
 * and the current training and home-menu state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using BoplReborn.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace BoplReborn.Abilities;

public sealed partial class LobbyRulesEditor : MonoBehaviour
{
    /// <summary>
    /// Works in two modes set by browseMaps. Browsing opens an arena's details when its card is
    /// clicked. Otherwise a click adds the arena to the draft's map selection or removes it.
    /// </summary>
    private void MapPage(MatchRules draft)
    {
        // Ids that are in both rules.Maps and pendingMaps appear only once because Distinct uses
        // ordinal comparison.
        string[] maps = rules.Maps.Concat(pendingMaps.Keys)
            .Distinct(StringComparer.Ordinal).ToArray();
        // Inside an online room the room's own map list decides what is playable. Otherwise the
        // local rotation list decides.
        IReadOnlyList<string> roomMaps = onlineRoom?.Maps;
        HashSet<string> playable = new(roomMaps ?? rules.RotationMaps, StringComparer.Ordinal);
        // A null draft.Maps means no explicit choice, and it defaults to every playable map that
        // is not custom. Intersecting with playable then drops selected ids that can no longer be
        // played, so the "Selected x / y" count never goes above playable.Count.
        HashSet<string> allowed = new(draft.Maps ?? playable.Where(id =>
            !rules.IsCustomMap(id)), StringComparer.Ordinal);
        allowed.IntersectWith(playable);
        // ArenaFilters draws the tab and search cells as a side effect, so it has to run before
        // ArenaRows to keep the cell order on the page.
        string[] visibleMaps = ArenaFilters(maps);
        if (browseMaps)
        {
            Cell(T("Map tools", "Управление"), _ => ChangePage(9), 0, 2, 0.77f, 0.27f, null, false, 0.084f, 0.22f);
            Cell(T("Edit map pool", "Настроить пул"), _ =>
            {
                browseMaps = false;
                Redraw();
            }, 1, 2, 0.77f, 0.27f, null, false, 0.084f, 0.78f);
        }
        else
        {
            // Takes the playable maps in the current tab. "Enable all" replaces the whole
            // selection with exactly this set, so with tab 2 active only the bundled Reborn maps
            // stay enabled afterwards.
            string[] categoryMaps = playable.Where(id =>
                arenaFilter == 0 || ArenaSource(id) == arenaFilter).ToArray();
            string category = arenaFilter switch
            {
                1 => T("Only vanilla", "Только ванильные"),
                2 => T("Only Reborn", "Только Reborn"),
                3 => T("Only downloaded", "Только загруженные"),
                _ => T("Enable all", "Включить все")
            };
            // The cell is disabled when the room cannot be edited or the current tab contains no
            // playable map.
            Cell(category, _ => Edit(draft.With(maps: categoryMaps)), 0, 2, 0.77f, 0.28f, null, false, 0.084f, 0.22f,
                !CanEditRoom || categoryMaps.Length == 0);
            Cell(T("Disable all", "Выключить все"),
                _ => Edit(draft.With(maps: Array.Empty<string>())), 1, 2, 0.77f, 0.28f, null, false, 0.084f, 0.78f,
                !CanEditRoom || allowed.Count == 0);
        }
        // There are three callbacks. A card is marked only in edit mode when it is selected. A
        // click either inspects the arena or toggles it. A card is enabled while browsing, or
        // while editing when the arena is playable.
        int pageSize = ArenaRows(visibleMaps, id => !browseMaps && allowed.Contains(id), id =>
        {
            if (browseMaps)
            {
                inspectedArena = id;
                ChangePage(10);
                return;
            }
            if (!playable.Contains(id) || !CanEditRoom) return;
            // HashSet.Add returns false for an id that is already present, so the same click
            // removes it instead. The whole updated set, not just the change, goes into the new
            // draft.
            if (!allowed.Add(id)) allowed.Remove(id);
            Edit(draft.With(maps: allowed));
        }, id => browseMaps || (CanEditRoom && playable.Contains(id)));
        string status = browseMaps ? T("Arenas", "Арены") + " " + visibleMaps.Length
            : allowed.Count == 0 ? T("Select an arena to start", "Включите арену для старта")
            : T("Selected", "Выбрано") + " " + allowed.Count + " / " + playable.Count;
        Caption(status, .5f, .181f, .6f, .042f, true);
        // pageSize comes from ArenaRows, so the pager matches the column count that was actually
        // drawn.
        Pager(visibleMaps.Length, T("Random arenas", "Случайные арены"), pageSize);
    }

    private void MapToolsPage()
    {
        string folder = ArenaMapLoader.InstalledFolder;
        // pendingImport holds the path and map name of the archive whose import stopped on a name
        // conflict. The prompt replaces the normal tools only while the folder exists, because
        // ContinueImport needs it to resume.
        if (pendingImport is { } conflict && folder != null)
        {
            Caption(T("Replace existing arena?", "Заменить существующую арену?"), .5f, .74f, .75f, .12f);
            Caption(conflict.Name, .5f, .6f, .75f, .12f, wrap: true);
            Cell(T("Replace", "Заменить"), _ => ContinueImport(folder, true), 0, 2, .42f, .44f, height: .112f);
            Cell(T("Skip", "Пропустить"), _ => ContinueImport(folder, false), 1, 2, .42f, .44f, height: .112f);
            Caption(T("The replacement applies after restarting the game.",
                "Замена вступит в силу после перезапуска игры."), .5f, .27f, .74f, .09f, true, darkBlue, true);
            return;
        }
        Cell(T("Download maps", "Скачать карты"), _ =>
            Application.OpenURL("https://map-maker.mapsite.example/"), 0, 2, .77f, .44f, height: .112f);
        Cell(T("Import ZIP", "Импорт ZIP"), _ =>
            SelectArchives(folder), 1, 2, .77f, .44f, disabled: folder == null, height: .112f);
        // The full folder path is turned into a file URI so the operating system opens the folder
        // itself.
        Cell(T("Open map folder", "Открыть папку карт"), _ =>
            Application.OpenURL(new Uri(Path.GetFullPath(folder)).AbsoluteUri), 0, 2, .63f, .44f, disabled: folder == null, height: .112f);
        Cell(T("Refresh catalogue", "Обновить каталог"), _ =>
        {
            // Reloads the rules' map catalogue and then rescans the folder. It also clears any
            // leftover error line from an earlier import.
            rules.LoadMaps();
            ScanMapFolder();
            archiveMessage = T("Map folder checked", "Папка карт проверена");
            importError = null;
            Redraw();
        }, 1, 2, .63f, .44f, height: .112f);
        Cell(T("Create map", "Создать карту"), _ =>
            Application.OpenURL("https://map-maker.mapsite.example/map-creator"), 0, 2, .49f, .44f, height: .112f);
        Cell(T("Editor docs", "Документация"), _ =>
            Application.OpenURL("https://map-maker.mapsite.example/docs/"), 1, 2, .49f, .44f, height: .112f);
        // Without an installed map folder this line shows the loader-unavailable text in place of
        // the import status.
        string text = folder == null
            ? T("Map Loader 1.2.0 is unavailable.", "Map Loader 1.2.0 недоступен.")
            : archiveMessage ?? T("Choose one or more map ZIP files.",
                "Выберите один или несколько ZIP-архивов карт.");
        Caption(text, .5f, .33f, .74f, .102f, true, darkBlue, true);
        if (importError != null)
            Caption(importError, .5f, .21f, .77f, .12f, true, darkBlue, true);
    }

    private void SelectArchives(string folder)
    {
        string[] paths;
        // Failures of the native picker and the import-style exceptions are shown on the page. Any
        // other exception propagates.
        try { paths = ArenaFilePicker.Select(); }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception
            or DllNotFoundException or EntryPointNotFoundException || IsImportError(error))
        {
            AbilitySession.LogFailure("map_picker_failed", error);
            archiveMessage = T("Could not open the ZIP file picker.", "Не удалось открыть окно выбора ZIP.");
            importError = error.Message;
            Redraw();
            return;
        }
        finally { suppressSubmit = true; }
        // An empty result, such as a cancelled picker, leaves the queue and counters as they were.
        if (paths.Length == 0) return;
        importQueue.Clear();
        // Paths that differ only in letter case are queued once.
        foreach (string path in paths.Distinct(StringComparer.OrdinalIgnoreCase))
            importQueue.Enqueue(path);
        // The counters reset for each batch, so the final message counts only the files picked
        // this time.
        importedCount = importErrors = 0;
        importError = null;
        ContinueImport(folder);
    }

    private void ContinueImport(string folder, bool replace = false)
    {
        // The local ImportFile function uses parser, which is assigned below before any call to
        // ImportFile.
        Func<string, object> parser;
        void ImportFile(string path, bool replaceExisting)
        {
            try
            {
                // importedCount rises only when Import returns without throwing.
                ArenaArchives.Import(path, folder, parser, replaceExisting); importedCount++;
            }
            catch (ArenaArchives.ImportConflict conflict)
            {
                // Recording a conflict stops the loop below. Files still in the queue stay there
                // until the player answers the prompt.
                pendingImport = (path, conflict.MapName);
            }
            catch (Exception error) when (IsImportError(error))
            {
                // A failed file is counted, logged and skipped, and the loop goes on to the next
                // one. importError keeps only the most recent failure, together with the running
                // total.
                importErrors++;
                AbilitySession.LogFailure("map_import_failed", error);
                importError = T("Errors: ", "Ошибок: ") + importErrors + " · " + Path.GetFileName(path)
                    + "\n" + LocalImportError(error);
            }
        }
        // When no parser can be made, the whole batch is dropped: the conflict and the rest of the
        // queue are cleared.
        try { parser = ArenaMapLoader.CommunityMapParser(); }
        catch (InvalidOperationException error)
        {
            AbilitySession.LogFailure("map_parser_unavailable", error);
            archiveMessage = T("Map Loader 1.2.0 is unavailable.", "Map Loader 1.2.0 недоступен.");
            pendingImport = null; importQueue.Clear(); Redraw(); return;
        }
        // This is re-entry after the prompt. The conflict is cleared either way. Replace imports
        // that file again with overwrite on, and Skip (replace false) drops it. Back on page 9
        // calls this method with the default, so it acts as Skip.
        if (pendingImport is { } accepted)
        {
            pendingImport = null;
            if (replace) ImportFile(accepted.Path, true);
        }
        while (!pendingImport.HasValue && importQueue.Count > 0)
            ImportFile(importQueue.Dequeue(), false);
        ScanMapFolder();
        // The summary is written only once nothing is waiting on a conflict. Until then
        // MapToolsPage shows the prompt.
        if (!pendingImport.HasValue)
            archiveMessage = importedCount == 0 ? T("No maps imported.", "Карты не импортированы.")
                : T("Imported: ", "Импортировано: ") + importedCount + ". "
                    + T("Restart the game to load the maps and their previews.",
                        "Для карт и миниатюр перезапустите игру.");
        Redraw();
    }

    /// <summary>
    /// Lists the exception types that count as a failure of a single file. SelectArchives also uses
    /// it to decide which picker errors to show.
    /// </summary>
    private static bool IsImportError(Exception error) =>
        error is IOException or InvalidDataException or ArgumentException
            or UnauthorizedAccessException or FormatException or OverflowException;

    /// <summary>
    /// Looks up the exact message text. Any message not listed, and not an access error, is shown
    /// unchanged.
    /// </summary>
    private static string LocalImportError(Exception error) => error.Message switch
    {
        "Missing or oversized ZIP." => T("The ZIP is empty, missing or too large.", "ZIP пуст, недоступен или слишком велик."),
        "Expected MetaData.json." => T("The archive needs MetaData.json.", "В архиве нужен MetaData.json."),
        "Invalid arena identity, name or environment." => T("Invalid map ID, name or environment.", "Неверный ID, имя карты или окружение."),
        "Unsafe archive entry." => T("Unsafe or duplicate path in the ZIP.", "Небезопасный или повторяющийся путь в ZIP."),
        "Expected one .boplmap file." => T("The ZIP needs exactly one .boplmap.", "В ZIP нужен ровно один файл .boplmap."),
        "The .boplmap must define teamSpawns and platforms." => T("Missing spawns or platforms.", "Отсутствуют точки старта или платформы."),
        "Map JSON exceeds the size limit." => T("Map JSON exceeds the size limit.", "Слишком большой JSON карты."),
        "Map JSON is nested too deeply." => T("Map JSON is nested too deeply.", "Слишком глубокая вложенность JSON карты."),
        "Invalid map JSON." => T("Invalid map JSON.", "Повреждён JSON карты."),
        "Invalid spawn coordinates in teamSpawns." => T("Invalid spawn coordinates.", "Некорректные координаты точек старта."),
        "This ZIP uses a bundled arena identity." => T("Bundled Reborn maps are protected.", "Карты Reborn защищены от замены."),
        "This ZIP is already in the map folder." => T("This ZIP is already installed.", "Этот ZIP уже установлен."),
        "The filename is used by a different arena. Rename the downloaded ZIP." => T("A different map uses this filename. Rename the ZIP.", "Это имя файла занято другой картой. Переименуйте ZIP."),
        _ when error is UnauthorizedAccessException => T("Access to the ZIP or map folder was denied.", "Нет доступа к ZIP или папке карт."),
        _ => error.Message
    };

    private void ScanMapFolder()
    {
        // The dictionary is cleared before the folder check, so with no folder pendingMaps stays
        // empty.
        pendingMaps.Clear();
        string folder = ArenaMapLoader.InstalledFolder;
        if (folder == null) return;
        try
        {
            foreach (string path in ArenaArchives.Files(folder))
            {
                ArenaArchives.MapInfo metadata = ArenaArchives.TryMetadata(path);
                if (metadata == null) continue;
                // Bundled Reborn identities keep their own id. Other archives get an id derived
                // from their map UUID.
                string id = ArenaMapLoader.IsBundled(metadata.RebornArenaId)
                    ? metadata.RebornArenaId
                    : ArenaArchives.UserId(metadata.MapUUID);
                // Maps already registered as custom are skipped. When two archives yield the same
                // id, TryAdd keeps the first one found.
                if (!rules.IsCustomMap(id)) pendingMaps.TryAdd(id, metadata);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Entries added before the failure stay in pendingMaps.
            AbilitySession.Log("map_folder_scan_failed reason=" + error.GetType().Name);
        }
    }

    /// <summary>
    /// The Russian name from the archive is used only when the session is Russian and that name is
    /// not blank. Ids not in pendingMaps use the rules' label.
    /// </summary>
    private string ArenaTitle(string id) => pendingMaps.TryGetValue(id, out ArenaArchives.MapInfo metadata)
        ? AbilitySession.Russian && !string.IsNullOrWhiteSpace(metadata.MapNameRU) ? metadata.MapNameRU : metadata.MapName
        : rules.MapLabel(id);

    /// <summary>
    /// The codes match the filter tab indexes: 1 vanilla, 2 Reborn, 3 custom, with 0 meaning all.
    /// Bundled is checked first, so a bundled id in pendingMaps still counts as 2.
    /// </summary>
    private int ArenaSource(string id) => ArenaMapLoader.IsBundled(id) ? 2
        : rules.IsCustomMap(id) || pendingMaps.ContainsKey(id) ? 3 : 1;

    private string ArenaSourceName(string id) => ArenaSource(id) switch
    {
        2 => "Reborn",
        3 => T("Community", "Пользовательская"),
        _ => T("Vanilla", "Ваниль")
    };

    private string ArenaSummary(string id)
    {
        ArenaMapLoader.Arena loaded = rules.LoadedArena(id);
        if (ArenaMapLoader.IsBundled(id))
        {
            // Bundled arenas show a review status, plus a restriction line when ArenaRestriction
            // returns text.
            string reviewStatus = ArenaMapLoader.IsAccepted(id)
                ? T("Playtested locally", "Проверена локально")
                : T("Experimental arena", "Экспериментальная арена");
            string restriction = ArenaRestriction(id);
            return reviewStatus + (restriction.Length == 0 ? "" : "\n" + restriction);
        }
        if (pendingMaps.ContainsKey(id))
            return T("Restart to load", "Загрузится после перезапуска");
        // A loaded bundled arena with 8 expanded spawns shows "8 spawn points". A loaded
        // non-bundled arena asks the player to check spawns. Otherwise the title decides: one
        // ending in "2v2" gives "4", any other gives "2-4".
        string seats = loaded?.Bundled == true && loaded.ExpandedSpawns.Length == 8 ? T("8 spawn points", "8 точек старта")
            : loaded != null && !loaded.Bundled ? T("check spawns in game", "слоты требуют проверки")
            : ArenaTitle(id).EndsWith("2v2", StringComparison.Ordinal) ? "4" : "2-4";
        string author = loaded?.Author;
        return ArenaSourceName(id) + " / " + seats
            + (string.IsNullOrWhiteSpace(author) ? "" : " / " + author);
    }

    private string ArenaRestriction(string id)
    {
        // The issue comes from the training rotation check while picking a training arena, from
        // the room while online, and otherwise from the current mode's rotation check.
        string issue = trainingArenaPicker ? rules.RotationIssue(id, GameMode.Training, false, false, 4)
            : onlineRoom != null ? onlineRoom.ArenaIssue(id)
            : rules.RotationIssue(id, rules.Mode.Mode, false, false, 4);
        // An unknown or null issue gives an empty string, which ArenaSummary leaves out.
        return issue switch
        {
            "missing" => T("Arena not loaded", "Карта не загружена"),
            "archive" => T("Archive mismatch", "Архив изменён"),
            "hazard" => T("Survival not verified", "Выживание не проверено"),
            "online" => T("Unavailable online", "Недоступна онлайн"),
            "seats" => T("Too few spawns", "Мало стартов"),
            _ => ""
        };
    }

    /// <summary>
    /// Serves page 10 (details) and page 11 (remove confirmation), and draws nothing unless an
    /// arena is being inspected.
    /// </summary>
    private void MapDetailsPage()
    {
        if (inspectedArena is not string id) return;
        ArenaMapLoader.Arena loaded = rules.LoadedArena(id);
        pendingMaps.TryGetValue(id, out ArenaArchives.MapInfo pending);
        Caption(ArenaTitle(id), .5f, .78f, .86f, .09f, true);
        Caption(ArenaSummary(id), .5f, .66f, .84f, .096f, true, wrap: true);
        if (pending != null && !string.IsNullOrWhiteSpace(pending.Author))
            Caption(pending.Author, .5f, .56f, .85f, .073f);
        // Shown for loaded arenas that are not bundled and for archives still waiting for a
        // restart.
        if (loaded?.Bundled == false || pending != null)
            Caption(T("Local only", "Для локальной игры"), .5f, .47f, .84f, .072f);
        // Removal is offered only for community arenas, and only while the map folder exists.
        if (ArenaSource(id) != 3 || ArenaMapLoader.InstalledFolder == null) return;
        if (page == 10)
            Row(T("Remove map", "Удалить карту"), _ => ChangePage(11), 4);
        else
        {
            Caption(T("Move this ZIP out of the map folder?",
                "Убрать этот ZIP из папки карт?"), .5f, .39f, .85f, .056f);
            Row(T("Confirm removal", "Подтвердить удаление"), _ =>
            {
                string folder = ArenaMapLoader.InstalledFolder;
                // Both conditions are checked again at click time, since the folder or the arena's
                // source can change after the page is drawn.
                if (folder == null || ArenaSource(id) != 3) return;
                try
                {
                    // The UUID comes from the loaded arena when there is one, otherwise from the
                    // pending archive's metadata. After removal the rules forget the arena, the
                    // folder is rescanned and the pool page opens.
                    ArenaArchives.RemoveUserArena(folder, loaded?.Uuid ?? pending.MapUUID);
                    rules.ForgetUserArena(id);
                    ScanMapFolder();
                    ChangePage(3);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    AbilitySession.Log("map_remove_failed reason=" + error.GetType().Name + " detail=" + error.Message);
                    this.error = T("Could not remove the arena", "Не удалось убрать карту");
                    Redraw();
                }
            }, 4);
        }
    }

    private void OpenTrainingArenas()
    {
        // Rescans first so newly installed archives appear in the picker, then opens it at the
        // first row.
        ScanMapFolder();
        trainingArenaPicker = true;
        page = 3;
        focus = offset = 0;
        Redraw();
    }

    /// <summary>
    /// The checks run in order and the first match wins. Training picker and physics draft states
    /// return to page 5 before any rule based on the page number is considered.
    /// </summary>
    private void Back()
    {
        if (trainingArenaPicker)
        {
            trainingArenaPicker = false;
            page = 5;
            focus = offset = 0;
            Redraw();
            return;
        }
        if (trainingPhysicsDraft != null)
        {
            trainingPhysicsDraft = null;
            page = 5;
            focus = 0;
            Redraw();
            return;
        }
        if (page == 7 && homeMenu == null && !online && !InTraining)
        {
            ChangePage(0);
            return;
        }
        if (page == 9 && homeMenu != null)
        {
            // Leaving page 9 while a conflict is pending resumes the import without replacing, so
            // the queued files are not lost.
            if (pendingImport.HasValue && ArenaMapLoader.InstalledFolder is string importFolder)
                ContinueImport(importFolder);
            else
                ChangePage(3);
            return;
        }
        if (page == 10 && homeMenu != null)
        {
            ChangePage(3);
            return;
        }
        if (page == 11 && homeMenu != null)
        {
            ChangePage(10);
            return;
        }
        if (page == 13 && homeMenu != null)
        {
            ChangePage(12);
            return;
        }
        // When the home menu's own page is 8, any other page returns there and tabs are switched
        // off.
        if (homeMenu != null && homePage == 8 && page != 8)
        {
            matchTabs = false;
            ChangePage(8);
            return;
        }
        // With no earlier rule matching, Back closes the training view or the editor.
        if (InTraining) CloseTraining();
        else Close();
    }

    private void TrainingArenaPage()
    {
        string[] maps = rules.Maps.Concat(pendingMaps.Keys).Distinct(StringComparer.Ordinal).ToArray();
        string selected = rules.TrainingArena;
        string[] visibleMaps = ArenaFilters(maps);
        // The empty id stands for a random arena, and this cell is marked when the stored training
        // arena is empty.
        Cell(T("Random arena", "Случайная арена"), _ =>
        {
            trainingArenaPicker = false; page = 5; Redraw(); training?.ReloadTraining("");
        }, 0, 1,
            .77f, .27f, null, selected == "", .084f, .22f);
        int pageSize = ArenaRows(visibleMaps, id => id == selected, id =>
        {
            trainingArenaPicker = false; page = 5; Redraw(); training?.ReloadTraining(id);
        }, id => rules.RotationIssue(id, GameMode.Training, false, false, 4) == null);
        Pager(visibleMaps.Length, T("Training arenas", "Арены тренировки"), pageSize);
    }

    /// <summary>
    /// Draws four category tabs and a search cell, then returns the ids that pass both the tab and
    /// the title search.
    /// </summary>
    private string[] ArenaFilters(IReadOnlyList<string> maps)
    {
        string[] labels = { T("All", "Все"), T("Vanilla", "Ванильные"),
            "Reborn", T("Custom", "Пользовательские") };
        for (int index = 0; index < labels.Length; index++)
        {
            // The loop variable is copied because every lambda would otherwise share index, which
            // is 4 once the loop ends.
            int tab = index;
            // Switching tabs resets paging and focus to the first card.
            Cell(labels[index], _ => { arenaFilter = tab; offset = focus = 0; Redraw(); },
                tab, 4, .906f, .233f, marked: arenaFilter == tab, height: .116f);
        }
        Cell(mapSearch.Length == 0 ? T("Search", "Поиск") : mapSearch, _ =>
        {
            searchingMaps = !searchingMaps;
            // Each click switches keyboard name input on or off for the search text.
            ListenForName(searchingMaps ? Keyboard.current : null);
            Redraw();
        }, 0, 1, .77f, .31f, marked: searchingMaps, height: .094f,
            variableName: mapSearch.Length > 0);
        // Search matches a case-insensitive substring of the displayed title, so a Russian session
        // searches Russian archive names.
        return maps.Where(id => (arenaFilter == 0 || ArenaSource(id) == arenaFilter)
            && (mapSearch.Length == 0 || ArenaTitle(id).IndexOf(mapSearch,
                StringComparison.OrdinalIgnoreCase) >= 0)).ToArray();
    }

    private int ArenaRows(IReadOnlyList<string> maps, Func<string, bool> selected,
        Action<string> select, Func<string, bool> canSelect)
    {
        // Previews from the previous page are stopped before any card is redrawn.
        StopArenaPreviews();
        if (maps.Count == 0)
        {
            Caption(T("No arenas in this filter", "В этом фильтре нет арен"), .5f, .53f, .75f, .09f);
            // An empty list returns the default PageSize, since no column count was computed.
            return PageSize;
        }
        try
        {
            // The preview library is looked up only once per editor, even when Find returns null.
            if (!previewLookupDone)
            {
                previewLookupDone = true;
                arenaPreviews = ArenaPreviewLibrary.Find();
            }
            if (arenaPreviews != null)
            {
                arenaPreviews.BeginPage();
                arenaPreviews.Subscribe(OnArenaPreviewReady);
                previewSubscribed = true;
            }
        }
        catch (Exception error) { DisableArenaPreviews(error); }
        // Wide screens get four columns, for example 1920x1080 has a ratio of about 1.78. Others
        // get three. There are always two rows.
        int columns = Screen.width >= Screen.height * 1.7f ? 4 : 3;
        int perPage = columns * 2;
        // Clamps the page to the last one that has maps. With 9 maps and perPage 8, (9 - 1) / 8 =
        // 1, so at most page 1.
        offset = Math.Min(offset, (maps.Count - 1) / perPage);
        foreach ((string id, int index) in maps.Skip(offset * perPage).Take(perPage).Select((id, index) => (id, index)))
        {
            string title = ArenaTitle(id), details = ArenaCardDetails(id);
            // Centres each row. With 3 columns, index 0 gives x = .5 + (0 + .5 - 1.5) * .31 = .19
            // and index 2 gives .81. Row 0 sits at y .59 and row 1 at .335.
            float x = .5f + (index % columns + .5f - columns * .5f) * (.93f / columns);
            float y = .59f - index / columns * .255f;
            float placeholderWidth = .9f / columns;
            // An invisible placeholder cell supplies navigation, selection and disabled state, and
            // the card is laid over it.
            Cell("", _ => select(id), index % columns, columns, y,
                placeholderWidth, title, selected(id), .24f, x, !canSelect(id));
            // Cards are pooled by slot index and created only when the pool is one short, so they
            // are reused across pages.
            if (arenaCards.Count == index) arenaCards.Add(CreateArenaCard());
            ArenaCard card = arenaCards[index];
            Place(card.Surface.rectTransform, x, y, placeholderWidth, .24f);
            card.Surface.gameObject.SetActive(true);
            SetCardLabel(card.Title, title, .115f);
            SetCardLabel(card.Summary, details, .083f);
            // The card copies the hover and click handlers of the last visible navigation entry,
            // the placeholder drawn above. It then hides that entry's border and title so only the
            // card shows.
            Entry entry = navigation[visibleEntries - 1];
            CallOnHover input = entry.Border.GetComponent<CallOnHover>();
            card.Input.onHover = input.onHover;
            card.Input.onExitHover = input.onExitHover;
            card.Input.onClick = input.onClick;
            entry.Arena = card;
            entry.Border.enabled = entry.Title.enabled = false;
            ApplyTint(entry);
            // Archives waiting for a restart get preview id -1. Each entry also records whether
            // the arena is custom.
            cardLevels.Add((pendingMaps.ContainsKey(id) ? -1 : rules.MapPreviewId(id), rules.IsCustomMap(id)));
        }
        try { RefreshArenaPreview(); }
        catch (Exception error) { DisableArenaPreviews(error); }
        return perPage;
    }
}
