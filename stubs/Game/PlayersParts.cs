// Stand-in for the game's player body parts: movement (rigidbody, velocity, grounded, drowning),
// hands and arms, legs with their foot steps, punching, the body, the first-person camera, the
// held item and the inventory.
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class PlayerMovement : MonoBehaviour
{
    private const float WalkSpeed = 5f;
    /// <summary>How quickly the velocity closes on the wanted one (per second): on the ground, in the air.</summary>
    private const float GroundResponse = 60f;
    private const float AirResponse = 2f;
    private const float GroundProbe = 0.2f;
    /// <summary>Seconds with the head under water before drowning hurts, then damage every second.</summary>
    private const float DrownAfter = 5f;
    private const int DrownDamage = 10;

    private Player _player;
    private Rigidbody _rig;
    /// <summary>The body's velocity as the movement drives it (x/z from input, y from physics).</summary>
    private Vector3 _curVel;
    /// <summary>x strafe, y forward, in the player's look yaw.</summary>
    private Vector2 _moveInput;
    private bool _isSwimming;
    private float _underWaterFor;

    public bool Grounded { get; private set; }

    /// <summary>The walking input (the host's `move` sets it).</summary>
    internal Vector2 MoveInput
    {
        get { return _moveInput; }
        set { _moveInput = value; }
    }

    internal void Attach(Player player, Rigidbody rig)
    {
        _player = player;
        _rig = rig;
    }

    /// <summary>Stops the body where it is.</summary>
    internal void Halt()
    {
        _curVel = Vector3.zero;
        if (_rig != null) _rig.linearVelocity = Vector3.zero;
    }

    /// <summary>Walks: the horizontal velocity closes on input times walk speed (on the ground it
    /// also comes to rest when the input stops; in the air it keeps going); gravity keeps y.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (_player == null || _rig == null) return;
        Grounded = Physics.Raycast(transform.position + Vector3.up * 0.1f, Vector3.down, out RaycastHit _, 0.1f + GroundProbe,
            GameInfo.CanJumpOnLayers, QueryTriggerInteraction.Ignore);
        Vector2 input = _player.BlockInputs ? Vector2.zero : _moveInput;
        if (input.sqrMagnitude > 1f) input = input.normalized;
        Transform look = _player.CamObject != null ? _player.CamObject : transform;
        Vector3 wish = Quaternion.Euler(0f, look.eulerAngles.y, 0f) * new Vector3(input.x, 0f, input.y) * WalkSpeed;
        Vector3 flat = new Vector3(_curVel.x, 0f, _curVel.z);
        if (Grounded || input.sqrMagnitude > 0f)
        {
            flat = Vector3.Lerp(flat, wish, 1f - Mathf.Exp(-(Grounded ? GroundResponse : AirResponse) * Time.fixedDeltaTime));
            if ((flat - wish).sqrMagnitude < 1E-4f) flat = wish;
        }
        _curVel = new Vector3(flat.x, _rig.linearVelocity.y, flat.z);
        _rig.linearVelocity = _curVel;
        _isSwimming = transform.position.y + 1f < WaterManager.GetWaterHeight(transform.position);
        UnderWaterCheck();
    }

    /// <summary>Drowning: a player whose head stays under water loses health (server side).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UnderWaterCheck()
    {
        if (_player == null || _player.Vitals == null) return;
        Vector3 head = _player.CamObject != null ? _player.CamObject.position : transform.position;
        if (head.y >= WaterManager.GetWaterHeight(head) || (_player.Dying != null && _player.Dying.IsDead))
        {
            _underWaterFor = 0f;
            return;
        }
        _underWaterFor += Time.fixedDeltaTime;
        if (_underWaterFor < DrownAfter) return;
        _underWaterFor -= 1f;
        if (_player.Vitals.IsServerInitialized) _player.Vitals.TakeDamage(DrownDamage);
    }
}

