// The plug-in loads as the host loads it: every patch in src/ is applied, the loaded line is
// logged, and its components tick each frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using HowToFishPvp;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class PluginLoadTests
    {
        /// <summary>
        /// Shared by every patched component method. Keys are "Type.Method" and values are call
        /// counts.
        /// </summary>
        private static readonly Dictionary<string, int> Ticks = new Dictionary<string, int>();

        /// <summary>
        /// A Harmony postfix; Harmony passes the patched method in as __originalMethod.
        /// </summary>
        private static void Count(MethodBase __originalMethod)
        {
            string key = __originalMethod.DeclaringType.Name + "." + __originalMethod.Name;
            Ticks[key] = Ticks.TryGetValue(key, out int n) ? n + 1 : 1;
        }

        [Fact]
        public void EveryPatchIsAppliedAndTheComponentsTick()
        {
            // Console output is captured to read the plug-in's load log. The finally block
            // restores the console even if Boot throws.
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { Example.Program.Boot(1, true); }
            finally { Console.SetOut(console); }
            Assert.Contains("PVP Mode loaded. PVP MODE sits next to Create on New Game.", log.ToString());
            Assert.DoesNotContain("Failed to patch", log.ToString());

            var applied = new HashSet<MethodInfo>();
            foreach (MethodBase original in Harmony.GetAllPatchedMethods())
            {
                // Each patched method must be marked NoInlining, or a call site could be inlined
                // past its patches.
                Assert.True((original.MethodImplementationFlags & MethodImplAttributes.NoInlining) != 0, original.DeclaringType.Name + "." + original.Name + " may be inlined past its patches");
                Patches info = Harmony.GetPatchInfo(original);
                // Only patches owned by the plug-in's id are counted, not those of other Harmony
                // instances.
                foreach (Patch p in info.Prefixes.Concat(info.Postfixes))
                    if (p.owner == Plugin.PluginGuid) applied.Add(p.PatchMethod);
            }
            var expected = new List<MethodInfo>();
            foreach (Type t in typeof(Plugin).Assembly.GetTypes())
            {
                // A type counts if it has HarmonyPatch on the class or on any method. Its patch
                // methods are found by attribute or by the Prefix and Postfix names.
                if (!t.GetCustomAttributes<HarmonyPatch>().Any() && !t.GetMethods(AccessTools.all).Any(m => m.GetCustomAttributes<HarmonyPatch>().Any()))
                    continue;
                foreach (MethodInfo m in t.GetMethods(AccessTools.allDeclared))
                    if (m.IsDefined(typeof(HarmonyPrefix)) || m.IsDefined(typeof(HarmonyPostfix)) || m.Name == "Prefix" || m.Name == "Postfix")
                        expected.Add(m);
            }
            // Guards against a scan that finds nothing and so passes the loop below without
            // checking anything.
            Assert.True(expected.Count > 100);
            foreach (MethodInfo m in expected)
                Assert.True(applied.Contains(m), m.DeclaringType.Name + "." + m.Name + " is not applied");

            var ticker = new Harmony("tests.ticks");
            var count = new HarmonyMethod(typeof(PluginLoadTests).GetMethod(nameof(Count), BindingFlags.NonPublic | BindingFlags.Static));
            // The cloak, glue and settings types are looked up by name string.
            Type[] parts = { typeof(PvpController), typeof(PvpHud), typeof(PvpGrab), AccessTools.TypeByName("HowToFishPvp.PvpCloakDriver"), AccessTools.TypeByName("HowToFishPvp.PvpGlueDriver"), AccessTools.TypeByName("HowToFishPvp.PvpSettingsUI") };
            var messages = new List<string>();
            foreach (Type t in parts)
            {
                Assert.NotNull(GameObject.Find("BepInEx_Manager").GetComponent(t));
                foreach (string name in new[] { "Update", "LateUpdate", "FixedUpdate", "OnGUI" })
                {
                    MethodInfo m = AccessTools.DeclaredMethod(t, name);
                    if (m == null) continue;
                    // Only methods declared on the type itself are patched; absent ones are
                    // skipped and not expected to tick.
                    ticker.Patch(m, postfix: count);
                    messages.Add(t.Name + "." + name);
                }
            }
            // After one second of engine time, each patched method must have been called at least
            // 50 times.
            Engine.Run(1f);
            foreach (string m in messages)
                Assert.True(Ticks.TryGetValue(m, out int n) && n >= 50, m + " did not tick");
        }
    }
}
