// Stand-in for the game's item base and its plain kinds: Item (a networked object a player picks up,
// holds, drops, skins and destroys), its type and skins, the rigidbody sync, tools, explosives and
// the explosion manager (an explosion hurts the players in its radius through the server's hit),
// fish, birds, fishing rods and the radio.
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
    public Player Holder { get; private set; }
    public Player LastPlayer { get; private set; }
    public byte ID { get; internal set; }
    public ItemType Type { get; internal set; }
    public bool IsQuestItem { get; }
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

    /// <summary>Held: physics off, colliders off, hand models shown; loose: the other way round.</summary>
    internal void SetHeld(bool held)
    {
        Rigidbody rig = Rig;
        if (rig != null)
        {
            rig.isKinematic = held;
            rig.linearVelocity = Vector3.zero;
            rig.angularVelocity = Vector3.zero;
        }
        foreach (Collider c in GetComponentsInChildren<Collider>(true)) c.enabled = !held;
        ShowHandModel(HandModelRight, held);
        ShowHandModel(HandModelLeft, held);
    }

    private static void ShowHandModel(Transform model, bool show)
    {
        if (model == null) return;
        foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true)) r.enabled = show;
    }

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

    /// <summary>Removes the item from its holder and from the game for the given reason; 255 as
    /// the slot means none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyItem(byte byteReason, byte slotIndex)
    {
        if (Holder != null && Holder.Inventory != null) Holder.Inventory.RemoveItem(this);
        Holder = null;
        Despawn(gameObject);
    }

    /// <summary>True on the peer that runs the server: only it applies hits.</summary>
    internal static bool ServerRuns => Server.Instance != null && Server.Instance.IsServerInitialized;

    /// <summary>A hit by an item, applied by the server only, through Server.HitPlayer.</summary>
    internal static void ServerHit(Player target, int damage, Vector3 force, Vector3 point, byte reason, Player attacker)
    {
        if (target == null || damage <= 0 || !ServerRuns) return;
        Server.Instance.HitPlayer(target, damage, force, point, reason, attacker);
    }

    /// <summary>The point of a player's body (its solid colliders) nearest to a spot.</summary>
    internal static Vector3 NearestBodyPoint(Player player, Vector3 from)
    {
        Vector3 best = player.transform.position + Vector3.up;
        float bestSq = float.MaxValue;
        foreach (Collider c in player.GetComponentsInChildren<Collider>())
        {
            if (!c.enabled || c.isTrigger || c.GetComponentInParent<Item>(true) != null) continue;
            Vector3 p = c.ClosestPoint(from);
            float sq = (p - from).sqrMagnitude;
            if (sq < bestSq)
            {
                bestSq = sq;
                best = p;
            }
        }
        return best;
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
    public Renderer HandsMesh { get; }

    /// <summary>Shows the animated hands that hold the tool.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryActivateAnimatedHands()
    {
        if (HandsMesh != null) HandsMesh.enabled = true;
    }
}

/// <summary>How an explosion hits: the damage at its centre (falling to nothing at the edge), its
/// radius and the push it gives.</summary>
public sealed class ExplosionInfo
{
    internal readonly int Damage;
    internal readonly float Radius;
    internal readonly float Force;

    internal ExplosionInfo(int damage, float radius, float force)
    {
        Damage = damage;
        Radius = radius;
        Force = force;
    }
}

public class Explosive : Item
{
    private ExplosionInfo _explosionInfo;

    public Player PlayerWhoForcedExplosion { get; private set; }

    internal void Configure(ExplosionInfo info) { _explosionInfo = info; }

    public override ExplosionInfo GetExplosionInfo() { return _explosionInfo; }
}

public static class ExplosionManager
{
    private const byte ExplosionReason = 3;
    private const int Kept = 8;

    /// <summary>One explosion as the world saw it: where, how far it reached, whom it hurt.</summary>
    internal sealed class Blast
    {
        internal Vector3 Point;
        internal float Radius;
        internal Player Attacker;
        internal readonly List<KeyValuePair<Player, int>> Hurt = new List<KeyValuePair<Player, int>>();
    }

    /// <summary>The latest explosions, oldest first.</summary>
    internal static List<Blast> Recent { get; } = new List<Blast>();

    /// <summary>Sets off an explosion at the item, run by the server: every living player in the
    /// radius is hit, credited to whoever set it off; the explosive is used up.</summary>
    public static void ServerExplode(Item item, ExplosionInfo info)
    {
        if (item == null || info == null || !Item.ServerRuns) return;
        Vector3 center = item.transform.position;
        Explosive explosive = item as Explosive;
        Player attacker = explosive != null && explosive.PlayerWhoForcedExplosion != null
            ? explosive.PlayerWhoForcedExplosion : item.LastPlayer;
        var blast = new Blast { Point = center, Radius = info.Radius, Attacker = attacker };
        foreach (Player p in PlayerManager.AlivePlayers.ToArray())
        {
            if (p == null) continue;
            Vector3 at = Item.NearestBodyPoint(p, center);
            float d = Vector3.Distance(center, at);
            if (d > info.Radius) continue;
            int damage = Mathf.Max(1, Mathf.RoundToInt(info.Damage * (1f - d / info.Radius)));
            Vector3 push = (at - center).sqrMagnitude > 1E-6f ? (at - center).normalized : Vector3.up;
            blast.Hurt.Add(new KeyValuePair<Player, int>(p, damage));
            Item.ServerHit(p, damage, push * info.Force, at, ExplosionReason, attacker);
        }
        Recent.Add(blast);
        if (Recent.Count > Kept) Recent.RemoveAt(0);
        item.Despawn(item.gameObject);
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