/// <summary>The hands: bones at rest before the view, each with its hand mesh.</summary>
public sealed class PlayerHands : MonoBehaviour
{
    internal static readonly Vector3 RestRight = new Vector3(0.25f, -0.3f, 0.45f);
    internal static readonly Vector3 RestLeft = new Vector3(-0.25f, -0.3f, 0.45f);

    private Player _player;
    private Renderer _handModelLeft;
    private Renderer _handModelRight;

    public Transform HandBoneLeft { get; private set; }
    public Transform HandBoneRight { get; private set; }

    internal void Attach(Player player, Transform right, Transform left)
    {
        _player = player;
        HandBoneRight = right;
        HandBoneLeft = left;
        _handModelRight = right.GetComponentInChildren<Renderer>(true);
        _handModelLeft = left.GetComponentInChildren<Renderer>(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleHandMeshes(bool enable)
    {
        if (_handModelLeft != null) _handModelLeft.enabled = enable;
        if (_handModelRight != null) _handModelRight.enabled = enable;
    }

    /// <summary>Puts one hand back at its resting place.</summary>
    private void MoveHandToDefault(bool right)
    {
        Transform bone = right ? HandBoneRight : HandBoneLeft;
        if (bone == null) return;
        bone.localPosition = right ? RestRight : RestLeft;
        bone.localRotation = Quaternion.identity;
    }

    /// <summary>The hands rest unless something drives them this frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        MoveHandToDefault(true);
        MoveHandToDefault(false);
    }
}

/// <summary>The arms' IK: which bones the hands follow.</summary>
public sealed class PlayerArms : MonoBehaviour
{
    public void SetIKTarget(Transform right, Transform left)
    {
    }
}

/// <summary>Procedural legs: each foot steps between stored positions, kept in a position space.</summary>
public sealed class PlayerLegs : MonoBehaviour
{
    /// <summary>A foot further than this from its spot under the hips steps there, taking StepSeconds.</summary>
    private const float StepLength = 0.45f;
    private const float StepSeconds = 0.15f;

    private Player _player;
    /// <summary>What the stored foot positions are relative to (null: world space).</summary>
    private Transform _positionSpace;
    private Transform[] _legTargets = new Transform[2];
    private Transform[] _ikPoles = new Transform[2];
    private Vector3[] _footPoses = new Vector3[2];
    private Vector3[] _lastStepPos = new Vector3[2];
    private Vector3[] _nextStepPos = new Vector3[2];
    private float[] _curStepPercent = new float[2];
    private Vector3[] _jumpFeetPos = new Vector3[2];
    private bool[] _jumpPosIsLast = new bool[2];
    private Vector3 _jumpFeetVelOffset;
    private bool _isJumping;
    private bool _isLanding;
    private float _spaceBetweenFeet = 0.18f;
    private float _raycastFromUpDist = 1.2f;
    private float _raycastDistFromCam = 4f;

    internal void Attach(Player player, Transform[] legTargets, Transform[] ikPoles)
    {
        _player = player;
        _legTargets = legTargets;
        _ikPoles = ikPoles;
    }

    /// <summary>Stands the legs straight again: both feet planted under the hips, done stepping.</summary>
    public void Reset()
    {
        _isJumping = false;
        _isLanding = false;
        _jumpFeetVelOffset = Vector3.zero;
        for (int i = 0; i < 2; i++)
        {
            if (_player != null) _footPoses[i] = ToStoragePosition(FootSpot(i));
            _lastStepPos[i] = _footPoses[i];
            _nextStepPos[i] = _footPoses[i];
            _curStepPercent[i] = 1f;
            _jumpPosIsLast[i] = false;
        }
        ApplyPosToTargets();
    }

