using System.Reflection;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace HowToFishPvp
{
    [HarmonyPatch]
    internal static class DeathPatch
    {
        [HarmonyPatch(typeof(PlayerVitals), "get_HealthPercent")]
        [HarmonyPostfix]
        private static void FullColorWhileRope(PlayerVitals __instance, ref float __result)
        {
            try
            {
                Player lp = Player.LocalPlayer;
                if (lp == null || lp.Vitals != __instance) return;
                if (PvpGlue.IsRopeRagdolled(lp) || PvpGlue.IsRoped(lp)) __result = 1f;
            }
            catch { }
        }

        [HarmonyPatch(typeof(PlayerUI), "ToggleDeathUI")]
        [HarmonyPrefix]
        private static bool SkipDeathUi(bool to)
        {
            if (!to) return true;
            try
            {
                if (Player.LocalPlayer != null && PvpGlue.IsRopeRagdolled(Player.LocalPlayer)) return false;
            }
            catch { }
            if (!PvpSession.Queued) return true;
            return false;
        }

        // No grey/vignette while roped.
        [HarmonyPatch(typeof(PlayerEffects), "UpdateEffects")]
        [HarmonyPrefix]
        private static bool SkipGreyWhileRope(PlayerEffects __instance)
        {
            try
            {
                if (Player.LocalPlayer == null || !PvpGlue.IsRopeRagdolled(Player.LocalPlayer)) return true;
            }
            catch { return true; }
            try
            {
                FieldInfo colorAdjField = AccessTools.Field(typeof(PlayerEffects), "_colorAdjustments");
                FieldInfo startField = AccessTools.Field(typeof(PlayerEffects), "_startSaturation");
                FieldInfo vignetteIntensity = AccessTools.Field(typeof(PlayerEffects), "_curVignetteIntensity");
                FieldInfo vignetteColor = AccessTools.Field(typeof(PlayerEffects), "_curVignetteColor");
                object colorAdj = colorAdjField != null ? colorAdjField.GetValue(__instance) : null;
                if (colorAdj != null && startField != null)
                {
                    float start = (float)startField.GetValue(__instance);
                    PropertyInfo sat = AccessTools.Property(colorAdj.GetType(), "saturation");
                    object satObj = sat != null ? sat.GetValue(colorAdj) : null;
                    if (satObj != null)
                    {
                        PropertyInfo val = AccessTools.Property(satObj.GetType(), "value");
                        if (val != null && val.CanWrite) val.SetValue(satObj, start);
                        else
                        {
                            FieldInfo mVal = AccessTools.Field(satObj.GetType(), "m_Value");
                            mVal?.SetValue(satObj, start);
                        }
                    }
                }
                vignetteIntensity?.SetValue(__instance, 0f);
                vignetteColor?.SetValue(__instance, Color.black);
                ShaderManager.UpdateVignette(0f, Color.black);
            }
            catch { }
            return false;
        }

        [HarmonyPatch(typeof(PlayerDeathCam), "EnableDeathCam")]
        [HarmonyPrefix]
        private static bool SkipDeathCam()
        {
            if (!PvpSession.Queued) return true;
            if (PvpSession.Phase == PvpPhase.MatchOver || PvpSession.Phase == PvpPhase.Fighting) return true;
            try { if (Player.LocalPlayer != null && PvpGlue.IsRopeRagdolled(Player.LocalPlayer)) return true; }
            catch { }
            return false;
        }

        [HarmonyPatch(typeof(PlayerDying), "DeathEffects")]
        [HarmonyPrefix]
        private static bool SkipHideBody(PlayerDying __instance)
        {
            try
            {
                Player player = AccessTools.Field(typeof(PlayerDying), "_player").GetValue(__instance) as Player;
                if (PvpGlue.IsRopeRagdolled(player)) return true;
            }
            catch { }
            if (!PvpSession.Queued) return true;
            if (PvpLobby.IsSkyLobby() || Time.time < PvpSession.ProtectUntil) return false;
            return true;
        }

        [HarmonyPatch(typeof(PlayerDying), "LocalRespawn")]
        [HarmonyPrefix]
        private static bool SkipGiveUpRespawn()
        {
            return !PvpSession.Queued;
        }

        [HarmonyPatch(typeof(PlayerDying), "ResurrectEffect")]
        [HarmonyPostfix]
        private static void AfterResurrect(PlayerDying __instance)
        {
            if (!PvpSession.Queued || __instance == null) return;
            Player p = null;
            try { p = AccessTools.Field(typeof(PlayerDying), "_player").GetValue(__instance) as Player; }
            catch { }
            if (p == null) return;
            PvpController.RestorePlayerView(p);
        }

        [HarmonyPatch(typeof(DeadPlayer), "PrimaryInput")]
        [HarmonyPrefix]
        private static bool SkipSlapRevive()
        {
            return !PvpSession.Queued;
        }

        [HarmonyPatch(typeof(Player), "LocalTeleport")]
        [HarmonyPostfix]
        private static void AfterTeleport(Player __instance)
        {
            if (!PvpSession.Queued || __instance == null) return;
            if (PvpController.QuietTeleport) return;
            if (PvpSession.Phase == PvpPhase.Fighting && __instance.Dying != null && __instance.Dying.IsDead) return;
            PvpController.RestoreVisuals(__instance);
        }

        [HarmonyPatch(typeof(Player), "get_BlockInputs")]
        [HarmonyPostfix]
        private static void FreezeDuringCountdown(ref bool __result)
        {
            if (!PvpSession.Queued || PvpSession.Phase != PvpPhase.Countdown) return;
            if (PvpSession.CountdownDisplay < 1) return;
            if (PvpLobby.IsSkyLobby()) return;
            __result = true;
        }
    }

    // Credit only in game (MatchRunning) -- never while waiting in lobby.
    [HarmonyPatch(typeof(Server), "RpcLogic___HitPlayer___2449261505")]
    internal static class HitPatch
    {
        private static void Postfix(Player __0, Player __5)
        {
            if (!PvpSession.MatchRunning || PvpSession.Phase != PvpPhase.Fighting) return;
            if (__0 == null || __0.Vitals == null) return;
            if (__0.Vitals.Health > 0) return;
            if (__5 == null || __5 == __0) return;
            PvpSession.EnsurePlayer(__5);
        }
    }

    [HarmonyPatch(typeof(PlayerVitals))]
    internal static class HungerPatch
    {
        [HarmonyPrefix]
        [HarmonyPatch("LowerFullnessTick")]
        private static bool SkipHungerTick()
        {
            return !PvpSession.Queued;
        }

        [HarmonyPrefix]
        [HarmonyPatch("DamageFromFullness")]
        private static bool SkipHungerDamage()
        {
            return !PvpSession.Queued;
        }

        [HarmonyPrefix]
        [HarmonyPatch("LowerFullness")]
        private static bool SkipLoseFullness()
        {
            return !PvpSession.Queued;
        }
    }
}
