// Stand-in for the game's islands: IslandManager loads an island as a plain scene (ground, spawn
// point, shops, NPCs, casino, boat, jetty, radio, plants and decorations), Island marks the current one,
// WaterManager keeps the sea level and its tiles, SpawnManager the spawn point, and the lava pieces
// the arenas look for.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

public sealed class IslandInfo
{
    public Vector3 IslandPosition;
}

public sealed class IslandManager : MonoBehaviour
{
    private static IslandManager _instance;
    private IslandInfo[] _islandInfos;

    public static bool IsLoading { get; private set; }
    public static int TotalIslands => _instance != null ? _instance._islandInfos.Length : 0;

    private void Awake()
    {
        _instance = this;
        _islandInfos = new IslandInfo[5];
        for (int i = 0; i < _islandInfos.Length; i++)
            _islandInfos[i] = new IslandInfo { IslandPosition = new Vector3(i * 300f, 0f, 0f) };
    }

    public static IslandInfo GetIslandInfo(int index)
    {
        return _instance != null && index >= 0 && index < _instance._islandInfos.Length ? _instance._islandInfos[index] : null;
    }

    /// <summary>Loads the island's scene in place of the current one; the same island stays as it is.</summary>
    public static void LoadIsland(byte island)
    {
        IslandInfo info = GetIslandInfo(island);
        if (info == null) return;
        Island cur = Island.CurIsland;
        if (cur != null && cur.Index == island) return;
        IsLoading = true;
        if (cur != null) SceneManager.Unload(cur.gameObject.scene);
        Scene scene = SceneManager.Load("Island" + island, island + 1);
        int was = SceneManager.ActiveHandle;
        SceneManager.ActiveHandle = scene.handle;
        Island.Build(island, info.IslandPosition);
        SceneManager.ActiveHandle = was;
        IsLoading = false;
    }

    /// <summary>Tells the game the island changed: players waiting to be moved go to its spawn.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnIslandChange(byte island)
    {
        OnlineIslandManager.TeleportWaiting();
    }
}

public sealed class Island : MonoBehaviour
{
    public static Island CurIsland { get; private set; }
    internal byte Index;

    private void OnDestroy()
    {
        if (CurIsland == this) CurIsland = null;
    }

    /// <summary>The island's content, as its scene holds it.</summary>
    internal static void Build(byte index, Vector3 at)
    {
        CurIsland = new GameObject("Island" + index).AddComponent<Island>();
        CurIsland.Index = index;
        Transform root = CurIsland.transform;
        root.position = at;

        GameObject ground = Block(root, "Ground", new Vector3(0f, 1f, 0f), new Vector3(60f, 2f, 60f), "Sand");
        ground.layer = LayerMask.NameToLayer("Level");
        Block(root, "Rock", new Vector3(12f, 3f, -10f), new Vector3(4f, 2f, 4f), "Stone").layer = ground.layer;

        var spawn = new GameObject("SpawnManager").AddComponent<SpawnManager>();
        spawn.transform.SetParent(root, false);
        var point = new GameObject("PlayerSpawnPoint").transform;
        point.SetParent(spawn.transform, false);
        point.localPosition = new Vector3(0f, 2.05f, 5f);
        spawn.Place(point, at + new Vector3(0f, 0f, 40f));

        Shop<ItemPurchasable>(root, "ItemShop", new Vector3(-8f, 2f, 8f)).Sell(GameInfo.GetSpawnable("Pistol"));
        Shop<BulletPurchasable>(root, "BulletShop", new Vector3(-10f, 2f, 8f));
        Shop<AttachmentPurchasable>(root, "AttachmentShop", new Vector3(-12f, 2f, 8f));
        GameObject npc = Block(root, "Fisherman", new Vector3(8f, 3f, 8f), new Vector3(1f, 2f, 1f), "Cloth");
        npc.AddComponent<NPC>();
        npc.AddComponent<NPCInteractable>();
        npc.AddComponent<QuestInteractable>();
        GameObject casino = new GameObject("Casino");
        casino.transform.SetParent(root, false);
        casino.transform.localPosition = new Vector3(10f, 2f, -12f);
        casino.AddComponent<LocalCasino>();
        Block(casino.transform, "SlotMachine", new Vector3(0f, 1f, 0f), Vector3.one, "Metal").AddComponent<SlotMachine>();
        Block(casino.transform, "BetButton", new Vector3(2f, 1f, 0f), Vector3.one * 0.5f, "Metal").AddComponent<BetButton>();
        Block(casino.transform, "CasinoBox", new Vector3(4f, 1f, 0f), Vector3.one, "Wood").AddComponent<CasinoBox>();
        Boat.Build(root, new Vector3(0f, 0.5f, 36f));

        Item radio = GameInfo.GetSpawnable("Radio");
        if (radio != null) Instantiate(radio, at + new Vector3(3f, 2.2f, -3f), Quaternion.identity);

        var deco = new GameObject("Decorations").AddComponent<DecorationManager>();
        deco.transform.SetParent(root, false);
        for (int i = 0; i < 3; i++)
        {
            GameObject plant = Block(deco.transform, "Plant" + i, new Vector3(-20f + i * 6f, 3f, -20f), new Vector3(1f, 2f, 1f), "Leaves");
            Destroy(plant.GetComponent<BoxCollider>());
            plant.GetComponent<MeshRenderer>().sharedMaterial.SetColor("_BaseColor", new Color(0.25f, 0.6f, 0.3f));
            Mesh mesh = plant.GetComponent<MeshFilter>().sharedMesh;
            var green = new Color32[mesh.vertexCount];
            for (int v = 0; v < green.Length; v++) green[v] = new Color32(40, 160, 60, 255);
            mesh.colors32 = green;
        }

        // A jetty by the boat: one solid deck, planks laid across it (a plank mesh lies along x).
        GameObject jetty = new GameObject("Jetty");
        jetty.layer = ground.layer;
        jetty.transform.SetParent(root, false);
        jetty.transform.localPosition = new Vector3(-6f, 1.9f, 31.6f);
        jetty.AddComponent<BoxCollider>().size = new Vector3(2f, 0.2f, 3.2f);
        var plank = new Mesh { name = "Plank", bounds = new Bounds(Vector3.zero, new Vector3(2f, 0.1f, 0.3f)) };
        Material wood = Surface("Wood");
        for (int i = 0; i < 10; i++)
        {
            var board = new GameObject("Plank" + i);
            board.transform.SetParent(jetty.transform, false);
            board.transform.localPosition = new Vector3(0f, 0.05f, -1.44f + i * 0.32f);
            board.AddComponent<MeshFilter>().sharedMesh = plank;
            board.AddComponent<MeshRenderer>().sharedMaterial = wood;
        }
    }

