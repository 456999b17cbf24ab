/*
 * Bootstraps a BepInEx plugin that sets up a PVP mode. On Awake it stores the plugin instance and
 * a Harmony instance keyed by the plugin GUID, applies Harmony patches one class at a time, then
 * adds runtime components to the plugin's GameObject.
 */
using HarmonyLib;
using BepInEx;

namespace HowToFishPvp
{
    /// <summary>
    /// BepInEx identifies the plugin by the GUID, name and version constants passed here.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "quaralix.howtofish.pvp";
        public const string PluginName = "How to Fish PVP Mode";
        public const string PluginVersion = "1.0.1";

        internal static Plugin Instance;
        internal static Harmony Harmony;

        private void Awake()
        {
            // Both statics are set before any patching so other code in the assembly can reach
            // them.
            Instance = this;
            Harmony = new Harmony(PluginGuid);

            PatchSafe(typeof(MenuPatch));
            PatchSafe(typeof(IslandPatch));
            PatchSafe(typeof(HitPatch));
            PatchSafe(typeof(ShopPatch));
            PatchSafe(typeof(HungerPatch));
            PatchSafe(typeof(DeathPatch));
            PatchSafe(typeof(LobbyPatch));
            PatchSafe(typeof(PvpSync));
            PatchSafe(typeof(PvpGrab));
            PatchSafe(typeof(PvpFloodPatch));
            PatchSafe(typeof(PvpBoom));
            PatchSafe(typeof(PvpSpike));
            PatchSafe(typeof(PvpCloak));
            PatchSafe(typeof(PvpGlue));
            PatchSafe(typeof(PvpIceSlip));
            PatchSafe(typeof(PvpBoats));
            // The components live on the plugin's own GameObject. PvpGrab is both patched above
            // and added here as a component.
            Instance.gameObject.AddComponent<PvpController>();
            Instance.gameObject.AddComponent<PvpHud>();

            Instance.gameObject.AddComponent<PvpGrab>();
            Instance.gameObject.AddComponent<PvpCloakDriver>();
            Instance.gameObject.AddComponent<PvpGlueDriver>();
            Instance.gameObject.AddComponent<PvpSettingsUI>();
            Logger.LogInfo("PVP Mode loaded. PVP MODE sits next to Create on New Game.");
        }

        private void PatchSafe(System.Type type)
        {
            // Each class is processed separately, so one failing class is logged and the rest
            // still get patched.
            try { Harmony.CreateClassProcessor(type).Patch(); }
            catch (System.Exception ex) { Logger.LogError("Failed to patch " + type.Name + ": " + ex); }
        }
    }
}
