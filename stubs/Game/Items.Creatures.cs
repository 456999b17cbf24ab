// Stand-in for the game's creatures: a creature is an item (caught, carried, spawned), some are
// bosses, and attacking kinds such as the pufferfish (the sea urchin) fly at a target player and
// prick them. BossManager starts a boss fight when a boss creature appears.
using System.Runtime.CompilerServices;
using UnityEngine;

public enum BossType
{
    None = 0,
    SmallBoss = 1,
    Boss = 2
}

public class Creature : Item
{
    private BossType _bossType;

    public BossType BossType => _bossType;

    public override void OnStartServer()
    {
        base.OnStartServer();
        BossManager.InitializeBossFight(this);
    }
}

/// <summary>A spiked fish that, once it has a target, flies at that player and pricks them.</summary>
public class Pufferfish : Creature
{
    private const byte SpikeReason = 4;
    /// <summary>Top speed toward the target and how fast it turns its velocity there.</summary>
    private const float Speed = 6f;
    private const float Steer = 20f;
    /// <summary>How close to the body it pricks, and how often.</summary>
    private const float Reach = 0.6f;
    private const float PrickEvery = 1f;

    private Player _target;
    private int _damage = 10;

    /// <summary>The player it flies at, or null.</summary>
    internal Player Target => _target;
    private float _nextPrick;

    /// <summary>On the server, steers the body at the living target and pricks it on contact,
    /// credited to whoever released the fish.</summary>
    private void FixedUpdate()
    {
        if (_target == null || !IsServerInitialized || !PlayerManager.AlivePlayers.Contains(_target)) return;
        Rigidbody rig = Rig;
        if (rig == null || rig.isKinematic || Holder != null) return;
        Vector3 at = NearestBodyPoint(_target, transform.position);
        Vector3 to = at - transform.position;
        if (to.magnitude <= Reach && Time.time >= _nextPrick)
        {
            _nextPrick = Time.time + PrickEvery;
            ServerHit(_target, _damage, to.normalized, at, SpikeReason, LastPlayer);
        }
        Vector3 want = to.sqrMagnitude > 1E-6f ? to.normalized * Speed : Vector3.zero;
        rig.linearVelocity = Vector3.MoveTowards(rig.linearVelocity, want, Steer * Time.fixedDeltaTime);
    }
}

public class AttackingFish : Creature
{
    private Player _target;
}

public static class BossManager
{
    /// <summary>Starts the fight with a boss creature that has just spawned.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitializeBossFight(Creature creature)
    {
        if (creature == null || creature.BossType == BossType.None) return;
    }
}