    /// <summary>Each foot finishes its step, or starts one when the body has left it behind.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (_player == null) return;
        SyncPositionSpace();
        for (int i = 0; i < 2; i++)
        {
            if (_curStepPercent[i] < 1f)
            {
                _curStepPercent[i] = Mathf.Min(1f, _curStepPercent[i] + Time.deltaTime / StepSeconds);
                _footPoses[i] = Vector3.Lerp(_lastStepPos[i], _nextStepPos[i], _curStepPercent[i]);
                continue;
            }
            Vector3 spot = FootSpot(i);
            if ((FromStoragePosition(_footPoses[i]) - spot).sqrMagnitude < StepLength * StepLength) continue;
            _lastStepPos[i] = _footPoses[i];
            _nextStepPos[i] = ToStoragePosition(spot);
            _curStepPercent[i] = 0f;
        }
        ApplyPosToTargets();
        ApplyRotToFoot(0);
        ApplyRotToFoot(1);
    }

    /// <summary>Where a foot belongs: on the ground under the hips, to its side (0 right, 1 left).</summary>
    private Vector3 FootSpot(int foot)
    {
        Transform root = _player.Transform;
        Vector3 hip = _player.Body != null && _player.Body.LowerBody != null ? _player.Body.LowerBody.position : root.position;
        Vector3 side = root.right * (foot == 0 ? _spaceBetweenFeet : -_spaceBetweenFeet);
        if (Physics.Raycast(hip + side + Vector3.up * _raycastFromUpDist, Vector3.down, out RaycastHit hit, _raycastDistFromCam,
                GameInfo.LegStepOnLayers, QueryTriggerInteraction.Ignore))
            return hit.point;
        return root.position + side;
    }

    /// <summary>Nothing under the feet carries them here, so the positions stay in the space they are in.</summary>
    private void SyncPositionSpace()
    {
    }

    private Vector3 ToStoragePosition(Vector3 world)
    {
        return _positionSpace != null ? _positionSpace.InverseTransformPoint(world) : world;
    }

    private Vector3 FromStoragePosition(Vector3 stored)
    {
        return _positionSpace != null ? _positionSpace.TransformPoint(stored) : stored;
    }

    private void ApplyPosToTargets()
    {
        for (int i = 0; i < 2; i++)
        {
            if (_legTargets[i] == null) continue;
            _legTargets[i].position = FromStoragePosition(_footPoses[i]);
        }
    }

    private void SetFootRotToDefault(int foot)
    {
        if (_legTargets[foot] != null) _legTargets[foot].localRotation = Quaternion.identity;
    }

    /// <summary>The foot points the way the body faces.</summary>
    private void ApplyRotToFoot(int foot)
    {
        if (_legTargets[foot] != null && _player != null) _legTargets[foot].rotation = Quaternion.Euler(0f, _player.Transform.eulerAngles.y, 0f);
    }
}

/// <summary>Both fists: each punch goes out to a target and returns.</summary>
public sealed class PlayerPunching : MonoBehaviour
{
    private float _range = 2.85f;
    private float _hitOffsetDist = 0.08f;
    private Vector3[] _hitRots = { new Vector3(70f, 0f, 0f), new Vector3(70f, 0f, 0f) };
    private bool[] _isAttacking = new bool[2];
    private bool[] _isReturning = new bool[2];
    private float[] _curAttackPercent = new float[2];
    private Transform[] _curTarget = new Transform[2];
    private bool _queuedPunch;
}

/// <summary>The third-person body.</summary>
public sealed class PlayerBody : MonoBehaviour
{
    internal static readonly Vector3 HipPosition = new Vector3(0f, 0.9f, 0f);

    /// <summary>The hips.</summary>
    public Transform LowerBody { get; internal set; }

    /// <summary>Back to the standing pose.</summary>
    public void Reset()
    {
        if (LowerBody == null) return;
        LowerBody.localPosition = HipPosition;
        LowerBody.localRotation = Quaternion.identity;
    }
}

/// <summary>The first-person camera rig.</summary>
public sealed class PlayerCamera : MonoBehaviour
{
    public Camera Cam { get; internal set; }

    /// <summary>Turns the view to this yaw, level.</summary>
    public void SetRot(float yaw)
    {
        transform.rotation = Quaternion.Euler(0f, yaw, 0f);
    }
}

/// <summary>The item in the player's hands.</summary>
public sealed class PlayerHolding : MonoBehaviour
{
    public Item HeldItem { get; internal set; }
}
