using FishNet.Managing;
using FishNet.Object;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HowToFishPvp
{
    internal static class MenuPatch
    {
        internal static bool PvpSelected;
        private static Button _pvpButton;
        private const string ButtonObjectName = "HowToFishPvpModeButton";

        internal static void TryAttachIfNeeded()
        {
            ButtonManager mgr = GetManager();
            if (mgr != null) EnsurePvpButton(mgr);
        }

        [HarmonyPatch(typeof(ButtonManager), "Start")]
        [HarmonyPostfix]
        private static void StartPostfix(ButtonManager __instance)
        {
            try { EnsurePvpButton(__instance); }
            catch (System.Exception ex) { Debug.LogError("[HowToFishPvp] Menu setup failed: " + ex); }
        }

        [HarmonyPatch(typeof(ButtonManager), "ToggleCreateServerButton")]
        [HarmonyPostfix]
        private static void KeepPvpClickable()
        {
            if (_pvpButton != null)
            {
                _pvpButton.interactable = true;
                PaintEnabled(_pvpButton);
            }
        }

        [HarmonyPatch(typeof(ButtonManager), "CreateNewServer")]
        [HarmonyPrefix]
        private static void CreatePrefix(ButtonManager __instance)
        {
            if (PvpSelected) QueuePvp(__instance);
        }

        [HarmonyPatch(typeof(SaveManager), "CreateServer")]
        [HarmonyPostfix]
        private static void CreateServerPostfix()
        {
            if (PvpSession.Queued) ApplyPvpSaveIslands();
        }

        internal static void QueuePvp(ButtonManager manager)
        {
            PvpSelected = true;
            PvpSession.Queued = true;
            PvpSession.ResetMatch();
            PvpSession.Phase = PvpPhase.WaitingForPlayers;
            PvpSession.Banner = "PVP MODE";
            PvpSession.SubBanner = "Invite friends, then wait in-world";

            ApplyPvpSaveIslands();

            TMP_InputField field = AccessTools.Field(typeof(ButtonManager), "_serverNameInputField").GetValue(manager) as TMP_InputField;
            if (field != null && string.IsNullOrEmpty(field.text)) field.text = "PVP Arena";
            AccessTools.Field(typeof(ButtonManager), "_useSteam").SetValue(manager, true);
            AccessTools.Field(typeof(ButtonManager), "_isPublic").SetValue(manager, false);
        }

        internal static void ApplyPvpSaveIslands()
        {
            SaveManager.ServerSaveObject save = SaveManager.CurServerSave;
            if (save == null) return;
            save.SpawnedIsland = PvpSession.LobbyIsland;
            save.MaxIsland = 255;
        }

        internal static void StartPvpFromMenu()
        {
            ButtonManager mgr = GetManager();
            if (mgr == null) return;
            QueuePvp(mgr);
            TMP_InputField field = AccessTools.Field(typeof(ButtonManager), "_serverNameInputField").GetValue(mgr) as TMP_InputField;
            if (field != null) field.text = "PVP Arena";
            AccessTools.Method(typeof(ButtonManager), "ToggleCreateServerButton").Invoke(mgr, new object[] { true });
            mgr.CreateNewServer();
        }

        private static ButtonManager GetManager()
        {
            ButtonManager mgr = AccessTools.Field(typeof(ButtonManager), "_instance").GetValue(null) as ButtonManager;
            if (mgr == null) mgr = Object.FindObjectOfType<ButtonManager>();
            return mgr;
        }

        private static void EnsurePvpButton(ButtonManager manager)
        {
            Button create = AccessTools.Field(typeof(ButtonManager), "_createServerButton").GetValue(manager) as Button;
            if (create == null) return;
            Transform parent = create.transform.parent;
            if (parent == null) return;
            Transform existing = parent.Find(ButtonObjectName);
            if (existing != null)
            {
                _pvpButton = existing.GetComponent<Button>();
                BindHostButtons(create, _pvpButton);
                return;
            }
            _pvpButton = Object.Instantiate(create, parent);
            _pvpButton.name = ButtonObjectName;
            _pvpButton.gameObject.SetActive(true);
            _pvpButton.interactable = true;
            _pvpButton.onClick = new Button.ButtonClickedEvent();
            _pvpButton.onClick.AddListener(StartPvpFromMenu);
            StripLocalization(_pvpButton.gameObject);
            BindHostButtons(create, _pvpButton);
        }

        private static void BindHostButtons(Button create, Button pvp)
        {
            if (create == null || pvp == null) return;
            RectTransform crt = create.GetComponent<RectTransform>();
            RectTransform prt = pvp.GetComponent<RectTransform>();
            LayoutElement le = prt.GetComponent<LayoutElement>();
            if (le == null) le = pvp.gameObject.AddComponent<LayoutElement>();
            le.ignoreLayout = true;
            prt.anchorMin = crt.anchorMin;
            prt.anchorMax = crt.anchorMax;
            prt.pivot = crt.pivot;
            prt.sizeDelta = crt.sizeDelta;
            prt.offsetMin = crt.offsetMin;
            prt.offsetMax = crt.offsetMax;
            PvpHostButtons pair = pvp.GetComponent<PvpHostButtons>();
            if (pair == null) pair = pvp.gameObject.AddComponent<PvpHostButtons>();
            pair.CreateRt = crt;
            pair.PvpRt = prt;
            if (pvp.GetComponent<PvpButtonLabel>() == null) pvp.gameObject.AddComponent<PvpButtonLabel>();
            ApplyPvpLabel(pvp.gameObject);
            PaintEnabled(pvp);
        }

        private static void PaintEnabled(Button btn)
        {
            if (btn == null) return;
            btn.interactable = true;
            ColorBlock cb = btn.colors;
            cb.normalColor = Color.white;
            cb.highlightedColor = Color.white;
            cb.selectedColor = Color.white;
            cb.disabledColor = Color.white;
            cb.colorMultiplier = 1f;
            btn.colors = cb;
            Image[] imgs = btn.GetComponentsInChildren<Image>(true);
            for (int i = 0; i < imgs.Length; i++)
            {
                if (imgs[i] == null) continue;
                string n = imgs[i].gameObject.name ?? "";
                if (n.IndexOf("outline", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("border", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    imgs[i].color = Color.white;
            }
        }

        internal static void StripLocalization(GameObject go)
        {
            Component[] all = go.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < all.Length; i++)
            {
                Component m = all[i];
                if (m == null) continue;
                if (m is Transform || m is CanvasRenderer) continue;
                string t = m.GetType().FullName ?? "";
                if (t.IndexOf("Localize", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || t.IndexOf("Localization", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    Object.Destroy(m);
            }
        }

        internal static void ApplyPvpLabel(GameObject go)
        {
            if (go == null) return;
            TMP_Text[] texts = go.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                texts[i].text = "PVP MODE";
                texts[i].color = Color.white;
                texts[i].alignment = TextAlignmentOptions.Center;
            }
        }
    }
}
