using FishNet.Managing;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;

namespace HowToFishPvp
{
    [HarmonyPatch]
    internal static class LobbyPatch
    {
        private static bool InSafePeriod()
        {
            if (PvpLobby.IsSkyLobby()) return true;
            if (!PvpSession.Queued) return false;
            if (Time.time < PvpSession.ProtectUntil) return true;
            return PvpSession.Phase == PvpPhase.Countdown;
        }

        private static Player PlayerOf(PlayerMovement move)
        {
            if (move == null) return null;
            try { return AccessTools.Field(typeof(PlayerMovement), "_player").GetValue(move) as Player; }
            catch { return null; }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerVitals), "TakeDamage")]
        private static bool SkipLobbyDamage()
        {
            return !InSafePeriod();
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerVitals), "LocalHit")]
        private static bool SkipLobbyLocalHit()
        {
            return !InSafePeriod();
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerVitals), "TickUpdate")]
        private static bool SkipLobbyTicks()
        {
            return !InSafePeriod();
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerVitals), "FireTick")]
        private static bool SkipLobbyFire()
        {
            return !InSafePeriod();
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerVitals), "PoisonTick")]
        private static bool SkipLobbyPoison()
        {
            return !InSafePeriod();
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerMovement), "UnderWaterCheck")]
        private static bool SkipLobbyDrown(PlayerMovement __instance)
        {
            if (PvpBoats.IsStandingOnBoat(PlayerOf(__instance))) return false;
            return !InSafePeriod();
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Server), "HitPlayer")]
        private static bool SkipLobbyHit()
        {
            return !InSafePeriod();
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Server), "RpcLogic___HitPlayer___2449261505")]
        private static bool SkipLobbyHitRpc()
        {
            return !InSafePeriod();
        }
    }
}
