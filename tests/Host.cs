// Runs the example host in its own process with a script of commands and returns what it printed,
// so each test starts from a fresh game with the plug-in loaded as the loader does it.
using System;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    internal static class Host
    {
        /// <summary>The host's PVP server, from the menu button.</summary>
        internal const string PvpServer = "run 1; click HowToFishPvpModeButton; run 3";
        /// <summary>The host's PVP server with Bob joined, and with Cid too.</summary>
        internal const string TwoPlayers = "click HowToFishPvpModeButton; join Bob 76561190000000002; run 2";
        internal const string ThreePlayers = "click HowToFishPvpModeButton; join Bob 76561190000000002; join Cid 76561190000000003; run 2";

        internal static string Run(string script, int seed = 1, string options = "")
        {
            string dll = Path.Combine(AppContext.BaseDirectory, "Example.dll");
            string dotnet = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";
            var psi = new ProcessStartInfo(dotnet, "\"" + dll + "\" --seed " + seed + " " + options)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            using (Process p = Process.Start(psi))
            {
                p.StandardInput.Write(script.Replace("; ", "\n") + "\n");
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        /// <summary>The first printed line that starts so, or "" when none does.</summary>
        internal static string Line(string output, string start)
        {
            foreach (string line in output.Split('\n'))
                if (line.StartsWith(start)) return line.TrimEnd('\r');
            return "";
        }
    }
}
