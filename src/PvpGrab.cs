/*
 * Implements a hold-to-grab mechanic for PvP sessions: while right mouse is held, a ray from the
 * local camera latches onto the nearest collider. The hit point is kept in that collider's local
 * space, so it follows the collider as it moves. Grabbing a player drags their rigidbody toward a
 * point in front of the camera, while grabbing the world pins the local body at its starting
 * offset from the anchor. Update runs the local grab, applies drag requests a client sent to the
 * host, and ages remote hand views; a Harmony postfix on PlayerHands.LateUpdate then bends both
 * hand bones toward each live grab point. Short space-separated messages starting with "a", "g" or
 * "u" carry grab points, drag targets and releases between peers, and only the host teleports
 * dragged players.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HowToFishPvp
{
    /// <summary>
    /// Grab hold: press and hold right mouse to latch onto a player or the world; release to let go.
    /// The grab point stays fixed on the collider that was hit while the mouse looks freely.
    /// </summary>
    [HarmonyPatch]
    public class PvpGrab : MonoBehaviour
    {
        /// <summary>
        /// Per-player hand animation state. Point is the world grab point and Blend ramps from 0 to
        /// 1 at HandSpeed per second. Until is the unscaledTime after which a remote view counts as
        /// expired, and Captured marks that the starting hand poses were recorded. In both arrays,
        /// index 0 is the right hand and index 1 the left, matching DriveHands.
        /// </summary>
        sealed class GrabView
        {
            public Vector3 Point;
            public float Blend;
            public float Until;
            public bool Captured;
            public readonly Vector3[] StartPos = new Vector3[2];
            public readonly Quaternion[] StartRot = new Quaternion[2];
        }

        /// <summary>
        /// DefaultRange is used when the punch range cannot be read. KeepRange drops the grab once
        /// the grab point is more than 4.6 from the camera. At a HandSpeed of 12 per second, a
        /// blend goes from 0 to 1 in about 0.083 s.
        /// </summary>
        const float DefaultRange = 2.85f;
        const float KeepRange = 4.6f;
        const float HandSpeed = 12f;

        /// <summary>
        /// Keyed by a player's index in PlayerManager.Players, not by id. Entries are added by Hear
        /// and removed on expiry in TickSeen, on a "u" message, or by a full ResetPose.
        /// </summary>
        static readonly Dictionary<int, GrabView> _seen = new Dictionary<int, GrabView>();
        /// <summary>
        /// Scratch list, so expired keys are removed after enumerating _seen rather than during it.
        /// </summary>
        static readonly List<int> _drop = new List<int>();

        enum Kind { None, Player, World }
        /// <summary>
        /// Kind.None means nothing is held; Holding and most ticks branch on it.
        /// </summary>
        static Kind _kind;
        static Player _victim;
        /// <summary>
        /// The hit transform. _localPoint, _localNormal and _localBody are stored in this
        /// transform's space.
        /// </summary>
        static Transform _anchor;
        static Vector3 _localPoint;
        static Vector3 _localNormal;
        static Vector3 _localBody;
        /// <summary>
        /// Distance in front of the camera at which a grabbed player is held.
        /// </summary>
        static float _reach;
        static GrabView _mine;
        /// <summary>
        /// Per-victim time before which the host sends no further teleport, keyed by Sid.
        /// </summary>
        static readonly Dictionary<ulong, float> _nextRpc = new Dictionary<ulong, float>();
        static float _nextSend;
        /// <summary>
        /// Set once an "a" message has gone out, so Stop sends "u" only when peers were told of a
        /// grab.
        /// </summary>
        static bool _toldHost;
        /// <summary>
        /// Host-side drag request from a client: which player, where to, and until when it applies.
        /// </summary>
        static ulong _remoteSid;
        static Vector3 _remoteDest;
        static float _remoteUntil;

        internal static bool Holding { get { return _kind != Kind.None; } }

        void Update()
        {
            // The local tick runs first, so TickRemote can skip a victim the local player is
            // already dragging this frame.
            TickLocal();
            TickRemote();
            TickSeen();
        }

        void LateUpdate()
        {
            // A world grab re-pins the position after other Update scripts have moved the player,
            // leaving velocity alone.
            if (_kind == Kind.World) HangSelf(false);
        }

        /// <summary>
        /// Handles "u &lt;player&gt;", which drops that player's hand view, and "a &lt;player&gt; x
        /// y z", which updates it. For example, "a 3 1.00 2.50 -4.00" targets the player at index
        /// 3, sets Point to (1, 2.5, -4) and keeps the view alive for 0.4 s. The local player's own
        /// "a" messages are ignored.
        /// </summary>
        internal static void Hear(string rest)
        {
            if (string.IsNullOrEmpty(rest) || rest.Length < 2) return;
            if (rest[0] == 'u' && rest[1] == ' ')
            {
                int i = IndexOf(ParsePlayer(rest.Substring(2).Trim()));
                if (i >= 0) _seen.Remove(i);
                return;
            }
            if (rest[0] != 'a' || rest[1] != ' ') return;

            // After the split, a[0] is the "a" marker, a[1] the player token and a[2] to a[4] the
            // coordinates.
            string[] a = rest.Split(' ');
            if (a.Length < 5) return;
            Player p = ParsePlayer(a[1]);
            if (p == null || p == Player.LocalPlayer) return;

            float x;
            float y;
            float z;
            if (!TryFloat(a[2], out x) || !TryFloat(a[3], out y) || !TryFloat(a[4], out z)) return;
            int idx = IndexOf(p);
            if (idx < 0) return;

            GrabView v;
            if (!_seen.TryGetValue(idx, out v) || v == null)
            {
                v = new GrabView();
                _seen[idx] = v;
            }
            v.Point = new Vector3(x, y, z);
            // Senders repeat every 0.08 s, so 0.4 s keeps the view alive across a few missed
            // messages.
            v.Until = Time.unscaledTime + 0.4f;
        }

        /// <summary>
        /// Host side: "g &lt;victim&gt; x y z" asks the host to drag that victim toward the point
        /// for 0.35 s, and "u" cancels it. Only one request is held at a time; a newer one replaces
        /// the older.
        /// </summary>
        internal static void HostHear(string rest)
        {
            if (string.IsNullOrEmpty(rest) || rest.Length < 2) return;
            if (rest[0] == 'u' && (rest.Length == 1 || rest[1] == ' ')) { _remoteSid = 0; return; }
            if (rest[0] != 'g' || rest[1] != ' ') return;

            string[] a = rest.Split(' ');
            if (a.Length < 5) return;
            Player p = ParsePlayer(a[1]);
            if (p == null) return;
            float x;
            float y;
            float z;
            if (!TryFloat(a[2], out x) || !TryFloat(a[3], out y) || !TryFloat(a[4], out z)) return;
            _remoteSid = Sid(p);
            _remoteDest = new Vector3(x, y, z);
            _remoteUntil = Time.unscaledTime + 0.35f;
        }

        /// <summary>
        /// True for any text starting with g, u or a followed by a space. So "a 1 0 0 0" is hidden,
        /// while "ab" is not.
        /// </summary>
        internal static bool HideChat(string rest)
        {
            if (string.IsNullOrEmpty(rest) || rest.Length < 2) return false;
            return (rest[0] == 'g' || rest[0] == 'u' || rest[0] == 'a') && rest[1] == ' ';
        }

        // ---------- pose reset ----------

        internal static void ResetPose(Player player)
        {
            ResetPose(player, true);
        }

        /// <summary>
        /// Lighter reset: clears punch state and homes the hands. Body and legs are reset only for
        /// a remote player who was mid-punch.
        /// </summary>
        internal static void UnstickArms(Player player)
        {
            ResetPose(player, false);
        }

        /// <summary>
        /// Each step has its own try, so a failure in one still lets the later steps run.
        /// </summary>
        static void ResetPose(Player player, bool full)
        {
            if (player == null) return;
            int idx = IndexOf(player);
            if (idx >= 0 && full) _seen.Remove(idx);
            // A full reset of the local player also ends any grab and notifies peers.
            if (full && player == Player.LocalPlayer) Stop(true);

            // Read before ClearPunch zeroes the attack and return flags, or it would always be
            // false.
            bool stuck = PunchStuck(player);
            ClearPunch(player);
            if (full || (stuck && player != Player.LocalPlayer))
            {
                try { if (player.Body != null) player.Body.Reset(); } catch { }
                try { if (player.Legs != null) player.Legs.Reset(); } catch { }
            }

            try
            {
                if (player.Hands != null)
                {
                    player.Hands.ToggleHandMeshes(true);
                    MethodInfo home = AccessTools.Method(typeof(PlayerHands), "MoveHandToDefault");
                    if (home != null)
                    {
                        // The game method is called once with true and once with false.
                        home.Invoke(player.Hands, new object[] { true });
                        home.Invoke(player.Hands, new object[] { false });
                    }
                }
            }
            catch { }

            try
            {
                // Remote players are teleported in place at their camera yaw with zero pitch.
                if (player != Player.LocalPlayer && player.Other != null && player.Transform != null)
                {
                    float yaw = 0f;
                    if (player.CamObject != null) yaw = player.CamObject.eulerAngles.y;
                    player.Other.Teleport(player.Transform.position, new Vector2(0f, yaw));
                }
            }
            catch { }

            try
            {
                // Points the arm IK back at the hand bones after they were moved.
                if (player.Arms != null && player.Hands != null)
                    player.Arms.SetIKTarget(player.Hands.HandBoneRight, player.Hands.HandBoneLeft);
            }
            catch { }
        }

        // ---------- local ----------

        static void TickLocal()
        {
            // Leaving the PvP queue ends any grab.
            if (!PvpSession.Queued) { Stop(true); return; }
            Player me = Player.LocalPlayer;
            // Releasing the button, holding an item, dying or blocked input all end the grab with
            // a notify.
            if (!RightHeld() || HandsFull(me) || Dead(me) || me == null || me.BlockInputs) { Stop(true); return; }
            // While the button is held and nothing is grabbed, TryBegin retries every frame, so
            // sweeping the aim onto a target starts a grab.
            if (_kind == Kind.None) TryBegin();
            if (_kind == Kind.None || _mine == null) return;
            if (_anchor == null) { Stop(true); return; }

            _mine.Blend = Mathf.MoveTowards(_mine.Blend, 1f, Time.deltaTime * HandSpeed);
            Vector3 world = WorldGrab();
            _mine.Point = world;
            // If the anchor carries the grab point more than KeepRange from the camera, the grab
            // is released.
            if ((world - AimOrigin(me)).sqrMagnitude > KeepRange * KeepRange) { Stop(true); return; }

            if (_kind == Kind.Player)
            {
                if (_victim == null || Dead(_victim)) { Stop(true); return; }
                // Offset that would move the grabbed spot onto the hold point, applied to the
                // victim's body. With the grab at (0,1,5), the hold point at (0,1,3) and the body
                // at (0,0,5), the step is (0,0,-2) and here is (0,0,3).
                Vector3 step = HoldInFront(me) - world;
                Vector3 here = Body(_victim) + step;
                DragVictim(_victim, here);
                MaybeSend(world, here, true);
            }
            else
            {
                HangSelf(true);
                MaybeSend(world, Vector3.zero, false);
            }
        }

        static void TickRemote()
        {
            // Host only, and only within 0.35 s of the last "g" message.
            if (!IsHost() || _remoteSid == 0 || Time.unscaledTime > _remoteUntil) return;
            Player p = BySid(_remoteSid);
            if (p == null || Dead(p)) return;
            // Skipped when the host's own grab already drags this player, so two drags do not
            // fight over one body.
            if (_kind == Kind.Player && p == _victim) return;
            DragVictim(p, _remoteDest);
        }

        static void TickSeen()
        {
            _drop.Clear();
            foreach (KeyValuePair<int, GrabView> kv in _seen)
            {
                GrabView v = kv.Value;
                // Null or expired views are collected for removal. Only live views keep blending
                // toward 1.
                if (v == null || Time.unscaledTime > v.Until) { _drop.Add(kv.Key); continue; }
                v.Blend = Mathf.MoveTowards(v.Blend, 1f, Time.deltaTime * HandSpeed);
            }
            for (int i = 0; i < _drop.Count; i++) _seen.Remove(_drop[i]);
        }

        // ---------- begin / end ----------

        static bool TryBegin()
        {
            Player me = Player.LocalPlayer;
            if (me == null || me.CamObject == null) return false;

            RaycastHit hit;
            Player hitPlayer;
            if (!AimHit(me, out hit, out hitPlayer)) return false;

            _anchor = hit.transform;
            _localPoint = _anchor.InverseTransformPoint(hit.point);
            // When the hit normal is near zero, falls back to facing back along the aim.
            Vector3 n = hit.normal.sqrMagnitude > 0.01f ? hit.normal : -AimFwd(me);
            _localNormal = _anchor.InverseTransformDirection(n);
            // Example: a hit at 0.2 is held at 0.45, and a hit at 2.0 stays at 2.0 if the punch
            // range allows it.
            _reach = Mathf.Clamp(hit.distance, 0.45f, PunchRange(me));
            _mine = new GrabView();

            Rigidbody rb = Rig(me);
            Vector3 pos = rb != null ? rb.position : Body(me);
            // The body's offset from the anchor is kept, so HangSelf can hold the player at the
            // same spot relative to a moving anchor.
            _localBody = _anchor.InverseTransformPoint(pos);

            // Grabbing self, a dead player, or a non-player collider becomes a world grab.
            if (hitPlayer != null && hitPlayer != me && !Dead(hitPlayer))
            {
                _kind = Kind.Player;
                _victim = hitPlayer;
            }
            else
            {
                _kind = Kind.World;
                _victim = null;
            }
            return true;
        }

        static void Stop(bool notify)
        {
            // Stop(true) runs every frame while the button is up, so it returns at once when
            // nothing is held.
            if (_kind == Kind.None && _mine == null) return;
            _kind = Kind.None;
            _victim = null;
            _anchor = null;
            _mine = null;
            if (notify)
            {
                ulong me = Sid(Player.LocalPlayer);
                // "u" goes out only if an "a" was sent for this grab.
                if (me != 0 && _toldHost) PvpSync.Send("u " + me);
                PvpSync.SetMemberGrab("", "");
            }
            _toldHost = false;
        }

        // ---------- aiming ----------

        static bool AimHit(Player me, out RaycastHit best, out Player other)
        {
            best = new RaycastHit();
            other = null;
            Transform cam = me.CamObject;
            Vector3 origin = cam.position;
            Vector3 fwd = cam.forward;
            float range = PunchRange(me);
            int mask = Mask();

            RaycastHit[] hits = Physics.RaycastAll(origin, fwd, range, mask, QueryTriggerInteraction.Ignore);
            // If the layer mask hits nothing, the cast is retried on the default raycast layers.
            if (hits == null || hits.Length == 0)
                hits = Physics.RaycastAll(origin, fwd, range, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);

            // The loop keeps the nearest valid hit, since RaycastAll results are not ordered by
            // distance.
            float nearest = range + 0.01f;
            bool ok = false;
            if (hits == null) return false;
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit h = hits[i];
                // Hits closer than 0.08 are skipped.
                if (h.collider == null || h.distance < 0.08f || h.distance > nearest) continue;
                Player p = null;
                try { p = PlayerManager.GetPlayerFromBodyPart(h.transform); } catch { }
                // Parts of the local player's own body are never chosen.
                if (p == me) continue;
                nearest = h.distance;
                best = h;
                other = p;
                ok = true;
            }
            return ok;
        }

        static int Mask()
        {
            int m = 0;
            try { m |= GameInfo.LevelLayer.value; } catch { }
            try { m |= GameInfo.PlayerLayers.value; } catch { }
            try { m |= GameInfo.CanJumpOnLayers.value; } catch { }
            try { m |= GameInfo.BoatLayer.value; } catch { }
            // If every layer lookup failed or was empty, the default raycast layers are used.
            if (m == 0) m = Physics.DefaultRaycastLayers;
            return m;
        }

        static float PunchRange(Player me)
        {
            try
            {
                if (me != null && me.Punching != null)
                {
                    object v = AccessTools.Field(typeof(PlayerPunching), "_range").GetValue(me.Punching);
                    // The game's punch range is used only if it lies between 0.4 and 8; otherwise
                    // DefaultRange applies.
                    if (v is float) { float r = (float)v; if (r > 0.4f && r < 8f) return r; }
                }
            }
            catch { }
            return DefaultRange;
        }

        // ---------- steering ----------

        static Vector3 WorldGrab()
        {
            return _anchor != null ? _anchor.TransformPoint(_localPoint) : Vector3.zero;
        }

        static Vector3 HoldInFront(Player me)
        {
            Transform cam = me.CamObject;
            // Without a camera, the hold point is measured from the body along the body's forward.
            return cam != null ? cam.position + cam.forward * _reach : Body(me) + AimFwd(me) * _reach;
        }

        static void HangSelf(bool physics)
        {
            Player me = Player.LocalPlayer;
            if (me == null || _anchor == null) return;
            Rigidbody rb = Rig(me);
            Vector3 there = _anchor.TransformPoint(_localBody);
            if (rb != null)
            {
                // Velocity that would cover the gap in one frame. For example, a 0.1 gap at a
                // delta time of 0.02 gives 5.
                Vector3 v = (there - rb.position) / Mathf.Max(Time.deltaTime, 0.0001f);
                if (physics)
                {
                    // With physics, velocity moves 80% of the way toward that value and the
                    // position is also snapped, so the body stays put while keeping a plausible
                    // velocity.
                    rb.linearVelocity = Vector3.Lerp(rb.linearVelocity, v, 0.8f);
                    rb.position = there;
                }
                else rb.position = there;
            }
            else if (me.Transform != null)
                me.Transform.position = there;
        }

        static void DragVictim(Player victim, Vector3 dest)
        {
            if (victim == null) return;
            Rigidbody rb = Rig(victim);
            Vector3 p = rb != null ? rb.position : Body(victim);
            // Frame-rate independent approach. At 60 fps, 1 - e^(-14/60) is about 0.21, so the
            // body covers about 21% of the remaining gap each frame.
            Vector3 next = Vector3.Lerp(p, dest, 1f - Mathf.Exp(-14f * Time.deltaTime));
            if (rb != null)
            {
                // Velocity is set to match this frame's move, so physics continues the motion
                // rather than stopping it dead.
                rb.linearVelocity = (next - p) / Mathf.Max(Time.deltaTime, 0.0001f);
                rb.position = next;
            }
            else if (victim.Transform != null)
                victim.Transform.position = next;

            ulong sid = Sid(victim);
            float due;
            // Only the host teleports, and at most once per 0.07 s per victim.
            if (!IsHost() || (_nextRpc.TryGetValue(sid, out due) && Time.unscaledTime < due)) return;
            _nextRpc[sid] = Time.unscaledTime + 0.07f;
            float yaw = Yaw(victim);
            // The victim is teleported locally and through the server RPC, using the victim's
            // camera yaw.
            try { victim.LocalTeleport(next, yaw, true); } catch { }
            Server s = Server.Instance;
            if (s != null) s.RpcLogic___TeleportPlayer___3852204532(victim, next, yaw);
        }

        static void MaybeSend(Vector3 grab, Vector3 dest, bool drag)
        {
            // Sending is throttled to once every 0.08 s.
            if (Time.unscaledTime < _nextSend) return;
            _nextSend = Time.unscaledTime + 0.08f;
            ulong me = Sid(Player.LocalPlayer);
            if (me == 0) return;
            _toldHost = true;
            // Payload is "<id> x y z" with two decimals, for example "<id> 1.25 0.50 -3.00".
            string arms = me + " " + F(grab.x) + " " + F(grab.y) + " " + F(grab.z);
            PvpSync.Send("a " + arms);

            string g = "";
            if (drag && _victim != null)
            {
                ulong vic = Sid(_victim);
                if (vic != 0) g = vic + " " + F(dest.x) + " " + F(dest.y) + " " + F(dest.z);
                // Clients ask the host to drag with "g". The host drags directly through
                // DragVictim, so it sends no "g".
                if (!IsHost() && g.Length > 0) PvpSync.Send("g " + g);
            }
            if (!IsHost()) PvpSync.SetMemberGrab(g, arms);
        }

        // ---------- hand view ----------

        static void DriveHands(PlayerHands hands, Player owner, GrabView view)
        {
            if (hands == null || owner == null || view == null) return;
            if (Dead(owner)) return;
            Transform cam = owner.CamObject;
            Transform lf = hands.HandBoneLeft;
            Transform rt = hands.HandBoneRight;
            if (cam == null || lf == null || rt == null) return;

            // The starting poses are recorded once per view, with positions in camera space so
            // they follow the camera during the blend.
            if (!view.Captured)
            {
                view.StartPos[0] = cam.InverseTransformPoint(rt.position);
                view.StartPos[1] = cam.InverseTransformPoint(lf.position);
                view.StartRot[0] = rt.localRotation;
                view.StartRot[1] = lf.localRotation;
                view.Captured = true;
            }

            Vector3 hit = view.Point;
            // Pulls the target back toward the camera by the punch hit offset.
            hit -= cam.forward * PunchHitPad(owner);
            Vector3 side = cam.right;
            // SmoothStep eases the blend. The right fist aims 0.08 to the right of the point and
            // the left fist 0.08 to the left.
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(view.Blend));
            PunchFist(rt, cam, owner, view, 0, hit + side * 0.08f, t);
            PunchFist(lf, cam, owner, view, 1, hit - side * 0.08f, t);
        }

        static void PunchFist(Transform fist, Transform cam, Player owner,
            GrabView view, int side, Vector3 worldHit, float t)
        {
            Vector3 start = cam.TransformPoint(view.StartPos[side]);
            fist.position = Vector3.Lerp(start, worldHit, t);

            Quaternion a = view.StartRot[side];
            Quaternion hitWorld = cam.rotation * Quaternion.Euler(PunchHitEuler(owner, side));
            Quaternion b = hitWorld;
            // The world target rotation is converted into the parent's space, because
            // localRotation is what gets interpolated.
            if (fist.parent != null)
                b = Quaternion.Inverse(fist.parent.rotation) * hitWorld;
            fist.localRotation = Quaternion.Slerp(a, b, t);
        }

        static Vector3 PunchHitEuler(Player me, int side)
        {
            try
            {
                if (me != null && me.Punching != null)
                {
                    Vector3[] arr = AccessTools.Field(typeof(PlayerPunching), "_hitRots").GetValue(me.Punching) as Vector3[];
                    if (arr != null && side >= 0 && side < arr.Length) return arr[side];
                }
            }
            catch { }
            // Fallback pose when the punch rotations cannot be read.
            return new Vector3(70, 0, 0);
        }

        static float PunchHitPad(Player me)
        {
            try
            {
                if (me != null && me.Punching != null)
                {
                    object v = AccessTools.Field(typeof(PlayerPunching), "_hitOffsetDist").GetValue(me.Punching);
                    if (v is float) return (float)v;
                }
            }
            catch { }
            // Fallback offset when the punch offset cannot be read.
            return 0.08f;
        }

        static bool PunchStuck(Player player)
        {
            if (player == null || player.Punching == null) return false;
            try
            {
                // True if either hand is still attacking or returning from a punch.
                if (AnyTrue(AccessTools.Field(typeof(PlayerPunching), "_isAttacking").GetValue(player.Punching) as bool[])) return true;
                if (AnyTrue(AccessTools.Field(typeof(PlayerPunching), "_isReturning").GetValue(player.Punching) as bool[])) return true;
            }
            catch { }
            return false;
        }

        static bool AnyTrue(bool[] arr)
        {
            if (arr == null) return false;
            for (int i = 0; i < arr.Length; i++) if (arr[i]) return true;
            return false;
        }

        static void ClearPunch(Player player)
        {
            if (player == null || player.Punching == null) return;
            PlayerPunching pp = player.Punching;
            // The punch arrays are cleared in place, and the queued-punch flag is reset.
            ClearBools(AccessTools.Field(typeof(PlayerPunching), "_isAttacking").GetValue(pp) as bool[]);
            ClearBools(AccessTools.Field(typeof(PlayerPunching), "_isReturning").GetValue(pp) as bool[]);
            float[] pct = AccessTools.Field(typeof(PlayerPunching), "_curAttackPercent").GetValue(pp) as float[];
            if (pct != null) for (int i = 0; i < pct.Length; i++) pct[i] = 0f;
            Transform[] tgt = AccessTools.Field(typeof(PlayerPunching), "_curTarget").GetValue(pp) as Transform[];
            if (tgt != null) for (int i = 0; i < tgt.Length; i++) tgt[i] = null;
            try { AccessTools.Field(typeof(PlayerPunching), "_queuedPunch").SetValue(pp, false); } catch { }
        }

        static void ClearBools(bool[] arr)
        {
            if (arr == null) return;
            for (int i = 0; i < arr.Length; i++) arr[i] = false;
        }

        // ---------- hand driver ----------

        [HarmonyPatch(typeof(PlayerHands), "LateUpdate")]
        [HarmonyPostfix]
        static void AfterHands(PlayerHands __instance)
        {
            // As a postfix it runs after the game's own hand update, so these poses override that
            // frame's hand placement.
            if (!PvpSession.Queued || __instance == null) return;
            Player owner = OwnerOf(__instance);
            if (owner == null) return;
            if (owner == Player.LocalPlayer)
            {
                if (Holding && _mine != null) DriveHands(__instance, owner, _mine);
                return;
            }
            int idx = IndexOf(owner);
            GrabView v;
            // Expired views are not drawn, even before TickSeen removes them.
            if (idx >= 0 && _seen.TryGetValue(idx, out v) && v != null && Time.unscaledTime <= v.Until)
                DriveHands(__instance, owner, v);
        }

        // ---------- reflection / world helpers ----------

        static Vector3 AimOrigin(Player p)
        {
            // Without a camera, aiming starts 1.4 above the body position.
            return p != null && p.CamObject != null ? p.CamObject.position : Body(p) + Vector3.up * 1.4f;
        }

        static Vector3 AimFwd(Player p)
        {
            if (p != null && p.CamObject != null) return p.CamObject.forward;
            if (p != null && p.Transform != null) return p.Transform.forward;
            return Vector3.forward;
        }

        static Vector3 Body(Player p)
        {
            if (p == null) return Vector3.zero;
            try { if (p.Transform != null) return p.Transform.position; } catch { }
            // Falls back to the component's own transform when the Transform property is null or
            // throws.
            return p.transform.position;
        }

        static float Yaw(Player p)
        {
            try { if (p != null && p.CamObject != null) return p.CamObject.eulerAngles.y; } catch { }
            return 0f;
        }

        static bool HandsFull(Player p)
        {
            // An exception counts as holding an item, which blocks grabbing.
            try { return p != null && p.Holding != null && p.Holding.HeldItem != null; }
            catch { return true; }
        }

        static bool Dead(Player p)
        {
            try
            {
                // A null player counts as dead, while an exception while checking counts as alive.
                if (p == null) return true;
                if (p.Dying != null && p.Dying.IsDead) return true;
                if (p.Vitals != null && p.Vitals.Health <= 0) return true;
            }
            catch { }
            return false;
        }

        static bool RightHeld()
        {
            try { if (Input.GetMouseButton(1)) return true; } catch { }
            return false;
        }

        static Rigidbody Rig(Player p)
        {
            if (p == null || p.Movement == null) return null;
            return AccessTools.Field(typeof(PlayerMovement), "_rig").GetValue(p.Movement) as Rigidbody;
        }

        static Player OwnerOf(PlayerHands hands)
        {
            return AccessTools.Field(typeof(PlayerHands), "_player").GetValue(hands) as Player;
        }

        static ulong Sid(Player player)
        {
            try { if (player != null) return player.SteamID; } catch { }
            return 0;
        }

        static Player BySid(ulong id)
        {
            if (id == 0 || PlayerManager.Players == null) return null;
            foreach (Player q in PlayerManager.Players)
                if (q != null && Sid(q) == id) return q;
            return null;
        }

        static Player ParsePlayer(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            ulong id;
            // Tokens above 1000 are looked up as ids. Smaller numbers are list indexes, so "2" is
            // the third player.
            if (ulong.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id > 1000)
                return BySid(id);
            int idx;
            if (int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out idx))
                return PlayerAt(idx);
            return null;
        }

        /// <summary>
        /// Returns the position in PlayerManager.Players. Indexes in messages only match when peers
        /// share the same list order.
        /// </summary>
        static int IndexOf(Player player)
        {
            if (player == null || PlayerManager.Players == null) return -1;
            int i = 0;
            foreach (Player q in PlayerManager.Players)
            {
                if (q == player) return i;
                i++;
            }
            return -1;
        }

        static Player PlayerAt(int idx)
        {
            return idx >= 0 && PlayerManager.Players != null && idx < PlayerManager.Players.Count
                ? PlayerManager.Players[idx] : null;
        }

        static bool TryFloat(string s, out float v)
        {
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        /// <summary>
        /// Two decimals in invariant culture, so TryFloat reads the values with '.' on any locale.
        /// </summary>
        static string F(float v) { return v.ToString("F2", CultureInfo.InvariantCulture); }

        static bool IsHost()
        {
            // Hosting means a server instance exists and its server side is initialized.
            return Server.Instance != null && Server.Instance.IsServerInitialized;
        }
    }
}
