// Stand-in for the game: the local and online lobbies, their seats, ability grids and colour pickers.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public enum CharSelectMenu { Join, Select, AbilityGrid, Ready, CharacterSelect, CharSelectLoading, Disable }

public partial struct NamedSprite
{
    public string name;
    public Sprite sprite;
    public GameObject associatedGameObject;
}

public partial class NamedSpriteList : ScriptableObject
{
    public List<NamedSprite> sprites = new List<NamedSprite>();
    public int IndexOf(string name)
    {
        for (int i = 0; i < sprites.Count; i++) if (sprites[i].name == name) return i;
        return -1;
    }
}

public partial struct PlayerInit
{
    public int team, color, ability0, ability1, ability2;
}

public partial class PlayerColor
{
    public Material playerMaterial;
}

public partial class PlayerColors : ScriptableObject
{
    public PlayerColor[] colors = new PlayerColor[0];
    public int Length { get { return colors.Length; } }
    public PlayerColor this[int index] { get { return colors[index]; } }
}

public partial class AnimateInOutUI : MonoBehaviour
{
    public RectTransform[] animatedTransforms = new RectTransform[0];
    public bool autoCallAnimateInOnStart = true, horizontalInstead;
    public float startHeight, endHeight;
    private float[] originalHeights = new float[0];
    void Awake()
    {
        originalHeights = new float[animatedTransforms.Length];
        for (int i = 0; i < animatedTransforms.Length; i++)
            originalHeights[i] = horizontalInstead ? animatedTransforms[i].anchoredPosition.x : animatedTransforms[i].anchoredPosition.y;
    }
    void Start() { if (autoCallAnimateInOnStart) AnimateIn(); }
    public void AnimateIn() { Place(endHeight); }
    void Place(float offset)
    {
        for (int i = 0; i < animatedTransforms.Length && i < originalHeights.Length; i++)
        {
            Vector2 position = animatedTransforms[i].anchoredPosition;
            if (horizontalInstead) position.x = originalHeights[i] + offset; else position.y = originalHeights[i] + offset;
            animatedTransforms[i].anchoredPosition = position;
        }
    }
}

public partial class AbilityGridEntry : MonoBehaviour
{
    [SerializeField] private Image iconRenderer;
    public Image border;
    public void Init(AbilityGrid owner, int entryIndex, bool selected)
    {
        if (iconRenderer == null) iconRenderer = GetComponentInChildren<Image>(true);
        SetColor(selected ? Color.white : Color.gray);
    }
    public void SetSprite(Sprite sprite) { if (iconRenderer == null) iconRenderer = GetComponentInChildren<Image>(true); if (iconRenderer != null) iconRenderer.sprite = sprite; }
    public void SetColor(Color color) { if (border != null) border.color = color; }
}

public partial class AbilityGrid : MonoBehaviour
{
    public AbilityGridEntry entryPrefab;
    public NamedSpriteList abilityIcons;
    public TextMeshProUGUI text;
    public int SelectedIcon;
    [SerializeField] private AbilityGridEntry[] grid = new AbilityGridEntry[0];
    void Awake()
    {
        if (abilityIcons == null && SteamManager.instance != null) abilityIcons = SteamManager.instance.abilityIcons;
        if (entryPrefab == null || abilityIcons == null) return;
        grid = new AbilityGridEntry[abilityIcons.sprites.Count];
        for (int i = 0; i < grid.Length; i++)
        {
            grid[i] = Instantiate(entryPrefab, transform, false);
            grid[i].gameObject.SetActive(true);
            grid[i].Init(this, i, i == SelectedIcon);
            grid[i].SetSprite(abilityIcons.sprites[i].sprite);
        }
    }
    void Update()
    {
        for (int i = 0; i < grid.Length; i++) if (grid[i] != null) grid[i].SetColor(i == SelectedIcon ? Color.white : Color.gray);
        if (text != null && abilityIcons != null && SelectedIcon >= 0 && SelectedIcon < abilityIcons.sprites.Count) text.text = abilityIcons.sprites[SelectedIcon].name;
    }
}

