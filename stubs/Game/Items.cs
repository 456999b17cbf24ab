// Stand-in for the game's item base and its plain kinds: Item (a networked object a player picks up,
// holds, drops, skins and destroys), its type and skins, the rigidbody sync, tools, explosives and
// the explosion manager, fish, birds, fishing rods and the radio.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet.Object;
using UnityEngine;

public enum ItemType
{
    Other = 0,
    Weapon = 1
}

/// <summary>One skin of an item, by name.</summary>
public sealed class ItemSkin
{
    public string Name { get; }

    internal ItemSkin(string name) { Name = name; }
}

/// <summary>The skins an item can wear; an item's CurSkin indexes Skins.</summary>
public sealed class SkinPreset
{
    public IReadOnlyList<ItemSkin> Skins { get; }

    internal SkinPreset(params ItemSkin[] skins) { Skins = skins; }
}

public class Item : NetworkBehaviour
{
    public Player Holder { get; internal set; }
    public Player LastPlayer { get; private set; }
    public byte ID { get; internal set; }
    public ItemType Type { get; internal set; }
    public bool IsQuestItem { get; internal set; }
    public SkinPreset SkinPreset { get; internal set; }
    public byte CurSkin { get; private set; }
    public Transform HandModelRight { get; internal set; }
    public Transform HandModelLeft { get; internal set; }

    public Rigidbody Rig => GetComponent<Rigidbody>();
    public RigidbodySync RigidbodySync => GetComponent<RigidbodySync>();

    public Weapon Weapon => this as Weapon;
    public Melee Melee => this as Melee;
    public Tool Tool => this as Tool;
    public Explosive Explosive => this as Explosive;
    public Creature Creature => this as Creature;
    public Fish Fish => this as Fish;
    public Bird Bird => this as Bird;
    public FishingRod FishingRod => this as FishingRod;
    public DeadPlayer DeadPlayer => GetComponent<DeadPlayer>();

    /// <summary>Live items are listed in ItemManager.Items by their transform.</summary>
    protected virtual void Awake()
    {
        ItemManager.Items[transform] = this;
    }

    protected virtual void OnDestroy()
    {
        Item listed;
        if (ItemManager.Items.TryGetValue(transform, out listed) && ReferenceEquals(listed, this))
            ItemManager.Items.Remove(transform);
    }

    public virtual ExplosionInfo GetExplosionInfo() { return null; }

    public void ServerSetSkin(byte skin)
    {
        if (SkinPreset == null || skin >= SkinPreset.Skins.Count) return;
        CurSkin = skin;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnPickUp(Player player)
    {
        Holder = player;
        LastPlayer = player;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDrop()
    {
        Holder = null;
    }

    /// <summary>Removes the item from the game for the given reason; 255 as the slot means none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyItem(byte byteReason, byte slotIndex)
    {
        Holder = null;
        Despawn(gameObject);
    }
}

/// <summary>Keeps an item's rigidbody in step over the network; here it drives the local body.</summary>
public class RigidbodySync : MonoBehaviour
{
    public void SetKinematic(bool kinematic)
    {
        Rigidbody rb = GetComponent<Rigidbody>();
        if (rb != null) rb.isKinematic = kinematic;
    }

    /// <summary>Lets the body move on its own physics here, starting at this velocity.</summary>
    public void StartSimulateLocal(Vector3 velocity, Quaternion rotation)
    {
        Rigidbody rb = GetComponent<Rigidbody>();
        if (rb == null) return;
        rb.isKinematic = false;
        rb.linearVelocity = velocity;
    }
}

public class Tool : Item
{
    public Renderer HandsMesh { get; internal set; }

    /// <summary>Shows the animated hands that hold the tool.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryActivateAnimatedHands()
    {
        if (HandsMesh != null) HandsMesh.enabled = true;
    }
}

/// <summary>How an explosion hits.</summary>
public sealed class ExplosionInfo
{
}

public class Explosive : Item
{
    private ExplosionInfo _explosionInfo = new ExplosionInfo();

    public Player PlayerWhoForcedExplosion { get; private set; }

    public override ExplosionInfo GetExplosionInfo() { return _explosionInfo; }
}

public static class ExplosionManager
{
    /// <summary>Sets off an explosion at the item, run by the server.</summary>
    public static void ServerExplode(Item item, ExplosionInfo info)
    {
    }
}

public class Fish : Item
{
}

public class Bird : Item
{
}

public class FishingRod : Item
{
}

/// <summary>A radio that plays music; it sits on an item or under one.</summary>
public class Radio : MonoBehaviour
{
}
