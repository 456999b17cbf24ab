// Stand-in for the game's player health and death: vitals (health, fullness, damage and the
// periodic ticks), dying, the corpse, resurrecting and respawning, the death camera, the death UI,
// the screen effects with the vignette shader, and the per-player tutorial tips.
using System.Runtime.CompilerServices;
using FishNet.Object;
using TMPro;
using UnityEngine;

public sealed class PlayerVitals : NetworkBehaviour
{
    private const int MaxHealth = 100;
    private const int MaxFullness = 100;
    private const float TickSeconds = 1f;
    private const int StarveDamage = 5;
    private const int FireDamage = 5;
    private const int PoisonDamage = 3;

    private Player _player;
    /// <summary>This client's copy of the health and death flag.</summary>
    private int _localHp = MaxHealth;
    private bool _localIsDead;
    /// <summary>Time.time until which no damage is taken.</summary>
    private float _invulnerableUntil;
    private float _tickTimer;
    /// <summary>Ticks of burning and of poison still to come (nothing here sets them yet).</summary>
    private int _fireTicksLeft;
    private int _poisonTicksLeft;

    public int Health { get; private set; } = MaxHealth;
    public int Fullness { get; private set; } = MaxFullness;

    public float HealthPercent
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return (float)Health / MaxHealth; }
    }

    internal void Attach(Player player)
    {
        _player = player;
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

    /// <summary>The server ticks the vitals once a second.</summary>
    private void Update()
    {
        if (!IsServerInitialized) return;
        _tickTimer += Time.deltaTime;
        if (_tickTimer < TickSeconds) return;
        _tickTimer -= TickSeconds;
        TickUpdate();
    }

    /// <summary>The periodic vitals tick: hunger, burning and poison.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TickUpdate()
    {
        if (_player == null || _player.Dying == null || _player.Dying.IsDead) return;
        LowerFullnessTick();
        if (Fullness <= 0) DamageFromFullness();
        FireTick();
        PoisonTick();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FireTick()
    {
        if (_fireTicksLeft <= 0) return;
        _fireTicksLeft--;
        TakeDamage(FireDamage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PoisonTick()
    {
        if (_poisonTicksLeft <= 0) return;
        _poisonTicksLeft--;
        TakeDamage(PoisonDamage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LowerFullnessTick()
    {
        LowerFullness(1);
    }

    /// <summary>Starving hurts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DamageFromFullness()
    {
        TakeDamage(StarveDamage);
    }
}

public sealed class PlayerDying : MonoBehaviour
{
    private Player _player;

    public bool IsDead { [MethodImpl(MethodImplOptions.NoInlining)] get; private set; }

    internal void Attach(Player player)
    {
        _player = player;
    }

    /// <summary>Server side: the player dies and leaves a corpse; its owner sees the death screen
    /// and the death cam.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerDie()
    {
        if (IsDead) return;
        IsDead = true;
        DeathEffects();
        SpawnCorpse();
        PlayerManager.OnPlayerDied(_player);
        if (_player == null || _player != Player.LocalPlayer) return;
        PlayerUI.ToggleDeathUI(true);
        if (_player.DeathCam != null) _player.DeathCam.EnableDeathCam();
    }

    private void SpawnCorpse()
    {
        if (_player == null) return;
        var go = new GameObject("DeadPlayer " + _player.SteamName);
        go.transform.SetPositionAndRotation(_player.Transform.position, _player.Transform.rotation);
        go.AddComponent<Rigidbody>().constraints = RigidbodyConstraints.FreezeRotation;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.2f, 0f);
        box.size = new Vector3(0.6f, 0.4f, 1.8f);
        DeadPlayer corpse = go.AddComponent<DeadPlayer>();
        if (Server.Instance != null) Server.Instance.Spawn(go, null);
        corpse.Initialize(_player);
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

    /// <summary>The dead local player gives up and comes back at the island's spawn point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LocalRespawn()
    {
        if (!IsDead || _player == null || _player.Vitals == null) return;
        _player.Vitals.ServerResetVitals();
        Vector3 at = OnlineIslandManager.SpawnPoint(out float yaw);
        _player.LocalTeleport(at, yaw, true);
    }

    /// <summary>What a death looks like: the living body is hidden.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DeathEffects()
    {
        if (_player == null) return;
        if (_player.Other != null) _player.Other.gameObject.SetActive(false);
        if (_player.Hands != null) _player.Hands.ToggleHandMeshes(false);
    }

    /// <summary>The body shows again; its owner leaves the death screen and the death cam.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ResurrectEffect()
    {
        if (_player == null) return;
        if (_player.Hands != null) _player.Hands.ToggleHandMeshes(true);
        if (_player != Player.LocalPlayer)
        {
            if (_player.Other != null) _player.Other.gameObject.SetActive(true);
            return;
        }
        PlayerUI.ToggleDeathUI(false);
        if (_player.DeathCam != null) _player.DeathCam.DisableDeathCam();
        Player.ToggleLocalPlayer(true);
    }

    /// <summary>The dead local player gives up with R.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (IsDead && _player != null && _player == Player.LocalPlayer && Input.GetKeyDown(KeyCode.R)) LocalRespawn();
    }
}

/// <summary>The free camera a dead player looks through.</summary>
public sealed class PlayerDeathCam : MonoBehaviour
{
    private Player _player;
    private Camera _deathCam;

    /// <summary>The death cam's camera (its object is active while the death cam is on).</summary>
    internal Camera Cam => _deathCam;

    internal void Attach(Player player, Camera deathCam)
    {
        _player = player;
        _deathCam = deathCam;
    }

    /// <summary>Switches to the death cam, starting where the player's view is.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnableDeathCam()
    {
        if (_deathCam == null) return;
        if (!_deathCam.gameObject.activeSelf && _player != null && _player.CamObject != null)
            _deathCam.transform.SetPositionAndRotation(_player.CamObject.position, _player.CamObject.rotation);
        _deathCam.gameObject.SetActive(true);
        if (_player != null) _player.SetCurCam(_deathCam);
    }

    public void DisableDeathCam()
    {
        if (_deathCam == null) return;
        _deathCam.gameObject.SetActive(false);
        if (_player != null && _player.Camera != null) _player.SetCurCam(_player.Camera.Cam);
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
    /// <summary>Whether the "you died" screen is shown.</summary>
    internal static bool DeathUIShown { get; private set; }

    /// <summary>Shows or hides the "you died" screen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ToggleDeathUI(bool to)
    {
        DeathUIShown = to;
    }
}

/// <summary>The screen effects of low health: grey colours and a vignette.</summary>
public sealed class PlayerEffects : MonoBehaviour
{
    private Player _player;
    /// <summary>The colour-grading settings (none here: nothing is drawn).</summary>
    private object _colorAdjustments;
    private float _startSaturation;
    private float _curVignetteIntensity;
    private Color _curVignetteColor = Color.black;

    internal void Attach(Player player)
    {
        _player = player;
    }

    /// <summary>The local player's screen darkens at the edges as health goes.</summary>
    private void Update()
    {
        if (_player == null || _player != Player.LocalPlayer || _player.Vitals == null) return;
        _curVignetteIntensity = (1f - _player.Vitals.HealthPercent) * 0.5f;
        UpdateEffects();
    }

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
    private TextMeshProUGUI _tipText;
    private bool _hide;

    internal void Attach(CanvasGroup group, RectTransform holder, TextMeshProUGUI tipText)
    {
        _tutorialGroup = group;
        _tutorialHolder = holder;
        _tipText = tipText;
        group.alpha = 0f;
    }

    /// <summary>The local player's tips start here (empty, hidden).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitializeLocal()
    {
        Instance = this;
    }

    /// <summary>Shows a tip, unless the tips are hidden for good.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddTutorial(string tip)
    {
        if (_hide) return;
        if (_tipText != null) _tipText.text = tip;
        if (_tutorialGroup != null) _tutorialGroup.alpha = 1f;
    }

    /// <summary>Hides the tips for good.</summary>
    public void SkipTutorial()
    {
        _hide = true;
        if (_tutorialGroup != null) _tutorialGroup.alpha = 0f;
    }
}
