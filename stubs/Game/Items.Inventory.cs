// Stand-in for the game's player inventory: the items a player carries, the one in their hands
// (the player's Holding.HeldItem), picking items up, dropping them and removing them.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>The player's carried items. The one in hands sits on the right hand bone; the others
/// are stowed (inactive) until dropped.</summary>
public sealed class Inventory : MonoBehaviour
{
    /// <summary>Dropped items appear this far above the given spot, so they fall onto the ground
    /// rather than start inside it.</summary>
    private const float DropLift = 0.5f;

    private List<Item> _items = new List<Item>();

    private Player Owner => GetComponentInParent<Player>(true);

    /// <summary>Takes a loose item into the hands (physics off, held by the right hand); the item
    /// held before is stowed. False when the item is held by someone already.</summary>
    internal bool PickUp(Item item)
    {
        Prune();
        Player player = Owner;
        if (item == null || player == null || item.Holder != null || _items.Contains(item)) return false;
        Item held = player.Holding != null ? player.Holding.HeldItem : null;
        if (held != null) held.gameObject.SetActive(false);
        _items.Add(item);
        Transform hand = player.Hands != null && player.Hands.HandBoneRight != null ? player.Hands.HandBoneRight
            : player.CamObject != null ? player.CamObject : player.transform;
        item.transform.SetParent(hand, true);
        item.transform.position = hand.position;
        item.transform.rotation = hand.rotation;
        item.gameObject.SetActive(true);
        item.SetHeld(true);
        if (player.Holding != null) player.Holding.HeldItem = item;
        item.OnPickUp(player);
        return true;
    }

    /// <summary>Server side: every carried item is dropped here.</summary>
    public void ServerDropAll(Vector3 position, Quaternion rotation)
    {
        Prune();
        foreach (Item item in _items.ToArray()) Drop(item, position + Vector3.up * DropLift, rotation);
    }

    /// <summary>The item in hands leaves them and falls just in front of the player; false when
    /// the hands are empty.</summary>
    internal bool DropHeld()
    {
        Player player = Owner;
        Item held = player != null && player.Holding != null ? player.Holding.HeldItem : null;
        if (held == null) return false;
        Drop(held, player.transform.position + player.transform.forward * 0.6f + Vector3.up * DropLift, player.transform.rotation);
        return true;
    }

    /// <summary>Takes the item out of the inventory (and out of the hands) without dropping it.</summary>
    public void RemoveItem(Item item)
    {
        Forget(item);
    }

    /// <summary>The item leaves the hands into the world here and falls with its physics.</summary>
    private void Drop(Item item, Vector3 position, Quaternion rotation)
    {
        if (item == null || !Forget(item)) return;
        item.transform.SetParent(null, true);
        SceneManager.MoveGameObjectToScene(item.gameObject, SceneManager.GetActiveScene());
        item.transform.position = position;
        item.transform.rotation = rotation;
        item.gameObject.SetActive(true);
        item.SetHeld(false);
        item.OnDrop();
    }

    private bool Forget(Item item)
    {
        bool had = _items.Remove(item);
        Player player = Owner;
        if (player != null && player.Holding != null && ReferenceEquals(player.Holding.HeldItem, item))
            player.Holding.HeldItem = null;
        return had;
    }

    /// <summary>Destroyed items leave the list.</summary>
    private void Prune()
    {
        _items.RemoveAll(i => i == null);
    }
}
