/*
 * Implements a rope gun for PvP. The host drops a marked pistol from the sky; two shots with it
 * tag a player and then tie them to another player or to a point in the world, where they hang as
 * a ragdoll. Local shots become requests that the host resolves in GlueAt, directly or through
 * PvpSync member data, and the host broadcasts tag, rope and ragdoll messages that clients replay
 * through the Hear methods. Strands, ragdoll sets and leg state live in static collections
 * advanced by FixedTick, and Harmony patches keep hanging players out of the normal death, corpse,
 * resurrect and leg code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using FishNet.Connection;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HowToFishPvp
{
    [HarmonyPatch]
    internal static class PvpGlue
    {
        /// <summary>
        /// At most this many strands exist at once; AddRope destroys the oldest to make room.
        /// </summary>
        private const int MaxStrands = 16;
        /// <summary>
        /// Seconds a first hit stays pending, and its victim stays tagged, while waiting for the
        /// second shot.
        /// </summary>
        private const float PendingSecs = 8f;

        /// <summary>
        /// Last glue request string received from each member, by steam id; HearFrom ignores an
        /// identical repeat.
        /// </summary>
        private static readonly Dictionary<ulong, string> LastGlue = new Dictionary<ulong, string>();
        /// <summary>
        /// Network object ids of rope guns, learned from spawning or from the host's gluegun
        /// message; 0 is never added.
        /// </summary>
        private static readonly HashSet<int> KnownIds = new HashSet<int>();
        private static readonly List<PvpGlueStrand> Live = new List<PvpGlueStrand>();
        /// <summary>
        /// Shooter steam id to the steam id of the player their first shot tagged.
        /// </summary>
        private static readonly Dictionary<ulong, ulong> PendingVictim = new Dictionary<ulong, ulong>();
        private static readonly Dictionary<ulong, float> PendingUntil = new Dictionary<ulong, float>();
        private static readonly Dictionary<ulong, float> TagUntil = new Dictionary<ulong, float>();
        /// <summary>
        /// Ragdolled players by steam id, which also covers players known only from a network
        /// message; RopePlayers holds the same state by object.
        /// </summary>
        private static readonly HashSet<ulong> Ragdolled = new HashSet<ulong>();
        private static readonly HashSet<Player> RopePlayers = new HashSet<Player>();
        private static readonly HashSet<Player> RopeHpReady = new HashSet<Player>();
        private static readonly Dictionary<Player, float> RopeDrownSince = new Dictionary<Player, float>();
        private const float RopeDrownDelay = 2f;
        private const int RopeDrownDamage = 10;
        /// <summary>
        /// Smoothed world foot positions per player instance id, used by LimpLegs while hanging.
        /// </summary>
        private static readonly Dictionary<int, Vector3[]> SoftFootWorld = new Dictionary<int, Vector3[]>();
        /// <summary>
        /// Player instance id to the time until which TickPendingLegPlant keeps re-planting that
        /// player's feet.
        /// </summary>
        private static readonly Dictionary<int, float> LegsNeedPlantUntil = new Dictionary<int, float>();
        private static Item _pistolPrefab;
        private static Material _strandMat;
        /// <summary>
        /// Position and time of the last accepted glue request, for the debounce in GlueAt.
        /// </summary>
        private static Vector3 _lastPos;
        private static float _lastAt;
        /// <summary>
        /// Sequence suffix for member glue strings, so two shots at the same spot still differ and
        /// pass HearFrom's repeat check.
        /// </summary>
        private static int _seq;
        /// <summary>
        /// Unscaled time before which StampMarks does nothing, allowing one scan per 0.25 s.
        /// </summary>
        private static float _nextStamp;

        // ---- strand look ----------------------------------------------------

        internal static Material StrandMat()
        {
            // Cached after the first success. Shaders are tried from URP Unlit to Sprites/Default
            // to URP Lit; null is returned when none exist, and the knots and line then keep their
            // default material. The brown is written to both _BaseColor and _Color so it shows
            // whichever property the shader uses.
            if (_strandMat != null) return _strandMat;
            Shader sh = Shader.Find("Universal Render Pipeline/Unlit");
            if (sh == null) sh = Shader.Find("Sprites/Default");
            if (sh == null) sh = Shader.Find("Universal Render Pipeline/Lit");
            if (sh == null) return null;
            _strandMat = new Material(sh);
            Color ropeColor = new Color(0.42f, 0.26f, 0.12f, 1f);
            _strandMat.color = ropeColor;
            if (_strandMat.HasProperty("_BaseColor")) _strandMat.SetColor("_BaseColor", ropeColor);
            if (_strandMat.HasProperty("_Color")) _strandMat.SetColor("_Color", ropeColor);
            return _strandMat;
        }

        // ---- spawn ----------------------------------------------------------

        internal static void DropFromSky()
        {
            // Host only. The drop is centred on the host's own player and skipped when that
            // position is at the origin, which is also where it stays when there is no local
            // player.
            if (!IsHost()) return;
            Server srv = Server.Instance;
            if (srv == null) return;
            Item pistol = PistolPrefab();
            if (pistol == null)
            {
                Debug.Log("[HowToFishPvp] rope pistol: no pistol prefab");
                return;
            }
            Player around = Player.LocalPlayer;
            Vector3 center = Vector3.zero;
            if (around != null)
            {
                try
                {
                    center = around.Transform != null ? around.Transform.position : around.transform.position;
                }
                catch
                {
                    center = around.transform.position;
                }
            }
            if (center.sqrMagnitude < 0.01f) return;
            // Spawns 11 to 16 units above the player with a random orientation.
            Vector3 pos = center + Vector3.up * UnityEngine.Random.Range(11f, 16f);
            Quaternion rot = Quaternion.Euler(UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(0f, 360f),
                UnityEngine.Random.Range(0f, 360f));
            Item spawned = UnityEngine.Object.Instantiate(pistol, pos, rot);
            if (spawned == null) return;
            // The position is written before and after the network spawn so the item starts at the
            // chosen point.
            spawned.transform.SetParent(null, true);
            spawned.transform.position = pos;
            srv.Spawn(spawned.gameObject);
            spawned.transform.position = pos;
            RegisterSpawned(spawned);
            // HoldPos is assigned after AddComponent returns; SlowDrop pins to it from Start,
            // which runs later. KickDown then makes the body non-kinematic with a 6 unit/s
            // downward velocity that SlowDrop caps at 3.2.
            SlowDrop sd = spawned.gameObject.AddComponent<SlowDrop>();
            sd.HoldPos = pos;
            KickDown(spawned);
            Debug.Log("[HowToFishPvp] dropped rope pistol at " + pos);
        }

        /// <summary>
        /// Cached; borrowed from PvpBoom's prefab lookup and retried on each call while still null.
        /// </summary>
        internal static Item PistolPrefab()
        {
            if (_pistolPrefab != null) return _pistolPrefab;
            _pistolPrefab = PvpBoom.PistolPrefab();
            if (_pistolPrefab != null) Debug.Log("[HowToFishPvp] rope pistol prefab=" + _pistolPrefab.name);
            return _pistolPrefab;
        }

        /// <summary>
        /// Marks, skins and announces a newly spawned rope gun. The id is broadcast only when
        /// nonzero, since 0 stands for an item without a readable id. The mythic sound plays
        /// locally and is also sent to peers.
        /// </summary>
        internal static void RegisterSpawned(Item spawned)
        {
            if (spawned == null) return;
            if (spawned.GetComponent<PvpGlueMark>() == null) spawned.gameObject.AddComponent<PvpGlueMark>();
            DressGun(spawned);
            int id = IdOf(spawned);
            if (id != 0)
            {
                KnownIds.Add(id);
                PvpSync.Send("gluegun " + id);
            }
            PvpBoom.PlayMythicCatch();
            PvpSync.Send("mythic");
        }

        /// <summary>
        /// Client side of the gluegun message: remember the id, then mark any matching item already
        /// in the world.
        /// </summary>
        internal static void HearGunId(int id)
        {
            if (id == 0) return;
            KnownIds.Add(id);
            StampMarks();
        }

        /// <summary>
        /// Adds PvpGlueMark to each world item whose object id is a known rope gun id. Throttled to
        /// one scan per 0.25 unscaled seconds; a call inside that window does nothing, and each
        /// PvpGlueMark calls this again every 0.35 s.
        /// </summary>
        internal static void StampMarks()
        {
            if (KnownIds.Count == 0) return;
            if (Time.unscaledTime < _nextStamp) return;
            _nextStamp = Time.unscaledTime + 0.25f;
            try
            {
                Dictionary<Transform, Item> items = ItemManager.Items;
                if (items == null) return;
                foreach (KeyValuePair<Transform, Item> kv in items)
                {
                    Item item = kv.Value;
                    if (item == null) continue;
                    int id = IdOf(item);
                    if (id == 0 || !KnownIds.Contains(id)) continue;
                    if (item.GetComponent<PvpGlueMark>() == null) item.gameObject.AddComponent<PvpGlueMark>();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// True when the player is at either end of any live strand.
        /// </summary>
        internal static bool IsRoped(Player p)
        {
            return StrandCount(p) > 0;
        }

        /// <summary>
        /// Destroys every strand and forgets all tags, pending shots, ragdoll state and gun ids on
        /// this peer. Nothing is synced.
        /// </summary>
        internal static void Wipe()
        {
            for (int i = Live.Count - 1; i >= 0; i--)
                if (Live[i] != null) UnityEngine.Object.Destroy(Live[i].gameObject);
            Live.Clear();
            KnownIds.Clear();
            PendingVictim.Clear();
            PendingUntil.Clear();
            TagUntil.Clear();
            LastGlue.Clear();
            ClearAllRagdoll();
        }

        private static void ClearAllRagdoll()
        {
            // Lists are copied before the loops because EndRagdoll removes entries from
            // RopePlayers and Ragdolled. sync is false, so nothing is sent; the second loop
            // reaches players tracked only by steam id.
            if (Ragdolled.Count > 0 || RopePlayers.Count > 0)
            {
                List<Player> list = new List<Player>(RopePlayers);
                for (int i = 0; i < list.Count; i++)
                    EndRagdoll(list[i], false);
                List<ulong> keys = new List<ulong>(Ragdolled);
                for (int i = 0; i < keys.Count; i++)
                {
                    Player p = PlayerBySteam(keys[i]);
                    if (p != null) EndRagdoll(p, false);
                }
            }
            Ragdolled.Clear();
            RopePlayers.Clear();
            RopeHpReady.Clear();
            RopeDrownSince.Clear();
            SoftFootWorld.Clear();
            ResetAllPlayerLegs();
        }

        /// <summary>
        /// Clears all leg bookkeeping, then re-plants the feet of the local player and anyone still
        /// roped; ResetPlayerLegs skips everyone else.
        /// </summary>
        internal static void ResetAllPlayerLegs()
        {
            SoftFootWorld.Clear();
            LegsNeedPlantUntil.Clear();
            try
            {
                List<Player> players = PlayerManager.Players;
                if (players == null) return;
                for (int i = 0; i < players.Count; i++)
                    ResetPlayerLegs(players[i]);
            }
            catch
            {
            }
        }

        // ---- replicated per-victim ragdoll (server: hang, clients: limp) -----

        internal static bool IsRopeRagdolled(Player p)
        {
            // A player counts if tracked by object or, failing that, by steam id, so a ragdoll
            // announced by the host is honoured even when no Player object was matched at the
            // time.
            if (p == null) return false;
            if (RopePlayers.Contains(p)) return true;
            ulong s = SteamOf(p);
            return s != 0 && Ragdolled.Contains(s);
        }

        private static void MarkRagdolled(Player p)
        {
            if (p == null) return;
            RopePlayers.Add(p);
            ulong s = SteamOf(p);
            if (s != 0) Ragdolled.Add(s);
        }

        private static void UnmarkRagdolled(Player p)
        {
            if (p == null) return;
            RopePlayers.Remove(p);
            RopeHpReady.Remove(p);
            RopeDrownSince.Remove(p);
            ulong s = SteamOf(p);
            if (s != 0) Ragdolled.Remove(s);
        }

        /// <summary>
        /// Used when a hanging player is about to die for real: their strands and ragdoll tracking
        /// go so the normal death can run. Players with neither are left alone. Unlike EndRagdoll
        /// this neither resets legs nor sends gluerag.
        /// </summary>
        internal static void DropRopeForRealDeath(Player p)
        {
            if (p == null) return;
            if (!IsRopeRagdolled(p) && !IsRoped(p)) return;
            ClearRopesFor(p);
            UnmarkRagdolled(p);
            try
            {
                int iid = p.GetInstanceID();
                SoftFootWorld.Remove(iid);
                LegsNeedPlantUntil.Remove(iid);
            }
            catch
            {
            }
            Debug.Log("[HowToFishPvp] rope dropped for real death steam=" + SteamOf(p));
        }

        internal static void PromoteToRealDeath(Player p)
        {
            DropRopeForRealDeath(p);
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip entries, dropping destroyed strands along the
        /// way. A strand is removed whether the player is its victim or its other end.
        /// </summary>
        private static void ClearRopesFor(Player p)
        {
            if (p == null) return;
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                PvpGlueStrand s = Live[i];
                if (s == null)
                {
                    Live.RemoveAt(i);
                    continue;
                }
                if (s.Victim == p || s.Other == p)
                {
                    UnityEngine.Object.Destroy(s.gameObject);
                    Live.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// True only when the game reports death, the player is not rope-ragdolled and health is at
        /// or below 0; any exception counts as not dead.
        /// </summary>
        private static bool IsReallyDead(Player p)
        {
            if (p == null) return false;
            try
            {
                if (p.Dying != null && p.Dying.IsDead && !IsRopeRagdolled(p) && p.Vitals != null && p.Vitals.Health <= 0)
                    return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// A corpse belongs to the rope when its player is rope-ragdolled or still on a strand; the
        /// DestroyItem and DeadPlayer.Update patches use this to keep it.
        /// </summary>
        internal static bool IsRopeCorpse(DeadPlayer dp)
        {
            if (dp == null) return false;
            try
            {
                Player p = dp.Player;
                if (p == null) return false;
                if (IsRopeRagdolled(p)) return true;
                return IsRoped(p);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Marks the player, resets legs and body, then makes the living rigidbody a loose physics
        /// body. AddRope calls this for each new strand, so it may run for someone already hanging.
        /// </summary>
        private static void BeginRagdoll(Player p)
        {
            if (p == null) return;
            MarkRagdolled(p);
            try { if (p.Legs != null) p.Legs.Reset(); }
            catch { }
            try { if (p.Body != null) p.Body.Reset(); }
            catch { }
            try
            {
                Rigidbody rb = LivingRig(p);
                if (rb != null)
                {
                    if (rb.isKinematic) rb.isKinematic = false;
                    rb.linearDamping = 0.05f;
                    rb.angularDamping = 0.08f;
                    // The random nudge is added only when the body is nearly still (speed under
                    // 1), so existing motion is not overridden; the downward term of 2 starts it
                    // falling.
                    if (rb.linearVelocity.sqrMagnitude < 1f)
                        rb.linearVelocity += UnityEngine.Random.insideUnitSphere * 1.5f + Vector3.down * 2f;
                    if (rb.angularVelocity.sqrMagnitude < 1f)
                        rb.angularVelocity += UnityEngine.Random.insideUnitSphere * 2.5f;
                    rb.WakeUp();
                }
            }
            catch
            {
            }
        }

        private static void RestoreHpKeepCorpse(Player p)
        {
        }

        private static void KillForRopeRagdoll(Player p)
        {
        }
        private static void SetRopeDeadFlag(Player p, bool dead)
        {
        }

        private static void EnsureCorpse(Player p)
        {
        }

        private static void KickCorpseIfReady(Player p)
        {
        }

        private static void WakeCorpse(DeadPlayer dp)
        {
        }

        private static void HideLiving(Player p)
        {
        }

        private static void ShowLiving(Player p, Vector3 pos, float yaw)
        {
        }

        /// <summary>
        /// Undoes a hang: restores the body pose, forgets the player in every ragdoll set, frees
        /// the arms through PvpGrab and cuts spin to a quarter. Only the host with sync true tells
        /// peers with gluerag &lt;steam&gt; 0.
        /// </summary>
        private static void EndRagdoll(Player p, bool sync = true)
        {
            if (p == null) return;
            ulong s = SteamOf(p);
            RestoreBodyAfterHang(p);
            UnmarkRagdolled(p);
            try { PvpGrab.UnstickArms(p); } catch { }
            try
            {
                Rigidbody rb = LivingRig(p);
                if (rb != null) rb.angularVelocity *= 0.25f;
            }
            catch
            {
            }
            if (sync && IsHost() && s != 0) PvpSync.Send("gluerag " + s + " 0");
        }

        /// <summary>
        /// The camera yaw is read before ResetPlayerLegs zeroes the transform rotation and written
        /// back afterwards for the local player, so the view keeps the heading it had while
        /// hanging.
        /// </summary>
        private static void RestoreBodyAfterHang(Player p)
        {
            float yaw = 0f;
            try
            {
                if (p != null && p.CamObject != null) yaw = p.CamObject.eulerAngles.y;
            }
            catch
            {
            }
            ResetPlayerLegs(p, true);
            try
            {
                if (p != null && p == Player.LocalPlayer && p.Camera != null)
                    p.Camera.SetRot(yaw);
            }
            catch
            {
            }
        }

        internal static void ResetPlayerLegs(Player p)
        {
            ResetPlayerLegs(p, false);
        }

        /// <summary>
        /// A remote player who is not hanging is left alone unless forced. Feet are planted both
        /// before and after Legs.Reset so the final foot state is the planted one whatever Reset
        /// writes, and the player is then queued for two more seconds of re-planting by
        /// TickPendingLegPlant.
        /// </summary>
        internal static void ResetPlayerLegs(Player p, bool forceHangVictim)
        {
            if (p == null) return;
            bool self = false;
            try { self = p == Player.LocalPlayer; }
            catch { }
            bool hang = forceHangVictim || IsRopeRagdolled(p) || IsRoped(p);
            if (!self && !hang) return;
            try
            {
                int iid = p.GetInstanceID();
                SoftFootWorld.Remove(iid);
                LegsNeedPlantUntil.Remove(iid);
            }
            catch
            {
            }
            if (forceHangVictim || hang)
            {
                // Rotation is zeroed for hanging players before the feet are placed, because
                // PlantFeetNow lays the feet out along the transform's right axis.
                try { if (p.Transform != null) p.Transform.rotation = Quaternion.identity; }
                catch { }
            }
            try { if (p.Body != null) p.Body.Reset(); }
            catch { }
            PlantFeetNow(p);
            try { if (p.Legs != null) p.Legs.Reset(); }
            catch { }
            PlantFeetNow(p);
            try
            {
                LegsNeedPlantUntil[p.GetInstanceID()] = Time.time + 2f;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Snaps both feet onto the ground under the hips by writing the leg component's private
        /// step state. Missing fields or methods are skipped; only an exception falls back to
        /// Legs.Reset.
        /// </summary>
        private static void PlantFeetNow(Player p)
        {
            if (p == null || p.Legs == null || p.Transform == null) return;
            PlayerLegs legs = p.Legs;
            try
            {
                // Jump and landing flags, the jump offset and the position space are cleared and
                // resynced before any foot is placed.
                AccessTools.Field(typeof(PlayerLegs), "_positionSpace")?.SetValue(legs, null);
                AccessTools.Field(typeof(PlayerLegs), "_isJumping")?.SetValue(legs, false);
                AccessTools.Field(typeof(PlayerLegs), "_isLanding")?.SetValue(legs, false);
                AccessTools.Field(typeof(PlayerLegs), "_jumpFeetVelOffset")?.SetValue(legs, Vector3.zero);
                AccessTools.Method(typeof(PlayerLegs), "SyncPositionSpace")?.Invoke(legs, null);

                Vector3[] targets = AccessTools.Field(typeof(PlayerLegs), "_footPoses")?.GetValue(legs) as Vector3[];
                Vector3[] last = AccessTools.Field(typeof(PlayerLegs), "_lastStepPos")?.GetValue(legs) as Vector3[];
                Vector3[] next = AccessTools.Field(typeof(PlayerLegs), "_nextStepPos")?.GetValue(legs) as Vector3[];
                float[] pct = AccessTools.Field(typeof(PlayerLegs), "_curStepPercent")?.GetValue(legs) as float[];
                bool[] jumpPosIsLast = AccessTools.Field(typeof(PlayerLegs), "_jumpPosIsLast")?.GetValue(legs) as bool[];
                Vector3[] jump = AccessTools.Field(typeof(PlayerLegs), "_jumpFeetPos")?.GetValue(legs) as Vector3[];
                // Fallback half-width between feet when the private value cannot be read.
                float straddle = 0.18f;
                try { straddle = (float)AccessTools.Field(typeof(PlayerLegs), "_spaceBetweenFeet").GetValue(legs); }
                catch { }
                MethodInfo toStore = AccessTools.Method(typeof(PlayerLegs), "ToStoragePosition", new Type[] { typeof(Vector3) });
                MethodInfo defFoot = AccessTools.Method(typeof(PlayerLegs), "SetFootRotToDefault", new Type[] { typeof(int) });

                // -1 selects every layer; used when neither leg layer mask can be read.
                LayerMask ground = -1;
                try { ground = GameInfo.LegStepOnLayers; }
                catch
                {
                    try { ground = GameInfo.CanJumpOnLayers; }
                    catch { }
                }
                // Raycast reach defaults. A read _raycastFromUpDist over 0.1 replaces the start
                // height; a read _raycastDistFromCam over 0.5 replaces the length but never below
                // 3, so 2 becomes 3 and 5 stays 5.
                float raycastUp = 1.2f;
                float raycastDown = 4f;
                try
                {
                    float up = (float)AccessTools.Field(typeof(PlayerLegs), "_raycastFromUpDist").GetValue(legs);
                    float down = (float)AccessTools.Field(typeof(PlayerLegs), "_raycastDistFromCam").GetValue(legs);
                    if (up > 0.1f) raycastUp = up;
                    if (down > 0.5f) raycastDown = Mathf.Max(down, 3f);
                }
                catch { }

                Transform body = p.Body != null ? p.Body.LowerBody : null;
                Vector3 hip = body != null ? body.position : p.Transform.position;
                Vector3 right = p.Transform.right;
                // Foot 0 goes to the right of the hips and foot 1 to the left, each one straddle
                // width out.
                for (int i = 0; i < 2; i++)
                {
                    Vector3 side = (i == 0 ? right : -right) * straddle;
                    Vector3 rest;
                    if (jump != null && jump.Length > i)
                    {
                        Vector3 local = jump[i] + Vector3.right * (i == 0 ? straddle : -straddle);
                        rest = p.Transform.TransformPoint(local);
                    }
                    else
                        rest = hip + Vector3.down * 0.95f + side;

                    RaycastHit hit;
                    // Casts down from raycastUp above the hip, offset to the foot's side, to find
                    // ground; on a miss the foot goes at the root's height below the hip, half a
                    // straddle out.
                    if (Physics.Raycast(hip + side + Vector3.up * raycastUp, Vector3.down, out hit, raycastDown, ground,
                            QueryTriggerInteraction.Ignore))
                        rest = hit.point;
                    else
                        rest = new Vector3(hip.x, p.Transform.position.y, hip.z) + side * 0.5f;

                    // ToStoragePosition, when present, turns the world point into the form the leg
                    // arrays hold; otherwise the world point is stored as is.
                    Vector3 stored = rest;
                    try
                    {
                        if (toStore != null)
                            stored = (Vector3)toStore.Invoke(legs, new object[] { rest });
                    }
                    catch
                    {
                        stored = rest;
                    }

                    // The same point goes to target, last and next step, and step progress is set
                    // to 1, so the leg treats the step as finished and does not animate toward an
                    // old spot.
                    if (targets != null && targets.Length > i) targets[i] = stored;
                    if (last != null && last.Length > i) last[i] = stored;
                    if (next != null && next.Length > i) next[i] = stored;
                    if (pct != null && pct.Length > i) pct[i] = 1f;
                    if (jumpPosIsLast != null && jumpPosIsLast.Length > i) jumpPosIsLast[i] = false;
                    try { defFoot?.Invoke(legs, new object[] { i }); }
                    catch { }
                }

                // Pushes the stored positions onto the IK targets, then re-applies each foot's
                // rotation.
                AccessTools.Method(typeof(PlayerLegs), "ApplyPosToTargets")?.Invoke(legs, null);
                for (int i = 0; i < 2; i++)
                {
                    try { AccessTools.Method(typeof(PlayerLegs), "ApplyRotToFoot", new Type[] { typeof(int) })?.Invoke(legs, new object[] { i }); }
                    catch { }
                }
            }
            catch
            {
                try { legs.Reset(); }
                catch { }
            }
        }

        /// <summary>
        /// Entries are dropped when expired or when the player is gone; a roped or ragdolled player
        /// is skipped but stays queued. Removals are collected and applied after the loop so the
        /// dictionary is not changed while enumerated.
        /// </summary>
        private static void TickPendingLegPlant()
        {
            if (LegsNeedPlantUntil.Count == 0) return;
            List<int> done = new List<int>();
            foreach (KeyValuePair<int, float> kv in LegsNeedPlantUntil)
            {
                if (Time.time > kv.Value)
                {
                    done.Add(kv.Key);
                    continue;
                }
                Player p = null;
                try
                {
                    List<Player> players = PlayerManager.Players;
                    if (players != null)
                    {
                        for (int i = 0; i < players.Count; i++)
                        {
                            // Players are matched by scanning PlayerManager.Players for the stored
                            // instance id.
                            if (players[i] != null && players[i].GetInstanceID() == kv.Key)
                            {
                                p = players[i];
                                break;
                            }
                        }
                    }
                }
                catch
                {
                }
                if (p == null || IsRoped(p) || IsRopeRagdolled(p))
                {
                    if (p == null) done.Add(kv.Key);
                    continue;
                }
                PlantFeetNow(p);
            }

            for (int i = 0; i < done.Count; i++)
                LegsNeedPlantUntil.Remove(done[i]);
        }

        /// <summary>
        /// Runs each physics step on every peer. The local player's ragdoll follows whether they
        /// are on a strand; other tracked players are ended without a message once free. Forces for
        /// players other than the local one are applied only on the host.
        /// </summary>
        private static void TickRagdollState()
        {
            Player me = Player.LocalPlayer;
            if (me != null)
            {
                if (IsRoped(me))
                {
                    // The local client drives its own hang physics, so ApplyHang runs here for the
                    // local player on every peer.
                    if (!IsRopeRagdolled(me)) BeginRagdoll(me);
                    ApplyHang(me);
                }
                else if (IsRopeRagdolled(me))
                    EndRagdoll(me, true);
            }
            // A snapshot is iterated because EndRagdoll removes from RopePlayers.
            if (RopePlayers.Count > 0)
            {
                List<Player> snap = new List<Player>(RopePlayers);
                for (int i = 0; i < snap.Count; i++)
                {
                    Player rp = snap[i];
                    if (rp == null) continue;
                    if (!IsRoped(rp)) EndRagdoll(rp, false);
                }
            }
            TickPendingLegPlant();
            if (!IsHost() || Live.Count == 0) return;
            HashSet<Player> done = new HashSet<Player>();
            for (int i = 0; i < Live.Count; i++)
            {
                PvpGlueStrand st = Live[i];
                if (st == null) continue;
                TickHangIfOwned(st.Victim, done);
                TickHangIfOwned(st.Other, done);
            }
        }

        /// <summary>
        /// The seen set stops a player on several strands from getting the hang forces more than
        /// once per tick. The local player is handled in TickRagdollState.
        /// </summary>
        private static void TickHangIfOwned(Player p, HashSet<Player> seen)
        {
            if (p == null || !seen.Add(p) || p == Player.LocalPlayer) return;
            if (!IsRoped(p)) return;
            // Only players whose network owner is this client receive forces here.
            bool own = false;
            try { own = p.Owner != null && p.Owner.IsLocalClient; }
            catch { }
            if (!own && !IsHost()) return;
            if (!own) return;
            if (!IsRopeRagdolled(p)) BeginRagdoll(p);
            ApplyHang(p);
        }

        private static void TickRopeDrown(Player p)
        {
        }

        private static void EnsureHidden(Player p)
        {
        }

        /// <summary>
        /// The physics body is PlayerMovement's private _rig; null when there is no movement
        /// component or the read fails.
        /// </summary>
        private static Rigidbody LivingRig(Player p)
        {
            if (p == null) return null;
            try
            {
                if (p.Movement != null)
                {
                    FieldInfo rf = AccessTools.Field(typeof(PlayerMovement), "_rig");
                    if (rf != null) return rf.GetValue(p.Movement) as Rigidbody;
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Host side of a member's glue request, a string 'x y z seq'. One identical to the last
        /// from that steam id is dropped, so the same request seen again is handled once. An
        /// unmatched steam id gives GlueAt a null shooter.
        /// </summary>
        internal static void HearFrom(ulong steam, string data)
        {
            if (!IsHost() || string.IsNullOrEmpty(data)) return;
            string prev;
            if (LastGlue.TryGetValue(steam, out prev) && prev == data) return;
            LastGlue[steam] = data;
            Vector3 pos;
            if (!ParsePos(data, out pos)) return;
            GlueAt(pos, PlayerBySteam(steam));
        }

        /// <summary>
        /// Host only. Switches to the best-scoring skin only when the current one differs, which
        /// matters because PvpGlueMark calls this every 0.35 s; then fits a red dot sight.
        /// </summary>
        internal static void DressGun(Item item)
        {
            if (item == null || !IsHost()) return;
            int index = GlueSkinIndex(item);
            if (index >= 0)
            {
                try
                {
                    if (item.CurSkin != (byte)index)
                        item.ServerSetSkin((byte)index);
                }
                catch
                {
                }
            }
            EquipRedDot(item);
        }

        /// <summary>
        /// Publishes the request as 'x y z seq' with two decimals in invariant culture: (1.234, 5,
        /// -2) with seq 3 gives "1.23 5.00 -2.00 3".
        /// </summary>
        internal static void SetMemberGlue(Vector3 pos)
        {
            _seq++;
            PvpSync.SetMemberGlue(pos.x.ToString("F2", CultureInfo.InvariantCulture) + " " +
                                  pos.y.ToString("F2", CultureInfo.InvariantCulture) + " " +
                                  pos.z.ToString("F2", CultureInfo.InvariantCulture) + " " + _seq);
        }

        /// <summary>
        /// The host resolves requests directly; anyone else hands them to the host through
        /// SetMemberGlue.
        /// </summary>
        private static void Request(Vector3 pos, Player shooter)
        {
            if (IsHost()) GlueAt(pos, shooter);
            else SetMemberGlue(pos);
        }

        /// <summary>
        /// Client side of gluerag &lt;steam&gt; 1. The steam id is recorded even when no Player
        /// object is given, so IsRopeRagdolled reports it later; with no victim object the local
        /// player is ragdolled if the id is theirs.
        /// </summary>
        internal static void HearRagdoll(Player victim, ulong steam)
        {
            if (steam != 0) Ragdolled.Add(steam);
            if (victim != null)
            {
                BeginRagdoll(victim);
                return;
            }
            if (Player.LocalPlayer != null && SteamOf(Player.LocalPlayer) == steam)
                BeginRagdoll(Player.LocalPlayer);
        }

        /// <summary>
        /// With a matching Player the full EndRagdoll runs without resending; otherwise only the
        /// steam entry is dropped.
        /// </summary>
        internal static void HearUnragdoll(ulong steam)
        {
            Player p = PlayerBySteam(steam);
            if (p != null)
            {
                EndRagdoll(p, false);
                return;
            }
            Ragdolled.Remove(steam);
        }

        // ---- host logic -----------------------------------------------------

        private static void ClearPending(ulong shooter)
        {
            PendingVictim.Remove(shooter);
            PendingUntil.Remove(shooter);
        }

        /// <summary>
        /// Two-shot rule, host only. With no live tag, a hit player other than the shooter is
        /// tagged for PendingSecs and gluetag is broadcast. With a live tag, the next shot ties the
        /// tagged victim to the player it hits, or to the shot point when it hits nobody; hitting
        /// the victim again keeps the tag waiting. A tag whose victim has left is dropped and the
        /// shot counts as a first shot.
        /// </summary>
        private static void GlueAt(Vector3 pos, Player shooter)
        {
            if (!IsHost()) return;
            // Debounce: a second request within 0.1 s that lands within about 0.45 m (squared
            // distance under 0.2) of the previous one is dropped. This stops one shot reported by
            // both the hit and the shoot hooks from counting twice.
            if (Time.time - _lastAt < 0.1f)
            {
                if ((pos - _lastPos).sqrMagnitude < 0.2f) return;
            }
            _lastAt = Time.time;
            _lastPos = pos;

            ulong shooterSteam = SteamOf(shooter);
            // A shooter without a readable steam id is keyed as 1 so it still has its own pending
            // slot; a null shooter uses 0.
            if (shooterSteam == 0 && shooter != null) shooterSteam = 1;

            // The target is the nearest body within 2.6 of the point excluding the shooter;
            // failing that, anyone within 3.4, the shooter included.
            Player hit = NearestPlayer(pos, 2.6f, shooter);
            if (hit == null) hit = NearestPlayer(pos, 3.4f, null);

            ulong vsteam;
            float until;
            if (PendingVictim.TryGetValue(shooterSteam, out vsteam) &&
                PendingUntil.TryGetValue(shooterSteam, out until) && Time.time <= until)
            {
                Player victim = PlayerBySteam(vsteam);
                if (victim == null)
                {
                    ClearPending(shooterSteam);
                }
                else
                {
                    // hit can be the shooter here when only the wider search found them, which
                    // ties the victim to the shooter.
                    if (hit != null && hit != victim)
                    {
                        AttachRope(victim, hit, BodyOf(hit), true);
                        ClearPending(shooterSteam);
                        return;
                    }
                    if (hit != null && hit == victim) return;
                    AttachRope(victim, null, pos, false);
                    ClearPending(shooterSteam);
                    return;
                }
            }

            if (hit == null || hit == shooter) return;
            PendingVictim[shooterSteam] = SteamOf(hit);
            PendingUntil[shooterSteam] = Time.time + PendingSecs;
            TagUntil[SteamOf(hit)] = Time.time + PendingSecs;
            PvpSync.Send("gluetag " + SteamOf(hit));
        }

        /// <summary>
        /// Works out the rest length, adds the strand and broadcasts glue x y z victim rest other,
        /// with other 0 for a world anchor. A rest length shorter than the current distance starts
        /// the rope stretched, so ApplyHang pulls the victim toward the anchor. Player links use
        /// 42% of the gap: bodies 5 apart give 2.1.
        /// </summary>
        private static void AttachRope(Player victim, Player other, Vector3 worldAnchor, bool playerLink)
        {
            if (victim == null) return;
            Vector3 anchor = playerLink && other != null ? BodyOf(other) : worldAnchor;
            Vector3 vb = BodyOf(victim);
            float dist = Vector3.Distance(anchor, vb);
            float restLen;
            if (playerLink)
                restLen = dist * 0.42f;
            else if (anchor.y > vb.y + 1.75f)
            {
                // An anchor more than 1.75 above the body hangs the victim below it. A point 10
                // straight up gives drop = clamp(3.8, 1.35, 8.3) = 3.8 and rest 3.8, under half of
                // 10. Rise 3 with horizontal 4 gives drop 1.35 and sqrt(16 + 1.82) ≈ 4.22, capped
                // to 2.5 by half the 5 gap.
                float rise = anchor.y - vb.y;
                float horiz = Vector2.Distance(new Vector2(anchor.x, anchor.z),
                    new Vector2(vb.x, vb.z));
                float drop = Mathf.Clamp(rise * 0.38f, 1.35f, Mathf.Max(1.8f, rise - 1.7f));
                restLen = Mathf.Sqrt(horiz * horiz + drop * drop);
                restLen = Mathf.Min(restLen, dist * 0.5f);
            }
            else
                restLen = dist * 0.42f;
            // Final range is 1.2 to 40 whatever the branch.
            restLen = Mathf.Clamp(restLen, 1.2f, 40f);
            PruneDead();
            AddRope(victim, anchor, restLen, other);
            ulong otherSteam = SteamOf(other);
            PvpSync.Send("glue " +
                anchor.x.ToString("F2", CultureInfo.InvariantCulture) + " " +
                anchor.y.ToString("F2", CultureInfo.InvariantCulture) + " " +
                anchor.z.ToString("F2", CultureInfo.InvariantCulture) + " " +
                SteamOf(victim) + " " +
                restLen.ToString("F2", CultureInfo.InvariantCulture) + " " +
                otherSteam);
        }

        /// <summary>
        /// Client side of gluetag: marks the victim as tagged for PendingSecs.
        /// </summary>
        internal static void HearTag(ulong steam)
        {
            if (steam == 0) return;
            TagUntil[steam] = Time.time + PendingSecs;
        }

        /// <summary>
        /// Replayed as a rope of unknown length, so HearRope measures it from the current distance.
        /// </summary>
        internal static void HearGlueFx(Vector3 pos, ulong victimSteam)
        {
            HearRope(pos, victimSteam, 0f, 0);
        }

        internal static void HearGlueFx(Vector3 pos, ulong victimSteam, int stackHint)
        {
            HearRope(pos, victimSteam, 0f, 0);
        }

        /// <summary>
        /// Clients only; the host built its strand in AttachRope. An unknown victim falls back to
        /// the nearest player within 8 of the anchor, and a rest length under 0.5 is replaced by
        /// the present distance between the ends.
        /// </summary>
        internal static void HearRope(Vector3 anchor, ulong victimSteam, float restLen, ulong otherSteam)
        {
            if (IsHost()) return;
            Player victim = PlayerBySteam(victimSteam);
            if (victim == null) victim = NearestPlayer(anchor, 8f, null);
            if (victim == null) return;
            Player other = otherSteam != 0 ? PlayerBySteam(otherSteam) : null;
            if (restLen < 0.5f)
                restLen = Vector3.Distance(BodyOf(victim), other != null ? BodyOf(other) : anchor);
            AddRope(victim, anchor, restLen, other);
        }

        internal static int StrandCount(Player victim)
        {
            if (victim == null) return 0;
            int n = 0;
            for (int i = 0; i < Live.Count; i++)
                if (Live[i] != null && (Live[i].Victim == victim || Live[i].Other == victim)) n++;
            return n;
        }

        /// <summary>
        /// Expired pending shots are collected before removal so the dictionary is not changed
        /// during enumeration.
        /// </summary>
        internal static void FixedTick()
        {
            PruneDead();
            if (PendingUntil.Count > 0)
            {
                List<ulong> done = new List<ulong>();
                foreach (KeyValuePair<ulong, float> kv in PendingUntil)
                    if (Time.time > kv.Value) done.Add(kv.Key);
                for (int i = 0; i < done.Count; i++) ClearPending(done[i]);
            }
            TickRagdollState();
        }

        /// <summary>
        /// Applies rope forces to one hanging player's rigidbody after clearing the grounded flags
        /// on both PlayerMovement and OtherPlayer. Each strand pulls toward its far end: the anchor
        /// or other player for the victim, the victim's body for the other player, so two linked
        /// players pull toward each other.
        /// </summary>
        private static void ApplyHang(Player me)
        {
            if (me == null || Live.Count == 0) return;
            if (StrandCount(me) < 1) return;
            Rigidbody rb = LivingRig(me);
            if (rb == null) rb = RigOf(me);
            if (rb == null) return;

            try
            {
                PlayerMovement pm = me.Movement;
                if (pm != null)
                {
                    FieldInfo gf = AccessTools.Field(typeof(PlayerMovement), "<Grounded>k__BackingField");
                    if (gf != null) gf.SetValue(pm, false);
                }
            }
            catch
            {
            }
            try
            {
                if (me.Other != null)
                {
                    FieldInfo of = AccessTools.Field(typeof(OtherPlayer), "_grounded");
                    if (of != null) of.SetValue(me.Other, false);
                }
            }
            catch
            {
            }

            try
            {
                if (rb.isKinematic) rb.isKinematic = false;
                rb.linearDamping = 0.04f;
                rb.angularDamping = 0.06f;
            }
            catch
            {
            }

            Vector3 wish = WishDir(me);
            // Rope forces act on a point 0.35 above the centre of mass.
            Vector3 body = rb.worldCenterOfMass + Vector3.up * 0.35f;
            bool any = false;
            Vector3 spin = Vector3.zero;
            for (int i = 0; i < Live.Count; i++)
            {
                PvpGlueStrand s = Live[i];
                if (s == null) continue;
                Vector3 end;
                if (s.Victim == me) end = s.WorldEnd();
                else if (s.Other == me) end = s.BodyEnd();
                else continue;

                Vector3 delta = body - end;
                float len = delta.magnitude;
                // Rest length is floored at 0.5; ext is how far the rope is stretched past it.
                float rest = Mathf.Max(0.5f, s.RestLen);
                if (len < 0.0001f) continue;
                Vector3 dir = delta / len;
                float ext = len - rest;
                any = true;

                if (wish.sqrMagnitude > 0.01f)
                {
                    // Steer the swing around the tether (dir is the radial line here): push
                    // the ragdoll along the tangent it's being asked to move in.
                    Vector3 tangent = Vector3.ProjectOnPlane(wish, dir);
                    if (tangent.sqrMagnitude > 0.001f)
                        rb.AddForce(tangent.normalized * 32f, ForceMode.Acceleration);
                }

                if (ext <= 0.05f)
                {
                    // Slack: only brake a fast fling toward the anchor.
                    float fling = Vector3.Dot(rb.linearVelocity, -dir);
                    // The brake grows with the excess over 4: moving toward the end at 6 gives 4
                    // pushing away from it.
                    if (fling > 4f)
                        rb.AddForce(dir * ((fling - 4f) * 2f), ForceMode.Acceleration);
                    spin += Vector3.Cross(dir, Vector3.up);
                    continue;
                }
                // Damp speed along the line hard so the swing settles rather than bouncing.
                float vr = Vector3.Dot(rb.linearVelocity, dir);
                // A spring of 48 per unit of stretch plus a damper on outward speed: stretch 0.5
                // while moving out at 2 gives 24 + 20 = 44 toward the end. Past half the rest
                // length another 75 per unit is added, so rest 3 with stretch 2 adds 150.
                float pull = ext * 48f + Mathf.Max(0f, vr) * 10f;
                rb.AddForce(-dir * pull, ForceMode.Acceleration);
                if (ext > rest * 0.5f)
                    rb.AddForce(-dir * (ext * 75f), ForceMode.Acceleration);
                spin += Vector3.Cross(dir, Vector3.up);
            }

            if (!any) return;
            // Keep the body upright and calm its spin.
            try
            {
                if (me.Transform != null) me.Transform.rotation = Quaternion.identity;
                rb.angularVelocity *= 0.9f;
                rb.WakeUp();
            }
            catch
            {
            }
            try
            {
                FieldInfo vf = AccessTools.Field(typeof(PlayerMovement), "_curVel");
                // PlayerMovement's own velocity is overwritten with the physics velocity so the
                // two agree.
                if (me.Movement != null && vf != null) vf.SetValue(me.Movement, rb.linearVelocity);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Poses both feet of a hanging player by moving the leg IK targets and poles directly, in
        /// place of the normal leg update.
        /// </summary>
        private static void LimpLegs(PlayerLegs legs)
        {
            if (legs == null) return;
            Player p = null;
            try { p = AccessTools.Field(typeof(PlayerLegs), "_player").GetValue(legs) as Player; }
            catch { }
            if (p == null || p.Body == null || p.Body.LowerBody == null) return;
            Transform[] targets = null;
            Transform[] poles = null;
            float straddle = 0.18f;
            try
            {
                targets = AccessTools.Field(typeof(PlayerLegs), "_legTargets").GetValue(legs) as Transform[];
                poles = AccessTools.Field(typeof(PlayerLegs), "_ikPoles").GetValue(legs) as Transform[];
                straddle = (float)AccessTools.Field(typeof(PlayerLegs), "_spaceBetweenFeet").GetValue(legs);
            }
            catch { }
            if (targets == null || targets.Length < 2) return;

            Transform body = p.Body.LowerBody;
            Vector3 here = body.position;
            Vector3 right = body.right;
            Vector3 fwd = body.forward;

            Vector3 vel = Vector3.zero;
            try
            {
                Rigidbody rb = LivingRig(p);
                if (rb != null) vel = rb.linearVelocity;
            }
            catch { }

            // `down` is tilted toward the line from the first strand's end to the body,
            // so the legs trail off it.
            Vector3 down = Vector3.down;
            try
            {
                for (int i = 0; i < Live.Count; i++)
                {
                    PvpGlueStrand s = Live[i];
                    if (s == null) continue;
                    Vector3 end;
                    if (s.Victim == p) end = s.WorldEnd();
                    else if (s.Other == p) end = s.BodyEnd();
                    else continue;
                    Vector3 to = here - end;
                    if (to.sqrMagnitude > 0.01f)
                    {
                        // Only the first strand with a usable direction counts; the 0.7 slerp
                        // leans the legs mostly along the rope line.
                        down = Vector3.Slerp(Vector3.down, to.normalized, 0.7f).normalized;
                        break;
                    }
                }
            }
            catch
            {
            }

            // What the swing wants the stance to do: trail back along the motion instead of
            // sitting planted, so the feet float with the hang.
            Vector3 trail = Vector3.ClampMagnitude(vel * 0.12f, 0.55f);

            int iid = p.GetInstanceID();
            Vector3[] feet;
            // Feet start 0.58 along down, one straddle to each side, the first time a player
            // hangs; the array then persists per instance id.
            if (!SoftFootWorld.TryGetValue(iid, out feet) || feet == null || feet.Length < 2)
            {
                feet = new Vector3[2] { here + down * 0.58f + right * straddle, here + down * 0.58f - right * straddle };
                SoftFootWorld[iid] = feet;
            }

            float time = Time.time;
            for (int i = 0; i < 2; i++)
            {
                if (targets[i] == null) continue;
                // Stagger the phases per foot so neither wobble reads in lockstep.
                float ph = time * 2.5f + i * 2.05f;
                // hang wobbles between 0.38 and 0.62 along down, and the side offset between 0.6
                // and 1.0 straddle.
                float hang = 0.5f + 0.12f * Mathf.Sin(ph);
                Vector3 side = (i == 0 ? right : -right) * (straddle * (0.8f + 0.2f * Mathf.Sin(ph * 0.65f)));
                Vector3 ripple = fwd * (Mathf.Sin(ph * 1.2f) * 0.16f) + right * (Mathf.Cos(ph * 0.9f + i) * 0.11f);
                // The goal is pulled back by trail, 0.12 of the velocity capped at 0.55: 3 units/s
                // gives 0.36, 10 gives 0.55.
                Vector3 goal = here + down * hang + side + ripple - trail;
                // Smoothing independent of frame rate: at 60 fps each foot closes about 15% of the
                // gap per frame (1 − e^(−10/60) ≈ 0.15).
                feet[i] = Vector3.Lerp(feet[i], goal, 1f - Mathf.Exp(-10f * Time.deltaTime));
                Vector3 foot = feet[i];
                targets[i].position = foot;
                if (poles != null && i < poles.Length && poles[i] != null)
                {
                    // Knee poles sit 42% of the way from foot to hip, pushed 0.32 forward, so the
                    // knees bend forward.
                    Vector3 bend = Vector3.Lerp(foot, here, 0.42f);
                    poles[i].position = bend + fwd * 0.32f + down * 0.04f;
                }
            }
        }

        /// <summary>
        /// Turns the stored 2D move input into a horizontal world direction on the camera's
        /// flattened axes; input (0, 1) with the camera looking along +x gives (1, 0, 0). Returns
        /// zero for no input, no movement component or a failed read.
        /// </summary>
        private static Vector3 WishDir(Player me)
        {
            if (me == null || me.Movement == null) return Vector3.zero;
            try
            {
                FieldInfo mif = AccessTools.Field(typeof(PlayerMovement), "_moveInput");
                if (mif == null) return Vector3.zero;
                Vector2 mi = (Vector2)mif.GetValue(me.Movement);
                if (mi.sqrMagnitude < 0.01f) return Vector3.zero;
                Transform cam = null;
                try { cam = me.CamObject; }
                catch { }
                Vector3 fw = Vector3.forward;
                Vector3 rt = Vector3.right;
                if (cam != null)
                {
                    fw = cam.forward;
                    rt = cam.right;
                }
                fw.y = 0f;
                rt.y = 0f;
                if (fw.sqrMagnitude < 0.001f) fw = Vector3.forward;
                if (rt.sqrMagnitude < 0.001f) rt = Vector3.right;
                fw.Normalize();
                rt.Normalize();
                Vector3 wish = fw * mi.y + rt * mi.x;
                if (wish.sqrMagnitude < 0.01f) return Vector3.zero;
                return wish.normalized;
            }
            catch
            {
                return Vector3.zero;
            }
        }

        internal static void AfterMovement(PlayerMovement move)
        {
        }

        /// <summary>
        /// Enforces MaxStrands by destroying from the front of Live, the oldest strand. Both ends
        /// are ragdolled; only the host announces each with gluerag &lt;steam&gt; 1, since clients
        /// reach here from HearRope.
        /// </summary>
        private static bool AddRope(Player victim, Vector3 anchor, float restLen, Player other)
        {
            if (victim == null) return false;
            PruneDead();
            while (Live.Count >= MaxStrands)
            {
                if (Live[0] != null) UnityEngine.Object.Destroy(Live[0].gameObject);
                Live.RemoveAt(0);
            }
            PvpGlueStrand strand = new GameObject("HowToFishPvpRope").AddComponent<PvpGlueStrand>();
            strand.Setup(victim, anchor, restLen, 0f, other);
            Live.Add(strand);
            BeginRagdoll(victim);
            if (other != null) BeginRagdoll(other);
            if (IsHost())
            {
                PvpSync.Send("gluerag " + SteamOf(victim) + " 1");
                if (other != null) PvpSync.Send("gluerag " + SteamOf(other) + " 1");
            }
            return true;
        }

        private static void PruneDead()
        {
            for (int i = Live.Count - 1; i >= 0; i--)
                if (Live[i] == null) Live.RemoveAt(i);
        }

        /// <summary>
        /// The point ropes attach to and players are measured from: 0.85 above the root, preferring
        /// the Transform property; zero when neither can be read.
        /// </summary>
        internal static Vector3 BodyOf(Player p)
        {
            if (p == null) return Vector3.zero;
            try
            {
                if (p.Transform != null) return p.Transform.position + Vector3.up * 0.85f;
            }
            catch
            {
            }
            try
            {
                return p.transform.position + Vector3.up * 0.85f;
            }
            catch
            {
                return Vector3.zero;
            }
        }

        internal static Rigidbody RigOf(Player p)
        {
            return LivingRig(p);
        }

        /// <summary>
        /// Squared distances are compared with the squared radius; a later player at equal distance
        /// replaces the earlier one.
        /// </summary>
        private static Player NearestPlayer(Vector3 at, float radius, Player skip)
        {
            Player best = null;
            float bestSq = radius * radius;
            try
            {
                List<Player> all = PlayerManager.Players;
                if (all == null) return null;
                for (int i = 0; i < all.Count; i++)
                {
                    Player p = all[i];
                    if (p == null || p == skip) continue;
                    float sq = (BodyOf(p) - at).sqrMagnitude;
                    if (sq > bestSq) continue;
                    bestSq = sq;
                    best = p;
                }
            }
            catch
            {
            }
            return best;
        }

        /// <summary>
        /// A boom mark on the item always wins over a glue mark. Otherwise the item counts through
        /// a glue mark or known id on itself, or through the marks on its Weapon component.
        /// </summary>
        private static bool IsGlue(Item item)
        {
            if (item == null) return false;
            if (item.GetComponent<PvpBoomMark>() != null) return false;
            if (item.GetComponent<PvpGlueMark>() != null) return true;
            int id = IdOf(item);
            if (id != 0 && KnownIds.Contains(id)) return true;
            if (item is Weapon)
            {
                if (item.GetComponent<PvpBoomMark>() != null) return false;
                if (item.GetComponent<PvpGlueMark>() != null) return true;
            }
            else
            {
                Weapon w = item.Weapon;
                if (w != null)
                {
                    if (w.GetComponent<PvpBoomMark>() != null) return false;
                    if (w.GetComponent<PvpGlueMark>() != null) return true;
                }
            }
            return false;
        }

        private static bool OwnerHoldingGlue(Player player)
        {
            if (player == null) return false;
            try
            {
                return player.Holding != null && IsGlue(player.Holding.HeldItem);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Matches on the spaceless lowercase name: "Rope Pistol" passes, "Backup Pistol" does not.
        /// </summary>
        private static bool IsPistol(Item item)
        {
            if (item == null) return false;
            string n = NameOf(item);
            if (n.IndexOf("pistol") < 0) return false;
            if (n.IndexOf("packed") >= 0 || n.IndexOf("backup") >= 0)
                return false;
            return true;
        }

        /// <summary>
        /// Every scored skin family scores at least 80, so this is true whenever the current skin's
        /// name matches any of them.
        /// </summary>
        private static bool HasGlueSkin(Item item)
        {
            if (item == null || item.SkinPreset == null) return false;
            try
            {
                System.Collections.Generic.IReadOnlyList<ItemSkin> skins = item.SkinPreset.Skins;
                int i = item.CurSkin;
                if (skins == null || i < 0 || i >= skins.Count) return false;
                return SkinScore(skins[i].Name) >= 70;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The highest score wins, the first on a tie; when no name scores, the last skin is used.
        /// Names Default, Sand, Gold score 0, 80, 100 and give index 2.
        /// </summary>
        private static int GlueSkinIndex(Item item)
        {
            if (item == null || item.SkinPreset == null) return -1;
            System.Collections.Generic.IReadOnlyList<ItemSkin> skins = item.SkinPreset.Skins;
            if (skins == null || skins.Count == 0) return -1;
            int bestIndex = -1;
            int bestScore = -1;
            for (int i = 0; i < skins.Count; i++)
            {
                int score = SkinScore(skins[i].Name);
                if (score > bestScore)
                {
                    bestScore = score;
                    bestIndex = i;
                }
            }
            if (bestScore > 0) return bestIndex;
            return skins.Count - 1;
        }

        /// <summary>
        /// Checks run in order and the first match decides, so "golden brown" scores 110 from brown
        /// before gold is checked.
        /// </summary>
        private static int SkinScore(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            string n = name.ToLowerInvariant().Trim();
            if (n.IndexOf("yellow") >= 0) return 120;
            if (n.IndexOf("lemon") >= 0 || n.IndexOf("banana") >= 0 || n.IndexOf("mustard") >= 0) return 115;
            if (n.IndexOf("brown") >= 0 || n.IndexOf("leather") >= 0 || n.IndexOf("wood") >= 0) return 110;
            if (n.IndexOf("gold") >= 0 || n.IndexOf("amber") >= 0 || n.IndexOf("honey") >= 0) return 100;
            if (n.IndexOf("orange") >= 0 || n.IndexOf("sand") >= 0) return 80;
            return 0;
        }

        /// <summary>
        /// Finds the weapon on the item, its Weapon property or a child. In the private sight list
        /// a RedDotSight scores 100 and a name containing "red" 90; if none score, the first
        /// non-null sight is chosen. The sight is attached through its Info when possible;
        /// otherwise, or on an exception there, its index is written straight to the synced sight
        /// value.
        /// </summary>
        private static void EquipRedDot(Item item)
        {
            if (item == null) return;
            try
            {
                Weapon weapon = item as Weapon;
                if (weapon == null) weapon = item.Weapon;
                if (weapon == null) weapon = item.GetComponentInChildren<Weapon>(true);
                if (weapon == null) return;
                Attachments attach = weapon.Attachments;
                if (attach == null) return;
                System.Collections.IList sights = AccessTools.Field(typeof(Attachments), "_sights").GetValue(attach) as System.Collections.IList;
                if (sights == null || sights.Count == 0) return;

                int bestIndex = -1;
                int bestScore = -1;
                for (int i = 0; i < sights.Count; i++)
                {
                    Sight s = sights[i] as Sight;
                    if (s == null) continue;
                    int score = 0;
                    if (s is RedDotSight) score = 100;
                    string nm = s.name.ToLowerInvariant();
                    if (nm.IndexOf("reddot") >= 0 || nm.IndexOf("red") >= 0)
                        score = Mathf.Max(score, 90);
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestIndex = i;
                    }
                }
                if (bestIndex < 0) return;
                Sight sight = sights[bestIndex] as Sight;
                if (sight != null && sight.Info != null)
                {
                    try
                    {
                        if (!attach.HasAttachment(sight.Info))
                            attach.SetAttachment(sight.Info);
                        return;
                    }
                    catch
                    {
                        attach._syncedSight.Value = (byte)bestIndex;
                        return;
                    }
                }
                attach._syncedSight.Value = (byte)bestIndex;
            }
            catch
            {
            }
        }

        /// <summary>
        /// 0 stands for no id here and is never treated as a rope gun.
        /// </summary>
        private static int IdOf(Item item)
        {
            if (item == null) return 0;
            try
            {
                return item.ObjectId;
            }
            catch
            {
                return 0;
            }
        }

        private static string NameOf(Item item)
        {
            if (item == null) return "";
            return item.name.Replace(" ", "").ToLowerInvariant();
        }

        /// <summary>
        /// Only the first three space-separated numbers are read, so the trailing sequence number
        /// of a member request is ignored.
        /// </summary>
        private static bool ParsePos(string data, out Vector3 pos)
        {
            pos = Vector3.zero;
            if (string.IsNullOrEmpty(data)) return false;
            string[] parts = data.Split(' ');
            if (parts.Length < 3) return false;
            float x, y, z;
            if (!float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)) return false;
            if (!float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)) return false;
            if (!float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) return false;
            pos = new Vector3(x, y, z);
            return true;
        }

        private static Player PlayerBySteam(ulong steam)
        {
            if (steam == 0) return null;
            try
            {
                List<Player> all = PlayerManager.Players;
                if (all == null) return null;
                for (int i = 0; i < all.Count; i++)
                {
                    Player p = all[i];
                    if (p == null) continue;
                    if (SteamOf(p) == steam) return p;
                }
            }
            catch
            {
            }
            return null;
        }

        private static ulong SteamOf(Player p)
        {
            if (p == null) return 0;
            try
            {
                return p.SteamID;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Turns off kinematic mode through the item's rigidbody sync and on the body itself,
        /// enables gravity and sets a 6 unit/s downward velocity.
        /// </summary>
        private static void KickDown(Item spawned)
        {
            try
            {
                if (spawned.RigidbodySync != null) spawned.RigidbodySync.SetKinematic(false);
                Rigidbody rb = spawned.Rig;
                if (rb == null) rb = spawned.GetComponent<Rigidbody>();
                if (rb == null) return;
                rb.isKinematic = false;
                rb.useGravity = true;
                rb.linearVelocity = Vector3.down * 6f;
            }
            catch
            {
            }
        }

        /// <summary>
        /// The first hit on the projectile layers within 250 along the camera ray, or 11 ahead on a
        /// miss. Zero when there is no camera, which AfterShoot treats as no aim.
        /// </summary>
        private static Vector3 AimPoint(Player player)
        {
            Transform cam = null;
            try
            {
                if (player != null) cam = player.CamObject;
            }
            catch
            {
            }
            if (cam == null) return Vector3.zero;
            RaycastHit hit;
            int layer = -1;
            try
            {
                layer = GameInfo.ProjectileHitLayer;
            }
            catch
            {
            }
            if (Physics.Raycast(cam.position, cam.forward, out hit, 250f, layer))
                return hit.point;
            return cam.position + cam.forward * 11f;
        }

        private static bool IsHost()
        {
            return Server.Instance != null && Server.Instance.IsServerInitialized;
        }

        /// <summary>
        /// Prefix, so the rope is gone before the game's server-side death runs.
        /// </summary>
        [HarmonyPatch(typeof(PlayerDying), "ServerDie")]
        [HarmonyPrefix]
        private static void ClearRopeBeforeServerDie(PlayerDying __instance)
        {
            if (__instance == null) return;
            Player p = null;
            try { p = AccessTools.Field(typeof(PlayerDying), "_player").GetValue(__instance) as Player; }
            catch { }
            DropRopeForRealDeath(p);
        }

        [HarmonyPatch(typeof(PlayerManager), "OnPlayerDied")]
        [HarmonyPrefix]
        private static void ClearRopeOnPlayerDied(Player player)
        {
            DropRopeForRealDeath(player);
        }

        /// <summary>
        /// Forwards damage dealt to a hanging player's corpse to the living player. Only the
        /// attacker's own client forwards it, so one hit is not sent by every peer.
        /// </summary>
        [HarmonyPatch(typeof(DeadPlayer), "LocalHit")]
        [HarmonyPostfix]
        private static void DamageRopeCorpse(DeadPlayer __instance, Vector3 point, Vector3 dir, Player player,
            int damage, bool rangedHit, Vector3 force, bool fromNpc)
        {
            if (__instance == null || damage <= 0) return;
            Player p = null;
            try { p = __instance.Player; }
            catch { }
            if (p == null || (!IsRopeRagdolled(p) && !IsRoped(p))) return;
            try
            {
                if (player == null || player.Owner == null || !player.Owner.IsLocalClient) return;
            }
            catch
            {
                return;
            }
            try
            {
                Server.Instance.HitPlayer(p, damage, force, point, 2, player);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Predicts whether this hit is lethal from current health (100 if unreadable) and the
        /// server damage multiplier, and drops the rope first if so. Health 30, amount 20 and
        /// multiplier 1.5 give 30 − 30 = 0, which counts.
        /// </summary>
        [HarmonyPatch(typeof(PlayerVitals), "TakeDamage")]
        [HarmonyPrefix]
        private static void ClearRopeBeforeLethal(PlayerVitals __instance, int amount)
        {
            if (__instance == null || amount == 0) return;
            Player p = null;
            try { p = AccessTools.Field(typeof(PlayerVitals), "_player").GetValue(__instance) as Player; }
            catch { }
            if (p == null || (!IsRopeRagdolled(p) && !IsRoped(p))) return;
            int hp = 100;
            try { hp = __instance.Health; }
            catch { }
            float dmgMp = 1f;
            try { dmgMp = ServerSettings.DamageMultiplier; }
            catch { }
            if (hp - Mathf.Abs((int)(amount * dmgMp)) <= 0)
                DropRopeForRealDeath(p);
        }

        /// <summary>
        /// Returning false skips the game's resurrect while the player hangs; a null player lets it
        /// run.
        /// </summary>
        [HarmonyPatch(typeof(PlayerDying), "LocalResurrect")]
        [HarmonyPrefix]
        private static bool SkipResurrectWhileRope(PlayerDying __instance)
        {
            Player p = null;
            try { p = AccessTools.Field(typeof(PlayerDying), "_player").GetValue(__instance) as Player; }
            catch { }
            return !IsRopeRagdolled(p);
        }

        [HarmonyPatch(typeof(PlayerDying), "ResurrectEffect")]
        [HarmonyPrefix]
        private static bool SkipResurrectEffectWhileRope(PlayerDying __instance)
        {
            Player p = null;
            try { p = AccessTools.Field(typeof(PlayerDying), "_player").GetValue(__instance) as Player; }
            catch { }
            return !IsRopeRagdolled(p);
        }

        /// <summary>
        /// A corpse created for a hanging player, including one known only by steam id, re-marks
        /// that player as ragdolled.
        /// </summary>
        [HarmonyPatch(typeof(DeadPlayer), "Initialize")]
        [HarmonyPostfix]
        private static void AfterCorpseInit(DeadPlayer __instance)
        {
            if (__instance == null) return;
            Player p = null;
            try { p = __instance.Player; }
            catch { }
            if (p == null) return;
            ulong s = SteamOf(p);
            if (!IsRopeRagdolled(p) && !IsRoped(p) && (s == 0 || !Ragdolled.Contains(s)))
                return;
            MarkRagdolled(p);
            SetRopeDeadFlag(p, true);
            HideLiving(p);
            WakeCorpse(__instance);
        }

        /// <summary>
        /// Blocks showing the local player again while they hang; hiding always goes through.
        /// </summary>
        [HarmonyPatch(typeof(Player), "ToggleLocalPlayer")]
        [HarmonyPrefix]
        private static bool SkipShowWhileRopeRagdoll(bool to)
        {
            if (!to) return true;
            try
            {
                if (Player.LocalPlayer != null && IsRopeRagdolled(Player.LocalPlayer))
                    return false;
            }
            catch
            {
            }
            return true;
        }

        /// <summary>
        /// Only destruction with reason 0 is blocked for rope corpses.
        /// </summary>
        [HarmonyPatch(typeof(Item), "DestroyItem")]
        [HarmonyPrefix]
        private static bool KeepRopeCorpseAlive(Item __instance, byte byteReason)
        {
            if (byteReason != 0) return true;
            DeadPlayer dp = __instance as DeadPlayer;
            if (dp == null) return true;
            return !IsRopeCorpse(dp);
        }

        [HarmonyPatch(typeof(DeadPlayer), "Update")]
        [HarmonyPrefix]
        private static bool KeepRopeCorpseUpdate(DeadPlayer __instance)
        {
            if (__instance == null) return true;
            return !IsRopeCorpse(__instance);
        }

        /// <summary>
        /// How many death-cam input handlers are running; IsDead is faked only while this is above
        /// zero.
        /// </summary>
        private static int _ropeCamLookDepth;

        /// <summary>
        /// Reports a hanging player as dead only inside the death cam's mouse, controller and
        /// scroll handlers, so a dead check there passes while the rest of the game still sees them
        /// alive.
        /// </summary>
        [HarmonyPatch(typeof(PlayerDying), "get_IsDead")]
        [HarmonyPostfix]
        private static void RopeCamLooksDead(PlayerDying __instance, ref bool __result)
        {
            if (__result || __instance == null || _ropeCamLookDepth <= 0) return;
            Player p = null;
            try { p = AccessTools.Field(typeof(PlayerDying), "_player").GetValue(__instance) as Player; }
            catch { }
            if (IsRopeRagdolled(p)) __result = true;
        }

        [HarmonyPatch(typeof(PlayerDeathCam), "MouseInput")]
        [HarmonyPrefix]
        private static void RopeCamLookEnter()
        {
            _ropeCamLookDepth++;
        }

        [HarmonyPatch(typeof(PlayerDeathCam), "MouseInput")]
        [HarmonyPostfix]
        private static void RopeCamLookExit()
        {
            // Floored at zero so a postfix without a matching prefix cannot drive the count
            // negative.
            _ropeCamLookDepth = Mathf.Max(0, _ropeCamLookDepth - 1);
        }

        [HarmonyPatch(typeof(PlayerDeathCam), "ControllerRotation")]
        [HarmonyPrefix]
        private static void RopeCamCtrlEnter()
        {
            _ropeCamLookDepth++;
        }

        [HarmonyPatch(typeof(PlayerDeathCam), "ControllerRotation")]
        [HarmonyPostfix]
        private static void RopeCamCtrlExit()
        {
            _ropeCamLookDepth = Mathf.Max(0, _ropeCamLookDepth - 1);
        }

        [HarmonyPatch(typeof(PlayerDeathCam), "ScrollInput")]
        [HarmonyPrefix]
        private static void RopeCamScrollEnter()
        {
            _ropeCamLookDepth++;
        }

        [HarmonyPatch(typeof(PlayerDeathCam), "ScrollInput")]
        [HarmonyPostfix]
        private static void RopeCamScrollExit()
        {
            _ropeCamLookDepth = Mathf.Max(0, _ropeCamLookDepth - 1);
        }

        [HarmonyPatch(typeof(Player), "get_BlockInputs")]
        [HarmonyPostfix]
        private static void BlockWhileRoped(Player __instance, ref bool __result)
        {
        }

        // Limp, unplanted legs for roped players.
        [HarmonyPatch(typeof(PlayerLegs), "Update")]
        [HarmonyPrefix]
        private static bool LimpLegsWhileRoped(PlayerLegs __instance)
        {
            if (__instance == null) return true;
            Player p = null;
            try { p = AccessTools.Field(typeof(PlayerLegs), "_player").GetValue(__instance) as Player; }
            catch { }
            if (p == null || (!IsRoped(p) && !IsRopeRagdolled(p))) return true;
            try
            {
                AccessTools.Method(typeof(PlayerLegs), "SyncPositionSpace")?.Invoke(__instance, null);
            }
            catch
            {
            }
            LimpLegs(__instance);
            try
            {
                for (int i = 0; i < 2; i++)
                {
                    AccessTools.Method(typeof(PlayerLegs), "ApplyRotToFoot", new Type[] { typeof(int) })?.Invoke(__instance, new object[] { i });
                }
            }
            catch
            {
            }
            // false skips the game's leg update for this frame.
            return false;
        }

        /// <summary>
        /// While ragdolled the whole dying update is skipped.
        /// </summary>
        [HarmonyPatch(typeof(PlayerDying), "Update")]
        [HarmonyPrefix]
        private static bool SkipGiveUpWhileRope(PlayerDying __instance)
        {
            if (__instance == null) return true;
            Player p = null;
            try { p = AccessTools.Field(typeof(PlayerDying), "_player").GetValue(__instance) as Player; }
            catch { }
            return !IsRopeRagdolled(p);
        }

        [HarmonyPatch(typeof(PlayerMovement), "FixedUpdate")]
        [HarmonyPostfix]
        private static void AfterMoveFixed(PlayerMovement __instance)
        {
            AfterMovement(__instance);
        }

        /// <summary>
        /// The local shooter's bullet impacts raise a glue request at the hit point, and AfterWater
        /// does the same at water hits; other players report their own shots. The GlueAt debounce
        /// absorbs the overlap with the AfterShoot aim-point request.
        /// </summary>
        [HarmonyPatch(typeof(ProjectileManager), "Hit")]
        [HarmonyPostfix]
        private static void AfterHit(Projectile __0, RaycastHit __2)
        {
            if (__0 == null || __0.Owner != Player.LocalPlayer) return;
            if (!OwnerHoldingGlue(__0.Owner)) return;
            Request(__2.point, __0.Owner);
        }

        [HarmonyPatch(typeof(ProjectileManager), "HitWater")]
        [HarmonyPostfix]
        private static void AfterWater(Projectile __0)
        {
            if (__0 == null || __0.Owner != Player.LocalPlayer) return;
            if (!OwnerHoldingGlue(__0.Owner)) return;
            Request(__0.Position, __0.Owner);
        }

        /// <summary>
        /// Guesses whether Shoot will fire: not reloading, ammo not 0 and no cooldown. A failed
        /// read counts as able to fire.
        /// </summary>
        private static bool ShootWouldFire(Weapon gun)
        {
            if (gun == null) return false;
            try
            {
                FieldInfo reload = AccessTools.Field(typeof(Weapon), "_isReloading");
                if (reload != null && (bool)reload.GetValue(gun)) return false;
            }
            catch
            {
            }
            try
            {
                if (gun.Ammo == 0) return false;
            }
            catch
            {
            }
            try
            {
                MethodInfo cool = AccessTools.Method(typeof(Weapon), "HasCooldown");
                if (cool != null && (bool)cool.Invoke(gun, null)) return false;
            }
            catch
            {
            }
            return true;
        }

        [HarmonyPatch(typeof(Weapon), "Shoot")]
        [HarmonyPrefix]
        private static void BeforeShoot(Weapon __instance, ref bool __state)
        {
            // Decided before Shoot runs; Harmony passes __state on to the postfix.
            __state = __instance != null && IsGlue(__instance) && ShootWouldFire(__instance);
        }

        [HarmonyPatch(typeof(Weapon), "Shoot")]
        [HarmonyPostfix]
        private static void AfterShoot(Weapon __instance, bool __state)
        {
            if (!__state || __instance == null) return;
            Player holder = null;
            try
            {
                holder = __instance.Holder;
            }
            catch
            {
            }
            // Only the local holder sends a request, aimed at the camera ray's hit point.
            if (holder == null || holder != Player.LocalPlayer) return;
            if (!OwnerHoldingGlue(holder)) return;
            Vector3 aim = AimPoint(holder);
            if (aim.sqrMagnitude < 0.01f) return;
            Request(aim, holder);
        }

        [HarmonyPatch(typeof(Weapon), "OnPickUp")]
        [HarmonyPostfix]
        private static void AfterPick(Weapon __instance)
        {
            // A weapon picked up with a known id gets its mark; marked or glue weapons are then
            // dressed, which only acts on the host.
            if (__instance == null) return;
            int id = IdOf(__instance);
            if (id != 0 && KnownIds.Contains(id) && __instance.GetComponent<PvpGlueMark>() == null)
                __instance.gameObject.AddComponent<PvpGlueMark>();
            if (__instance.GetComponent<PvpGlueMark>() != null || IsGlue(__instance))
                DressGun(__instance);
        }
    }
}
