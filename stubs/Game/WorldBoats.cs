// Stand-in for the game's boats: Boat with its rigs and deck colliders, BoatManager with the
// current boat, BoatInteractable (the wheel) and BoatTrigger, and the self-driving ferry.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet.Object;
using UnityEngine;

public sealed class Boat : NetworkBehaviour
{
    public Transform VisualBoat;
    public Rigidbody HiddenPhysicsRig;
    public Rigidbody VisualPhysicsRig;
    public BoatTrigger BoatTrigger;
    public Player Driver { get; private set; }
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

    public static void ToggleWantToDrive(bool to)
    {
    }

    public void TrySetDriver(Player player)
    {
        Driver = player;
    }

    public void UnlockBoat()
    {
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

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TrySpawnBoat()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TryMoveBoat()
    {
    }
}

public sealed class BoatInteractable : Interactable
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hover(Player player)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Interact(Player player)
    {
    }
}

public sealed class BoatTrigger : MonoBehaviour
{
}

public sealed class SelfDrivingBoat : MonoBehaviour
{
}