public partial class SelectAbility : MonoBehaviour
{
    public NamedSpriteList abilityIcons;
    public int SelectedIndex;
    public bool Skip;
    public Image icon;
    public void Select(int index)
    {
        SelectedIndex = index;
        if (icon != null && abilityIcons != null && index >= 0 && index < abilityIcons.sprites.Count) icon.sprite = abilityIcons.sprites[index].sprite;
    }
}

public partial class SelectColor : MonoBehaviour
{
    public PlayerColors playerColors;
    public int selectedIndex;
    public CharacterSelectBox csb;
    public Image character, readyCharacter, wobbleCharacter;
    public void Move(bool right)
    {
        if (playerColors == null || playerColors.Length == 0) return;
        Select((selectedIndex + (right ? 1 : playerColors.Length - 1)) % playerColors.Length);
    }
    public void Select(int index)
    {
        selectedIndex = index;
        if (playerColors == null || index < 0 || index >= playerColors.Length) return;
        foreach (Image image in new[] { character, readyCharacter, wobbleCharacter })
            if (image != null) image.material = playerColors[index].playerMaterial;
    }
    public void SetToPlayerChoices(Player player, int index) { Select(index); }
    public void UpdatePlayerInit(ref PlayerInit playerInit, int index) { playerInit.color = index; }
}

public partial class CharacterSelectBox : MonoBehaviour
{
    public CharSelectMenu menuState;
    public int RectangleIndex;
    public AbilityGrid abilityGrid;
    public List<MonoBehaviour> selectables = new List<MonoBehaviour>();
    public PlayerInit playerInit;
    public GameObject arrowL, arrowR;
    int selected;

    public void SetSelected(int index) { selected = index; }
    public void OnEnterSelect()
    {
        menuState = CharSelectMenu.Select;
        if (abilityGrid != null) abilityGrid.gameObject.SetActive(false);
    }
    public void EnterAbilityGrid()
    {
        SelectAbility slot = selected >= 0 && selected < selectables.Count ? selectables[selected] as SelectAbility : null;
        if (slot == null) return;
        menuState = CharSelectMenu.AbilityGrid;
        if (abilityGrid == null) return;
        abilityGrid.SelectedIcon = slot.SelectedIndex;
        abilityGrid.gameObject.SetActive(true);
    }
    public void CloseAbilityGrid(int index)
    {
        SelectAbility slot = selected >= 0 && selected < selectables.Count ? selectables[selected] as SelectAbility : null;
        if (slot != null) slot.Select(index);
        if (abilityGrid != null) abilityGrid.gameObject.SetActive(false);
        menuState = CharSelectMenu.Select;
        UpdatePlayerInit();
    }
    public void OnEnterReady()
    {
        UpdatePlayerInit();
        menuState = CharSelectMenu.Ready;
    }
    void UpdatePlayerInit()
    {
        int slot = 0;
        foreach (MonoBehaviour item in selectables)
        {
            SelectAbility ability = item as SelectAbility;
            SelectColor color = item as SelectColor;
            if (color != null) color.UpdatePlayerInit(ref playerInit, color.selectedIndex);
            if (ability == null || ability.Skip) continue;
            if (slot == 0) playerInit.ability0 = ability.SelectedIndex;
            else if (slot == 1) playerInit.ability1 = ability.SelectedIndex;
            else if (slot == 2) playerInit.ability2 = ability.SelectedIndex;
            slot++;
        }
    }
    void Start()
    {
        if (abilityGrid != null && menuState != CharSelectMenu.AbilityGrid) abilityGrid.gameObject.SetActive(false);
    }
    void Update()
    {
        if (abilityGrid != null && menuState == CharSelectMenu.AbilityGrid) abilityGrid.gameObject.SetActive(true);
    }
}

