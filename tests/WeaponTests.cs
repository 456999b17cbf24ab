// Weapons: the boom pistol, spike rifle, cloak knife, rope pistol and grab, each reaching a player
// through the host's weapon rain (a seed where it drops in round 1), on the host and, for a joiner's
// part, through member data and chat lines.
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class WeaponTests
    {
        private const string Bob = "76561190000000002";
        /// <summary>
        /// F8 and then 12 seconds, which puts the round well into its fight.
        /// </summary>
        private const string Fight = "; key F8; run 12";

        /// <summary>
        /// \r is removed before splitting so the "\n" expectations hold.
        /// </summary>
        private static string[] Shows(string output)
        {
            return output.Replace("\r", "").Split("> show");
        }

        /// <summary>Joe joins Hosty's PVP lobby; Joe's Steam id is Bob's.</summary>
        private static string[] Joiner(string script)
        {
            // Joe sees the PVP flag and waits four seconds before the script runs.
            return Shows(Host.Run("joinlobby Hosty 76561190000000009; lobby htf_pvp 1; run 4; " + script, 1, "--name Joe"));
        }

        private static int Count(string text, string part)
        {
            return Regex.Matches(text, Regex.Escape(part)).Count;
        }

        [Fact]
        public void BoomPistolShotsExplodeForTheShooterAndAJoinersShotIsHeardOnce()
        {
            // The seed gives the Host a pistol, in round 1, that carries PvpBoomMark. Host's shot
            // explodes at Bob. Bob's own report through htf_b member data explodes at Host,
            // costing 60 hp, from 100 to 40.
            string[] s = Shows(Host.Run(Host.TwoPlayers + Fight + "; show; pickup Host; aim Host 903.4 3 5; shoot Host; show"
                + "; run 1; member " + Bob + " htf_b 896.60 2.50 5.00 1; run 2; show", 53));
            Assert.Contains("item: Pistol(Clone) at (900.70, 2.13, 8.81), skin Ruby, sight Red Dot Sight, PvpBoomMark\n", s[1]);
            // The \d+ allows any id after boomgun.
            Assert.Matches(@"sent: \[PVP\] boomgun \d+\nsent: \[PVP\] mythic\n", s[1]);
            Assert.Contains("explosion: at (903.05, 3.03, 5.00) radius 5.0 by Host, hurt Bob 60\n", s[2]);
            Assert.StartsWith("player Bob at (903.40, 2.00, 5.00) hp 20 ", Host.Line(s[2], "player Bob"));
            Assert.Contains("explosion: at (896.60, 2.50, 5.00) radius 5.0 by Bob, hurt Host 60\n", s[3]);
            // Bob's report is the only source of an explosion credited to Bob.
            Assert.Equal(1, Count(s[3], "by Bob"));
            Assert.StartsWith("player Host at (896.60, 2.00, 5.00) hp 40 ", Host.Line(s[3], "player Host"));

            // Bob's own shot on the host: only his report explodes, not the host's copy of his bullet.
            string[] b = Shows(Host.Run(Host.TwoPlayers + Fight + "; pickup Bob; pickup Bob; pickup Bob; aim Bob 896.6 3 5; shoot Bob; run 1"
                + "; member " + Bob + " htf_b 896.60 2.50 5.00 1; run 2; show", 53));
            // When Bob shoots on the host, only his htf_b report makes an explosion, so exactly
            // one is credited to him.
            Assert.Equal(1, Count(b[1], "by Bob"));
        }

        [Fact]
        public void SpikeRifleShotsLaunchUrchinsAtTheNearestOtherPlayerEightAtMostFor22Seconds()
        {
            // Host shoots once, and Bob's htf_f report fires an urchin at Cid. Eight more shots
            // 0.15 s apart leave exactly eight urchins, all aimed at Bob. Twenty-two seconds later
            // none are left.
            string script = Host.ThreePlayers + Fight + "; pickup Host; aim Host 605 2 9; shoot Host; member " + Bob + " htf_f 598.00 2.00 -1.00 1; show";
            for (int i = 0; i < 8; i++) script += "; run 0.15; shoot Host";
            string[] s = Shows(Host.Run(script + "; show; run 22; show", 73));
            Assert.Contains("holding Assault Rifle(Clone), skin Diamond, sight Red Dot Sight, PvpSpikeMark (you)", s[1]);
            Assert.Matches(@"sent: \[PVP\] spikegun \d+\n", s[1]);
            Assert.Contains("item: Sea Urchin(Clone) at (604.89, 2.49, 8.85), target Bob\n", s[1]);
            Assert.Contains("item: Sea Urchin(Clone) at (598.00, 2.45, -1.00), target Cid\n", s[1]);
            Assert.Equal(8, Count(s[2], "item: Sea Urchin(Clone)"));
            Assert.Equal(8, Count(s[2], "target Bob"));
            Assert.StartsWith("player Bob at (603.51, 2.00, 7.03) hp 30 ", Host.Line(s[2], "player Bob"));
            Assert.Equal(0, Count(s[3], "Sea Urchin"));

            // Bob's shot on the host: one urchin, from his own report.
            string[] b = Shows(Host.Run(Host.ThreePlayers + Fight + "; pickup Bob; pickup Bob; pickup Bob; aim Bob 596.49 3 7.03; shoot Bob; run 0.5"
                + "; member " + Bob + " htf_f 596.49 2.00 7.03 1; run 0.5; show", 73));
            // The host's copy of Bob's bullet launches nothing; his htf_f report launches the one
            // urchin.
            Assert.Equal(1, Count(b[1], "item: Sea Urchin(Clone)"));
        }

        [Fact]
        public void CloakKnifeHidesItsHolderFromEveryOtherClientUntilASwing()
        {
            // Host picks up the cloak knife and Bob the dynamite. Bob's htf_c 1 hides all 8 of his
            // renderers and his name tag, and the host relays it as a cloak line. Host's swing
            // ends his own cloak. Bob's htf_c 0 shows him again.
            string[] s = Shows(Host.Run(Host.ThreePlayers + Fight + "; pickup Host; pickup Bob; run 1; show; member " + Bob + " htf_c 1; show"
                + "; swing Host; run 1; show; member " + Bob + " htf_c 0; show", 147));
            Assert.Contains("holding Knife(Clone), skin Galaxy, PvpCloakMark (you)", s[1]);
            Assert.Contains("sent: [PVP] cloak 76561190000000001 1", s[1]);
            Assert.Contains("member Host: htf_c=1\n", s[1]);
            Assert.EndsWith("holding Dynamite(Clone), hidden 8/8 renderers and name tag", Host.Line(s[2], "player Bob"));
            Assert.Contains("sent: [PVP] cloak " + Bob + " 1\n", s[2]);
            Assert.Contains("sent: [PVP] cloak 76561190000000001 0", s[3]);
            Assert.Contains("member Host: htf_c=0\n", s[3]);
            Assert.EndsWith("hp 100 food 100 holding Dynamite(Clone)", Host.Line(s[4], "player Bob"));

            // On a joiner, Hosty is hidden by the member data and the chat line. Member data of 0
            // alone is enough to show him again.
            string[] j = Joiner("member 76561190000000009 htf_c 1; chat Hosty: [PVP] cloak 76561190000000009 1; show; member 76561190000000009 htf_c 0; show");
            Assert.EndsWith(", hidden 5/5 renderers and name tag", Host.Line(j[1], "player Hosty"));
            Assert.DoesNotContain("hidden", Host.Line(j[2], "player Hosty"));
        }

        [Fact]
        public void RopePistolTagsThenRopesAndTheRopedJoinerHangsUntilTheWipe()
        {
            // The first shot only tags Bob. The second, at Cid's spot, ropes both tagged players
            // to that point: a gluerag for each, then one glue line, with a 14-point rope per
            // player. Killing Bob drops his rope.
            string[] s = Shows(Host.Run(Host.ThreePlayers + Fight + "; pickup Host; aim Host 903.51 3 7.03; shoot Host; show"
                + "; run 1; aim Host 900 3 0.95; shoot Host; run 1; show; hit Host Bob 150; show", 67));
            Assert.Contains("holding Pistol(Clone), skin Yellow, sight Red Dot Sight, PvpGlueMark (you)", s[1]);
            Assert.Contains("sent: [PVP] gluetag " + Bob + "\n", s[1]);
            Assert.DoesNotContain("rope:", s[1]);
            Assert.Contains("sent: [PVP] gluerag " + Bob + " 1\nsent: [PVP] gluerag 76561190000000003 1\n"
                + "sent: [PVP] glue 900.00 2.85 0.95 " + Bob + " 2.95 76561190000000003\n", s[2]);
            Assert.Contains("rope: (900.00, 2.85, 0.95) to (903.51, 2.85, 7.03), 14 points", s[2]);
            Assert.Contains("rope dropped for real death steam=" + Bob, s[2]);
            Assert.DoesNotContain("rope:", s[3]);

            // Cid's shot at Bob on the host tags Bob from Cid's own report only.
            string[] c = Shows(Host.Run(Host.ThreePlayers + Fight + "; pickup Cid; pickup Cid; pickup Cid; aim Cid 903.51 3 7.03; shoot Cid; run 1; show"
                + "; member 76561190000000003 htf_u 903.51 2.85 7.03 1; run 1; show", 67));
            Assert.DoesNotContain("gluetag", c[1]);
            Assert.Contains("sent: [PVP] gluetag " + Bob + "\n", c[2]);

            // Joe is roped from (303, 7, 6) with length 2.50 and hangs with his feet off the
            // ground. gluereset drops him back to y 2.00 and removes the rope.
            string[] j = Joiner("chat Hosty: [PVP] gluerag " + Bob + " 1; chat Hosty: [PVP] glue 303.00 7.00 6.00 " + Bob + " 2.50 0; run 3.5; show; chat Hosty: [PVP] gluereset; run 2; show");
            Assert.StartsWith("player Joe at (302.89, 3.73, 6.01) hp 100 food 100, feet dangling at", Host.Line(j[1], "player Joe"));
            Assert.Contains("rope: (303.00, 7.00, 6.00) to (302.89, 4.58, 6.01), 14 points, lowest y 4.58", j[1]);
            Assert.StartsWith("player Joe at (305.76, 2.00, 6.01) hp 100 food 100 (you)", Host.Line(j[2], "player Joe"));
            Assert.DoesNotContain("rope:", j[2]);
        }

        [Fact]
        public void GrabDragsTheAimedPlayerInFrontAndTheJoinersGrabTravelsBothWays()
        {
            // Host walks up to Bob, holds the right button and swings his aim toward x 290,
            // dragging Bob to 301.49. Host then lets go and sends "u". Bob's htf_a and htf_g
            // member data put hands on Bob and move Cid to the grab point (301, 2, 3.5).
            string[] s = Shows(Host.Run(Host.ThreePlayers + "; aim Host 303.51 3.6 7.03; move Host 0 1; run 1.1; move Host 0 0; run 0.5"
                + "; mouse 1 down; run 0.5; aim Host 290 3.6 7.03; run 1; show; mouse 1 up; run 0.5; show"
                + "; member " + Bob + " htf_a " + Bob + " 301.00 3.40 3.00; member " + Bob + " htf_g 76561190000000003 301.00 2.00 3.50; run 1; show"));
            Assert.StartsWith("player Bob at (301.49, 2.00, 7.02) hp 100", Host.Line(s[1], "player Bob"));
            Assert.Contains("hp 100 food 100, hands at (301.17, 3.60, 7.11) (301.17, 3.60, 6.95) (you)", Host.Line(s[1], "player Host"));
            Assert.Contains("sent: [PVP] a 76561190000000001 301.09 3.60 7.03", s[1]);
            Assert.Contains("sent: [PVP] u 76561190000000001\n", s[2]);
            // The appended "\n" makes StartsWith also check that Bob's line ends after "food 100",
            // with no hands left.
            Assert.StartsWith("player Bob at (301.49, 2.00, 7.02) hp 100 food 100\n", Host.Line(s[2], "player Bob") + "\n");
            Assert.Contains("hands at (301.03, 3.40, 3.11) (301.11, 3.40, 2.97)", Host.Line(s[3], "player Bob"));
            Assert.StartsWith("player Cid at (301.00, 2.00, 3.50) hp 100", Host.Line(s[3], "player Cid"));

            // Joe's grab sends "a" with his own id and "g" with Hosty's, and sets htf_g in his
            // member data. A chat "a" from Hosty then shows hands on Hosty.
            string[] j = Joiner("aim Joe 301.48 3.2 4.74; mouse 1 down; run 0.3; show; mouse 1 up; chat Hosty: [PVP] a 76561190000000009 301.20 3.00 6.00; show");
            Assert.Contains("sent: [PVP] a " + Bob + " ", j[1]);
            Assert.Contains("sent: [PVP] g 76561190000000009 ", j[1]);
            Assert.Contains("member Joe: htf_c=0, htf_g=76561190000000009 ", j[1]);
            Assert.Contains("sent: [PVP] u " + Bob + "\n", j[2]);
            Assert.Contains(", hands at ", Host.Line(j[2], "player Hosty"));
        }

        [Fact]
        public void TheRightButtonWithAWeaponInHandGrabsNothingAndEmptyHandsHoldOnToTheGround()
        {
            // Holding the pistol, the right button grabs no one and Bob stays put. After dropping
            // it, gripping the ground at (900.7, 2, 5) while pushing forward keeps Host at 901.70,
            // and he only leaves that spot after letting go.
            string[] s = Shows(Host.Run(Host.TwoPlayers + Fight + "; pickup Host; aim Host 903.4 3.6 5; move Host 0 1; run 1; move Host 0 0"
                + "; mouse 1 down; run 0.5; aim Host 890 3.6 5; run 0.5; show; drop Host; mouse 1 up; aim Host 900.7 2 5; mouse 1 down"
                + "; move Host 0 1; run 1; show; mouse 1 up; run 0.5; show", 53));
            Assert.StartsWith("player Host at (901.70, 2.00, 5.00) hp 100 food 100 holding Pistol(Clone)", Host.Line(s[1], "player Host"));
            Assert.StartsWith("player Bob at (903.40, 2.00, 5.00) hp 100", Host.Line(s[1], "player Bob"));
            Assert.DoesNotContain("sent: [PVP] a ", s[1]);
            Assert.StartsWith("player Host at (901.70, 2.00, 5.00) hp 100 food 100, hands at", Host.Line(s[2], "player Host"));
            Assert.Contains("sent: [PVP] a 76561190000000001 900.70 2.00 5.00", s[2]);
            Assert.Contains("sent: [PVP] u 76561190000000001\n", s[3]);
            Assert.DoesNotContain("player Host at (901.70", s[3]);
        }

        [Fact]
        public void ARopeTagWaitsEightSecondsARepeatHitKeepsItAndSixteenStrandsAtMost()
        {
            // Bob is tagged twice, 0.5 s apart, and then the shot at Cid ropes him. Bob's tag is
            // then renewed, but 9 s pass before the next shot, past the 8 s wait. That shot only
            // tags Cid and makes no new glue, so just the first rope remains.
            string[] s = Shows(Host.Run(Host.ThreePlayers + Fight + "; pickup Host; aim Host 903.51 3 7.03; shoot Host; run 0.5; shoot Host; run 1"
                + "; aim Host 900 3 0.95; shoot Host; show; run 0.5; aim Host 903.51 3 7.03; shoot Host; run 9; aim Host 900 3 0.95; shoot Host; show", 67));
            Assert.Contains("sent: [PVP] gluetag " + Bob + "\n", s[1]);
            Assert.Contains("sent: [PVP] glue 900.00 2.85 0.95 " + Bob + " ", s[1]);
            Assert.StartsWith("player Bob at (903.51, 2.00, 7.03) hp 60 ", Host.Line(s[1], "player Bob"));
            Assert.Contains("sent: [PVP] gluetag " + Bob + "\n", s[2]);
            Assert.Contains("sent: [PVP] gluetag 76561190000000003\n", s[2]);
            Assert.DoesNotContain("sent: [PVP] glue ", s[2]);
            Assert.Equal(1, Count(s[2], "rope:"));

            string script = "";
            // Seventeen glue lines arrive at x 301 to 317. Only 16 ropes stay, and the first, at
            // 301, is the one gone.
            for (int i = 1; i <= 17; i++) script += "chat Hosty: [PVP] glue " + (300 + i) + ".00 9.00 6.00 " + Bob + " 2.50 0; ";
            string[] j = Joiner(script + "run 0.2; show");
            Assert.Equal(16, Count(j[1], "rope: "));
            Assert.DoesNotContain("rope: (301.00,", j[1]);
        }

        [Fact]
        public void ACloakEndsOnAClickAndADroppedKnifeCloaksAgainWhenPickedUp()
        {
            // A left click while cloaked ends the cloak even though the knife is still held. The
            // dropped knife keeps PvpCloakMark, and picking it up cloaks Host again.
            string[] s = Shows(Host.Run(Host.ThreePlayers + Fight + "; pickup Host; run 1; mouse 0 down; run 0.5; mouse 0 up; run 1; show"
                + "; drop Host; run 1; show; pickup Host; run 1; show", 147));
            Assert.Contains("member Host: htf_c=0\n", s[1]);
            Assert.Contains("holding Knife(Clone), skin Galaxy, PvpCloakMark (you)", s[1]);
            Assert.Contains("item: Knife(Clone) at (1197.01, 2.02, 6.73), skin Galaxy, PvpCloakMark\n", s[2]);
            Assert.Contains("member Host: htf_c=0\n", s[2]);
            Assert.Contains("sent: [PVP] cloak 76561190000000001 1", s[3]);
            Assert.Contains("member Host: htf_c=1\n", s[3]);
        }
    }
}
