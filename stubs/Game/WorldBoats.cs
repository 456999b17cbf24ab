// Stand-in for the game's boats: Boat with its rigs and deck colliders, BoatManager with the
// current boat, BoatInteractable (the wheel) and BoatTrigger, and the self-driving ferry.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet.Object;
using UnityEngine;

public sealed class Boat : NetworkBehaviour
{
    private static bool _wantToDrive;
    public Transform VisualBoat;
    public Rigidbody HiddenPhysicsRig;
    public Rigidbody VisualPhysicsRig;
    public BoatTrigger BoatTrigger;
    public Player Driver { get; private set; }
    private bool _locked = true;
    private Transform _dynamicObjectColsHolder;
    private Rigidbody _itemColsHolder;
    private Vector3 _curLerpedPos;
    private Vector3 _lastPos;
    private Vector3 _lastFramePos;
    private Vector3 _serverPos;
    private Quaternion _curLerpedRot;
    private Quaternion _lastRot;
    private Quaternion _lastFrameRot;
    private Vector3 _serverRot;

    /// <summary>The island's boat at its dock: hull, deck, wheel, trigger and rigs.</summary>
    internal static Boat Build(Transform island, Vector3 dock)
    {
        var go = new GameObject("Boat");
        go.transform.SetParent(island, false);
        go.transform.localPosition = dock;
        go.layer = LayerMask.NameToLayer("Boat");
        Boat boat = go.AddComponent<Boat>();
        boat.VisualBoat = Island.Block(go.transform, "VisualBoat", Vector3.zero, new Vector3(3f, 1f, 6f), "Wood").transform;
        boat.VisualBoat.gameObject.layer = go.layer;
        boat.HiddenPhysicsRig = Rig(go.transform, "HiddenPhysicsRig");
        boat.VisualPhysicsRig = Rig(go.transform, "VisualPhysicsRig");
        boat._itemColsHolder = Rig(go.transform, "ItemCols");
        boat._dynamicObjectColsHolder = new GameObject("DynamicObjectCols").transform;
        boat._dynamicObjectColsHolder.SetParent(go.transform, false);
        var trigger = new GameObject("BoatTrigger");
        trigger.transform.SetParent(go.transform, false);
        trigger.AddComponent<BoxCollider>().isTrigger = true;
        boat.BoatTrigger = trigger.AddComponent<BoatTrigger>();
        Island.Block(go.transform, "Wheel", new Vector3(0f, 1f, -2f), Vector3.one * 0.5f, "Wood").AddComponent<BoatInteractable>();
        BoatManager.SetBoat(go.GetComponentsInChildren<Collider>(), boat);
        return boat;
    }

    private static Rigidbody Rig(Transform parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        Rigidbody rb = go.AddComponent<Rigidbody>();
        rb.isKinematic = true;
        return rb;
    }

    public static void ToggleWantToDrive(bool to)
    {
        _wantToDrive = to;
    }

    public void TrySetDriver(Player player)
    {
        if (_wantToDrive && !_locked) Driver = player;
    }

    public void UnlockBoat()
    {
        _locked = false;
    }
}

public static class BoatManager
{
    private static Boat _boat;
    public static readonly Dictionary<Collider, Boat> ColToBoat = new Dictionary<Collider, Boat>();

    public static Boat Boat
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return _boat; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetBoat(Collider[] cols, Boat boat)
    {
        _boat = boat;
        foreach (Collider c in cols) ColToBoat[c] = boat;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void RemoveBoat()
    {
        _boat = null;
        ColToBoat.Clear();
    }

    /// <summary>A new player's boat waits at the island's dock.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TrySpawnBoat()
    {
        if (_boat == null) return;
        _boat.UnlockBoat();
        TryMoveBoat();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TryMoveBoat()
    {
        if (_boat != null) _boat.transform.position = SpawnManager.BoatSpawnPos;
    }
}

public sealed class BoatInteractable : Interactable
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hover(Player player)
    {
    }

    /// <summary>Takes the wheel.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Interact(Player player)
    {
        Boat.ToggleWantToDrive(true);
        Server.Instance.SetDriver(player);
    }
}

public sealed class BoatTrigger : MonoBehaviour
{
}

public sealed class SelfDrivingBoat : MonoBehaviour
{
}
