// Stand-in for the game's weapons: guns (ammo, reload, cooldown, attachments), melee weapons with
// their attack and return phases, the attachment set of a gun (sights, barrels, laser, extended
// magazine, bullet upgrades), and the projectiles with the manager that reports their hits.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet.Object.Synchronizing;
using UnityEngine;

public class Weapon : Item
{
    private bool _isReloading;
    private float _fireInterval = 0.2f;
    private float _nextShot;

    public int Ammo { get; set; }
    public Attachments Attachments => GetComponentInChildren<Attachments>(true);

    /// <summary>A new copy starts with a full magazine.</summary>
    protected override void Awake()
    {
        base.Awake();
        Attachments attachments = Attachments;
        Ammo = attachments != null ? attachments.AmmoPerMag : 0;
    }

    private bool HasCooldown() { return Time.time < _nextShot; }

    /// <summary>Fires one shot unless reloading, empty or on cooldown.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot()
    {
        if (_isReloading || Ammo <= 0 || HasCooldown()) return;
        Ammo--;
        _nextShot = Time.time + _fireInterval;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnPickUp(Player player)
    {
        base.OnPickUp(player);
    }
}

public class Melee : Item
{
    private const float AttackTime = 0.25f;
    private const float ReturnTime = 0.25f;

    private bool _queuedAttack;
    private bool[] _isAttacking = new bool[1];
    private bool[] _isReturning = new bool[1];
    private float _phaseEnd;

    /// <summary>Copies share no attack state with their prefab.</summary>
    protected override void Awake()
    {
        base.Awake();
        _queuedAttack = false;
        _isAttacking = new bool[1];
        _isReturning = new bool[1];
    }

    /// <summary>The holder swings; a swing asked for mid-attack waits in the queue.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartAttacking()
    {
        if (_isAttacking[0] || _isReturning[0])
        {
            _queuedAttack = true;
            return;
        }
        ObserverStartAttacking();
    }

    /// <summary>The attack as every peer plays it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ObserverStartAttacking()
    {
        _queuedAttack = false;
        _isReturning[0] = false;
        _isAttacking[0] = true;
        _phaseEnd = Time.time + AttackTime;
    }

    private void Update()
    {
        if (Time.time < _phaseEnd) return;
        if (_isAttacking[0])
        {
            _isAttacking[0] = false;
            _isReturning[0] = true;
            _phaseEnd = Time.time + ReturnTime;
        }
        else if (_isReturning[0])
        {
            _isReturning[0] = false;
            if (_queuedAttack) ObserverStartAttacking();
        }
    }
}

/// <summary>What an attachment is, as the shop and the gun name it.</summary>
public sealed class AttachmentInfo : UnityEngine.Object
{
    private string _name;

    public string NameLocalized { get; }

    internal AttachmentInfo(string name)
    {
        this.name = name;
        _name = name;
        NameLocalized = name;
    }
}

/// <summary>One attachment model on a gun.</summary>
public class Attachment : MonoBehaviour
{
    public AttachmentInfo Info { get; internal set; }
}

public class Sight : Attachment
{
}

public class RedDotSight : Sight
{
}

public class LaserSight : Attachment
{
}

/// <summary>One step of bullet upgrades; the first entry is the plain bullet.</summary>
public sealed class BulletUpgrade
{
}

/// <summary>The attachments a gun can take and the ones it has on.</summary>
public class Attachments : MonoBehaviour
{
    private const byte NoSight = 255;

    private List<Sight> _sights = new List<Sight>();
    private List<Attachment> _barrelAttachments = new List<Attachment>();
    private LaserSight _laserSight;
    private AttachmentInfo _extendedMagInfo;
    private BulletUpgrade[] _bulletUpgrades = new BulletUpgrade[0];
    private int _ammoPerMag = 12;
    private int _extendedAmmoPerMag = 20;
    private int _bulletLevel;
    private List<AttachmentInfo> _equipped = new List<AttachmentInfo>();
    private SyncVar<bool> _syncedExtendedMag = new SyncVar<bool>(false);

    /// <summary>The index in the sight list of the sight that is on, or 255 for none.</summary>
    public SyncVar<byte> _syncedSight = new SyncVar<byte>(NoSight);

    public int AmmoPerMag => _syncedExtendedMag.Value ? _extendedAmmoPerMag : _ammoPerMag;

    /// <summary>Copies keep the prefab's choices but not its synced values.</summary>
    private void Awake()
    {
        _syncedSight = new SyncVar<byte>(_syncedSight.Value);
        _syncedExtendedMag = new SyncVar<bool>(_syncedExtendedMag.Value);
    }

    public bool HasAttachment(AttachmentInfo info)
    {
        if (info == null) return false;
        if (info == _extendedMagInfo) return _syncedExtendedMag.Value;
        int sight = SightIndex(info);
        if (sight >= 0) return _syncedSight.Value == sight;
        return _equipped.Contains(info);
    }

    /// <summary>Puts the attachment on; a sight or barrel replaces the one of its kind.</summary>
    public void SetAttachment(AttachmentInfo info)
    {
        if (info == null) return;
        if (info == _extendedMagInfo)
        {
            _syncedExtendedMag.Value = true;
            return;
        }
        int sight = SightIndex(info);
        if (sight >= 0)
        {
            _syncedSight.Value = (byte)sight;
            return;
        }
        foreach (Attachment barrel in _barrelAttachments)
        {
            if (barrel != null && barrel.Info == info)
            {
                foreach (Attachment other in _barrelAttachments)
                    if (other != null) _equipped.Remove(other.Info);
                break;
            }
        }
        if (!_equipped.Contains(info)) _equipped.Add(info);
    }

    public void UpgradeBullets()
    {
        if (_bulletLevel < _bulletUpgrades.Length - 1) _bulletLevel++;
    }

    private int SightIndex(AttachmentInfo info)
    {
        for (int i = 0; i < _sights.Count; i++)
            if (_sights[i] != null && _sights[i].Info == info) return i;
        return -1;
    }
}

/// <summary>A bullet in flight: who fired it and where it is.</summary>
public sealed class Projectile
{
    public Player Owner { get; internal set; }
    public Vector3 Position { get; internal set; }
}

public static class ProjectileManager
{
    /// <summary>A projectile hit a collider.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Hit(Projectile projectile, Vector3 direction, RaycastHit hit)
    {
        projectile.Position = hit.point;
    }

    /// <summary>A projectile hit the water at its position.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void HitWater(Projectile projectile)
    {
    }
}