public partial class CharacterSelectHandler : MonoBehaviour
{
    public static bool startButtonAvailable;
    public static bool allReadyForMoreThanOneFrame;
    static CharacterSelectHandler selfRef;
    public CharacterSelectBox[] characterSelectBoxes = new CharacterSelectBox[0];
    public AnimateInOutUI startButton;
    public TextMeshProUGUI startText;
    public Color blue, darkBlue, orange;
    public float fadeSpeed = 1f;

    public void Awake() { selfRef = this; }
    public void Start()
    {
        GameLobby.isOnlineGame = false;
        GameSession.inMenus = true;
        LoadPreviousChoices();
    }
    void LoadPreviousChoices()
    {
        List<Player> players = PlayerHandler.Get().PlayerList();
        for (int i = 0; i < players.Count && i < characterSelectBoxes.Length; i++)
            if (characterSelectBoxes[i] != null && characterSelectBoxes[i].menuState == CharSelectMenu.Join) characterSelectBoxes[i].menuState = CharSelectMenu.Select;
    }
    void Update()
    {
        int ready = 0, joined = 0;
        foreach (CharacterSelectBox box in characterSelectBoxes)
        {
            if (box == null || box.menuState == CharSelectMenu.Join) continue;
            joined++;
            if (box.menuState == CharSelectMenu.Ready) ready++;
        }
        bool allReady = joined > 0 && ready == joined;
        startButtonAvailable = allReady && allReadyForMoreThanOneFrame;
        allReadyForMoreThanOneFrame = allReady;
        if (startText != null) startText.color = startButtonAvailable ? orange : darkBlue;
    }
    public static void TryStartGame()
    {
        if (selfRef != null && startButtonAvailable) selfRef.TryStartGame_inner();
    }
    public void TryStartGame_inner()
    {
        List<Player> players = PlayerHandler.Get().PlayerList();
        players.Clear();
        NamedSpriteList icons = SteamManager.instance.abilityIcons;
        foreach (CharacterSelectBox box in characterSelectBoxes)
        {
            if (box == null || box.menuState != CharSelectMenu.Ready) continue;
            Player player = new Player { Id = players.Count + 1, Team = box.playerInit.team };
            foreach (int index in new[] { box.playerInit.ability0, box.playerInit.ability1, box.playerInit.ability2 })
            {
                if (icons == null || index <= 0 || index >= icons.sprites.Count) continue;
                NamedSprite choice = index == 1 ? RandomAbility.GetRandomAbilityPrefab(icons, icons) : icons.sprites[index];
                player.CurrentAbilities.Add(choice.associatedGameObject);
                player.AbilityIcons.Add(choice.sprite);
            }
            player.Abilities = new List<GameObject>(player.CurrentAbilities);
            SelectColor color = null;
            foreach (MonoBehaviour item in box.selectables) if (color == null) color = item as SelectColor;
            if (color != null && color.playerColors != null && color.selectedIndex < color.playerColors.Length) player.playerMaterial = color.playerColors[color.selectedIndex].playerMaterial;
            players.Add(player);
        }
        GameLobby.isOnlineGame = false;
        GameSession.inMenus = false;
        GameSession.SetCurrentLevel(0);
        startButtonAvailable = false;
        SceneManager.LoadScene("Level1");
    }
}

public partial class CSBox_online : MonoBehaviour
{
    public bool isVisible;
    public SteamConnection connectedPlayer;
    public Image[] characters = new Image[0];
    public void Update()
    {
        foreach (Image image in characters) if (image != null) image.enabled = isVisible && connectedPlayer != null;
    }
}

