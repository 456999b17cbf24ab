/*
 * Keeps the whole PVP match state in static fields shared by the rest of the mod: queue and
 * running flags, the phase, round counters, timers, banner texts and per-player scores.
 * EnsureQueued moves an idle session into waiting, ResetMatch returns everything to idle, and
 * players are keyed by Steam name for scoring.
 */
using System.Collections.Generic;

namespace HowToFishPvp
{
    // One PVP fight at a time on the save called "PVP Arena".
    public static class PvpSession
    {
        public const string SaveName = "PVP Arena";

        public const int ForestIsland = 1;
        public const int DesertIsland = 2;
        public const int VolcanoIsland = 4;
        public const int LobbyIsland = 1;

        public static bool Queued;
        public static bool MatchRunning;
        public static bool LobbyMoved;
        public static bool LobbyReady;

        /// <summary>
        /// Defaults for the host's Rounds and Round Length settings; ResetMatch leaves these,
        /// Queued and RoundEndsAt untouched.
        /// </summary>
        public static int RoundCount = 20;
        public static float RoundSeconds = 90f;
        public static PvpPhase Phase = PvpPhase.Idle;
        public static int Round;
        public static int BalanceRound;
        public static int MapSeed;
        public static int IslandIndex = ForestIsland;
        public static float RoundEndsAt;
        public static float FightStartedAt;
        public static float ProtectUntil;
        public static int CountdownDisplay = -1;
        public static string Banner = "";
        public static string SubBanner = "";
        public static string CenterBanner = "";
        public static ulong SpectateSteam;
        public static int FloodState;

        public static readonly Dictionary<string, int> Scores = new Dictionary<string, int>();
        public static readonly Dictionary<string, string> Names = new Dictionary<string, string>();

        public static void EnsureQueued()
        {
            if (Queued) return;
            Queued = true;
            // Only an idle session is moved to waiting, so calling this mid-match keeps the
            // current phase; a sub-banner that is already set is kept too.
            if (Phase == PvpPhase.Idle) Phase = PvpPhase.WaitingForPlayers;
            Banner = "PVP MODE";
            if (string.IsNullOrEmpty(SubBanner))
                SubBanner = "Waiting for players... host press F8 to start";
        }

        public static void ResetMatch()
        {
            MatchRunning = false;
            LobbyMoved = false;
            LobbyReady = false;
            Phase = PvpPhase.Idle;
            Round = 0;
            BalanceRound = 0;
            MapSeed = 0;
            // Also clears the arena plan held by PvpArena.
            PvpArena.ClearPlan();
            IslandIndex = ForestIsland;
            ProtectUntil = 0f;
            FightStartedAt = 0f;
            CountdownDisplay = -1;
            Banner = "";
            SubBanner = "";
            CenterBanner = "";
            SpectateSteam = 0UL;
            FloodState = 0;
            Scores.Clear();
            Names.Clear();
        }

        public static string Key(Player player)
        {
            if (player == null) return "unknown";
            if (!string.IsNullOrEmpty(player.SteamName)) return player.SteamName;
            // The result is the key into both Scores and Names; players without a Steam name fall
            // back to the object's hash code.
            return "Player " + player.GetHashCode();
        }

        public static void EnsurePlayer(Player player)
        {
            if (player == null) return;
            string key = Key(player);
            if (!Scores.ContainsKey(key)) Scores[key] = 0;
            // Names maps each key to itself, so the scoreboard shows the key; an existing score is
            // never reset here.
            Names[key] = key;
        }

        public static void AwardRound(Player winner)
        {
            if (winner == null) return;
            EnsurePlayer(winner);
            string key = Key(winner);
            // EnsurePlayer has just guaranteed the entry exists, so this indexer read cannot miss.
            Scores[key] = Scores[key] + 1;
        }

        public static string ScoreLine()
        {
            if (Scores.Count == 0) return "No scores yet";
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, int> kv in Scores)
            {
                string name;
                if (!Names.TryGetValue(kv.Key, out name)) name = "Player";
                parts.Add(name + "  " + kv.Value);
            }
            // Sorting the formatted strings orders entries by name text, not by score: {Bob:2,
            // Amy:3} gives "Amy  3   |   Bob  2".
            parts.Sort();
            return string.Join("   |   ", parts.ToArray());
        }
    }
}
