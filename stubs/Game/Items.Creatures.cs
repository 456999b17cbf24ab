// Stand-in for the game's creatures: a creature is an item (caught, carried, spawned), some are
// bosses, and attacking kinds such as the pufferfish go after a target player. BossManager starts
// a boss fight when a boss creature appears.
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

public class Pufferfish : Creature
{
    private Player _target;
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
