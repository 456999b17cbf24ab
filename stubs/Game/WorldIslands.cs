// Stand-in for the game's islands: IslandManager loads an island as a plain scene (ground, spawn
// point, water, shops, NPCs, casino, boat, radio and plants), Island marks the current one,
// WaterManager keeps the sea level and its tiles, SpawnManager the spawn point, and the
// decorations and lava pieces the arenas touch.
using System.Runtime.CompilerServices;
using UnityEngine;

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
    }

    public static IslandInfo GetIslandInfo(int index)
    {
        return _instance != null && index >= 0 && index < _instance._islandInfos.Length ? _instance._islandInfos[index] : null;
    }

    public static void LoadIsland(byte island)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnIslandChange(byte island)
    {
    }
}

public sealed class Island : MonoBehaviour
{
    public static Island CurIsland { get; private set; }
}

public sealed class WaterManager : MonoBehaviour
{
    private static WaterManager _instance;
    private static float _waterLevel;
    private Renderer[] _waterTiles;
    private Transform _mainWater;
    private Material _waterMat;

    public static float WaterHeight => _waterLevel;

    public static float GetWaterHeight(Vector3 at)
    {
        return _waterLevel;
    }

    private void SnapAllWaterTiles()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
    }
}

public sealed class SpawnManager : MonoBehaviour
{
    private Transform _playerSpawnPoint;
    private Boat _boatPrefab;

    public static Vector3 BoatSpawnPos { get; private set; }
}

public sealed class DecorationManager : MonoBehaviour
{
    public void ToggleLevelDecorations(bool to)
    {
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
