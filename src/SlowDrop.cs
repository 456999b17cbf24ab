/*
 * Slows a freshly spawned item's fall for ten seconds and then removes itself. For the first half
 * second it snaps the item back to HoldPos whenever it drifts more than 2 units away, and
 * throughout it caps downward speed at 3.2 units per second.
 */
using UnityEngine;

namespace HowToFishPvp
{
    internal sealed class SlowDrop : MonoBehaviour
    {
        public Vector3 HoldPos;
        private Rigidbody _rig;
        private float _until;
        private float _snapUntil;

        private void Awake()
        {
            _rig = GetComponent<Rigidbody>();
            _until = Time.time + 10f;
            _snapUntil = Time.time + 0.5f;
            // Awake runs inside AddComponent, before the caller can set HoldPos, so the current
            // position fills in; Start later pins to whatever HoldPos then holds.
            if (HoldPos.sqrMagnitude < 0.01f) HoldPos = transform.position;
        }

        private void Start()
        {
            Pin();
        }

        private void FixedUpdate()
        {
            if (Time.time > _until)
            {
                Destroy(this);
                return;
            }
            if (Time.time < _snapUntil) Pin();
            if (_rig == null) _rig = GetComponent<Rigidbody>();
            if (_rig == null || _rig.isKinematic) return;
            var vel = _rig.linearVelocity;
            if (vel.y < -3.2f)
            {
                vel.y = -3.2f;
                _rig.linearVelocity = vel;
            }
        }

        private void Pin()
        {
            if (HoldPos.sqrMagnitude < 0.01f) return;
            var off = (transform.position - HoldPos).sqrMagnitude;
            // A squared distance under 4 means within 2 units and is left alone; a snap resets
            // velocity to a gentle 3.4 downward.
            if (off < 4f) return;
            transform.position = HoldPos;
            if (_rig == null) _rig = GetComponent<Rigidbody>();
            if (_rig != null)
            {
                _rig.position = HoldPos;
                _rig.linearVelocity = new Vector3(0f, -3.4f, 0f);
            }
        }
    }
}
