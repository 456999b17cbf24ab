// Host match: the waiting lobby, F8, a round's countdown and fight, round end and scoring, and the
// end of a match with its winner.
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class HostMatchTests
    {

        /// <summary>
        /// Counts literal, non-overlapping occurrences of part in text. Regex.Escape stops
        /// brackets, slashes and parentheses in parts such as "[HowToFishPvp] PVP Round 1/20" from
        /// being read as pattern syntax.
        /// </summary>
        private static int Count(string text, string part)
        {
            return Regex.Matches(text, Regex.Escape(part)).Count;
        }

        [Fact]
        public void WaitingLobbyGathersPlayersRoundTheIslandSpawn()
        {
            // Three players wait in the lobby. The asserted spots sit about 4.05 units from (300,
            // 5) at 120 degrees apart. For example, Host is at dx -3.51, dz +2.03, giving
            // sqrt(12.32 + 4.12) ≈ 4.05, and Cid is at dz -4.05.
            string shown = Host.Run("click HowToFishPvpModeButton; join Bob 76561190000000002; join Cid 76561190000000003; run 5; show");
            Assert.Contains("Forest lobby at (300.00, 2.05, 5.00)", shown);
            Assert.Contains("phase WaitingForPlayers", shown);
            Assert.Contains("player Host at (296.49, 2.00, 7.03)", shown);
            Assert.Contains("player Bob at (303.51, 2.00, 7.03)", shown);
            Assert.Contains("player Cid at (300.00, 2.00, 0.95)", shown);
            // While the lobby waits, nothing reaches the visible chat.
            Assert.DoesNotContain("chat:", shown);
        }

        [Fact]
        public void F8StartsOneMatchOnTheHost()
        {
            // The second F8 comes while the first match is running. It must not roll a second map
            // plan or announce round 1 again, so both lines are counted exactly once.
            string shown = Host.Run(Host.TwoPlayers + "; key F8; run 3; key F8; run 3; show");
            Assert.Equal(1, Count(shown, "Map plan seed="));
            Assert.Equal(1, Count(shown, "[HowToFishPvp] PVP Round 1/20"));
            Assert.Contains("session: queued, match running", shown);
        }

        [Fact]
        public void ARoundCountsDownFrozenThenFights()
        {
            // Bob is told to move during the countdown, yet he stays at 603.40. Once the fight has
            // started, the same one-second move takes him to 598.44, which is 4.96 units toward
            // the centre.
            string shown = Host.Run(Host.TwoPlayers + "; pickup Host; key F8; run 2.6; show; move Bob 0 1; run 1; show; move Bob 0 0; run 3; move Bob 0 1; run 1; show");
            // Index 0 holds everything before the first "> show", so shows[1] is the first
            // snapshot. Each slice also keeps the log lines of the commands that follow that show.
            string[] shows = shown.Split("> show");
            Assert.Contains("phase Countdown, round 1/20, length 90s, countdown 3", shows[1]);
            Assert.Contains("player Host at (596.60, 2.00, 5.00) hp 100 food 100 (you)", shows[1]);
            Assert.Contains("player Bob at (603.40, 2.00, 5.00) hp 100", shows[2]);
            Assert.Contains("phase Countdown, round 1/20, length 90s, countdown 2", shows[2]);
            Assert.Contains("phase Fighting", shows[3]);
            Assert.Contains("player Bob at (598.44, 2.00, 5.00)", shows[3]);
            // The pickup before F8 must leave nothing in hand by the time of the countdown.
            Assert.DoesNotContain("holding", shows[1]);
            // The search starts at the F8 echo, so only output after the match starts is checked
            // for a radio.
            Assert.DoesNotContain("Radio", shown.Substring(shown.IndexOf("> key F8")));
        }

        [Fact]
        public void TheLastOneAliveWinsTheRoundAndTheDeadComeBack()
        {
            // Nine seconds after F8 the round is fighting. A 150 hit exceeds the 100 hp, so Bob
            // dies.
            string shown = Host.Run(Host.TwoPlayers + "; key F8; run 9; hit Host Bob 150; show; run 1; show");
            string[] shows = shown.Split("> show");
            Assert.Contains("player Bob at", shows[1]);
            Assert.Contains("hp 0 food 100 dead", shows[1]);
            Assert.Contains("Host wins round 1", shown);
            // The scores travel as lobby data, written as name=score pairs joined by ';'.
            Assert.Contains("htf_sc=Host=1;Bob=0", shows[2]);
            Assert.Contains("chat: Host: [PVP] Host wins round 1", shows[2]);
            Assert.Contains("PVP Round 2/20 (Docks)", shows[2]);
            // One second later the next round has started and the dead player is alive again.
            Assert.DoesNotContain("dead", shows[2]);
        }

        [Fact]
        public void F9OrTheTimeCapEndsARoundForTheHealthiest()
        {
            // Bob's 30-point hit leaves Host at 70 hp, so F9 gives round 1 to Bob as the healthier
            // player. Round 2 then runs out its full length within the 160 s with both players at
            // full health, and it ends with no winner.
            string shown = Host.Run(Host.TwoPlayers + "; key F8; run 9; hit Bob Host 30; key F9; run 1; show; run 160; show");
            Assert.Contains("Bob wins round 1", shown);
            Assert.Contains("Round 2 — no winner", shown);
        }

        [Fact]
        public void AMatchEndsWithItsWinnerThenANewMatchBegins()
        {
            // Three Prev clicks take Rounds from 20 to 15, 10 and then 5, so the match ends after
            // round 5. The expected 3 to 2 score shows that each of the five rounds named a
            // winner.
            string shown = Host.Run(Host.TwoPlayers + "; key Escape; click ServerSettingsButton; run 1"
                + "; click PvpRoundsRow/DifficultyPrev; click PvpRoundsRow/DifficultyPrev; click PvpRoundsRow/DifficultyPrev; key Escape; key F8"
                + "; run 10; hit Host Bob 150; run 10; hit Bob Host 150; run 10; hit Host Bob 150; run 10; key F9; run 10; hit Host Bob 150; run 1; show; run 8; show; run 2");
            string[] shows = shown.Split("> show");
            Assert.Contains("Host wins round 5", shown);
            Assert.Contains("winner 76561190000000001 Host", shown);
            Assert.Contains("phase MatchOver", shows[1]);
            Assert.Contains("\"WINNER Host\"", shows[1]);
            Assert.Contains("scores: Host 3, Bob 2", shows[1]);
            Assert.Contains("camera: death cam at (315.00, 30.49, 90.33)", shows[1]);
            // Eight seconds after MatchOver a new match has begun: scores are reset, the death cam
            // is gone, and a second map plan is rolled.
            Assert.Contains("scores: Host 0, Bob 0", shows[2]);
            Assert.DoesNotContain("camera:", shows[2]);
            Assert.Equal(2, Count(shown, "Map plan seed="));
        }
    }
}
