/*
 * Raises the water level during a PvP fight once it has run long enough, and puts it back when the
 * round ends or the player leaves the queue. On the host, Tick turns elapsed fight time into a
 * flood state (0 calm, 1 warning, 2 rising), stores it in PvpSession.FloodState and sends a sync
 * message on each change; every peer then feeds that shared state into Apply. Apply captures the
 * starting level once, grows an offset each frame and writes the sum through SetHeight, which
 * updates the manager's private level, its tiles and each collected water transform. A Harmony
 * postfix on WaterManager.LateUpdate reasserts the raised height each frame.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HowToFishPvp
{
    internal static class PvpFlood
    {
        /// <summary>
        /// Seconds of warning between the banner appearing and the water starting to rise.
        /// </summary>
        public const float WarnSecs = 3.5f;
        /// <summary>
        /// Rise rate in world units per second; with MaxRise of 18 the water tops out after 36
        /// seconds of rising.
        /// </summary>
        public const float RiseSpeed = 0.5f;
        public const float MaxRise = 18f;
        private const float WarnAtRoundShare = 11f / 18f;
        /// <summary>
        /// Flood state last handled by Apply; -1 means none yet, so the next Apply runs its banner
        /// step.
        /// </summary>
        private static int _lastState = -1;
        private static float _baseY;
        private static float _offset;
        /// <summary>
        /// True between Capture and Restore, while _baseY holds a level that must be put back.
        /// </summary>
        private static bool _held;
        /// <summary>
        /// Transforms of water renderers moved by SetHeight; filled lazily by CollectVisuals and
        /// emptied by Restore.
        /// </summary>
        private static readonly List<Transform> _visuals = new List<Transform>();

        /// <summary>
        /// Seconds into the fight before the warning. The round length is raised to at least 20
        /// first, so a 180 s round warns at 180 × 11/18 = 110 s and rises at 113.5 s, while a 10 s
        /// round is treated as 20 and warns at about 12.2 s.
        /// </summary>
        private static float WarnAfter => Mathf.Max(8f, Mathf.Max(20f, PvpSession.RoundSeconds) * WarnAtRoundShare);

        internal static void BeginRound()
        {
            // Restore before Capture so the new base level is the unflooded one rather than
            // whatever height the last round left behind.
            Restore();
            Capture();
            PvpSession.FloodState = 0;
            // Keeps the match-over banner in place; any other banner, such as the flood warning,
            // is cleared.
            if (PvpSession.Phase != PvpPhase.MatchOver) PvpSession.CenterBanner = "";
        }

        internal static void EndRound()
        {
            Restore();
            PvpSession.FloodState = 0;
            if (PvpSession.Phase != PvpPhase.MatchOver) PvpSession.CenterBanner = "";
        }

        /// <summary>
        /// Runs every frame on each peer. Only the host decides the state; other peers apply
        /// whatever FloodState their session holds.
        /// </summary>
        internal static void Tick()
        {
            // Leaving the queue puts the water back at once, whatever the state.
            if (!PvpSession.Queued)
            {
                Restore();
                return;
            }

            if (PvpController.HostNow() && PvpSession.MatchRunning && PvpSession.Phase == PvpPhase.Fighting)
            {
                // With WarnAfter at 110 the state is 0 below 110 s, 1 from 110 s and 2 from 113.5
                // s.
                float el = Time.time - PvpSession.FightStartedAt;
                int st = 0;
                if (el >= WarnAfter + WarnSecs) st = 2;
                else if (el >= WarnAfter) st = 1;
                // Sync messages and banner changes go out only on a transition, not every frame.
                if (st != PvpSession.FloodState)
                {
                    PvpSession.FloodState = st;
                    if (st == 1)
                    {
                        PvpSession.CenterBanner = "WATER WILL RISE";
                        PvpSync.Send("floodwarn");
                    }
                    else if (st == 2)
                    {
                        PvpSession.CenterBanner = "";
                        PvpSync.Send("floodrise");
                    }
                }
            }

            // Runs for the host too, so host and clients share one path for showing the state.
            Apply(PvpSession.FloodState);
        }

        /// <summary>
        /// Banner work happens only when the state changes; water work happens on every call while
        /// rising.
        /// </summary>
        private static void Apply(int state)
        {
            if (state != _lastState)
            {
                _lastState = state;
                // The banner is cleared only if it still shows the flood warning, so an unrelated
                // banner set elsewhere survives a state change.
                if (state == 1) PvpSession.CenterBanner = "WATER WILL RISE";
                else if (PvpSession.CenterBanner == "WATER WILL RISE") PvpSession.CenterBanner = "";
            }

            // Capture runs again if something called Restore while the state stayed 2, so the rise
            // restarts from the current level with a zero offset. Each frame adds RiseSpeed ×
            // deltaTime, e.g. 0.5 × 0.02 = 0.01 units at 50 fps, clamped at MaxRise.
            if (state == 2)
            {
                if (!_held) Capture();
                _offset = Mathf.Min(MaxRise, _offset + RiseSpeed * Time.deltaTime);
                SetHeight(_baseY + _offset);
                return;
            }
            // State 1 leaves the water alone; only a return to 0 with a real offset (over 0.01)
            // triggers Restore.
            if (state == 0 && _offset > 0.01f) Restore();
        }

        private static void Capture()
        {
            _baseY = ReadLevel();
            _offset = 0f;
            _held = true;
            CollectVisuals();
        }

        /// <summary>
        /// Can be called repeatedly: the level is written back only while held, and afterwards all
        /// state is at its idle values.
        /// </summary>
        internal static void Restore()
        {
            if (_held) SetHeight(_baseY);
            _offset = 0f;
            _held = false;
            // Resetting _lastState makes the next Apply redo its banner step even if the state
            // number is unchanged.
            _lastState = -1;
            _visuals.Clear();
        }

        /// <summary>
        /// Called from the WaterManager.LateUpdate postfix, so whatever that update wrote is
        /// overwritten with the raised height in the same frame. Does nothing unless a rise is in
        /// progress.
        /// </summary>
        internal static void SnapVisual()
        {
            if (!_held || PvpSession.FloodState != 2) return;
            SetHeight(_baseY + _offset);
        }

        /// <summary>
        /// Writes y three ways: the manager's private level field, a reflective call to
        /// SnapAllWaterTiles when that method exists, and a direct move of each collected
        /// transform. A missing member just skips that step.
        /// </summary>
        private static void SetHeight(float y)
        {
            WriteLevel(y);
            var wm = Manager();
            if (wm != null)
            {
                try
                {
                    AccessTools.Method(typeof(WaterManager), "SnapAllWaterTiles")?.Invoke(wm, null);
                }
                catch { }
            }

            // An empty list, as after Restore, is rebuilt here, so SetHeight works even without a
            // prior Capture.
            if (_visuals.Count == 0) CollectVisuals();
            for (int i = 0; i < _visuals.Count; i++)
            {
                var tr = _visuals[i];
                if (tr == null) continue;
                var p = tr.position;
                // Transforms already within 0.001 of the target are not rewritten.
                if (Mathf.Abs(p.y - y) < 0.001f) continue;
                p.y = y;
                tr.position = p;
            }
        }

        /// <summary>
        /// Gathers the manager's tile renderers, every renderer under the main water object and
        /// every renderer under the water holder, inactive ones included. The seen set keeps each
        /// transform in the list once, so none is moved twice.
        /// </summary>
        private static void CollectVisuals()
        {
            _visuals.Clear();
            var seen = new HashSet<Transform>();
            var wm = Manager();
            if (wm != null)
                AddRenderers(Field(wm, "_waterTiles") as Renderer[], seen);

            AddChildRenderers(MainWater(), seen);
            AddChildRenderers(wm != null ? Xf(wm, "_waterHolder") : null, seen);
        }

        private static void AddRenderers(Renderer[] tiles, HashSet<Transform> seen)
        {
            if (tiles == null) return;
            for (int i = 0; i < tiles.Length; i++)
                if (tiles[i] != null) AddXf(tiles[i].transform, seen);
        }

        private static void AddChildRenderers(Transform root, HashSet<Transform> seen)
        {
            if (root == null) return;
            var rs = root.GetComponentsInChildren<Renderer>(true);
            if (rs == null) return;
            for (int i = 0; i < rs.Length; i++)
                if (rs[i] != null) AddXf(rs[i].transform, seen);
        }

        private static void AddXf(Transform t, HashSet<Transform> seen)
        {
            if (t == null || !seen.Add(t)) return;
            _visuals.Add(t);
        }

        /// <summary>
        /// Tries the private static level first, then the public WaterHeight, then the main water
        /// object's height, and finally 0 when none can be read.
        /// </summary>
        private static float ReadLevel()
        {
            try
            {
                var v = AccessTools.Field(typeof(WaterManager), "_waterLevel").GetValue(null);
                if (v is float f) return f;
            }
            catch { }
            try { return WaterManager.WaterHeight; } catch { }
            var mw = MainWater();
            return mw != null ? mw.position.y : 0f;
        }

        private static void WriteLevel(float y)
        {
            try
            {
                AccessTools.Field(typeof(WaterManager), "_waterLevel").SetValue(null, y);
            }
            catch { }
        }

        private static object Manager()
        {
            try
            {
                return AccessTools.Field(typeof(WaterManager), "_instance").GetValue(null);
            }
            catch { return null; }
        }

        private static object Field(object wm, string name)
        {
            try { return AccessTools.Field(typeof(WaterManager), name).GetValue(wm); }
            catch { return null; }
        }

        private static Transform Xf(object wm, string name)
        {
            return Field(wm, name) as Transform;
        }

        private static Transform MainWater()
        {
            var wm = Manager();
            return wm != null ? Xf(wm, "_mainWater") : null;
        }
    }

    [HarmonyPatch]
    internal static class PvpFloodPatch
    {
        /// <summary>
        /// Postfix, so it runs after the game's own water update each frame.
        /// </summary>
        [HarmonyPatch(typeof(WaterManager), "LateUpdate")]
        [HarmonyPostfix]
        private static void AfterWater()
        {
            PvpFlood.SnapVisual();
        }
    }
}
