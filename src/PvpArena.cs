/*
 * Plans which arena each PvP round uses and builds it at runtime. Roll turns a seed into one
 * ArenaMap per round and ForRound reads that plan. Build places pad objects under a single root
 * over open water and collects spawn marks that TryGetSlot and TryRandomDrop hand out later. Sky
 * layouts are box colliders with generated rock meshes, some driven by kinematic bodies, a joint
 * or the PvpSpin, PvpFallPad and PvpMovePad components; the dock layout tiles a plank mesh found
 * among the loaded assets. While a sky arena stands, HideIsland switches off the island's
 * renderers and colliders, whereas the Snow Island map repaints the island, switches off or
 * whitens its decoration layer by reflection and keeps snowfall alive through periodic
 * EnsureSnowLive and HoldSnow calls. Each change to existing scene objects is saved first and
 * undone by Destroy through RestoreSnow, RestoreIsland and RestoreSlip, which Build runs before
 * anything else, so only one arena and one set of saved changes exists at a time.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HowToFishPvp
{
    /// <summary>
    /// Every field and method is static, so one arena, one set of saves and one set of caches exist
    /// per process; because the methods call Unity scene, physics and rendering APIs, they must run
    /// on Unity's main thread.
    /// </summary>
    internal static class PvpArena
    {
        /// <summary>
        /// Height in world units between the water surface and the root of every sky layout; only
        /// the OceanBridge layout sits at the water height itself, so its dock deck floats just
        /// above the surface.
        /// </summary>
        private const float SkyAboveWater = 26f;

        /// <summary>
        /// Parent of every arena object and the point all layout coordinates are measured from;
        /// null when no pad arena stands, Snow Island included. Harvesting skips its children,
        /// HideIsland keeps them visible and TryRandomDrop only accepts ray hits under it.
        /// </summary>
        private static GameObject _root;
        /// <summary>
        /// The map currently built, or None. Build sets it only after the layout exists and Destroy
        /// resets it; Snow Island sets it without creating a root.
        /// </summary>
        private static ArenaMap _built = ArenaMap.None;
        /// <summary>
        /// Spawn marks in the order the layout created them. TryGetSlot spreads players from the
        /// first entry to the last and turns the first half towards the last mark, so the order of
        /// Mark calls decides who faces whom.
        /// </summary>
        private static readonly List<Transform> _spawns = new List<Transform>();
        /// <summary>
        /// Island renderers that HideIsland switched off; RestoreIsland turns each back on and
        /// clears the list.
        /// </summary>
        private static readonly List<Renderer> _hiddenRends = new List<Renderer>();
        /// <summary>
        /// Island colliders that HideIsland disabled, kept beside the renderer list and restored
        /// the same way.
        /// </summary>
        private static readonly List<Collider> _hiddenCols = new List<Collider>();
        /// <summary>
        /// Ground-like textures found by HarvestMats; SurfMat cycles through them when no wood
        /// texture is wanted or none exists.
        /// </summary>
        private static readonly List<Texture> _stoneTex = new List<Texture>();
        /// <summary>
        /// Wood-like textures found by HarvestMats, preferred by SurfMat for pads flagged as wood.
        /// </summary>
        private static readonly List<Texture> _woodTex = new List<Texture>();
        /// <summary>
        /// Pad materials built by MakeLit, keyed by its hash of texture, wood flag and footprint.
        /// Destroy does not clear this cache, so later builds reuse any material with a matching
        /// key.
        /// </summary>
        private static readonly Dictionary<int, Material> _litMats = new Dictionary<int, Material>();
        /// <summary>
        /// One entry per renderer repainted for Snow Island, holding its original and snow material
        /// arrays, so HoldSnow can reassign the snow set and RestoreSnow the originals.
        /// </summary>
        private static readonly List<SnowPaint> _snowPaint = new List<SnowPaint>();
        /// <summary>
        /// Renderers that HoldSnow keeps switched off and RestoreSnow switches back on.
        /// </summary>
        private static readonly List<Renderer> _hiddenGrass = new List<Renderer>();
        /// <summary>
        /// Instance ids of renderers ApplySnow has already handled. The set outlives a single pass,
        /// so periodic rescans only touch new renderers until RestoreSnow clears it.
        /// </summary>
        private static readonly HashSet<int> _snowSeen = new HashSet<int>();
        /// <summary>
        /// Snow copies of plant materials keyed by the source material's instance id, so all
        /// renderers sharing a material also share one copy.
        /// </summary>
        private static readonly Dictionary<int, Material> _snowClones = new Dictionary<int, Material>();
        /// <summary>
        /// Up to 40 labels of renderers that kept their own wood materials, written to the log
        /// after painting.
        /// </summary>
        private static readonly List<string> _keptLog = new List<string>();
        /// <summary>
        /// Vertex-bleached mesh copies keyed by the original mesh's instance id; RestoreSnow
        /// destroys them once the originals are back on their renderers.
        /// </summary>
        private static readonly Dictionary<int, Mesh> _meshClones = new Dictionary<int, Mesh>();
        /// <summary>
        /// Each mesh assignment BleachVerts replaced, with the mesh to put back.
        /// </summary>
        private static readonly List<MeshSwap> _meshSwaps = new List<MeshSwap>();
        /// <summary>
        /// Instance ids of materials BleachInPlace has already whitened; without this a second
        /// visit would save the white values as the originals.
        /// </summary>
        private static readonly HashSet<int> _bleached = new HashSet<int>();
        /// <summary>
        /// Decoration bool fields that ClearFlag found true and set false; RestoreSnow sets each
        /// back to true.
        /// </summary>
        private static readonly List<FlagSave> _flagSaves = new List<FlagSave>();
        /// <summary>
        /// Colour and texture values changed in place on shared decoration materials, restored in
        /// reverse order.
        /// </summary>
        private static readonly List<MatSave> _matSaves = new List<MatSave>();
        /// <summary>
        /// Colour fields on decoration objects that Harvest whitened, with their owners and
        /// original values.
        /// </summary>
        private static readonly List<ColSave> _colSaves = new List<ColSave>();
        /// <summary>
        /// Colour array entries that Harvest whitened in place, with the array, index and original
        /// colour.
        /// </summary>
        private static readonly List<ColArrSave> _colArrSaves = new List<ColArrSave>();
        /// <summary>
        /// Every material created for snow, clones, ice materials and the particle material
        /// included, so RestoreSnow can destroy them all.
        /// </summary>
        private static readonly List<Material> _snowMats = new List<Material>();
        /// <summary>The rock meshes made for the arena's pads, destroyed with it.</summary>
        private static readonly List<Mesh> _forms = new List<Mesh>();
        /// <summary>
        /// Colliders given the slippery material, paired with the physics material they had before,
        /// so RestoreSlip can put it back.
        /// </summary>
        private static readonly List<PhysSave> _physSaves = new List<PhysSave>();
        /// <summary>
        /// Scene props classed as wood by HarvestProps; TryPickProp draws from them.
        /// </summary>
        private static readonly List<PropKit> _woodProps = new List<PropKit>();
        /// <summary>
        /// Scene props classed as rock by HarvestProps, also the fallback pool when no wood prop
        /// exists.
        /// </summary>
        private static readonly List<PropKit> _rockProps = new List<PropKit>();
        /// <summary>
        /// Key of the island the snow was painted for; EnsureSnowLive repaints when SnowSceneKey
        /// stops matching it.
        /// </summary>
        private static int _snowSceneKey;
        /// <summary>
        /// How many earlier rounds a layout must not appear in. With 2, slot 5 checks slots 3 and
        /// 4, so FallGrid in slot 3 bars both FallGrid and IceFallGrid from slots 4 and 5.
        /// </summary>
        private const int MapRepeatGap = 2;
        /// <summary>
        /// Unscaled time of the next full check in EnsureSnowLive; calls before it only look after
        /// the snowfall object.
        /// </summary>
        private static float _nextSnowEnsure;
        /// <summary>
        /// Layer index given to every arena object, the lowest layer in the game's jumpable mask.
        /// </summary>
        private static int _layer;
        /// <summary>
        /// Yaw of the island's player spawn point, returned by TryGetSlot when no facing can be
        /// worked out from the marks.
        /// </summary>
        private static float _yaw;
        /// <summary>
        /// Seed the current plan was rolled from; NeedsReroll compares against it.
        /// </summary>
        private static int _planSeed;
        /// <summary>
        /// One map per round, indexed by round number minus one; null until rolled and after
        /// ClearPlan.
        /// </summary>
        private static ArenaMap[] _plan;
        /// <summary>
        /// Round-robin counter into the texture lists, reset by HarvestMats so each build starts
        /// from the first texture.
        /// </summary>
        private static int _surfI;
        /// <summary>
        /// Counter shared by the prop pick and the rock shape seed. Build does not reset it, so
        /// each new pad gets another rock shape, even across rounds.
        /// </summary>
        private static int _propI;
        /// <summary>
        /// Lit shader found once and reused by MakeLit and the ice materials.
        /// </summary>
        private static Shader _lit;
        /// <summary>
        /// Set once ToggleLevelDecorations(false) has been invoked, telling RestoreSnow to invoke
        /// it again with true.
        /// </summary>
        private static bool _decoToggled;
        /// <summary>
        /// Unscaled time of HoldSnow's next full rescan.
        /// </summary>
        private static float _nextSnowScan;
        /// <summary>
        /// The snowfall particle object, kept across scene loads and moved by EnsureSnowFx.
        /// </summary>
        private static GameObject _snowFx;
        /// <summary>
        /// Generated 8 by 8 snow texture, made once and shared by every snow material.
        /// </summary>
        private static Texture2D _snowTex;
        /// <summary>
        /// Shared snow material for ground and pads, created on first use.
        /// </summary>
        private static Material _iceGroundMat;
        /// <summary>
        /// Shared pale snow material for foliage, created on first use.
        /// </summary>
        private static Material _iceLeafMat;
        /// <summary>
        /// True while the built map is an ice pad variant; SurfMat then returns the snow material
        /// and EnsureSnowFx keeps the snowfall running.
        /// </summary>
        private static bool _iceArena;
        /// <summary>
        /// Near-frictionless physics material given to ice arena colliders, created once.
        /// </summary>
        private static PhysicsMaterial _slipMat;
        /// <summary>
        /// Substrings of lowercase object and material names that ApplySnow treats as vegetation,
        /// which gets a bleached copy of its own material.
        /// </summary>
        private static readonly string[] GrassKeys = new string[]
        {
            "grass", "turf", "lawn", "tuft", "clover", "weed", "reed", "fern",
            "bush", "shrub", "flower", "plant", "foliage", "blade", "meadow", "sod",
            "vine", "moss"
        };
        /// <summary>
        /// Substrings that mark a renderer, its nearest ancestors or its materials as a wooden
        /// build, whose materials ApplySnow keeps unless they are green or named as ground.
        /// </summary>
        private static readonly string[] WoodKeys = new string[]
        {
            "wood", "plank", "log", "trunk", "bark", "timber", "stump", "tree",
            "pine", "palm", "shack", "cabin", "hut", "shed", "house", "barn",
            "roof", "door", "dock", "pier", "crate", "fence", "bench", "barrel",
            "boardwalk", "boat", "sign", "ladder", "stair", "table", "chair"
        };
        /// <summary>
        /// Material-name substrings that overrule a wood match, so a cabin's ground or rock
        /// material still gets the snow tile.
        /// </summary>
        private static readonly string[] GroundKeys = new string[]
        {
            "ground", "terrain", "dirt", "soil", "sand", "earth", "mud", "island",
            "rock", "stone", "cliff", "gravel", "path"
        };

        /// <summary>
        /// Compares by reference, so Harvest's visited set counts each object once even when its
        /// type overrides Equals or GetHashCode, and cycles in the object graph end.
        /// </summary>
        private sealed class RefEq : IEqualityComparer<object>
        {
            /// <summary>
            /// One shared instance; the comparer holds no state.
            /// </summary>
            internal static readonly RefEq It = new RefEq();
            public bool Equals(object a, object b) { return a == b; }
            /// <summary>
            /// RuntimeHelpers.GetHashCode ignores any override, which keeps hashing consistent with
            /// the reference comparison above.
            /// </summary>
            public int GetHashCode(object o) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
        }

        /// <summary>
        /// True only while a pad arena with a root stands; Snow Island is live but not active, so
        /// spawn queries fail on it.
        /// </summary>
        internal static bool IsActive
        {
            get { return _root != null && IsLive && _built != ArenaMap.IceIsland; }
        }

        /// <summary>
        /// True for any real map, Snow Island included; None and Benches build nothing.
        /// </summary>
        internal static bool IsLive
        {
            get { return _built != ArenaMap.None && _built != ArenaMap.Benches; }
        }

        internal static ArenaMap Built
        {
            get { return _built; }
        }

        /// <summary>
        /// Every random choice comes from one System.Random seeded here, so a given seed and round
        /// count give the same plan. Slot 0 becomes None when the round count leaves room for
        /// padding, and a drawn OceanBridge is moved to the second round.
        /// </summary>
        internal static void Roll(int seed)
        {
            // Stored before rolling so NeedsReroll can tell this plan from one made with another
            // seed.
            _planSeed = seed;
            int count = PvpSession.RoundCount;
            _plan = new ArenaMap[count];
            System.Random rng = new System.Random(seed);
            // Seventeen entries: each of sixteen maps once and IceIsland twice, which doubles its
            // chance of landing in the rounds that are used.
            List<ArenaMap> pool = new List<ArenaMap>();
            pool.Add(ArenaMap.Movers);
            pool.Add(ArenaMap.IceMovers);
            pool.Add(ArenaMap.FallGrid);
            pool.Add(ArenaMap.IceFallGrid);
            pool.Add(ArenaMap.FallRing);
            pool.Add(ArenaMap.IceFallRing);
            pool.Add(ArenaMap.FallLanes);
            pool.Add(ArenaMap.IceFallLanes);
            pool.Add(ArenaMap.FallSteps);
            pool.Add(ArenaMap.IceFallSteps);
            pool.Add(ArenaMap.MoveFerry);
            pool.Add(ArenaMap.IceMoveFerry);
            pool.Add(ArenaMap.MoveCircle);
            pool.Add(ArenaMap.IceMoveCircle);
            pool.Add(ArenaMap.OceanBridge);
            pool.Add(ArenaMap.IceIsland);
            pool.Add(ArenaMap.IceIsland);
            Shuffle(pool, rng);
            // row can be longer than the round count; only its first count entries reach the plan,
            // so with 5 rounds twelve draws are dropped.
            List<ArenaMap> row = new List<ArenaMap>();
            int i;
            for (i = 0; i < pool.Count; i++)
            {
                row.Add(pool[i]);
            }

            // With more rounds than pool entries the rest is padded with None, so 20 rounds give
            // three empty slots.
            while (row.Count < count)
            {
                row.Add(ArenaMap.None);
            }

            int noneAt;
            // IndexOf gives -1 when no padding was added, so the swap is skipped; otherwise the
            // first empty slot moves to round one.
            noneAt = row.IndexOf(ArenaMap.None);
            if (noneAt > 0)
            {
                ArenaMap first;
                first = row[0];
                row[0] = row[noneAt];
                row[noneAt] = first;
            }

            // A second shuffle over index 1 onwards only: j comes from 1..i, so slot 0, which may
            // hold the None just placed there, never moves.
            for (i = row.Count - 1; i >= 2; i--)
            {
                int j;
                j = rng.Next(1, i + 1);
                ArenaMap swap;
                swap = row[i];
                row[i] = row[j];
                row[j] = swap;
            }

            // Only the first count entries become the plan.
            for (int s = 0; s < count; s++)
            {
                _plan[s] = row[s];
            }

            // Moves the first OceanBridge found into slot 1, the second round, putting whatever
            // was there in its old place. One-round plans are left alone.
            for (int bi = 0; bi < count && count > 1; bi++)
            {
                if (_plan[bi] != ArenaMap.OceanBridge)
                {
                    continue;
                }

                ArenaMap displaced;
                displaced = _plan[1];
                _plan[1] = _plan[bi];
                _plan[bi] = displaced;
                break;
            }

            // Runs after the OceanBridge move, so a cooldown repair can still shift it out of slot
            // 1.
            EnforceMapCooldown(rng);
            Debug.Log("[HowToFishPvp] Map plan seed=" + seed + " " + PlanLine());
        }

        // Maps share one layout id. Same layout too close together = same map twice in a row,
        // so repair the plan whenever it rolls or is loaded.
        private static void EnforceMapCooldown(System.Random rng)
        {
            // With fewer than two rounds there is nothing earlier to clash with.
            if (_plan == null || _plan.Length < 2)
            {
                return;
            }

            // Two passes because fixing one conflict can expose another. The last
            // resort clears a map rather than letting a banned repeat through.
            for (int slot = 1; slot < _plan.Length; slot++)
            {
                // Empty and clash-free slots are left alone. Example with three rounds [Movers,
                // IceMovers, FallGrid]: slot 1 clashes because IceMovers shares the Movers layout;
                // swapping FallGrid in would put IceMovers in slot 2, still two rounds after
                // Movers, so no swap is safe and slot 1 becomes None.
                if (_plan[slot] == ArenaMap.None || !MapCooldownConflict(slot))
                {
                    continue;
                }

                if (TrySwapForCooldown(slot, rng))
                {
                    continue;
                }

                // Clearing leaves that round without an arena instead of a repeat.
                _plan[slot] = ArenaMap.None;
            }

            // The same loop over the plan as the first pass left it.
            for (int slot = 1; slot < _plan.Length; slot++)
            {
                if (_plan[slot] == ArenaMap.None || !MapCooldownConflict(slot))
                {
                    continue;
                }

                if (TrySwapForCooldown(slot, rng))
                {
                    continue;
                }

                _plan[slot] = ArenaMap.None;
            }
        }

        private static bool MapCooldownConflict(int index)
        {
            // Ice and plain variants share a layout, so IceFallRing after FallRing counts as a
            // repeat.
            ArenaMap layout;
            layout = LayoutOf(_plan[index]);
            if (_plan[index] == ArenaMap.None)
            {
                return false;
            }

            int from;
            // Window start clamped at zero, so for index 1 only slot 0 is checked.
            from = Mathf.Max(0, index - MapRepeatGap);
            for (int j = from; j < index; j++)
            {
                // Empty earlier slots never cause a clash.
                if (_plan[j] != ArenaMap.None && LayoutOf(_plan[j]) == layout)
                {
                    return true;
                }
            }

            return false;
        }

        // Swap the offender with a later round so that neither slot conflicts
        // and no round in between gains a repeat.
        private static bool TrySwapForCooldown(int index, System.Random rng)
        {
            // Each later slot is tried by swapping, testing and swapping back, so the plan is
            // unchanged until a safe slot is chosen.
            List<int> safe;
            safe = new List<int>();
            ArenaMap held;
            ArenaMap other;
            held = _plan[index];
            for (int j = index + 1; j < _plan.Length; j++)
            {
                other = _plan[j];
                _plan[index] = other;
                _plan[j] = held;
                bool ok;
                // Both moved maps must be clear of their own earlier windows.
                ok = !MapCooldownConflict(index) && !MapCooldownConflict(j);
                if (ok)
                {
                    // The rounds between the two slots must stay free of repeats too.
                    for (int k = index + 1; k < j; k++)
                    {
                        if (MapCooldownConflict(k))
                        {
                            ok = false;
                            break;
                        }
                    }
                }

                // Both maps go back before the next candidate is tried.
                _plan[index] = held;
                _plan[j] = other;
                if (ok)
                {
                    safe.Add(j);
                }
            }

            if (safe.Count == 0)
            {
                return false;
            }

            int pick;
            // A random safe slot instead of the nearest one, drawn from the shared generator so
            // the repair still depends only on the seed.
            pick = safe[rng.Next(safe.Count)];
            ArenaMap heldMap;
            heldMap = _plan[index];
            _plan[index] = _plan[pick];
            _plan[pick] = heldMap;
            // Reports whether the offending slot is now clear; the chosen candidate passed that
            // same test before the swap.
            return !MapCooldownConflict(index);
        }

        internal static void ClearPlan()
        {
            // A null plan always needs a reroll, so ForRound rolls again on its next call while a
            // map seed is set.
            _plan = null;
            _planSeed = 0;
        }

        internal static bool NeedsReroll(int seed)
        {
            // A plan is stale when missing, rolled from another seed, or sized for another round
            // count.
            return _plan == null || _planSeed != seed || _plan.Length != PvpSession.RoundCount;
        }

        internal static ArenaMap ForRound(int round)
        {
            // The plan is rolled lazily; a map seed of 0 counts as unset, so no plan is rolled
            // from it.
            if (PvpSession.MapSeed != 0 && NeedsReroll(PvpSession.MapSeed))
            {
                Roll(PvpSession.MapSeed);
            }

            if (_plan == null)
            {
                return ArenaMap.None;
            }

            // Rounds are 1-based; round 0 or any round past the plan gives None.
            int i = round - 1;
            if (i < 0 || i >= _plan.Length)
            {
                return ArenaMap.None;
            }

            return _plan[i];
        }

        /// <summary>
        /// Display name for each map; None and any value not listed give an empty string.
        /// </summary>
        internal static string Title(ArenaMap map)
        {
            switch (map)
            {
                case ArenaMap.Benches:
                    return "Benches";
                case ArenaMap.FallGrid:
                    return "Falling Floors";
                case ArenaMap.FallRing:
                    return "Falling Ring";
                case ArenaMap.FallLanes:
                    return "Falling Lanes";
                case ArenaMap.FallSteps:
                    return "Falling Steps";
                case ArenaMap.Movers:
                    return "Movers";
                case ArenaMap.MoveFerry:
                    return "Ferries";
                case ArenaMap.MoveCircle:
                    return "Orbit";
                case ArenaMap.OceanBridge:
                    return "Docks";
                case ArenaMap.IceIsland:
                    return "Snow Island";
                case ArenaMap.IceFallGrid:
                    return "Ice Floors";
                case ArenaMap.IceFallRing:
                    return "Ice Ring";
                case ArenaMap.IceFallLanes:
                    return "Ice Lanes";
                case ArenaMap.IceFallSteps:
                    return "Ice Steps";
                case ArenaMap.IceMovers:
                    return "Ice Movers";
                case ArenaMap.IceMoveFerry:
                    return "Ice Ferries";
                case ArenaMap.IceMoveCircle:
                    return "Ice Orbit";
                case ArenaMap.Seesaw:
                    return "Seesaw";
                case ArenaMap.Elevators:
                    return "Elevators";
                case ArenaMap.DropPath:
                    return "Drop Path";
                case ArenaMap.DualSpin:
                    return "Twin Spinners";
                case ArenaMap.Windmill:
                    return "Windmill";
                case ArenaMap.Cross:
                    return "Cross";
                case ArenaMap.Towers:
                    return "Towers";
                case ArenaMap.Floaters:
                    return "Floaters";
                case ArenaMap.Tightrope:
                    return "Tightrope";
                case ArenaMap.Stairs:
                    return "Stairs";
                case ArenaMap.Hole:
                    return "The Hole";
                case ArenaMap.Pillars:
                    return "Pillars";
                case ArenaMap.Spinner:
                    return "Spinner";
                case ArenaMap.House:
                    return "House";
                case ArenaMap.Tiny:
                    return "Tiny";
                case ArenaMap.Bridge:
                    return "Bridge";
                case ArenaMap.Crates:
                    return "Crates";
                case ArenaMap.Colosseum:
                    return "Colosseum";
                default:
                    return "";
            }
        }

        internal static bool IsIceTheme
        {
            get { return _iceArena; }
        }

        /// <summary>
        /// The seven ice variants of pad layouts; Snow Island is not one, because it repaints the
        /// island instead of building pads.
        /// </summary>
        internal static bool IsIcePadMap(ArenaMap map)
        {
            switch (map)
            {
                case ArenaMap.IceFallGrid:
                case ArenaMap.IceFallRing:
                case ArenaMap.IceFallLanes:
                case ArenaMap.IceFallSteps:
                case ArenaMap.IceMovers:
                case ArenaMap.IceMoveFerry:
                case ArenaMap.IceMoveCircle:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Strips the ice theme, so the build switch and the cooldown check see one layout for both
        /// variants.
        /// </summary>
        internal static ArenaMap LayoutOf(ArenaMap map)
        {
            switch (map)
            {
                case ArenaMap.IceFallGrid:
                    return ArenaMap.FallGrid;
                case ArenaMap.IceFallRing:
                    return ArenaMap.FallRing;
                case ArenaMap.IceFallLanes:
                    return ArenaMap.FallLanes;
                case ArenaMap.IceFallSteps:
                    return ArenaMap.FallSteps;
                case ArenaMap.IceMovers:
                    return ArenaMap.Movers;
                case ArenaMap.IceMoveFerry:
                    return ArenaMap.MoveFerry;
                case ArenaMap.IceMoveCircle:
                    return ArenaMap.MoveCircle;
                default:
                    return map;
            }
        }

        /// <summary>
        /// True when the round's planned map needs a built pad arena rather than nothing or the
        /// repainted island.
        /// </summary>
        internal static bool NeedsSkyArena(int round)
        {
            ArenaMap map;
            map = ForRound(round);
            return map != ArenaMap.None && map != ArenaMap.IceIsland;
        }

        /// <summary>
        /// The spawn for a lone player, which is always the first mark.
        /// </summary>
        internal static bool TryGetSpawn(out Vector3 pos, out float yaw)
        {
            return TryGetSlot(0, 1, out pos, out yaw);
        }

        /// <summary>
        /// Gives false, with the island yaw, when no pad arena or no mark exists. A destroyed mark
        /// at the chosen index also gives false instead of another mark.
        /// </summary>
        internal static bool TryGetSlot(int slot, int count, out Vector3 pos, out float yaw)
        {
            pos = Vector3.zero;
            yaw = _yaw;
            if (!IsActive)
            {
                return false;
            }

            if (_spawns.Count == 0)
            {
                return false;
            }

            if (count < 1)
            {
                count = 1;
            }

            // Slots are spread evenly from the first mark to the last. With four marks and three
            // players, slot 1 gives 0.5 × 3 = 1.5, which Mathf.RoundToInt rounds to 2, so the
            // players get marks 0, 2 and 3.
            int n = _spawns.Count;
            // More players than marks share a mark rather than going unplaced.
            int pick = n == 1
                ? 0
                : Mathf.RoundToInt(Mathf.Clamp01(slot / Mathf.Max(1f, count - 1f)) * (n - 1));
            // Guards that keep pick inside the list.
            if (pick < 0)
            {
                pick = 0;
            }

            if (pick >= n)
            {
                pick = n - 1;
            }

            if (_spawns[pick] == null)
            {
                return false;
            }

            pos = _spawns[pick].position;
            // Facing needs two or more marks with both ends present; otherwise the island yaw set
            // at the start stays.
            if (n >= 2 && _spawns[0] != null && _spawns[n - 1] != null)
            {
                // Face the far mark.
                Vector3 face = pick < n / 2 ? _spawns[n - 1].position : _spawns[0].position;
                // Only the horizontal direction counts, so a mark on a higher tier does not tilt
                // the heading.
                face -= pos;
                face.y = 0f;
                // Marks under 0.1 units apart on the ground plane leave the yaw unchanged, since a
                // near-zero vector gives no useful heading.
                if (face.sqrMagnitude > 0.01f)
                {
                    // Atan2(x, z) gives the heading from +Z in radians. Mathf.Rad2Deg converts it
                    // to degrees for a Y rotation.
                    yaw = Mathf.Atan2(face.x, face.z) * Mathf.Rad2Deg;
                }
            }

            return true;
        }

        /// <summary>
        /// Picks a random point on the arena's surfaces, falling back to a spawn mark; false when
        /// no pad arena stands.
        /// </summary>
        internal static bool TryRandomDrop(out Vector3 pos)
        {
            pos = Vector3.zero;
            if (!IsActive || _root == null)
            {
                return false;
            }

            // All colliders under the root, those on spinners and movers read where they are at
            // this moment.
            Collider[] cols = _root.GetComponentsInChildren<Collider>();
            // Level and jumpable layers; each read is guarded so a failure keeps what was
            // gathered, and an empty mask falls back to Unity's default layers.
            int mask = 0;
            try
            {
                mask = (int) GameInfo.LevelLayer;
            }
            catch
            {
            }

            try
            {
                mask |= (int) GameInfo.CanJumpOnLayers;
            }
            catch
            {
            }

            if (mask == 0)
            {
                mask = Physics.DefaultRaycastLayers;
            }

            if (cols != null && cols.Length > 0)
            {
                // Up to fourteen attempts, each with a random collider and a random point over its
                // bounds.
                for (int t = 0; t < 14; t++)
                {
                    Collider col;
                    col = cols[UnityEngine.Random.Range(0, cols.Length)];
                    if (col == null)
                    {
                        continue;
                    }

                    Bounds b;
                    b = col.bounds;
                    Vector3 origin;
                    // The ray starts 2.4 above the chosen collider's top and reaches 10 down, so
                    // it can land up to 7.6 below that top.
                    origin = new Vector3(UnityEngine.Random.Range(b.min.x, b.max.x), b.max.y + 2.4f, UnityEngine.Random.Range(b.min.z, b.max.z));
                    RaycastHit hit;
                    if (Physics.Raycast(origin, Vector3.down, out hit, 10f, mask, QueryTriggerInteraction.Ignore))
                    {
                        // Hits on anything outside the arena are rejected, so the point always
                        // lies on an arena surface.
                        if (hit.transform != null && hit.transform.IsChildOf(_root.transform))
                        {
                            pos = hit.point;
                            return true;
                        }
                    }
                }
            }

            if (_spawns.Count == 0)
            {
                return false;
            }

            int idx;
            // Fallback: a random mark, whose position already sits 1.05 above its surface.
            idx = UnityEngine.Random.Range(0, _spawns.Count);
            if (_spawns[idx] == null)
            {
                return false;
            }

            pos = _spawns[idx].position;
            return true;
        }

        internal static void Destroy()
        {
            // Snow, island visibility and physics materials are restored before the root goes, so
            // every saved arena collider still exists when its old material is put back.
            PvpBoats.Wipe();
            RestoreSnow();
            RestoreIsland();
            RestoreSlip();
            _spawns.Clear();
            if (_root != null)
            {
                // Destroy is deferred to the end of the frame. _root is switched off and cleared at
                // once so nothing below, FindOpenWater's rays included, still uses it.
                _root.SetActive(false);
                UnityEngine.Object.Destroy(_root);
            }
            // Generated rock meshes are assets that Unity does not free when the objects using
            // them are destroyed, so each is destroyed here.
            for (int i = 0; i < _forms.Count; i++)
                UnityEngine.Object.Destroy(_forms[i]);
            _forms.Clear();

            // Cleared last, so IsActive and IsLive read false for the rest of this frame.
            _root = null;
            _built = ArenaMap.None;
            _iceArena = false;
        }

        /// <summary>
        /// Adds a spawn transform from outside; null and repeats are ignored, unlike Mark, which
        /// always appends.
        /// </summary>
        internal static void AddSpawn(Transform mark)
        {
            if (mark != null && !_spawns.Contains(mark))
            {
                _spawns.Add(mark);
            }
        }

        /// <summary>
        /// Returns false for None and Benches after still tearing down the previous arena. Snow
        /// Island repaints instead of building; every other map gets a root, a layout and a hidden
        /// island, plus slippery colliders and snowfall for ice variants.
        /// </summary>
        internal static bool Build(ArenaMap map, int playerCount)
        {
            // Always first, so the previous arena's saved scene changes are restored before new
            // ones are recorded.
            Destroy();
            if (map == ArenaMap.None || map == ArenaMap.Benches)
            {
                return false;
            }

            if (map == ArenaMap.IceIsland)
            {
                PaintSnowIsland();
                _built = ArenaMap.IceIsland;
                _snowSceneKey = SnowSceneKey();
                Debug.Log("[HowToFishPvp] Snow Island on island=" + PvpSession.IslandIndex + " key=" + _snowSceneKey);
                return true;
            }
            // Set before any pad exists, because SurfMat reads it to give ice pads the snow
            // material.
            _iceArena = IsIcePadMap(map);
            ArenaMap layout;
            layout = LayoutOf(map);
            // Textures must be gathered before the layout runs, since each pad takes its material
            // as it is created.
            HarvestMats();
            _layer = FirstJumpLayer();
            Vector3 spawn;
            float islandYaw;
            // Island spawn point first, then the local player, then the world origin.
            if (!TryIslandSpawn(out spawn, out islandYaw))
            {
                if (Player.LocalPlayer != null && Player.LocalPlayer.Transform != null)
                {
                    spawn = Player.LocalPlayer.Transform.position;
                }
                else
                {
                    spawn = Vector3.zero;
                }
            }

            _yaw = islandYaw;
            float water;
            water = 0f;
            // Height at the spawn point, then the global WaterHeight, then 0 when both throw.
            try
            {
                water = WaterManager.GetWaterHeight(spawn);
            }
            catch
            {
                try
                {
                    water = WaterManager.WaterHeight;
                }
                catch
                {
                }
            }

            Vector3 open;
            // The arena goes to a spot away from the island where the ground is at or under water
            // level.
            open = FindOpenWater(spawn, water);
            Vector3 pos;
            // Sky layouts hover SkyAboveWater over the water; the dock layout sits on it.
            pos = layout == ArenaMap.OceanBridge
                ? new Vector3(open.x, water, open.z)
                : new Vector3(open.x, water + SkyAboveWater, open.z);
            _root = new GameObject("HowToFishPvpArena");
            _root.layer = _layer;
            try
            {
                // Assigning an undefined tag throws in Unity, so without a Level tag the root just
                // stays untagged.
                _root.tag = "Level";
            }
            catch
            {
            }

            _root.transform.position = pos;
            // Moved before the layout is built, so every child is created under a root already in
            // the island's scene.
            MoveToIslandScene(_root);
            // Each layout builds in the root's local space, so all coordinates in the builders are
            // offsets from the root position.
            switch (layout)
            {
                case ArenaMap.Towers:
                    BuildTowers();
                    break;
                case ArenaMap.Floaters:
                    BuildFloaters();
                    break;
                case ArenaMap.Tightrope:
                    BuildTightrope();
                    break;
                case ArenaMap.Stairs:
                    BuildStairs();
                    break;
                case ArenaMap.Hole:
                    BuildHole();
                    break;
                case ArenaMap.Pillars:
                    BuildPillars();
                    break;
                case ArenaMap.Spinner:
                    BuildSpinner();
                    break;
                case ArenaMap.House:
                    BuildHouse();
                    break;
                case ArenaMap.Tiny:
                    BuildTiny();
                    break;
                case ArenaMap.Bridge:
                    BuildBridge();
                    break;
                case ArenaMap.Crates:
                    BuildCrates();
                    break;
                case ArenaMap.Colosseum:
					BuildColosseum();
					break;
				case ArenaMap.FallGrid:
                    BuildFallGrid();
                    break;
                case ArenaMap.FallRing:
                    BuildFallRing();
                    break;
                case ArenaMap.FallLanes:
                    BuildFallLanes();
                    break;
                case ArenaMap.FallSteps:
                    BuildFallSteps();
                    break;
                case ArenaMap.Seesaw:
                    BuildSeesaw();
                    break;
                case ArenaMap.Movers:
                    BuildMovers();
                    break;
                case ArenaMap.MoveFerry:
                    BuildMoveFerry();
                    break;
                case ArenaMap.MoveCircle:
                    BuildMoveCircle();
                    break;
                case ArenaMap.Elevators:
                    BuildElevators();
                    break;
                case ArenaMap.DropPath:
                    BuildDropPath();
                    break;
                case ArenaMap.DualSpin:
                    BuildDualSpin();
                    break;
                case ArenaMap.Windmill:
                    BuildWindmill();
                    break;
                case ArenaMap.Cross:
                    BuildCross();
                    break;
                case ArenaMap.OceanBridge:
                    BuildOceanBridge();
                    break;
            }

            // Hiding runs after building, so KeepVisible already sees the new pads as children of
            // the root and spares them.
            HideIsland();
            if (_iceArena)
            {
                // Slip is applied only once every pad exists, so each collider is covered.
                ApplyArenaSlippery();
                SpawnSnowFall();
            }
            // Pushes the new transforms to the physics scene at once, so raycasts such as
            // TryRandomDrop's hit the new colliders before the next physics step.
            Physics.SyncTransforms();
            // Set last, so IsActive stays false while the arena is half built.
            _built = map;
            Debug.Log("[HowToFishPvp] Arena " + map + (_iceArena ? " (ice)" : "") + " at " + pos);
            return true;
        }

        private static void BuildTowers()
        {
            // Two three-tier stacks at x = ±7. The top tier's centre at 5.7 with half height 0.325
            // puts its top at 6.025, just under the marks at 6.2.
            Stack(-7f);
            Stack(7f);
            // A bridge between the stacks.
            Box(new Vector3(-2.3f, 3.25f, 0f), new Vector3(2.6f, 0.35f, 0.75f), true);
            // The two halves span x −3.6 to −1.0 and 1.0 to 3.6, leaving a two-unit gap in the
            // middle.
            Box(new Vector3(2.3f, 3.25f, 0f), new Vector3(2.6f, 0.35f, 0.75f), true);
            // Low blocks on both sides of the bridge at z = ±4.2.
            Box(new Vector3(0f, 1.1f, 4.2f), new Vector3(2.4f, 0.5f, 2.4f), false);
            Box(new Vector3(0f, 1.1f, -4.2f), new Vector3(2.4f, 0.5f, 2.4f), false);
            Mark(new Vector3(-7f, 6.2f, 0f));
            Mark(new Vector3(7f, 6.2f, 0f));
        }

        private static void Stack(float x)
        {
            // Tiers shrink from 5 to 3.6 to 2.8 units square as their centres rise from 0.4 to
            // 3.15 to 5.7.
            Box(new Vector3(x, 0.4f, 0f), new Vector3(5f, 0.8f, 5f), false);
            Box(new Vector3(x, 3.15f, 0f), new Vector3(3.6f, 0.7f, 3.6f), false);
            Box(new Vector3(x, 5.7f, 0f), new Vector3(2.8f, 0.65f, 2.8f), false);
        }

        private static void BuildFloaters()
        {
            // A wide scatter, so a knockback has somewhere to go when nobody is there.
            Box(new Vector3(-8.5f, 0.4f, -3.5f), new Vector3(2.6f, 0.7f, 2.6f), false);
            Box(new Vector3(-4f, 1.6f, 4.2f), new Vector3(2.2f, 0.55f, 2.2f), true);
            Box(new Vector3(0f, 0.35f, 0f), new Vector3(3.4f, 0.7f, 3.4f), false);
            Box(new Vector3(5.5f, 2.3f, -5f), new Vector3(2.3f, 0.55f, 2.3f), false);
            Box(new Vector3(7.2f, 0.45f, 3.2f), new Vector3(2.8f, 0.7f, 2.8f), false);
            Box(new Vector3(-6.2f, 3.6f, 1.2f), new Vector3(1.9f, 0.5f, 1.9f), true);
            Box(new Vector3(2.2f, 4.4f, 6f), new Vector3(2.1f, 0.5f, 2.1f), false);
            Box(new Vector3(-1.2f, 2.9f, -7.2f), new Vector3(2.2f, 0.5f, 2.2f), true);
            Box(new Vector3(8f, 3.2f, -1f), new Vector3(1.8f, 0.5f, 1.8f), false);
            Box(new Vector3(0f, 5.6f, 0f), new Vector3(1.7f, 0.45f, 1.7f), false);
            // Marks stand on the two low, wide pads at opposite corners, whose tops are at 0.75
            // and 0.8.
            Mark(new Vector3(-8.5f, 0.85f, -3.5f));
            Mark(new Vector3(7.2f, 0.9f, 3.2f));
        }

        private static void BuildTightrope()
        {
            // Narrow enough that getting knocked off is the whole point.
            Box(new Vector3(0f, 0.22f, 0f), new Vector3(18f, 0.44f, 0.62f), true);
            // End pads at x = ±9.2, 2.6 wide, overlap the rope's ends at x = ±9, so the rope joins
            // both.
            Box(new Vector3(-9.2f, 0.45f, 0f), new Vector3(2.6f, 0.9f, 2.6f), false);
            Box(new Vector3(9.2f, 0.45f, 0f), new Vector3(2.6f, 0.9f, 2.6f), false);
            Box(new Vector3(0f, 0.3f, 3.6f), new Vector3(1.9f, 0.45f, 1.9f), false);
            Box(new Vector3(0f, 0.3f, -3.6f), new Vector3(1.9f, 0.45f, 1.9f), false);
            // Two raised wooden platforms over the rope at x = ±4.5.
            Box(new Vector3(-4.5f, 1.8f, 0f), new Vector3(1.5f, 0.35f, 1.5f), true);
            Box(new Vector3(4.5f, 1.8f, 0f), new Vector3(1.5f, 0.35f, 1.5f), true);
            Mark(new Vector3(-9.2f, 1f, 0f));
            Mark(new Vector3(9.2f, 1f, 0f));
        }

        private static void BuildStairs()
        {
            // Seven steps, each 2.55 further along x and 0.85 higher, from (−7.6, 0.35) to (7.7,
            // 5.45); every other step is wood.
            for (int i = 0; i < 7; i++)
            {
                float x;
                x = i * 2.55f - 7.6f;
                float y;
                y = 0.35f + i * 0.85f;
                Box(new Vector3(x, y, 0f), new Vector3(3.1f, 0.55f, 3.2f), (i % 2) == 0);
            }

            Box(new Vector3(-7.6f, 0.9f, 4.2f), new Vector3(2.4f, 0.5f, 2.4f), false);
            // Side platforms by the bottom and top steps, on opposite sides of the stairs.
            Box(new Vector3(7.6f, 5.8f, -4.2f), new Vector3(2.4f, 0.5f, 2.4f), false);
            Mark(new Vector3(-7.6f, 0.75f, 0f));
            // The upper mark at 5.8 sits on the top step, whose top face is 5.45 + 0.275 = 5.725.
            Mark(new Vector3(7.7f, 5.8f, 0f));
        }

        private static void BuildHole()
        {
            // A frame around a pit. Knockback over the edge is the plan.
            Box(new Vector3(0f, 0.4f, 6.2f), new Vector3(12.4f, 0.7f, 2.5f), false);
            Box(new Vector3(0f, 0.4f, -6.2f), new Vector3(12.4f, 0.7f, 2.5f), false);
            // Side strips span z −4.95 to 4.95, exactly between the end strips, closing the frame
            // around a hole 9.9 units square.
            Box(new Vector3(6.2f, 0.4f, 0f), new Vector3(2.5f, 0.7f, 9.9f), false);
            Box(new Vector3(-6.2f, 0.4f, 0f), new Vector3(2.5f, 0.7f, 9.9f), false);
            // Four small floating pads at y 2 over the hole's corners, two of them wood.
            Box(new Vector3(4.4f, 2f, 4.4f), new Vector3(2f, 0.5f, 2f), true);
            Box(new Vector3(-4.4f, 2f, -4.4f), new Vector3(2f, 0.5f, 2f), true);
            Box(new Vector3(-4.4f, 2f, 4.4f), new Vector3(2f, 0.5f, 2f), false);
            Box(new Vector3(4.4f, 2f, -4.4f), new Vector3(2f, 0.5f, 2f), false);
            Mark(new Vector3(0f, 0.85f, 6.2f));
            Mark(new Vector3(0f, 0.85f, -6.2f));
        }

        private static void BuildPillars()
        {
            // Stubby pillars of differing heights.
            Pillar(new Vector3(-7.2f, 0f, -5f), 4f);
            Pillar(new Vector3(-2.2f, 0f, 4.4f), 6.2f);
            Pillar(new Vector3(6.4f, 0f, 5.2f), 3.2f);
            Pillar(new Vector3(7f, 0f, -4.2f), 5f);
            Pillar(new Vector3(0f, 0f, 0f), 8f);
            Pillar(new Vector3(-5.2f, 0f, 1.6f), 2.4f);
            Pillar(new Vector3(3f, 0f, -6.4f), 4.4f);
            // Each mark is 0.1 above the top of its pillar, 4 and 3.2 high.
            Mark(new Vector3(-7.2f, 4.1f, -5f));
            Mark(new Vector3(6.4f, 3.3f, 5.2f));
        }

        private static void Pillar(Vector3 basePos, float h)
        {
            // Centred at half height, so each pillar stands from y 0 to y h.
            Box(new Vector3(basePos.x, h * 0.5f, basePos.z), new Vector3(1.85f, h, 1.85f), false);
        }

        private static void BuildSpinner()
        {
            GameObject hub;
            // Everything built on hub turns with it, marks included; TryGetSlot reads their world
            // positions at call time.
            hub = MakeSpin(Vector3.zero, 22f, Vector3.up);
            BoxOn(hub.transform, Vector3.zero, new Vector3(3.2f, 0.8f, 3.2f), false);
            // Two crossed arms, each 16 long, through the hub.
            BoxOn(hub.transform, Vector3.zero, new Vector3(16f, 0.65f, 2.3f), true);
            BoxOn(hub.transform, Vector3.zero, new Vector3(2.3f, 0.65f, 16f), true);
            MarkOn(hub.transform, new Vector3(-6.5f, 0.55f, 0f));
            MarkOn(hub.transform, new Vector3(6.5f, 0.55f, 0f));
        }

        private static void BuildHouse()
        {
            // A rough shell. Hits bounce off the interior walls.
            Box(new Vector3(0f, 0.4f, 0f), new Vector3(14f, 0.8f, 10f), false);
            // Side and back walls rise from 0.4 to 4.6; the front at positive z is open.
            Box(new Vector3(-6.8f, 2.5f, 0f), new Vector3(0.4f, 4.2f, 10f), true);
            Box(new Vector3(6.8f, 2.5f, 0f), new Vector3(0.4f, 4.2f, 10f), true);
            Box(new Vector3(0f, 2.5f, -4.8f), new Vector3(13.6f, 4.2f, 0.4f), true);
            // Three low obstacles inside the room.
            Box(new Vector3(-2.2f, 1.15f, 1.2f), new Vector3(2.2f, 1.5f, 0.55f), false);
            Box(new Vector3(2.6f, 1.05f, -1.4f), new Vector3(2.5f, 1.3f, 0.55f), false);
            Box(new Vector3(0f, 0.95f, -2.8f), new Vector3(2f, 1.1f, 1.6f), false);
            Mark(new Vector3(-5.2f, 0.9f, 2.6f));
            Mark(new Vector3(5.2f, 0.9f, 2.6f));
        }

        private static void BuildTiny()
        {
            // One 2.35-unit pad with marks 1.1 apart, so players start almost touching.
            Box(new Vector3(0f, 0.35f, 0f), new Vector3(2.35f, 0.7f, 2.35f), false);
            Mark(new Vector3(-0.55f, 0.8f, 0f));
            Mark(new Vector3(0.55f, 0.8f, 0f));
        }

        private static void BuildBridge()
        {
            Box(new Vector3(-8.2f, 0.5f, 0f), new Vector3(5.6f, 1f, 5.6f), false);
            Box(new Vector3(8.2f, 0.5f, 0f), new Vector3(5.6f, 1f, 5.6f), false);
            // The two near-side planks run x −6.0 to −0.8 and 0.8 to 6.0, leaving a 1.6-unit gap
            // in the middle, while the far plank at z −0.95 is one piece from −5.7 to 5.7.
            Box(new Vector3(-3.4f, 0.32f, 0.95f), new Vector3(5.2f, 0.38f, 0.62f), true);
            Box(new Vector3(3.4f, 0.32f, 0.95f), new Vector3(5.2f, 0.38f, 0.62f), true);
            Box(new Vector3(0f, 0.32f, -0.95f), new Vector3(11.4f, 0.35f, 0.55f), true);
            // A raised block above the middle.
            Box(new Vector3(0f, 2.4f, 0f), new Vector3(1.8f, 0.4f, 1.8f), false);
            Mark(new Vector3(-8.2f, 1.1f, 0f));
            Mark(new Vector3(8.2f, 1.1f, 0f));
        }

        private static void BuildCrates()
        {
            float s;
            // Crate edge length; the crates are cubes of this size stacked five, three and one
            // high in a pyramid.
            s = 1.9f;
            for (int i = 0; i < 5; i++)
            {
                Box(new Vector3((i - 2) * s, s * 0.5f, 0f), new Vector3(s, s, s), true);
            }

            for (int i2 = 0; i2 < 3; i2++)
            {
                // Only the middle crate of the second row is wood.
                Box(new Vector3((i2 - 1) * s, s * 1.5f, 0f), new Vector3(s, s, s), i2 == 1);
            }

            Box(new Vector3(0f, s * 2.5f, 0f), new Vector3(s, s, s), false);
            Box(new Vector3(-5.6f, 0.7f, 3.4f), new Vector3(2.2f, 1.4f, 2.2f), false);
            Box(new Vector3(5.6f, 0.7f, -3.4f), new Vector3(2.2f, 1.4f, 2.2f), false);
			Box(new Vector3(0f, 0.4f, 4.6f), new Vector3(2.4f, 0.8f, 2.4f), false);
            Box(new Vector3(0f, 0.4f, -4.6f), new Vector3(2.4f, 0.8f, 2.4f), false);
            // Marks stand on the outer crates of the base row at x = ±3.8, whose tops are at 1.9.
            Mark(new Vector3(-3.8f, s + 0.15f, 0f));
            Mark(new Vector3(3.8f, s + 0.15f, 0f));
        }

        private static void BuildColosseum()
        {
            // An outer ring of four 14-long walls on a square at ±8.4.
            Box(new Vector3(0f, 0.4f, 8.4f), new Vector3(14f, 0.75f, 2.6f), false);
            Box(new Vector3(0f, 0.4f, -8.4f), new Vector3(14f, 0.75f, 2.6f), false);
            Box(new Vector3(8.4f, 0.4f, 0f), new Vector3(2.6f, 0.75f, 14f), false);
            Box(new Vector3(-8.4f, 0.4f, 0f), new Vector3(2.6f, 0.75f, 14f), false);
            // Crossed walkways through the middle with a raised block on top.
            Box(new Vector3(0f, 0.45f, 0f), new Vector3(10f, 0.7f, 2.2f), true);
            Box(new Vector3(0f, 0.45f, 0f), new Vector3(2.2f, 0.7f, 10f), true);
            Box(new Vector3(0f, 0.7f, 0f), new Vector3(3f, 0.9f, 3f), false);
            // A three-tier stack on the west wall at x −8.4, carrying the first mark on its top
            // tier.
            Stack(-8.4f);
            // A two-tier tower in the north-east corner, where the other mark stands.
            Box(new Vector3(8.4f, 0.4f, 8.4f), new Vector3(2.8f, 0.8f, 2.8f), false);
            Box(new Vector3(8.4f, 3.15f, 8.4f), new Vector3(2.2f, 0.65f, 2.2f), false);
            Box(new Vector3(-8.4f, 2.1f, 8.4f), new Vector3(2f, 0.5f, 2f), true);
            Box(new Vector3(8.4f, 2.1f, -8.4f), new Vector3(2f, 0.5f, 2f), true);
            Mark(new Vector3(-8.4f, 6.2f, 0f));
            Mark(new Vector3(8.4f, 0.9f, 8.4f));
        }

        private static void BuildFallGrid()
        {
            // Five by five. The four corners never fall.
            int n;
            // step = 2.2 + 0.18 = 2.38 and half = 2 × 2.38 = 4.76, so pads sit at −4.76, −2.38, 0,
            // 2.38 and 4.76 on both axes with 0.18 gaps.
            n = 5;
            float size;
            size = 2.2f;
            float gap;
            gap = 0.18f;
            float step;
            step = size + gap;
            float half;
            half = (n - 1) * 0.5f * step;
            for (int r = 0; r < n; r++)
            {
                for (int c = 0; c < n; c++)
                {
                    Vector3 at;
                    at = new Vector3(-half + c * step, 0.35f, -half + r * step);
                    bool border;
                    // True only at a corner, where row and column both sit at an edge; edge pads
                    // between the corners fall too.
                    border = (c == 0 || c == n - 1) && (r == 0 || r == n - 1);
                    if (border)
                    {
                        Box(at, new Vector3(size, 0.7f, size), false);
                    }
                    else
                    {
                        // The other 21 pads get a Delay of 0.55.
                        FallBox(at, new Vector3(size, 0.7f, size), false, 0.55f);
                    }
                }
            }

            // One mark per corner pad, 0.08 above its top at 0.7.
            SafeMark(new Vector3(-half, 0.35f, -half), 0.7f);
            SafeMark(new Vector3(-half, 0.35f, half), 0.7f);
            SafeMark(new Vector3(half, 0.35f, -half), 0.7f);
            SafeMark(new Vector3(half, 0.35f, half), 0.7f);
        }

        private static void BuildFallRing()
        {
            // Four safe pads in the corners. The ring between them is the trap.
            SafePad(new Vector3(-8.6f, 0.5f, -8.6f), new Vector3(3.4f, 1f, 3.4f));
            SafePad(new Vector3(-8.6f, 0.5f, 8.6f), new Vector3(3.4f, 1f, 3.4f));
            SafePad(new Vector3(8.6f, 0.5f, -8.6f), new Vector3(3.4f, 1f, 3.4f));
            SafePad(new Vector3(8.6f, 0.5f, 8.6f), new Vector3(3.4f, 1f, 3.4f));
            int n;
            // Ten pads 36 degrees apart on a circle of radius 5.1; the corner pads at ±8.6 lie
            // outside it.
            n = 10;
            float radius;
            radius = 5.1f;
            for (int i = 0; i < n; i++)
            {
                float a;
                a = i * Mathf.PI * 2f / n;
                Vector3 at;
                at = new Vector3(Mathf.Cos(a) * radius, 0.38f, Mathf.Sin(a) * radius);
                // Delays cycle 0.45, 0.57, 0.69 round the ring.
                FallBox(at, new Vector3(2.15f, 0.65f, 2.15f), false, 0.45f + (i % 3) * 0.12f);
            }
        }

        private static void BuildFallLanes()
        {
            // Three lanes of falling pads between the safe pads.
            SafePad(new Vector3(-9.2f, 0.5f, -3.2f), new Vector3(3.2f, 1f, 3.2f));
            SafePad(new Vector3(-9.2f, 0.5f, 3.2f), new Vector3(3.2f, 1f, 3.2f));
            SafePad(new Vector3(9.2f, 0.5f, -3.2f), new Vector3(3.2f, 1f, 3.2f));
            SafePad(new Vector3(9.2f, 0.5f, 3.2f), new Vector3(3.2f, 1f, 3.2f));
            float[] lanes;
            // Lanes 2.4 apart; pads 1.85 deep leave 0.55 gaps between lanes.
            lanes = new float[] { -2.4f, 0f, 2.4f };
            for (int l = 0; l < lanes.Length; l++)
            {
                for (int k = 0; k < 5; k++)
                {
                    // Five pads per lane from x −5.2 to 5.2, 2.6 apart with 0.45 gaps, their
                    // delays rising from 0.4 at the west end to 0.72 at the east.
                    FallBox(new Vector3(-5.2f + k * 2.6f, 0.35f, lanes[l]), new Vector3(2.15f, 0.6f, 1.85f), false, 0.4f + k * 0.08f);
                }
            }
        }

        private static void BuildFallSteps()
        {
            // Small narrow pads stepping across. Miss one and there is nothing to catch you.
            SafePad(new Vector3(-9f, 0.5f, -3f), new Vector3(3.2f, 1f, 3.2f));
            SafePad(new Vector3(-9f, 0.5f, 3f), new Vector3(3.2f, 1f, 3.2f));
            SafePad(new Vector3(9f, 0.5f, -3f), new Vector3(3.2f, 1f, 3.2f));
            SafePad(new Vector3(9f, 0.5f, 3f), new Vector3(3.2f, 1f, 3.2f));
            Vector3[] path;
            // Five steps across the middle, rising to 1.05 at the centre, and four flat side pads.
            path = new Vector3[]
            {
                new Vector3(-5.4f, 0.35f, -1.6f),
                new Vector3(-2.6f, 0.7f, 0.4f),
                new Vector3(0f, 1.05f, -0.8f),
                new Vector3(2.6f, 0.7f, 1.4f),
                new Vector3(5.4f, 0.35f, 0.2f),
                new Vector3(-3.8f, 0.35f, 2.6f),
                new Vector3(3.8f, 0.35f, -2.8f),
                new Vector3(0f, 0.35f, 3.2f),
                new Vector3(0f, 0.35f, -3.4f)
            };
            for (int i = 0; i < path.Length; i++)
            {
                float side;
                // Sizes cycle 1.7, 1.95, 2.2 and delays 0.38, 0.48, 0.58, 0.68.
                side = 1.7f + (i % 3) * 0.25f;
                FallBox(path[i], new Vector3(side, 0.55f, side), false, 0.38f + (i % 4) * 0.1f);
            }
        }

        private static void BuildSeesaw()
        {
            GameObject anchor;
            anchor = new GameObject("SeesawAnchor");
            anchor.transform.SetParent(_root.transform, false);
            anchor.transform.localPosition = Vector3.zero;
            Rigidbody anchorBody;
            anchorBody = anchor.AddComponent<Rigidbody>();
            // A kinematic body the joint can connect to without the anchor being moved.
            anchorBody.isKinematic = true;
            anchorBody.useGravity = false;
            GameObject plank;
            // The plank starts as an ordinary pad and then gets a dynamic body; gravity is off, so
            // only contacts and the joint act on it.
            plank = Box(Vector3.zero, new Vector3(14f, 0.5f, 2.6f), true);
            plank.name = "Seesaw";
            Rigidbody body;
            body = plank.AddComponent<Rigidbody>();
            body.mass = 90f;
            body.useGravity = false;
            // Damping stops the plank swinging like a pendulum.
            body.linearDamping = 1.1f;
            body.angularDamping = 3.6f;
            // Centre of mass 0.2 below the plank's middle.
            body.centerOfMass = new Vector3(0f, -0.2f, 0f);
            // Position and yaw are frozen; pitch and roll stay free.
            body.constraints = RigidbodyConstraints.FreezePosition | RigidbodyConstraints.FreezeRotationY;
            ConfigurableJoint joint;
            joint = plank.AddComponent<ConfigurableJoint>();
            // The joint ties the plank to the anchor: linear motion and yaw are locked, pitch and
            // roll limited.
            joint.connectedBody = anchorBody;
            joint.autoConfigureConnectedAnchor = true;
            joint.xMotion = ConfigurableJointMotion.Locked;
            joint.yMotion = ConfigurableJointMotion.Locked;
            joint.zMotion = ConfigurableJointMotion.Locked;
            joint.angularYMotion = ConfigurableJointMotion.Locked;
            joint.angularXMotion = ConfigurableJointMotion.Limited;
            joint.angularZMotion = ConfigurableJointMotion.Limited;
            SoftJointLimit lim = new SoftJointLimit();
            lim.limit = 18f;
            // ±18 degrees about the joint's X axis; the Z limit is symmetric, so it uses 18 as
            // well.
            joint.lowAngularXLimit = new SoftJointLimit() { limit = -18f };
            joint.highAngularXLimit = lim;
            joint.angularZLimit = lim;
            // A spring pulls the plank back towards level.
            joint.rotationDriveMode = RotationDriveMode.Slerp;
            // Spring 70 and damper 22 drive towards targetRotation identity, the rotation the
            // joint starts in; the very large maximum force keeps the drive from being capped.
            joint.slerpDrive = new JointDrive() { positionSpring = 70f, positionDamper = 22f, maximumForce = 1e9f };
            joint.targetRotation = Quaternion.identity;
            // A block under the pivot.
            Box(new Vector3(0f, -0.55f, 0f), new Vector3(1.6f, 0.7f, 1.6f), false);
            // Marks 5.8 out on each end of the plank.
            Mark(new Vector3(-5.8f, 0.4f, 0f));
            Mark(new Vector3(5.8f, 0.4f, 0f));
        }

        private static void BuildMovers()
        {
            // Platforms that slide past each other. Timing decides who gets on which half.
            SafePad(new Vector3(-9f, 0.5f, -3.2f), new Vector3(3.3f, 1f, 3.3f));
            SafePad(new Vector3(-9f, 0.5f, 3.2f), new Vector3(3.3f, 1f, 3.3f));
            SafePad(new Vector3(9f, 0.5f, -3.2f), new Vector3(3.3f, 1f, 3.3f));
            SafePad(new Vector3(9f, 0.5f, 3.2f), new Vector3(3.3f, 1f, 3.3f));
            // Three lanes at x −4, 0 and 4 between z −3.5 and 3.5 with period 4.2; the middle lane
            // starts at the other end, and phases 0, 1.5 and 3 stagger them.
            MoveBox(new Vector3(-4f, 0.4f, -3.5f), new Vector3(-4f, 0.4f, 3.5f), new Vector3(2.6f, 0.55f, 2.6f), 4.2f, 0f);
            MoveBox(new Vector3(0f, 0.4f, 3.5f), new Vector3(0f, 0.4f, -3.5f), new Vector3(2.6f, 0.55f, 2.6f), 4.2f, 1.5f);
            MoveBox(new Vector3(4f, 0.4f, -3.5f), new Vector3(4f, 0.4f, 3.5f), new Vector3(2.6f, 0.55f, 2.6f), 4.2f, 3f);
        }

        private static void BuildMoveFerry()
        {
            SafePad(new Vector3(-8.6f, 0.5f, -8.6f), new Vector3(3.4f, 1f, 3.4f));
            SafePad(new Vector3(8.6f, 0.5f, -8.6f), new Vector3(3.4f, 1f, 3.4f));
            SafePad(new Vector3(-8.6f, 0.5f, 8.6f), new Vector3(3.4f, 1f, 3.4f));
            SafePad(new Vector3(8.6f, 0.5f, 8.6f), new Vector3(3.4f, 1f, 3.4f));
            // The same pattern with longer travel and period 5, plus a fourth pad crossing along x
            // at y 0.9 with period 6.2.
            MoveBox(new Vector3(-3.4f, 0.4f, -4.2f), new Vector3(-3.4f, 0.4f, 4.2f), new Vector3(2.5f, 0.55f, 2.5f), 5f, 0f);
            MoveBox(new Vector3(0f, 0.4f, 4.2f), new Vector3(0f, 0.4f, -4.2f), new Vector3(2.5f, 0.55f, 2.5f), 5f, 1.6f);
            MoveBox(new Vector3(3.4f, 0.4f, -4.2f), new Vector3(3.4f, 0.4f, 4.2f), new Vector3(2.5f, 0.55f, 2.5f), 5f, 3.2f);
            MoveBox(new Vector3(-6.2f, 0.9f, 0f), new Vector3(6.2f, 0.9f, 0f), new Vector3(2.2f, 0.5f, 2.2f), 6.2f, 0.8f);
        }

        private static void BuildMoveCircle()
        {
            SafePad(new Vector3(-9.2f, 0.5f, -9.2f), new Vector3(3.3f, 1f, 3.3f));
            SafePad(new Vector3(-9.2f, 0.5f, 9.2f), new Vector3(3.3f, 1f, 3.3f));
            SafePad(new Vector3(9.2f, 0.5f, -9.2f), new Vector3(3.3f, 1f, 3.3f));
            SafePad(new Vector3(9.2f, 0.5f, 9.2f), new Vector3(3.3f, 1f, 3.3f));
            // Five pads 72 degrees apart, the phase being in radians, on a circle of radius 4.4
            // with period 7.5.
            for (int i = 0; i < 5; i++)
            {
                float phase;
                phase = i * Mathf.PI * 2f / 5f;
                OrbitBox(Vector3.zero, 4.4f, new Vector3(2.35f, 0.55f, 2.35f), 7.5f, phase);
            }
        }

        // Pads rise and come back down. The middle one runs opposite to its
        // neighbours, so the way across keeps changing.
        private static void BuildElevators()
        {
            SafePad(new Vector3(-8f, 0.5f, 0f), new Vector3(3.2f, 1f, 3.2f));
            SafePad(new Vector3(8f, 0.5f, 0f), new Vector3(3.2f, 1f, 3.2f));
            // The outer pads travel from 0.4 up to 6.5; the middle one starts at the top while the
            // left starts at the bottom with the same phase.
            MoveBox(new Vector3(-3.5f, 0.4f, 0f), new Vector3(-3.5f, 6.5f, 0f), new Vector3(2.8f, 0.55f, 2.8f), 5.5f, 0f);
            MoveBox(new Vector3(0f, 6.5f, 0f), new Vector3(0f, 0.4f, 0f), new Vector3(2.8f, 0.55f, 2.8f), 5.5f, 0f);
            // Phase 2.7 sets the right pad apart from both.
            MoveBox(new Vector3(3.5f, 0.4f, 0f), new Vector3(3.5f, 6.5f, 0f), new Vector3(2.8f, 0.55f, 2.8f), 5.5f, 2.7f);
        }

        // A path that is only there while you are crossing it. Standing still on it
        // is how you lose, which makes the centre the one place you cannot sit.
        private static void BuildDropPath()
        {
            SafePad(new Vector3(-9f, 0.5f, 0f), new Vector3(3.6f, 1f, 3.6f));
            SafePad(new Vector3(9f, 0.5f, 0f), new Vector3(3.6f, 1f, 3.6f));
            for (int i = 0; i < 6; i++)
            {
                // Six wooden pads 2.2 apart, alternating z = ±0.9 so the path zigzags, each with
                // Delay 0.4.
                FallBox(new Vector3(-5.5f + i * 2.2f, 0.35f, i % 2 == 0 ? 0.9f : -0.9f), new Vector3(1.8f, 0.55f, 1.8f), true, 0.4f);
            }
        }

        // Two spinners counter-rotating at the centre. Entering near a hub throws
        // you the way it is going at that moment, not back towards your corner.
        private static void BuildDualSpin()
        {
            GameObject a;
            // Hubs at x = ±5.5 with 10-long arms reaching 5 from each hub, so when both point
            // along x their tips come within one unit of each other.
            a = MakeSpin(new Vector3(-5.5f, 0f, 0f), 20f, Vector3.up);
            BoxOn(a.transform, Vector3.zero, new Vector3(10f, 0.6f, 2.1f), true);
            BoxOn(a.transform, Vector3.zero, new Vector3(2.1f, 0.6f, 10f), true);
            BoxOn(a.transform, Vector3.zero, new Vector3(2.4f, 0.75f, 2.4f), false);
            GameObject b;
            // A negative speed turns the second hub the other way.
            b = MakeSpin(new Vector3(5.5f, 0f, 0f), -20f, Vector3.up);
            BoxOn(b.transform, Vector3.zero, new Vector3(10f, 0.6f, 2.1f), true);
            BoxOn(b.transform, Vector3.zero, new Vector3(2.1f, 0.6f, 10f), true);
            BoxOn(b.transform, Vector3.zero, new Vector3(2.4f, 0.75f, 2.4f), false);
            // The marks are children of the hubs and ride with them.
            MarkOn(a.transform, new Vector3(-4f, 0.5f, 0f));
            MarkOn(b.transform, new Vector3(4f, 0.5f, 0f));
        }

        // A spinner with four arms and nothing else, so the sweep is the whole game.
        private static void BuildWindmill()
        {
            SafePad(new Vector3(-8.5f, 0.5f, 0f), new Vector3(3.4f, 1f, 3.4f));
            SafePad(new Vector3(8.5f, 0.5f, 0f), new Vector3(3.4f, 1f, 3.4f));
            GameObject hub;
            // The hub turns about the forward axis, so its arms sweep an upright plane; with the
            // hub at 4.2 and 7-unit arms the tips reach from −2.8 to 11.2.
            hub = MakeSpin(new Vector3(0f, 4.2f, 0f), 28f, Vector3.forward);
            BoxOn(hub.transform, Vector3.zero, new Vector3(14f, 0.7f, 1.8f), true);
            BoxOn(hub.transform, Vector3.zero, new Vector3(1.8f, 14f, 0.7f), true);
            BoxOn(hub.transform, Vector3.zero, new Vector3(2.2f, 2.2f, 2.2f), false);
        }

        // A static cross: bridges either way and a raised block in the middle,
        // which is the only thing worth holding.
        private static void BuildCross()
        {
            Box(new Vector3(0f, 0.4f, 0f), new Vector3(16f, 0.75f, 3.2f), false);
            Box(new Vector3(0f, 0.4f, 0f), new Vector3(3.2f, 0.75f, 16f), false);
            // The centre block sits 0.85 up with its top at 1.15, above the bridge tops at 0.775.
            Box(new Vector3(0f, 0.85f, 0f), new Vector3(3.6f, 0.6f, 3.6f), true);
            // Two floating wood pads over the arms at x = ±6.5.
            Box(new Vector3(6.5f, 1.8f, 0f), new Vector3(2f, 0.45f, 2f), true);
            Box(new Vector3(-6.5f, 1.8f, 0f), new Vector3(2f, 0.45f, 2f), true);
            // Marks at x = ±7.2 on the east-west bridge.
            Mark(new Vector3(-7.2f, 0.9f, 0f));
            Mark(new Vector3(7.2f, 0.9f, 0f));
        }

        private static void BuildOceanBridge()
        {
            // Dock planks from the game where one can be found, plain wood boxes otherwise.
            Mesh mesh;
            Material[] mats;
            FindPlankAsset(out mesh, out mats);
            float hole;
            // hole is the open square in the middle and width each dock's depth: span = 16.9 and
            // side = 6.35, so long runs at z = ±6.35 cover x −8.45 to 8.45 and short runs at x =
            // ±6.35 fill z −4.25 to 4.25 between them.
            hole = 8.5f;
            float width;
            width = 4.2f;
            float thick;
            thick = 0.5f;
            float deckY;
            // For this layout the root sits at water height, so the deck's middle is 0.62 above
            // the water and its top at 0.87.
            deckY = 0.62f;
            float span;
            span = hole + width * 2f;
            float side;
            side = (hole + width) * 0.5f;
            LayDockRun(mesh, mats, new Vector3(0f, deckY, side), new Vector3(span, thick, width));
            LayDockRun(mesh, mats, new Vector3(0f, deckY, -side), new Vector3(span, thick, width));
            LayDockRun(mesh, mats, new Vector3(side, deckY, 0f), new Vector3(width, thick, hole));
            LayDockRun(mesh, mats, new Vector3(-side, deckY, 0f), new Vector3(width, thick, hole));
            float top;
            top = deckY + thick * 0.5f;
            // One mark in each corner where two runs meet.
            Mark(new Vector3(-side, top, -side));
            Mark(new Vector3(-side, top, side));
            Mark(new Vector3(side, top, -side));
            Mark(new Vector3(side, top, side));
            Debug.Log("[HowToFishPvp] Ocean docks mesh=" + (mesh != null ? mesh.name : "wood box") + " hole=" + hole);
        }

        /// <summary>
        /// A dock run is a tagged object with one box collider of the full run size; its visible
        /// part is tiled planks when a mesh was found, otherwise a cube.
        /// </summary>
        private static void LayDockRun(Mesh mesh, Material[] mats, Vector3 center, Vector3 size)
        {
            GameObject r;
            r = new GameObject("OceanDock");
            r.layer = _layer;
            try
            {
                r.tag = "Level";
            }
            catch
            {
            }

            r.transform.SetParent(_root.transform, false);
            r.transform.localPosition = center;
            r.transform.localRotation = Quaternion.identity;
            BoxCollider bc;
            bc = r.AddComponent<BoxCollider>();
            bc.center = Vector3.zero;
            bc.size = size;
            if (mesh != null)
            {
                TilePlanks(r, mesh, mats, size);
            }
            else
            {
                StampCube(r, size, true);
            }
        }

        // Tile one plank mesh along its long axis until the run is covered.
        private static void TilePlanks(GameObject dest, Mesh mesh, Material[] mats, Vector3 size)
        {
            Vector3 msz;
            msz = mesh.bounds.size;
            // Near-zero mesh extents are replaced by 1 so the divisions below stay finite.
            if (msz.x < 0.05f)
            {
                msz.x = 1f;
            }

            if (msz.y < 0.05f)
            {
                msz.y = 1f;
            }

            if (msz.z < 0.05f)
            {
                msz.z = 1f;
            }

            bool onX;
            // The plank's long axis and the run's long axis are found separately; a 90 degree turn
            // lines them up when they differ.
            onX = msz.x >= msz.z;
            float along;
            along = onX ? msz.x : msz.z;
            float across;
            across = onX ? msz.z : msz.x;
            bool spanX;
            spanX = size.x >= size.z;
            float spanLen;
            spanLen = spanX ? size.x : size.z;
            float spanCross;
            spanCross = spanX ? size.z : size.x;
            int count;
            // Run length over plank length, at least 1, with planks under 0.85 treated as 0.85.
            // Example: a plank 2 long on the 16.9 run gives round(8.45) = 8 planks, each stretched
            // to 16.9 / 8 = 2.1125.
            count = Mathf.Max(1, Mathf.RoundToInt(spanLen / Mathf.Max(0.85f, along)));
            float step;
            step = spanLen / count;
            float turn;
            turn = onX == spanX ? 0f : 90f;
            Vector3 scale;
            // For that plank, 0.3 wide and 0.1 thick, on a 16.9 by 0.5 by 4.2 run, the scale is
            // (1.056, 5, 14), so each plank spans the run's full width and thickness.
            scale = onX
                ? new Vector3(step / along, size.y / msz.y, spanCross / across)
                : new Vector3(spanCross / across, size.y / msz.y, step / along);
            // The scale is in the mesh's own axes, which turn with the plank, so the long axis
            // takes the step and the short one the run's width whether the plank is turned or not.

            for (int i = 0; i < count; i++)
            {
                float pos;
                // Plank centres from one end of the run: for 8 planks, −8.45 + 2.1125 × (i + 0.5).
                pos = -spanLen * 0.5f + step * (i + 0.5f);
                Vector3 local;
                local = spanX ? new Vector3(pos, 0f, 0f) : new Vector3(0f, 0f, pos);
                AddMeshPart(dest, mesh, mats, local, Quaternion.Euler(0f, turn, 0f), scale);
            }
        }

        /// <summary>
        /// Chooses the best plank mesh among loaded MeshFilters and their materials, ranked by
        /// PlankRank where lower is better. It leaves mesh and mats null when nothing ranks
        /// below 99.
        /// </summary>
        private static void FindPlankAsset(out Mesh mesh, out Material[] mats)
        {
            mesh = null;
            mats = null;
            int best;
            best = 99;
            try
            {
                MeshFilter[] mfs;
                mfs = Resources.FindObjectsOfTypeAll<MeshFilter>();
                if (mfs != null)
                {
                    for (int i = 0; i < mfs.Length; i++)
                    {
                        MeshFilter mf;
                        mf = mfs[i];
                        if (mf == null || mf.sharedMesh == null)
                        {
                            continue;
                        }

                        // The arena's own meshes are never candidates.
                        if (_root != null && mf.transform.IsChildOf(_root.transform))
                        {
                            continue;
                        }

                        int rank;
                        // Ranked on the object's name and the mesh's name together.
                        rank = PlankRank(mf.gameObject.name + " " + mf.sharedMesh.name, mf.sharedMesh);
                        if (rank >= best)
                        {
                            continue;
                        }

                        best = rank;
                        mesh = mf.sharedMesh;
                        MeshRenderer mr;
                        mr = mf.GetComponent<MeshRenderer>();
                        // Materials come from the renderer beside the filter when it has any.
                        if (mr != null && mr.sharedMaterials != null && mr.sharedMaterials.Length > 0)
                        {
                            mats = mr.sharedMaterials;
                        }

                        // A mesh named exactly plank cannot be beaten, so the search stops.
                        if (rank == 0)
                        {
                            break;
                        }
                    }
                }
            }
            catch
            {
            }

            if (mesh != null)
            {
                return;
            }

            // Fall back to any loaded mesh with a plank-like name.
            try
            {
                Mesh[] all;
                // This pass also sees meshes no scene object uses, but finds no materials, so
                // those planks get SurfMat's material in AddMeshPart.
                all = Resources.FindObjectsOfTypeAll<Mesh>();
                if (all == null)
                {
                    return;
                }

                for (int i = 0; i < all.Length; i++)
                {
                    Mesh m;
                    m = all[i];
                    // UsablePropMesh also refuses merged meshes and vertex counts outside its
                    // range.
                    if (m == null || !UsablePropMesh(m))
                    {
                        continue;
                    }

                    int rank;
                    rank = PlankRank(m.name, m);
                    if (rank < best)
                    {
                        best = rank;
                        mesh = m;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lower is better and 99 means unusable. The exact and partial plank tests read only the
        /// mesh's own name, while the wider dock words may also come from the object name: an
        /// object Pier_Left with a mesh named Cube ranks 3.
        /// </summary>
        private static int PlankRank(string name, Mesh m)
        {
            if (m == null)
            {
                return 99;
            }

            string n;
            n = name.ToLowerInvariant();
            // Curved, combined and batched meshes are refused outright.
            if (n.IndexOf("curve") >= 0 || n.IndexOf("combined") >= 0 || n.IndexOf("batch") >= 0)
            {
                return 99;
            }

            Vector3 sz;
            sz = m.bounds.size;
            float longest;
            longest = Mathf.Max(sz.x, Mathf.Max(sz.y, sz.z));
            // Meshes whose longest side is under 0.35 or over 22 units are refused.
            if (longest < 0.35f || longest > 22f)
            {
                return 99;
            }

            string asset;
            asset = m.name.ToLowerInvariant();
            if (asset == "plank")
            {
                return 0;
            }

            if (asset.IndexOf("plank") >= 0)
            {
                return 1;
            }

            // Either name may supply docks for rank 2, but dock only counts in the mesh name for
            // rank 3.
            if (asset.IndexOf("docks") >= 0 || n.IndexOf("docks") >= 0)
            {
                return 2;
            }

            if (asset.IndexOf("dock") >= 0 || n.IndexOf("pier") >= 0 || n.IndexOf("walkway") >= 0
                || n.IndexOf("boardwalk") >= 0 || n.IndexOf("jetty") >= 0)
            {
                return 3;
            }

            return 99;
        }

        /// <summary>
        /// Creates an empty hub at localPos under the root with a kinematic, interpolated body and
        /// a PvpSpin given deg and axis; callers attach pads to it with BoxOn so they turn with it.
        /// </summary>
        private static GameObject MakeSpin(Vector3 localPos, float deg, Vector3 axis)
        {
            GameObject g;
            g = new GameObject("Spinner");
            g.layer = _layer;
            g.transform.SetParent(_root.transform, false);
            g.transform.localPosition = localPos;
            Rigidbody body;
            body = g.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            PvpSpin spin;
            spin = g.AddComponent<PvpSpin>();
            spin.DegPerSec = deg;
            spin.Axis = axis;
            return g;
        }

        // A floor that drops shortly after somebody steps on it.
        private static GameObject FallBox(Vector3 localPos, Vector3 size, bool wood, float delay)
        {
            GameObject g;
            g = Box(localPos, size, wood);
            Rigidbody body;
            // Starts kinematic with gravity off; the mass and continuous collision detection only
            // matter if the body is later made dynamic.
            body = g.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            body.mass = 50f;
            body.collisionDetectionMode = CollisionDetectionMode.Continuous;
            PvpFallPad pad;
            pad = g.AddComponent<PvpFallPad>();
            // The delay is passed through from the layout unchanged.
            pad.Delay = delay;
            return g;
        }

        private static GameObject MoveBox(Vector3 a, Vector3 b, Vector3 size, float period, float phase)
        {
            GameObject g;
            // The box is created at a, the first end of its path.
            g = Box(a, size, false);
            Rigidbody body;
            body = g.AddComponent<Rigidbody>();
            // Kinematic, and the behaviour sets position itself. A velocity driven
            // dynamic body just gets shoved aside when a diver hits it.
            body.isKinematic = true;
            body.useGravity = false;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            PvpMovePad pad;
            pad = g.AddComponent<PvpMovePad>();
            // Both ends are in the root's local space, like the box position.
            pad.LocalA = a;
            pad.LocalB = b;
            pad.Period = period;
            pad.Phase = phase;
            return g;
        }

        // A pad that goes round instead of back and forth, so things meet it from
        // every direction rather than one axis.
        private static GameObject OrbitBox(Vector3 center, float radius, Vector3 size, float period, float phase)
        {
            Vector3 start;
            // Start point on the circle for this phase in radians: phase 0 gives center + (radius,
            // 0, 0), phase π/2 gives center + (0, 0, radius).
            start = center + new Vector3(Mathf.Cos(phase) * radius, 0f, Mathf.Sin(phase) * radius);
            GameObject g;
            g = Box(start, size, false);
            Rigidbody body;
            body = g.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            PvpMovePad pad;
            pad = g.AddComponent<PvpMovePad>();
            // For an orbit LocalA holds the centre and LocalB the start point, with Radius set
            // too.
            pad.LocalA = center;
            pad.LocalB = start;
            pad.Radius = radius;
            pad.Period = period;
            pad.Phase = phase;
            return g;
        }

        private static void SafePad(Vector3 localPos, Vector3 size)
        {
            Box(localPos, size, false);
            SafeMark(localPos, size.y);
        }

        private static void SafeMark(Vector3 padCenter, float padHeight)
        {
            // 0.08 above the top face, plus MarkOn's 1.05: a pad centred at 0.5 and 1 high puts
            // the spawn at 1 + 0.08 + 1.05 = 2.13.
            Mark(new Vector3(padCenter.x, padCenter.y + padHeight * 0.5f + 0.08f, padCenter.z));
        }

        private static GameObject Box(Vector3 localPos, Vector3 size, bool wood)
        {
            // Pads placed straight under the root.
            return BoxOn(_root.transform, localPos, size, wood);
        }

        /// <summary>
        /// One pad: an empty object on the arena layer with a box collider of the given size and a
        /// rock visual; its scale stays one, so under the unscaled root the collider size is the
        /// pad's real size.
        /// </summary>
        private static GameObject BoxOn(Transform parent, Vector3 localPos, Vector3 size, bool wood)
        {
            GameObject go;
            go = new GameObject("Pad");
            go.layer = _layer;
            try
            {
                // Tagged like the root; an undefined tag throws and is skipped.
                go.tag = "Level";
            }
            catch
            {
            }

            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            BoxCollider bc;
            bc = go.AddComponent<BoxCollider>();
            bc.size = size;
            bc.center = Vector3.zero;
            StampForm(go, size, wood);
            return go;
        }

        // Visual rock only; the pad's box collider does the physics.
        private static void StampForm(GameObject dest, Vector3 size, bool wood)
        {
            GameObject v;
            v = new GameObject("Rock");
            v.layer = dest.layer;
            v.transform.SetParent(dest.transform, false);
            v.transform.localPosition = Vector3.zero;
            v.transform.localRotation = Quaternion.identity;
            v.transform.localScale = Vector3.one;
            MeshFilter mf = v.AddComponent<MeshFilter>();
            // Each pad takes the next counter value as its seed, so neighbouring pads get
            // different shapes.
            mf.sharedMesh = MakeForm(size, _propI++);
            // Recorded so Destroy frees the mesh with the arena.
            _forms.Add(mf.sharedMesh);
            MeshRenderer mr;
            mr = v.AddComponent<MeshRenderer>();
            mr.enabled = true;
            // −1 marks the renderer as not using a lightmap.
            mr.lightmapIndex = -1;
            mr.sharedMaterial = SurfMat(false, size);
        }

        /// <summary>
        /// An array element Harvest changed; writing Col back to Arr[Index] restores it because Arr
        /// is the live array its owner holds.
        /// </summary>
        private struct ColArrSave
        {
            public Color[] Arr;
            public int Index;
            public Color Col;
        }

        /// <summary>
        /// A Color field changed by reflection: Owner is the object it was read from, Field the
        /// field and Col the old value.
        /// </summary>
        private struct ColSave
        {
            public object Owner;
            public System.Reflection.FieldInfo Field;
            public Color Col;
        }

        /// <summary>
        /// A bool field that was true and was set false; Owner is null for a static field.
        /// </summary>
        private struct FlagSave
        {
            public object Owner;
            public System.Reflection.FieldInfo Field;
        }

        /// <summary>
        /// One shader property changed in place, a texture when IsTex is set and a colour
        /// otherwise.
        /// </summary>
        private struct MatSave
        {
            public Material Mat;
            public string Prop;
            public bool IsTex;
            public Color Col;
            public Texture Tex;
        }

        /// <summary>
        /// Exactly one of Filter or Skin is set, and Orig is the mesh it had.
        /// </summary>
        private struct MeshSwap
        {
            public MeshFilter Filter;
            public SkinnedMeshRenderer Skin;
            public Mesh Orig;
        }

        /// <summary>
        /// A collider and the physics material it had before the slip material.
        /// </summary>
        private struct PhysSave
        {
            public Collider Col;
            public PhysicsMaterial Mat;
        }

        /// <summary>
        /// A scene prop usable as a pad visual: Src is its object when found in the scene, Mesh and
        /// Mats its parts, Wood its class.
        /// </summary>
        private struct PropKit
        {
            public GameObject Src;
            public Mesh Mesh;
            public Material[] Mats;
            public bool Wood;
        }

        /// <summary>
        /// One repainted renderer with the material array it had and the one it was given.
        /// </summary>
        private struct SnowPaint
        {
            public Renderer Rend;
            public Material[] Orig;
            public Material[] Painted;
        }

        /// <summary>Build a rough asymmetric mesh for one pad, the same shape for the same seed.</summary>
        private static Mesh MakeForm(Vector3 size, int seed)
        {
            System.Random rng;
            // The seed is mixed into the generator's seed, so the same counter value always gives
            // the same rock.
            rng = new System.Random(seed * 7919 + 13);
            bool slim;
            // A pad over 1.15 times taller than wide, like a pillar, gets a narrower base.
            slim = size.y > Mathf.Max(size.x, size.z) * 1.15f;
            int n;
            // Five or six sides, since Next(0, 2) returns 0 or 1.
            n = 5 + rng.Next(0, 2);
            float hx;
            hx = size.x * 0.5f;
            float hy;
            hy = size.y * 0.5f;
            float hz;
            hz = size.z * 0.5f;
            Vector3[] ring;
            ring = new Vector3[n];
            Vector3[] low;
            low = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                float a;
                // Evenly spaced angles jittered by up to ±0.2 radians, so the sides differ in
                // length.
                a = i / (float) n * Mathf.PI * 2f + ((float) rng.NextDouble() - 0.5f) * 0.4f;
                float topScale;
                // The top outline reaches 72 to 108 percent of the half extents and the base 42 to
                // 70 percent, so each rock tapers towards its foot.
                topScale = 0.72f + (float) rng.NextDouble() * 0.36f;
                float lowScale;
                lowScale = 0.42f + (float) rng.NextDouble() * 0.28f;
                if (slim)
                {
                    lowScale *= 0.7f;
                }

                // Points on an ellipse through the half extents, top at +hy and bottom at −hy, so
                // the rock's height always matches the collider's.
                ring[i] = new Vector3(Mathf.Cos(a) * hx * topScale, hy, Mathf.Sin(a) * hz * topScale);
                low[i] = new Vector3(Mathf.Cos(a) * hx * lowScale, -hy, Mathf.Sin(a) * hz * lowScale);
            }

            Vector3 topHub;
            topHub = new Vector3(0f, hy, 0f);
            Vector3 bottomHub;
            bottomHub = new Vector3(0f, -hy, 0f);
            List<Vector3> verts;
            // Each triangle gets its own three vertices for flat shading; four triangles per side
            // make 12 vertices per side, hence the capacity.
            verts = new List<Vector3>(n * 12);
            List<Vector3> norms;
            norms = new List<Vector3>(n * 12);
            List<Vector2> uvs;
            uvs = new List<Vector2>(n * 12);
            List<int> tris;
            tris = new List<int>(n * 12);
            for (int j = 0; j < n; j++)
            {
                int next;
                next = (j + 1) % n;
                // Per side: one top cap triangle, one bottom cap triangle and two for the wall
                // quad. The vertex order sets each normal's direction through AddTri's cross
                // product.
                AddTri(verts, norms, uvs, tris, topHub, ring[next], ring[j], size);
                AddTri(verts, norms, uvs, tris, bottomHub, low[j], low[next], size);
                AddTri(verts, norms, uvs, tris, ring[j], ring[next], low[next], size);
                AddTri(verts, norms, uvs, tris, ring[j], low[next], low[j], size);
            }

            Mesh mesh;
            mesh = new Mesh();
            mesh.name = "PvpRock";
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.SetUVs(0, uvs);
            mesh.SetNormals(norms);
            // Normals were set per face by hand, so only the bounds are recalculated.
            mesh.RecalculateBounds();
            return mesh;
        }

        private static void AddTri(List<Vector3> verts, List<Vector3> norms, List<Vector2> uvs, List<int> tris, Vector3 a, Vector3 b, Vector3 c, Vector3 size)
        {
            Vector3 n;
            // Face normal from the order of a, b and c; a zero-area triangle gets straight up
            // instead of normalizing a zero vector.
            n = Vector3.Cross(b - a, c - a);
            if (n.sqrMagnitude < 1e-6f)
            {
                n = Vector3.up;
            }
            else
            {
                n.Normalize();
            }

            int firstIdx;
            // Indices start after the existing vertices, so no two triangles share a vertex.
            firstIdx = verts.Count;
            verts.Add(a);
            verts.Add(b);
            verts.Add(c);
            norms.Add(n);
            norms.Add(n);
            norms.Add(n);
            uvs.Add(FormUv(a, size));
            uvs.Add(FormUv(b, size));
            uvs.Add(FormUv(c, size));
            tris.Add(firstIdx);
            tris.Add(firstIdx + 1);
            tris.Add(firstIdx + 2);
        }

        private static Vector2 FormUv(Vector3 p, Vector3 size)
        {
            // Top-down projection: x and z map from the half extents to 0..1, so x = −size.x / 2
            // gives 0 and the centre 0.5; sizes under 0.01 are clamped to avoid dividing by zero.
            return new Vector2(p.x / Mathf.Max(0.01f, size.x) + 0.5f, p.z / Mathf.Max(0.01f, size.z) + 0.5f);
        }

        /// <summary>
        /// Wood requests use the wood pool when it has entries, others the rock pool, and an empty
        /// choice falls back to whichever pool has entries. Picks go round-robin on the shared
        /// counter; false when both pools are empty or the pick has neither mesh nor source.
        /// </summary>
        private static bool TryPickProp(bool wood, out PropKit prop)
        {
            List<PropKit> pool;
            pool = wood && _woodProps.Count > 0 ? _woodProps : _rockProps;
            if (pool.Count == 0)
            {
                pool = _rockProps.Count > 0 ? _rockProps : _woodProps;
            }

            if (pool.Count == 0)
            {
                prop = new PropKit();
                return false;
            }

            prop = pool[_propI % pool.Count];
            _propI++;
            return prop.Mesh != null || prop.Src != null;
        }

        /// <summary>
        /// Puts a prop's meshes under a Visual child and fits them to the pad; with nothing to
        /// place it falls back to a cube.
        /// </summary>
        private static void StampProp(GameObject dest, PropKit prop, Vector3 size)
        {
            GameObject vis;
            vis = new GameObject("Visual");
            vis.layer = dest.layer;
            vis.transform.SetParent(dest.transform, false);
            int placed;
            placed = 0;
            if (prop.Src != null)
            {
                placed = CopySourceMeshes(prop.Src, vis);
            }

            if (placed == 0 && prop.Mesh != null)
            {
                AddMeshPart(vis, prop.Mesh, prop.Mats, Vector3.zero, Quaternion.identity, Vector3.one);
                placed = 1;
            }

            if (placed == 0)
            {
                // The empty Visual object is removed before the cube goes in.
                UnityEngine.Object.Destroy(vis);
                StampCube(dest, size, prop.Wood);
                return;
            }

            Bounds local;
            // Bounds of the placed meshes in Visual's space; tiny axes are forced to 1 to keep the
            // divisions finite.
            local = LocalBounds(vis);
            Vector3 ext;
            ext = local.size;
            if (ext.x < 0.05f)
            {
                ext.x = 1f;
            }

            if (ext.y < 0.05f)
            {
                ext.y = 1f;
            }

            if (ext.z < 0.05f)
            {
                ext.z = 1f;
            }

            Vector3 k;
            if (prop.Wood)
            {
                // Wood is stretched on each axis to fill the pad exactly.
                k = new Vector3(size.x / ext.x, size.y / ext.y, size.z / ext.z);
            }
            else
            {
                // Rock keeps its proportions across, scaled by the larger ratio so it covers the
                // pad, and its height is at least 0.35 of that scale. Example: bounds (2, 1, 1) on
                // a pad (4, 0.5, 3) give s = max(2, 3) = 3 and k = (3, max(1.05, 0.5), 3) = (3,
                // 1.05, 3).
                float s;
                s = Mathf.Max(size.x / ext.x, size.z / ext.z);
                k = new Vector3(s, Mathf.Max(s * 0.35f, size.y / ext.y), s);
            }

            vis.transform.localScale = k;
            // Moves the scaled bounds centre onto the pad's centre.
            vis.transform.localPosition = new Vector3(-local.center.x * k.x, -local.center.y * k.y, -local.center.z * k.z);
        }

        // Copy the source's meshes, keeping their placement relative to the source root.
        private static int CopySourceMeshes(GameObject src, GameObject dest)
        {
            int placed;
            placed = 0;
            MeshFilter[] mfs;
            // Inactive children are included, since true is passed.
            mfs = src.GetComponentsInChildren<MeshFilter>(true);
            if (mfs == null)
            {
                return 0;
            }

            for (int i = 0; i < mfs.Length; i++)
            {
                MeshFilter mf;
                mf = mfs[i];
                if (mf == null || !UsablePropMesh(mf.sharedMesh))
                {
                    continue;
                }

                Material[] mats;
                mats = null;
                MeshRenderer rend;
                rend = mf.GetComponent<MeshRenderer>();
                if (rend != null)
                {
                    mats = rend.sharedMaterials;
                }

                Vector3 lp;
                // Position, rotation and scale relative to the source root, so the copy rebuilds
                // the prop's layout under dest; InverseTransformPoint also takes out the source's
                // own scale.
                lp = src.transform.InverseTransformPoint(mf.transform.position);
                Quaternion lr;
                lr = Quaternion.Inverse(src.transform.rotation) * mf.transform.rotation;
                Vector3 ls;
                ls = DivScale(mf.transform.lossyScale, src.transform.lossyScale);
                AddMeshPart(dest, mf.sharedMesh, mats, lp, lr, ls);
                placed++;
            }

            // The count of copied meshes; 0 lets StampProp try the single mesh.
            return placed;
        }

        /// <summary>
        /// Divides a by b axis by axis, using 1 where b's axis is 0.
        /// </summary>
        private static Vector3 DivScale(Vector3 a, Vector3 b)
        {
            return new Vector3(
                b.x != 0f ? a.x / b.x : 1f,
                b.y != 0f ? a.y / b.y : 1f,
                b.z != 0f ? a.z / b.z : 1f
            );
        }

        /// <summary>
        /// Adds a child with the given local transform, the shared mesh and the shared materials,
        /// referenced rather than copied; with no materials it gets a default surface material.
        /// </summary>
        private static void AddMeshPart(GameObject dest, Mesh mesh, Material[] mats, Vector3 lp, Quaternion lr, Vector3 ls)
        {
            GameObject child;
            child = new GameObject("Mesh");
            child.layer = dest.layer;
            child.transform.SetParent(dest.transform, false);
            child.transform.localPosition = lp;
            child.transform.localRotation = lr;
            child.transform.localScale = ls;
            MeshFilter filter;
            filter = child.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            MeshRenderer rend;
            rend = child.AddComponent<MeshRenderer>();
            rend.enabled = true;
            rend.lightmapIndex = -1;
            if (mats != null && mats.Length > 0)
            {
                rend.sharedMaterials = mats;
            }
            else
            {
                rend.sharedMaterial = SurfMat(false, Vector3.one);
            }
        }

        /// <summary>
        /// Approximate bounds of go's mesh children in its local space. Only local position and
        /// scale are used, not rotation. With no meshes it gives a unit box.
        /// </summary>
        private static Bounds LocalBounds(GameObject go)
        {
            MeshFilter[] mfs;
            mfs = go.GetComponentsInChildren<MeshFilter>(true);
            Bounds b;
            b = new Bounds(Vector3.zero, Vector3.zero);
            bool first;
            first = false;
            for (int i = 0; i < mfs.Length; i++)
            {
                if (mfs[i] == null || mfs[i].sharedMesh == null)
                {
                    continue;
                }

                Bounds bb;
                bb = mfs[i].sharedMesh.bounds;
                Vector3 c;
                c = mfs[i].transform.localPosition
                    + Vector3.Scale(bb.center, mfs[i].transform.localScale);
                Vector3 s;
                // AbsVec keeps mirrored parts with negative scale from giving negative sizes.
                s = Vector3.Scale(bb.size, AbsVec(mfs[i].transform.localScale));
                Bounds mb;
                mb = new Bounds(c, s);
                if (!first)
                {
                    b = mb;
                    first = true;
                }
                else
                {
                    b.Encapsulate(mb);
                }
            }

            if (!first)
            {
                return new Bounds(Vector3.zero, Vector3.one);
            }

            return b;
        }

        private static Vector3 AbsVec(Vector3 v)
        {
            return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
        }

        /// <summary>
        /// A unit cube scaled to size as the visual, with a wood or stone material from SurfMat.
        /// </summary>
        private static void StampCube(GameObject dest, Vector3 size, bool wood)
        {
            GameObject v;
            v = GameObject.CreatePrimitive(PrimitiveType.Cube);
            v.name = "Cube";
            v.layer = dest.layer;
            // CreatePrimitive adds its own BoxCollider, removed so only the parent's collider
            // counts; Object.Destroy takes effect at the end of the frame.
            UnityEngine.Object.Destroy(v.GetComponent<Collider>());
            v.transform.SetParent(dest.transform, false);
            v.transform.localPosition = Vector3.zero;
            v.transform.localScale = size;
            MeshRenderer mr;
            mr = v.GetComponent<MeshRenderer>();
            mr.enabled = true;
            mr.lightmapIndex = -1;
            mr.sharedMaterial = SurfMat(wood, size);
        }

        /// <summary>
        /// A mark placed straight under the root.
        /// </summary>
        private static void Mark(Vector3 localPos)
        {
            MarkOn(_root.transform, localPos);
        }

        /// <summary>
        /// The spawn transform sits 1.05 above the given point as a child of parent, so it follows
        /// moving and spinning pads; it is appended without a duplicate check.
        /// </summary>
        private static void MarkOn(Transform parent, Vector3 localPos)
        {
            Transform m;
            m = new GameObject("Spawn").transform;
            m.SetParent(parent, false);
            m.localPosition = localPos + Vector3.up * 1.05f;
            _spawns.Add(m);
        }

        /// <summary>
        /// Refills both texture lists from the loaded scene before a build; the material cache is
        /// left as it is.
        /// </summary>
        private static void HarvestMats()
        {
            _stoneTex.Clear();
            _woodTex.Clear();
            _surfI = 0;
            HashSet<int> seen;
            seen = new HashSet<int>();
            // Without the inactive flag only active renderers are returned. seen is shared with
            // the named-texture pass, so each texture is listed at most once.
            CollectFromRenderers(UnityEngine.Object.FindObjectsOfType<Renderer>(), seen);
            // Renderer scans can come up short. Named textures are a fallback so the
            // map still has local-looking ground.
            if (_stoneTex.Count == 0 || _woodTex.Count == 0)
            {
                try
                {
                    CollectNamedTextures(seen);
                }
                catch
                {
                }
            }

            Debug.Log("[HowToFishPvp] Harvested stoneTex=" + _stoneTex.Count + " woodTex=" + _woodTex.Count);
        }

        /// <summary>
        /// Fills the wood and rock prop pools from scene mesh filters and, only when both stay
        /// empty, from every loaded mesh.
        /// </summary>
        private static void HarvestProps()
        {
            _woodProps.Clear();
            _rockProps.Clear();
            _propI = 0;
            HashSet<int> taken;
            taken = new HashSet<int>();
            MeshFilter[] filters;
            filters = UnityEngine.Object.FindObjectsOfType<MeshFilter>();
            if (filters != null)
            {
                for (int i = 0; i < filters.Length; i++)
                {
                    MeshFilter mf;
                    mf = filters[i];
                    if (mf == null || mf.sharedMesh == null)
                    {
                        continue;
                    }

                    if (_root != null && mf.transform.IsChildOf(_root.transform))
                    {
                        continue;
                    }

                    // Meshes belonging to players or items are never props.
                    if (mf.GetComponentInParent<Player>() != null || mf.GetComponentInParent<Item>() != null)
                    {
                        continue;
                    }

                    if (!UsablePropMesh(mf.sharedMesh))
                    {
                        continue;
                    }

                    // Each mesh asset is taken once, however many objects use it.
                    int id;
                    id = mf.sharedMesh.GetInstanceID();
                    if (taken.Contains(id))
                    {
                        continue;
                    }

                    string joined;
                    joined = (mf.gameObject.name + " " + mf.sharedMesh.name).ToLowerInvariant();
                    // The joined object and mesh name must avoid skip and LUT words and contain a
                    // prop word.
                    if (SkipName(joined) || IsLutName(joined) || !IsPropName(joined))
                    {
                        continue;
                    }

                    Vector3 sz;
                    sz = mf.sharedMesh.bounds.size;
                    float longest;
                    longest = Mathf.Max(sz.x, Mathf.Max(sz.y, sz.z));
                    // Props with a longest side under 0.25 or over 18 are ignored.
                    if (longest < 0.25f || longest > 18f)
                    {
                        continue;
                    }

                    taken.Add(id);
                    PropKit kit;
                    kit = new PropKit();
                    kit.Src = mf.gameObject;
                    kit.Mesh = mf.sharedMesh;
                    MeshRenderer rend;
                    rend = mf.GetComponent<MeshRenderer>();
                    kit.Mats = rend != null ? rend.sharedMaterials : null;
                    // Classed by name; anything that is not wood goes to the rock pool.
                    kit.Wood = IsWoodName(joined);
                    if (kit.Wood)
                    {
                        _woodProps.Add(kit);
                    }
                    else
                    {
                        _rockProps.Add(kit);
                    }
                }
            }

            // Fallback over every loaded mesh; these kits have no source object and no materials.
            if (_rockProps.Count == 0 && _woodProps.Count == 0)
            {
                try
                {
                    Mesh[] all;
                    all = Resources.FindObjectsOfTypeAll<Mesh>();
                    if (all != null)
                    {
                        for (int i2 = 0; i2 < all.Length; i2++)
                        {
                            Mesh m;
                            m = all[i2];
                            if (!UsablePropMesh(m))
                            {
                                continue;
                            }

                            string n;
                            n = m.name.ToLowerInvariant();
                            if (!IsPropName(n))
                            {
                                continue;
                            }

                            Vector3 sz;
                            sz = m.bounds.size;
                            float longest;
                            longest = Mathf.Max(sz.x, Mathf.Max(sz.y, sz.z));
                            if (longest < 0.25f || longest > 18f)
                            {
                                continue;
                            }

                            int id;
                            id = m.GetInstanceID();
                            if (taken.Contains(id))
                            {
                                continue;
                            }

                            taken.Add(id);
                            PropKit kit;
                            kit = new PropKit();
                            kit.Mesh = m;
                            kit.Wood = IsWoodName(n);
                            if (kit.Wood)
                            {
                                _woodProps.Add(kit);
                            }
                            else
                            {
                                _rockProps.Add(kit);
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            Debug.Log("[HowToFishPvp] Harvested props rock=" + _rockProps.Count + " wood=" + _woodProps.Count);
        }

        /// <summary>
        /// Refuses null meshes, merged meshes named Combined or batch in any case, and meshes with
        /// fewer than 12 or more than 40000 vertices.
        /// </summary>
        private static bool UsablePropMesh(Mesh m)
        {
            if (m == null)
            {
                return false;
            }

            string n;
            n = m.name;
            if (n.IndexOf("Combined", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }

            if (n.IndexOf("batch", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }

            if (m.vertexCount < 12 || m.vertexCount > 40000)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// True for wood or stone names and a list of furniture and building words, all plain
        /// substring tests on the lowercase name.
        /// </summary>
        private static bool IsPropName(string n)
        {
            if (IsWoodName(n) || IsStoneName(n))
            {
                return true;
            }

            return n.IndexOf("crate") >= 0 || n.IndexOf("barrel") >= 0 || n.IndexOf("chest") >= 0
                || n.IndexOf("table") >= 0 || n.IndexOf("chair") >= 0 || n.IndexOf("stool") >= 0
                || n.IndexOf("fence") >= 0 || n.IndexOf("dock") >= 0 || n.IndexOf("pier") >= 0
                || n.IndexOf("plank") >= 0 || n.IndexOf("bridge") >= 0 || n.IndexOf("pillar") >= 0
                || n.IndexOf("column") >= 0 || n.IndexOf("pot") >= 0 || n.IndexOf("bucket") >= 0
                || n.IndexOf("pallet") >= 0 || n.IndexOf("box") >= 0 || n.IndexOf("sign") >= 0
                || n.IndexOf("cabin") >= 0 || n.IndexOf("hut") >= 0 || n.IndexOf("boulder") >= 0
                || n.IndexOf("log") >= 0 || n.IndexOf("plank") >= 0 || n.IndexOf("bench") >= 0
                || n.IndexOf("wall") >= 0 || n.IndexOf("brick") >= 0;
        }

        /// <summary>
        /// Offers every material of each eligible renderer to ConsiderMat, with the lowercase
        /// object name attached for classing.
        /// </summary>
        private static void CollectFromRenderers(Renderer[] rends, HashSet<int> seen)
        {
            if (rends == null)
            {
                return;
            }

            for (int i = 0; i < rends.Length; i++)
            {
                Renderer r;
                r = rends[i];
                if (r == null || r.sharedMaterials == null)
                {
                    continue;
                }

                if (_root != null && r.transform.IsChildOf(_root.transform))
                {
                    continue;
                }

                if (r.GetComponentInParent<Player>() != null || r.GetComponentInParent<Item>() != null)
                {
                    continue;
                }

                string objName;
                objName = r.gameObject.name.ToLowerInvariant();
                if (SkipName(objName))
                {
                    continue;
                }

                Material[] mats;
                mats = r.sharedMaterials;
                for (int j = 0; j < mats.Length; j++)
                {
                    ConsiderMat(mats[j], objName, seen);
                }
            }
        }

        /// <summary>
        /// Classes every loaded 2D texture by its own name, wood before stone; unlike ConsiderMat
        /// it has no ground words.
        /// </summary>
        private static void CollectNamedTextures(HashSet<int> seen)
        {
            Texture2D[] all;
            all = Resources.FindObjectsOfTypeAll<Texture2D>();
            if (all == null)
            {
                return;
            }

            for (int i = 0; i < all.Length; i++)
            {
                Texture2D t;
                t = all[i];
                if (t == null)
                {
                    continue;
                }

                string n;
                n = t.name.ToLowerInvariant();
                if (SkipName(n) || IsLutName(n))
                {
                    continue;
                }

                if (!UsableAlbedo(t))
                {
                    continue;
                }

                int id;
                id = t.GetInstanceID();
                if (seen.Contains(id))
                {
                    continue;
                }

                if (IsWoodName(n))
                {
                    seen.Add(id);
                    _woodTex.Add(t);
                    continue;
                }

                if (IsStoneName(n))
                {
                    seen.Add(id);
                    _stoneTex.Add(t);
                }
            }
        }

        /// <summary>
        /// Adds one material's base-colour texture to the wood or stone list, by the names of
        /// material, object, shader and texture.
        /// </summary>
        private static void ConsiderMat(Material src, string objName, HashSet<int> seen)
        {
            if (src == null)
            {
                return;
            }

            string n;
            // Material, object and shader names together decide skipping and class.
            n = ((src.name + " " + objName + " " + (src.shader != null ? src.shader.name : ""))).ToLowerInvariant();
            if (SkipName(n) || IsLutName(n))
            {
                return;
            }

            Texture tex;
            tex = AlbedoOf(src);
            // The texture's own name is LUT-checked as well.
            if (tex == null || !UsableAlbedo(tex) || IsLutName(tex.name.ToLowerInvariant()))
            {
                return;
            }

            int id;
            id = tex.GetInstanceID();
            if (seen.Contains(id))
            {
                return;
            }

            string joined;
            joined = (n + " " + tex.name).ToLowerInvariant();
            // Wood wins when a name matches both wood and stone or ground.
            if (IsWoodName(joined))
            {
                seen.Add(id);
                _woodTex.Add(tex);
                return;
            }

            if (IsStoneName(joined) || IsGroundName(joined))
            {
                seen.Add(id);
                _stoneTex.Add(tex);
            }
        }

        /// <summary>
        /// Returns the first non-null texture among common base-colour property names in order,
        /// then mainTexture; an exception there gives null.
        /// </summary>
        private static Texture AlbedoOf(Material src)
        {
            string[] names;
            // The names cover URP, built-in, HDRP and other shader conventions.
            names = new string[] { "_BaseMap", "_MainTex", "_Albedo", "_Diffuse", "_BaseColorMap", "_ColorMap", "_SurfaceAlbedo" };
            for (int k = 0; k < names.Length; k++)
            {
                try
                {
                    if (src.HasProperty(names[k]))
                    {
                        Texture got;
                        got = src.GetTexture(names[k]);
                        if (got != null)
                        {
                            return got;
                        }
                    }
                }
                catch
                {
                }
            }

            try
            {
                return src.mainTexture;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only 2D textures at least 64 on each side. The two strip checks below can never trigger,
        /// because any side of 32 or less has already failed that minimum.
        /// </summary>
        private static bool UsableAlbedo(Texture tex)
        {
            if (tex == null)
            {
                return false;
            }

            // Cubemaps, render textures and any non-2D texture are refused before the size test.
            if (tex is Cubemap || tex is RenderTexture)
            {
                return false;
            }

            if (tex.dimension != UnityEngine.Rendering.TextureDimension.Tex2D)
            {
                return false;
            }

            int w;
            w = tex.width;
            int h;
            h = tex.height;
            if (w < 64 || h < 64)
            {
                return false;
            }

            if (h <= 32 && w >= 128)
            {
                return false;
            }

            if (w <= 32 && h >= 128)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Names marking water, sky, effects, UI, foliage, post-processing or this mod's own
        /// objects; matching materials and textures are never harvested.
        /// </summary>
        private static bool SkipName(string n)
        {
            return n.IndexOf("water") >= 0 || n.IndexOf("ocean") >= 0 || n.IndexOf("sky") >= 0 || n.IndexOf("cloud") >= 0
                || n.IndexOf("particle") >= 0 || n.IndexOf("font") >= 0 || n.IndexOf("sprite") >= 0 || n.IndexOf("gui") >= 0
                || n.IndexOf("lava") >= 0
                || n.IndexOf("leaf") >= 0 || n.IndexOf("foliage") >= 0 || n.IndexOf("grass") >= 0
                || n.IndexOf("howtofish") >= 0
                || n.IndexOf("hidden/") >= 0
				|| n.IndexOf("post") >= 0 || n.IndexOf("volume") >= 0
                || n.IndexOf("ui_") >= 0;
        }

        /// <summary>Grading ramps, swatches and helper textures that are never a surface.</summary>
        private static bool IsLutName(string n)
        {
            return n.IndexOf("lut") >= 0 || n.IndexOf("lookup") >= 0 || n.IndexOf("ramp") >= 0 || n.IndexOf("gradient") >= 0
                || n.IndexOf("palette") >= 0 || n.IndexOf("grading") >= 0 || n.IndexOf("colorgrade") >= 0 || n.IndexOf("color_grade") >= 0
                || n.IndexOf("debug") >= 0 || n.IndexOf("uvcheck") >= 0 || n.IndexOf("checker") >= 0
                || n.IndexOf("matcap") >= 0 || n.IndexOf("toon") >= 0 || n.IndexOf("skin") >= 0
                || n.IndexOf("noise") >= 0;
        }

        /// <summary>
        /// Wood words shared by texture, prop and material classing.
        /// </summary>
        private static bool IsWoodName(string n)
        {
            return n.IndexOf("wood") >= 0 || n.IndexOf("plank") >= 0 || n.IndexOf("bench") >= 0 || n.IndexOf("bark") >= 0 || n.IndexOf("log") >= 0
                || n.IndexOf("timber") >= 0 || n.IndexOf("crate") >= 0 || n.IndexOf("board") >= 0 || n.IndexOf("tree") >= 0;
        }

        private static bool IsStoneName(string n)
        {
            return n.IndexOf("stone") >= 0 || n.IndexOf("rock") >= 0 || n.IndexOf("cliff") >= 0 || n.IndexOf("brick") >= 0
                || n.IndexOf("cobble") >= 0 || n.IndexOf("gravel") >= 0 || n.IndexOf("sand") >= 0 || n.IndexOf("dirt") >= 0
                || n.IndexOf("ash") >= 0 || n.IndexOf("basalt") >= 0 || n.IndexOf("pebble") >= 0 || n.IndexOf("concrete") >= 0
                || n.IndexOf("boulder") >= 0 || n.IndexOf("slate") >= 0;
        }

        /// <summary>
        /// Ground words used only by ConsiderMat, where they join stone in the stone list.
        /// </summary>
        private static bool IsGroundName(string n)
        {
            return n.IndexOf("ground") >= 0 || n.IndexOf("path") >= 0 || n.IndexOf("soil") >= 0 || n.IndexOf("earth") >= 0
				|| n.IndexOf("mud") >= 0
                || n.IndexOf("island") >= 0 || n.IndexOf("cliff") >= 0
                || n.IndexOf("combined") >= 0;
        }

        /// <summary>
        /// Material for a new pad visual. On an ice arena every pad shares the snow ground
        /// material; otherwise textures are taken round-robin, from the wood list for wood pads
        /// when it has entries.
        /// </summary>
        private static Material SurfMat(bool wood, Vector3 size)
        {
            if (_iceArena)
            {
                return IceMat(false);
            }
            List<Texture> list;
            list = wood && _woodTex.Count > 0 ? _woodTex : _stoneTex;
            if (list.Count == 0)
            {
                // An empty wanted list falls back to stone, then wood; with both empty tex stays
                // null and MakeLit makes an untextured grey material.
                list = _stoneTex.Count > 0 ? _stoneTex : _woodTex;
            }

            Texture tex;
            tex = null;
            if (list.Count > 0)
            {
                tex = list[_surfI % list.Count];
                _surfI++;
            }

            return MakeLit(tex, wood, size);
        }

        private static Material MakeLit(Texture tex, bool wood, Vector3 size)
        {
            int key;
            // Key: texture id XOR the wood bit XOR tenths of the width shifted 8 bits XOR tenths
            // of the depth shifted 16. A 2.6 by 2.6 pad adds 26 << 8 = 6656 and 26 << 16 =
            // 1703936, so pads with the same footprint and texture share one material.
            key = (tex != null ? tex.GetInstanceID() : 0) ^ (wood ? 1 : 0) ^ (((int) (size.x * 10f)) << 8) ^ (((int) (size.z * 10f)) << 16);
            Material cached;
            if (_litMats.TryGetValue(key, out cached) && cached != null)
            {
                return cached;
            }

            Shader sh;
            sh = _lit;
            if (sh == null)
            {
                // Lit shader fallbacks: URP, HDRP, built-in Standard, then legacy Diffuse; the
                // result is kept in _lit.
                sh = Shader.Find("Universal Render Pipeline/Lit");
                if (sh == null)
                {
                    sh = Shader.Find("HDRP/Lit");
                }

                if (sh == null)
                {
                    sh = Shader.Find("Standard");
                }

                if (sh == null)
                {
                    sh = Shader.Find("Diffuse");
                }

                _lit = sh;
            }

            Material m;
            m = new Material(sh);
            Color tint;
            // Untextured pads get a greyish-brown tint; textured ones white, so the texture shows
            // its own colour.
            tint = new Color(0.58f, 0.55f, 0.5f);
            if (tex != null)
            {
                // Set through mainTexture and the URP and built-in property names, whichever the
                // shader has.
                m.mainTexture = tex;
                if (m.HasProperty("_BaseMap"))
                {
                    m.SetTexture("_BaseMap", tex);
                }

                if (m.HasProperty("_MainTex"))
                {
                    m.SetTexture("_MainTex", tex);
                }

                tint = Color.white;
            }

            m.color = tint;
            if (m.HasProperty("_BaseColor"))
            {
                m.SetColor("_BaseColor", tint);
            }

            if (m.HasProperty("_Color"))
            {
                m.SetColor("_Color", tint);
            }

            // Matte and non-metallic under each pipeline's property name.
            if (m.HasProperty("_Metallic"))
            {
                m.SetFloat("_Metallic", 0f);
            }

            if (m.HasProperty("_Smoothness"))
            {
                m.SetFloat("_Smoothness", 0.04f);
            }

            if (m.HasProperty("_Glossiness"))
            {
                m.SetFloat("_Glossiness", 0.04f);
            }

            float tx;
            // Tiling follows the footprint at 0.45 repeats per unit, kept between 1.2 and 8: a
            // 5-wide pad gets 2.25, a 2.2-wide pad 0.99 raised to 1.2, an 18-wide one 8.1 cut to
            // 8.
            tx = Mathf.Clamp(size.x * 0.45f, 1.2f, 8f);
            float ty;
            ty = Mathf.Clamp(size.z * 0.45f, 1.2f, 8f);
            if (m.HasProperty("_BaseMap"))
            {
                m.SetTextureScale("_BaseMap", new Vector2(tx, ty));
            }

            if (m.HasProperty("_MainTex"))
            {
                m.SetTextureScale("_MainTex", new Vector2(tx, ty));
            }

            _litMats[key] = m;
            return m;
        }

        /// <summary>
        /// Comma-joined map names for the log; empty when no plan exists.
        /// </summary>
        private static string PlanLine()
        {
            if (_plan == null)
            {
                return "";
            }

            string s;
            s = "";
            for (int i = 0; i < _plan.Length; i++)
            {
                if (i > 0)
                {
                    s += ",";
                }
                s += _plan[i];
            }

            return s;
        }

        /// <summary>
        /// In-place Fisher–Yates shuffle of the whole list; rng.Next(i + 1) picks from 0..i.
        /// </summary>
        private static void Shuffle(List<ArenaMap> list, System.Random rng)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j;
                j = rng.Next(i + 1);
                ArenaMap t;
                t = list[i];
                list[i] = list[j];
                list[j] = t;
            }
        }

        private static void PaintSnowIsland()
        {
            // Restoring first undoes any earlier snow, so originals are recorded from unpainted
            // renderers.
            RestoreSnow();
            Transform waterXf;
            waterXf = MainWater();
            // Makes the shared snow material before any renderer needs it.
            IceMat(false);
            HashSet<int> seen;
            seen = new HashSet<int>();
            List<Renderer> list;
            list = new List<Renderer>();
            try
            {
                // The current island's renderers, inactive ones included, are gathered first.
                if (Island.CurIsland != null)
                {
                    Renderer[] nested;
                    nested = Island.CurIsland.GetComponentsInChildren<Renderer>(true);
                    if (nested != null)
                    {
                        for (int q = 0; q < nested.Length; q++)
                        {
                            AddSnowRend(nested[q], list, seen);
                        }
                    }
                }
            }
            catch
            {
            }

            // Then every renderer in the loaded scenes.
            Renderer[] rends;
            rends = UnityEngine.Object.FindObjectsOfType<Renderer>(true);
            if (rends != null)
            {
                for (int i = 0; i < rends.Length; i++)
                {
                    AddSnowRend(rends[i], list, seen);
                }
            }

            // The kept-material log starts fresh for this paint.
            _keptLog.Clear();
            ApplySnow(list, waterXf);
            // Switch the decorations off; bleach them if that is not possible.
            if (!HideDecorations())
            {
                BleachDecorations();
            }

            Debug.Log("[HowToFishPvp] Snow painted=" + _snowPaint.Count + " clones=" + _snowClones.Count + " seen=" + list.Count);
            Debug.Log("[HowToFishPvp] Snow kept=" + string.Join(" , ", _keptLog.ToArray()));
            // Snowfall starts after painting; any earlier effect is replaced.
            SpawnSnowFall();
        }

        /// <summary>
        /// For each new eligible renderer, picks a material per slot: a bleached copy for plants,
        /// the original for wood builds and the shared snow tile for the rest; the arrays are saved
        /// before being assigned.
        /// </summary>
        private static void ApplySnow(List<Renderer> list, Transform waterXf)
        {
            Material tile;
            tile = IceMat(false);
            for (int i = 0; i < list.Count; i++)
            {
                Renderer r;
                r = list[i];
                if (r == null)
                {
                    continue;
                }

                // _snowSeen outlives this call, so a renderer is painted once until RestoreSnow
                // clears the set.
                if (!_snowSeen.Add(r.GetInstanceID()))
                {
                    continue;
                }

                if (SkipSnow(r, waterXf))
                {
                    continue;
                }

                Material[] orig;
                orig = r.sharedMaterials;
                // A renderer with no material array is handled as one slot holding its
                // sharedMaterial.
                if (orig == null || orig.Length == 0)
                {
                    orig = new Material[] { r.sharedMaterial };
                }

                bool wholeGreen;
                // A grass-named object makes every slot count as a plant.
                wholeGreen = HitAny(r.gameObject.name.ToLowerInvariant(), GrassKeys);
                bool wood;
                wood = IsWoodBuild(r);
                Material[] paint;
                paint = new Material[orig.Length];
                bool changed;
                changed = false;
                for (int m = 0; m < orig.Length; m++)
                {
                    string mn;
                    mn = orig[m] != null ? orig[m].name.ToLowerInvariant() : "";
                    string sn;
                    sn = orig[m] != null && orig[m].shader != null ? orig[m].shader.name.ToLowerInvariant() : "";
                    // The shader is what decides whether a plant really is one.
                    bool windDeco;
                    windDeco = sn.IndexOf("windydecoration") >= 0;
                    bool windLeaf;
                    windLeaf = !windDeco && sn.IndexOf("windydefault") >= 0;
                    bool grass;
                    // A slot is a plant when its shader is the wind decoration shader, the object
                    // or material name matches GrassKeys, or any colour property is green.
                    grass = windDeco || wholeGreen || HitAny(mn, GrassKeys) || GreenMat(orig[m]);
                    bool keepOwn;
                    // Example: a renderer under a Cabin object with material roof_shingles keeps
                    // it, while a material named ground_dirt on the same cabin matches GroundKeys
                    // and gets the snow tile.
                    keepOwn = !grass && !windLeaf && !GreenMat(orig[m])
                        && (HitAny(mn, WoodKeys) || wood) && !HitAny(mn, GroundKeys);
                    if (grass || windLeaf)
                    {
                        paint[m] = SnowClone(orig[m], windLeaf);
                        changed = true;
                    }
                    else if (keepOwn)
                    {
                        paint[m] = orig[m];
                        // The log holds at most 40 labels, each once.
                        if (_keptLog.Count < 40)
                        {
                            string where;
                            where = (r.transform.parent != null ? r.transform.parent.name + "/" : "") + r.gameObject.name;
                            string tag;
                            tag = where + " [" + mn + " " + sn + "]";
                            if (!_keptLog.Contains(tag))
                            {
                                _keptLog.Add(tag);
                            }
                        }
                    }
                    else
                    {
                        paint[m] = tile;
                    }
                }

                try
                {
                    // Property blocks override material values per renderer, so they are cleared
                    // for the whole renderer and for each slot, letting the new materials show as
                    // they are.
                    r.SetPropertyBlock(null);
                }
                catch
                {
                }

                for (int cl = 0; cl < orig.Length; cl++)
                {
                    try
                    {
                        r.SetPropertyBlock(null, cl);
                    }
                    catch
                    {
                    }
                }

                // Saved before the swap, so RestoreSnow and HoldSnow have both arrays.
                _snowPaint.Add(new SnowPaint() { Rend = r, Orig = orig, Painted = paint });
                r.sharedMaterials = paint;
                // Vertex colours are only bleached on renderers that got at least one plant copy.
                if (changed)
                {
                    BleachVerts(r);
                }
            }
        }

        /// <summary>
        /// Does nothing off Snow Island. Catches renderers that appeared after the first paint;
        /// ApplySnow skips the ones already done.
        /// </summary>
        internal static void RescanSnow()
        {
            if (_built != ArenaMap.IceIsland)
            {
                return;
            }

            HashSet<int> seen;
            seen = new HashSet<int>();
            List<Renderer> list;
            list = new List<Renderer>();
            Renderer[] rends;
            rends = UnityEngine.Object.FindObjectsOfType<Renderer>(true);
            if (rends == null)
            {
                return;
            }

            for (int i = 0; i < rends.Length; i++)
            {
                AddSnowRend(rends[i], list, seen);
            }

            ApplySnow(list, MainWater());
        }

        /// <summary>
        /// Diagnostic: up to 140 distinct labels of skipped renderers, each with the reason SkipWhy
        /// gives.
        /// </summary>
        private static string SkipDump(List<Renderer> list, Transform waterXf)
        {
            List<string> tags;
            tags = new List<string>();
            for (int i = 0; i < list.Count && tags.Count < 140; i++)
            {
                Renderer r;
                r = list[i];
                if (r == null || !SkipSnow(r, waterXf))
                {
                    continue;
                }

                string tag;
                tag = r.gameObject.name + "(" + SkipWhy(r, waterXf) + ")";
                if (!tags.Contains(tag))
                {
                    tags.Add(tag);
                }
            }

            return string.Join(" , ", tags.ToArray());
        }

        /// <summary>
        /// Short reason code for a renderer SkipSnow skipped, tested in SkipSnow's order; every
        /// name-based skip reports name.
        /// </summary>
        private static string SkipWhy(Renderer r, Transform waterXf)
        {
            if (r is ParticleSystemRenderer)
            {
                return "psr";
            }

            if (r is TrailRenderer || r is LineRenderer || r is SpriteRenderer)
            {
                return "fx";
            }

            Transform t;
            t = r.transform;
            if (t == null)
            {
                return "notf";
            }

            if (t.GetComponentInParent<Player>() != null)
            {
                return "player";
            }

            if (t.GetComponentInParent<Item>() != null)
            {
                return "item";
            }

            if (_snowFx != null)
            {
                if (t == _snowFx.transform || t.IsChildOf(_snowFx.transform))
                {
                    return "ours";
                }
            }

            if (waterXf != null)
            {
                if (t == waterXf || t.IsChildOf(waterXf))
                {
                    return "waterxf";
                }
            }

            return "name";
        }

        /// <summary>
        /// Diagnostic list of up to 40 distinct shader names on renderers snow painting would
        /// handle, each with the first object and material found using it.
        /// </summary>
        private static string ShaderDump(List<Renderer> list, Transform waterXf)
        {
            List<string> names;
            names = new List<string>();
            List<string> labels;
            labels = new List<string>();
            for (int i = 0; i < list.Count; i++)
            {
                Renderer r;
                r = list[i];
                if (r == null)
                {
                    continue;
                }

                if (SkipSnow(r, waterXf))
                {
                    continue;
                }

                Material[] mats;
                mats = r.sharedMaterials;
                if (mats == null)
                {
                    continue;
                }

                for (int m = 0; m < mats.Length; m++)
                {
                    Material mm;
                    mm = mats[m];
                    if (mm == null)
                    {
                        continue;
                    }

                    string sh;
                    sh = mm.shader != null ? mm.shader.name : "?";
                    if (names.Contains(sh))
                    {
                        continue;
                    }

                    names.Add(sh);
                    labels.Add(sh + " <= " + r.gameObject.name + "/" + mm.name);
                    if (names.Count >= 40)
                    {
                        return string.Join("  ,  ", labels.ToArray());
                    }
                }
            }

            return string.Join("  ,  ", labels.ToArray());
        }

        /// <summary>
        /// seen filters repeats within one gathering pass.
        /// </summary>
        private static void AddSnowRend(Renderer r, List<Renderer> list, HashSet<int> seen)
        {
            if (r == null)
            {
                return;
            }

            if (!seen.Add(r.GetInstanceID()))
            {
                return;
            }

            list.Add(r);
        }

        /// <summary>
        /// Full repaint plus a new scene key, for when the island changed or too little was
        /// painted.
        /// </summary>
        internal static void RefreshSnow()
        {
            PaintSnowIsland();
            _snowSceneKey = SnowSceneKey();
        }

        /// <summary>Cheap periodic check that the local island still needs winter.</summary>
        internal static void EnsureSnowLive()
        {
            if (_built != ArenaMap.IceIsland)
            {
                return;
            }

            // Between full checks only the snowfall object is looked after.
            if (Time.unscaledTime < _nextSnowEnsure)
            {
                EnsureSnowFx();
                return;
            }

            // Full checks run at most every 0.4 seconds of unscaled time, so pausing does not stop
            // them.
            _nextSnowEnsure = Time.unscaledTime + 0.4f;
            int key;
            key = SnowSceneKey();
            if (key == 0)
            {
                // Island still loading; keep the snow effect and try again shortly.
                EnsureSnowFx();
                return;
            }

            // Another island, or fewer than 20 painted renderers, causes a full repaint; otherwise
            // the existing paint is reasserted.
            if (key != _snowSceneKey || _snowPaint.Count < 20)
            {
                RefreshSnow();
            }
            else
            {
                HoldSnow();
            }

            EnsureSnowFx();
        }

        /// <summary>
        /// Keeps the snowfall present, near the arena or island and playing, on Snow Island and on
        /// ice arenas.
        /// </summary>
        internal static void EnsureSnowFx()
        {
            if (_built != ArenaMap.IceIsland && !_iceArena)
            {
                return;
            }

            if (_snowFx == null)
            {
                SpawnSnowFall();
                return;
            }

            Vector3 want;
            want = SnowFallCenter() + Vector3.up * 16f;
            // 36 is six squared: the effect is only moved when more than six units off, so small
            // drifts leave it still.
            if ((_snowFx.transform.position - want).sqrMagnitude > 36f)
            {
                _snowFx.transform.position = want;
            }

            ParticleSystem ps;
            ps = _snowFx.GetComponent<ParticleSystem>();
            if (ps != null && !ps.isPlaying)
            {
                ps.Play();
            }
        }

        /// <summary>
        /// Identifies which island is loaded, so EnsureSnowLive can notice a change.
        /// </summary>
        private static int SnowSceneKey()
        {
            // The current island, or the online island index.
            try
            {
                if (Island.CurIsland != null)
                {
                    // Instance id of the current island object when one exists.
                    return Island.CurIsland.GetInstanceID();
                }
            }
            catch
            {
            }

            try
            {
                if (OnlineIslandManager.Instance != null)
                {
                    // Otherwise 1000 plus the online island index; 0 means neither could be read.
                    return 1000 + OnlineIslandManager.CurIsland;
                }
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// Reasserts snow on each painted renderer in case its materials were replaced, keeps
        /// hidden grass off, and rescans for new renderers every 0.5 seconds.
        /// </summary>
        internal static void HoldSnow()
        {
            if (_built != ArenaMap.IceIsland)
            {
                return;
            }

            for (int i = 0; i < _snowPaint.Count; i++)
            {
                SnowPaint sp;
                sp = _snowPaint[i];
                if (sp.Rend == null || sp.Painted == null)
                {
                    continue;
                }

                try
                {
                    sp.Rend.SetPropertyBlock(null);
                }
                catch
                {
                }

                Material[] live;
                live = sp.Rend.sharedMaterials;
                // Only the array length and first slot are compared; a mismatch reassigns the
                // whole painted array.
                if (live == null || live.Length != sp.Painted.Length || live[0] != sp.Painted[0])
                {
                    sp.Rend.sharedMaterials = sp.Painted;
                }
            }

            for (int g = 0; g < _hiddenGrass.Count; g++)
            {
                if (_hiddenGrass[g] != null && _hiddenGrass[g].enabled)
                {
                    _hiddenGrass[g].enabled = false;
                }
            }

            if (Time.unscaledTime >= _nextSnowScan)
            {
                _nextSnowScan = Time.unscaledTime + 0.5f;
                RescanSnow();
            }
        }

        /// <summary>Particles, water and our own effects stay as-is.</summary>
        private static bool SkipSnow(Renderer r, Transform waterXf)
        {
            // Effect renderers are skipped unless one of their materials is green, so green
            // particle foliage still gets painted.
            if ((r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer || r is SpriteRenderer) && !GreenRend(r))
            {
                return true;
            }

            Transform t;
            t = r.transform;
            if (t == null)
            {
                return true;
            }

            if (t.GetComponentInParent<Player>() != null)
            {
                return true;
            }

            if (t.GetComponentInParent<Item>() != null)
            {
                return true;
            }

            if (_snowFx != null)
            {
                if (t == _snowFx.transform || t.IsChildOf(_snowFx.transform))
                {
                    return true;
                }
            }

            string n;
            n = t.gameObject.name.ToLowerInvariant();
            if (n.IndexOf("howtofish") >= 0)
            {
                return true;
            }

            if (waterXf != null)
            {
                if (t == waterXf || t.IsChildOf(waterXf))
                {
                    return true;
                }
            }

            // The name tests read only the renderer's own object name, not its parents'.
            if (n.IndexOf("water") >= 0 || n.IndexOf("ocean") >= 0 || n.IndexOf("wave") >= 0 || n.IndexOf("foam") >= 0)
            {
                return true;
            }

            if (n.IndexOf("sky") >= 0 || n.IndexOf("cloud") >= 0 || n.IndexOf("sun") >= 0 || n.IndexOf("horizon") >= 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>Switch off the live-game tree and rock decoration layer.</summary>
        private static bool HideDecorations()
        {
            Type t;
            t = FindGameType("DecorationManager");
            // No decoration manager type loaded means no change and false, which makes the caller
            // bleach instead.
            if (t == null)
            {
                return false;
            }

            List<string> done;
            done = new List<string>();
            List<object> owners;
            owners = new List<object>();
            try
            {
                // Instances are only looked up when the type is a Unity object; its static fields
                // are handled either way.
                if (typeof(UnityEngine.Object).IsAssignableFrom(t))
                {
                    UnityEngine.Object[] found;
                    found = UnityEngine.Object.FindObjectsOfType(t, true);
                    if (found != null)
                    {
                        for (int i = 0; i < found.Length; i++)
                        {
                            owners.Add(found[i]);
                        }
                    }
                }
            }
            catch
            {
            }

            System.Reflection.FieldInfo[] statics;
            statics = t.GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            for (int s = 0; s < statics.Length; s++)
            {
                ClearFlag(null, statics[s], done);
            }

            for (int o = 0; o < owners.Count; o++)
            {
                System.Reflection.FieldInfo[] inst;
                inst = t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                for (int j = 0; j < inst.Length; j++)
                {
                    ClearFlag(owners[o], inst[j], done);
                }
            }

            try
            {
                System.Reflection.MethodInfo tog;
                tog = t.GetMethod("ToggleLevelDecorations", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (tog != null)
                {
                    System.Reflection.ParameterInfo[] ps;
                    ps = tog.GetParameters();
                    if (ps.Length == 1 && ps[0].ParameterType == typeof(bool))
                    {
                        // Invoked once per instance for an instance method, and Max(1, count)
                        // times for a static one.
                        for (int r = 0; r < Mathf.Max(1, owners.Count); r++)
                        {
                            object inv;
                            inv = tog.IsStatic ? null : (owners.Count > 0 ? owners[r] : null);
                            if (tog.IsStatic || inv != null)
                            {
                                tog.Invoke(inv, new object[] { false });
                                _decoToggled = true;
                                done.Add("ToggleLevelDecorations(false)");
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            Debug.Log("[HowToFishPvp] Snow deco off=" + done.Count + " [" + string.Join(" , ", done.ToArray()) + "]");
            // Any cleared flag or toggle call counts as success.
            return done.Count > 0;
        }

        /// <summary>
        /// Only bool fields whose name has decoration together with render or spawn qualify:
        /// renderDecorations does, decorationCount does not.
        /// </summary>
        private static void ClearFlag(object owner, System.Reflection.FieldInfo f, List<string> done)
        {
            if (f.FieldType != typeof(bool))
            {
                return;
            }

            string n;
            n = f.Name.ToLowerInvariant();
            if (n.IndexOf("render") < 0 && n.IndexOf("spawn") < 0)
            {
                return;
            }

            if (n.IndexOf("decoration") < 0)
            {
                return;
            }
            try
            {
                // Flags already false are skipped, so restoring only turns back on what this code
                // turned off.
                if (!(bool) f.GetValue(owner))
                {
                    return;
                }

                // Recorded before the write; restoring writes true, the value read here.
                _flagSaves.Add(new FlagSave() { Owner = owner, Field = f });
                f.SetValue(owner, false);
                done.Add(f.Name);
            }
            catch
            {
            }
        }

        /// <summary>Whiten every colour property of the deco materials and swap their albedo-like
        /// textures for the snow tile.</summary>
        private static void BleachDecorations()
        {
            Type t;
            t = FindGameType("DecorationManager");
            if (t == null)
            {
                Debug.Log("[HowToFishPvp] Snow deco: no DecorationManager");
                return;
            }

            List<Material> mats;
            mats = new List<Material>();
            List<string> hits;
            hits = new List<string>();
            HashSet<object> seen;
            // Reference identity keeps the walk from visiting one object twice.
            seen = new HashSet<object>(RefEq.It);
            try
            {
                if (typeof(UnityEngine.Object).IsAssignableFrom(t))
                {
                    UnityEngine.Object[] roots;
                    roots = UnityEngine.Object.FindObjectsOfType(t, true);
                    if (roots != null)
                    {
                        for (int r = 0; r < roots.Length; r++)
                        {
                            // Manager instances first, then every static field of the type.
                            Harvest(roots[r], mats, hits, seen, 0);
                        }
                    }
                }

                System.Reflection.FieldInfo[] fields;
                fields = t.GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                for (int f = 0; f < fields.Length; f++)
                {
                    try
                    {
                        Harvest(fields[f].GetValue(null), mats, hits, seen, 0);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            for (int i = 0; i < mats.Count; i++)
            {
                // Materials gathered anywhere in the walk are whitened afterwards, each once.
                BleachInPlace(mats[i]);
            }

            Debug.Log("[HowToFishPvp] Snow deco mats=" + mats.Count + " greens=" + hits.Count + " [" + string.Join(" , ", hits.ToArray()) + "]");
        }

        /// <summary>
        /// Depth-limited walk, up to four levels below its start, that gathers Materials and
        /// whitens greenish Color fields and Color array entries along the way.
        /// </summary>
        private static void Harvest(object node, List<Material> mats, List<string> hits, HashSet<object> seen, int depth)
        {
            if (node == null || depth > 4)
            {
                return;
            }

            Material m;
            m = node as Material;
            if (m != null)
            {
                if (!mats.Contains(m))
                {
                    mats.Add(m);
                }

                return;
            }

            // Strings, meshes, transforms and textures are leaves and never walked into.
            if (node is string || node is Mesh || node is Transform || node is Texture)
            {
                return;
            }

            Type nt;
            nt = node.GetType();
            if (nt.IsPrimitive || nt.IsEnum)
            {
                return;
            }

            // Reference objects are walked once; value types are not tracked, since each boxed
            // copy is a new object.
            if (!nt.IsValueType && !seen.Add(node))
            {
                return;
            }

            System.Collections.IEnumerable en;
            en = node as System.Collections.IEnumerable;
            // Collections are walked item by item, each a level deeper, instead of through their
            // fields.
            if (en != null)
            {
                foreach (object item in en)
                {
                    Harvest(item, mats, hits, seen, depth + 1);
                }

                return;
            }

            System.Reflection.FieldInfo[] fs;
            fs = nt.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            for (int i = 0; i < fs.Length; i++)
            {
                object v;
                try
                {
                    v = fs[i].GetValue(node);
                }
                catch
                {
                    continue;
                }

                if (v == null)
                {
                    continue;
                }

                if (v is Color)
                {
                    Color c;
                    c = (Color) v;
                    if (Greenish(c))
                    {
                        hits.Add(nt.Name + "." + fs[i].Name);
                        try
                        {
                            _colSaves.Add(new ColSave() { Owner = node, Field = fs[i], Col = c });
                            // Snow white with the original alpha; the old value is saved first.
                            fs[i].SetValue(node, new Color(0.92f, 0.96f, 1f, c.a));
                        }
                        catch
                        {
                        }
                    }
                }
                else if (v is Color[])
                {
                    Color[] arr;
                    arr = (Color[]) v;
                    for (int k = 0; k < arr.Length; k++)
                    {
                        if (Greenish(arr[k]))
                        {
                            hits.Add(nt.Name + "." + fs[i].Name + "[]");
                            _colArrSaves.Add(new ColArrSave() { Arr = arr, Index = k, Col = arr[k] });
                            // The array is changed in place, which reaches every holder of that
                            // same array.
                            arr[k] = new Color(0.92f, 0.96f, 1f, arr[k].a);
                        }
                    }
                }
                else
                {
                    Harvest(v, mats, hits, seen, depth + 1);
                }
            }
        }

        private static void BleachInPlace(Material m)
        {
            // The shared material itself changes, so every renderer using it turns white; each
            // colour and swapped texture is saved before being overwritten.
            if (m == null || !_bleached.Add(m.GetInstanceID()))
            {
                return;
            }

            try
            {
                Shader s;
                s = m.shader;
                int n;
                n = s != null ? s.GetPropertyCount() : 0;
                Color white;
                white = new Color(0.92f, 0.96f, 1f, 1f);
                for (int i = 0; i < n; i++)
                {
                    string pn;
                    pn = s.GetPropertyName(i);
                    var pt = s.GetPropertyType(i);
                    if (pt == UnityEngine.Rendering.ShaderPropertyType.Color)
                    {
                        Color old;
                        old = m.GetColor(pn);
                        _matSaves.Add(new MatSave() { Mat = m, Prop = pn, Col = old, IsTex = false });
                        m.SetColor(pn, new Color(white.r, white.g, white.b, old.a));
                    }
                    else if (pt == UnityEngine.Rendering.ShaderPropertyType.Texture)
                    {
                        string ln;
                        ln = pn.ToLowerInvariant();
                        // Textures whose property names suggest normal, bump, mask, noise or wind
                        // data are left; only the others count as colour maps and get the snow
                        // tile.
                        if (ln.IndexOf("normal") >= 0 || ln.IndexOf("bump") >= 0 || ln.IndexOf("mask") >= 0
                            || ln.IndexOf("noise") >= 0 || ln.IndexOf("wind") >= 0)
                        {
                            continue;
                        }

                        Texture old;
                        old = m.GetTexture(pn);
                        if (old == null)
                        {
                            continue;
                        }

                        _matSaves.Add(new MatSave() { Mat = m, Prop = pn, Tex = old, IsTex = true });
                        m.SetTexture(pn, IceTex());
                    }
                }

                Debug.Log("[HowToFishPvp] Snow deco bleach " + m.name + " / " + (s != null ? s.name : "?"));
            }
            catch
            {
            }
        }

        /// <summary>Type lookup that does not care which module assembly it lives in.</summary>
        private static Type FindGameType(string name)
        {
            try
            {
                System.Reflection.Assembly[] asms;
                asms = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < asms.Length; i++)
                {
                    Type tt;
                    tt = null;
                    try
                    {
                        // With false, Assembly.GetType returns null instead of throwing when the
                        // name is not in that assembly; the first assembly that has it wins.
                        tt = asms[i].GetType(name, false);
                    }
                    catch
                    {
                    }

                    if (tt != null)
                    {
                        return tt;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>Some foliage reads colour from vertices, which a clean material
        /// swap cannot change, so paint the baked colours on a mesh copy too.</summary>
        private static void BleachVerts(Renderer r)
        {
            try
            {
                SkinnedMeshRenderer skin;
                skin = r as SkinnedMeshRenderer;
                MeshFilter filter;
                // Skinned renderers hold their mesh themselves, others through a MeshFilter beside
                // them.
                filter = skin == null ? r.GetComponent<MeshFilter>() : null;
                Mesh orig;
                orig = skin != null ? skin.sharedMesh : (filter != null ? filter.sharedMesh : null);
                // Unreadable meshes cannot give their vertex colours to script, so they are left.
                if (orig == null || !orig.isReadable)
                {
                    return;
                }

                Color32[] cols;
                cols = orig.colors32;
                if (cols == null || cols.Length == 0)
                {
                    return;
                }

                bool greenish;
                greenish = false;
                // The copy is only made when at least one vertex colour is green.
                for (int i = 0; i < cols.Length; i++)
                {
                    if (Greenish(cols[i]))
                    {
                        greenish = true;
                        break;
                    }
                }

                if (!greenish)
                {
                    return;
                }

                Mesh copy;
                // One bleached copy per source mesh, reused by every renderer that shares it.
                if (!_meshClones.TryGetValue(orig.GetInstanceID(), out copy) || copy == null)
                {
                    copy = UnityEngine.Object.Instantiate(orig);
                    Color32[] bleach;
                    bleach = new Color32[cols.Length];
                    for (int j = 0; j < cols.Length; j++)
                    {
                        // Every vertex colour becomes the same near-white, not only the green
                        // ones, with alpha kept.
                        bleach[j] = new Color32(236, 244, 255, cols[j].a);
                    }

                    copy.colors32 = bleach;
                    _meshClones[orig.GetInstanceID()] = copy;
                }

                if (skin != null)
                {
                    // Saved before the swap, so RestoreSnow can put the original back.
                    _meshSwaps.Add(new MeshSwap() { Skin = skin, Orig = orig });
                    skin.sharedMesh = copy;
                }
                else
                {
                    _meshSwaps.Add(new MeshSwap() { Filter = filter, Orig = orig });
                    filter.sharedMesh = copy;
                }
            }
            catch
            {
            }
        }

        /// <summary>Real wind/leaf material with only its colour bleached and its albedo-like
        /// textures swapped for the snow tile, so the original shader still animates the
        /// plant.</summary>
        private static Material SnowClone(Material src, bool leaf)
        {
            if (src == null)
            {
                // Without a source the shared snow material for leaves or ground stands in.
                return IceMat(leaf);
            }

            int key;
            key = src.GetInstanceID();
            Material cached;
            if (_snowClones.TryGetValue(key, out cached) && cached != null)
            {
                return cached;
            }

            Material m;
            try
            {
                // If copying fails the shared snow material is used and nothing is cached.
                m = new Material(src);
            }
            catch
            {
                return IceMat(leaf);
            }

            Color w;
            // Leaves get a slightly greyer white than other plant parts.
            w = leaf ? new Color(0.88f, 0.93f, 0.98f, 1f) : new Color(0.92f, 0.96f, 1f, 1f);
            bool greenAny;
            greenAny = false;
            List<string> swap;
            swap = new List<string>();
            try
            {
                Shader s;
                s = src.shader;
                int n;
                n = s != null ? s.GetPropertyCount() : 0;
                for (int i = 0; i < n; i++)
                {
                    string pn;
                    pn = s.GetPropertyName(i);
                    var pt = s.GetPropertyType(i);
                    if (pt == UnityEngine.Rendering.ShaderPropertyType.Color)
                    {
                        Color old;
                        old = m.GetColor(pn);
                        if (Greenish(old))
                        {
                            greenAny = true;
                        }

                        // Every colour property is set to white, green or not; greenAny only feeds
                        // the log line.
                        m.SetColor(pn, new Color(w.r, w.g, w.b, old.a));
                    }
                    else if (pt == UnityEngine.Rendering.ShaderPropertyType.Vector)
                    {
                        string ln;
                        ln = pn.ToLowerInvariant();
                        // Vector properties with color in their name are whitened too, keeping w.
                        if (ln.IndexOf("color") >= 0)
                        {
                            Vector4 v;
                            v = m.GetVector(pn);
                            if (Greenish(new Color(v.x, v.y, v.z, 1f)))
                            {
                                greenAny = true;
                            }

                            m.SetVector(pn, new Vector4(w.r, w.g, w.b, v.w));
                        }
                    }
                    else if (pt == UnityEngine.Rendering.ShaderPropertyType.Texture)
                    {
                        string ln;
                        ln = pn.ToLowerInvariant();
                        if (ln.IndexOf("normal") >= 0 || ln.IndexOf("bump") >= 0 || ln.IndexOf("mask") >= 0
                            || ln.IndexOf("noise") >= 0 || ln.IndexOf("wind") >= 0)
                        {
                            continue;
                        }

                        // Only assigned textures are listed, and they are swapped after the
                        // property loop.
                        if (m.GetTexture(pn) != null)
                        {
                            swap.Add(pn);
                        }
                    }
                }

                Texture tile;
                tile = IceTex();
                for (int j = 0; j < swap.Count; j++)
                {
                    try
                    {
                        m.SetTexture(swap[j], tile);
                    }
                    catch
                    {
                    }
                }

                Debug.Log("[HowToFishPvp] Snow foliage " + src.name + " / " + (src.shader != null ? src.shader.name : "?") + " green=" + greenAny + " tex=" + string.Join("+", swap.ToArray()));
            }
            catch
            {
            }

            // Tracked for destruction and cached under the source id.
            _snowMats.Add(m);
            _snowClones[key] = m;
            return m;
        }

        private static bool IsWoodBuild(Renderer r)
        {
            return NameHits(r, WoodKeys);
        }

        /// <summary>
        /// Green above 0.12 and more than 1.1 times red and 1.2 times blue. (0.3, 0.5, 0.2) passes,
        /// as 0.5 &gt; 0.33 and 0.5 &gt; 0.24; (0.5, 0.5, 0.3) fails, as 0.5 is not above 0.55.
        /// </summary>
        private static bool Greenish(Color c)
        {
            return c.g > 0.12f && c.g > c.r * 1.1f && c.g > c.b * 1.2f;
        }

        /// <summary>
        /// True when any material slot is green by GreenMat; an exception counts as not green.
        /// </summary>
        private static bool GreenRend(Renderer r)
        {
            if (r == null)
            {
                return false;
            }

            try
            {
                Material[] ms;
                ms = r.sharedMaterials;
                if (ms == null)
                {
                    return false;
                }

                for (int i = 0; i < ms.Length; i++)
                {
                    if (GreenMat(ms[i]))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        private static bool GreenMat(Material m)
        {
            if (m == null)
            {
                return false;
            }

            try
            {
                if (m.HasProperty("_BaseColor") && Greenish(m.GetColor("_BaseColor")))
                {
                    return true;
                }

                if (m.HasProperty("_Color") && Greenish(m.GetColor("_Color")))
                {
                    return true;
                }

                // Falls back to every colour property the shader declares.
                Shader s = m.shader;
                int n = s != null ? s.GetPropertyCount() : 0;
                for (int i = 0; i < n; i++)
                {
                    if (s.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Color)
                    {
                        continue;
                    }

                    if (Greenish(m.GetColor(s.GetPropertyName(i))))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        private static bool NameHits(Renderer r, params string[] keys)
        {
            if (r == null)
            {
                return false;
            }

            Transform t;
            t = r.transform;
            // The renderer's object and up to five ancestors, six levels in all, then its material
            // names.
            for (int i = 0; t != null && i < 6; i++, t = t.parent)
            {
                if (HitAny(t.name.ToLowerInvariant(), keys))
                {
                    return true;
                }
            }

            try
            {
                Material[] mats;
                mats = r.sharedMaterials;
                if (mats != null)
                {
                    for (int m = 0; m < mats.Length; m++)
                    {
                        if (mats[m] == null)
                        {
                            continue;
                        }

                        if (HitAny(mats[m].name.ToLowerInvariant(), keys))
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Plain substring test; an empty name or null key list is never a hit.
        /// </summary>
        private static bool HitAny(string n, string[] keys)
        {
            if (string.IsNullOrEmpty(n) || keys == null)
            {
                return false;
            }

            for (int i = 0; i < keys.Length; i++)
            {
                if (n.IndexOf(keys[i]) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Walks the whole parent chain, unlike NameHits' six levels.
        /// </summary>
        private static bool IsFoliage(Transform t)
        {
            while (t != null)
            {
                string n;
                n = t.name.ToLowerInvariant();
                if (n.IndexOf("tree") >= 0 || n.IndexOf("leaf") >= 0 || n.IndexOf("pine") >= 0
                    || n.IndexOf("palm") >= 0 || n.IndexOf("bush") >= 0 || n.IndexOf("plant") >= 0
                    || n.IndexOf("foliage") >= 0 || n.IndexOf("flower") >= 0 || n.IndexOf("fern") >= 0
                    || n.IndexOf("canopy") >= 0 || n.IndexOf("vine") >= 0)
                {
                    return true;
                }

                t = t.parent;
            }

            return false;
        }

        /// <summary>
        /// Returns the shared snow material for foliage or ground; src is not read.
        /// </summary>
        private static Material SnowCopy(Material src, bool foliage)
        {
            return IceMat(foliage);
        }

        /// <summary>
        /// Two lazily made shared materials; RestoreSnow destroys them through _snowMats and nulls
        /// these fields.
        /// </summary>
        private static Material IceMat(bool foliage)
        {
            if (foliage)
            {
                if (_iceLeafMat == null)
                {
                    _iceLeafMat = MakeIceMat(true);
                }

                return _iceLeafMat;
            }

            if (_iceGroundMat == null)
            {
                _iceGroundMat = MakeIceMat(false);
            }

            return _iceGroundMat;
        }

        private static Material MakeIceMat(bool foliage)
        {
            EnsureLit();
            Material m;
            // Without any lit shader the sprite shader is used, whose colour still applies.
            m = new Material(_lit != null ? _lit : Shader.Find("Sprites/Default"));
            Texture2D tex;
            tex = IceTex();
            Color c;
            // Foliage is pale green-white and rough at 0.18; ground is blue-white, smoother at
            // 0.74 and slightly metallic.
            c = foliage ? new Color(0.78f, 0.88f, 0.82f, 1f) : new Color(0.93f, 0.97f, 1f, 1f);
            float smooth;
            smooth = foliage ? 0.18f : 0.74f;
            m.color = c;
            m.mainTexture = tex;
            if (m.HasProperty("_BaseColor"))
            {
                m.SetColor("_BaseColor", c);
            }

            if (m.HasProperty("_Color"))
            {
                m.SetColor("_Color", c);
            }

            if (m.HasProperty("_BaseMap"))
            {
                m.SetTexture("_BaseMap", tex);
            }

            if (m.HasProperty("_MainTex"))
            {
                m.SetTexture("_MainTex", tex);
            }

            if (m.HasProperty("_BaseColorMap"))
            {
                m.SetTexture("_BaseColorMap", tex);
            }

            if (m.HasProperty("_Smoothness"))
            {
                m.SetFloat("_Smoothness", smooth);
            }

            if (m.HasProperty("_Glossiness"))
            {
                m.SetFloat("_Glossiness", smooth);
            }

            if (m.HasProperty("_Metallic"))
            {
                m.SetFloat("_Metallic", foliage ? 0f : 0.1f);
            }

            _snowMats.Add(m);
            return m;
        }

        /// <summary>
        /// Same fallback order as MakeLit, filling the shared shader field.
        /// </summary>
        private static void EnsureLit()
        {
            if (_lit != null)
            {
                return;
            }

            _lit = Shader.Find("Universal Render Pipeline/Lit");
            if (_lit == null)
            {
                _lit = Shader.Find("HDRP/Lit");
            }

            if (_lit == null)
            {
                _lit = Shader.Find("Standard");
            }

            if (_lit == null)
            {
                _lit = Shader.Find("Diffuse");
            }
        }

        private static Texture2D IceTex()
        {
            if (_snowTex != null)
            {
                return _snowTex;
            }

            // 8 by 8 RGBA without mipmaps, repeating so it tiles over any surface.
            _snowTex = new Texture2D(8, 8, TextureFormat.RGBA32, false);
            _snowTex.wrapMode = TextureWrapMode.Repeat;
            _snowTex.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < 8; y++)
            {
                for (int x = 0; x < 8; x++)
                {
                    float v;
                    // A per-pixel lift of 0 to 0.048 from (3x + 7y) mod 5: pixel (1, 0) gets 3 ×
                    // 0.012 = 0.036, pixel (1, 1) gets 0.
                    v = ((x * 3 + y * 7) % 5) * 0.012f;
                    _snowTex.SetPixel(x, y, new Color(0.9f + v, 0.94f + v, 1f, 1f));
                }
            }

            // Apply uploads the pixels set above to the GPU.
            _snowTex.Apply();
            return _snowTex;
        }

        private static void SpawnSnowFall()
        {
            // Any earlier snowfall is replaced, so only one is kept.
            if (_snowFx != null)
            {
                UnityEngine.Object.Destroy(_snowFx);
            }

            Vector3 center;
            center = SnowFallCenter();
            _snowFx = new GameObject("HowToFishPvpSnow");
            _snowFx.transform.position = center + Vector3.up * 16f;
            try
            {
                // Kept through scene loads, so a scene change does not remove it; RestoreSnow
                // destroys it explicitly.
                UnityEngine.Object.DontDestroyOnLoad(_snowFx);
            }
            catch
            {
            }

            _snowFx.AddComponent<PvpSnowKeep>();
            ParticleSystem ps;
            ps = _snowFx.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.duration = 8f;
            // Flakes live 9 seconds at 140 a second, which would be 1260 at once, so the 900 cap
            // limits how many are alive.
            main.startLifetime = 9f;
            // Falls gently like a few fat flakes, not hail.
            main.startSpeed = 0.15f;
            main.startSize = 0.22f;
            main.startColor = new Color(1f, 1f, 1f, 0.95f);
            main.maxParticles = 900;
            // World space leaves falling flakes where they are when EnsureSnowFx moves the
            // emitter.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = 0.28f;
            var emission = ps.emission;
            emission.rateOverTime = 140f;
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            // Emitted from a flat 70 by 70 box 16 units above the centre.
            shape.scale = new Vector3(70f, 2f, 70f);
            ParticleSystemRenderer pr;
            pr = _snowFx.GetComponent<ParticleSystemRenderer>();
            if (pr != null)
            {
                pr.renderMode = ParticleSystemRenderMode.Billboard;
                pr.allowOcclusionWhenDynamic = false;
                Shader sh;
                // Sprite shader first, then unlit colour, then the lit shader.
                sh = Shader.Find("Sprites/Default");
                if (sh == null)
                {
                    sh = Shader.Find("Unlit/Color");
                }

                if (sh == null)
                {
                    sh = _lit;
                }

                if (sh != null)
                {
                    Material mm;
                    mm = new Material(sh);
                    Color wc;
                    wc = new Color(0.95f, 0.98f, 1f, 0.9f);
                    mm.color = wc;
                    if (mm.HasProperty("_BaseColor"))
                    {
                        mm.SetColor("_BaseColor", wc);
                    }

                    _snowMats.Add(mm);
                    pr.material = mm;
                }
            }

            ps.Play();
        }

        /// <summary>
        /// The arena root, then the current island, the local player, the session island's position
        /// from IslandManager (index 1 when unset), then the origin.
        /// </summary>
        private static Vector3 SnowFallCenter()
        {
            if (_root != null)
            {
                return _root.transform.position;
            }

            try
            {
                if (Island.CurIsland != null)
                {
                    return Island.CurIsland.transform.position;
                }
            }
            catch
            {
            }

            if (Player.LocalPlayer != null && Player.LocalPlayer.Transform != null)
            {
                return Player.LocalPlayer.Transform.position;
            }

            Vector3 c;
            c = Vector3.zero;
            int idx;
            idx = PvpSession.IslandIndex;
            if (idx <= 0)
            {
                idx = 1;
            }

            try
            {
                IslandInfo info;
                info = IslandManager.GetIslandInfo(idx);
                if (info != null)
                {
                    c = info.IslandPosition;
                }
            }
            catch
            {
            }

            return c;
        }

        private static PhysicsMaterial SlipMat()
        {
            if (_slipMat != null)
            {
                return _slipMat;
            }

            // Near-zero friction with Minimum combine, so contact with any other collider uses the
            // ice's lower value; bounce is zero the same way.
            _slipMat = new PhysicsMaterial("HowToFishPvpIce");
            _slipMat.dynamicFriction = 0.02f;
            _slipMat.staticFriction = 0.01f;
            _slipMat.bounciness = 0f;
            _slipMat.frictionCombine = PhysicsMaterialCombine.Minimum;
            _slipMat.bounceCombine = PhysicsMaterialCombine.Minimum;
            return _slipMat;
        }

        private static void ApplyArenaSlippery()
        {
            if (_root == null)
            {
                return;
            }

            Collider[] cols;
            // Inactive children are included, but MarkSlip still skips disabled and trigger
            // colliders.
            cols = _root.GetComponentsInChildren<Collider>(true);
            for (int i = 0; cols != null && i < cols.Length; i++)
            {
                MarkSlip(cols[i]);
            }
        }

        private static void MarkSlip(Collider c)
        {
            if (c == null || !c.enabled || c.isTrigger)
            {
                return;
            }

            // A collider saved twice would have the slip material as its second saved value and
            // keep it after restore, so repeats are skipped.
            for (int i = 0; i < _physSaves.Count; i++)
            {
                if (_physSaves[i].Col == c)
                {
                    return;
                }
            }

            _physSaves.Add(new PhysSave() { Col = c, Mat = c.sharedMaterial });
            c.sharedMaterial = SlipMat();
        }

        private static void RestoreSlip()
        {
            for (int i = 0; i < _physSaves.Count; i++)
            {
                PhysSave p;
                p = _physSaves[i];
                if (p.Col != null)
                {
                    p.Col.sharedMaterial = p.Mat;
                }
            }

            // Each collider has its old material back, so the list is emptied.
            _physSaves.Clear();
        }

        /// <summary>
        /// Undoes everything snow painting and ice arenas changed, then drops caches and destroys
        /// generated materials and the snowfall.
        /// </summary>
        private static void RestoreSnow()
        {
            RestoreSlip();
            // Original material arrays go back before the snow materials are destroyed below, so
            // no renderer is left on a destroyed material.
            for (int i = 0; i < _snowPaint.Count; i++)
            {
                SnowPaint sp;
                sp = _snowPaint[i];
                if (sp.Rend != null && sp.Orig != null)
                {
                    sp.Rend.sharedMaterials = sp.Orig;
                }
            }

            _snowPaint.Clear();
            for (int g = 0; g < _hiddenGrass.Count; g++)
            {
                if (_hiddenGrass[g] != null)
                {
                    _hiddenGrass[g].enabled = true;
                }
            }

            _hiddenGrass.Clear();
            // Meshes are put back before the bleached copies are destroyed.
            for (int m = 0; m < _meshSwaps.Count; m++)
            {
                MeshSwap ms;
                ms = _meshSwaps[m];
                if (ms.Orig == null)
                {
                    continue;
                }

                if (ms.Filter != null)
                {
                    ms.Filter.sharedMesh = ms.Orig;
                }
                else if (ms.Skin != null)
                {
                    ms.Skin.sharedMesh = ms.Orig;
                }
            }

            _meshSwaps.Clear();
            foreach (KeyValuePair<int, Mesh> kv in _meshClones)
            {
                if (kv.Value != null)
                {
                    UnityEngine.Object.Destroy(kv.Value);
                }
            }

            _meshClones.Clear();
            // Reverse order: when one property was saved twice, the earliest save holds the real
            // original and is written last.
            for (int j = _matSaves.Count - 1; j >= 0; j--)
            {
                MatSave sv;
                sv = _matSaves[j];
                if (sv.Mat == null)
                {
                    continue;
                }

                try
                {
                    if (sv.IsTex)
                    {
                        sv.Mat.SetTexture(sv.Prop, sv.Tex);
                    }
                    else
                    {
                        sv.Mat.SetColor(sv.Prop, sv.Col);
                    }
                }
                catch
                {
                }
            }

            _matSaves.Clear();
            for (int j = _colSaves.Count - 1; j >= 0; j--)
            {
                try
                {
                    _colSaves[j].Field.SetValue(_colSaves[j].Owner, _colSaves[j].Col);
                }
                catch
                {
                }
            }

            _colSaves.Clear();
            for (int j = _colArrSaves.Count - 1; j >= 0; j--)
            {
                ColArrSave cs;
                cs = _colArrSaves[j];
                if (cs.Arr != null && cs.Index < cs.Arr.Length)
                {
                    cs.Arr[cs.Index] = cs.Col;
                }
            }

            _colArrSaves.Clear();
            for (int j = _flagSaves.Count - 1; j >= 0; j--)
            {
                try
                {
                    // Each saved flag was true when cleared, so true is written back.
                    _flagSaves[j].Field.SetValue(_flagSaves[j].Owner, true);
                }
                catch
                {
                }
            }

            _flagSaves.Clear();
            // The toggle gets true once on a static method, or on every manager instance found
            // now.
            if (_decoToggled)
            {
                _decoToggled = false;
                try
                {
                    Type t;
                    t = FindGameType("DecorationManager");
                    System.Reflection.MethodInfo tog;
                    tog = t != null ? t.GetMethod("ToggleLevelDecorations", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic) : null;
                    if (tog != null)
                    {
                        if (tog.IsStatic)
                        {
                            tog.Invoke(null, new object[] { true });
                        }
                        else
                        {
                            UnityEngine.Object[] found;
                            found = UnityEngine.Object.FindObjectsOfType(t, true);
                            for (int i = 0; found != null && i < found.Length; i++)
                            {
                                tog.Invoke(found[i], new object[] { true });
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            // Cleared so the next paint handles every renderer and material from scratch.
            _bleached.Clear();
            _snowSeen.Clear();
            _snowClones.Clear();
            _nextSnowScan = 0f;
            for (int i = 0; i < _snowMats.Count; i++)
            {
                if (_snowMats[i] != null)
                {
                    UnityEngine.Object.Destroy(_snowMats[i]);
                }
            }

            _snowMats.Clear();
            // Destroyed above through _snowMats; nulling makes IceMat build fresh ones.
            _iceGroundMat = null;
            _iceLeafMat = null;
            _snowSceneKey = 0;
            if (_snowFx != null)
            {
                UnityEngine.Object.Destroy(_snowFx);
                _snowFx = null;
            }
        }

        /// <summary>
        /// Switches off every active, enabled renderer and non-trigger collider that KeepVisible
        /// does not protect, recording each for RestoreIsland.
        /// </summary>
        private static void HideIsland()
        {
            // Earlier hiding is undone first, so no entry is lost or listed twice.
            RestoreIsland();
            Transform waterXf;
            waterXf = MainWater();
            Renderer[] rends;
            // Only active objects are returned, so inactive ones are neither touched nor recorded.
            rends = UnityEngine.Object.FindObjectsOfType<Renderer>();
            if (rends != null)
            {
                for (int i = 0; i < rends.Length; i++)
                {
                    Renderer r;
                    r = rends[i];
                    if (r == null || !r.enabled)
                    {
                        continue;
                    }

                    if (KeepVisible(r.transform, waterXf))
                    {
                        continue;
                    }

                    r.enabled = false;
                    _hiddenRends.Add(r);
                }
            }

            Collider[] cols;
            cols = UnityEngine.Object.FindObjectsOfType<Collider>();
            if (cols == null)
            {
                return;
            }

            for (int k = 0; k < cols.Length; k++)
            {
                Collider c;
                c = cols[k];
                // Trigger colliders stay enabled.
                if (c == null || !c.enabled || c.isTrigger)
                {
                    continue;
                }

                if (KeepVisible(c.transform, waterXf))
                {
                    continue;
                }

                c.enabled = false;
                _hiddenCols.Add(c);
            }
        }

        /// <summary>
        /// Protects the arena, players, items, this mod's objects, the main water and anything
        /// whose own name suggests water, sea, sky or sun; a null transform is kept, so nothing is
        /// done to it.
        /// </summary>
        private static bool KeepVisible(Transform t, Transform waterXf)
        {
            if (t == null)
            {
                return true;
            }

            if (_root != null)
            {
                if (t == _root.transform || t.IsChildOf(_root.transform))
                {
                    return true;
                }
            }

            // Players and items stay visible.
            if (t.GetComponentInParent<Player>() != null)
            {
                return true;
            }

            if (t.GetComponentInParent<Item>() != null)
            {
                return true;
            }

            string n;
            n = t.gameObject.name.ToLowerInvariant();
            if (n.IndexOf("howtofish") >= 0)
            {
                return true;
            }

            if (waterXf != null)
            {
                if (t == waterXf || t.IsChildOf(waterXf))
                {
                    return true;
                }
            }

            if (n.IndexOf("water") >= 0 || n.IndexOf("ocean") >= 0 || n.IndexOf("sea") >= 0)
            {
                return true;
            }

            if (n.IndexOf("wave") >= 0 || n.IndexOf("foam") >= 0 || n.IndexOf("horizon") >= 0)
            {
                return true;
            }

            if (n.IndexOf("sky") >= 0 || n.IndexOf("cloud") >= 0 || n.IndexOf("sun") >= 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Re-enables everything HideIsland switched off that still exists.
        /// </summary>
        private static void RestoreIsland()
        {
            for (int i = 0; i < _hiddenRends.Count; i++)
            {
                if (_hiddenRends[i] != null)
                {
                    _hiddenRends[i].enabled = true;
                }
            }

            _hiddenRends.Clear();
            for (int j = 0; j < _hiddenCols.Count; j++)
            {
                if (_hiddenCols[j] != null)
                {
                    _hiddenCols[j].enabled = true;
                }
            }

            _hiddenCols.Clear();
        }

        /// <summary>
        /// Reads WaterManager's private static _instance and its private _mainWater through
        /// Harmony's AccessTools; any failure or a non-Transform value gives null.
        /// </summary>
        private static Transform MainWater()
        {
            try
            {
                object water;
                water = AccessTools.Field(typeof(WaterManager), "_instance").GetValue(null);
                if (water != null)
                {
                    return AccessTools.Field(typeof(WaterManager), "_mainWater").GetValue(water) as Transform;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Probes six directions at 80, then 120, then 160 units from the island point, all six at
        /// one distance before the next, and returns the first probe with nothing below or with its
        /// first hit no more than 1.8 above the water.
        /// </summary>
        private static Vector3 FindOpenWater(Vector3 island, float water)
        {
            int mask;
            mask = 0;
            try
            {
                mask = (int) GameInfo.LevelLayer;
            }
            catch
            {
            }

            try
            {
                mask |= (int) GameInfo.CanJumpOnLayers;
            }
            catch
            {
            }

            if (mask == 0)
            {
                mask = Physics.DefaultRaycastLayers;
            }

            Vector3[] dirs;
            dirs = new Vector3[]
            {
                Vector3.forward, Vector3.back, Vector3.right, Vector3.left,
                (Vector3.forward + Vector3.right).normalized,
                (Vector3.back + Vector3.left).normalized
            };
            float[] dist;
            dist = new float[] { 80f, 120f, 160f };
            for (int d = 0; d < dist.Length; d++)
            {
                for (int i = 0; i < dirs.Length; i++)
                {
                    Vector3 probe;
                    probe = island + dirs[i] * dist[d];
                    RaycastHit hit;
                    // The ray starts 80 above the probe and runs 130 down, ending 50 below it.
                    // With water at 0, a hit at y 1.0 counts as open and one at 2.0 does not.
                    if (!Physics.Raycast(probe + Vector3.up * 80f, Vector3.down, out hit, 130f, mask, QueryTriggerInteraction.Ignore))
                    {
                        return probe;
                    }

                    if (hit.point.y <= water + 1.8f)
                    {
                        return probe;
                    }
                }
            }

            // With every probe blocked, the arena goes 130 units along +x regardless.
            return island + Vector3.right * 130f;
        }

        /// <summary>
        /// Puts the root in the current island's scene, so unloading that scene destroys the arena
        /// with it; without a current island it stays in the active scene where it was created.
        /// </summary>
        private static void MoveToIslandScene(GameObject go)
        {
            try
            {
                if (Island.CurIsland != null)
                {
                    SceneManager.MoveGameObjectToScene(go, Island.CurIsland.gameObject.scene);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lowest set bit of the jumpable mask: a mask of 0b1000 gives layer 3, and an empty or
        /// unreadable mask gives 0.
        /// </summary>
        private static int FirstJumpLayer()
        {
            int mask;
            mask = 0;
            try
            {
                mask = (int) GameInfo.CanJumpOnLayers;
            }
            catch
            {
            }

            for (int i = 0; i < 32; i++)
            {
                if ((mask & (1 << i)) != 0)
                {
                    return i;
                }
            }

            return 0;
        }

        /// <summary>
        /// Reads the private _playerSpawnPoint of each active SpawnManager and returns the first
        /// one away from the origin, with its yaw.
        /// </summary>
        private static bool TryIslandSpawn(out Vector3 pos, out float yaw)
        {
            pos = Vector3.zero;
            yaw = 0f;
            try
            {
                SpawnManager[] all;
                all = UnityEngine.Object.FindObjectsOfType<SpawnManager>();
                if (all == null)
                {
                    return false;
                }

                for (int i = 0; i < all.Length; i++)
                {
                    SpawnManager s;
                    s = all[i];
                    if (s == null || !s.isActiveAndEnabled)
                    {
                        continue;
                    }

                    Transform sp;
                    sp = AccessTools.Field(typeof(SpawnManager), "_playerSpawnPoint").GetValue(s) as Transform;
                    if (sp == null)
                    {
                        continue;
                    }

                    pos = sp.position;
                    yaw = sp.eulerAngles.y;
                    if (pos.sqrMagnitude > 0.01f)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }
    }
}
