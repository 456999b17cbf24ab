/*
 * Unity components behind the rope gun. PvpGlueMark tags a rope gun item and re-runs the mark scan
 * and the host's skin and sight setup on a timer. PvpGlueStrand holds one rope's ends and rest
 * length for PvpGlue and draws it each frame as a 14-point Verlet line with a knot at each end,
 * destroying itself when its victim is gone. PvpGlueDriver forwards Unity's physics step to
 * PvpGlue.FixedTick.
 */
using HarmonyLib;
using UnityEngine;
using FishNet.Object;

namespace HowToFishPvp
{
    internal sealed class PvpGlueMark : MonoBehaviour
    {
        private float _nextPaint;

        private void LateUpdate()
        {
            if (Time.unscaledTime < _nextPaint) return;
            // Unscaled time, so the 0.35 s period holds whatever the time scale.
            _nextPaint = Time.unscaledTime + 0.35f;
            PvpGlue.StampMarks();
            PvpGlue.DressGun(GetComponent<Item>());
        }
    }

    /// Visual strand between a body and its anchor, drawn as a simulated rope.
    internal sealed class PvpGlueStrand : MonoBehaviour
    {
        /// <summary>
        /// The hanging player; BodyEnd follows them, and the strand destroys itself once this is
        /// null.
        /// </summary>
        public Player Victim;
        /// <summary>
        /// Second player of a player-to-player rope, or null for a world anchor.
        /// </summary>
        public Player Other;
        public Vector3 Anchor;
        /// <summary>
        /// Set to infinity by Setup; BumpLife can only raise it.
        /// </summary>
        public float Until;
        public float RestLen = 3f;
        private LineRenderer _line;
        private Transform _knotA;
        private Transform _knotB;
        private Vector3[] _pos;
        private Vector3[] _prev;
        /// <summary>
        /// Length the drawn rope eases toward; starts 8% over RestLen.
        /// </summary>
        private float _visualLen;
        private bool _ropeInited;
        private const int RopePoints = 14;
        private const float KnotRadius = 0.05f;

        internal void Setup(Player victim, Vector3 worldAnchor, float restLen, float life, Player other)
        {
            Victim = victim;
            Other = other;
            Anchor = worldAnchor;
            // Rest length is floored at 1.1.
            RestLen = Mathf.Max(1.1f, restLen);
            // Bond never expires on its own (Until = inf)
            Until = float.PositiveInfinity;
            _visualLen = RestLen * 1.08f;
            EnsureVisuals();
            InitRope(WorldEnd(), BodyEnd());
        }

        internal void BumpLife(float until)
        {
            if (until > Until) Until = until;
        }

        internal Vector3 WorldEnd()
        {
            return Other != null ? PvpGlue.BodyOf(Other) : Anchor;
        }

        internal Vector3 BodyEnd()
        {
            return PvpGlue.BodyOf(Victim);
        }

        /// <summary>
        /// Lays the points on the straight line between the ends with a sine-shaped sag, deepest
        /// (0.35) in the middle, and sets previous equal to current so the rope starts at rest.
        /// </summary>
        private void InitRope(Vector3 a, Vector3 b)
        {
            _pos = new Vector3[RopePoints];
            _prev = new Vector3[RopePoints];
            for (int i = 0; i < RopePoints; i++)
            {
                float t = i / (RopePoints - 1f);
                var p = Vector3.Lerp(a, b, t);
                p += Vector3.down * (Mathf.Sin(t * Mathf.PI) * 0.35f);
                _pos[i] = p;
                _prev[i] = p;
            }
            _ropeInited = true;
        }

