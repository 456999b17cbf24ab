/*
 * Builds a temporary arena for a PvP round and later puts the scene back the way it was. Build
 * first calls Destroy to clear any earlier arena. It then finds the island spawn and a patch of
 * open water, and creates a root object holding several parts: a tilting stone block high above
 * the water, a glow light and a kill trigger near the water surface. Around these it repaints the
 * water orange, switches the scene to night lighting and hides the rest of the island. Changes to
 * existing scene objects are recorded in the static backup lists, and created materials and
 * textures go into the owned lists, so RestoreWorld can undo or free them. All state is static, so
 * only one arena exists at a time, and TryGetSlot gives player positions on the block only while
 * it is active.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HowToFishPvp
{
    internal static class PvpLava
    {
        /// <summary>
        /// True only while both the root and the block exist; Destroy nulls both at once, so this
        /// turns false straight away even though Object.Destroy is deferred.
        /// </summary>
        internal static bool IsActive { get { return _root != null && _pad != null; } }

        /// <summary>
        /// Height of the block's centre above the water level at the island, in world units.
        /// </summary>
        private const float SkyAboveWater = 26f;
        /// <summary>
        /// Width and depth of both the visible cube and the block's BoxCollider, so what players
        /// see matches what they stand on.
        /// </summary>
        private const float Block = 11f;
        private const float BlockH = 1.15f;
        /// <summary>
        /// Tilt limit in degrees, applied as ±Tilt about the block's X axis and as the symmetric Z
        /// limit.
        /// </summary>
        private const float Tilt = 20f;

        private static GameObject _root;
        private static GameObject _pad;
        /// <summary>
        /// Lowest layer set in GameInfo.CanJumpOnLayers, or 0; given to the root, the block and its
        /// cube.
        /// </summary>
        private static int _layer;
        /// <summary>
        /// Renderers and colliders that HideIsland switched off; RestoreWorld re-enables exactly
        /// these.
        /// </summary>
        private static readonly List<Renderer> _hiddenRends = new List<Renderer>();
        private static readonly List<Collider> _hiddenCols = new List<Collider>();
        private static readonly List<WaterPaint> _waterPaint = new List<WaterPaint>();
        /// <summary>
        /// Materials and textures created here; RestoreWorld destroys them after the renderers get
        /// their originals back.
        /// </summary>
        private static readonly List<Material> _ownedMats = new List<Material>();
        private static readonly List<Texture2D> _ownedTex = new List<Texture2D>();
        private static readonly List<LightBackup> _lights = new List<LightBackup>();
        private static readonly List<CamBackup> _cams = new List<CamBackup>();
        /// <summary>
        /// Default struct has Saved false, so RestoreWorld skips the sky reset until NightSky has
        /// taken a snapshot.
        /// </summary>
        private static SkyBackup _sky;
        /// <summary>
        /// Spawn-point yaw captured by Build; TryGetSlot reports it for every slot.
        /// </summary>
        private static float _yaw;
        private static readonly Color LavaOrange = new Color(1.0f, 0.32f, 0.0f, 1.0f);
        /// <summary>
        /// Components above 1 make emissive properties glow brighter than the plain orange.
        /// </summary>
        private static readonly Color LavaOrangeHdr = new Color(2.2f, 0.55f, 0.02f, 1.0f);

        private static Material _savedWaterMat;
        /// <summary>
        /// WaterManager instance read by reflection; set only when its private material was
        /// swapped, and used to swap it back.
        /// </summary>
        private static object _waterManager;

        /// <summary>
        /// One player means slot 0 of 1, which lands exactly on the block's stand point.
        /// </summary>
        internal static bool TryGetSpawn(out Vector3 pos, out float yaw) { return TryGetSlot(0, 1, out pos, out yaw); }
        internal static bool TryGetSlot(int slot, int count, out Vector3 pos, out float yaw)
        {
            // Outputs are set before the checks, so a false return still gives a zero position and
            // the last captured yaw.
            pos = Vector3.zero; yaw = _yaw;
            if (!IsActive) return false;
            Vector3 c = StandCenter();

            // A count below 1 is treated as 1, which avoids dividing by zero in the angle.
            if (count < 1) count = 1;
            if (count == 1)
            {
                pos = c;
            }
            else
            {
                // Players sit evenly on a circle of radius 2.1 around the stand point; e.g. count
                // 4, slot 1 gives 90°, turning forward into +X, so pos = centre + (2.1, 0, 0). A
                // slot at or past count simply goes round the circle again.
                float ang = (360f / count) * slot;
                pos = c + Quaternion.Euler(0f, ang, 0f) * Vector3.forward * 2.1f;
            }
            return true;
        }

        /// <summary>
        /// World changes are reverted before the root is destroyed, and the fields are cleared so
        /// IsActive is false at once.
        /// </summary>
        internal static void Destroy()
        {
            RestoreWorld();
            if (_root != null) Object.Destroy(_root);
            _root = null; _pad = null;
        }

        /// <summary>
        /// Always returns true; when lookups fail it falls back step by step instead of giving up.
        /// </summary>
        internal static bool Build(int playerCount)
        {
            Destroy();
            // The layer must be known before any arena object is created, because each one is
            // assigned it.
            _layer = FirstJumpLayer();
            Vector3 island;
            // With no usable spawn point, the local player's position stands in for the island,
            // and the world origin is the last fallback.
            if (!TryIslandSpawn(out island, out _yaw))
            {
                if (Player.LocalPlayer != null && Player.LocalPlayer.Transform != null)
                    island = Player.LocalPlayer.Transform.position;
                else island = Vector3.zero;
            }

            float water = 0f;
            // Per-position water height is tried first, then the global height; if both throw, 0
            // is used.
            try { water = WaterManager.GetWaterHeight(island); }
            catch { try { water = WaterManager.WaterHeight; } catch { } }

            Vector3 xz = FindOpenWater(island, water);
            // Only the X and Z of the open-water point are kept; the height is the water level
            // plus SkyAboveWater.
            Vector3 center = new Vector3(xz.x, water + SkyAboveWater, xz.z);

            _root = new GameObject("HowToFishPvpLava");
            _root.layer = _layer;
            // Assigning a tag that is not defined throws, so a failure is swallowed and the root
            // stays untagged.
            try { _root.tag = "Level"; } catch { }
            _root.transform.position = center;
            // Puts the root in the current island's scene instead of whichever scene is active; if
            // there is no island or the move throws, it stays where it was created.
            MoveToIslandScene(_root);

            // Order matters: the glow light is created under the root before NightSky, which skips
            // root children when dimming lights. HideIsland runs last so it sees everything
            // already built and leaves the root alone.
            TintWaterOrange();
            MakeLavaKill(water, xz);
            NightSky();
            _pad = MakeTiltBlock(center);
            HideIsland();
            // Pushes the new transforms into the physics scene now, so raycasts and spawn
            // placement see the block before the next physics step.
            Physics.SyncTransforms();

            Debug.Log("[HowToFishPvp] Lava tilt block at " + center + " players=" + playerCount);
            return true;
        }

        /// <summary>
        /// Stand point is 1.08 above the top of the block's collider. Collider bounds are
        /// world-axis boxes, so on a tilted block max.y is its highest corner.
        /// </summary>
        private static Vector3 StandCenter()
        {
            if (_pad == null) return Vector3.zero;
            Collider col = _pad.GetComponent<Collider>();
            if (col != null)
                return new Vector3(col.bounds.center.x, col.bounds.max.y + 1.08f, col.bounds.center.z);
            // Without a collider the top is estimated from the block's own position and half its
            // height.
            return _pad.transform.position + Vector3.up * (BlockH * 0.5f + 1.08f);
        }

        /// <summary>
        /// A kinematic anchor body at the same spot serves as the joint's fixed partner. The
        /// dynamic block is held in place and may only tip about X and Z, and a slerp spring pulls
        /// it back level. The visible cube is a child whose own collider is removed, so only the
        /// block's BoxCollider meets players.
        /// </summary>
        private static GameObject MakeTiltBlock(Vector3 pos)
        {
            GameObject anchor = new GameObject("LavaAnchor");
            anchor.transform.SetParent(_root.transform, true);
            anchor.transform.position = pos;
            Rigidbody kin = anchor.AddComponent<Rigidbody>();
            kin.isKinematic = true; kin.useGravity = false;

            GameObject block = new GameObject("LavaBlock");
            block.layer = _layer;
            try { block.tag = "Level"; } catch { }
            block.transform.SetParent(_root.transform, true);
            block.transform.position = pos;
            block.transform.rotation = Quaternion.identity;

            GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            cube.name = "RockVisual";
            cube.layer = _layer;
            // The primitive's collider would sit on top of the block's BoxCollider, so it is
            // removed.
            Object.Destroy(cube.GetComponent<Collider>());
            cube.transform.SetParent(block.transform, false);
            cube.transform.localPosition = Vector3.zero;
            cube.transform.localRotation = Quaternion.identity;
            cube.transform.localScale = new Vector3(Block, BlockH, Block);
            MeshRenderer mr = cube.GetComponent<MeshRenderer>();
            // lightmapIndex -1 means the renderer uses no baked lightmap, which the new cube has
            // no data for.
            mr.enabled = true; mr.lightmapIndex = -1;
            mr.sharedMaterial = MakeDarkStoneMat(mr.sharedMaterial);

            BoxCollider box = block.AddComponent<BoxCollider>();
            box.size = new Vector3(Block, BlockH, Block);
            box.center = Vector3.zero;

            Rigidbody rb = block.AddComponent<Rigidbody>();
            rb.mass = 140f;
            rb.useGravity = false;
            rb.linearDamping = 1.2f;
            rb.angularDamping = 4.2f;
            // Moves the centre of mass 0.35 below the block's geometric centre.
            rb.centerOfMass = new Vector3(0f, -0.35f, 0f);
            // Position and yaw are frozen on the body itself as well as being locked by the joint
            // below.
            rb.constraints = RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionY | RigidbodyConstraints.FreezePositionZ | RigidbodyConstraints.FreezeRotationY;

            ConfigurableJoint j = block.AddComponent<ConfigurableJoint>();
            j.connectedBody = kin;
            // The connected anchor is worked out from where the two bodies start, which is the
            // same point here.
            j.autoConfigureConnectedAnchor = true;
            j.xMotion = ConfigurableJointMotion.Locked;
            j.yMotion = ConfigurableJointMotion.Locked;
            j.zMotion = ConfigurableJointMotion.Locked;
            j.angularYMotion = ConfigurableJointMotion.Locked;
            j.angularXMotion = ConfigurableJointMotion.Limited;
            j.angularZMotion = ConfigurableJointMotion.Limited;

            // The X limit is split into a low of -Tilt and a high of +Tilt; the Z limit is one
            // symmetric value, so the same struct covers both.
            SoftJointLimit s = new SoftJointLimit { limit = Tilt };
            j.lowAngularXLimit = new SoftJointLimit { limit = -Tilt };
            j.highAngularXLimit = s;
            j.angularZLimit = s;

            JointDrive slerp = new JointDrive();
            // A very large maximum force means the spring is never capped; stiffness comes only
            // from spring 110 and damper 28.
            slerp.positionSpring = 110f; slerp.positionDamper = 28f; slerp.maximumForce = 1e9f;
            j.rotationDriveMode = RotationDriveMode.Slerp;
            j.slerpDrive = slerp;
            // Identity is the block's starting orientation, so the drive keeps pulling it back to
            // level.
            j.targetRotation = Quaternion.identity;

            return block;
        }

        /// <summary>
        /// Looks for the URP, HDRP and then built-in Standard lit shader. If none is found it
        /// copies the cube's default material instead. Whichever material results, every colour and
        /// gloss property it actually has is set to dark matte grey.
        /// </summary>
        private static Material MakeDarkStoneMat(Material fallback)
        {
            Shader sh = Shader.Find("Universal Render Pipeline/Lit");
            if (sh == null) sh = Shader.Find("HDRP/Lit");
            if (sh == null) sh = Shader.Find("Standard");
            Material m = sh != null ? new Material(sh) : new Material(fallback);
            Color c = new Color(0.22f, 0.22f, 0.24f, 1f);
            m.color = c;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.04f);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.16f);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.16f);
            // When the scene has a suitable rock texture, the block reuses it so it looks like the
            // island's stone.
            Texture tex = FindDarkRockTexture();
            if (tex != null)
            {
                m.mainTexture = tex;
                if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
            }
            _ownedMats.Add(m);
            return m;
        }

        /// <summary>
        /// Scores every rock-like renderer outside the arena and keeps the material with the lowest
        /// score, meaning the darkest and least saturated. E.g. grey (0.3, 0.3, 0.3) gives luma 0.3
        /// and saturation 0, and a "rock" name takes off 0.1, for a score of 0.2. The start value
        /// of 999 lets any candidate win.
        /// </summary>
        private static Texture FindDarkRockTexture()
        {
            Material best = null; float bestScore = 999f;
            Renderer[] all = Object.FindObjectsOfType<Renderer>();
            if (all == null) return null;
            for (int i = 0; i < all.Length; i++)
            {
                Renderer r = all[i];
                if (r == null || r.sharedMaterial == null) continue;
                if (_root != null && r.transform.IsChildOf(_root.transform)) continue;
                string nm = r.gameObject.name.ToLowerInvariant() + " " + r.sharedMaterial.name.ToLowerInvariant();
                // Water, sky, cloud and glowing or lava materials are skipped even when their
                // names also mention rock.
                if (nm.IndexOf("water") >= 0 || nm.IndexOf("sky") >= 0 || nm.IndexOf("cloud") >= 0) continue;
                if (nm.IndexOf("lava") >= 0 || nm.IndexOf("magma") >= 0 || nm.IndexOf("glow") >= 0) continue;
                bool rock = nm.IndexOf("rock") >= 0 || nm.IndexOf("stone") >= 0 || nm.IndexOf("cliff") >= 0
                            || nm.IndexOf("basalt") >= 0 || nm.IndexOf("ash") >= 0;
                if (!rock) continue;
                Color c = Color.gray;
                // Reading the colour can throw on some shaders; grey is used then.
                try { c = r.sharedMaterial.color; } catch { }
                float luma = c.r * 0.3f + c.g * 0.5f + c.b * 0.2f;
                float sat = Mathf.Max(c.r, c.g, c.b) - Mathf.Min(c.r, c.g, c.b);
                // Clearly reddish materials (red more than 0.15 above green) are left out.
                if (c.r > c.g + 0.15f) continue;
                float score = luma + sat * 0.5f;
                if (nm.IndexOf("rock") >= 0 || nm.IndexOf("stone") >= 0) score -= 0.1f;
                if (score < bestScore) { bestScore = score; best = r.sharedMaterial; }
            }
            if (best == null) return null;
            // Texture lookup order is mainTexture, then _BaseMap, then _MainTex.
            if (best.mainTexture != null) return best.mainTexture;
            if (best.HasProperty("_BaseMap")) return best.GetTexture("_BaseMap");
            if (best.HasProperty("_MainTex")) return best.GetTexture("_MainTex");
            return null;
        }

        /// <summary>
        /// Before any change, each water renderer's original material array and enabled state are
        /// saved. The renderer then gets tinted clones and an orange property block. cloneMap makes
        /// sure a material shared by many renderers is cloned only once, and the WaterManager's
        /// private material reuses that same clone when it can.
        /// </summary>
        private static void TintWaterOrange()
        {
            _waterPaint.Clear();
            _savedWaterMat = null; _waterManager = null;
            Dictionary<Material, Material> cloneMap = new Dictionary<Material, Material>();

            List<Renderer> rends = WaterRenderers();
            for (int i = 0; i < rends.Count; i++)
            {
                Renderer r = rends[i];
                if (r == null) continue;
                Material[] orig = r.sharedMaterials;
                _waterPaint.Add(new WaterPaint { Rend = r, Mats = orig, Enabled = r.enabled });
                int count = orig != null ? orig.Length : 0;
                if (count == 0) continue;
                // Null slots in the original array stay null in the new one.
                Material[] mats = new Material[count];
                for (int m = 0; m < count; m++)
                {
                    Material om = orig[m];
                    if (om == null) continue;
                    Material nm;
                    if (!cloneMap.TryGetValue(om, out nm))
                    {
                        nm = TintClone(om);
                        cloneMap[om] = nm;
                    }
                    mats[m] = nm;
                }
                r.sharedMaterials = mats;
                // Forcing the renderer on is undone by the saved Enabled flag.
                r.enabled = true;
                MaterialPropertyBlock pb = new MaterialPropertyBlock();
                // The current block is read first so other per-renderer values survive; the orange
                // values then override the material for this renderer only.
                r.GetPropertyBlock(pb);
                ForceOrangeBlock(pb);
                r.SetPropertyBlock(pb);
            }

            try
            {
                // Any reflection failure is swallowed, leaving _waterManager null so RestoreWorld
                // does not touch it.
                _waterManager = AccessTools.Field(typeof(WaterManager), "_instance").GetValue(null);
                if (_waterManager != null)
                {
                    FieldInfo fiMat = AccessTools.Field(typeof(WaterManager), "_waterMat");
                    Material cur = fiMat.GetValue(_waterManager) as Material;
                    if (cur != null)
                    {
                        _savedWaterMat = cur;
                        Material tinted;
                        if (!cloneMap.TryGetValue(cur, out tinted)) tinted = TintClone(cur);
                        fiMat.SetValue(_waterManager, tinted);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Combines three sources: the manager's water tiles, everything under the main water
        /// transform (inactive ones too), and any renderer whose object name contains water, ocean,
        /// sea or wave. The final loop removes repeats by reference and keeps the order in which
        /// renderers were first found.
        /// </summary>
        private static List<Renderer> WaterRenderers()
        {
            List<Renderer> list = new List<Renderer>();
            try
            {
                object inst = AccessTools.Field(typeof(WaterManager), "_instance").GetValue(null);
                if (inst != null)
                {
                    Renderer[] tiles = AccessTools.Field(typeof(WaterManager), "_waterTiles").GetValue(inst) as Renderer[];
                    if (tiles != null)
                        for (int i = 0; i < tiles.Length; i++)
                            if (tiles[i] != null) list.Add(tiles[i]);
                }
            }
            catch { }
            Transform main = MainWater();
            if (main != null)
            {
                Renderer[] under = main.GetComponentsInChildren<Renderer>(true);
                if (under != null)
                    for (int i = 0; i < under.Length; i++)
                        if (under[i] != null) list.Add(under[i]);
            }
            Renderer[] all = Object.FindObjectsOfType<Renderer>();
            if (all != null)
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i] == null) continue;
                    string nm = all[i].gameObject.name.ToLowerInvariant();
                    if (nm.IndexOf("water") >= 0 || nm.IndexOf("ocean") >= 0 || nm.IndexOf("sea") >= 0 || nm.IndexOf("wave") >= 0)
                        list.Add(all[i]);
                }
            List<Renderer> uniq = new List<Renderer>();
            for (int i = 0; i < list.Count; i++)
            {
                bool dup = false;
                for (int j = 0; j < uniq.Count; j++) if (uniq[j] == list[i]) { dup = true; break; }
                if (!dup) uniq.Add(list[i]);
            }
            return uniq;
        }

        private static Material TintClone(Material src)
        {
            // The copy starts from all of the source's properties; it is owned here and destroyed
            // on restore.
            Material m = new Material(src);
            ForceOrangeMat(m);
            _ownedMats.Add(m);
            return m;
        }

        /// <summary>
        /// Works in three passes. A fixed list of common colour names comes first, then every
        /// property the shader declares, handled by its type, and finally the emission keywords are
        /// switched on. Colour values set in the first pass are overwritten by the second.
        /// </summary>
        private static void ForceOrangeMat(Material mat)
        {
            if (mat == null) return;
            mat.color = LavaOrange;
            string[] vnames = new string[] {
                "_Color", "_BaseColor", "_Color1", "_Color2", "_Tint", "_TintColor",
                "_ShallowColor", "_DeepColor", "_HorizonColor", "_AbsorptionColor", "_ScatterColor", "_FoamColor",
                "_WaterColor", "_TopColor", "_BottomColor", "_GradientColor", "_GradientColor1", "_GradientColor2", "_PeakColor",
                "_EmissionColor", "_Emission", "_EmissiveColor", "_GlowColor"
            };
            // Emission, glow and emissive names get the HDR orange; e.g. _EmissionColor gets the
            // bright value and _FoamColor the plain one.
            for (int v = 0; v < vnames.Length; v++)
                if (mat.HasProperty(vnames[v])) mat.SetColor(vnames[v], vnames[v].IndexOf("Emission") >= 0 || vnames[v].IndexOf("Glow") >= 0 || vnames[v].IndexOf("Emissive") >= 0 ? LavaOrangeHdr : LavaOrange);
            try
            {
                Shader sh = mat.shader;
                if (sh != null)
                {
                    Texture2D ramp = null;
                    // Every Color property is set; Vector properties only when the name looks
                    // colour-like. Textures are swapped only when the name looks like albedo and
                    // is not on the skip list, so _ColorNoise (colour but noise) stays as it is.
                    // The ramp texture is made once per material, on first need.
                    int nc = sh.GetPropertyCount();
                    for (int p = 0; p < nc; p++)
                    {
                        string n = sh.GetPropertyName(p);
                        UnityEngine.Rendering.ShaderPropertyType pt = sh.GetPropertyType(p);
                        if (pt == UnityEngine.Rendering.ShaderPropertyType.Color)
                            mat.SetColor(n, IsEmitName(n) ? LavaOrangeHdr : LavaOrange);
                        else if (pt == UnityEngine.Rendering.ShaderPropertyType.Vector && IsColorName(n))
                            mat.SetVector(n, LavaOrange);
                        else if (pt == UnityEngine.Rendering.ShaderPropertyType.Texture && IsAlbedoName(n) && !IsSkipTex(n))
                        {
                            if (ramp == null) ramp = MakeOrangeRamp();
                            mat.SetTexture(n, ramp);
                        }
                    }
                }
            }
            catch { }
            // Turning on emission keywords and realtime emissive GI lets the HDR emission values
            // show on shaders that use them.
            mat.EnableKeyword("_EMISSION");
            mat.EnableKeyword("_EMISSIVE");
            mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
        }

        /// <summary>
        /// Per-renderer overrides; deep water is set darker and foam lighter than the main orange.
        /// </summary>
        private static void ForceOrangeBlock(MaterialPropertyBlock block)
        {
            block.SetColor("_Color", LavaOrange);
            block.SetColor("_BaseColor", LavaOrange);
            block.SetColor("_Tint", LavaOrange);
            block.SetColor("_ShallowColor", LavaOrange);
            block.SetColor("_DeepColor", new Color(0.85f, 0.18f, 0f, 1f));
            block.SetColor("_FoamColor", new Color(1f, 0.55f, 0.08f, 1f));
            block.SetColor("_EmissionColor", LavaOrangeHdr);
        }

        private static bool IsEmitName(string n)
        {
            n = n.ToLowerInvariant();
            return n.IndexOf("emission") >= 0 || n.IndexOf("emissive") >= 0 || n.IndexOf("glow") >= 0;
        }
        private static bool IsColorName(string n)
        {
            n = n.ToLowerInvariant();
            return n.IndexOf("color") >= 0 || n.IndexOf("tint") >= 0 || n.IndexOf("shallow") >= 0 || n.IndexOf("deep") >= 0
                   || n.IndexOf("foam") >= 0 || n.IndexOf("horizon") >= 0 || n.IndexOf("scatter") >= 0 || n.IndexOf("absorb") >= 0;
        }
        private static bool IsAlbedoName(string n)
        {
            n = n.ToLowerInvariant();
            return n.IndexOf("color") >= 0 || n.IndexOf("albedo") >= 0 || n.IndexOf("gradient") >= 0
                   || n.IndexOf("ramp") >= 0 || n.IndexOf("diffuse") >= 0 || n.IndexOf("tint") >= 0
                   || n.IndexOf("basemap") >= 0 || n.IndexOf("maintex") >= 0 || n.IndexOf("basecolor") >= 0;
        }
        private static bool IsSkipTex(string n)
        {
            n = n.ToLowerInvariant();
            return n.IndexOf("normal") >= 0 || n.IndexOf("bump") >= 0 || n.IndexOf("noise") >= 0
                   || n.IndexOf("wave") >= 0 || n.IndexOf("height") >= 0 || n.IndexOf("mask") >= 0
                   || n.IndexOf("flow") >= 0 || n.IndexOf("distort") >= 0 || n.IndexOf("cube") >= 0
                   || n.IndexOf("reflect") >= 0 || n.IndexOf("metal") >= 0;
        }
        /// <summary>
        /// Builds a 64×8 horizontal gradient. u = x/63 makes column 0 exactly the deep red-orange
        /// and column 63 exactly the bright orange. Clamp stops the two ends from blending when
        /// sampled past 0..1.
        /// </summary>
        private static Texture2D MakeOrangeRamp()
        {
            Texture2D t = new Texture2D(64, 8, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 64; x++)
                {
                    float u = x / 63f;
                    Color c = Color.Lerp(new Color(0.9f, 0.16f, 0f, 1f), new Color(1f, 0.55f, 0.05f, 1f), u);
                    t.SetPixel(x, y, c);
                }
            t.Apply();
            _ownedTex.Add(t);
            return t;
        }

        /// <summary>
        /// The point light sits 6 above the water. The trigger box is centred 1.2 above the water
        /// and is 6 tall, so it spans from water-1.8 to water+4.2 over a 420×420 area, far below
        /// the block at water+26.
        /// </summary>
        private static void MakeLavaKill(float waterY, Vector3 xz)
        {
            GameObject glow = new GameObject("LavaGlow");
            glow.transform.SetParent(_root.transform, true);
            glow.transform.position = new Vector3(xz.x, waterY + 6f, xz.z);
            Light l = glow.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(1f, 0.32f, 0.04f);
            l.intensity = 5.5f; l.range = 90f;

            GameObject box = new GameObject("LavaKill");
            box.transform.SetParent(_root.transform, true);
            box.transform.position = new Vector3(xz.x, waterY + 1.2f, xz.z);
            BoxCollider bc = box.AddComponent<BoxCollider>();
            bc.isTrigger = true; bc.size = new Vector3(420f, 6f, 420f);
            box.AddComponent<PvpLavaKill>();
        }

        /// <summary>
        /// Takes a full RenderSettings snapshot before changing anything. The skybox is replaced by
        /// a dimmed clone, so the original asset is left untouched, or by null when there is none.
        /// Scene lights and cameras are saved and then darkened.
        /// </summary>
        private static void NightSky()
        {
            _sky = new SkyBackup
            {
                Saved = true,
                Skybox = RenderSettings.skybox,
                Ambient = RenderSettings.ambientLight,
                AmbientMode = RenderSettings.ambientMode,
                Fog = RenderSettings.fog,
                FogColor = RenderSettings.fogColor,
                FogMode = RenderSettings.fogMode,
                FogDensity = RenderSettings.fogDensity,
                FogStart = RenderSettings.fogStartDistance,
                FogEnd = RenderSettings.fogEndDistance
            };
            Color night = new Color(0.03f, 0.035f, 0.08f);
            Material sky = null;
            if (RenderSettings.skybox != null)
            {
                sky = new Material(RenderSettings.skybox);
                _ownedMats.Add(sky);
                if (sky.HasProperty("_Exposure")) sky.SetFloat("_Exposure", 0.04f);
                if (sky.HasProperty("_Tint")) sky.SetColor("_Tint", new Color(0.12f, 0.14f, 0.28f));
                if (sky.HasProperty("_SkyTint")) sky.SetColor("_SkyTint", new Color(0.08f, 0.10f, 0.22f));
                if (sky.HasProperty("_GroundColor")) sky.SetColor("_GroundColor", new Color(0.02f, 0.02f, 0.04f));
                if (sky.HasProperty("_AtmosphereThickness")) sky.SetFloat("_AtmosphereThickness", 0.35f);
                if (sky.HasProperty("_SunSize")) sky.SetFloat("_SunSize", 0.01f);
            }
            // With no skybox to clone, the sky is set to null and the cameras below fall back to a
            // solid night colour.
            RenderSettings.skybox = sky;
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.05f, 0.055f, 0.1f);
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogColor = night;
            RenderSettings.fogDensity = 0.008f;

            _lights.Clear();
            Light[] all = Object.FindObjectsOfType<Light>();
            if (all != null)
                for (int i = 0; i < all.Length; i++)
                {
                    Light l = all[i];
                    // Lights under the root, such as the lava glow, are not dimmed; this depends
                    // on MakeLavaKill running first.
                    if (l == null || l.transform.IsChildOf(_root.transform)) continue;
                    _lights.Add(new LightBackup { Light = l, Color = l.color, Intensity = l.intensity });
                    if (l.type == LightType.Directional)
                    {
                        l.color = new Color(0.45f, 0.55f, 0.9f);
                        // Directional lights are capped rather than scaled: 1.0 becomes 0.12,
                        // while 0.05 stays 0.05. Other lights are cut to a quarter.
                        l.intensity = Mathf.Min(l.intensity, 0.12f);
                    }
                    else l.intensity *= 0.25f;
                }

            _cams.Clear();
            Camera[] cams = Object.FindObjectsOfType<Camera>();
            if (cams != null)
                for (int i = 0; i < cams.Length; i++)
                {
                    Camera c = cams[i];
                    if (c == null) continue;
                    _cams.Add(new CamBackup { Cam = c, Flags = c.clearFlags, Back = c.backgroundColor });
                    c.clearFlags = sky != null ? CameraClearFlags.Skybox : CameraClearFlags.SolidColor;
                    c.backgroundColor = night;
                }
        }

        /// <summary>
        /// Only renderers and colliders that are enabled now are switched off and recorded, so
        /// restore never turns on something that was already off.
        /// </summary>
        private static void HideIsland()
        {
            Transform wt = MainWater();
            Renderer[] rends = Object.FindObjectsOfType<Renderer>();
            if (rends != null)
                for (int i = 0; i < rends.Length; i++)
                {
                    Renderer r = rends[i];
                    if (r == null || !r.enabled) continue;
                    if (KeepVisible(r.transform, wt)) continue;
                    r.enabled = false;
                    _hiddenRends.Add(r);
                }
            Collider[] cols = Object.FindObjectsOfType<Collider>();
            if (cols != null)
                for (int i = 0; i < cols.Length; i++)
                {
                    Collider c = cols[i];
                    if (c == null || !c.enabled) continue;
                    if (KeepVisible(c.transform, wt)) continue;
                    c.enabled = false;
                    _hiddenCols.Add(c);
                }
        }

        /// <summary>
        /// Rules are checked in order and the first match decides. Arena, player and item objects
        /// are kept. MainLava, ExtraLava and lava-named objects are hidden even when they sit under
        /// the water transform. Name tests look only at this object's own name, not its parents'
        /// names.
        /// </summary>
        private static bool KeepVisible(Transform t, Transform waterXf)
        {
            if (t == null) return true;
            if (_root != null && (t == _root.transform || t.IsChildOf(_root.transform))) return true;
            if (t.GetComponentInParent<Player>() != null) return true;
            if (t.GetComponentInParent<Item>() != null) return true;
            if (t.GetComponentInParent<MainLava>() != null) return false;
            if (t.GetComponentInParent<ExtraLava>() != null) return false;
            string nm = t.gameObject.name.ToLowerInvariant();
            if (nm.IndexOf("lava") >= 0 || nm.IndexOf("magma") >= 0 || nm.IndexOf("volcano") >= 0) return false;
            if (waterXf != null && (t == waterXf || t.IsChildOf(waterXf))) return true;
            if (nm.IndexOf("howtofish") >= 0 || nm.IndexOf("lavablock") >= 0) return true;
            if (nm.IndexOf("water") >= 0 || nm.IndexOf("ocean") >= 0 || nm.IndexOf("sea") >= 0) return true;
            if (nm.IndexOf("wave") >= 0 || nm.IndexOf("horizon") >= 0) return true;
            return false;
        }

        /// <summary>
        /// Reverses Build's changes. With nothing recorded, every loop is empty and the sky branch
        /// is skipped. Original water materials go back before the owned clones are destroyed, so
        /// no renderer is left pointing at a destroyed material.
        /// </summary>
        private static void RestoreWorld()
        {
            try
            {
                if (_waterManager != null && _savedWaterMat != null)
                    AccessTools.Field(typeof(WaterManager), "_waterMat").SetValue(_waterManager, _savedWaterMat);
            }
            catch { }
            _waterManager = null; _savedWaterMat = null;
            for (int i = 0; i < _waterPaint.Count; i++)
                if (_waterPaint[i].Rend != null && _waterPaint[i].Mats != null)
                {
                    _waterPaint[i].Rend.sharedMaterials = _waterPaint[i].Mats;
                    // Clearing sets the renderer to no property block at all, including any values
                    // it had before tinting.
                    _waterPaint[i].Rend.SetPropertyBlock(null);
                    _waterPaint[i].Rend.enabled = _waterPaint[i].Enabled;
                }
            _waterPaint.Clear();
            for (int i = 0; i < _ownedMats.Count; i++) if (_ownedMats[i] != null) Object.Destroy(_ownedMats[i]);
            _ownedMats.Clear();
            for (int i = 0; i < _ownedTex.Count; i++) if (_ownedTex[i] != null) Object.Destroy(_ownedTex[i]);
            _ownedTex.Clear();
            for (int i = 0; i < _hiddenRends.Count; i++) if (_hiddenRends[i] != null) _hiddenRends[i].enabled = true;
            _hiddenRends.Clear();
            for (int i = 0; i < _hiddenCols.Count; i++) if (_hiddenCols[i] != null) _hiddenCols[i].enabled = true;
            _hiddenCols.Clear();
            if (_sky.Saved)
            {
                RenderSettings.skybox = _sky.Skybox;
                RenderSettings.ambientLight = _sky.Ambient;
                RenderSettings.ambientMode = _sky.AmbientMode;
                RenderSettings.fog = _sky.Fog;
                RenderSettings.fogColor = _sky.FogColor;
                RenderSettings.fogMode = _sky.FogMode;
                RenderSettings.fogDensity = _sky.FogDensity;
                RenderSettings.fogStartDistance = _sky.FogStart;
                RenderSettings.fogEndDistance = _sky.FogEnd;
                // Clearing the flag stops a second restore from applying the same snapshot again.
                _sky.Saved = false;
            }
            for (int i = 0; i < _lights.Count; i++)
                if (_lights[i].Light != null) { _lights[i].Light.color = _lights[i].Color; _lights[i].Light.intensity = _lights[i].Intensity; }
            _lights.Clear();
            for (int i = 0; i < _cams.Count; i++)
                if (_cams[i].Cam != null) { _cams[i].Cam.clearFlags = _cams[i].Flags; _cams[i].Cam.backgroundColor = _cams[i].Back; }
            _cams.Clear();
        }

        /// <summary>
        /// Returns the WaterManager's private main-water transform, or null when there is no
        /// instance or reflection fails.
        /// </summary>
        private static Transform MainWater()
        {
            try
            {
                object wm = AccessTools.Field(typeof(WaterManager), "_instance").GetValue(null);
                if (wm != null) return AccessTools.Field(typeof(WaterManager), "_mainWater").GetValue(wm) as Transform;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Probes six directions at rings of 80, 120 and 160, nearest ring first. Each ray starts
        /// 80 above the probe point and runs 130 down. A probe is taken when the ray hits nothing,
        /// or hits at most 1.8 above the water. E.g. island at the origin: the first probe is (0,
        /// 0, 80), cast from y=80 down to y=-50. If every probe hits land, a point 130 along +X is
        /// used.
        /// </summary>
        private static Vector3 FindOpenWater(Vector3 island, float water)
        {
            int mask = 0;
            try { mask = (int)GameInfo.LevelLayer; } catch { }
            try { mask |= (int)GameInfo.CanJumpOnLayers; } catch { }
            // When neither layer mask can be read, the default raycast layers are used so the
            // probes still hit the ground.
            if (mask == 0) mask = Physics.DefaultRaycastLayers;

            Vector3[] dirs = new Vector3[] {
                Vector3.forward, Vector3.back, Vector3.right, Vector3.left,
                (Vector3.forward + Vector3.right).normalized, (Vector3.back + Vector3.left).normalized
            };
            float[] rings = new float[] { 80f, 120f, 160f };
            for (int ri = 0; ri < rings.Length; ri++)
                for (int di = 0; di < dirs.Length; di++)
                {
                    Vector3 p = island + dirs[di] * rings[ri];
                    RaycastHit hit;
                    if (!Physics.Raycast(p + Vector3.up * 80f, Vector3.down, out hit, 130f, mask, QueryTriggerInteraction.Ignore))
                        return p;
                    if (hit.point.y <= water + 1.8f)
                        return p;
                }
            return island + Vector3.right * 130f;
        }

        private static void MoveToIslandScene(GameObject go)
        {
            try { if (Island.CurIsland != null) SceneManager.MoveGameObjectToScene(go, Island.CurIsland.gameObject.scene); }
            catch { }
        }

        /// <summary>
        /// Returns the index of the lowest set bit; e.g. mask 128 gives layer 7, and a mask of 0
        /// gives layer 0.
        /// </summary>
        private static int FirstJumpLayer()
        {
            int mask = 0;
            try { mask = (int)GameInfo.CanJumpOnLayers; } catch { }
            for (int i = 0; i < 32; i++) if ((mask & (1 << i)) != 0) return i;
            return 0;
        }

        /// <summary>
        /// Uses the first active SpawnManager whose private spawn point is more than 0.1 from the
        /// origin. A point near the origin is skipped, but its position and yaw are still written
        /// to the outputs, so a false return may carry that yaw.
        /// </summary>
        private static bool TryIslandSpawn(out Vector3 pos, out float yaw)
        {
            pos = Vector3.zero; yaw = 0f;
            try
            {
                SpawnManager[] sms = Object.FindObjectsOfType<SpawnManager>();
                if (sms == null) return false;
                for (int i = 0; i < sms.Length; i++)
                {
                    SpawnManager sm = sms[i];
                    if (sm == null || !sm.isActiveAndEnabled) continue;
                    Transform tr = AccessTools.Field(typeof(SpawnManager), "_playerSpawnPoint").GetValue(sm) as Transform;
                    if (tr == null) continue;
                    pos = tr.position; yaw = tr.eulerAngles.y;
                    if (pos.sqrMagnitude > 0.01f) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// One water renderer's original material array and enabled flag, as they were before
        /// tinting.
        /// </summary>
        private struct WaterPaint
        {
            public Renderer Rend;
            public Material[] Mats;
            public bool Enabled;
        }

        /// <summary>
        /// RenderSettings values taken before the night change; Saved shows the snapshot is valid.
        /// </summary>
        private struct SkyBackup
        {
            public bool Saved;
            public Material Skybox;
            public Color Ambient;
            public UnityEngine.Rendering.AmbientMode AmbientMode;
            public bool Fog;
            public Color FogColor;
            public FogMode FogMode;
            public float FogDensity;
            public float FogStart;
            public float FogEnd;
        }
        private struct LightBackup
        {
            public Light Light;
            public Color Color;
            public float Intensity;
        }
        private struct CamBackup
        {
            public Camera Cam;
            public CameraClearFlags Flags;
            public Color Back;
        }
    }
}
