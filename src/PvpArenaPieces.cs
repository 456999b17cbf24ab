/*
 * Behaviours for arena pieces, plus a Harmony patch for ice movement. Spinning and moving pads
 * drive their Rigidbody each physics step with MoveRotation or MovePosition. Fall pads arm on the
 * first player contact after PvpSession.ProtectUntil and drop after a delay. The snow keeper calls
 * PvpArena's snow upkeep every frame. When PvpArena.IsIceTheme is set, the patch's prefix stores
 * PlayerMovement's _curVel before FixedUpdate, and its postfix blends it with the new velocity and
 * writes the result to both the field and the rigidbody.
 */
using BepInEx;
using BepInEx.Configuration;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using HarmonyLib;
using System.Reflection;
using Steamworks;
using System.Collections.Concurrent;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using BepInEx.Bootstrap;
using BepInEx.Logging;

namespace HowToFishPvp
{
    internal sealed class PvpSpin : MonoBehaviour
    {
        public float DegPerSec = 22f;
        public Vector3 Axis = Vector3.up;
        private Rigidbody _rb;
        void Awake() { _rb = GetComponent<Rigidbody>(); }
        void FixedUpdate()
        {
            if (_rb == null) return;
            // The turn per step is DegPerSec times the fixed step, so 22°/s at 0.02 s turns 0.44°
            // each step. Axis is normalized, so its length does not change the speed.
            _rb.MoveRotation(_rb.rotation * Quaternion.AngleAxis(DegPerSec * Time.fixedDeltaTime, Axis.normalized));
        }
    }

    internal sealed class PvpMovePad : MonoBehaviour
    {
        public Vector3 LocalA, LocalB;
        public float Phase, Period = 5f;
        /// <summary>
        /// Radius (m) of a circular orbit around LocalA.
        /// If Radius is ≈ 0, the pad swings between A and B.
        /// </summary>
        public float Radius;
        private Rigidbody _rb;
        private Transform _space;
        void Awake() { _rb = GetComponent<Rigidbody>(); _space = transform.parent; }
        void FixedUpdate()
        {
            if (_rb == null || _space == null) return;
            Vector3 lp;
            if (Radius > 0.05f)
            {
                // Here Phase is added in radians and the orbit makes one full turn per Period.
                // Period is held to at least 0.2 s so the division stays finite. For example, with
                // Period 5 at Time 1.25, t is π/2 plus Phase.
                float t = Time.time / Mathf.Max(0.2f, Period) * Mathf.PI * 2f + Phase;
                lp = LocalA + new Vector3(Mathf.Cos(t) * Radius, 0f, Mathf.Sin(t) * Radius);
            }
            else
            {
                // The sine is remapped from -1..1 to 0..1, so the pad eases back and forth between
                // A and B once per Period. Phase is in seconds here (MoveBox), so it shifts the time.
                float t = 0.5f + 0.5f * Mathf.Sin((Time.time + Phase) / Mathf.Max(0.2f, Period) * Mathf.PI * 2f);
                lp = Vector3.Lerp(LocalA, LocalB, t);
            }
            // LocalA and LocalB are in the parent's space and are turned into world space every
            // step, so the path moves with the parent. Without a parent the pad does nothing.
            _rb.MovePosition(_space.TransformPoint(lp));
        }
    }

    // A pad that falls shortly after a player steps on it
    internal sealed class PvpFallPad : MonoBehaviour
    {
        public float Delay = 0.55f;
        private bool _armed;
        private float _dropAt;
        private Rigidbody _rb;
        void Awake() { _rb = GetComponent<Rigidbody>(); }

        void OnCollisionStay(Collision col)
        {
            if (col == null) return;
            TryArm(col.collider);
        }

        void OnTriggerStay(Collider col)
        {
            TryArm(col);
        }

        private void TryArm(Collider col)
        {
            // The pad arms only once, so later contacts never push _dropAt further away.
            if (_armed || col == null) return;
            // Not during the initial protection period
            if (Time.time < PvpSession.ProtectUntil) return;
            if (col.GetComponentInParent<Player>() == null) return;
            _armed = true;
            _dropAt = Time.time + Delay;
        }

        void Update()
        {
            if (!_armed || _rb == null) return;
            if (Time.time < _dropAt) return;
            _rb.isKinematic = false;
            _rb.useGravity = true;
            _rb.constraints = RigidbodyConstraints.None;
            // Disabling the behaviour stops Update from running again after the drop, and the pad
            // is destroyed 10 s later.
            enabled = false;
            Destroy(gameObject, 10f);
        }
    }

    internal sealed class PvpSnowKeep : MonoBehaviour
    {
        void LateUpdate()
        {
            PvpArena.HoldSnow();
            PvpArena.EnsureSnowFx();
        }
    }

    /// <summary>Ice physics: after the move, the horizontal velocity keeps part of the previous one, so the player slides.</summary>
    [HarmonyPatch]
    internal static class PvpIceSlip
    {
        static readonly FieldInfo CurVel = AccessTools.Field(typeof(PlayerMovement), "_curVel");
        static readonly FieldInfo Rig = AccessTools.Field(typeof(PlayerMovement), "_rig");

        [HarmonyPatch(typeof(PlayerMovement), "FixedUpdate")]
        [HarmonyPrefix]
        static void BeforeMove(PlayerMovement __instance, ref Vector3 __state)
        {
            // If the read fails, __state stays zero and the postfix keeps only 12% of the new
            // velocity for that step.
            __state = Vector3.zero;
            if (!PvpArena.IsIceTheme || CurVel == null) return;
            try { __state = (Vector3)CurVel.GetValue(__instance); } catch { }
        }

        [HarmonyPatch(typeof(PlayerMovement), "FixedUpdate")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        static void AfterMove(PlayerMovement __instance, Vector3 __state)
        {
            if (!PvpArena.IsIceTheme || CurVel == null) return;
            // Only grounded movement slides, and airborne velocity is left as it is.
            if (__instance == null || !__instance.Grounded) return;
            try
            {
                Vector3 after = (Vector3)CurVel.GetValue(__instance);
                Vector3 before = new Vector3(__state.x, 0f, __state.z);
                Vector3 a = new Vector3(after.x, 0f, after.z);
                // Blend with the previous velocity, capped at 22 m/s
                Vector3 blend = before * 0.88f + a * 0.12f;
                if (blend.sqrMagnitude > 22f * 22f) blend = blend.normalized * 22f;
                CurVel.SetValue(__instance, new Vector3(blend.x, after.y, blend.z));
                if (Rig != null)
                {
                    Rigidbody rb = Rig.GetValue(__instance) as Rigidbody;
                    if (rb != null)
                    {
                        Vector3 v = rb.linearVelocity;
                        // The rigidbody's velocity is overwritten as well, keeping its own y, so
                        // the physics step moves the player with the blended value.
                        rb.linearVelocity = new Vector3(blend.x, v.y, blend.z);
                    }
                }
            }
            catch { }
        }
    }
}
