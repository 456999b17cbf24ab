// Stand-in for the game's weapons: guns (ammo, reload, cooldown, attachments; a shot flies along
// the holder's view), melee weapons with their attack and return phases (a swing strikes the
// nearest player in front), the attachment set of a gun (sights, barrels, laser, extended magazine,
// bullet upgrades), and the projectiles with the manager that lands their hits (a player struck is
// hurt through the server's hit) or their fall into the water.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet.Object.Synchronizing;
using UnityEngine;

public class Weapon : Item
{
    private const byte ShotReason = 0;

    private bool _isReloading;
    private float _fireInterval = 0.2f;
    private float _reloadTime = 1.5f;
    private int _damage = 20;
    private float _force = 4f;
    private float _nextShot;
    private float _reloadDone;

    public int Ammo { get; set; }
    public Attachments Attachments => GetComponentInChildren<Attachments>(true);

    /// <summary>The prefab's gun values: damage a bullet, time between shots, reload time.</summary>
    internal void Configure(int damage, float fireInterval, float reloadTime)
    {
        _damage = damage;
        _fireInterval = fireInterval;
        _reloadTime = reloadTime;
    }

    /// <summary>A new copy starts with a full magazine.</summary>
    protected override void Awake()
    {
        base.Awake();
        Attachments attachments = Attachments;
        Ammo = attachments != null ? attachments.AmmoPerMag : 0;
    }

    private bool HasCooldown() { return Time.time < _nextShot; }

    /// <summary>Fires one shot from the holder's eyes along their view unless reloading or on
    /// cooldown; pulling the trigger on an empty magazine starts a reload.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot()
    {
        if (_isReloading || HasCooldown()) return;
        if (Ammo <= 0)
        {
            _isReloading = true;
            _reloadDone = Time.time + _reloadTime;
            return;
        }
        Ammo--;
        _nextShot = Time.time + _fireInterval;
        Attachments attachments = Attachments;
        int damage = _damage + (attachments != null ? attachments.BulletBonus : 0);
        Transform aim = Holder != null && Holder.CamObject != null ? Holder.CamObject : transform;
        var projectile = new Projectile { Owner = Holder, Damage = damage, Force = _force, Reason = ShotReason };
        ProjectileManager.Fire(projectile, aim.position, aim.forward);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnPickUp(Player player)
    {
        base.OnPickUp(player);
    }

    /// <summary>A reload ends with a full magazine.</summary>
    private void Update()
    {
        if (!_isReloading || Time.time < _reloadDone) return;
        _isReloading = false;
        Attachments attachments = Attachments;
        Ammo = attachments != null ? attachments.AmmoPerMag : Ammo;
    }
}

public class Melee : Item
{
    private const float AttackTime = 0.25f;
    private const float ReturnTime = 0.25f;
    private const byte MeleeReason = 1;
    /// <summary>How far in front of the eyes a swing is aimed (cosine of the widest angle).</summary>
    private const float InFront = 0.5f;

    private bool _queuedAttack;
    private bool[] _isAttacking = new bool[1];
    private bool[] _isReturning = new bool[1];
    private float _phaseEnd;
    private int _damage = 35;
    private float _reach = 2.6f;
    private float _force = 3f;

    /// <summary>The prefab's swing values: damage, reach from the eyes.</summary>
    internal void Configure(int damage, float reach)
    {
        _damage = damage;
        _reach = reach;
    }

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

    /// <summary>The attack as every peer plays it; the server lands the blow.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ObserverStartAttacking()
    {
        _queuedAttack = false;
        _isReturning[0] = false;
        _isAttacking[0] = true;
        _phaseEnd = Time.time + AttackTime;
        if (ServerRuns) Strike();
    }

