// Stand-in for the game's interactables on an island: shops (item, bullet and attachment
// purchasables), NPCs and their quests, and the casino (bet buttons, slot machines, card boxes).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Interactable : MonoBehaviour
{
    private GameObject[] _modelsToOutline;
    private bool _isInteractable = true;

    public void ToggleIsInteractable(bool to)
    {
        _isInteractable = to;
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

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Interact(Player player)
    {
    }
}

public sealed class BulletPurchasable : Purchasable
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Interact(Player player)
    {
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
    }
}

public sealed class NPCInteractable : Interactable
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Interact(Player player)
    {
    }
}

public sealed class QuestInteractable : Interactable
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Interact(Player player)
    {
    }
}

public sealed class BetButton : Interactable
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Interact(Player player)
    {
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
    }
}

public sealed class CasinoBox : MonoBehaviour
{
}

public sealed class LocalCasino : MonoBehaviour
{
}
