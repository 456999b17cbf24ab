// Stand-in for the game's main scene, which the game loads at start: the menu canvas with the New
// Game panel (Create button, server name field), and the managers that live for the whole game
// (network, islands, water, chat, canvas, pause menu, settings). Unity scenes can't be had, so the
// scene is built here in code.
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class MainMenuScene
{
    /// <summary>The one font the game ships; every text of the menu uses it.</summary>
    private static TMP_FontAsset Font;

    /// <summary>Loads the main scene; without its font (a failed font load) texts have none.</summary>
    public static void Load(bool withFont)
    {
        if (withFont)
        {
            Font = new TMP_FontAsset { name = "GameFont" };
            Resources.Add("Fonts/GameFont", Font);
        }
        SceneManager.Load("MainMenu", 0);
        new GameObject("Main Camera").AddComponent<Camera>();
        new GameObject("Directional Light").AddComponent<Light>().type = LightType.Directional;

        GameObject canvas = Ui("MenuCanvas", null);
        canvas.AddComponent<Canvas>();
        GameObject panel = Ui("NewGamePanel", canvas.transform);
        GameObject buttons = Ui("Buttons", panel.transform);
        buttons.AddComponent<VerticalLayoutGroup>();
        Button create = Ui("CreateServerButton", buttons.transform).AddComponent<Button>();
        create.gameObject.AddComponent<Image>();
        Text(create.transform, "Create");
        TMP_InputField field = Ui("ServerNameInput", panel.transform).AddComponent<TMP_InputField>();
        TextMeshProUGUI island = Text(panel.transform, "Island 1");
        var menu = new GameObject("ButtonManager").AddComponent<ButtonManager>();
        menu.Wire(canvas, create, field, island);

        var net = new GameObject("NetworkManager");
        net.AddComponent<Server>();
        net.AddComponent<OnlineIslandManager>();
        net.AddComponent<OnlineChatManager>();
        new GameObject("IslandManager").AddComponent<IslandManager>();
        new GameObject("WaterManager").AddComponent<WaterManager>();
        new GameObject("ServerSettings").AddComponent<ServerSettings>();
        GameObject hud = Ui("GameCanvas", null);
        hud.AddComponent<Canvas>();
        CanvasManager.Build(hud.transform);
        PauseManager.Build(hud.transform);
        ItemPrefabs.Load();
    }

    internal static GameObject Ui(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        if (parent != null) go.transform.SetParent(parent, false);
        return go;
    }

    internal static TextMeshProUGUI Text(Transform parent, string text)
    {
        TextMeshProUGUI t = Ui("Text", parent).AddComponent<TextMeshProUGUI>();
        t.text = text;
        t.font = Font;
        return t;
    }
}
