// Stand-in for the game's main menu and screens: ButtonManager (the New Game panel with its Create
// button, server name field and the Steam/public flags), SaveManager and its save object, the menu
// cinematic, the black screen, tutorials, the pause menu and the server settings.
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
    private bool _useSteam;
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
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ToggleCreateServerButton(bool to)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateNewServer()
    {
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

public static class MainMenuManager
{
    private static bool _isShowingCutscene;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CrashAnimation()
    {
    }

    public static void InstantCrash()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void HideBoat()
    {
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

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ToggleBlackscreen(bool to, bool instant, float delay)
    {
    }
}

public sealed class TutorialManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddTutorial(string tip)
    {
    }
}

public sealed class PauseManager : MonoBehaviour
{
    private GameObject _serverSettingsScreen;
}

public sealed class ServerSettings : MonoBehaviour
{
    public static ServerSettings Instance { get; private set; }
    public static float DamageMultiplier { get; private set; } = 1f;

    public void ToggleFriendlyFire(bool to)
    {
    }
}
