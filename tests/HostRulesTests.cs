// Host match rules: the HUD (and its OnGUI fallback), safe periods, blocked shops, survival and
// death rules, the hit hook and the weapon rain.
using Xunit;

namespace Tests
{
    public class HostRulesTests
    {

        [Fact]
        public void HudShowsTheLobbyThenTheScoreboardCountdownAndBanners()
        {
            // The tree command dumps the HUD canvas hierarchy after Bob's lethal hit has given him
            // round 1.
            string shown = Host.Run(Host.TwoPlayers + "; show; key F8; run 2.6; show; run 6.4; hit Bob Host 150; run 1; tree HowToFishPvpHud");
            string[] shows = shown.Split("> show");
            Assert.Contains("hud: PVP MODE | Waiting for players... host press F8 to start", shows[1]);
            // The HUD texts are joined with " | " in this output.
            Assert.Contains("hud: Bob | 0 | Host | 0 | 3 | 3", shows[2]);
            // \r is removed so the two-line expectation matches whatever line endings the output
            // uses.
            Assert.Contains("in scene DontDestroyOnLoad\nHowToFishPvpHud (Canvas, CanvasScaler) sorting order 4000", shown.Replace("\r", ""));
            Assert.Contains("Avatar (RawImage, LayoutElement) texture 4x4", shown);
            Assert.Contains("Name (TextMeshProUGUI, LayoutElement) \"Bob\"", shown);
            // The search for "Host" starts at the tree echo so earlier show output can't match.
            // Bob, who won round 1, must be listed before Host.
            Assert.True(shown.IndexOf("\"Bob\"") < shown.IndexOf("\"Host\"", shown.IndexOf("> tree")), "highest score first");
        }

        [Fact]
        public void WithoutAFontTheHudFallsBackToOnGuiLabels()
        {
            // The third argument runs without a font, so the HUD is expected only as OnGUI labels
            // ("gui:") and never as canvas text ("hud:").
            string shown = Host.Run(Host.TwoPlayers + "; show; key F8; run 2.6; show", 1, "--no-font");
            string[] shows = shown.Split("> show");
            Assert.Contains("gui: PVP MODE | Waiting for players... host press F8 to start", shows[1]);
            Assert.Contains("gui: PVP MODE | Bob  0   |   Host  0 | 3", shows[2]);
            Assert.DoesNotContain("hud:", shown);
        }

        [Fact]
        public void SafePeriodsBlockDamageUntilTheFight()
        {
            // The same 30 hit is tried in the lobby, during the countdown and in the fight. Only
            // the last lands, taking Host from 100 to 70.
            string shown = Host.Run(Host.TwoPlayers + "; hit Bob Host 30; show; key F8; run 2.6; hit Bob Host 30; show; run 6.4; hit Bob Host 30; show");
            string[] shows = shown.Split("> show");
            Assert.Contains("player Host at (296.60, 2.00, 5.00) hp 100", shows[1]);
            Assert.Contains("phase Countdown", shows[2]);
            Assert.Contains("player Host at (596.60, 2.00, 5.00) hp 100", shows[2]);
            Assert.Contains("phase Fighting", shows[3]);
            Assert.Contains("player Host at (596.60, 2.00, 5.00) hp 70", shows[3]);
        }

        [Fact]
        public void ShopsNpcsGamblingBoatsAndRadiosAreBlockedAndHidden()
        {
            // Each of the four blocked interactions must produce no held item, no NPC or casino
            // line and no radio. The tree of Island1 then shows the shop, NPC, casino and boat set
            // inactive.
            string shown = Host.Run(Host.TwoPlayers + "; interact Host ItemShop; interact Bob Fisherman; interact Bob BetButton; interact Host Wheel; show; tree Island1");
            Assert.DoesNotContain("holding", shown);
            Assert.DoesNotContain("[NPC]", shown);
            Assert.DoesNotContain("[Casino]", shown);
            Assert.DoesNotContain("Radio", shown);
            Assert.Contains("  ItemShop [inactive]", shown);
            Assert.Contains("  Fisherman [inactive]", shown);
            Assert.Contains("  Casino [inactive]", shown);
            Assert.Contains("  Boat [inactive]", shown);
        }