        /// <summary>
        /// The collider is removed so the knot touches nothing; scale 0.1 gives the 0.05 radius.
        /// </summary>
        private Transform MakeKnot(string name, Material mat)
        {
            var o = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            o.name = name;
            Destroy(o.GetComponent<Collider>());
            o.transform.SetParent(transform, false);
            o.transform.localScale = Vector3.one * (KnotRadius * 2f);
            var r = o.GetComponent<MeshRenderer>();
            if (r != null && mat != null)
            {
                r.sharedMaterial = mat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
            return o.transform;
        }

        /// <summary>
        /// Builds any missing knots and the line; called each frame, so destroyed pieces are
        /// rebuilt.
        /// </summary>
        private void EnsureVisuals()
        {
            var mat = PvpGlue.StrandMat();
            if (_knotA == null) _knotA = MakeKnot("RopeKnotA", mat);
            if (_knotB == null) _knotB = MakeKnot("RopeKnotB", mat);
            if (_line != null) return;
            _line = gameObject.AddComponent<LineRenderer>();
            _line.positionCount = RopePoints;
            _line.useWorldSpace = true;
            _line.numCapVertices = 4;
            _line.numCornerVertices = 4;
            _line.widthMultiplier = 1f;
            _line.startWidth = 0.045f;
            _line.endWidth = 0.045f;
            _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _line.receiveShadows = false;
            if (mat != null) _line.sharedMaterial = mat;
            _line.startColor = new Color(0.45f, 0.28f, 0.14f, 1f);
            _line.endColor = new Color(0.38f, 0.22f, 0.10f, 1f);
            _line.enabled = true;
        }

        /// <summary>
        /// One Verlet step: interior points keep 98.5% of last motion and fall under gravity of 12
        /// at the ends rising to 22 in the middle; endpoints are pinned; segment constraints then
        /// pull neighbours to segLen, 8 passes when nearly taut and 5 otherwise.
        /// </summary>
        private void SimulateRope(Vector3 a, Vector3 b, float dt)
        {
            if (!_ropeInited || _pos == null) InitRope(a, b);
            // dt is clamped to 0.008–0.033 so a long frame does not blow up the Verlet step.
            dt = Mathf.Clamp(dt, 0.008f, 0.033f);
            int maxI = RopePoints - 1;
            float targetDist = Vector3.Distance(a, b);
            // span is how slack the rope is (0 taut, 1 ends together), and the target length grows
            // with it. RestLen 4 and distance 2 give span 0.5, blend 0.575 and target ≈ 2 + 0.79 ×
            // 0.575 ≈ 2.45. At 98.5% of RestLen or more the target is the plain distance, drawing
            // the rope straight.
            float span = Mathf.Clamp01(1f - targetDist / Mathf.Max(0.2f, RestLen));
            float restTarget = Mathf.Lerp(targetDist, targetDist * 1.22f + 0.35f, span * 0.85f + 0.15f);
            if (targetDist >= RestLen * 0.985f) restTarget = targetDist;
            // Ease the visual length toward the target length
            _visualLen = Mathf.Lerp(_visualLen, restTarget, 1f - Mathf.Exp(-4f * dt));
            // 14 points make 13 segments, so segLen is a thirteenth of the visual length, never
            // below 0.015.
            float segLen = Mathf.Max(0.015f, _visualLen / maxI);
            // Verlet step with gravity, stronger toward the middle of the rope
            for (int i = 1; i < maxI; i++)
            {
                var cur = _pos[i];
                var vel = (cur - _prev[i]) * 0.985f;
                _prev[i] = cur;
                float sag = Mathf.Sin((i / (float)maxI) * Mathf.PI);
                _pos[i] = cur + vel + Vector3.down * ((12f + 10f * sag) * dt * dt);
            }
            _pos[0] = a;
            _pos[maxI] = b;
            _prev[0] = a;
            _prev[maxI] = b;
            int iters = targetDist >= RestLen * 0.98f ? 8 : 5;
            {
                for (int it = 0; it < iters; it++)
                {
                    for (int i = 0; i < maxI; i++)
                    {
                        var p0 = _pos[i];
                        var p1 = _pos[i + 1];
                        var d = p1 - p0;
                        float dist = d.magnitude;
                        if (dist < 1e-6f) continue;
                        float diff = (dist - segLen) / dist;
                        var corr = d * 0.5f * diff;
                        // Each side of a segment takes half the correction; the pinned endpoints
                        // are never moved.
                        if (i > 0) _pos[i] += corr;
                        if (i + 1 < maxI) _pos[i + 1] -= corr;
                    }
                    _pos[0] = a;
                    _pos[maxI] = b;
                }
            }
        }

        private void LateUpdate()
        {
            if (Victim == null)
            {
                Destroy(gameObject);
                return;
            }
            EnsureVisuals();
            var a = WorldEnd();
            var b = BodyEnd();
            SimulateRope(a, b, Time.deltaTime);
            if (_knotA != null) _knotA.position = a;
            if (_knotB != null) _knotB.position = b;
            _line.enabled = true;
            _line.positionCount = RopePoints;
            for (int i = 0; i < RopePoints; i++)
                _line.SetPosition(i, _pos[i]);
            // Width thins from 0.055 when slack to 0.035 when the ends are at RestLen or beyond;
            // the end is 8% narrower than the start.
            float stress = Mathf.Clamp01(Vector3.Distance(a, b) / Mathf.Max(0.1f, RestLen));
            float w = Mathf.Lerp(0.055f, 0.035f, stress);
            _line.startWidth = w;
            _line.endWidth = w * 0.92f;
        }
    }

    internal sealed class PvpGlueDriver : MonoBehaviour
    {
        /// <summary>
        /// Runs PvpGlue on Unity's fixed physics step rather than per frame.
        /// </summary>
        private void FixedUpdate()
        {
            PvpGlue.FixedTick();
        }
    }
}
