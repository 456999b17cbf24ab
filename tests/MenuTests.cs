// Menu and settings: the PVP MODE button beside Create, the PVP server it creates, a save named for
// PVP, and the Rounds and Round Length rows in the server settings.
using Xunit;

namespace Tests
{
    public class MenuTests
    {
        /// <summary>
        /// Opens the pause menu's server settings and waits one second so the rows exist.
        /// </summary>
        private const string OpenSettings = "key Escape; click ServerSettingsButton; run 1";

        [Fact]
        public void PvpModeButtonSitsBesideCreate()
        {
            // The tree is taken at 0.1 s and again after another second, so the layout is checked
            // both at first and after later frames.
            string tree = Host.Run("run 0.1; tree Buttons; run 1; tree Buttons");
            Assert.Contains("  CreateServerButton (Button, Image)", tree);
            Assert.Contains("    Text (TextMeshProUGUI) \"Create\"", tree);
            Assert.Contains("  HowToFishPvpModeButton (Button, Image, LayoutElement, PvpHostButtons, PvpButtonLabel)", tree);
            Assert.Contains("    Text (TextMeshProUGUI) \"PVP MODE\"", tree);
            // Create steps down and PVP MODE sits above it, and each frame puts them back there.
            string[] frames = tree.Split("> tree Buttons");
            foreach (string frame in new[] { frames[1], frames[2] })
            {
                Assert.Contains("CreateServerButton (Button, Image) at (0.00, 0.00, 0.00) anchored (0.00, -24.00)", frame);
                // PVP MODE sits 110 units above Create, at anchored y 86 against -24.
                Assert.Contains("PvpButtonLabel) at (0.00, 0.00, 0.00) anchored (0.00, 86.00)", frame);
            }
        }

        [Fact]
        public void PvpModeButtonCreatesThePrivatePvpServer()
        {
            // The PVP button's server is private and queued, and waits for players on Island1. Its
            // htf_st carries the defaults of 20 rounds and 90 s, with countdown -1.
            string shown = Host.Run(Host.PvpServer + "; show");
            Assert.Contains("session: queued, match stopped, phase WaitingForPlayers", shown);
            Assert.Contains("save: \"PVP Arena\" island 1 max 255", shown);
            Assert.Contains("island: Island1 (scene build index 2)", shown);
            Assert.Contains("lobby: private, 1 members, htf_pvp=1, htf_st=0,1,0,-1,0,0,0,0,20,90", shown);
            Assert.Contains("player Host at (300.", shown);
        }

        [Fact]
        public void ASaveNamedForPvpTurnsTheModeOn()
        {
            // A save name containing "PvP" turns the mode on just as the button does, with island
            // 1 and max 255.
            string shown = Host.Run("type ServerNameInput Friday PvP night; click CreateServerButton; run 2; show");
            Assert.Contains("session: queued", shown);
            Assert.Contains("save: \"Friday PvP night\" island 1 max 255", shown);
        }

        [Fact]
        public void AnyOtherSaveNameLeavesTheGameAsItWas()
        {
            // Any other name gives island 0, a public lobby without the htf keys, and a working
            // item shop.
            string shown = Host.Run("type ServerNameInput Friday night; click CreateServerButton; run 2; interact Host ItemShop; show");
            Assert.Contains("session: not queued", shown);
            Assert.Contains("save: \"Friday night\" island 0 max 0", shown);
            Assert.Contains("lobby: public, 1 members\n", shown.Replace("\r", ""));
            Assert.Contains("holding Pistol(Clone) (you)", shown);
        }

        [Fact]
        public void RoundsAndRoundLengthRowsStepWithWrapAround()
        {
            // Four Prev clicks take Rounds from 20 through 15, 10 and 5, then wrap to 100. Three
            // Next clicks take Round Length past 150 and wrap to 45. The show and htf_st then
            // carry 100 and 45.
            string shown = Host.Run(Host.PvpServer + "; " + OpenSettings + "; tree Rows"
                + "; click PvpRoundsRow/DifficultyPrev; click PvpRoundsRow/DifficultyPrev; click PvpRoundsRow/DifficultyPrev; click PvpRoundsRow/DifficultyPrev"
                + "; click PvpLengthRow/DifficultyNext; click PvpLengthRow/DifficultyNext; click PvpLengthRow/DifficultyNext; run 2; show"
                + "; key F7; key Escape; run 1; tree Rows");
            // While the PVP rows are shown, the game's own difficulty, multiplayer and
            // friendly-fire rows are set inactive.
            Assert.Contains("\n  DifficultyRow [inactive]", shown.Replace("\r", ""));
            Assert.Contains("\n  MultiplayerModeRow [inactive]", shown.Replace("\r", ""));
            Assert.Contains("\n  FriendlyFireRow [inactive]", shown.Replace("\r", ""));
            Assert.Contains("    DifficultyText (TextMeshProUGUI) \"Rounds\"", shown);
            Assert.Contains("    DifficultyText (TextMeshProUGUI) \"Round Length\"", shown);
            Assert.Contains("Rounds set to 15", shown);
            Assert.Contains("Rounds set to 5", shown);
            Assert.Contains("Rounds set to 100", shown);
            Assert.Contains("Round length set to 150", shown);
            Assert.Contains("Round length set to 45", shown);
            Assert.Contains("round 0/100, length 45s", shown);
            Assert.Contains("htf_st=0,1,0,-1,0,0,0,0,100,45", shown);
            Assert.Contains("Settings dump (F7)", shown);
            // After F7 and Escape, the tree is taken again: the game's rows are back and the PVP
            // rows are hidden.
            string closed = shown.Substring(shown.LastIndexOf("> tree Rows"));
            Assert.Contains("\n  DifficultyRow at", closed.Replace("\r", ""));
            Assert.Contains("\n  PvpRoundsRow [inactive]", closed.Replace("\r", ""));
        }

        [Fact]
        public void SettingsArrowsChangeNothingWhileAMatchRuns()
        {
            // Once F8 has started a match, both arrows must leave Rounds and Round Length as they
            // were.
            string shown = Host.Run(Host.PvpServer + "; join Bob 76561190000000002; key F8; run 1; " + OpenSettings
                + "; click PvpRoundsRow/DifficultyNext; click PvpLengthRow/DifficultyNext; run 1; show");
            Assert.Contains("match running", shown);
            Assert.DoesNotContain("Rounds set to", shown);
            Assert.Contains("/20, length 90s", shown);
        }
    }
}
