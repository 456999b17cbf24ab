// Joiner: this peer joins Hosty's lobby as a client. PVP is found from the lobby data or a chat
// line, the host's state is applied from lobby data and chat lines, and the arena is rebuilt
// locally from the map seed and the round.
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class JoinerTests
    {
        /// <summary>The map seed and plan a host started with --seed 1 rolls for 20 rounds.</summary>
        private const string Seed = "497337169";
        /// <summary>
        /// Both the seed and the plan must match the host's log exactly. The plan holds one entry
        /// per round, in round order.
        /// </summary>
        private const string Plan = "Map plan seed=497337169 None,OceanBridge,IceFallSteps,None,IceMoveFerry,IceMovers,IceFallRing,IceIsland,None,FallRing,IceFallLanes,Movers,MoveFerry,FallSteps,IceIsland,MoveCircle,FallGrid,None,FallLanes,IceFallGrid";

        /// <summary>
        /// Runs the script as a peer named Joe that has joined Hosty's lobby, and returns the
        /// output cut at each show.
        /// </summary>
        private static string[] Joiner(string script)
        {
            return Host.Run("joinlobby Hosty 76561190000000009; " + script, 1, "--name Joe").Split("> show");
        }

        /// <summary>
        /// Builds a command that sets the htf_st lobby field, with SEED replaced by the seed above.
        /// The tests read the fields as: running flag, phase (1 WaitingForPlayers, 2 Countdown, 3
        /// Fighting, 4 RoundOver), round, countdown, a fifth field, seed, flood, an eighth field,
        /// rounds, and length in seconds.
        /// </summary>
        private static string State(string fields)
        {
            return "lobby htf_st " + fields.Replace("SEED", Seed);
        }

        /// <summary>
        /// PVP can be found in either of two ways. Only the lobby flag logs the "Joiner PVP from
        /// Steam lobby data" line, so logged is 1 for it and 0 for the chat line.
        /// </summary>
        [Theory]
        [InlineData("lobby htf_pvp 1", 1)]
        [InlineData("chat Hosty: [PVP] waiting for players", 0)]
        public void PvpFoundBeforeConnectingSkipsTheJoinCinematic(string found, int logged)
        {
            string[] shows = Joiner(found + "; run 1; show; run 3; show");
            // All three slices are searched so that a log line anywhere in the run counts.
            Assert.Equal(logged, Regex.Matches(shows[0] + shows[1] + shows[2], "Joiner PVP from Steam lobby data").Count);
            Assert.Contains("session: queued", shows[1]);
            Assert.Contains("island: Island1", shows[1]);
            Assert.Contains("player Joe at (301.15, 2.00, 5.96) hp 100", shows[1]);
            Assert.Contains("boat: at the dock, (300.00, 0.50, 36.00)", shows[2]);
            foreach (string shown in new[] { shows[1], shows[2] })
            {
                Assert.DoesNotContain("cinematic:", shown);
                Assert.DoesNotContain("black screen:", shown);
                Assert.DoesNotContain("tips:", shown);
                Assert.DoesNotContain("tip box:", shown);
            }
        }

        [Fact]
        public void ALobbyWithoutThePvpFlagStaysANormalGame()
        {
            // The htf_st snapshot says a match is running, but without the htf_pvp flag the joiner
            // ignores it. It stays Idle on Island0, and the normal join cinematic, tips and boat
            // all run.
            string[] shows = Joiner(State("1,2,1,3,0,SEED,0,0,20,90") + "; chat Hosty: hello; run 1; show; run 2.5; show");
            Assert.Contains("session: not queued, match stopped, phase Idle, round 0/20", shows[1]);
            Assert.Contains("island: Island0", shows[1]);
            Assert.Contains("cinematic: crash playing", shows[1]);
            Assert.Contains("black screen: 1.00", shows[1]);
            Assert.Contains("boat: at the dock, (0.00, 0.50, 36.00)", shows[1]);
            Assert.DoesNotContain("cinematic:", shows[2]);
            Assert.DoesNotContain("black screen:", shows[2]);
            Assert.Contains("tips: Walk with WASD | Cast your rod with the left mouse button", shows[2]);
            Assert.Contains("tip box: Cast your rod with the left mouse button", shows[2]);
            Assert.Contains("boat: spawned at (0.00, 0.00, 40.00)", shows[2]);
            Assert.Contains("chat: Hosty: hello", shows[2]);
            Assert.DoesNotContain("hud:", shows[2]);
            Assert.DoesNotContain("Map plan", string.Concat(shows));
        }

        [Fact]
        public void TheJoinersHudWaitsForTheHostAndF8ChangesNothing()
        {
            // F8 on a joiner must not roll a map plan or start a round.
            string[] shows = Joiner("lobby htf_pvp 1; " + State("0,1,0,-1,0,0,0,0,20,90") + "; run 3; key F8; run 4; show");
            Assert.Contains("session: queued, match stopped, phase WaitingForPlayers, round 0/20", shows[1]);
            Assert.Contains("hud: PVP MODE | Waiting for host to start", shows[1]);
            Assert.DoesNotContain("Map plan", string.Concat(shows));
            Assert.DoesNotContain("PVP Round", string.Concat(shows));
        }

        [Fact]
        public void LobbyDataAndChatLinesTakeTheJoinerThroughARound()
        {
            // This walks one round with 5 rounds of 60 s, giving each step as a lobby snapshot
            // plus the host's chat lines. It ends with three snapshots in a row, of which only the
            // last, round 3's countdown, should stand.
            string[] shows = Joiner("lobby htf_pvp 1; " + State("0,1,0,-1,0,0,0,0,5,60") + "; lobby htf_sc Hosty=0;Joe=0; chat Hosty: [PVP] waiting for players; run 1; show"
                + "; " + State("1,2,1,3,0,SEED,0,0,5,60") + "; chat Hosty: [PVP] PVP Round 1/5; chat Hosty: [PVP] 3; show"
                + "; " + State("1,3,1,0,0,SEED,1,0,5,60") + "; chat Hosty: [PVP] GO; chat Hosty: [PVP] floodwarn; show"
                + "; " + State("1,4,1,-1,0,SEED,2,0,5,60") + "; lobby htf_sc Hosty=1;Joe=0; chat Hosty: [PVP] floodrise; chat Hosty: [PVP] Hosty wins round 1; show"
                + "; " + State("1,3,2,0,0,SEED,1,0,5,60") + "; " + State("1,4,2,-1,0,SEED,0,0,5,60") + "; " + State("1,2,3,3,0,SEED,0,0,5,60") + "; show");
            Assert.Contains("match stopped, phase WaitingForPlayers, round 0/5, length 60s, countdown -1", shows[1]);
            Assert.Contains("hud: PVP MODE | Waiting for host to start", shows[1]);
            // The "waiting for players" verb is applied but not shown in chat.
            Assert.DoesNotContain("chat:", shows[1]);
            Assert.Contains("match running, phase Countdown, round 1/5, length 60s, countdown 3, seed " + Seed, shows[2]);
            Assert.Contains("chat: Hosty: [PVP] PVP Round 1/5", shows[2]);
            Assert.Contains("phase Fighting, round 1/5, length 60s, countdown 0, seed " + Seed + ", flood 1", shows[3]);
            Assert.Contains("| \"WATER WILL RISE\"", shows[3]);
            Assert.Contains("phase RoundOver, round 1/5, length 60s, countdown -1, seed " + Seed + ", flood 2", shows[4]);
            Assert.Contains("scores: Hosty 1, Joe 0", shows[4]);
            Assert.Contains("chat: Hosty: [PVP] Hosty wins round 1", shows[4]);
            // Of the six chat lines so far, only the round line and the win line are shown. The
            // countdown, GO and flood verbs stay hidden.
            Assert.Equal(2, Regex.Matches(shows[4], "chat: ").Count);
            Assert.Contains("phase Countdown, round 3/5, length 60s, countdown 3", shows[5]);
            Assert.Contains("| 3 | 3", shows[5]);
            // The flood banner from round 1 must be cleared when round 3 begins.
            Assert.DoesNotContain("WATER WILL RISE", shows[5]);
        }

        [Fact]
        public void ChatVerbsApplyAndOnlyRoundAndWinLinesShow()
        {
            // With no lobby data at all, the chat verbs alone must drive the state: round,
            // countdown, win, match winner, new match, and the weapon and glue verbs.
            string[] shows = Joiner("chat Hosty: [PVP] waiting for players; run 3; chat Hosty: hello"
                + "; chat Hosty: [PVP] PVP Round 5/5 (Docks); chat Hosty: [PVP] 2; show; chat Hosty: [PVP] GO; chat Hosty: [PVP] Joe wins round 5"
                + "; chat Hosty: [PVP] winner 76561190000000009 Hosty; run 1; show; chat Hosty: [PVP] newmatch"
                + "; chat Hosty: [PVP] cloak 76561190000000009 1; chat Hosty: [PVP] boomgun 7; chat Hosty: [PVP] spikegun 8"
                + "; chat Hosty: [PVP] knifegun 9; chat Hosty: [PVP] gluegun 10; chat Hosty: [PVP] gluetag 76561190000000002"
                + "; chat Hosty: [PVP] glue 1 2 3 76561190000000009; chat Hosty: [PVP] gluerag 76561190000000002 1; chat Hosty: [PVP] gluereset; run 1; show");
            // The round line sets round 5, but its "/5" total is not applied; the rounds stay at
            // the default of 20. The "[PVP] 2" line sets the countdown.
            Assert.Contains("match running, phase Countdown, round 5/20, length 90s, countdown 2", shows[1]);
            Assert.Contains("phase MatchOver", shows[2]);
            Assert.Contains("| \"WINNER Hosty\"", shows[2]);
            Assert.Contains("scores: Joe 1, Hosty 0", shows[2]);
            AssertCameraOn("Hosty", shows[2]);
            Assert.Contains("match running, phase WaitingForPlayers, round 0/20", shows[3]);
            Assert.Contains("scores: Joe 0, Hosty 0", shows[3]);
            Assert.DoesNotContain("camera:", shows[3]);
            // The three shown chat lines must come in this order and be followed by a line that
            // doesn't start with 'c'. This proves that none of the later verbs (winner, newmatch,
            // cloak, the guns or glue) reached the visible chat.
            Assert.Matches("chat: Hosty: hello\nchat: Hosty: \\[PVP\\] PVP Round 5/5 \\(Docks\\)\nchat: Hosty: \\[PVP\\] Joe wins round 5\n[^c]", shows[3].Replace("\r", ""));
        }

        /// <summary>The death cam looks at that player.</summary>
        private static void AssertCameraOn(string name, string shown)
        {
            // Takes the player position and the death cam's position and look direction from the
            // show output. The cosine between the look direction and the camera-to-player vector
            // must exceed 0.9, which is within about 25.8 degrees.
            Match p = Regex.Match(shown, "player " + name + " at \\(([-\\d.]+), ([-\\d.]+), ([-\\d.]+)\\)");
            Match c = Regex.Match(shown, "camera: death cam at \\(([-\\d.]+), ([-\\d.]+), ([-\\d.]+)\\) looking \\(([-\\d.]+), ([-\\d.]+), ([-\\d.]+)\\)");
            Assert.True(p.Success && c.Success, shown);
            double[] v = new double[9];
            // InvariantCulture parses the '.' decimals the same way under any locale.
            for (int i = 0; i < 3; i++) v[i] = double.Parse(p.Groups[i + 1].Value, CultureInfo.InvariantCulture);
            for (int i = 0; i < 6; i++) v[i + 3] = double.Parse(c.Groups[i + 1].Value, CultureInfo.InvariantCulture);
            double dx = v[0] - v[3], dy = v[1] - v[4], dz = v[2] - v[5];
            // Only the camera-to-player distance is divided out, so the printed look direction is
            // taken as unit length.
            double cos = (dx * v[6] + dy * v[7] + dz * v[8]) / Math.Sqrt(dx * dx + dy * dy + dz * dz);
            Assert.True(cos > 0.9, "camera not on " + name + ": " + c.Value);
        }

        [Fact]
        public void ShortSnapshotsUnknownPhasesAndOddScoreEntriesAreHandled()
        {
            // A three-field snapshot is ignored and the state stays stopped at round 0. A
            // four-field one is applied: it sets running, round 4 and countdown 2, and the unknown
            // phase 9 leaves WaitingForPlayers. Among the score entries, "a=b=3" becomes a=b with
            // 3, while "=5" (empty name) and "c=x" (not a number) are dropped. Zero rounds and
            // length keep 20 and 90.
            string[] shows = Joiner("lobby htf_pvp 1; run 1; " + State("1,3,7") + "; show; " + State("1,9,4,2")
                + "; lobby htf_sc a=b=3;=5;c=x;Joe=2; show; " + State("1,3,4,0,0,0,0,0,0,0") + "; show; " + State("1,3,4,0,0,0,0,0,5,60") + "; show");
            Assert.Contains("match stopped, phase WaitingForPlayers, round 0/20, length 90s, countdown -1", shows[1]);
            Assert.Contains("match running, phase WaitingForPlayers, round 4/20, length 90s, countdown 2", shows[2]);
            Assert.Contains("scores: Joe 2, Hosty 0, a=b 3\n", shows[2].Replace("\r", ""));
            Assert.Contains("phase Fighting, round 4/20, length 90s, countdown 0", shows[3]);
            Assert.Contains("phase Fighting, round 4/5, length 60s, countdown 0", shows[4]);
        }

        [Fact]
        public void TheArenaIsRebuiltFromTheSeedAndRound()
        {
            // With the seed-1 plan, round 2 is OceanBridge and round 3 is IceFallSteps, which has
            // 13 pads at height 26. Stopping removes the arena and shows the ground again. Round 8
            // (IceIsland) builds the snow arena. A new match clears it.
            string[] shows = Joiner("lobby htf_pvp 1; run 1; " + State("1,2,2,3,0,SEED,0,0,20,90") + "; run 0.5; show; "
                + State("1,2,3,3,0,SEED,0,0,20,90") + "; run 0.5; show; look Ground; " + State("0,1,0,-1,0,SEED,0,0,20,90") + "; run 0.5; show; look Ground; "
                + State("1,2,8,3,0,SEED,0,0,20,90") + "; run 3; show; "
                + State("1,1,0,-1,0,SEED,0,0,20,90") + "; chat Hosty: [PVP] newmatch; run 1; show");
            // The plan is rolled once for the seed and not again for later rounds or the new
            // match.
            Assert.Single(Regex.Matches(string.Concat(shows), Regex.Escape(Plan)));
            Assert.Contains("Arena OceanBridge at (300.00, 0.00, 85.00)", shows[0]);
            Assert.Contains("arena: HowToFishPvpArena at (300.00, 0.00, 85.00), 0 pads, 4 spawns", shows[1]);
            Assert.Contains("arena: HowToFishPvpArena at (300.00, 26.00, 85.00), 13 pads, 4 spawns", shows[2]);
            Assert.Single(Regex.Matches(shows[2], "HowToFishPvpArena"));
            Assert.Contains("Ground: renderer off", shows[2]);
            Assert.DoesNotContain("arena:", shows[3]);
            Assert.Contains("Ground: renderer on", shows[3]);
            // The round-8 snapshot and its build log come after the show that opens shows[3], so
            // its "Snow Island" line lands in that slice.
            Assert.Contains("Snow Island on island=1", shows[3]);
            Assert.DoesNotContain("HowToFishPvpArena", shows[4]);
            Assert.Contains("arena: HowToFishPvpSnow", shows[4]);
            Assert.DoesNotContain("arena:", shows[5]);

            // Whatever the last arena left under FindOpenWater's rays, the joiner builds each sky
            // round where the host did.
            string host = Host.Run("run 1; click HowToFishPvpModeButton; run 3; join Quill 76561190000000002; join Marek 76561190000000003; key F8; run 9"
                + "; key F9; run 9; key F9; run 9; key F9; run 9; key F9; run 10.5; key F9; run 9", 31);
            string seed = Regex.Match(host, "Map plan seed=(\\d+)").Groups[1].Value;
            string joiner = Joiner("lobby htf_pvp 1; run 1" + string.Concat(new[] { 4, 5, 6 }.Select(r => "; lobby htf_st 1,2," + r + ",3,0," + seed
                + ",0,0,20,90; run 3; lobby htf_st 1,3," + r + ",0,0," + seed + ",0,0,20,90; run 10")))[0];
            Assert.Equal(Arenas(host).Skip(1), Arenas(joiner));
        }

        private static string[] Arenas(string output)
        {
            // '.' doesn't cross line breaks, so each match is one "Arena <name> ... at (...)" log
            // line, running to its last ')'.
            return Regex.Matches(output, "Arena \\w+.* at \\(.*\\)").Select(m => m.Value).ToArray();
        }
    }
}
