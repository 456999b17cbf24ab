// Stand-in for the game's networking side: Server (its RPCs, player spawns, hits and teleports),
// the island networking (OnlineIslandManager), the Steam manager with the current lobby, and the
// chat (OnlineChatManager sends a line to the lobby, ChatManager shows received lines in the feed).
// A server RPC runs its RpcLogic body on the host; a client's call goes to the host, which this
// process doesn't hold.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet.Connection;
using FishNet.Managing;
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

    /// <summary>Starts this peer as the host: the save's server, its Steam lobby, the local player.</summary>
    internal void Host(string saveName, bool useSteam, bool isPublic)
    {
        SaveManager.CreateServer(saveName);
        if (useSteam) SteamManager.CurrentLobbyID = SteamMatchmaking.CreateLobby(isPublic);
        NetworkManager.Start(true);
        SpawnPlayer(SteamFriends.GetPersonaName(), SteamUser.GetSteamID().m_SteamID, NetworkManager.Local);
    }

    /// <summary>A remote client joins this host: it enters the lobby and its player spawns.</summary>
    internal Player Join(string name, ulong steamId)
    {
        SteamMatchmaking.JoinLobby(SteamManager.CurrentLobbyID, new CSteamID(steamId));
        return SpawnPlayer(name, steamId, NetworkManager.NewRemote());
    }

    /// <summary>This peer joins a remote host's lobby; the client connects a moment later.</summary>
    internal void JoinLobby(string hostName, ulong hostSteamId)
    {
        var lobby = new CSteamID(109775240000000000UL + hostSteamId % 1000000000UL);
        SteamMatchmaking.JoinLobby(lobby, new CSteamID(hostSteamId));
        SteamMatchmaking.JoinLobby(lobby, SteamUser.GetSteamID());
        SteamManager.CurrentLobbyID = lobby;
        ButtonManager.HideMenu();
        StartCoroutine(Connect(hostName, hostSteamId));
    }

    private IEnumerator Connect(string hostName, ulong hostSteamId)
    {
        yield return new WaitForSeconds(0.5f);
        NetworkManager.Start(false);
        SpawnPlayer(SteamFriends.GetPersonaName(), SteamUser.GetSteamID().m_SteamID, NetworkManager.Local);
        SpawnPlayer(hostName, hostSteamId, NetworkManager.NewRemote());
        MainMenuManager.CrashAnimation();
        yield return new WaitForSeconds(2f);
        MainMenuManager.HideBoat();
        if (Object.FindObjectOfType<TutorialManager>() == null) new GameObject("TutorialManager").AddComponent<TutorialManager>();
        BoatManager.TrySpawnBoat();
    }

    private static Player SpawnPlayer(string name, ulong steamId, NetworkConnection owner)
    {
        Player p = Player.Create(name, steamId);
        Instance.Spawn(p.gameObject, owner);
        Vector3 at = OnlineIslandManager.SpawnPoint(out float yaw) + Quaternion.Euler(0f, PlayerManager.Players.Count * 50f, 0f) * Vector3.forward * 1.5f;
        p.LocalTeleport(at, yaw, true);
        return p;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitPlayer(Player target, int damage, Vector3 force, Vector3 point, byte reason, Player attacker)
    {
        if (IsServerInitialized) RpcLogic___HitPlayer___2449261505(target, damage, force, point, reason, attacker);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___HitPlayer___2449261505(Player target, int damage, Vector3 force, Vector3 point, byte reason, Player attacker)
    {
        if (target == null || target.Vitals == null) return;
        if (attacker != null && attacker != target && !ServerSettings.FriendlyFire) return;
        target.Vitals.TakeDamage(damage);
    }

    /// <summary>The server moves a player; its owner's client applies it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___TeleportPlayer___3852204532(Player player, Vector3 pos, float yaw)
    {
        if (player != null) player.LocalTeleport(pos, yaw, true);
    }

    internal void BuyItem(Player buyer, ItemPurchasable shop)
    {
        if (IsServerInitialized) RpcLogic___BuyItem___4197152275(buyer, shop);
    }

    /// <summary>The bought item spawns in the buyer's hands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___BuyItem___4197152275(Player buyer, ItemPurchasable shop)
    {
        if (buyer == null || shop == null || shop.ItemToPurchase == null) return;
        Item item = Instantiate(shop.ItemToPurchase, buyer.transform.position + Vector3.up, Quaternion.identity);
        Spawn(item.gameObject);
        buyer.Inventory.PickUp(item);
    }

    internal void PlaceBet(Player player, int amount)
    {
        if (IsServerInitialized) RpcLogic___PlaceBet___1246646286(player, amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___PlaceBet___1246646286(Player player, int amount)
    {
        Debug.Log("[Casino] " + player.SteamName + " bets " + amount + ".");
        SlotMachineManager.RollRandom();
    }

    internal void ClientSpokeToNpc(Player player, int npc)
    {
        if (IsServerInitialized) RpcLogic___ClientSpokeToNpc___1246646286(player, npc);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___ClientSpokeToNpc___1246646286(Player player, int npc)
    {
        Debug.Log("[NPC] The fisherman talks to " + player.SteamName + ".");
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
        Boat boat = BoatManager.Boat;
        if (boat != null) boat.TrySetDriver(player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcReader___SetDriver___3849956746(object reader, Channel channel, NetworkConnection conn)
    {
    }
}

public sealed class OnlineIslandManager : NetworkBehaviour
{
    private static bool _teleportPlayers;
    public static OnlineIslandManager Instance { get; private set; }
    public static byte CurIsland { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>The server opens the save's island.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartServer()
    {
        SaveManager.ServerSaveObject save = SaveManager.CurServerSave;
        SpawnIsland(save != null ? save.SpawnedIsland : (byte)0);
    }

    /// <summary>A client loads the island the server is on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartClient()
    {
        if (IsServerInitialized) return;
        IslandManager.LoadIsland(CurIsland);
        IslandManager.OnIslandChange(CurIsland);
    }

    /// <summary>Server: every peer moves to this island.</summary>
    public void SpawnIsland(byte island)
    {
        CurIsland = island;
        IslandManager.LoadIsland(island);
        IslandManager.OnIslandChange(island);
    }

    public void UnlockIsland(byte island)
    {
        SaveManager.ServerSaveObject save = SaveManager.CurServerSave;
        if (save != null && island > save.MaxIsland) save.MaxIsland = island;
    }

    /// <summary>With this set, the next island change moves this peer's players to its spawn.</summary>
    public static void ToggleTeleportPlayers(bool to)
    {
        _teleportPlayers = to;
    }

    internal static void TeleportWaiting()
    {
        if (!_teleportPlayers) return;
        _teleportPlayers = false;
        Vector3 at = SpawnPoint(out float yaw);
        foreach (Player p in PlayerManager.Players)
            if (p != null && (p.IsServerInitialized || p.IsOwner)) p.LocalTeleport(at, yaw, true);
    }

    internal static Vector3 SpawnPoint(out float yaw)
    {
        yaw = 0f;
        foreach (SpawnManager sm in FindObjectsOfType<SpawnManager>())
        {
            if (sm.SpawnPoint == null) continue;
            yaw = sm.SpawnPoint.eulerAngles.y;
            return sm.SpawnPoint.position;
        }
        return Vector3.up * 2f;
    }
}

public static class SteamManager
{
    public static CSteamID CurrentLobbyID { get; internal set; }
}

public sealed class OnlineChatManager : MonoBehaviour
{
    public static OnlineChatManager Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>The lines this peer sent, oldest first.</summary>
    internal static readonly List<string> Sent = new List<string>();

    /// <summary>The line goes to the lobby chat; every member, this one included, receives it.</summary>
    public void SendChatMessage(ulong lobby, string message)
    {
        if (lobby == 0) return;
        Sent.Add(message);
        ChatManager.ChatMessage(SteamFriends.GetPersonaName() + ": " + message);
    }
}

public static class ChatManager
{
    /// <summary>The chat feed, as shown on screen.</summary>
    internal static readonly List<string> Feed = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ChatMessage(string message)
    {
        Feed.Add(message);
    }
}
