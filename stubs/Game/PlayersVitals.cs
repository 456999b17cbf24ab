// Stand-in for the game's player health and death: vitals (health, fullness, damage and the
// periodic ticks), dying and resurrecting, the death camera, the death UI, the screen effects with
// the vignette shader, and the per-player tutorial tips.
using System.Runtime.CompilerServices;
using FishNet.Object;
using UnityEngine;

public sealed class PlayerVitals : NetworkBehaviour
{
    private const int MaxHealth = 100;
    private const int MaxFullness = 100;

    private Player _player;
    /// <summary>This client's copy of the health and death flag.</summary>
    private int _localHp = MaxHealth;
    private bool _localIsDead;
    /// <summary>Time.time until which no damage is taken.</summary>
    private float _invulnerableUntil;

    public int Health { get; private set; } = MaxHealth;
    public int Fullness { get; private set; } = MaxFullness;

    public float HealthPercent
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return (float)Health / MaxHealth; }
    }

    /// <summary>Server side: lowers health by the amount times the damage setting; at 0 the player dies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(int amount)
    {
        if (PlayerManager.InGodMode || Time.time < _invulnerableUntil || Health <= 0) return;
        Health = Mathf.Max(0, Health - Mathf.Abs((int)(amount * ServerSettings.DamageMultiplier)));
        _localHp = Health;
        if (Health > 0) return;
        _localIsDead = true;
        if (_player != null && _player.Dying != null) _player.Dying.ServerDie();
    }

    /// <summary>A hit as this client sees it land on its player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LocalHit(Vector3 point, Vector3 dir, Player player, int damage, bool rangedHit, Vector3 force, bool fromNpc)
    {
    }

    /// <summary>Server side: full health and fullness, and a dead player comes back.</summary>
    public void ServerResetVitals()
    {
        Health = MaxHealth;
        Fullness = MaxFullness;
        _localHp = MaxHealth;
        _localIsDead = false;
        if (_player != null && _player.Dying != null && _player.Dying.IsDead) _player.Dying.LocalResurrect();
    }

    public void RestoreFullness(int amount)
    {
        Fullness = Mathf.Min(MaxFullness, Fullness + amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LowerFullness(int amount)
    {
        Fullness = Mathf.Max(0, Fullness - amount);
    }

    /// <summary>The periodic vitals tick: burning, poison and hunger.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TickUpdate()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FireTick()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PoisonTick()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LowerFullnessTick()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DamageFromFullness()
    {
    }
}

public sealed class PlayerDying : MonoBehaviour
{
    private Player _player;

    public bool IsDead { [MethodImpl(MethodImplOptions.NoInlining)] get; private set; }

    /// <summary>Server side: the player dies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerDie()
    {
        if (IsDead) return;
        IsDead = true;
        DeathEffects();
        PlayerManager.OnPlayerDied(_player);
    }

    /// <summary>The dead player comes back to life.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LocalResurrect()
    {
        if (!IsDead) return;
        IsDead = false;
        ResurrectEffect();
        PlayerManager.OnPlayerResurrected(_player);
    }

    /// <summary>The dead player gives up and respawns.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LocalRespawn()
    {
    }

    /// <summary>What a death looks like: the living body is hidden.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DeathEffects()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ResurrectEffect()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }
}

/// <summary>The free camera a dead player looks through.</summary>
public sealed class PlayerDeathCam : MonoBehaviour
{
    private Camera _deathCam;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnableDeathCam()
    {
        if (_deathCam != null) _deathCam.gameObject.SetActive(true);
    }

    public void DisableDeathCam()
    {
        if (_deathCam != null) _deathCam.gameObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void MouseInput()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ControllerRotation()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ScrollInput()
    {
    }
}

public sealed class PlayerUI : MonoBehaviour
{
    /// <summary>Shows or hides the "you died" screen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ToggleDeathUI(bool to)
    {
    }
}

/// <summary>The screen effects of low health: grey colours and a vignette.</summary>
public sealed class PlayerEffects : MonoBehaviour
{
    /// <summary>The colour-grading settings (none here: nothing is drawn).</summary>
    private object _colorAdjustments;
    private float _startSaturation;
    private float _curVignetteIntensity;
    private Color _curVignetteColor = Color.black;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateEffects()
    {
        ShaderManager.UpdateVignette(_curVignetteIntensity, _curVignetteColor);
    }
}

public static class ShaderManager
{
    public static void UpdateVignette(float intensity, Color color)
    {
    }
}

/// <summary>The local player's tip box.</summary>
public sealed class PlayerTutorial : MonoBehaviour
{
    public static PlayerTutorial Instance { get; private set; }

    private CanvasGroup _tutorialGroup;
    private RectTransform _tutorialHolder;
    private bool _hide;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitializeLocal()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddTutorial(string tip)
    {
    }

    /// <summary>Hides the tips for good.</summary>
    public void SkipTutorial()
    {
        _hide = true;
        if (_tutorialGroup != null) _tutorialGroup.alpha = 0f;
    }
}
