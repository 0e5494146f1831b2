/*
 * Rebuilds the game's main menu once, before MainMenu.Start runs. A Harmony prefix attaches
 * MainMenuBranding, whose Arrange stretches the menu root, adds a logo with a version label,
 * re-anchors the stock buttons, creates extra ones and replaces the menu's configured item list
 * with the new navigation order. After that, LateUpdate calls Layout every frame, which does work
 * only when the root size or the game language changes. A second patch hides the stock corner
 * version text in that scene, and Dispose removes both patches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BoplReborn.Abilities;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BoplReborn.Core;

internal sealed class MainMenuBranding : MonoBehaviour
{
    /// <summary>
    /// One entry per wired button, in navigation order: the border rect to size, its label, the
    /// fraction of root width and height it may fill, the reference art size whose aspect ratio is
    /// kept, its colour group, and its English and Russian labels.
    /// </summary>
    private readonly List<(RectTransform Rect, TextMeshProUGUI Text, Vector2 Root, Vector2 Art, Group Group, string En, string Ru)> buttons =
        new List<(RectTransform, TextMeshProUGUI, Vector2, Vector2, Group, string, string)>();
    private RectTransform root;
    private MainMenu menu;
    private Texture2D texture;
    private Sprite sprite;
    private Texture2D infoTexture;
    private Sprite infoSprite;
    private Texture2D infoFrameTexture;
    private Sprite infoFrame;
    private RectTransform logoRect;
    private RectTransform versionRect;
    private GameObject branding;
    /// <summary>
    /// Root size at the last Layout pass; it starts at zero, so the first pass with a laid-out root
    /// counts as a size change.
    /// </summary>
    private Vector2 measured;
    /// <summary>
    /// Starts at a value no real language has, so the first Layout always writes the button labels.
    /// </summary>
    private Language language = (Language)(-1);
    /// <summary>
    /// Call once, before the menu's Start, with the menu's own configured item list; the list is
    /// rewritten in place so that navigation index i matches buttons[i].
    /// </summary>
    internal void Arrange(MainMenu owner, List<GameObject> configured)
    {
        menu = owner;
        root = (RectTransform)owner.transform;
        // ToDictionary throws on duplicate item names, and the lookups below throw if Play or
        // another named item is absent.
        Dictionary<string, GameObject> original = configured.ToDictionary(item => item.name, StringComparer.Ordinal);
        Image template = original["Play"].GetComponentInChildren<SelectionBorder>(true).GetComponent<Image>();
        TextMeshProUGUI nativeText = original["Play"].GetComponentInChildren<TextMeshProUGUI>(true);
        // Binds the menu's non-public Select(int) to this instance, so hovering a button can
        // select it by index.
        Action<int> select = (Action<int>)AccessTools.DeclaredMethod(typeof(MainMenu), "Select").CreateDelegate(typeof(Action<int>), owner);
        // Visual size of the stock border art; only its aspect ratio matters, because Layout
        // rescales it to fit each button's share of the root.
        Vector2 art = Vector2.Scale(template.rectTransform.sizeDelta, template.rectTransform.localScale);

        // Stretching the root over its parent makes root.rect.size the full area that Layout
        // divides into shares.
        root.anchorMin = Vector2.zero;
        root.anchorMax = Vector2.one;
        root.pivot = new Vector2(.5f, .5f);
        root.offsetMin = root.offsetMax = Vector2.zero;
        root.localScale = Vector3.one;
        CreateLogo(nativeText);

        // Collects items in the order Wire sees them; it becomes the new configured list.
        List<GameObject> order = new List<GameObject>();
        void Original(string name, Group group, float x, float y, float w, float h, string en, string ru)
        {
            GameObject item = original[name];
            SelectionBorder frame = item.GetComponentInChildren<SelectionBorder>(true);
            TextMeshProUGUI text = item.GetComponentInChildren<TextMeshProUGUI>(true);
            if (name == "LanguageSelector") item.transform.Find("globe")?.gameObject.SetActive(false);
            Wire(item, frame, text, group, x, y, w, h, en, ru);
        }
        void New(string en,
                 string ru,
                 Group group,
                 float x,
                 float y,
                 float w,
                 float h,
                 Action click)
        {
            // The button is built inactive and activated only after wiring, so added components do
            // not run Awake or OnEnable on a half-built button.
            GameObject item = new GameObject(en, typeof(RectTransform));
            item.SetActive(false);
            item.transform.SetParent(root, false);
            HomeMenuAction action = item.AddComponent<HomeMenuAction>();
            action.Bind(menu, click);
            SelectionBorder frame = Instantiate(template.GetComponent<SelectionBorder>(), item.transform, false);
            TextMeshProUGUI text = Instantiate(nativeText, item.transform, false);
            CallOnHover hover = item.AddComponent<CallOnHover>();
            hover.onHover = new UnityEngine.Events.UnityEvent();
            hover.onExitHover = new UnityEngine.Events.UnityEvent();
            hover.onClick = new UnityEngine.Events.UnityEvent();
            hover.onClick.AddListener(action.Activate);
            Wire(item, frame, text, group, x, y, w, h, en, ru);
            // Only the Info button gets embedded art: a custom frame if it decodes, and a document
            // image that hides the text label when available. If a resource is missing, the stock
            // frame or the text stays.
            if (group == Group.Info)
            {
                infoFrame = DecodeArt("Reborn.InfoFrame.png", out infoFrameTexture);
                if (infoFrame != null) frame.GetComponent<Image>().sprite = infoFrame;
                infoSprite = DecodeArt("Reborn.Info.png", out infoTexture);
                if (infoSprite != null)
                {
                    text.enabled = false;
                    Image document = Slot(frame.transform, "Document", new Vector2(.2f, .13f), new Vector2(.8f, .87f)).gameObject.AddComponent<Image>();
                    document.sprite = infoSprite;
                    document.preserveAspect = true;
                    document.raycastTarget = false;
                }
            }
            item.SetActive(true);
        }
        void ConfigureMenu(int page)
        {
            LobbyRulesEditor.OpenFromMainMenu(menu, root, template, nativeText, page);
        }
        void Information()
        {
            MainMenuInformation.Open(menu, root, template, nativeText);
        }

        // Arguments are the anchor point as fractions of the root, then the width and height
        // share. For example, Play is centred 70.5% across and 88.9% up, and may use 28.9% by 9.4%
        // of the root.
        Original("Play", Group.Play, .705f, .889f, .289f, .094f, "Local game", "Локальная игра");
        Original("Online", Group.Play, .705f, .785f, .289f, .094f, "Online", "Онлайн");
        // Deactivated and never wired, so it drops out of the rebuilt navigation list.
        original["invite friend"].SetActive(false);
        Original("Settings", Group.Tools, .705f, .663f, .289f, .068f, "Game settings", "Настройки игры");
        // The four tool buttons exist only when LocalMatchRules reports itself installed;
        // positions are absolute, so the Language button keeps its place either way.
        bool addMenus = LocalMatchRules.Instance?.Installed ?? false;
        if (addMenus)
        {
            New("Mod settings", "Настройки мода", Group.Tools, .705f, .587f, .289f, .068f, () => ConfigureMenu(8));
            New("Maps", "Карты", Group.Tools, .705f, .511f, .289f, .068f, () => ConfigureMenu(3));
            New("Get maps", "Загрузить карты", Group.Tools, .705f, .435f, .289f, .068f, () => ConfigureMenu(9));
            New("Create a map", "Создать карту", Group.Tools, .705f, .359f, .289f, .068f, () => Application.OpenURL("https://map-maker.abstractmelon.net/map-creator"));
        }
        Original("LanguageSelector", Group.Tools, .705f, .283f, .289f, .068f, "Language", "Язык");
        Original("Tutorial", Group.Extras, .631f, .182f, .139f, .058f, "Tutorial", "Обучение");
        Original("Credits", Group.Extras, .779f, .182f, .139f, .058f, "Credits", "Авторы");
        New("Community", "Сообщество", Group.Extras, .631f, .112f, .139f, .058f, () => Application.OpenURL("https://discord.gg/INVITE_CODE"));
        Original("Exit", Group.Extras, .779f, .112f, .139f, .058f, "Exit", "Выход");
        New("Info", "Инфо", Group.Info, .930f, .109f, .067f, .077f, Information);
        Transform discord = root.parent.Find("discord-link");
        if (discord != null) discord.gameObject.SetActive(false);
        // Replacing the contents in place keeps the menu's own reference, so Start sees only the
        // wired items, in wired order.
        configured.Clear();
        configured.AddRange(order);
        // Forces a canvas rebuild so root.rect reflects the new anchors before the first Layout.
        Canvas.ForceUpdateCanvases();
        Layout();
        // Anchors the item at the single point (x, y) with zero size, so Layout alone decides the
        // border size; the border and label are centred inside it.
        void Wire(GameObject item, SelectionBorder frame, TextMeshProUGUI text, Group group, float x, float y, float width, float height, string en, string ru)
        {
            RectTransform rect = (RectTransform)item.transform;
            rect.anchorMax = rect.anchorMin = new Vector2(x, y);
            rect.pivot = new Vector2(.5f, .5f);
            rect.localScale = Vector3.one;
            rect.anchoredPosition = rect.sizeDelta = Vector2.zero;

            Image border = frame.GetComponent<Image>();
            Center(border.rectTransform);
            border.raycastTarget = true;
            Center(text.rectTransform);
            text.gameObject.SetActive(true);
            text.raycastTarget = false;
            text.alignment = TextAlignmentOptions.Center;
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Truncate;
            text.enableAutoSizing = true;
            text.margin = Vector4.zero;
            // Disabling the game's LocalizedText keeps it from overwriting the English or Russian
            // text that Layout assigns.
            if (en.Length != 0 && text.TryGetComponent(out LocalizedText localized)) localized.enabled = false;

            RebornTypography.Apply(text);
            Tint(frame, text, group);

            // index is this item's position in the rebuilt list, so hovering selects the matching
            // entry; hover is ignored while the menu is disabled.
            int index = order.Count;
            CallOnHover hover = item.GetComponent<CallOnHover>();
            hover.onHover = new UnityEngine.Events.UnityEvent();
            hover.onHover.AddListener(() => { if (menu.IsEnabled) select(index); });
            // Info buttons get a unit art size, so Layout makes them square, using the smaller of
            // their available width and height.
            buttons.Add((border.rectTransform, text, new Vector2(width, height), group == Group.Info ? Vector2.one : art, group, en, ru));
            order.Add(item);
        }
    }

    /// <summary>
    /// menu stays null until Arrange runs, so nothing is laid out before then.
    /// </summary>
    private void LateUpdate()
    {
        if (menu == null)
        {
            return;
        }
        Layout();
        // The logo group follows the menu's enabled state and is hidden whenever the menu is
        // disabled.
        if (branding != null && branding.activeSelf != menu.IsEnabled)
        {
            branding.SetActive(menu.IsEnabled);
        }
    }

    private enum Group { Play, Tools, Extras, Info }

    private static void Tint(SelectionBorder frame, TextMeshProUGUI text, Group group)
    {
        // Normal border, hover border and label colours for each group; any group not listed, here
        // Info, takes the last set.
        var (normal, hover, foreground) = group switch
        {
            Group.Play => (new Color32(38, 190, 165, 255), new Color32(106, 229, 199, 255), new Color32(12, 81, 79, 255)),
            Group.Tools => (new Color32(255, 198, 54, 255), new Color32(255, 228, 126, 255), new Color32(92, 57, 10, 255)),
            Group.Extras => (new Color32(231, 79, 145, 255), new Color32(255, 152, 195, 255), new Color32(93, 25, 67, 255)),
            _ => (new Color32(176, 104, 222, 255), new Color32(215, 163, 248, 255), new Color32(68, 27, 103, 255)),
        };
        // Writes non-public SelectionBorder fields by name; a field that does not exist is skipped
        // silently.
        void Set(string field, object value)
        {
            AccessTools.DeclaredField(typeof(SelectionBorder), field)?.SetValue(frame, value);
        }
        Set("UnSelectedBorderColor", (Color)normal);
        Set("SelectedBorderColor", (Color)hover);
        Set("UnselectedTextColor", (Color)foreground);
        Set("SelectedTextColor", (Color)foreground);
        Set("texts", new[] { text });
        Set("ButtonsWithTextColors", Array.Empty<Button>());
        frame.GetComponent<Image>().color = normal;
        text.color = foreground;
    }

    internal static void Center(RectTransform rect)
    {
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(.5f, .5f);
        rect.anchoredPosition = Vector2.zero;
        rect.localScale = Vector3.one;
        rect.localRotation = Quaternion.identity;
    }

    /// <summary>
    /// Creates a child whose anchors are fractions of the parent and whose offsets are zero, so it
    /// exactly fills the anchored region.
    /// </summary>
    internal static RectTransform Slot(Transform parent, string name, Vector2 lower, Vector2 upper)
    {
        RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = lower;
        rect.anchorMax = upper;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        return rect;
    }

    private void CreateLogo(TextMeshProUGUI source)
    {
        sprite = DecodeArt("Reborn.MainLogo.png", out texture);
        // Without the embedded logo nothing is created: branding, logoRect and versionRect stay
        // null, and Layout skips logo sizing.
        if (sprite == null) return;
        const float centerX = .255f;
        const float centerY = .541f;
        // A zero-size header anchored at one point; SetAsFirstSibling draws it behind the buttons.
        RectTransform header = Slot(root, "Bopl Battle Reborn", new Vector2(centerX, centerY), new Vector2(centerX, centerY));
        header.SetAsFirstSibling();
        branding = header.gameObject;
        Image image = Slot(header, "Approved Reborn logo", new Vector2(.5f, .5f), new Vector2(.5f, .5f)).gameObject.AddComponent<Image>();
        image.sprite = sprite;
        image.preserveAspect = true;
        image.raycastTarget = false;
        logoRect = image.rectTransform;

        TextMeshProUGUI version = Instantiate(source, header, false);
        if (version.TryGetComponent(out LocalizedText localized)) localized.enabled = false;
        versionRect = version.rectTransform;
        Center(versionRect);
        version.alignment = TextAlignmentOptions.Center;
        version.color = new Color32(11, 71, 114, 255);
        version.enableAutoSizing = true;
        version.enableWordWrapping = false;
        version.fontSizeMin = 18;
        version.fontSizeMax = 48;
        version.raycastTarget = false;
        RebornTypography.Apply(version);
        version.text = RebornPlugin.IsPublicBeta
            ? "Bopl Reborn " + RebornPlugin.FullVersion + "\nBopl Battle 2.5.1"
            : RebornPlugin.FullVersion + "  /  Bopl Battle 2.5.1";
    }

    /// <summary>
    /// Returns null when the resource is missing or fails to decode. On a decode failure the
    /// texture is still passed out through image, so OnDestroy can destroy it.
    /// </summary>
    private static Sprite DecodeArt(string name, out Texture2D image)
    {
        image = null;
        using Stream source = typeof(MainMenuBranding).Assembly.GetManifestResourceStream(name);
        if (source == null) return null;
        using MemoryStream buffer = new MemoryStream();
        source.CopyTo(buffer);
        // The 2x2 size is only a start; LoadImage resizes the texture to the image, and passing
        // true discards the CPU-side copy afterwards.
        image = new Texture2D(2, 2, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
        if (!ImageConversion.LoadImage(image, buffer.ToArray(), true)) return null;
        return Sprite.Create(image, new Rect(0, 0, image.width, image.height), new Vector2(.5f, .5f));
    }

    /// <summary>
    /// Returns early unless the root size or the language differs from the last pass, so the
    /// per-frame calls from LateUpdate are cheap.
    /// </summary>
    private void Layout()
    {
        Vector2 size = root.rect.size;
        Language current = Settings.Get().Language;
        bool sizeChanged = size != measured;
        bool languageChanged = current != language;
        if (!sizeChanged && !languageChanged) return;
        language = current;
        measured = size;
        // Logo width is the smaller of 24% of root width and the width that 40% of root height
        // allows at the sprite's aspect. For example, 1920x1080 with a 2:1 sprite gives min(460.8,
        // 864) = 460.8 by 230.4, and the version label sits below it.
        if (sizeChanged && logoRect != null && versionRect != null && sprite != null)
        {
            float ratio = sprite.rect.width / sprite.rect.height;
            float width = Mathf.Min(size.x * .24f, size.y * .4f * ratio);
            float height = width / ratio;
            logoRect.sizeDelta = new Vector2(width, height);
            bool beta = RebornPlugin.IsPublicBeta;
            versionRect.sizeDelta = new Vector2(width * (beta ? 1.38f : 1.12f), size.y * (beta ? .085f : .053f));
            versionRect.anchoredPosition = new Vector2(0, -height * .5f - size.y * (beta ? .05f : .023f));
        }
        // Each border is its art scaled to fit its share. For example, a 1920x1080 root, share
        // (.289, .094) and art 400x100 give available 554.9x101.5, scale min(1.39, 1.02) = 1.02
        // and a size of 406x101.5; the label box is 89% by 79% of that.
        foreach (var (rect, text, share, art, _, en, ru) in buttons)
        {
            // Labels change only when the language changes; any language other than RU shows
            // English.
            if (languageChanged && en.Length != 0) text.text = language == Language.RU ? ru : en;
            Vector2 available = Vector2.Scale(size, share);
            float scale = Mathf.Min(available.x / art.x, available.y / art.y);
            Vector2 target = art * scale;
            rect.sizeDelta = target;
            text.rectTransform.sizeDelta = Vector2.Scale(target, new Vector2(.89f, .79f));
            RebornTypography.FitControl(text, target.y * .42f, target.y * .25f, allowWrap: true);
        }
        // After fitting, every button in a colour group takes the smallest font size any of them
        // reached, so labels within a group match.
        foreach (IGrouping<Group, (RectTransform Rect, TextMeshProUGUI Text, Vector2 Root, Vector2 Art, Group Group, string En, string Ru)> family in buttons.GroupBy(item => item.Group))
        {
            float point = family.Min(item => item.Text.fontSize);
            foreach (var item in family) item.Text.fontSize = point;
        }
    }

    private void OnDestroy()
    {
        if (sprite != null) Destroy(sprite);
        if (texture != null) Destroy(texture);
        if (infoSprite != null) Destroy(infoSprite);
        if (infoTexture != null) Destroy(infoTexture);
        if (infoFrame != null) Destroy(infoFrame);
        if (infoFrameTexture != null) Destroy(infoFrameTexture);
    }
}

/// <summary>
/// Owns the Harmony patches for the main menu; Install applies them and Dispose removes every patch
/// made under this Harmony id.
/// </summary>
internal sealed class MainMenuBuildLabel : IDisposable
{
    private readonly Harmony harmony = new Harmony("boplreborn.main-menu");

    internal void Install()
    {
        // Throws TypeLoadException if the game has no type named printText, before any patch is
        // applied.
        Type label = AccessTools.TypeByName("printText") ?? throw new TypeLoadException("printText");
        harmony.Patch(AccessTools.DeclaredMethod(label, "Awake"), postfix: new HarmonyMethod(typeof(MainMenuBuildLabel), nameof(HideCornerVersion)));
        harmony.Patch(AccessTools.DeclaredMethod(typeof(MainMenu), "Start"), prefix: new HarmonyMethod(typeof(MainMenuBuildLabel), nameof(ArrangeHome)));
    }

    private static void HideCornerVersion(Component __instance)
    {
        // Only labels in the MainMenu scene are hidden; the text component is disabled, not
        // removed.
        if (__instance.gameObject.scene.name == "MainMenu" && __instance.TryGetComponent(out TextMeshProUGUI text))
            text.enabled = false;
    }

    /// <summary>
    /// Harmony fills ___ConfiguredMenuItems from the menu's private ConfiguredMenuItems field. As a
    /// prefix this runs before Start, and only for the object named mainMenu_leaveACTIVE in the
    /// MainMenu scene.
    /// </summary>
    private static void ArrangeHome(MainMenu __instance, List<GameObject> ___ConfiguredMenuItems)
    {
        if (__instance.name != "mainMenu_leaveACTIVE" || __instance.gameObject.scene.name != "MainMenu") return;
        __instance.gameObject.AddComponent<MainMenuBranding>().Arrange(__instance, ___ConfiguredMenuItems);
    }

    public void Dispose() => harmony.UnpatchSelf();
}
