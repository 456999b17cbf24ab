/*
 * Two per-item behaviours: one reapplies PvpSpike marks and gun dressing every 0.35 s of unscaled
 * time, the other despawns its item once game time reaches DieAt.
 */
using HarmonyLib;
using UnityEngine;

namespace HowToFishPvp
{
    internal sealed class PvpSpikeMark : MonoBehaviour
    {
        private float _nextPaint;

        private void LateUpdate()
        {
            if (Time.unscaledTime < _nextPaint) return;
            _nextPaint = Time.unscaledTime + 0.35f;
            PvpSpike.StampMarks();
            PvpSpike.DressGun(GetComponent<Item>());
        }
    }

    internal sealed class PvpSpikeFish : MonoBehaviour
    {
        /// <summary>
        /// Left at 0, the item despawns on its first LateUpdate.
        /// </summary>
        internal float DieAt;
        private void LateUpdate()
        {
            if (Time.time < DieAt) return;
            PvpSpike.Despawn(GetComponent<Item>());
        }
    }
}