    /// <summary>Hits the nearest other living player in front of the holder within reach.</summary>
    private void Strike()
    {
        Player holder = Holder;
        if (holder == null) return;
        Transform eye = holder.CamObject != null ? holder.CamObject : holder.transform;
        Player best = null;
        Vector3 bestPoint = Vector3.zero;
        float bestDist = _reach;
        foreach (Player p in PlayerManager.AlivePlayers.ToArray())
        {
            if (p == null || p == holder) continue;
            Vector3 at = NearestBodyPoint(p, eye.position);
            Vector3 to = at - eye.position;
            float d = to.magnitude;
            if (d > bestDist) continue;
            if (d > 1E-4f && Vector3.Dot(to / d, eye.forward) < InFront) continue;
            best = p;
            bestPoint = at;
            bestDist = d;
        }
        if (best != null) ServerHit(best, _damage, eye.forward * _force, bestPoint, MeleeReason, holder);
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

/// <summary>One step of bullet upgrades (the damage it adds); the first entry is the plain bullet.</summary>
public sealed class BulletUpgrade
{
    internal readonly int ExtraDamage;

    internal BulletUpgrade(int extraDamage) { ExtraDamage = extraDamage; }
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

    /// <summary>The damage the current bullet upgrade adds.</summary>
    internal int BulletBonus => _bulletUpgrades.Length > 0 ? _bulletUpgrades[_bulletLevel].ExtraDamage : 0;

    /// <summary>The sight that is on, or null.</summary>
    internal Sight CurSight => _syncedSight.Value < _sights.Count ? _sights[_syncedSight.Value] : null;

    /// <summary>The prefab's set: magazine sizes, the sights, barrels, laser, extended magazine and
    /// bullet upgrades it can take.</summary>
    internal void Configure(int ammoPerMag, int extendedAmmoPerMag, List<Sight> sights, List<Attachment> barrels,
        LaserSight laser, AttachmentInfo extendedMag, BulletUpgrade[] bulletUpgrades)
    {
        _ammoPerMag = ammoPerMag;
        _extendedAmmoPerMag = extendedAmmoPerMag;
        _sights = sights;
        _barrelAttachments = barrels;
        _laserSight = laser;
        _extendedMagInfo = extendedMag;
        _bulletUpgrades = bulletUpgrades;
    }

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

/// <summary>A bullet: who fired it, what it does on a hit, and where it is (at its impact once
/// it has landed).</summary>
public sealed class Projectile
{
    public Player Owner { get; internal set; }
    public Vector3 Position { get; internal set; }
    internal int Damage;
    internal float Force;
    internal byte Reason;
}

public static class ProjectileManager
{
    /// <summary>How far a bullet flies before it drops into the sea.</summary>
    private const float Range = 250f;

    /// <summary>Sends a projectile along the ray at once: it hits the first collider in the
    /// projectile layers (the shooter's own body left out), or the water if the ray meets the sea
    /// first or meets nothing.</summary>
    internal static void Fire(Projectile projectile, Vector3 origin, Vector3 direction)
    {
        Vector3 dir = direction.normalized;
        projectile.Position = origin;
        float water = WaterManager.GetWaterHeight(origin);
        float toWater = dir.y < -1E-6f && origin.y > water ? (origin.y - water) / -dir.y : float.PositiveInfinity;

        RaycastHit first = default(RaycastHit);
        bool struck = false;
        Transform shooter = projectile.Owner != null ? projectile.Owner.transform : null;
        foreach (RaycastHit h in Physics.RaycastAll(origin, dir, Range, GameInfo.ProjectileHitLayer, QueryTriggerInteraction.Ignore))
        {
            if (shooter != null && h.collider.transform.IsChildOf(shooter)) continue;
            if (struck && h.distance >= first.distance) continue;
            first = h;
            struck = true;
        }
        if (struck && first.distance <= toWater)
        {
            Hit(projectile, dir, first);
            return;
        }
        Vector3 end = toWater < float.PositiveInfinity ? origin + dir * toWater : origin + dir * Range;
        end.y = WaterManager.GetWaterHeight(end);
        projectile.Position = end;
        HitWater(projectile);
    }

    /// <summary>A projectile hit a collider: on the server, a player's body part hurts that player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Hit(Projectile projectile, Vector3 direction, RaycastHit hit)
    {
        projectile.Position = hit.point;
        Player target = hit.collider != null ? PlayerManager.GetPlayerFromBodyPart(hit.collider.transform) : null;
        if (target == null || target == projectile.Owner) return;
        Item.ServerHit(target, projectile.Damage, direction.normalized * projectile.Force, hit.point, projectile.Reason, projectile.Owner);
    }

    /// <summary>A projectile hit the water at its position.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void HitWater(Projectile projectile)
    {
    }
}
