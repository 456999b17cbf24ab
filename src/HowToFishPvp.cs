/*
 * Keeps a PVP match in sync between the host and joiners through Steam lobby data and "[PVP]
 * "-tagged chat lines, and blocks shops, NPCs, betting and boats while a player is queued. On the
 * host, Tick publishes a snapshot of PvpSession (phase, round, clock, map seed, flood, spectate
 * target and scores) into lobby data and reads each member's per-member keys. Joiners read that
 * snapshot back into PvpSession, and lines they hear in chat are routed by ApplyJoiner. Incoming
 * chat goes through the OnChat prefix into TryApply, which passes each tagged line to PvpGrab and
 * then to host or joiner handling; known lines are hidden from the feed. PvpSession is the shared
 * state that both paths read and write, and the ShopPatch prefixes gate game actions on its Queued
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using HarmonyLib;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace HowToFishPvp
{
    /// <summary>
    /// Each arena has an explicit numeric value, and 0 is None.
    /// </summary>
    internal enum ArenaMap
    {
        None = 0,
        Benches = 1,
        Towers = 2,
        Floaters = 3,
        Tightrope = 4,
        Stairs = 5,
        Hole = 6,
        Pillars = 7,
        Spinner = 8,
        House = 9,
        Tiny = 10,
        Bridge = 11,
        Crates = 12,
        Colosseum = 13,
        FallGrid = 14,
        FallRing = 15,
        FallLanes = 16,
        FallSteps = 17,
        Seesaw = 18,
        Movers = 19,
        MoveFerry = 20,
        MoveCircle = 21,
        Elevators = 22,
        DropPath = 23,
        DualSpin = 24,
        Windmill = 25,
        Cross = 26,
        OceanBridge = 27,
        IceIsland = 28,
        IceFallGrid = 29,
        IceFallRing = 30,
        IceFallLanes = 31,
        IceFallSteps = 32,
        IceMovers = 33,
        IceMoveFerry = 34,
        IceMoveCircle = 35,
    }
    /// <summary>
    /// The numeric values travel as the second field of the lobby state string, and ReadLobby
    /// accepts only 0 to 5, so a new phase also needs that range check widened.
    /// </summary>
    public enum PvpPhase
    {
        Idle = 0,
        WaitingForPlayers = 1,
        Countdown = 2,
        Fighting = 3,
        RoundOver = 4,
        MatchOver = 5,
    }

    #region PvpSync — Steam lobby data + chat lines
    [HarmonyPatch]
    internal static class PvpSync
    {
        /// <summary>
        /// The tag is searched for anywhere in a received message, so text that chat puts in front
        /// of it, such as a sender name, does not stop a match.
        /// </summary>
        const string Tag = "[PVP] ";
        /// <summary>
        /// Lobby-wide keys: only the host writes them, with "1" in htf_pvp marking a PVP lobby, the
        /// state CSV in htf_st and the "name=points" list in htf_sc.
        /// </summary>
        const string KeyFlag = "htf_pvp";
        const string KeyState = "htf_st";
        const string KeyScores = "htf_sc";
        /// <summary>
        /// Per-member keys: each client writes its own, and the host reads every other member's in
        /// HostPollGrabs; htf_c is also read by every client in PollCloaks.
        /// </summary>
        const string KeyGrab = "htf_g";
        const string KeyArms = "htf_a";
        const string KeyBoom = "htf_b";
        const string KeySpike = "htf_f";
        const string KeyCloak = "htf_c";
        const string KeyGlue = "htf_u";
        /// <summary>
        /// The last snapshot written and the earliest time an identical one may be written again;
        /// together they throttle WriteLobby.
        /// </summary>
        static string _lastWrite = "";
        static float _nextWrite;

        /// <summary>
        /// The host branch returns early, so only joiners read the lobby snapshot and stamp marks,
        /// and the host touches lobby data only once queued.
        /// </summary>
        internal static void Tick()
        {
            PvpCloak.Tick();
            if (IsHost())
            {
                // The host writes the lobby snapshot (including htf_pvp) and
                // reads every member's data while queued.
                if (PvpSession.Queued)
                {
                    // WriteLobby throttles itself, so calling it on every Tick costs at most one
                    // Steam write per 1.25 s while nothing changes.
                    WriteLobby();
                    HostPollGrabs();
                }
                return;
            }
            // This returns without effect unless the host has set htf_pvp to "1", so a joiner
            // enters PVP only in a flagged lobby.
            ReadLobby();
            PvpBoom.StampMarks();
            PvpSpike.StampMarks();
            PvpCloak.StampMarks();
            PvpGlue.StampMarks();
        }

        /// <summary>Is the lobby flagged as PVP? Only the host writes htf_pvp.</summary>
        internal static bool LobbySaysPvp()
        {
            CSteamID lobby;
            if (!TryLobby(out lobby)) return false;
            // A missing key reads back as an empty string, which counts as not PVP, and any Steam
            // exception also yields false.
            try { return SteamMatchmaking.GetLobbyData(lobby, KeyFlag) == "1"; }
            catch { return false; }
        }

        /// <summary>
        /// Posts a tagged chat line and then refreshes lobby data. A failure to get the lobby id
        /// leaves it 0, and any chat failure is swallowed, so the lobby write still runs.
        /// </summary>
        internal static void Send(string body)
        {
            try
            {
                OnlineChatManager chat = OnlineChatManager.Instance;
                if (chat == null) return;
                ulong lobby = 0;
                try { lobby = SteamManager.CurrentLobbyID.m_SteamID; } catch { }
                chat.SendChatMessage(lobby, Tag + body);
            }
            catch { }
            // This call is subject to the same throttle, so it writes only if the snapshot changed
            // or the 1.25 s window has passed.
            WriteLobby();
        }

        /// <summary>Intercept a received line. True = ours (every client).</summary>
        internal static bool TryApply(string message)
        {
            // A null or empty message, or one without the tag, returns false, and the original
            // chat handling goes on.
            if (string.IsNullOrEmpty(message)) return false;
            int at = message.IndexOf(Tag);
            if (at < 0) return false;
            // Hearing any tagged line is enough to put this client into the queued state.
            PvpSession.EnsureQueued();
            // Everything after the tag is trimmed and cut at the first '<', so "[PVP] GO</color>"
            // becomes "GO".
            string rest = Strip(message.Substring(at + Tag.Length));
            // Every client, host included, passes the line to PvpGrab. The host then takes its own
            // path and returns, so ApplyJoiner never runs on the host.
            PvpGrab.Hear(rest);
            if (IsHost())
            {
                PvpGrab.HostHear(rest);
                return true;
            }
            ApplyJoiner(rest);
            return true;
        }

        /// <summary>
        /// Builds state as ten comma fields: running, phase, round, countdown, balance round, map
        /// seed, flood, spectate id, round count and whole round seconds. Scores are appended as
        /// "name=pts" pairs joined by ';', and the two parts are joined by '|'. For example, a
        /// running fight in round 2 of 5 with Ann on 1 point gives "1,3,2,...,5,..." and "Ann=1".
        /// </summary>
        static void WriteLobby()
        {
            CSteamID lobby;
            if (!TryLobby(out lobby)) return;
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, int> kv in PvpSession.Scores)
            {
                if (sb.Length > 0) sb.Append(';');
                // ';' and '=' are stripped from names so that a name cannot break the split on ';'
                // or the LastIndexOf('=') parse in ReadLobby.
                sb.Append(kv.Key.Replace(";", "").Replace("=", ""));
                sb.Append('=');
                sb.Append(kv.Value);
            }
            string state = (PvpSession.MatchRunning ? "1" : "0")
                           + "," + ((int)PvpSession.Phase).ToString()
                           + "," + PvpSession.Round.ToString()
                           + "," + PvpSession.CountdownDisplay.ToString()
                           + "," + PvpSession.BalanceRound.ToString()
                           + "," + PvpSession.MapSeed.ToString()
                           + "," + PvpSession.FloodState.ToString()
                           + "," + PvpSession.SpectateSteam.ToString()
                           + "," + PvpSession.RoundCount.ToString()
                           + "," + Mathf.RoundToInt(PvpSession.RoundSeconds).ToString();
            // The comparison snapshot holds both state and scores, so a change in either one skips
            // the throttle.
            string snap = state + "|" + sb.ToString();
            // A changed snapshot is written at once; identical ones are
            // throttled.
            if (snap == _lastWrite && Time.unscaledTime < _nextWrite) return;
            _lastWrite = snap;
            _nextWrite = Time.unscaledTime + 1.25f;
            try
            {
                // The PVP flag is rewritten with every snapshot, and any Steam exception is
                // swallowed.
                SteamMatchmaking.SetLobbyData(lobby, KeyFlag, "1");
                SteamMatchmaking.SetLobbyData(lobby, KeyState, state);
                SteamMatchmaking.SetLobbyData(lobby, KeyScores, sb.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Each field is guarded by its own length check, so a state string with only 4 to 9 fields
        /// still updates the fields it has and leaves the others unchanged.
        /// </summary>
        static void ReadLobby()
        {
            CSteamID lobby;
            if (!TryLobby(out lobby)) return;
            string flag;
            try { flag = SteamMatchmaking.GetLobbyData(lobby, KeyFlag); }
            catch { return; }
            if (flag != "1") return;
            // first is true only on the transition into the queued state, so the log line appears
            // once per queue.
            bool first = !PvpSession.Queued;
            PvpSession.EnsureQueued();
            if (first)
                Debug.Log("[HowToFishPvp] Joiner PVP from Steam lobby data");
            string state = SteamMatchmaking.GetLobbyData(lobby, KeyState);
            if (!string.IsNullOrEmpty(state))
            {
                string[] sf = state.Split(',');
                if (sf.Length >= 4)
                {
                    PvpSession.MatchRunning = sf[0] == "1";
                    int ph;
                    // A phase that does not parse or falls outside 0 to 5 leaves the current phase
                    // unchanged.
                    if (int.TryParse(sf[1], out ph) && ph >= 0 && ph <= 5)
                        PvpSession.Phase = (PvpPhase)ph;
                    int rn;
                    if (int.TryParse(sf[2], out rn)) PvpSession.Round = rn;
                    int cd;
                    if (int.TryParse(sf[3], out cd)) PvpSession.CountdownDisplay = cd;
                    int bal;
                    if (sf.Length >= 5 && int.TryParse(sf[4], out bal))
                        PvpSession.BalanceRound = bal;
                    // Match length + clock, so joiners agree with the host.
                    int rounds;
                    // A round count or clock of 0 or less is ignored, so the joiner keeps its
                    // previous values rather than adopting a zero-length match.
                    if (sf.Length >= 9 && int.TryParse(sf[8], out rounds) && rounds > 0)
                        PvpSession.RoundCount = rounds;
                    int clock;
                    if (sf.Length >= 10 && int.TryParse(sf[9], out clock) && clock > 0)
                        PvpSession.RoundSeconds = clock;
                    int seed;
                    // A seed of 0 is ignored and never rolls an arena.
                    if (sf.Length >= 6 && int.TryParse(sf[5], out seed) && seed != 0)
                    {
                        // The arena is rolled again when the seed changes, or when
                        // PvpArena.NeedsReroll reports it for the same seed. Otherwise only the
                        // stored seed is refreshed.
                        if (seed != PvpSession.MapSeed
                            || PvpArena.NeedsReroll(seed))
                        {
                            PvpSession.MapSeed = seed;
                            PvpArena.Roll(seed);
                        }
                        else PvpSession.MapSeed = seed;
                    }
                    int fl;
                    if (sf.Length >= 7 && int.TryParse(sf[6], out fl))
                        PvpSession.FloodState = fl;
                    ulong watch;
                    if (sf.Length >= 8 && ulong.TryParse(sf[7], out watch))
                        PvpSession.SpectateSteam = watch;
                }
            }
            string raw = SteamMatchmaking.GetLobbyData(lobby, KeyScores);
            if (string.IsNullOrEmpty(raw)) return;
            // Scores are merged into the local tables, so a name missing from the snapshot keeps
            // its last value until something clears Scores; for example, "Ann=3;Bob=1" sets Ann to
            // 3 and Bob to 1.
            string[] entries = raw.Split(';');
            for (int i = 0; i < entries.Length; i++)
            {
                int eq = entries[i].LastIndexOf('=');
                // An entry with no '=' or an empty name (eq of -1 or 0) is skipped, and a
                // non-numeric value is skipped by the TryParse below.
                if (eq <= 0) continue;
                string name = entries[i].Substring(0, eq);
                int pts;
                if (int.TryParse(entries[i].Substring(eq + 1), out pts))
                {
                    // The snapshot only carries names, so the name is also used as its own display
                    // key.
                    PvpSession.Scores[name] = pts;
                    PvpSession.Names[name] = name;
                }
            }
        }

        /// <summary>Publish our grab and arms data to our lobby member data.</summary>
        internal static void SetMemberGrab(string grab, string arms)
        {
            // A null argument is published as an empty string, which the host's poll treats as no
            // data. The other SetMember methods below follow the same pattern for one key each.
            CSteamID lobby;
            if (!TryLobby(out lobby)) return;
            try
            {
                SteamMatchmaking.SetLobbyMemberData(lobby, KeyGrab, grab ?? "");
                SteamMatchmaking.SetLobbyMemberData(lobby, KeyArms, arms ?? "");
            }
            catch { }
        }

        internal static void SetMemberBoom(string body)
        {
            CSteamID lobby;
            if (!TryLobby(out lobby)) return;
            try { SteamMatchmaking.SetLobbyMemberData(lobby, KeyBoom, body ?? ""); }
            catch { }
        }

        internal static void SetMemberSpike(string body)
        {
            CSteamID lobby;
            if (!TryLobby(out lobby)) return;
            try { SteamMatchmaking.SetLobbyMemberData(lobby, KeySpike, body ?? ""); }
            catch { }
        }

        internal static void SetMemberCloak(string body)
        {
            CSteamID lobby;
            if (!TryLobby(out lobby)) return;
            try { SteamMatchmaking.SetLobbyMemberData(lobby, KeyCloak, body ?? ""); }
            catch { }
        }

        internal static void SetMemberGlue(string body)
        {
            CSteamID lobby;
            if (!TryLobby(out lobby)) return;
            try { SteamMatchmaking.SetLobbyMemberData(lobby, KeyGlue, body ?? ""); }
            catch { }
        }

        /// <summary>Every client: turn each other lobby member's htf_c flag
        /// into that member's cloak state; the host also relays changes.</summary>
        internal static void PollCloaks()
        {
            // The local member is skipped, a member whose data cannot be read is skipped, and an
            // empty value or any first character other than '1' counts as uncloaked.
            CSteamID lobby;
            if (!TryLobby(out lobby)) return;
            CSteamID me;
            try { me = SteamUser.GetSteamID(); } catch { return; }
            int n;
            try { n = SteamMatchmaking.GetNumLobbyMembers(lobby); } catch { return; }
            for (int i = 0; i < n; i++)
            {
                CSteamID m;
                try { m = SteamMatchmaking.GetLobbyMemberByIndex(lobby, i); }
                catch { continue; }
                if (m == me) continue; // ours is already authoritative
                string v;
                try { v = SteamMatchmaking.GetLobbyMemberData(lobby, m, KeyCloak); }
                catch { continue; }
                bool onCloak = !string.IsNullOrEmpty(v) && v[0] == '1';
                PvpCloak.HearCloak(m.m_SteamID, onCloak);
                // On the host, each state is passed on through RelayCloak, which sends a chat line
                // only when a member's state differs from the last one sent.
                if (IsHost()) RelayCloak(m.m_SteamID, onCloak);
            }
        }

        /// <summary>
        /// Holds the last cloak state relayed per Steam id. A member with no entry is always
        /// relayed the first time it is seen.
        /// </summary>
        static readonly Dictionary<ulong, bool> LastCloak = new Dictionary<ulong, bool>();

        static void RelayCloak(ulong steam, bool on)
        {
            bool prev;
            if (LastCloak.TryGetValue(steam, out prev) && prev == on) return;
            LastCloak[steam] = on;
            // This sends "cloak <steam> <1|0>", which the joiner's "cloak " branch in ApplyJoiner
            // parses back into PvpCloak.HearCloak.
            Send("cloak " + steam + " " + (on ? "1" : "0"));
        }

        /// <summary>Host: read each other member's grab, arms, boom, spike
        /// and glue data straight off the lobby.</summary>
        static void HostPollGrabs()
        {
            // Member data is rewrapped into the chat line forms, "a ..." for PvpGrab.Hear and "g
            // ..." for PvpGrab.HostHear, so both transports share one parser. An exception while
            // reading any of a member's five keys skips that member entirely, and empty values are
            // not forwarded.
            CSteamID lobby;
            if (!TryLobby(out lobby)) return;
            CSteamID me;
            try { me = SteamUser.GetSteamID(); } catch { return; }
            int n;
            try { n = SteamMatchmaking.GetNumLobbyMembers(lobby); } catch { return; }
            for (int i = 0; i < n; i++)
            {
                CSteamID m;
                try { m = SteamMatchmaking.GetLobbyMemberByIndex(lobby, i); }
                catch { continue; }
                if (m == me) continue;
                string grab;
                string arms;
                string boom;
                string spike;
                string glue;
                try
                {
                    grab = SteamMatchmaking.GetLobbyMemberData(lobby, m, KeyGrab);
                    arms = SteamMatchmaking.GetLobbyMemberData(lobby, m, KeyArms);
                    boom = SteamMatchmaking.GetLobbyMemberData(lobby, m, KeyBoom);
                    spike = SteamMatchmaking.GetLobbyMemberData(lobby, m, KeySpike);
                    glue = SteamMatchmaking.GetLobbyMemberData(lobby, m, KeyGlue);
                }
                catch { continue; }
                if (!string.IsNullOrEmpty(arms)) PvpGrab.Hear("a " + arms);
                if (!string.IsNullOrEmpty(grab)) PvpGrab.HostHear("g " + grab);
                if (!string.IsNullOrEmpty(boom)) PvpBoom.HearFrom(m.m_SteamID, boom);
                if (!string.IsNullOrEmpty(spike)) PvpSpike.HearFrom(m.m_SteamID, spike);
                if (!string.IsNullOrEmpty(glue)) PvpGlue.HearFrom(m.m_SteamID, glue);
            }
        }

        /// <summary>
        /// lobby is set to Nil before the read so the out value is defined on every path. The
        /// result is false when the read throws or the id is 0, meaning not in a lobby.
        /// </summary>
        static bool TryLobby(out CSteamID lobby)
        {
            lobby = CSteamID.Nil;
            try { lobby = SteamManager.CurrentLobbyID; }
            catch { return false; }
            return lobby.m_SteamID != 0;
        }

        /// <summary>
        /// Cutting at the first '&lt;' drops any rich-text markup after the body, but it also cuts
        /// a body that itself contains '&lt;'.
        /// </summary>
        static string Strip(string rest)
        {
            rest = rest.Trim();
            int tag = rest.IndexOf('<');
            if (tag >= 0) rest = rest.Substring(0, tag).Trim();
            return rest;
        }

        /// <summary>Joiner: apply a host chat line to the local score/phase.</summary>
        static void ApplyJoiner(string rest)
        {
            // Checks run in order and the first match returns, so the "Round " test must exclude
            // "wins round" lines, which would otherwise match it case-insensitively. A line that
            // matches no branch changes nothing here. A waiting line leaves MatchOver in place so
            // the winner screen stays up.
            if (rest.StartsWith("waiting", StringComparison.OrdinalIgnoreCase))
            {
                PvpSession.MatchRunning = false;
                if (PvpSession.Phase != PvpPhase.MatchOver)
                    PvpSession.Phase = PvpPhase.WaitingForPlayers;
                PvpSession.CountdownDisplay = -1;
                return;
            }

            int n;
            // The text is already known to be "1", "2" or "3" here, so the parse always succeeds.
            if (rest == "3" || rest == "2" || rest == "1")
            {
                if (int.TryParse(rest, out n))
                    PvpSession.CountdownDisplay = n;
                PvpSession.MatchRunning = true;
                PvpSession.Phase = PvpPhase.Countdown;
                return;
            }

            // GO is accepted in any case here, but OnChat hides it only when written exactly "GO".
            if (string.Equals(rest, "GO", StringComparison.OrdinalIgnoreCase))
            {
                PvpSession.CountdownDisplay = 0;
                PvpSession.MatchRunning = true;
                PvpSession.Phase = PvpPhase.Fighting;
                PvpController.RestoreAllViews();
                return;
            }

            // For example, "Round 3/5" gives tail "3/5", and the text before '/' sets Round to 3.
            // "Ann wins round 3" has " wins round " at index 3, so it falls through to the wins
            // branch.
            if (rest.IndexOf("Round ", StringComparison.OrdinalIgnoreCase) >= 0
                && rest.IndexOf(" wins round ", StringComparison.OrdinalIgnoreCase) <= 0)
            {
                // A new round starts: reset views, take the round number and
                // sync the arena.
                PvpSession.MatchRunning = true;
                PvpSession.Phase = PvpPhase.Countdown;
                PvpSession.CountdownDisplay = -1;
                PvpController.RestoreAllViews();
                int at = rest.IndexOf("Round ", StringComparison.OrdinalIgnoreCase);
                // 6 is the length of "Round ", so the tail starts right after it.
                string tail = rest.Substring(at + 6);
                int slash = tail.IndexOf('/');
                int rn;
                if (int.TryParse((slash >= 0 ? tail.Substring(0, slash)
                                             : tail).Trim(), out rn))
                    PvpSession.Round = rn;
                PvpController.ClientSyncArenaNow();
                return;
            }

            // The winner name is everything before " wins round ", so "Ann wins round 2" awards
            // "Ann". A match at index 0 leaves no name and is not handled.
            int winsAt = rest.IndexOf(" wins round ", StringComparison.OrdinalIgnoreCase);
            if (winsAt > 0)
            {
                AwardByName(rest.Substring(0, winsAt));
                PvpSession.Phase = PvpPhase.RoundOver;
                PvpSession.CountdownDisplay = -1;
                return;
            }

            // The Substring offsets are the prefix lengths: "boomgun " is 8, "spikegun " and
            // "knifegun " are 9, and "gluegun " is 8. A non-numeric id is ignored.
            if (rest.StartsWith("boomgun ", StringComparison.OrdinalIgnoreCase))
            {
                int gunId;
                if (int.TryParse(rest.Substring(8).Trim(), out gunId))
                    PvpBoom.HearGunId(gunId);
                return;
            }

            if (rest.StartsWith("spikegun ", StringComparison.OrdinalIgnoreCase))
            {
                int gunId;
                if (int.TryParse(rest.Substring(9).Trim(), out gunId))
                    PvpSpike.HearGunId(gunId);
                return;
            }

            if (rest.StartsWith("knifegun ", StringComparison.OrdinalIgnoreCase))
            {
                int gunId;
                // The knife gun id is handed to PvpCloak.
                if (int.TryParse(rest.Substring(9).Trim(), out gunId))
                    PvpCloak.HearGunId(gunId);
                return;
            }

            if (rest.StartsWith("gluegun ", StringComparison.OrdinalIgnoreCase))
            {
                int gunId;
                if (int.TryParse(rest.Substring(8).Trim(), out gunId))
                    PvpGlue.HearGunId(gunId);
                return;
            }

            if (rest.StartsWith("gluerag ", StringComparison.OrdinalIgnoreCase))
            {
                // The form is "gluerag <steam> [0]". The player lookup can leave who null, so the
                // Steam id is passed on as well.
                string[] p = rest.Substring(8).Trim().Split(' ');
                ulong s;
                if (p.Length >= 1 && ulong.TryParse(p[0], out s))
                {
                    // A missing second word or anything but "0" means ragdoll on.
                    bool on = p.Length < 2 || p[1] != "0";
                    Player who = null;
                    try
                    {
                        List<Player> pl = PlayerManager.Players;
                        if (pl != null)
                            for (int pi = 0; pi < pl.Count; pi++)
                                if (pl[pi] != null && pl[pi].SteamID == s)
                                { who = pl[pi]; break; }
                    }
                    catch { }
                    if (on) PvpGlue.HearRagdoll(who, s);
                    else PvpGlue.HearUnragdoll(s);
                }
                return;
            }

            if (rest.StartsWith("gluereset", StringComparison.OrdinalIgnoreCase))
            {
                // gluereset clears the state of all four effect systems, not only glue.
                PvpBoom.Wipe();
                PvpSpike.Wipe();
                PvpCloak.Wipe();
                PvpGlue.Wipe();
                return;
            }

            if (rest.StartsWith("gluetag ", StringComparison.OrdinalIgnoreCase))
            {
                ulong steam;
                if (ulong.TryParse(rest.Substring(8).Trim(), out steam))
                    PvpGlue.HearTag(steam);
                return;
            }

            if (rest.StartsWith("glue ", StringComparison.OrdinalIgnoreCase))
            {
                // The form is "glue x y z victim [restLen] [other]". Coordinates are parsed with
                // the invariant culture, so '.' is the decimal point on any locale. For example,
                // "glue 1.5 2 -3 <victim> 4.2" gives a rest length of 4.2 and other 0.
                string[] vv = rest.Substring(5).Trim().Split(' ');
                float x, y, z;
                ulong victimSteam;
                if (vv.Length >= 4
                    && float.TryParse(vv[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    && float.TryParse(vv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                    && float.TryParse(vv[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z)
                    && ulong.TryParse(vv[3], out victimSteam))
                {
                    float restLen = 0f;
                    ulong otherSteam = 0;
                    // A missing or unparsable optional field leaves 0, because TryParse writes 0
                    // on failure.
                    if (vv.Length >= 5) float.TryParse(vv[4], NumberStyles.Float, CultureInfo.InvariantCulture, out restLen);
                    if (vv.Length >= 6) ulong.TryParse(vv[5], out otherSteam);
                    PvpGlue.HearRope(new Vector3(x, y, z), victimSteam, restLen, otherSteam);
                }
                return;
            }

            if (rest.StartsWith("cloak ", StringComparison.OrdinalIgnoreCase))
            {
                // The whole line is split, so p[0] is "cloak", p[1] is the Steam id and p[2] is
                // the flag. Only "1" means cloaked.
                string[] p = rest.Split(' ');
                ulong s;
                if (p.Length >= 3 && ulong.TryParse(p[1], out s))
                    PvpCloak.HearCloak(s, p[2] == "1");
                return;
            }

            if (string.Equals(rest, "mythic", StringComparison.OrdinalIgnoreCase))
            {
                PvpBoom.PlayMythicCatch();
                return;
            }

            if (string.Equals(rest, "floodwarn", StringComparison.OrdinalIgnoreCase))
            {
                // Flood state 1 is the warning and 2 is rising water. Both also force Fighting,
                // and the same value arrives through field 7 of the lobby snapshot.
                PvpSession.FloodState = 1;
                PvpSession.CenterBanner = "WATER WILL RISE";
                PvpSession.Phase = PvpPhase.Fighting;
                return;
            }
            if (string.Equals(rest, "floodrise", StringComparison.OrdinalIgnoreCase))
            {
                PvpSession.FloodState = 2;
                PvpSession.CenterBanner = "";
                PvpSession.Phase = PvpPhase.Fighting;
                return;
            }
            if (string.Equals(rest, "newmatch", StringComparison.OrdinalIgnoreCase))
            {
                // Everyone wipes together; the host's lobby snapshot follows
                // with the new map seed.
                PvpSession.Scores.Clear();
                PvpSession.Round = 0;
                PvpSession.FloodState = 0;
                PvpSession.CenterBanner = "";
                PvpSession.SpectateSteam = 0;
                PvpSession.MatchRunning = true;
                PvpSession.Phase = PvpPhase.WaitingForPlayers;
                PvpWinnerCam.Stop();
                PvpFlood.Restore();
                return;
            }

            // The form is "winner <steam> [name]"; for example, "winner 7656 Ann" gives the token
            // "7656" and the name "Ann". An unparsable or missing id stays 0, so no player matches
            // and PvpWinnerCam.Start gets null.
            if (rest.StartsWith("winner ", StringComparison.OrdinalIgnoreCase))
            {
                PvpSession.MatchRunning = true;
                PvpSession.Phase = PvpPhase.MatchOver;
                PvpSession.CountdownDisplay = -1;
                string bodyW = rest.Substring(7).Trim();
                int wSp = bodyW.IndexOf(' ');
                string wSteamTok = wSp >= 0
                    ? bodyW.Substring(0, wSp)
                    : bodyW;
                string wName = wSp >= 0
                    ? bodyW.Substring(wSp + 1).Trim()
                    : "";
                ulong wSteam;
                ulong.TryParse(wSteamTok, out wSteam);
                PvpSession.SpectateSteam = wSteam;
                PvpSession.CenterBanner =
                    string.IsNullOrEmpty(wName)
                        ? "WINNER"
                        : "WINNER\n" + wName;
                Player winner = null;
                if (PlayerManager.Players != null)
                {
                    foreach (Player cand in PlayerManager.Players)
                    {
                        if (cand == null) continue;
                        try
                        {
                            if (wSteam != 0 && cand.SteamID == wSteam)
                            {
                                winner = cand;
                                break;
                            }
                        }
                        catch { }
                    }
                }
                PvpWinnerCam.Start(winner);
                if (wSteam != 0)
                    PvpSession.SpectateSteam = wSteam;
                if (!string.IsNullOrEmpty(wName))
                    PvpSession.CenterBanner = "WINNER\n" + wName;
                return;
            }
        }

        /// <summary>
        /// A name that matches a live player's SteamName, ignoring case, is scored through
        /// PvpSession.AwardRound. Any other name gets a raw score entry, created at 0 and then
        /// raised by 1. For example, an unknown "Bob" ends at 1.
        /// </summary>
        static void AwardByName(string name)
        {
            if (string.IsNullOrEmpty(name) || PlayerManager.Players == null) return;
            for (int i = 0; i < PlayerManager.Players.Count; i++)
            {
                Player p = PlayerManager.Players[i];
                if (p == null) continue;
                if (string.Equals(p.SteamName, name, StringComparison.OrdinalIgnoreCase))
                {
                    PvpSession.AwardRound(p);
                    return;
                }
            }
            if (!PvpSession.Scores.ContainsKey(name)) PvpSession.Scores[name] = 0;
            PvpSession.Names[name] = name;
            PvpSession.Scores[name] = PvpSession.Scores[name] + 1;
        }

        /// <summary>
        /// The client counts as host when a Server instance exists and reports its server as
        /// initialized.
        /// </summary>
        static bool IsHost()
        {
            return Server.Instance != null && Server.Instance.IsServerInitialized;
        }

        /// <summary>PVP chat lines are applied; the known ones are hidden from the chat feed.</summary>
        [HarmonyPatch(typeof(ChatManager), "ChatMessage", typeof(string))]
        [HarmonyPrefix]
        static bool OnChat(string message)
        {
            // Returning false skips the original ChatMessage, which hides the line. Untagged lines
            // return true and show as usual. Tagged "Round" and "wins round" lines are not listed
            // here, so they stay visible unless PvpGrab.HideChat claims them. The host runs these
            // checks too, after TryApply has handled the line.
            if (!TryApply(message)) return true;
            string rest = Strip(message.Substring(message.IndexOf(Tag) + Tag.Length));
            if (rest.StartsWith("waiting", StringComparison.OrdinalIgnoreCase))
                return false;
            if (rest == "3" || rest == "2" || rest == "1" ||
                rest == "GO")
                return false;
            if (string.Equals(rest, "floodwarn",
                              StringComparison.OrdinalIgnoreCase)
                || string.Equals(rest, "floodrise",
                                 StringComparison.OrdinalIgnoreCase))
                return false;
            if (string.Equals(rest, "newmatch",
                              StringComparison.OrdinalIgnoreCase))
                return false;
            if (string.Equals(rest, "mythic",
                              StringComparison.OrdinalIgnoreCase))
                return false;
            if (rest.StartsWith("boomgun ",
                                StringComparison.OrdinalIgnoreCase))
                return false;
            if (rest.StartsWith("spikegun ",
                                StringComparison.OrdinalIgnoreCase))
                return false;
            if (rest.StartsWith("knifegun ",
                                StringComparison.OrdinalIgnoreCase))
                return false;
            if (rest.StartsWith("gluegun ",
                                StringComparison.OrdinalIgnoreCase))
                return false;
            if (rest.StartsWith("gluereset",
                                StringComparison.OrdinalIgnoreCase))
                return false;
            if (rest.StartsWith("gluerag ",
                                StringComparison.OrdinalIgnoreCase))
                return false;
            if (rest.StartsWith("gluetag ",
                                StringComparison.OrdinalIgnoreCase))
                return false;
            if (rest.StartsWith("glue ",
                                StringComparison.OrdinalIgnoreCase))
                return false;
            if (rest.StartsWith("cloak ",
                                StringComparison.OrdinalIgnoreCase))
                return false;
            if (rest.StartsWith("winner ", StringComparison.OrdinalIgnoreCase))
                return false;
            if (PvpGrab.HideChat(rest)) return false;
            return true;
        }
    }
    #endregion

    #region ShopPatch — block shops, NPCs and betting while queued
    /// <summary>
    /// Each prefix returns false to skip the game method, so every listed action is off while
    /// PvpSession.Queued is true.
    /// </summary>
    [HarmonyPatch]
    internal static class ShopPatch
    {
        [HarmonyPatch(typeof(ItemPurchasable), "Interact")]
        [HarmonyPrefix]
        static bool BlockItemShop()
        {
            // Harmony prefixes return false to skip the original method; every blocker here lets
            // the call through only when not queued, except that the boat blocker also lets it
            // through during a boat round.
            return !PvpSession.Queued;
        }

        [HarmonyPatch(typeof(BulletPurchasable), "Interact")]
        [HarmonyPrefix]
        static bool BlockBulletShop()
        {
            return !PvpSession.Queued;
        }

        [HarmonyPatch(typeof(AttachmentPurchasable), "Interact")]
        [HarmonyPrefix]
        static bool BlockAttachmentShop()
        {
            return !PvpSession.Queued;
        }

        /// <summary>
        /// The buy RPC handler is gated as well as the three shop interactables above.
        /// </summary>
        [HarmonyPatch(typeof(Server), "RpcLogic___BuyItem___4197152275")]
        [HarmonyPrefix]
        static bool BlockBuy()
        {
            return !PvpSession.Queued;
        }

        [HarmonyPatch(typeof(BoatInteractable), "Interact")]
        [HarmonyPrefix]
        static bool BlockBoatDrive()
        {
            // When not queued, boats work as usual. While queued, driving is allowed only while
            // PvpBoats.IsRound is true.
            if (!PvpSession.Queued) return true;
            return PvpBoats.IsRound;
        }

        // NPCs, quests and bet / slot machines are off while queued.
        [HarmonyPatch(typeof(NPCInteractable), "Interact")]
        [HarmonyPrefix]
        static bool BlockNpcTalk()
        {
            return !PvpSession.Queued;
        }

        [HarmonyPatch(typeof(NPC), "OnInteract")]
        [HarmonyPrefix]
        static bool BlockNpcOnInteract()
        {
            return !PvpSession.Queued;
        }

        [HarmonyPatch(typeof(QuestInteractable), "Interact")]
        [HarmonyPrefix]
        static bool BlockNpcQuest()
        {
            return !PvpSession.Queued;
        }

        [HarmonyPatch(typeof(BetButton), "Interact")]
        [HarmonyPrefix]
        static bool BlockBetButton()
        {
            return !PvpSession.Queued;
        }

        [HarmonyPatch(typeof(SlotMachineManager), "RollRandom")]
        [HarmonyPrefix]
        static bool BlockSlotRoll()
        {
            // Skipping RollRandom stops the slot machine from producing a result while queued.
            return !PvpSession.Queued;
        }

        /// <summary>Block the bet RPC while queued.</summary>
        [HarmonyPatch(typeof(Server), "RpcLogic___PlaceBet___1246646286")]
        [HarmonyPrefix]
        static bool BlockPlaceBet()
        {
            // The bet RPC handler is gated as well as the bet button above.
            return !PvpSession.Queued;
        }

        /// <summary>Block NPC dialogue while queued.</summary>
        [HarmonyPatch(typeof(Server), "RpcLogic___ClientSpokeToNpc___1246646286")]
        [HarmonyPrefix]
        static bool BlockSpokeToNpc()
        {
            return !PvpSession.Queued;
        }

        /// <summary>Block taking items from NPCs while queued.</summary>
        [HarmonyPatch(typeof(Server), "RpcLogic___TakeItemFromNpc___1382779195")]
        [HarmonyPrefix]
        static bool BlockTakeFromNpc()
        {
            return !PvpSession.Queued;
        }
    }
    #endregion
}
