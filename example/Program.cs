// The example host. It does the loader's and the game's part: it opens the game's main menu, puts
// the plug-in on its own GameObject as BepInEx does, then runs the engine loop and takes typed
// commands, one a line, from the console or from a piped file.
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Steamworks;
using UnityEngine;

namespace Example
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int seed = 1;
            bool font = Array.IndexOf(args, "--no-font") < 0;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--seed" && !int.TryParse(args[i + 1], out seed)) seed = 1;
                if (args[i] == "--name") SteamUser.SignIn(SteamUser.GetSteamID().m_SteamID + 1, args[i + 1]);
            }
            Boot(seed, font);

            bool piped = Console.IsInputRedirected;
            while (true)
            {
                if (!piped) Console.Write("> ");
                string line = Console.ReadLine();
                if (line == null) break;
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (piped) Console.WriteLine("> " + line);
                if (line == "quit" || line == "exit") break;
                Commands.Execute(line);
            }
            return 0;
        }

        /// <summary>The game starts on its main menu, then the loader puts the plug-ins in.</summary>
        internal static void Boot(int seed, bool font)
        {
            UnityEngine.Random.InitState(seed);
            MainMenuScene.Load(font);
            LoadPlugins();
            Engine.Frame();
        }

        /// <summary>As BepInEx does: every plug-in class in the DLLs beside the host gets its own
        /// GameObject.</summary>
        private static void LoadPlugins()
        {
            string dir = AppContext.BaseDirectory;
            foreach (string path in Directory.GetFiles(dir, "*.dll"))
            {
                string file = Path.GetFileNameWithoutExtension(path);
                if (file == "Stubs" || file == "Example" || file.StartsWith("0Harmony") || file.StartsWith("Mono") || file.StartsWith("System") || file.StartsWith("Microsoft") || file.StartsWith("xunit"))
                    continue;
                Assembly asm;
                try { asm = Assembly.LoadFrom(path); }
                catch (BadImageFormatException) { continue; }
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException) { continue; }
                foreach (Type t in types)
                    if (typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                        Chainloader.LoadPlugin(t);
            }
        }
    }
}