public partial class CharacterSelectHandler_online : MonoBehaviour
{
    static CharacterSelectHandler_online selfRef;
    static bool allReadyForMoreThanOneFrame, readyLastFrame;
    // The host's start request has arrived; a client goes in once it is ready.
    internal static bool startReceived;
    private bool isStartingAGame;
    public CharacterSelectBox characterSelectBox;
    public CSBox_online[] networkPlayerBoxes = new CSBox_online[0];
    public AnimateInOutUI startButton, findPlayersButton;
    public TextMeshProUGUI startText;
    public Color blue, darkBlue, orange;
    public float fadeSpeed = 1f;

    public void Awake() { selfRef = this; }
    public void Start()
    {
        GameLobby.isOnlineGame = true;
        GameSession.inMenus = true;
        isStartingAGame = false;
        startReceived = false;
    }
    // The local seat's readiness, held for more than a frame before a start.
    public void Update()
    {
        bool ready = characterSelectBox != null && characterSelectBox.menuState == CharSelectMenu.Ready;
        allReadyForMoreThanOneFrame = ready && readyLastFrame;
        readyLastFrame = ready;
        if (startReceived && allReadyForMoreThanOneFrame && !isStartingAGame && !SteamManager.LocalPlayerIsLobbyOwner)
        {
            isStartingAGame = true;
            ForceStartGame();
        }
    }
    public static void TryStartGame(bool startRequested)
    {
        if (selfRef == null || selfRef.isStartingAGame || !startRequested) return;
        selfRef.isStartingAGame = true;
        if (SteamManager.LocalPlayerIsLobbyOwner && SteamManager.instance != null) SteamManager.instance.HostGame();
        ForceStartGame();
    }
    public static void ForceStartGame()
    {
        startReceived = false;
        GameSession.inMenus = false;
        GameSession.SetCurrentLevel(SteamManager.startParameters.currentLevel);
        SceneManager.LoadScene("Level1");
    }
    public static void CancelLocalReady()
    {
        if (selfRef != null && selfRef.characterSelectBox != null) selfRef.characterSelectBox.menuState = CharSelectMenu.Select;
    }
    public static void OnReadyUpReject()
    {
        if (selfRef != null) selfRef.isStartingAGame = false;
    }
}

public partial class CharSelectClickToJoin : MonoBehaviour { }

public partial class TeamColor { }

public partial class TeamColors : ScriptableObject
{
    public TeamColor[] teamColors = new TeamColor[0];
}

public partial class TeamSelector : MonoBehaviour
{
    public TeamColors teams;
}

public partial class HandleAbilitySelectUI : MonoBehaviour
{
    public AbilitySelectController[] controllers = new AbilitySelectController[0];
    public void Init()
    {
        List<Player> players = PlayerHandler.Get().PlayerList();
        for (int i = 0; i < controllers.Length && i < players.Count; i++) controllers[i].Init(players[i].Id);
    }
}

public partial class AbilitySelectController : MonoBehaviour
{
    public Image character;
    public void Init(int id)
    {
        Player player = PlayerHandler.Get().GetPlayer(id);
        if (player != null && character != null) character.material = player.Color;
    }
    public void SetPlayer(int id)
    {
        Player player = PlayerHandler.Get().GetPlayer(id);
        if (player != null && character != null) character.material = player.Color;
    }
}

public partial class AbilitySelectWinner : MonoBehaviour
{
    public Image character;
    public void SetPlayer(int id)
    {
        Player player = PlayerHandler.Get().GetPlayer(id);
        if (player != null && character != null) character.material = player.Color;
    }
}

public partial class CharacterStatsList : MonoBehaviour
{
    public Image[] characters = new Image[0];
    public void OnEnable()
    {
        List<Player> players = PlayerHandler.Get().PlayerList();
        for (int i = 0; i < players.Count && i < characters.Length; i++)
            if (characters[i] != null) characters[i].material = players[i].Color;
    }
}

public partial class ColourCharacter : MonoBehaviour
{
    public int playerId;
    public void Start()
    {
        Player player = PlayerHandler.Get().GetPlayer(playerId);
        Image image = GetComponent<Image>();
        if (player != null && image != null) image.material = player.Color;
    }
}
