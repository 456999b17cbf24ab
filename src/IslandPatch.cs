using FishNet.Managing;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace HowToFishPvp
{
    internal static class IslandPatch
    {
        private static float _nextClean;

        private static bool InPvp()
        {
            if (PvpSession.Queued || MenuPatch.PvpSelected) return true;
            try { if (PvpSync.LobbySaysPvp()) return true; } catch { }
            try
            {
                SaveManager.ServerSaveObject s = SaveManager.CurServerSave;
                if (s != null && !string.IsNullOrEmpty(s.Name) && s.Name.IndexOf("PVP", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            catch { }
            return false;
        }

        internal static void TickClean()
        {
            if (!InPvp()) return;
            if (Time.unscaledTime < _nextClean) return;
            _nextClean = Time.unscaledTime + 0.35f;
            ClearBlack();
            KillTips();
        }

        internal static void ClearBlack()
        {
            try { CanvasManager.ToggleBlackscreen(false, true, 0f); } catch { }
            try
            {
                CanvasManager c = AccessTools.Field(typeof(CanvasManager), "_instance").GetValue(null) as CanvasManager;
                if (c == null) return;
                Image bs = AccessTools.Field(typeof(CanvasManager), "_blackScreen").GetValue(c) as Image;
                if (bs != null)
                {
                    bs.color = new Color(0f, 0f, 0f, 0f);
                    bs.gameObject.SetActive(false);
                }
            }
            catch { }
        }

        internal static void KillTips()
        {
            try { if (PlayerTutorial.Instance != null) PlayerTutorial.Instance.SkipTutorial(); } catch { }
            try
            {
                PlayerTutorial pt = PlayerTutorial.Instance;
                if (pt == null) return;
                CanvasGroup group = AccessTools.Field(typeof(PlayerTutorial), "_tutorialGroup").GetValue(pt) as CanvasGroup;
                if (group != null)
                {
                    group.alpha = 0f;
                    group.gameObject.SetActive(false);
                }
                RectTransform holder = AccessTools.Field(typeof(PlayerTutorial), "_tutorialHolder").GetValue(pt) as RectTransform;
                if (holder != null) holder.gameObject.SetActive(false);
                AccessTools.Field(typeof(PlayerTutorial), "_hide").SetValue(pt, true);
            }
            catch { }
        }

        [HarmonyPatch(typeof(MainMenuManager), "CrashAnimation")]
        [HarmonyPrefix]
        private static bool SkipJoinCinematic()
        {
            if (!InPvp()) return true;
            try
            {
                AccessTools.Field(typeof(MainMenuManager), "_isShowingCutscene").SetValue(null, true);
                MainMenuManager.InstantCrash();
            }
            catch { }
            try { Player.ToggleLocalPlayer(true); } catch { }
            PvpSession.EnsureQueued();
            ClearBlack();
            KillTips();
            return false;
        }

        [HarmonyPatch(typeof(MainMenuManager), "HideBoat")]
        [HarmonyPrefix]
        private static bool SkipHideBoatFade()
        {
            if (!InPvp()) return true;
            try { AccessTools.Field(typeof(MainMenuManager), "_isShowingCutscene").SetValue(null, false); }
            catch { }
            ClearBlack();
            return false;
        }

        [HarmonyPatch(typeof(CanvasManager), "ToggleBlackscreen")]
        [HarmonyPrefix]
        private static bool SkipPvpBlackFade(bool to, ref bool instant)
        {
            if (!InPvp()) return true;
            if (to) return false;
            instant = true;
            return true;
        }

        [HarmonyPatch(typeof(TutorialManager), "AddTutorial")]
        [HarmonyPrefix]
        private static bool SkipTutorial()
        {
            return !InPvp();
        }

        [HarmonyPatch(typeof(TutorialManager), "Start")]
        [HarmonyPrefix]
        private static bool SkipTutorialStart()
        {
            return !InPvp();
        }

        [HarmonyPatch(typeof(PlayerTutorial), "AddTutorial")]
        [HarmonyPrefix]
        private static bool SkipPlayerTutorial()
        {
            return !InPvp();
        }

        [HarmonyPatch(typeof(PlayerTutorial), "InitializeLocal")]
        [HarmonyPostfix]
        private static void AfterTutorialInit()
        {
            if (!InPvp()) return;
            KillTips();
        }

        [HarmonyPatch(typeof(OnlineIslandManager), "OnStartServer")]
        [HarmonyPostfix]
        private static void OnStartServerPostfix(OnlineIslandManager __instance)
        {
            if (!PvpSession.Queued) return;
            try
            {
                MenuPatch.ApplyPvpSaveIslands();
                PvpController.UnlockAllIslands();
                if (__instance != null && __instance.IsServerInitialized)
                    __instance.SpawnIsland(PvpSession.LobbyIsland);
            }
            catch (System.Exception e)
            {
                Debug.LogError("[HowToFishPvp] OnStartServer island set failed: " + e);
            }
            ClearBlack();
            KillTips();
        }

        [HarmonyPatch(typeof(OnlineIslandManager), "OnStartClient")]
        [HarmonyPostfix]
        private static void OnStartClientPostfix()
        {
            if (!PvpSession.Queued || PvpSession.MatchRunning) return;
            KillTips();
            ClearBlack();
            try
            {
                OnlineIslandManager.ToggleTeleportPlayers(true);
                IslandManager.LoadIsland(PvpSession.LobbyIsland);
                IslandManager.OnIslandChange(PvpSession.LobbyIsland);
            }
            catch (System.Exception e)
            {
                Debug.LogError("[HowToFishPvp] OnStartClient island load failed: " + e);
            }
        }

        [HarmonyPatch(typeof(BoatManager), "TrySpawnBoat")]
        [HarmonyPrefix]
        private static bool SkipSpawnBoat()
        {
            return !InPvp();
        }

        [HarmonyPatch(typeof(BoatManager), "TryMoveBoat")]
        [HarmonyPrefix]
        private static bool SkipMoveBoat()
        {
            return !InPvp();
        }

        [HarmonyPatch(typeof(IslandManager), "OnIslandChange")]
        [HarmonyPostfix]
        private static void AfterIslandChange()
        {
            if (!PvpSession.Queued) return;
            PvpController.HideShops();
            PvpController.RestoreAllViews();
            ClearBlack();
            KillTips();
        }
    }
}
