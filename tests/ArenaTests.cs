// Arenas: the map plan, the sky arena of each builder, falling and moving pads, Snow Island, ice
// maps and sliding, spawn slots and drop points, and the flood.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test builds a script from the Match, Next and Settings fragments, runs it through
    /// Host.Run with a fixed seed, and reads the printed transcript back with small parsers. Round
    /// numbers count the Next fragments after Match: Match plus two Next reaches round 3. The
    /// parsers turn the transcript into data: After cuts out what one command printed, Numbers
    /// pulls floats out of regex groups, Plan reads the map plan line, and MovePads lists
    /// moving-pad positions. Assertions then check positions, counts and states against fixed
    /// numbers worked out from the arena rules.
    /// </summary>
    public class ArenaTests
    {
        /// <summary>A two-player match, run into round 1's fight.</summary>
        private const string Match = Host.PvpServer + "; join Bob 76561190000000002; key F8; run 9";
        /// <summary>F9 ends the round; 9 s later the next one is fighting.</summary>
        private const string Next = "; key F9; run 9";
        /// <summary>
        /// Opens the server settings. The tests that use it click rows and then press Escape again
        /// to leave before starting with F8.
        /// </summary>
        private const string Settings = "; key Escape; click ServerSettingsButton; run 1";

        /// <summary>Roll's pool: each pad layout plain and ice, Docks, and Snow Island twice.</summary>
        private static readonly string[] Pool = "Movers FallGrid FallRing FallLanes FallSteps MoveFerry MoveCircle".Split(' ')
            .SelectMany(m => new[] { m, "Ice" + m }).Concat(new[] { "OceanBridge", "IceIsland", "IceIsland" }).ToArray();

        private static string Layout(string map)
        {
            // Strips the Ice prefix so a plain layout and its ice version count as the same. For
            // example, "IceFallRing" becomes "FallRing", while "IceIsland" has no plain twin and
            // stays as it is.
            return map.StartsWith("Ice") && map != "IceIsland" ? map.Substring(3) : map;
        }

        private static string[] Plan(string output)
        {
            // First throws if no plan line was printed, which fails the test before any assertion
            // runs.
            string line = output.Split('\n').First(l => l.Contains("Map plan seed=")).Trim();
            // The plan is the last space-separated token, a comma list with one map name per
            // round.
            return line.Substring(line.LastIndexOf(' ') + 1).Split(',');
        }

        /// <summary>What each run of the command printed, in order.</summary>
        private static List<string> After(string output, string command)
        {
            // Carriage returns are dropped first so the "\n" separators match on any platform.
            // Text before the first echo is skipped, and each piece stops at the next prompt.
            return output.Replace("\r", "").Split(new[] { "> " + command + "\n" }, StringSplitOptions.None).Skip(1)
                .Select(s => s.Split(new[] { "\n> " }, StringSplitOptions.None)[0]).ToList();
        }

        private static float[] Numbers(string text, string pattern)
        {
            Match m = Regex.Match(text, pattern);
            Assert.True(m.Success, "no \"" + pattern + "\" in:\n" + text);
            // Group 0 is the whole match and is skipped. Invariant culture keeps "4.40" from being
            // read with a comma decimal separator.
            return m.Groups.Cast<Group>().Skip(1).Select(g => float.Parse(g.Value, CultureInfo.InvariantCulture)).ToArray();
        }

        private static double Flat(float[] a, float[] b)
        {
            // Distance in the x-z plane, ignoring height. For example, (0, 5, 0) and (3, 9, 4)
            // give 5.
            return Math.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[2] - b[2]) * (a[2] - b[2]));
        }

        private static List<float[]> MovePads(string tree)
        {
            // Only pads that carry a PvpMovePad component are matched. Each match is parsed again
            // for its three coordinates.
            return Regex.Matches(tree, @"Pad \(BoxCollider, Rigidbody, PvpMovePad\) at \((\S+), (\S+), (\S+)\)").Cast<Match>()
                .Select(m => Numbers(m.Value, @" at \((\S+), (\S+), (\S+)\)")).ToList();
        }

        [Fact]
        public void MapPlanKeepsItsRulesForTwentyAndFiveRounds()
        {
            // Three clicks down on the rounds row give the five-round plan that the length
            // assertion checks.
            string five = Host.PvpServer + Settings + "; click PvpRoundsRow/DifficultyPrev; click PvpRoundsRow/DifficultyPrev"
                + "; click PvpRoundsRow/DifficultyPrev; key Escape; run 1; key F8; run 2";
            string[] twenty = Plan(Host.Run(Host.PvpServer + "; key F8; run 2", 9));
            string[] a = Plan(Host.Run(five, 9)), b = Plan(Host.Run(five, 9));
            Assert.Equal(new[] { "None", "OceanBridge" }, twenty.Take(2));
            Assert.Equal(3, twenty.Count(m => m == "None"));
            // Apart from the Nones, the twenty-round plan is a permutation of Pool, so every name
            // appears as often as it does in Pool.
            Assert.Equal(Pool.OrderBy(m => m), twenty.Where(m => m != "None").OrderBy(m => m));
            // The same seed must give the same plan, and seed 15 must still put Docks second.
            Assert.Equal(a, b);
            Assert.Equal(5, a.Length);
            Assert.Equal("OceanBridge", a[1]);
            Assert.Equal("OceanBridge", Plan(Host.Run(five, 15))[1]);
            Assert.DoesNotContain("None", a);
            // No layout repeats within two rounds, with plain and ice versions counted as the
            // same. The condition on plan[i] stops the inner loop for None rounds.
            foreach (string[] plan in new[] { twenty, a })
                for (int i = 0; i < plan.Length; i++)
                    for (int j = Math.Max(0, i - 2); j < i && plan[i] != "None"; j++)
                        Assert.NotEqual(Layout(plan[i]), Layout(plan[j]));
        }

        [Fact]
        public void EachBuilderRaisesASkyArenaOverOpenWaterAndHidesTheIsland()
        {
            // Seed 25 rolls Docks and then one round on each other builder for rounds 2 to 10.
            string script = Match;
            // Each of rounds 2 to 10 prints one tree and one look, so trees[i] and looks[i] line
            // up with built[i].
            for (int round = 2; round <= 10; round++) script += Next + "; tree HowToFishPvpArena; look HowToFishPvpArena";
            string shown = Host.Run(script + "; look Island1", 25);
            var built = Regex.Matches(shown, @"\] Arena (\w+)").Cast<Match>().Select(m => Layout(m.Groups[1].Value)).ToList();
            Assert.Equal(new[] { "FallGrid", "FallLanes", "FallRing", "FallSteps", "MoveCircle", "MoveFerry", "Movers", "OceanBridge" },
                built.Distinct().OrderBy(m => m));
            List<string> trees = After(shown, "tree HowToFishPvpArena"), looks = After(shown, "look HowToFishPvpArena");
            Assert.Equal(9, trees.Count);
            for (int i = 0; i < trees.Count; i++)
            {
                // 80 m out from the island's spawn (300, 5), 26 m above the water; Docks on it.
                float[] root = Numbers(trees[i], @"HowToFishPvpArena at \((\S+), (\S+), (\S+)\)");
                // Docks sits on the water at height 0, and every other arena at 26, with z being 5
                // plus or minus 80.
                Assert.Equal(300f, root[0]);
                Assert.Equal(built[i] == "OceanBridge" ? 0f : 26f, root[1]);
                Assert.Equal(80f, Math.Abs(root[2] - 5f));
                // Two spaces of indent marks a direct child of the arena root, so each arena has
                // exactly four spawn marks.
                Assert.Equal(4, Regex.Matches(trees[i], @"\n  Spawn at").Count);
                if (built[i] == "OceanBridge") continue;
                int pads = Regex.Matches(trees[i], @"\n  Pad \(").Count;
                Assert.True(pads >= 7);
                // Four spaces marks a grandchild, so each pad carries exactly one rock.
                Assert.Equal(pads, Regex.Matches(trees[i], @"\n    Rock \(MeshFilter, MeshRenderer\)").Count);
            }
            // Docks: the island's plank laid along each run, as long as a cell and as wide as the run.
            Assert.Contains("OceanDock/Mesh: renderer on [Wood RGBA(1.00, 1.00, 1.00, 1.00) WoodAlbedo] mesh Plank size (2.11, 0.50, 4.20)", looks[0]);
            Assert.Contains("WoodAlbedo] mesh Plank size (4.20, 0.50, 2.13)", looks[0]);
            Assert.DoesNotContain("28.00", looks[0]);
            Assert.Contains("Harvested stoneTex=2 woodTex=1", shown);
            Assert.Contains("Pad/Rock: renderer on [Universal Render Pipeline/Lit RGBA(1.00, 1.00, 1.00, 1.00) SandAlbedo]", looks.Last());
            // The island's ground renderer and collider, and the jetty collider, are switched off
            // while an arena is up.
            Assert.Contains("Island1/Ground: renderer off [Sand RGBA(1.00, 1.00, 1.00, 1.00) SandAlbedo] mesh Cube size (60.00, 2.00, 60.00); collider off", shown);
            Assert.Contains("Island1/Jetty: collider off", shown);
        }

        [Fact]
        public void FallingPadArmedUnderAPlayerDropsThenGoes()
        {
            // Seed 9, round 3: Falling Floors. Host walks from his corner onto the pad beside it.
            string shown = Host.Run(Match + Next + Next + "; show; move Host 0 1; run 0.4; move Host 0 0; run 0.1; show; look HowToFishPvpArena"
                + "; run 0.6; show; look HowToFishPvpArena; run 10.5; show", 9);
            List<string> shows = After(shown, "show"), looks = After(shown, "look HowToFishPvpArena");
            Assert.Contains("player Host at (304.76, 26.70, 89.76)", shows[0]);
            Assert.True(Numbers(shows[0], @"fight: (\S+) s")[0] > 1.5f);
            // Still standing on the armed pad (across the gap from his corner) until it drops.
            Assert.True(Numbers(shows[1], @"player Host at \(\S+, (\S+), \S+\)")[0] > 26.6f);
            // Right after the step, all 21 listed pads are still kinematic. After 0.6 s, one to
            // four have been freed and are falling, and the rest stay kinematic, so the two counts
            // still add up to 21.
            Assert.Equal(21, Regex.Matches(looks[0], "Pad: collider on; body kinematic").Count);
            int fell = Regex.Matches(looks[1], @"Pad: collider on; body free, speed 0.00 m/s, falling").Count;
            Assert.InRange(fell, 1, 4);
            Assert.Equal(21 - fell, Regex.Matches(looks[1], "Pad: collider on; body kinematic").Count);
            Assert.True(Numbers(shows[2], @"player Host at \(\S+, (\S+), \S+\)")[0] < 26.6f);
            Assert.Contains("), 25 pads, 4 spawns", shows[2]);
            // The show 10.5 s later has lost exactly the fallen pads. For example, with fell = 2
            // it reads "23 pads".
            Assert.Contains("), " + (25 - fell) + " pads, 4 spawns", shows[3]);
        }

        [Fact]
        public void MovingPadsOrbitAndSlideWithTheirPhaseInSeconds()
        {
            // Seed 25: round 4 is Orbit (radius 4.4, 7.5 s a turn), round 5 Movers (period 4.2 s;
            // phases 0, 1.5 and 3 s, the middle slider running the other way).
            string shown = Host.Run(Match + Next + Next + Next + "; tree HowToFishPvpArena; run 1; tree HowToFishPvpArena"
                + Next + "; tree HowToFishPvpArena; run 1.5; tree HowToFishPvpArena; run 1.5; tree HowToFishPvpArena", 25);
            List<string> trees = After(shown, "tree HowToFishPvpArena");
            for (int k = 0; k < 2; k++)
            {
                float[] c = Numbers(trees[k], @"HowToFishPvpArena at \((\S+), (\S+), (\S+)\)");
                List<float[]> now = MovePads(trees[k]);
                Assert.Equal(5, now.Count);
                // Every orbiting pad stays 4.4 m from the arena root in the horizontal plane, give
                // or take 2 cm.
                foreach (float[] p in now) Assert.InRange(Flat(p, c), 4.38, 4.42);
            }
            // A second is 48 degrees of the orbit: a 3.58 m chord.
            for (int i = 0; i < 5; i++) Assert.InRange(Flat(MovePads(trees[0])[i], MovePads(trees[1])[i]), 3.5, 3.66);
            float z0 = Numbers(trees[2], @"HowToFishPvpArena at \(\S+, \S+, (\S+)\)")[0];
            // s[k][i] is pad i's z offset from the arena root at sample k, taken at 0, 1.5 and 3
            // s.
            float[][] s = trees.Skip(2).Select(t => MovePads(t).Select(p => p[2] - z0).ToArray()).ToArray();
            Assert.All(s, z => Assert.Equal(3, z.Length));
            Assert.NotEqual(s[0][0], s[1][0]);
            // At time 0 the middle slider is at the point the first slider reaches at 1.5 s, but
            // running the other way, so the two offsets cancel.
            Assert.InRange(s[0][1] + s[1][0], -0.05f, 0.05f);
            // At time 0 the third slider, with a 3 s phase, sits where the first slider sits at 3
            // s.
            Assert.InRange(s[0][2] - s[2][0], -0.05f, 0.05f);
        }

        [Fact]
        public void SnowIslandPaintsTheIslandAndTheNextRoundPutsItBack()
        {
            // Seed 29: round 3 is Snow Island on island 3, round 4 a plain round on island 1.
            string shown = Host.Run(Match + Next + Next + "; show; tree HowToFishPvpSnow; tree Decorations; look Island3"
                + Next + "; show; tree Decorations; look Island1", 29);
            // The transcript is split at the round 4 header, so snow holds round 3 and after holds
            // round 4.
            string snow = shown.Substring(0, shown.IndexOf("PVP Round 4/20")), after = shown.Substring(snow.Length);
            Assert.Contains("Snow Island on island=3", snow);
            Assert.Contains("Snow deco off=1 [ToggleLevelDecorations(false)]", snow);
            Assert.Equal(2, Regex.Matches(snow, "Snow painted=24 ").Count);
            Assert.Contains("HowToFishPvpSnow (PvpSnowKeep, ParticleSystemRenderer, ParticleSystem) at (900.00, 16.00, 0.00)", snow);
            Assert.Contains("  Plant0 [inactive] (MeshFilter, MeshRenderer)", snow);
            Assert.Contains("Island3/Ground: renderer on [Universal Render Pipeline/Lit RGBA(0.93, 0.97, 1.00, 1.00) texture]", snow);
            // A plant that is inactive is still repainted with the snow tint.
            Assert.Contains("Island3/Decorations/Plant0: inactive; renderer on [Leaves RGBA(0.92, 0.96, 1.00, 1.00) texture] mesh Cube(Clone) verts RGBA(0.93, 0.96, 1.00, 1.00)", snow);
            Assert.Contains("Island3/Jetty/Plank0: renderer on [Wood RGBA(1.00, 1.00, 1.00, 1.00) WoodAlbedo]", snow);
            // Island 1 was painted while it loaded, and the new round's teardown restored it.
            Assert.Contains("Snow painted=", after);
            // The snow particles are gone, the plant is active again, and the ground and leaves
            // are back to their own materials and colours.
            Assert.DoesNotContain("HowToFishPvpSnow", after);
            Assert.Contains("  Plant0 (MeshFilter, MeshRenderer)", after);
            Assert.Contains("Island1/Ground: renderer on [Sand RGBA(1.00, 1.00, 1.00, 1.00) SandAlbedo]", after);
            Assert.Contains("Island1/Decorations/Plant0: renderer on [Leaves RGBA(0.25, 0.60, 0.30, 1.00) LeavesAlbedo] mesh Cube verts RGBA(0.16, 0.63, 0.24, 1.00)", after);
        }

        [Fact]
        public void IceMapSlidesAPlayerOnAfterHeStops()
        {
            // Seed 3: round 2 is Docks (plain), round 3 Ice Steps.
            const string Step = "; move Host 0 1; run 0.25; look Player Host; move Host 0 0; run 0.1; look Player Host; run 0.4; look Player Host";
            string shown = Host.Run(Match + Next + "; look HowToFishPvpArena" + Step + Next + "; look HowToFishPvpArena" + Step, 3);
            float[] speed = After(shown, "look Player Host").Select(l => Numbers(l, @"Player Host: collider on; body free, speed (\S+) m/s")[0]).ToArray();
            // On a plain map the walk speed is 5 and it drops to 0 as soon as the player stops.
            Assert.Equal(new[] { 5f, 0f, 0f }, speed.Take(3));
            // On ice the speed still closes on the walking speed, never past it.
            Assert.InRange(speed[3], 2.5f, 5f);
            Assert.InRange(speed[4], 1f, 3f);
            // Still sliding after another 0.4 s, but at no more than half the earlier speed.
            Assert.InRange(speed[5], 0.2f, speed[4] / 2f);
            List<string> looks = After(shown, "look HowToFishPvpArena");
            Assert.DoesNotContain("HowToFishPvpIce", looks[0]);
            Assert.Equal(13, Regex.Matches(looks[1], "collider on").Count);
            // Every active collider in the ice arena carries HowToFishPvpIce.
            Assert.Equal(13, Regex.Matches(looks[1], "collider on HowToFishPvpIce").Count);
        }

        [Fact]
        public void PlayersTakeMarksFromFirstToLastAndDropsLandOnTheArena()
        {
            // Seed 9: a solo host on Docks (round 2), then three players on Falling Floors (round 3).
            string shown = Host.Run(Host.PvpServer + "; key F8; run 9" + Next + "; show; look Player Host"
                + "; join Bob 76561190000000002; join Carl 76561190000000003; run 1" + Next + "; run 5; show"
                + "; look Player Host; look Player Bob; look Player Carl; tree HowToFishPvpArena", 9);
            // Alone: the first mark, facing the last one.
            Assert.Contains("player Host at (293.65, 0.87, 78.65)", shown);
            Assert.Contains("Player Host: collider on; body free, speed 0.00 m/s, yaw 45", shown);
            // Three players over four marks: marks 0, 2 and 3, each facing the middle of the three.
            Assert.Contains("  Spawn at (295.24, 27.83, 89.76)", shown);
            Assert.Contains("player Bob at (295.24, 26.70, 80.24)", shown);
            Assert.Contains("player Carl at (304.76, 26.70, 80.24)", shown);
            Assert.Contains("player Host at (304.76, 26.70, 89.76)", shown);
            Assert.DoesNotContain("(295.24, 26.70, 89.76)", shown);
            Assert.Contains("Player Bob: collider on; body free, speed 0.00 m/s, yaw 63", shown);
            Assert.Contains("Player Carl: collider on; body free, speed 0.00 m/s, yaw 315", shown);
            Assert.Contains("Player Host: collider on; body free, speed 0.00 m/s, yaw 207", shown);
            // Items on the second show that are no longer falling.
            var lying = After(shown, "show")[1].Split('\n').Where(l => l.StartsWith("item: ") && !l.Contains(", falling"))
                .Select(l => Numbers(l, @" at \((\S+), (\S+), (\S+)\)")).ToList();
            Assert.True(lying.Count >= 4);
            foreach (float[] p in lying)
            {
                Assert.InRange(p[1], 26.7f, 27f);
                // Resting items lie at pad height, inside a square reaching 5.9 m from the arena
                // centre on both axes.
                Assert.InRange(Math.Max(Math.Abs(p[0] - 300f), Math.Abs(p[2] - 85f)), 0f, 5.9f);
            }
        }

        [Fact]
        public void FloodWarnsRisesToItsCapAndRecedes()
        {
            // Round length 45 s: the warning comes at 27.5 s of the fight, the rise 3.5 s later.
            string shown = Host.Run(Host.PvpServer + "; join Bob 76561190000000002" + Settings + "; click PvpLengthRow/DifficultyNext"
                + "; click PvpLengthRow/DifficultyNext; click PvpLengthRow/DifficultyNext; key Escape; run 1; key F8; run 9" + Next + Next
                + "; run 22.75; show; run 1; show; run 1; show; run 1; show; run 1; show; run 1; show; run 1; show; run 36; show; key F9; run 0.5; show", 3);
            Assert.Contains("Round length set to 45", shown);
            List<string> shows = After(shown, "show");
            var states = new HashSet<int>();
            foreach (string s in shows.Take(8))
            {
                float t = Numbers(s, @"fight: (\S+) s")[0];
                // State 0 before the warning at 27.5 s, 1 from then on, and 2 from 31 s, which is
                // 3.5 s after the warning.
                int state = t >= 31f ? 2 : t >= 27.5f ? 1 : 0;
                states.Add(state);
                // Water rises 0.5 m/s from 31 s and caps at 18 at 67 s. For example, t = 33 gives
                // 1.0.
                float level = Math.Min(18f, Math.Max(0f, (t - 31f) * 0.5f));
                Assert.Contains("flood " + state, s);
                Assert.Equal(state == 1, s.Contains("| \"WATER WILL RISE\""));
                float[] w = Numbers(s, @"water: level (\S+), main water at (\S+), tiles at (\S+)\n");
                // The level, the main water and the tiles must all sit within 2 cm of the expected
                // height.
                Assert.All(w, y => Assert.InRange(y, level - 0.02f, level + 0.02f));
            }
            // The sampled times have to cover all three flood states.
            Assert.Equal(3, states.Count);
            Assert.Contains("sent: [PVP] floodwarn", shown);
            Assert.Contains("sent: [PVP] floodrise", shown);
            Assert.Contains("water: level 18.00, main water at 18.00, tiles at 18.00", shows[7]);
            // Ending the round with F9 drops the water back to 0 and resets the flood state.
            Assert.Contains("water: level 0.00, main water at 0.00, tiles at 0.00", shows[8]);
            Assert.Contains("flood 0", shows[8]);
        }
    }
}
