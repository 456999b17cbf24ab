// Stand-in for the game's registries: GameInfo (the spawnable item prefabs by name and by id, the
// creature prefabs, the physics layer masks), ItemManager (the live items) and AudioManager (the
// global sound clips, silent here).
using System.Collections.Generic;
using UnityEngine;

public static class GameInfo
{
    private const int Level = 6;
    private const int Players = 7;
    private const int Boats = 8;
    /// <summary>Loose items lie on the "Item" layer, which projectiles pass through.</summary>
    internal const int ItemLayer = 9;

    private static readonly Dictionary<string, Item> _nameToSpawnable = new Dictionary<string, Item>();
    private static readonly Dictionary<byte, Item> _allItems = new Dictionary<byte, Item>();
    private static readonly List<Creature> _allCreatures = new List<Creature>();

    /// <summary>Island ground is on the "Level" layer, players on "Player", boats on "Boat".</summary>
    public static readonly LayerMask LevelLayer = 1 << Level;
    public static readonly LayerMask PlayerLayers = 1 << Players;
    public static readonly LayerMask BoatLayer = 1 << Boats;
    public static readonly LayerMask CanJumpOnLayers = (1 << Level) | (1 << Boats);
    public static readonly LayerMask LegStepOnLayers = (1 << Level) | (1 << Boats);
    public static readonly LayerMask ProjectileHitLayer = 1 | (1 << Level) | (1 << Players) | (1 << Boats);

    static GameInfo()
    {
        LayerMask.Name(Level, "Level");
        LayerMask.Name(Players, "Player");
        LayerMask.Name(Boats, "Boat");
        LayerMask.Name(ItemLayer, "Item");
    }

    /// <summary>Adds an item prefab to the spawnable tables (and to the creatures if it is one).</summary>
    internal static void Register(Item prefab)
    {
        _nameToSpawnable[prefab.name] = prefab;
        if (prefab.ID != 0) _allItems[prefab.ID] = prefab;
        if (prefab is Creature creature) _allCreatures.Add(creature);
    }

    public static Item GetSpawnable(string name)
    {
        Item prefab;
        return name != null && _nameToSpawnable.TryGetValue(name, out prefab) ? prefab : null;
    }

    /// <summary>With true, every creature alive in the world is killed.</summary>
    public static void ToggleAllCreaturesKilled(bool killed)
    {
        if (!killed) return;
        foreach (Creature creature in Object.FindObjectsOfType<Creature>())
            Object.Destroy(creature.gameObject);
    }
}

public static class ItemManager
{
    /// <summary>The live items by their transform.</summary>
    public static Dictionary<Transform, Item> Items { get; } = new Dictionary<Transform, Item>();
}

public static class AudioManager
{
    /// <summary>Plays one of the clips named baseName + a number from min to max.</summary>
    public static void PlayRandomGlobalClip(string baseName, int min, int max, bool loop, float volume, float pitchRange)
    {
    }

    public static void PlayGlobalClip(string clipName, bool randomPitch, float pitch, float delay, bool loop)
    {
    }
}
