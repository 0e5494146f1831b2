/*
 * Builds a full-screen information overlay over the main menu with two pages: a changelog parsed
 * from an embedded markdown resource, and an about page with statistic cells, mode notes, an
 * ability list and credit rows. Open attaches the component to the root canvas and disables the
 * owner menu. Create then builds the card, the three permanent controls and a scroll view, and
 * calls Rebuild, which fills fresh scroll content for the current tab. The buttons list always
 * starts with the three permanent controls, and the current page's website controls are appended
 * after them. Menu input drives scrolling and focus; Close destroys the overlay and re-enables the
 * menu, and OnDestroy unhooks input and frees the textures and sprites loaded here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BoplReborn.Abilities;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace BoplReborn.Core;

internal sealed class MainMenuInformation : MonoBehaviour {
    /// <summary>
    /// The first three entries of buttons are Changelog, About and Back, in that order. Their
    /// indices double as positions indices, and the first two as tab numbers. Rebuild keeps these
    /// three entries and Navigate scrolls only for entries after them.
    /// </summary>
    private const int PermanentButtons = 3;
    private static readonly Color32 Ink = new(18, 68, 106, 255);
    private static readonly Color32 LightBlue = new(187, 226, 245, 255);
    private static readonly Color32 Paper = new(225, 245, 254, 255);
    /// <summary>
    /// Centre points, as fractions of the panel, for the three permanent controls, indexed by the
    /// index passed to FixedControl.
    /// </summary>
    private static readonly Vector2[] positions = { new(.275f,.855f), new(.725f,.855f), new(.5f,.055f) };
    /// <summary>
    /// A button's position in this list is the focus index used by hover, Click, Navigate and
    /// RefreshFocus.
    /// </summary>
    private readonly List<(Image image, TextMeshProUGUI label, Action action)> buttons = new();
    /// <summary>
    /// Every texture and sprite made by LoadTexture, LoadPanel and LoadStats lands here so
    /// OnDestroy can destroy it.
    /// </summary>
    private readonly List<Sprite> ownedSprites = new(); private readonly List<Texture2D> ownedTextures = new();
    /// <summary>
    /// Six icons cut from one strip, one per statistic cell on the about page, filled lazily by
    /// LoadStats.
    /// </summary>
    private readonly Sprite[] stats = new Sprite[6];
    private MainMenu owner; private RectTransform root, panel, content; private InformationScroll scroll; private TextMeshProUGUI nativeText;
    private Sprite buttonArt, panelArt; private InputAction move, accept, cancel;
    /// <summary>
    /// tab is 0 for the changelog and 1 for about. entered is the frame the overlay was made; input
    /// on that frame is ignored so the press that opened it does nothing here. measured is the root
    /// size of the last layout, and unit is the pixel scale used by Units.
    /// </summary>
    private int tab, focus, entered; private bool closed; private Vector2 measured; private float unit;
    private AbilityScope abilityArt;

    /// <summary>
    /// Does nothing while the owner menu is disabled. The slot is stretched over the whole root
    /// canvas and moved to the last sibling so it draws above the other menu content.
    /// </summary>
    internal static void Open(MainMenu owner, RectTransform root, Image art, TextMeshProUGUI nativeText) {
        if (!owner.IsEnabled) return;
        var rootCanvas = root.GetComponentInParent<Canvas>().rootCanvas.transform;
        var slot = MainMenuBranding.Slot(rootCanvas, "Reborn information", Vector2.zero, Vector2.one);
        slot.SetAsLastSibling(); slot.gameObject.AddComponent<MainMenuInformation>().Create(owner, slot, art, nativeText);
        owner.DisableAll(); AudioManager.Get()?.Play("menuWhoosh1");
    }

    /// <summary>
    /// Order matters here. The panel is measured before any label so unit is known. The permanent
    /// controls are added as 0, 1, 2 so their list indices match tabs and positions. Rebuild needs
    /// scroll and its viewport in place, and input is hooked last. scroll is still null during the
    /// first LayoutPanel, so WheelStep is set separately below.
    /// </summary>
    private void Create(MainMenu menu, RectTransform rect, Image art, TextMeshProUGUI source) {
        owner = menu; root = rect; nativeText = source; buttonArt = art.sprite; entered = Time.frameCount;
        root.gameObject.AddComponent<Image>().color = new Color32(19, 65, 115, 136);
        panelArt = LoadPanel();
        // Created with zero size; LayoutPanel gives it its real sizeDelta.
        panel = Slot(root, "Information card", Vector2.one * .5f, new Vector2(0, 0));
        panel.gameObject.AddComponent<Image>().color = LightBlue;
        PaintCard(panel.GetComponent<Image>(), LightBlue);
        // Forces a canvas update so root.rect reports the current canvas size before LayoutPanel
        // measures it.
        Canvas.ForceUpdateCanvases();
        LayoutPanel();
        FixedLabel(Slot(panel, "Title", new Vector2(.5f, .946f), new Vector2(.88f, .062f)), "BOPL REBORN", 34, TextAlignmentOptions.MidlineLeft);
        FixedControl(T("Changelog","История обновлений"), 0, .43f, .085f, () => Switch(0));
        FixedControl(T("About","О модификации"), 1, .43f, .085f, () => Switch(1));
        FixedControl(T("Back","Назад"), 2, .27f, .075f, Close);
        var scrollable = Slot(panel, "Scrollable information", new Vector2(.5f,.458f), new Vector2(.939f,.697f));
        PaintCard(scrollable.gameObject.AddComponent<Image>(), Paper);
        scroll = scrollable.gameObject.AddComponent<InformationScroll>();
        scroll.horizontal = false; scroll.vertical = true; scroll.movementType = ScrollRect.MovementType.Clamped; scroll.inertia = true; scroll.decelerationRate = .09f; scroll.WheelStep = 30 * unit;
        // The viewport is inset inside the paper card, and RectMask2D clips the scrolled content
        // to it.
        var viewport = MainMenuBranding.Slot(scrollable, "Clipped content", new Vector2(.028f,.032f), new Vector2(.936f,.969f));
        viewport.gameObject.AddComponent<RectMask2D>();
        var track = MainMenuBranding.Slot(scrollable, "Scroll track", new Vector2(.952f,.037f), new Vector2(.983f,.963f));
        PaintCard(track.gameObject.AddComponent<Image>(), new Color32(183,220,240,255));
        var scrollbar = track.gameObject.AddComponent<Scrollbar>(); scrollbar.direction = Scrollbar.Direction.BottomToTop;
        // The handle is a Thumb filling a Slider inset within the track, so the handle keeps a
        // small margin from the track edges.
        var handle = MainMenuBranding.Slot(MainMenuBranding.Slot(track, "Slider", new Vector2(.15f,.025f), new Vector2(.85f,.975f)), "Thumb", Vector2.zero, Vector2.one);
        var handleImage = handle.gameObject.AddComponent<Image>(); PaintCard(handleImage, new Color32(88,166,218,255));
        scrollbar.handleRect = handle; scrollbar.targetGraphic = handleImage;
        scroll.viewport = viewport; scroll.verticalScrollbar = scrollbar;
        Rebuild();
        // These handlers stay subscribed until OnDestroy removes them.
        var map = MenuInputHandler.Instance.MenuMap; move = map.Move0; accept = map.Accept; cancel = map.Back;
        move.performed += Navigate; accept.performed += Submit; cancel.performed += Cancel;
    }

    private void LayoutPanel() {
        // Height is 89% of the root. Width is the smaller of 84% of root width and 81% of that
        // height. Example: 1920x1080 gives height 961.2 and width min(1612.8, 778.6) = 778.6. unit
        // is root height over 1080 but never below 1, so a 2160-tall root doubles sizes and a
        // 720-tall root keeps design sizes.
        measured = root.rect.size; float height = measured.y * .89f;
        panel.sizeDelta = new Vector2(Mathf.Min(measured.x * .84f, height * .81f), height);
        unit = Mathf.Max(1, measured.y / 1080f);
        if (scroll != null) scroll.WheelStep = 30 * unit;
    }

    private void LateUpdate() {
        // Relayout runs only when the root size changes. The normalized scroll position is saved
        // and restored around the forced rebuild so the reader keeps their place, then button
        // labels are refitted.
        if (root.rect.size == measured) return;
        float position = scroll.verticalNormalizedPosition; LayoutPanel(); LayoutRebuilder.ForceRebuildLayoutImmediate(content);
        scroll.verticalNormalizedPosition = position; FitControls();
    }

    private void Rebuild() {
        // Destroy is deferred to the end of the frame, so the old content is deactivated first to
        // keep it out of this frame's layout and view.
        if (content != null) { content.gameObject.SetActive(false); Destroy(content.gameObject); }
        // Website controls from the previous page belonged to the destroyed content, so only the
        // permanent entries remain.
        if (buttons.Count > PermanentButtons) buttons.RemoveRange(PermanentButtons, buttons.Count - PermanentButtons);
        // Frees icons that the previous about page loaded through this scope.
        abilityArt?.Release(); abilityArt = null;
        // Content is anchored to the top edge of the viewport and stretched across it. The top
        // pivot makes the ContentSizeFitter's preferred height grow downward.
        content = MainMenuBranding.Slot(scroll.viewport, "Information content", new Vector2(0,1), Vector2.one);
        content.pivot = new Vector2(.5f,1);
        var layout = content.gameObject.AddComponent<VerticalLayoutGroup>(); layout.padding = new RectOffset(0,0,0,Units(12));
        layout.spacing = Units(9); layout.childControlWidth = layout.childControlHeight = true;
        layout.childForceExpandWidth = true; layout.childForceExpandHeight = false;
        content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        scroll.content = content;
        if (tab == 0) WriteChangelog(); else WriteAbout();
        // Layout is forced so the content height is final before FitControls runs and before the
        // scroll is set to 1, the top.
        Canvas.ForceUpdateCanvases(); LayoutRebuilder.ForceRebuildLayoutImmediate(content);
        FitControls();
        scroll.CancelWheel(); scroll.verticalNormalizedPosition = 1; RefreshFocus();
    }

    /// <summary>
    /// "## " lines start a version, and "- " lines are notes under it; notes before the first
    /// heading are skipped. A note beginning "Dev.N " goes to group "version-dev.N". A new group
    /// starts whenever the group name differs from the previous note's group. Example: "## 0.12.0"
    /// then "- Dev.3 Fixed a bug." lands in "0.12.0-dev.3".
    /// </summary>
    private void WriteChangelog() {
        using var stream = typeof(MainMenuInformation).Assembly.GetManifestResourceStream("Reborn.Changelog.md");
        // Without the resource the changelog page stays empty.
        if (stream == null) return;
        using var reader = new StreamReader(stream);
        var groups = new List<(string version, List<string> notes)>();
        string current = "";
        while (reader.ReadLine() is { } line) {
            if (line.StartsWith("## ", StringComparison.Ordinal)) current = line.Substring(3).Trim();
            else if (line.StartsWith("- ", StringComparison.Ordinal) && current.Length > 0) {
                string text = line.Substring(2);
                var developmentMatch = Regex.Match(text, @"^Dev\.(\d+)\s");
                string group = developmentMatch.Success ? current + "-dev." + developmentMatch.Groups[1].Value : current;
                if (groups.Count == 0 || groups[^1].version != group) groups.Add((group, new List<string>()));
                int marker = text.IndexOf("<!-- en: ", StringComparison.Ordinal); bool english = marker >= 0;
                if (!english) marker = text.IndexOf("<!-- ru: ", StringComparison.Ordinal);
                // A note may carry a translation as "<!-- en: ... -->" or "<!-- ru: ... -->" at
                // its very end. When the setting matches the marker's language, the comment body
                // is kept: marker + 9 skips the 9-character marker, and the length drops it plus
                // the 3-character "-->". Otherwise the text before the marker is kept. Example: "A
                // <!-- en: B -->" has marker 2 and length 16, so Substring(11, 2) gives "B ",
                // trimmed to "B".
                if (marker >= 0 && text.EndsWith("-->", StringComparison.Ordinal))
                    text = (Settings.Get().Language == Language.EN) == english
                        ? text.Substring(marker + 9, text.Length - marker - 12).Trim()
                        : text.Substring(0, marker).TrimEnd();
                // Removes the "Dev.N " prefix by the regex match length, only if the kept text
                // still starts with it. Example: "Dev.3 Fixed x" has match length 6, leaving
                // "Fixed x".
                if (developmentMatch.Success && text.StartsWith("Dev.", StringComparison.Ordinal)) text = text.Substring(developmentMatch.Length);
                // Backticks are dropped, and the note is split into sentences wherever whitespace
                // follows a period and precedes an uppercase letter. Example: "Fixed A. Added B."
                // becomes "Fixed A." and "Added B.".
                groups[^1].notes.AddRange(Regex.Split(text.Replace("`", ""), @"(?<=\.)\s+(?=[\p{Lu}])"));
            }
        }
        foreach (var group in groups) {
            string version = group.version, fullVersion = RebornPlugin.FullVersion;
            // A group is current if it equals the full version, or it is "0.12.0" in a public
            // beta, or it is the dev counterpart of a release build. Example: full version
            // "0.12.0-release.4" marks group "0.12.0-dev.4".
            bool isCurrent = version == fullVersion || (RebornPlugin.IsPublicBeta && version == "0.12.0") || (fullVersion.StartsWith("0.12.0-release.", StringComparison.Ordinal) && version == fullVersion.Replace("-release.", "-dev."));
            // In a public beta the current group is headed with the full version rather than the
            // group name.
            Heading(content, isCurrent && RebornPlugin.IsPublicBeta ? fullVersion : version);
            Text(content, isCurrent ? "2026-12-05" : T("Build date unavailable","Дата сборки не указана"), 13);
            // Empty sentences and sentences containing any of the listed substrings are left out
            // of every section.
            var notes = group.notes.Where(note => note.Length > 0 && !note.Contains("SHA256") && !note.Contains("AF_UNIX") && !note.Contains("EPERM") && !note.Contains("/home/") && !note.Contains(".dll")).ToList();
            // Writes the label only when at least one entry exists, then each entry with a "- "
            // prefix.
            void Notes(string label, IEnumerable<string> source) {
                string[] entries = source.ToArray();
                if (entries.Length == 0) return;
                Text(content, label, 17);
                foreach (string note in entries) Text(content, "- " + note, 16);
            }
            Notes(T("Changes","Нововведения"), notes.Where(note => NoteKind(note) == 0));
            Notes(T("Fixes","Исправления"), notes.Where(note => NoteKind(note) == 1));
            Notes(T("Performance","Оптимизация"), notes.Where(note => NoteKind(note) == 2));
            Divider();
        }
    }

    /// <summary>
    /// Matching is case-insensitive on substrings. Performance words are tested first, so "Fix
    /// memory leak" is kind 2, not 1. A note matching neither list is kind 0.
    /// </summary>
    private static int NoteKind(string note) {
        if (Regex.IsMatch(note, "оптимиз|кеш|аллокац|performance|optim|memory|thumbnail limit", RegexOptions.IgnoreCase)) return 2;
        return Regex.IsMatch(note, "исправ|устран|ошиб|регресс|fix|regression|correct", RegexOptions.IgnoreCase) ? 1 : 0;
    }

    private void WriteAbout() {
        // Converts milliseconds to seconds with at most two decimals in the current culture.
        // Example: 1500 gives "1.5 s" under a culture that uses a dot, and 2000 gives "2 s".
        string Seconds(int milliseconds) => ((decimal)milliseconds / 1000).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) + T(" s", " с");
        Heading(content, T("Welcome to Bopl Reborn","Знакомьтесь: Bopl Reborn"));
        if (RebornPlugin.IsPublicBeta) Text(content, "Bopl Reborn " + RebornPlugin.FullVersion, 16);
        Text(content, T("New ways to play Bopl Battle, with match rules and local practice tools.","Глобальное расширение Bopl Battle с новыми способностями, правилами матчей и инструментами тренировки."), 17);
        // The colour figure shown is 12 plus the number of colours this palette catalogue adds.
        int visualColours = Cosmetics.Palette.CreateLocalCatalog().Added.Count;
        int arenas = 0;
        using (var stream = typeof(MainMenuInformation).Assembly.GetManifestResourceStream("Reborn.ArenaCatalog.tsv")) {
            // Counts lines of the embedded arena table that start with the arena prefix; a missing
            // resource leaves 0.
            if (stream != null) using (var reader = new StreamReader(stream)) while (reader.ReadLine() is { } line) if (line.StartsWith("reborn.map.", StringComparison.Ordinal)) arenas++;
        }
        // The order of these six pairs matches stats and the cells below, where cell index is row
        // * 3 + column.
        var numbers = new[] {
            (CombatCatalog.Kinds.Count().ToString(), T("New abilities","Способностей")),
            (arenas.ToString(), T("Reborn arenas","Арен Reborn")),
            ((12 + visualColours).ToString(), T("Character colours","Цветов")),
            (Enum.GetValues(typeof(GameMode)).Length.ToString(), T("Game modes","Режимов")),
            ("8", T("Online players*","Игроков онлайн*")),
            (T("AI","ИИ"), T("Bots via BoplBotl","Боты BoplBotl"))
        };
        // Loads the icon strip only on the first about page of this instance; later visits reuse
        // stats.
        LoadStats();
        for (int row = 0; row < 2; row++) {
            var rowObject = Horizontal(content, "Statistics", 98);
            for (int column = 0; column < 3; column++) {
                int index = row * 3 + column;
                var cell = RowSlot(rowObject, "Statistic");
                cell.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
                PaintCard(cell.gameObject.AddComponent<Image>(), new Color32(201,233,249,255));
                // AddIcon skips a null sprite, so without the strip the cells show only figure and
                // description.
                AddIcon(Slot(cell, "Statistic icon", new Vector2(.5f, .74f), new Vector2(.33f, .39f)), stats[index]);
                FixedLabel(Slot(cell, "Figure", new Vector2(.5f,.419f), new Vector2(.9f,.28f)), numbers[index].Item1, 22, TextAlignmentOptions.Center);
                FixedLabel(Slot(cell, "Description", new Vector2(.5f,.165f), new Vector2(.94f,.24f)), numbers[index].Item2, 14, TextAlignmentOptions.Center);
            }
        }
        Text(content, T("* Experimental online support with compatible clients and BoplWithFriends.","* Экспериментальный онлайн с совместимыми клиентами и BoplWithFriends."), 13);
        Section(T("Game modes","Игровые режимы"));
        Entry("Classic","Классика",
            "Original Bopl Battle rules.","Оригинальные правила Bopl Battle.");
        Entry("Reborn","Reborn",
            "Expanded ability catalogue, map pool and match rules.","Расширенные способности, карты и правила матча.");
        Entry("Chaos","Хаос",
            "Replaces abilities at a configurable interval.","Периодически меняет способности игроков.");
        Entry("Draft","По очереди",
            "Ban and pick initial abilities in order.","Поочерёдные баны и выбор стартовых способностей.");
        Entry("Survival","Выживание",
            "The danger boundary moves as the round progresses.","Опасная граница постепенно сокращает безопасное пространство.");
        Entry("Training","Тренировка",
            "Local practice with reloads, tools and optional bots.","Локальная практика с перезапуском арен, инструментами и ботами.");
        Section(T("Reborn abilities","Способности Reborn"));
        // With no preview catalogue the section keeps its heading but lists no abilities.
        var abilityCatalog = AbilitySession.PreviewCatalog;
        if (abilityCatalog != null) {
            // The scope passed to LoadMenuIcon is released by the next Rebuild or by OnDestroy.
            abilityArt = new AbilityScope();
            foreach (CombatKind kind in CombatCatalog.Kinds) {
                var definition = abilityCatalog.Definition(kind, true);
                var balance = abilityCatalog.PreviewBalance(kind);
                var row = Horizontal(content, definition.Id, 83);
                var iconCell = RowSlot(row, "Ability icon");
                // The icon column has a fixed width, and the details column takes the rest through
                // flexibleWidth.
                var cell = iconCell.gameObject.AddComponent<LayoutElement>(); cell.minWidth = cell.preferredWidth = Units(74);
                AddIcon(Slot(iconCell, "Icon", new Vector2(.5f,.5f), new Vector2(.87f,.87f)), CombatArt.LoadMenuIcon(kind, abilityArt));
                var details = Vertical(row, "Ability text");
                details.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
                Text(details, T(definition.NameEn, definition.NameRu), 18);
                Text(details, T(definition.DescriptionEn, definition.DescriptionRu), 15);
                string statistics = T("Cooldown", "Перезарядка") + "  " + Seconds(balance.Cooldown);
                // The effect window is appended only for abilities with a positive duration.
                if (balance.Duration > 0) statistics += "  ·  " + T("Effect window", "Окно эффекта") + "  " + Seconds(balance.Duration);
                Text(details, statistics, 15);
            }
        }
        Section(T("Maps, rules and training","Карты, правила и тренировка"));
        Text(content, T("Set physics, presets and pools for local matches. Use the arena centre to preview maps, import ZIP files or open the external editor.","Настраивайте физику, пресеты и пулы локальных матчей. В центре карт можно посмотреть снимки арен, импортировать ZIP и открыть внешний редактор."), 17);
        Text(content, T("Training can replace abilities, spawn objects and reload the arena. Online room rules are controlled by the Steam lobby owner.","В тренировке можно менять способности, создавать предметы и перезапускать арену. В онлайне глобальные правила задаёт владелец комнаты Steam."), 17);
        Section(T("Credits and dependencies","Авторы и зависимости"));
        Text(content, "Bopl Reborn  /  belvabex", 17);
        if (RebornPlugin.IsPublicBeta) Text(content, T("Bopl Shift 1.6.0 by Sensew is required and supplies 20 abilities through its own package.","Обязательная зависимость Bopl Shift 1.6.0 от Sensew добавляет 20 способностей своим отдельным пакетом."), 16);
        Credit("Bopl Battle","Johan Grönvall / Zapray Games","https://store.steampowered.com/app/1686940/Bopl_Battle/");
        Credit("Map Loader","MapMakerTeam","https://thunderstore.io/c/bopl-battle/p/MapMakerTeam/Map_Loader/");
        Credit("MapPreviewGenerator","PmodTeam","https://thunderstore.io/c/bopl-battle/p/PmodTeam/MapPreviewGenerator/");
        Credit("BoplWithFriends","Deeroot","https://thunderstore.io/c/bopl-battle/p/Deeroot/BoplWithFriends/");
        Credit("BoplBotl","Shayos310","https://thunderstore.io/c/bopl-battle/p/Shayos310/BoplBotl/");
        Credit("EntwinedFixed","Jo912345","https://thunderstore.io/c/bopl-battle/p/Jo912345/EntwinedFixed/");
        Credit("FixedConfig","Jo912345","https://thunderstore.io/c/bopl-battle/p/Jo912345/FixedConfig/");
        Credit("PlatformApi","DavidLovesJellyCarWorlds","https://thunderstore.io/c/bopl-battle/p/DavidLovesJellyCarWorlds/PlatformApi/");
        Credit("BepInEx","BepInEx","https://thunderstore.io/c/bopl-battle/p/BepInEx/BepInExPack/");
        Credit("Bopl Shift","Sensew","https://thunderstore.io/c/bopl-battle/p/Sensews/Bopl_Shift/v/1.6.0/");
        Credit("MoreSongs","ReallyBadDeveloper / Jupiter V","https://thunderstore.io/c/bopl-battle/p/ReallyBadDeveloper/MoreSongs/");
        Credit("MoreTeams / FixedMoreBopl","geddesworks","https://thunderstore.io/c/bopl-battle/p/geddesworks/MoreTeams/");
    }

    /// <summary>
    /// Each section opens with a divider line before its heading.
    /// </summary>
    private void Section(string name) { Divider(); Heading(content, name); }
    private void Entry(string nameEn, string nameRu, string en, string ru)
    { Text(content, T(nameEn,nameRu), 18); Text(content, T(en,ru), 16); }
    /// <summary>
    /// Adds a row with the credit text and a Website control. The control is appended to buttons
    /// after the permanent three, so keyboard focus can reach it and Rebuild drops it.
    /// </summary>
    private void Credit(string name, string author, string uri) {
        var row = Horizontal(content, name, 40);
        // Text already attached a LayoutElement, so GetComponent finds it and lets the text take
        // the width not used by the control.
        Text(row, name + "  /  " + author, 15).GetComponent<LayoutElement>().flexibleWidth = 1;
        var source = RowSlot(row, "Source"); source.gameObject.AddComponent<LayoutElement>().preferredWidth = Units(102);
        Control(source, T("Website","Сайт"), () => Application.OpenURL(uri));
    }

    private void Divider() {
        var slot = RowSlot(content, "Section divider");
        // A thin bar at least 2 units tall. raycastTarget is off so it never catches pointer
        // events.
        slot.gameObject.AddComponent<LayoutElement>().minHeight = Units(2);
        slot.gameObject.AddComponent<Image>().color = new Color32(145,191,219,137); slot.GetComponent<Image>().raycastTarget = false;
    }
    private void Heading(Transform at, string text) => Text(at, text, 24);
    /// <summary>
    /// Wrapped, top-left text in its own row. The minimum row height is 1.36 times the font size in
    /// units. Example: size 16 at unit 1 gives Units(21.76) = 22.
    /// </summary>
    private TextMeshProUGUI Text(Transform at, string text, float size) {
        var slot = RowSlot(at, "Information text"); var label = MakeLabel(slot, text, size);
        label.enableWordWrapping = true; label.overflowMode = TextOverflowModes.Overflow; label.alignment = TextAlignmentOptions.TopLeft;
        slot.gameObject.AddComponent<LayoutElement>().minHeight = Units(size * 1.36f); return label;
    }
    /// <summary>
    /// index chooses the centre from positions, and w and h are fractions of the panel.
    /// </summary>
    private void FixedControl(string text, int index, float w, float h, Action action) {
        Control(Slot(panel, text, positions[index], new Vector2(w,h)), text, action);
    }
    /// <summary>
    /// index is captured as the list count before Add, so the hover and click listeners refer to
    /// this button's own entry. Clicks go through Click, so its frame and closed guards apply.
    /// </summary>
    private void Control(RectTransform slot, string text, Action action) {
        var image = slot.gameObject.AddComponent<Image>(); image.sprite = buttonArt; image.preserveAspect = true;
        var hover = slot.gameObject.AddComponent<CallOnHover>(); int index = buttons.Count;
        hover.onHover = new(); hover.onExitHover = new(); hover.onClick = new();
        hover.onHover.AddListener(() => { focus = index; RefreshFocus(); });
        hover.onClick.AddListener(() => Click(index));
        var label = FixedLabel(Slot(slot, "Label", new Vector2(.5f,.5f), new Vector2(.73f,.72f)), text, 19, TextAlignmentOptions.Center);
        MainMenuBranding.Center(label.rectTransform); buttons.Add((image, label, action));
    }
    /// <summary>
    /// With preserveAspect the sprite is drawn at art size times the smaller frame-to-art ratio.
    /// The label is fitted to 89% by 79% of that drawn area. Example: art 200x80 in a 300x60 frame
    /// gives scale 0.75, drawn 150x60, label 133.5x47.4. The two tab buttons then share the smaller
    /// font size so they match.
    /// </summary>
    private void FitControls() {
        foreach (var button in buttons) {
            var image = button.image; var label = button.label;
            Vector2 art = image.sprite.rect.size, frame = image.rectTransform.rect.size;
            float scale = Mathf.Min(frame.x / art.x, frame.y / art.y);
            label.rectTransform.sizeDelta = Vector2.Scale(art * scale, new Vector2(.89f,.79f));
            RebornTypography.FitControl(label, Units(23), Units(16), true, false);
        }
        float shared = Mathf.Min(buttons[0].label.fontSize, buttons[1].label.fontSize);
        buttons[0].label.fontSize = buttons[1].label.fontSize = shared;
    }
    /// <summary>
    /// Single-line, truncated text that auto-sizes between 65% and 100% of the size in units.
    /// </summary>
    private TextMeshProUGUI FixedLabel(RectTransform slot, string text, float size, TextAlignmentOptions align = TextAlignmentOptions.Center) {
        var label=MakeLabel(slot,text,size); label.alignment=align; label.enableAutoSizing=true;
        label.fontSizeMin=Units(size*.65f); label.fontSizeMax=Units(size); label.overflowMode=TextOverflowModes.Truncate; label.enableWordWrapping=false; return label;
    }
    /// <summary>
    /// Borrows font and material from the menu's own text. Rich text is off, so markup inside notes
    /// shows as written; size is scaled by Units.
    /// </summary>
    private TextMeshProUGUI MakeLabel(RectTransform slot,string text,float size) {
        var label=slot.gameObject.AddComponent<TextMeshProUGUI>(); label.font=nativeText.font; label.fontSharedMaterial=nativeText.fontSharedMaterial;
        label.fontStyle=FontStyles.Normal; label.color=Ink; label.fontSize=Units(size); label.raycastTarget=false; label.richText=false;
        RebornTypography.Apply(label, null); label.text=text; return label;
    }
    private void AddIcon(RectTransform slot, Sprite sprite) {
        if (sprite == null) return;
        var image = slot.gameObject.AddComponent<Image>();
        image.sprite = sprite; image.raycastTarget = false; image.preserveAspect = true;
    }
    private RectTransform Vertical(Transform parent, string name) {
        var slot=RowSlot(parent,name); var layout=slot.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing=Units(2); layout.childControlWidth=layout.childControlHeight=true; layout.childForceExpandWidth=true; layout.childForceExpandHeight=false; return slot;
    }
    private RectTransform Horizontal(Transform parent, string name, float minimumHeight) {
        var slot=RowSlot(parent,name); var layout=slot.gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.spacing=Units(8); layout.childControlWidth=layout.childControlHeight=true; layout.childForceExpandWidth=false; layout.childForceExpandHeight=true;
        slot.gameObject.AddComponent<LayoutElement>().minHeight=Units(minimumHeight); return slot;
    }
    /// <summary>
    /// Scales a design size by unit and rounds, never below 1. Example: unit 1.25 turns 23 into
    /// 28.75, rounded to 29.
    /// </summary>
    private int Units(float number) => Mathf.Max(1, Mathf.RoundToInt(number * unit));
    private static RectTransform RowSlot(Transform parent,string name) { var slot=new GameObject(name,typeof(RectTransform)).GetComponent<RectTransform>(); slot.SetParent(parent,false); return slot; }
    /// <summary>
    /// Turns a centre and size, both as fractions of the parent, into min and max anchors. Example:
    /// centre (.5, .946) with size (.88, .062) gives min (.06, .915) and max (.94, .977).
    /// </summary>
    private static RectTransform Slot(Transform parent,string name,Vector2 position,Vector2 size) => MainMenuBranding.Slot(parent,name,new Vector2(position.x-size.x/2,position.y-size.y/2),new Vector2(position.x+size.x/2,position.y+size.y/2));

    /// <summary>
    /// Uses sliced drawing when the card art loaded, otherwise a plain tinted image.
    /// </summary>
    private void PaintCard(Image image, Color color) {
        image.sprite = panelArt; image.color = color;
        image.type = panelArt == null ? Image.Type.Simple : Image.Type.Sliced;
        image.pixelsPerUnitMultiplier = .8f;
    }
    /// <summary>
    /// The texture joins ownedTextures before decoding, so it is destroyed even when LoadImage
    /// fails. The method returns null for a missing resource or a failed decode.
    /// </summary>
    private Texture2D LoadTexture(string name) {
        using var stream = typeof(MainMenuInformation).Assembly.GetManifestResourceStream(name);
        if (stream == null) return null;
        using var memory = new MemoryStream(); stream.CopyTo(memory);
        var texture = new Texture2D(2,2,TextureFormat.RGBA32,false) { filterMode = FilterMode.Bilinear };
        ownedTextures.Add(texture);
        return ImageConversion.LoadImage(texture, memory.ToArray(), true) ? texture : null;
    }
    private Sprite LoadPanel() {
        var texture=LoadTexture("Reborn.InfoCard.png"); if(texture==null) return null;
        // The 15-pixel border on every side is what sliced drawing keeps unstretched.
        var sprite=Sprite.Create(texture,new Rect(0,0,texture.width,texture.height),new Vector2(.5f,.5f),100,0,SpriteMeshType.FullRect,new Vector4(15,15,15,15));
        ownedSprites.Add(sprite); return sprite;
    }
    private void LoadStats() {
        if(stats[0]!=null) return;
        var texture=LoadTexture("Reborn.InfoStats.png"); if(texture==null) return;
        // The strip is cut into six equal-width columns by integer division; any leftover pixels
        // on the right are not used.
        int width=texture.width/stats.Length;
        for(int i=0;i<stats.Length;i++){ var sprite=Sprite.Create(texture,new Rect(i*width,0,width,texture.height),new Vector2(.5f,.5f)); ownedSprites.Add(sprite); stats[i]=sprite; }
    }
    /// <summary>
    /// Returns English for every language setting except RU.
    /// </summary>
    private static string T(string en,string ru)=>Settings.Get().Language!=Language.RU?en:ru;

    /// <summary>
    /// Ignored after closing and on the opening frame. A vertical tilt of at least .45 scrolls and
    /// takes priority over horizontal. Example: content 2000 tall, viewport 600, unit 1 gives range
    /// 1400 and a step of 88/1400, about 0.063.
    /// </summary>
    private void Navigate(InputAction.CallbackContext context) {
        if (closed || Time.frameCount <= entered) return;
        var vector=context.ReadValue<Vector2>();
        if (Mathf.Abs(vector.y) >= .45f) {
            scroll.CancelWheel();
            float range = Mathf.Max(1, content.rect.height - scroll.viewport.rect.height);
            scroll.verticalNormalizedPosition = Mathf.Clamp01(scroll.verticalNormalizedPosition + Mathf.Sign(vector.y) * Units(88) / range);
        } else if (Mathf.Abs(vector.x) >= .45f) {
            scroll.CancelWheel();
            // Adding Count - 1 modulo Count steps back with wraparound. Example: with 4 buttons,
            // focus 0 moved left becomes 3.
            focus = (focus + (vector.x > 0 ? 1 : buttons.Count - 1)) % buttons.Count;
            if (focus >= PermanentButtons) {
                var bounds=RectTransformUtility.CalculateRelativeRectTransformBounds(content,buttons[focus].image.rectTransform);
                float range=Mathf.Max(1,content.rect.height-scroll.viewport.rect.height);
                // bounds are in content space under a top pivot, so -max.y is the button's
                // distance from the content top. The scroll puts that top 36 units below the
                // viewport top, clamped to the valid range.
                scroll.verticalNormalizedPosition=Mathf.Clamp01(1-(-bounds.max.y-Units(36))/range);
            }
            AudioManager.Get()?.Play("navigateMenu"); RefreshFocus();
        }
    }
    /// <summary>
    /// Mouse accepts are ignored because mouse clicks already reach buttons through the hover
    /// component's onClick.
    /// </summary>
    private void Submit(InputAction.CallbackContext context) { if (!(context.control.device is Mouse)) Click(focus); }
    private void Cancel(InputAction.CallbackContext _) { if (Time.frameCount > entered) Close(); }
    /// <summary>
    /// Blocked on the opening frame and after closing, so a late event cannot run an action on a
    /// closed overlay.
    /// </summary>
    private void Click(int index) { if (Time.frameCount <= entered || closed) return; AudioManager.Get()?.Play("navigateMenu2"); buttons[index].action(); }
    /// <summary>
    /// Choosing the current tab does nothing. Otherwise focus moves to that tab's button and the
    /// content is rebuilt.
    /// </summary>
    private void Switch(int next) { if (tab == next) return; tab = focus = next; Rebuild(); }
    /// <summary>
    /// Colour priority runs from active tab, to focused button, to Back at index 2, to the default
    /// colour.
    /// </summary>
    private void RefreshFocus() { for (int i = 0; i < buttons.Count; i++) buttons[i].image.color = i == tab ? new Color32(255,211,82,255) : i == focus ? new Color32(211,160,245,255) : i == 2 ? new Color32(187,111,230,255) : new Color32(83,193,244,255); }

    /// <summary>
    /// closed is set first so repeated calls return early. The object is deactivated because
    /// Destroy waits for the end of the frame. The owner menu is re-enabled only if it still
    /// exists.
    /// </summary>
    private void Close() {
        if (closed) return;
        closed = true; gameObject.SetActive(false); Destroy(gameObject);
        if (owner != null) owner.EnableAll();
    }
    /// <summary>
    /// Removes the input handlers added in Create, releases the ability icon scope, and destroys
    /// every sprite and texture this instance loaded.
    /// </summary>
    private void OnDestroy() {
        if (move != null) move.performed -= Navigate; if (accept != null) accept.performed -= Submit; if (cancel != null) cancel.performed -= Cancel;
        abilityArt?.Release();
        foreach(var sprite in ownedSprites) Destroy(sprite); foreach(var texture in ownedTextures) Destroy(texture);
    }
}
