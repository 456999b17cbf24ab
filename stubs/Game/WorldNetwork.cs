// Stand-in for the game's networking side: Server (its RPCs, spawns, hits and teleports), the
// island networking (OnlineIslandManager), the Steam manager with the current lobby, and the chat
// (OnlineChatManager sends a line to the lobby, ChatManager shows received lines in the feed).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Transporting;
using Steamworks;
using UnityEngine;

public sealed class Server : NetworkBehaviour
{
    public static Server Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitPlayer(Player target, int damage, Vector3 force, Vector3 point, byte reason, Player attacker)
    {
        RpcLogic___HitPlayer___2449261505(target, damage, force, point, reason, attacker);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___HitPlayer___2449261505(Player target, int damage, Vector3 force, Vector3 point, byte reason, Player attacker)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___TeleportPlayer___3852204532(Player player, Vector3 pos, float yaw)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___BuyItem___4197152275(Player buyer, ItemPurchasable shop)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___PlaceBet___1246646286(Player player, int amount)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___ClientSpokeToNpc___1246646286(Player player, int npc)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___TakeItemFromNpc___1382779195(Player player, Item item)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendBoatInput(Vector2 input)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcReader___SendBoatInput___1949707525(object reader, Channel channel, NetworkConnection conn)
    {
    }

    public void SetDriver(Player player)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcReader___SetDriver___3849956746(object reader, Channel channel, NetworkConnection conn)
    {
    }
}

public sealed class OnlineIslandManager : NetworkBehaviour
{
    public static OnlineIslandManager Instance { get; private set; }
    public static byte CurIsland { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartServer()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartClient()
    {
    }

    public void SpawnIsland(byte island)
    {
        CurIsland = island;
    }

    public void UnlockIsland(byte island)
    {
    }

    public static void ToggleTeleportPlayers(bool to)
    {
    }
}

public static class SteamManager
{
    public static CSteamID CurrentLobbyID { get; private set; }
}

public sealed class OnlineChatManager : MonoBehaviour
{
    public static OnlineChatManager Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    public void SendChatMessage(ulong lobby, string message)
    {
    }
}

public static class ChatManager
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ChatMessage(string message)
    {
    }
}
