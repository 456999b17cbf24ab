// Stand-in for the game's main menu and screens: ButtonManager (the New Game panel with its Create
// button, server name field and the Steam/public flags), SaveManager and its save object, the join
// cinematic, the black screen, tutorials, the pause menu with its server settings screen, and the
// server settings.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class ButtonManager : MonoBehaviour
{
    private static ButtonManager _instance;
    private Button _createServerButton;
    private TMP_InputField _serverNameInputField;
    private TextMeshProUGUI _islandText;
    private bool _useSteam = true;
    private bool _isPublic = true;
    private GameObject _menu;

    private void Awake()
    {
        _instance = this;
    }

    /// <summary>What the menu scene wires in the editor.</summary>
    internal void Wire(GameObject menu, Button create, TMP_InputField serverName, TextMeshProUGUI islandText)
    {
        _menu = menu;
        _createServerButton = create;
        _serverNameInputField = serverName;
        _islandText = islandText;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        _createServerButton.onClick.AddListener(CreateNewServer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ToggleCreateServerButton(bool to)
    {
        _createServerButton.interactable = to;
    }

    /// <summary>Hosts a new game under the typed name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateNewServer()
    {
        string name = string.IsNullOrEmpty(_serverNameInputField.text) ? "My Server" : _serverNameInputField.text;
        HideMenu();
        Server.Instance.Host(name, _useSteam, _isPublic);
    }

    internal static void HideMenu()
    {
        if (_instance != null && _instance._menu != null) _instance._menu.SetActive(false);
    }
}

public static class SaveManager
{
    public sealed class ServerSaveObject
    {
        public string Name;
        public byte SpawnedIsland;
        public byte MaxIsland;
        public bool UnlockedBoat;
    }

    public static ServerSaveObject CurServerSave { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CreateServer(string serverName)
    {
        CurServerSave = new ServerSaveObject { Name = serverName };
    }
}

/// <summary>The join cinematic: the boat crash, then the fade that hides the boat.</summary>
public static class MainMenuManager
{
    private static bool _isShowingCutscene;

    internal static bool ShowingCutscene => _isShowingCutscene;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CrashAnimation()
    {
        _isShowingCutscene = true;
        Player.ToggleLocalPlayer(false);
        CanvasManager.ToggleBlackscreen(true, false, 0f);
    }

    /// <summary>Ends a running crash cutscene at once: the player is back in view.</summary>
    public static void InstantCrash()
    {
        if (!_isShowingCutscene) return;
        _isShowingCutscene = false;
        Player.ToggleLocalPlayer(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void HideBoat()
    {
        _isShowingCutscene = false;
        Player.ToggleLocalPlayer(true);
        CanvasManager.ToggleBlackscreen(false, false, 0.5f);
    }
}

public sealed class CanvasManager : MonoBehaviour
{
    private static CanvasManager _instance;
    private Image _blackScreen;
    private TextMeshProUGUI _versionText;

    /// <summary>The game's HUD canvas: the version line and the black screen used for fades.</summary>
    internal static void Build(Transform canvas)
    {
        _instance = new GameObject("CanvasManager").AddComponent<CanvasManager>();
        _instance._versionText = MainMenuScene.Text(canvas, "v1.0");
        _instance._blackScreen = MainMenuScene.Ui("BlackScreen", canvas).AddComponent<Image>();
        _instance._blackScreen.color = new Color(0f, 0f, 0f, 0f);
    }

    internal static float BlackAlpha => _instance != null && _instance._blackScreen.gameObject.activeSelf ? _instance._blackScreen.color.a : 0f;

    /// <summary>Fades the screen to black (to true) or back; instant skips the fade.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ToggleBlackscreen(bool to, bool instant, float delay)
    {
        if (_instance == null) return;
        _instance._blackScreen.gameObject.SetActive(true);
        _instance.StopAllCoroutines();
        _instance.StartCoroutine(_instance.Fade(to ? 1f : 0f, instant ? 0f : 0.5f, delay));
    }

    private System.Collections.IEnumerator Fade(float to, float seconds, float delay)
    {
        if (delay > 0f) yield return new WaitForSeconds(delay);
        float from = _blackScreen.color.a;
        for (float t = 0f; t < seconds; t += Time.deltaTime)
        {
            _blackScreen.color = new Color(0f, 0f, 0f, Mathf.Lerp(from, to, t / seconds));
            yield return null;
        }
        _blackScreen.color = new Color(0f, 0f, 0f, to);
    }
}

/// <summary>The first tips a new player gets.</summary>
public sealed class TutorialManager : MonoBehaviour
{
    internal static readonly List<string> Shown = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        AddTutorial("Walk with WASD");
        AddTutorial("Cast your rod with the left mouse button");
    }

    /// <summary>The tip is noted and shows in the local player's tip box.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddTutorial(string tip)
    {
        Shown.Add(tip);
        if (PlayerTutorial.Instance != null) PlayerTutorial.Instance.AddTutorial(tip);
    }
}

/// <summary>The pause menu: Escape opens it; its button opens the server settings screen of arrow
/// rows (Difficulty, Session Type) and the Friendly Fire row.</summary>
public sealed class PauseManager : MonoBehaviour
{
    private GameObject _pauseMenu;
    private GameObject _serverSettingsScreen;

    internal static void Build(Transform canvas)
    {
        var pm = new GameObject("PauseManager").AddComponent<PauseManager>();
        pm._pauseMenu = MainMenuScene.Ui("PauseMenu", canvas);
        Button open = MainMenuScene.Ui("ServerSettingsButton", pm._pauseMenu.transform).AddComponent<Button>();
        MainMenuScene.Text(open.transform, "Server Settings");
        pm._serverSettingsScreen = MainMenuScene.Ui("ServerSettingsScreen", pm._pauseMenu.transform);
        MainMenuScene.Text(pm._serverSettingsScreen.transform, "Server Settings").name = "Title";
        GameObject rows = MainMenuScene.Ui("Rows", pm._serverSettingsScreen.transform);
        rows.AddComponent<VerticalLayoutGroup>();
        ArrowRow(rows.transform, "Difficulty", "Difficulty", "Normal");
        ArrowRow(rows.transform, "MultiplayerMode", "Session Type", "Private");
        GameObject ff = MainMenuScene.Ui("FriendlyFireRow", rows.transform);
        MainMenuScene.Text(ff.transform, "Friendly Fire").name = "FriendlyFireText";
        MainMenuScene.Ui("FriendlyFireToggle", ff.transform).AddComponent<Button>();
        open.onClick.AddListener(() => pm._serverSettingsScreen.SetActive(true));
        pm._serverSettingsScreen.SetActive(false);
        pm._pauseMenu.SetActive(false);
    }

    private static void ArrowRow(Transform rows, string key, string title, string value)
    {
        GameObject row = MainMenuScene.Ui(key + "Row", rows);
        MainMenuScene.Text(row.transform, title).name = key + "Text";
        MainMenuScene.Ui(key + "Prev", row.transform).AddComponent<Button>();
        MainMenuScene.Text(row.transform, value).name = key + "Value";
        MainMenuScene.Ui(key + "Next", row.transform).AddComponent<Button>();
    }

    /// <summary>Escape opens the pause menu in game, and closes it with its screens.</summary>
    private void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape) || Player.LocalPlayer == null) return;
        bool open = !_pauseMenu.activeSelf;
        _pauseMenu.SetActive(open);
        if (!open) _serverSettingsScreen.SetActive(false);
    }
}

public sealed class ServerSettings : MonoBehaviour
{
    public static ServerSettings Instance { get; private set; }
    public static float DamageMultiplier { get; } = 1f;
    internal static bool FriendlyFire { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    public void ToggleFriendlyFire(bool to)
    {
        FriendlyFire = to;
    }
}