    private static T Shop<T>(Transform root, string name, Vector3 at) where T : Interactable
    {
        GameObject go = Block(root, name, at + Vector3.up, Vector3.one, "Wood");
        return go.AddComponent<T>();
    }

    /// <summary>A box with a mesh, a material with an albedo texture, and a solid collider.</summary>
    internal static GameObject Block(Transform parent, string name, Vector3 local, Vector3 size, string material)
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        go.transform.localScale = size;
        go.GetComponent<MeshRenderer>().sharedMaterial = Surface(material);
        return go;
    }

    /// <summary>A lit material with an albedo texture of a usual size.</summary>
    private static Material Surface(string material)
    {
        var mat = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = material };
        mat.SetTexture("_BaseMap", new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = material + "Albedo" });
        return mat;
    }
}

public sealed class WaterManager : MonoBehaviour
{
    private static WaterManager _instance;
    private static float _waterLevel;
    private Renderer[] _waterTiles;
    private Transform _mainWater;
    private Material _waterMat;

    public static float WaterHeight => _waterLevel;

    private void Awake()
    {
        _instance = this;
        _waterMat = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Water" };
        _mainWater = new GameObject("MainWater").transform;
        _mainWater.SetParent(transform, false);
        var tiles = new List<Renderer>();
        for (int i = 0; i < 4; i++)
        {
            var tile = new GameObject("WaterTile" + i);
            tile.transform.SetParent(_mainWater, false);
            tile.transform.localPosition = new Vector3((i % 2) * 1000f - 500f, 0f, (i / 2) * 1000f - 500f);
            tile.transform.localScale = new Vector3(100f, 1f, 100f);
            tile.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(PrimitiveType.Plane);
            var r = tile.AddComponent<MeshRenderer>();
            r.sharedMaterial = _waterMat;
            tiles.Add(r);
        }
        _waterTiles = tiles.ToArray();
    }

    public static float GetWaterHeight(Vector3 at)
    {
        return _waterLevel;
    }

    /// <summary>The sea sits at the water level.</summary>
    private void SnapAllWaterTiles()
    {
        Vector3 p = _mainWater.position;
        _mainWater.position = new Vector3(p.x, _waterLevel, p.z);
        foreach (Renderer r in _waterTiles)
        {
            Vector3 t = r.transform.position;
            r.transform.position = new Vector3(t.x, _waterLevel, t.z);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        SnapAllWaterTiles();
    }
}

public sealed class SpawnManager : MonoBehaviour
{
    private Transform _playerSpawnPoint;
    private Boat _boatPrefab;

    public static Vector3 BoatSpawnPos { get; private set; }

    internal Transform SpawnPoint => _playerSpawnPoint;

    internal void Place(Transform spawnPoint, Vector3 boatDock)
    {
        _playerSpawnPoint = spawnPoint;
        BoatSpawnPos = boatDock;
    }
}

/// <summary>The island's level decorations (plants and props), switched as a group.</summary>
public sealed class DecorationManager : MonoBehaviour
{
    public void ToggleLevelDecorations(bool to)
    {
        foreach (Transform child in transform) child.gameObject.SetActive(to);
    }
}

public sealed class MainLava : MonoBehaviour
{
    public void TouchLava(Collider col)
    {
    }
}

public sealed class ExtraLava : MonoBehaviour
{
}