        [Fact]
        public void OnANormalServerShopsNpcsAndGamblingWork()
        {
            // A name without PvP creates an ordinary server, where the same interactions work: the
            // shop hands over a pistol and a radio is on the island.
            string shown = Host.Run("type ServerNameInput Plain; click CreateServerButton; run 1; interact Host Fisherman; interact Host BetButton; interact Host ItemShop; show");
            Assert.Contains("[NPC] The fisherman talks to Host.", shown);
            Assert.Contains("[Casino] Host bets 10.", shown);
            Assert.Contains("holding Pistol(Clone)", shown);
            Assert.Contains("item: Radio(Clone)", shown);
        }

        [Fact]
        public void InPvpNoHungerNoDeathScreenNoGiveUpAndNoSlap()
        {
            // Thirty seconds in the PVP lobby leave food at 100. After Host dies, the R key and
            // Bob's pickup and swing neither revive him nor show the death screen, and Bob ends up
            // carrying the body.
            string shown = Host.Run(Host.ThreePlayers + "; run 30; show; key F8; run 8.2; hit Bob Host 150; key R; pickup Bob; swing Bob; run 1; show");
            string[] shows = shown.Split("> show");
            Assert.Contains("hp 100 food 100 (you)", shows[1]);
            // Host.Line narrows the check to Host's own player line, because other players' lines
            // may also contain "dead".
            Assert.Contains("hp 0 food 100 dead", Host.Line(shows[2], "player Host"));
            Assert.Contains("holding DeadPlayer Host", shows[2]);
            Assert.Contains("camera: death cam at", shows[2]);
            Assert.DoesNotContain("screen: you died", shows[2]);
        }

        [Fact]
        public void OnANormalServerHungerKillsAndGivingUpOrASlapRevives()
        {
            // On a plain server, food falls from 100 to 40 in 60 s, one point per second. The
            // following 65 s drain it to 0 and kill Host. After that, R, the pickup and the swing
            // bring him back at (0, 2, 5).
            string shown = Host.Run("type ServerNameInput Plain; click CreateServerButton; join Bob 76561190000000002; run 60; show; run 65; show; key R; pickup Host; swing Host; run 1; show");
            string[] shows = shown.Split("> show");
            Assert.Contains("player Host at (1.15, 2.00, 5.96) hp 100 food 40 (you)", shows[1]);
            Assert.Contains("hp 0 food 0 dead", Host.Line(shows[2], "player Host"));
            Assert.Contains("screen: you died", shows[2]);
            Assert.Contains("player Host at (0.00, 2.00, 5.00) hp 100", shows[3]);
            Assert.DoesNotContain("dead", shows[3]);
            Assert.DoesNotContain("screen: you died", shows[3]);
        }

        [Fact]
        public void ALethalHitPutsItsAttackerOnTheScoreboard()
        {
            // Dan joins after the fight has started. A 20 hit on Bob doesn't add him to the
            // scores, but his lethal 150 hit does, with a score of 0.
            string shown = Host.Run(Host.ThreePlayers + "; key F8; run 9; join Dan 76561190000000004; hit Dan Bob 20; show; hit Dan Bob 150; show", 1, "--no-font");
            string[] shows = shown.Split("> show");
            // Only the 40 characters after "scores:" are checked, which keeps the search inside
            // the scores line.
            Assert.DoesNotContain("Dan", shows[1].Substring(shows[1].IndexOf("scores:"), 40));
            Assert.Contains("scores: Bob 0, Cid 0, Host 0, Dan 0", shows[2]);
        }

        [Fact]
        public void WeaponsRainSlowlyFromGoAndAreWipedAfterTheRound()
        {
            // Seven seconds after F8 four drops are falling. Eight seconds later they have landed,
            // and F9 wipes them when the round ends.
            string shown = Host.Run(Host.TwoPlayers + "; key F8; run 7; show; run 8; show; key F9; run 1; show");
            string[] shows = shown.Split("> show");
            Assert.Contains("Combat drops: 4 [Pistol, Assault Rifle, Knife, Dynamite]", shown);
            // Each of the four drops falls at 3.34 m/s. The pistol's fall from above y 10 to 2.11,
            // about 8 m, takes under 2.5 s of the 8 s wait.
            Assert.Equal(4, System.Text.RegularExpressions.Regex.Matches(shows[1], "falling 3.34 m/s").Count);
            Assert.Contains("item: Pistol(Clone) at (592.68, 10.", shows[1]);
            Assert.Contains("item: Pistol(Clone) at (592.68, 2.11, 12.54), sight", shows[2]);
            Assert.DoesNotContain("item:", shows[3]);
        }
    }
}
