// Stand-in for the game's interactables on an island: shops (item, bullet and attachment
// purchasables), NPCs and their quests, and the casino (bet buttons, slot machines, card boxes).
// Using one sends the request to the server, which sells, talks or rolls.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Interactable : MonoBehaviour
{
    private GameObject[] _modelsToOutline;

    protected virtual void Awake()
    {
        _modelsToOutline = new[] { gameObject };
    }

    public void ToggleIsInteractable(bool to)
    {
    }

    public virtual void Interact(Player player)
    {
    }
}

public class Purchasable : Interactable
{
}

public sealed class ItemPurchasable : Purchasable
{
    private Item _itemToPurchase;

    internal void Sell(Item item)
    {
        _itemToPurchase = item;
    }

    internal Item ItemToPurchase => _itemToPurchase;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Interact(Player player)
    {
        Server.Instance.BuyItem(player, this);
    }
}

public sealed class BulletPurchasable : Purchasable
{
    /// <summary>Fills the held gun's magazine.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Interact(Player player)
    {
        Weapon gun = player.Holding != null && player.Holding.HeldItem != null ? player.Holding.HeldItem.Weapon : null;
        if (gun != null && gun.Attachments != null) gun.Ammo = gun.Attachments.AmmoPerMag;
    }
}

public sealed class AttachmentPurchasable : Purchasable
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Interact(Player player)
    {
    }
}

public sealed class NPC : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnInteract(Player player)
    {
        Server.Instance.ClientSpokeToNpc(player, GetInstanceID());
    }
}

public sealed class NPCInteractable : Interactable
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Interact(Player player)
    {
        GetComponent<NPC>().OnInteract(player);
    }
}

public sealed class QuestInteractable : Interactable
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Interact(Player player)
    {
        Debug.Log("[Quest] " + name + " gives " + player.SteamName + " a quest.");
    }
}

public sealed class BetButton : Interactable
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Interact(Player player)
    {
        Server.Instance.PlaceBet(player, 10);
    }
}

public sealed class SlotMachine : MonoBehaviour
{
}

public static class SlotMachineManager
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void RollRandom()
    {
        Debug.Log("[Casino] The slot machine rolls " + Random.Range(0, 10) + " " + Random.Range(0, 10) + " " + Random.Range(0, 10) + ".");
    }
}

public sealed class CasinoBox : MonoBehaviour
{
}

public sealed class LocalCasino : MonoBehaviour
{
}
