// Stand-in for the game's scenes, built in code: main menu, local and online lobbies, and the levels from build index 6.
using System;
using System.Collections.Generic;
using BoplFixedMath;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static partial class GameScenes
{
    static readonly string[] MenuItems = { "Play", "Online", "invite friend", "Settings", "LanguageSelector", "Tutorial", "Credits", "Exit" };
    static PlayerColors colors;

    // Menus take build indices 0-5; levels start at 6 (grass, snow, space).
    public static void Register()
    {
        SceneManager.Register("MainMenu", MainMenuScene);
        SceneManager.Register("CharacterSelect", LocalLobby);
        SceneManager.Register("ChSelect_online", OnlineLobby);
        SceneManager.Register("Tutorial", () => Menu("Tutorial"));
        SceneManager.Register("Credits", () => Menu("Credits"));
        SceneManager.Register("Replay", () => Menu("Replay"));
        SceneManager.Register("Level1", () => Level(false, false));
        SceneManager.Register("Level2", () => Level(true, false));
        SceneManager.Register("Level3", () => Level(false, true));
    }

    static Transform Node(string name, Transform parent, params Type[] components)
    {
        GameObject node = parent is RectTransform || parent == null ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
        if (parent != null) node.transform.SetParent(parent, false);
        foreach (Type type in components) node.AddComponent(type);
        return node.transform;
    }

    static T Add<T>(string name, Transform parent) where T : Component { return Node(name, parent, typeof(T)).GetComponent<T>(); }

    static TextMeshProUGUI Label(string name, Transform parent, string text)
    {
        TextMeshProUGUI label = Add<TextMeshProUGUI>(name, parent);
        label.text = text;
        label.font = font ??= Font();
        return label;
    }

    // The game's font asset: printable ASCII and Cyrillic, every glyph half an em wide.
    static TMP_FontAsset font;
    static TMP_FontAsset Font()
    {
        TMP_FontAsset asset = ScriptableObject.CreateInstance<TMP_FontAsset>();
        asset.material = new Material(Shader.Find("TextMeshPro/Distance Field"));
        asset.faceInfo = new UnityEngine.TextCore.FaceInfo { pointSize = 36, scale = 1, lineHeight = 43, ascentLine = 33, descentLine = -10, tabWidth = 72 };
        for (uint c = 32; c <= 0x4FF; c = c == 126 ? 0x400 : c + 1)
            asset.characterTable.Add(new TMP_Character(c, asset, new UnityEngine.TextCore.Glyph(c, new UnityEngine.TextCore.GlyphMetrics(18, 36, 0, 33, 18), default, 1, 0)));
        return asset;
    }

    static Sprite Art(string name)
    {
        // Every sprite is a blank 8 by 8 texture that carries only the name of the art it
        // replaces, unlike the game, whose sprites hold drawn art.
        Sprite sprite = Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }

    // The objects that live across scenes: Steam, sound, menu input, the ability catalogue and the localisation table.
    static void Persistent()
    {
        if (SteamManager.instance != null) return;
        // A new game session: no player of an earlier one is left.
        PlayerHandler.Get().PlayerList().Clear();
        GameObject steam = new GameObject("SteamManager");
        steam.SetActive(false);
        SteamManager manager = steam.AddComponent<SteamManager>();
        manager.abilityIcons = Catalogue();
        steam.AddComponent<Host>();
        steam.SetActive(true);
        UnityEngine.Object.DontDestroyOnLoad(new GameObject("AudioManager", typeof(AudioManager)));
        GameObject input = new GameObject("MenuInputHandler", typeof(MenuInputHandler));
        UnityEngine.Object.DontDestroyOnLoad(input);
        LocalizationTable table = ScriptableObject.CreateInstance<LocalizationTable>();
        table.en = MenuItems;
        table.ru = new[] { "Играть", "Онлайн", "пригласить друга", "Настройки", "Язык", "Обучение", "Авторы", "Выход" };
        table.font = font ??= Font();
        LocalizedText.localizationTable = table;
        colors = ScriptableObject.CreateInstance<PlayerColors>();
        Color[] tints = { Color.red, Color.blue, Color.green, Color.yellow, new Color(1f, 0f, 1f), new Color(0f, 1f, 1f) };
        colors.colors = new PlayerColor[tints.Length];
        for (int i = 0; i < tints.Length; i++)
        {
            colors.colors[i] = new PlayerColor { playerMaterial = new Material(Shader.Find("Sprites/Default")) };
            colors.colors[i].playerMaterial.SetColor("_Color", tints[i]);
            // The game's slime shader paints from these two.
            colors.colors[i].playerMaterial.SetColor("_MainColor", tints[i]);
            colors.colors[i].playerMaterial.SetColor("_ShadowColor", tints[i] * Color.gray);
        }
    }

    // The stock abilities in grid order; their prefabs are kept inactive, as assets.
    static NamedSpriteList Catalogue()
    {
        string[] names = { "NullAbility", "Random", "Dash", "Grenade", "Bow", "Engine", "Blink gun", "Gust", "Growth ray", "Rock", "Missile", "Spike", "Time stop", "Smoke", "Platform", "Revival", "Roll", "Shrink ray", "Black hole", "Invisibility", "Meteor", "Throw", "Push", "Tesla coil", "Mine", "Teleport", "Drill", "Grappling hook", "Beam", "Duplicator", "Magnet gun" };
        GameObject assets = new GameObject("AbilityPrefabs");
        assets.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(assets);
        NamedSpriteList list = ScriptableObject.CreateInstance<NamedSpriteList>();
        foreach (string name in names)
        {
            GameObject prefab = null;
            if (name != "Random")
            {
                prefab = Node(name, assets.transform).gameObject;
                if (name == "NullAbility") prefab.AddComponent<NullAbility>();
                // The dash turns the slime into a body of its own, with its collider, physics and collision.
                else if (name == "Dash")
                    foreach (Type part in new[] { typeof(FixTransform), typeof(PlayerBody), typeof(PlayerPhysics), typeof(DPhysicsBox), typeof(PlayerCollision), typeof(SpriteRenderer), typeof(Dash) })
                        prefab.AddComponent(part);
                else if (name == "Throw") prefab.AddComponent<MachoThrow2>();
                else prefab.AddComponent<InstantAbility>();
                if (name == "Time stop") prefab.AddComponent<TimeStop>();
                if (name == "Revival") prefab.AddComponent<ReviveEffect>();
                if (name == "Beam") prefab.AddComponent<Beam>();
                if (name == "Duplicator") prefab.AddComponent<ShootDuplicator>();
            }
            list.sprites.Add(new NamedSprite { name = name, sprite = Art(name), associatedGameObject = prefab });
        }
        return list;
    }

    static Transform Canvas(string name)
    {
        Transform canvas = Node(name, null, typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        new GameObject("Main Camera", typeof(Camera));
        new GameObject("EventSystem", typeof(EventSystem));
        return canvas;
    }

    // A lobby's Back sits in the top-left corner, clear of Start and Find players.
    static readonly Vector2 BackCorner = new Vector2(-860, 490);

    static Transform Button(string name, Transform parent, string text, Action click, Vector2 at = default)
    {
        Transform button = Node(name, parent, typeof(Image), typeof(CallOnHover));
        ((RectTransform)button).anchoredPosition = at;
        Label("Text", button, text);
        if (click != null) button.GetComponent<CallOnHover>().onClick.AddListener(() => click());
        return button;
    }

    static void Menu(string name)
    {
        Persistent();
        GameSession.inMenus = true;
        Button("Back", Canvas("Canvas"), name, () => SceneManager.LoadScene("MainMenu"));
    }

    static void MainMenuScene()
    {
        Persistent();
        GameSession.inMenus = true;
        GameLobby.isOnlineGame = false;
        Transform canvas = Canvas("Canvas");
        Node("gradientBG", canvas, typeof(Image));
        Transform menu = Node("mainMenu_leaveACTIVE", canvas);
        menu.gameObject.SetActive(false);
        foreach (string name in MenuItems)
        {
            Transform item = Node(name, menu, typeof(CallOnHover));
            // The frame carries the game's button art, as every menu button does.
            Node("SelectionBorder", item, typeof(Image), typeof(SelectionBorder)).GetComponent<Image>().sprite = Art("SelectionBorder");
            Label("Text", item, name).gameObject.AddComponent<LocalizedText>().key = name;
            if (name == "LanguageSelector") Node("globe", item, typeof(Image));
            CallOnHover hover = item.GetComponent<CallOnHover>();
            if (name == "Play") hover.onClick.AddListener(() => SceneManager.LoadScene("CharacterSelect"));
            if (name == "Online") hover.onClick.AddListener(() => { SteamManager.instance.StartMatchmaking(); SceneManager.LoadScene("ChSelect_online"); });
            if (name == "LanguageSelector") hover.onClick.AddListener(() => Settings.Get().Language = Settings.Get().Language == Language.EN ? Language.RU : Language.EN);
            if (name == "Tutorial" || name == "Credits") hover.onClick.AddListener(() => SceneManager.LoadScene(name));
            if (name == "Exit") hover.onClick.AddListener(Application.Quit);
        }
        menu.gameObject.AddComponent<MainMenu>();
        menu.gameObject.SetActive(true);
        Node("discord-link", canvas, typeof(Image), typeof(CallOnHover));
        Node("version", canvas, typeof(TextMeshProUGUI), typeof(printText));
    }

    // A seat: colour picker, three ability slots, the ability grid (closed) and the arrows.
    static CharacterSelectBox Seat(Transform parent, int index)
    {
        Transform seat = Node("CharacterSelectBox" + (index + 1), parent);
        seat.gameObject.SetActive(false);
        CharacterSelectBox box = seat.gameObject.AddComponent<CharacterSelectBox>();
        box.RectangleIndex = index;
        box.arrowL = Node("arrowL", seat, typeof(Image)).gameObject;
        box.arrowR = Node("arrowR", seat, typeof(Image)).gameObject;
        SelectColor color = Add<SelectColor>("SelectColor", seat);
        color.playerColors = colors;
        color.csb = box;
        color.character = Add<Image>("character", color.transform);
        color.readyCharacter = Add<Image>("readyCharacter", color.transform);
        color.wobbleCharacter = Add<Image>("wobbleCharacter", color.transform);
        color.selectedIndex = index;
        // The seat shows its colour from the start.
        foreach (Image image in new[] { color.character, color.readyCharacter, color.wobbleCharacter }) image.material = colors[index].playerMaterial;
        box.selectables.Add(color);
        for (int slot = 0; slot < 3; slot++)
        {
            SelectAbility ability = Add<SelectAbility>("SelectAbility" + (slot + 1), seat);
            ability.abilityIcons = SteamManager.instance.abilityIcons;
            ability.icon = Add<Image>("icon", ability.transform);
            ability.SelectedIndex = 2 + slot;
            box.selectables.Add(ability);
        }
        Transform grid = Node("AbilityGrid", seat);
        box.abilityGrid = grid.gameObject.AddComponent<AbilityGrid>();
        box.abilityGrid.abilityIcons = SteamManager.instance.abilityIcons;
        box.abilityGrid.text = Label("AbilityName", grid, "");
        Transform entry = Node("AbilityGridEntry", grid);
        entry.gameObject.SetActive(false);
        AbilityGridEntry tile = entry.gameObject.AddComponent<AbilityGridEntry>();
        tile.border = Add<Image>("border", entry);
        box.abilityGrid.entryPrefab = tile;
        seat.gameObject.SetActive(true);
        return box;
    }

    static void LocalLobby()
    {
        Persistent();
        GameSession.inMenus = true;
        Transform canvas = Canvas("Canvas");
        Node("gradientBG", canvas, typeof(Image));
        Label("localGame_text", canvas, "Local game");
        GameObject owner = new GameObject("CharacterSelectHandler");
        owner.SetActive(false);
        CharacterSelectHandler handler = owner.AddComponent<CharacterSelectHandler>();
        handler.characterSelectBoxes = new CharacterSelectBox[4];
        for (int i = 0; i < 4; i++) handler.characterSelectBoxes[i] = Seat(canvas, i);
        handler.startButton = StartButton(canvas, "StartButton", "Start", CharacterSelectHandler.TryStartGame, new Vector2(0, -400), out handler.startText);
        handler.blue = new Color32(37, 154, 226, 255);
        handler.darkBlue = new Color32(20, 74, 115, 255);
        handler.orange = new Color32(238, 164, 32, 255);
        handler.fadeSpeed = 6f;
        Button("Back", canvas, "Back", () => SceneManager.LoadScene("MainMenu"), BackCorner);
        owner.SetActive(true);
    }

    static AnimateInOutUI StartButton(Transform canvas, string name, string text, Action click, Vector2 at, out TextMeshProUGUI label)
    {
        Transform button = Button(name, canvas, text, click, at);
        // The lobby's buttons carry the game's button art.
        button.GetComponent<Image>().sprite = Art(name);
        button.gameObject.SetActive(false);
        AnimateInOutUI animator = button.gameObject.AddComponent<AnimateInOutUI>();
        animator.animatedTransforms = new[] { (RectTransform)button };
        button.gameObject.SetActive(true);
        label = button.GetComponentInChildren<TextMeshProUGUI>(true);
        return animator;
    }

    static void OnlineLobby()
    {
        Persistent();
        GameSession.inMenus = true;
        Transform canvas = Canvas("Canvas");
        Node("gradientBG", canvas, typeof(Image));
        Label("onlineGame_text", canvas, "Online");
        GameObject owner = new GameObject("CharacterSelectHandler_online");
        owner.SetActive(false);
        CharacterSelectHandler_online handler = owner.AddComponent<CharacterSelectHandler_online>();
        handler.characterSelectBox = Seat(canvas, 0);
        handler.networkPlayerBoxes = new CSBox_online[3];
        for (int i = 0; i < 3; i++)
        {
            CSBox_online box = Add<CSBox_online>("CSBox_online" + (i + 2), canvas);
            box.characters = new[] { Add<Image>("character", box.transform) };
            box.characters[0].material = colors.colors[i + 1].playerMaterial;
            handler.networkPlayerBoxes[i] = box;
        }
        handler.startButton = StartButton(canvas, "StartButton", "Start", () => CharacterSelectHandler_online.TryStartGame(true), new Vector2(300, -400), out handler.startText);
        TextMeshProUGUI findLabel;
        handler.findPlayersButton = StartButton(canvas, "FindPlayersButton", "Find players", SteamManager.instance.StartMatchmaking, new Vector2(-300, -400), out findLabel);
        handler.blue = new Color32(37, 154, 226, 255);
        handler.darkBlue = new Color32(20, 74, 115, 255);
        handler.orange = new Color32(238, 164, 32, 255);
        handler.fadeSpeed = 6f;
        Button("Back", canvas, "Back", () => { SteamManager.instance.LeaveLobby(); SceneManager.LoadScene("MainMenu"); }, BackCorner);
        owner.SetActive(true);
    }

    static void Platform(Vec2 position, Fix halfWidth, Fix halfHeight, bool ice)
    {
        GameObject platform = new GameObject("Platform");
        platform.SetActive(false);
        FixTransform anchor = platform.AddComponent<FixTransform>();
        anchor.position = position;
        DPhysicsRoundedRect shape = platform.AddComponent<DPhysicsRoundedRect>();
        shape.halfWidth = halfWidth;
        shape.halfHeight = halfHeight;
        platform.AddComponent<StickyRoundedRectangle>().iceTexture = ice;
        platform.AddComponent<SpriteRenderer>();
        platform.SetActive(true);
    }

    static void Level(bool snow, bool space)
    {
        Persistent();
        GameSession.inMenus = false;
        Constants.isSpaceLevel = space;
        SceneBounds.WaterHeight = space ? (Fix)(-40) : (Fix)(-12);
        new GameObject("Main Camera", typeof(Camera), typeof(ShakableCamera));
        new GameObject("SceneBounds", typeof(SceneBounds));
        new GameObject("Updater", typeof(Updater));
        Platform(new Vec2(Fix.Zero, (Fix)(-3)), (Fix)12, Fix.One, snow);
        Platform(new Vec2((Fix)(-8), (Fix)5), (Fix)3, Fix.One / (Fix)2, snow);
        Platform(new Vec2((Fix)8, (Fix)5), (Fix)3, Fix.One / (Fix)2, snow);
        if (!space)
        {
            Transform water = new GameObject("Water").transform;
            foreach (string art in new[] { "WaterGradient", "Water2D PlayerMask", "WaterTextureMask" })
                Node(art, water, typeof(SpriteRenderer)).localPosition = new Vector3(0f, (float)SceneBounds.WaterHeight, 0f);
        }
        Transform winner = Node("WinnerTriangleCanvas", null, typeof(Canvas), typeof(CanvasScaler), typeof(WinnerTriangleCanvas));
        Node("WinnerTriangle", winner, typeof(Image)).gameObject.SetActive(false);
        new GameObject("AbilitySpawner", typeof(FixTransform), typeof(AbilitySpawner)).GetComponent<FixTransform>().position = new Vec2(Fix.Zero, (Fix)8);
        new GameObject("SuddenDeath", typeof(SuddenDeath));
        new GameObject("GameSessionHandler", typeof(GameSessionHandler));
    }
}
