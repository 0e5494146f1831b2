// Stand-in for the game: the main menu, its items and input, settings, localisation and sounds.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public enum Language { EN, RU }

public partial class Settings
{
    static readonly Settings current = new Settings();
    public Language Language;
    public GameModeSelection GameMode;
    public int NumberOfAbilities = 3;
    public static Settings Get() { return current; }
}

public partial class LocalizationTable : ScriptableObject
{
    public string[] en = new string[0], ru = new string[0];
    public TMP_FontAsset font;
    public string GetText(string key, Language language)
    {
        int index = System.Array.IndexOf(en, key);
        string[] column = language == Language.RU ? ru : en;
        return index >= 0 && index < column.Length ? column[index] : key;
    }
    public TMP_FontAsset GetFont(Language language, bool outlined) { return font; }
}

public partial class LocalizedText : MonoBehaviour
{
    public static LocalizationTable localizationTable;
    public string key;
    public bool ignoreFontChange;
    void Start()
    {
        TextMeshProUGUI text = GetComponent<TextMeshProUGUI>();
        if (text == null || localizationTable == null) return;
        text.text = localizationTable.GetText(key, Settings.Get().Language);
        if (!ignoreFontChange) text.font = localizationTable.GetFont(Settings.Get().Language, false);
    }
}

public partial class AudioManager : MonoBehaviour
{
    static AudioManager instance;
    public readonly List<string> played = new List<string>();
    void Awake() { instance = this; }
    public static AudioManager Get() { return instance; }
    public void Play(string soundName) { played.Add(soundName); }
}

public partial class MenuMapActions
{
    public InputAction Accept = Bound("Accept", "<Keyboard>/enter", "<Gamepad>/buttonSouth");
    public InputAction Back = Bound("Back", "<Keyboard>/escape", "<Gamepad>/buttonEast");
    public InputAction Move0 = Bound("Move0", "<Keyboard>/upArrow", "<Keyboard>/downArrow", "<Keyboard>/leftArrow", "<Keyboard>/rightArrow", "<Gamepad>/dpad");
    static InputAction Bound(string name, params string[] paths)
    {
        InputAction action = new InputAction(name);
        foreach (string path in paths) action.AddBinding(path);
        return action;
    }
}

public partial class MenuInputHandler : MonoBehaviour
{
    public static MenuInputHandler Instance;
    public MenuMapActions MenuMap = new MenuMapActions();
    void Awake()
    {
        Instance = this;
        MenuMap.Accept.Enable();
        MenuMap.Back.Enable();
        MenuMap.Move0.Enable();
    }
}

public interface IMenuItem
{
    bool InputActive { get; set; }
    void Init();
}

public partial class CallOnHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
    public UnityEvent onHover = new UnityEvent(), onExitHover = new UnityEvent(), onClick = new UnityEvent();
    public void OnPointerEnter(PointerEventData eventData) { if (onHover != null) onHover.Invoke(); }
    public void OnPointerExit(PointerEventData eventData) { if (onExitHover != null) onExitHover.Invoke(); }
    public void OnPointerClick(PointerEventData eventData) { if (onClick != null) onClick.Invoke(); }
}

public partial class SelectionBorder : MonoBehaviour
{
    [SerializeField] private Color UnSelectedBorderColor = Color.gray, SelectedBorderColor = Color.white;
    [SerializeField] private Color UnselectedTextColor = Color.gray, SelectedTextColor = Color.white;
    [SerializeField] private TextMeshProUGUI[] texts = new TextMeshProUGUI[0];
    [SerializeField] private Button[] ButtonsWithTextColors = new Button[0];
    public void SetSelected(bool selected)
    {
        Image border = GetComponent<Image>();
        if (border != null) border.color = selected ? SelectedBorderColor : UnSelectedBorderColor;
        foreach (TextMeshProUGUI text in texts) if (text != null) text.color = selected ? SelectedTextColor : UnselectedTextColor;
        foreach (Button button in ButtonsWithTextColors)
        {
            TextMeshProUGUI label = button != null ? button.GetComponentInChildren<TextMeshProUGUI>(true) : null;
            if (label != null) label.color = selected ? SelectedTextColor : UnselectedTextColor;
        }
    }
}

public partial class printText : MonoBehaviour
{
    public string version = "2.5.1";
    void Awake()
    {
        TextMeshProUGUI text = GetComponent<TextMeshProUGUI>();
        if (text != null) text.text = version;
    }
}

public partial class MainMenu : MonoBehaviour
{
    [SerializeField] private List<GameObject> ConfiguredMenuItems = new List<GameObject>();
    public bool IsEnabled = true;
    int selected;

    void Awake()
    {
        if (ConfiguredMenuItems.Count == 0) foreach (Transform child in transform) ConfiguredMenuItems.Add(child.gameObject);
    }
    void Start()
    {
        foreach (GameObject item in ConfiguredMenuItems)
        {
            IMenuItem menuItem = item != null ? item.GetComponent<IMenuItem>() : null;
            if (menuItem != null) menuItem.Init();
        }
        Select(0);
    }
    // Up and down move the selection; Accept clicks an item that has no input handler of its own.
    void Update()
    {
        if (!IsEnabled || MenuInputHandler.Instance == null || ConfiguredMenuItems.Count == 0) return;
        MenuMapActions map = MenuInputHandler.Instance.MenuMap;
        Vector2 move = map.Move0.WasPressedThisFrame() ? map.Move0.ReadValue<Vector2>() : Vector2.zero;
        if (move.y != 0f) Select((selected + (move.y < 0f ? 1 : ConfiguredMenuItems.Count - 1)) % ConfiguredMenuItems.Count);
        GameObject item = ConfiguredMenuItems[selected];
        if (map.Accept.WasPressedThisFrame() && item != null && item.GetComponent<IMenuItem>() == null && item.GetComponent<CallOnHover>() != null)
            item.GetComponent<CallOnHover>().onClick.Invoke();
    }
    void Select(int index)
    {
        if (index < 0 || index >= ConfiguredMenuItems.Count) return;
        selected = index;
        for (int i = 0; i < ConfiguredMenuItems.Count; i++)
        {
            GameObject item = ConfiguredMenuItems[i];
            if (item == null) continue;
            SelectionBorder border = item.GetComponentInChildren<SelectionBorder>(true);
            if (border != null) border.SetSelected(i == index);
            IMenuItem menuItem = item.GetComponent<IMenuItem>();
            if (menuItem != null) menuItem.InputActive = IsEnabled && i == index;
        }
    }
    public void DisableAll()
    {
        IsEnabled = false;
        foreach (GameObject item in ConfiguredMenuItems)
        {
            IMenuItem menuItem = item != null ? item.GetComponent<IMenuItem>() : null;
            if (menuItem != null) menuItem.InputActive = false;
        }
    }
    public void EnableAll()
    {
        IsEnabled = true;
        Select(selected);
    }
}
