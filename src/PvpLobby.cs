/*
 * Helpers for the pre-match period: the sky-lobby test reads PvpSession, spawn lookup never yields
 * a position, and the health helpers write private game fields by reflection, ignoring any
 * failure.
 */
using System.Runtime.ExceptionServices;
using HarmonyLib;
using UnityEngine;

namespace HowToFishPvp
{
    // Lobby disabled. Players keep spawning on the surface.
    internal static class PvpLobby
    {
        internal static bool IsSkyLobby()
        {
            // True while queued with no match running, except in the MatchOver phase.
            return PvpSession.Queued && !PvpSession.MatchRunning && !(PvpSession.Phase == PvpPhase.MatchOver);
        }

        internal static bool TryGetSpawn(out Vector3 pos, out float yaw)
        {
            pos = Vector3.zero;
            yaw = 0f;
            return false;
        }

        internal static void Ensure()
        {
        }

        internal static void DestroyPad()
        {
            SetGod(false);
        }

        internal static void SetGod(bool on)
        {
            try
            {
                // A null target means this is the static backing field of PlayerManager's
                // InGodMode property.
                AccessTools.Field(typeof(PlayerManager), "<InGodMode>k__BackingField").SetValue(null, on);
            }
            catch { }
        }

        internal static void ForceHealth(Player player)
        {
            if (player == null || player.Vitals == null) return;
            try
            {
                // Gives eight seconds of invulnerability, 100 hp and a living state on the local
                // copy; the server reset sits in its own try so either block can fail alone.
                AccessTools.Field(typeof(PlayerVitals), "_invulnerableUntil")
                    .SetValue(player.Vitals, Time.time + 8f);
                AccessTools.Field(typeof(PlayerVitals), "_localHp").SetValue(player.Vitals, 100);
                AccessTools.Field(typeof(PlayerVitals), "_localIsDead").SetValue(player.Vitals, false);
            }
            catch { }
            try
            {
                if (player.Vitals.IsServerInitialized)
                    player.Vitals.ServerResetVitals();
            }
            catch { }
        }
    }
}
