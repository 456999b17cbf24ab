// Stand-in for the game's player body parts: movement (rigidbody, velocity, swimming, grounded),
// hands and arms, legs with their foot steps, punching, the body, the first-person camera, the
// held item and the inventory.
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class PlayerMovement : MonoBehaviour
{
    private Player _player;
    private Rigidbody _rig;
    private Vector3 _curVel;
    private Vector2 _moveInput;
    private bool _isSwimming;

    public bool Grounded { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        UnderWaterCheck();
    }

    /// <summary>Drowning: a player kept under water loses health.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UnderWaterCheck()
    {
    }
}

/// <summary>The first-person hands: bones the arms reach for and the hand meshes.</summary>
public sealed class PlayerHands : MonoBehaviour
{
    private Player _player;
    private Renderer _handModelLeft;
    private Renderer _handModelRight;

    public Transform HandBoneLeft { get; internal set; }
    public Transform HandBoneRight { get; internal set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleHandMeshes(bool enable)
    {
        if (_handModelLeft != null) _handModelLeft.enabled = enable;
        if (_handModelRight != null) _handModelRight.enabled = enable;
    }

    /// <summary>Puts one hand back at its resting place.</summary>
    private void MoveHandToDefault(bool right)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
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

    /// <summary>Stands the legs straight again, both feet finished stepping.</summary>
    public void Reset()
    {
        _isJumping = false;
        _isLanding = false;
        _jumpFeetVelOffset = Vector3.zero;
        for (int i = 0; i < 2; i++)
        {
            _lastStepPos[i] = _footPoses[i];
            _nextStepPos[i] = _footPoses[i];
            _curStepPercent[i] = 1f;
            _jumpPosIsLast[i] = false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }

    private void SyncPositionSpace()
    {
    }

    private Vector3 ToStoragePosition(Vector3 world)
    {
        return _positionSpace != null ? _positionSpace.InverseTransformPoint(world) : world;
    }

    private void ApplyPosToTargets()
    {
        for (int i = 0; i < 2; i++)
        {
            if (_legTargets[i] == null) continue;
            _legTargets[i].position = _positionSpace != null ? _positionSpace.TransformPoint(_footPoses[i]) : _footPoses[i];
        }
    }

    private void SetFootRotToDefault(int foot)
    {
    }

    private void ApplyRotToFoot(int foot)
    {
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
    public Transform LowerBody { get; internal set; }

    /// <summary>Back to the standing pose.</summary>
    public void Reset()
    {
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

/// <summary>The player's carried items.</summary>
public sealed class Inventory : MonoBehaviour
{
    /// <summary>Server side: every carried item is dropped here.</summary>
    public void ServerDropAll(Vector3 position, Quaternion rotation)
    {
    }

    public void RemoveItem(Item item)
    {
    }
}
