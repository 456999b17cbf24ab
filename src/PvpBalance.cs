/*
 * Builds a row of benches floating a fixed height over water next to the island's player spawn.
 * While the row exists, it disables the renderers and solid colliders of nearly everything else in
 * the scene, so the benches, water, sky, players and items are what remain. Build finds a template
 * bench, locates the shore, probes outward for a point with no land under it, lays benches along
 * the line from shore to that point, and then hides the island. Destroy re-enables exactly what
 * was hidden. TryGetSlot spreads player slots evenly across the row and returns a standing point
 * above the chosen bench. The found mesh and materials are kept in static fields across rebuilds.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HowToFishPvp;

/// <summary>
/// A line of BenchSmall benches hovering high over open water beside the
/// island. The island's own scenery is hidden while the line exists and is
/// restored when it is destroyed.
/// </summary>
internal static class PvpBalance
{
    // Bench deck sits this high over the water.
    const float SkyAboveWater = 26f;
    const float BenchAlong = 1.85f;
    const float JumpGap = 1.7f;
    /// <summary>
    /// Height above a bench's origin where a player is placed. It sits above the collider top,
    /// which is at 0.22 + 0.48 / 2 = 0.46 local.
    /// </summary>
    const float StandHeight = 1.12f;

    /// <summary>
    /// Benches in row order, starting from the end nearest the shore.
    /// </summary>
    static readonly List<GameObject> _pads = new();
    /// <summary>
    /// Parent of every bench. Whether it is null decides IsActive, and TryGetSlot returns false
    /// while it is null.
    /// </summary>
    static GameObject _root;
    /// <summary>
    /// Destroy leaves this and _cachedMats alone, so later builds reuse the same mesh and
    /// materials.
    /// </summary>
    static Mesh _cachedMesh;
    static Material[] _cachedMats;
    static GameObject _template;
    /// <summary>
    /// Physics layer given to the root and every bench part, taken from FirstJumpLayer.
    /// </summary>
    static int _layer;
    static float _yaw;
    /// <summary>
    /// Unit horizontal direction the row runs in, from shore toward open water.
    /// </summary>
    static Vector3 _along = Vector3.forward;
    /// <summary>
    /// Components HideIsland disabled, kept so RestoreIsland re-enables only those.
    /// </summary>
    static readonly List<Renderer> _hiddenRends = new();
    static readonly List<Collider> _hiddenCols = new();

    internal static int PadCount => _pads.Count;
    internal static bool IsActive => _root != null;

    /// <summary>
    /// Asks for slot 0 with as many players as there are pads, at least one. With an already built
    /// row this gives the first pad. If no pads exist, a row is built for one player: BenchCount(1)
    /// gives 6 benches, and PlayerPadIndex returns the middle pad, 6 / 2 = 3.
    /// </summary>
    internal static bool TryGetSpawn(out Vector3 pos, out float yaw)
    {
        return TryGetSlot(0, Mathf.Max(1, _pads.Count), out pos, out yaw);
    }

    /// <summary>
    /// Builds the row on demand when a root exists but holds no pads. Build starts by calling
    /// Destroy, which clears _root and restores the island before rebuilding.
    /// </summary>
    internal static bool TryGetSlot(int slot, int count, out Vector3 pos, out float yaw)
    {
        pos = Vector3.zero;
        yaw = _yaw;
        if (_root == null)
            return false;
        if (_pads.Count == 0)
            Build(Mathf.Max(1, count));
        if (_pads.Count == 0)
            return false;

        int padIdx = PlayerPadIndex(slot, Mathf.Max(1, count));
        pos = StandPos(_pads[padIdx]);
        yaw = _yaw;
        return true;
    }

    /// <summary>
    /// Spreads players evenly from the first pad to the last. For 7 pads and 3 players, slots 0, 1
    /// and 2 map to pads 0, round(1 * 6 / 2) = 3, and 6.
    /// </summary>
    static int PlayerPadIndex(int slot, int players)
    {
        int n = _pads.Count;
        if (n <= 1)
            return 0;            // a single pad can only be the middle one
        if (players <= 1)
            return n / 2;        // the middle pad
        // Out-of-range slots are clamped to the first or last player position rather than
        // rejected.
        if (slot < 0) slot = 0;
        if (slot >= players) slot = players - 1;
        return Mathf.RoundToInt(slot * (n - 1f) / (players - 1f));
    }

    /// <summary>
    /// Re-enables the hidden scenery before destroying the root. The template reference is dropped,
    /// but the cached mesh and materials survive.
    /// </summary>
    internal static void Destroy()
    {
        _pads.Clear();
        RestoreIsland();
        if (_root != null) Object.Destroy(_root);
        _root = null;
        _template = null;
    }

    /// <summary>
    /// Always returns true once it runs. Failure to find a template, spawn point or water height is
    /// handled with fallbacks instead of an early exit.
    /// </summary>
    internal static bool Build(int playerCount)
    {
        Destroy();
        _template = FindBenchTemplate();
        // With no template, the mesh search has no target size and the bench scale falls back to a
        // size-based value.
        if (_template == null)
            Debug.LogWarning("[HowToFishPvp] BenchSmall not found; using stand-in.");

        Vector3 shore;
        float shoreYaw;
        // Without a spawn point, the shore falls back to the local player's position, and then to
        // the world origin.
        if (!TryIslandSpawn(out shore, out shoreYaw))
        {
            if (Player.LocalPlayer != null && Player.LocalPlayer.Transform != null)
                shore = Player.LocalPlayer.Transform.position;
            else
                shore = Vector3.zero;
        }

        _yaw = shoreYaw;
        _layer = FirstJumpLayer();

        // Tries the water height at the shore first, then a global height, and uses 0 if both
        // throw.
        float water = 0f;
        try { water = WaterManager.GetWaterHeight(shore); }
        catch { try { water = WaterManager.WaterHeight; } catch { } }

        Vector3 open = FindOpenWater(shore, water);
        float benchY = water + SkyAboveWater;
        Vector3 center = new Vector3(open.x, benchY, open.z);

        // The zero y keeps the row level. The length check avoids normalizing a near-zero vector.
        _along = open - shore;
        _along.y = 0f;
        if (_along.sqrMagnitude < 1f)
            _along = Vector3.forward;
        _along.Normalize();

        // The row runs out from the island toward open water.
        _yaw = Mathf.Atan2(_along.x, _along.z) * Mathf.Rad2Deg;

        _root = new GameObject("HowToFishPvpBalance");
        _root.layer = _layer;
        // Unity throws when assigning a tag that isn't defined, so a missing tag is ignored.
        try { _root.tag = "Level"; } catch { }
        _root.transform.position = center;
        _root.transform.rotation = Quaternion.identity;
        _root.transform.localScale = Vector3.one;
        MoveToIslandScene(_root);

        // Centres the row on the point over open water. With 6 benches, the first sits 2.5 * 3.55
        // = 8.875 units back toward the shore from the centre.
        int count = BenchCount(playerCount);
        float spacing = BenchAlong + JumpGap;
        Vector3 first = center - _along * ((count - 1) * 0.5f * spacing);
        Quaternion rot = Quaternion.LookRotation(_along) * Quaternion.Euler(0f, 90f, 0f);
        for (int i = 0; i < count; i++)
            _pads.Add(MakeBench(first + _along * (i * spacing), rot));

        // Runs after the benches exist, so IsOurObject keeps them visible. SyncTransforms pushes
        // the new collider poses to physics before later queries.
        HideIsland();
        Physics.SyncTransforms();

        Debug.Log("[HowToFishPvp] Sky benches " + count + " over water at " + center);
        return true;
    }

    static Vector3 StandPos(GameObject bench)
    {
        if (bench == null)
            return Vector3.zero;
        return bench.transform.position + Vector3.up * StandHeight;
    }

    /// <summary>
    /// Null counts as ours, so callers skip it. Any object whose lowercased name contains one of
    /// these substrings is treated as ours, even when it is outside the root.
    /// </summary>
    static bool IsOurObject(Transform t)
    {
        if (t == null)
            return true;
        if (_root != null && (t == _root.transform || t.IsChildOf(_root.transform)))
            return true;
        string n = t.gameObject.name.ToLowerInvariant();
        return n.IndexOf("howtofish") >= 0 || n.IndexOf("balancebench") >= 0 || n.IndexOf("benchclone") >= 0;
    }

    /// <summary>
    /// Tries an exact name lookup first, then scans every transform for names containing "bench".
    /// Only a "benchsmall" name that has a mesh scores 0 and returns at once. For example, a
    /// "BenchLarge" with a mesh scores 2 and beats a "benchsmall" without one, which scores 5.
    /// </summary>
    static GameObject FindBenchTemplate()
    {
        try
        {
            GameObject named = GameObject.Find("BenchSmall");
            if (named != null && !IsOurObject(named.transform))
                return named;
        }
        catch { }

        GameObject best = null;
        int bestScore = 99;
        Transform[] all = Object.FindObjectsOfType<Transform>();
        if (all == null)
            return null;
        for (int i = 0; i < all.Length; i++)
        {
            Transform t = all[i];
            if (t == null)
                continue;
            if (!t.gameObject.scene.isLoaded)
                continue;
            if (IsOurObject(t))
                continue;
            string n = t.gameObject.name.ToLowerInvariant();
            if (n.IndexOf("bench") < 0)
                continue;
            // Names containing "benchsmall" score 0 and any other bench scores 2; objects with no
            // mesh get 5 added, so a visible match always wins over an empty one.
            int score = (n.IndexOf("benchsmall") >= 0) ? 0 : 2;
            if (t.GetComponentInChildren<MeshFilter>() == null && t.GetComponentInChildren<MeshRenderer>() == null)
                score += 5;
            if (score < bestScore)
            {
                bestScore = score;
                best = t.gameObject;
            }
            if (score == 0)
                return t.gameObject;
        }
        return best;
    }

    /// <summary>
    /// Player count plus five, clamped between 6 and 10. One player gets 6 benches, three get 8,
    /// and five or more get 10.
    /// </summary>
    static int BenchCount(int playerCount)
    {
        int p = Mathf.Max(playerCount, 1);
        return Mathf.Clamp(p + 5, 6, 10);
    }

    static GameObject MakeBench(Vector3 pos, Quaternion rot)
    {
        GameObject go = new GameObject("BalanceBench");
        go.layer = _layer;
        try { go.tag = "Level"; } catch { }
        // Each bench is parented to the root, so destroying the root removes every bench.
        go.transform.SetParent(_root.transform, true);
        go.transform.position = pos;
        go.transform.rotation = rot;
        go.transform.localScale = Vector3.one;

        CopyVisuals(_template, go);

        // This box is the only collider on a bench, whichever visuals are used. It spans 1.9 along
        // local X, from 0 to 0.46 in height, and 0.58 deep.
        BoxCollider col = go.AddComponent<BoxCollider>();
        col.isTrigger = false;
        col.center = new Vector3(0f, 0.22f, 0f);
        col.size   = new Vector3(1.9f, 0.48f, 0.58f);

        return go;
    }

    static int CopyVisuals(GameObject template, GameObject dest)
    {
        Mesh mesh = FindBenchMesh(template);
        Material[] mats = FindBenchMaterials(template);

        if (mesh != null)
        {
            AddMeshPart(dest, mesh, mats, BenchScale(mesh, template));
            return 1;
        }

        // No readable mesh fallback: wood stand-in.
        Debug.LogWarning("[HowToFishPvp] No readable bench mesh; using wood stand-in.");
        return MakeTexturedStandIn(dest, mats);
    }

    /// <summary>
    /// Search order is the cache, then the template's mesh filters, then its mesh colliders, then
    /// every loaded Mesh asset scored against the template's size. A null result is also cached,
    /// which leaves the whole search to run again next time.
    /// </summary>
    static Mesh FindBenchMesh(GameObject template)
    {
        // The mesh is cached across rebuilds, so the template is searched only until a usable
        // mesh is found.
        if (_cachedMesh != null)
            return _cachedMesh;

        if (template != null)
        {
            MeshFilter[] mfs = template.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < mfs.Length; i++)
            {
                Mesh m = mfs[i] != null ? mfs[i].sharedMesh : null;
                if (UsableMesh(m)) { _cachedMesh = m; return m; }
            }
            MeshCollider[] mcs = template.GetComponentsInChildren<MeshCollider>(true);
            for (int i = 0; i < mcs.Length; i++)
            {
                Mesh m = mcs[i] != null ? mcs[i].sharedMesh : null;
                if (UsableMesh(m)) { _cachedMesh = m; return m; }
            }
        }

        Mesh best = null;
        float bestScore = 9999f;
        // With no template renderer, each candidate is compared with its own size. The distance
        // term is then 0, and only the name bonuses separate candidates.
        Vector3 want = Vector3.zero;
        bool hasWant = false;
        if (template != null)
        {
            Renderer r = template.GetComponentInChildren<Renderer>();
            if (r != null)
            {
                want = r.localBounds.size;
                hasWant = want.sqrMagnitude > 0.01f;
            }
        }

        Mesh[] meshes = Resources.FindObjectsOfTypeAll<Mesh>();
        if (meshes == null)
            return null;
        for (int i = 0; i < meshes.Length; i++)
        {
            Mesh m = meshes[i];
            if (!UsableMesh(m))
                continue;
            Vector3 sz = m.bounds.size;
            if (!LooksLikeBench(sz))
                continue;
            // Lower is better. A mesh named "wood_bench" that matches the wanted size exactly
            // scores 0 - 50 - 8 = -58.
            float score = BenchScore(m, sz, hasWant ? want : sz);
            if (score < bestScore)
            {
                bestScore = score;
                best = m;
            }
        }

        _cachedMesh = best;
        if (best != null)
            Debug.Log("[HowToFishPvp] Bench mesh " + best.name + " verts=" + best.vertexCount + " size=" + best.bounds.size);
        return best;
    }

    /// <summary>
    /// Rejects meshes whose names contain "Combined" or "batch" in any case, and meshes with fewer
    /// than 12 or more than 20000 vertices.
    /// </summary>
    static bool UsableMesh(Mesh m)
    {
        if (m == null)
            return false;
        string n = m.name;
        if (n.IndexOf("Combined", System.StringComparison.OrdinalIgnoreCase) >= 0)
            return false;
        if (n.IndexOf("batch", System.StringComparison.OrdinalIgnoreCase) >= 0)
            return false;
        if (m.vertexCount < 12 || m.vertexCount > 20000)
            return false;
        return true;
    }

    /// <summary>
    /// Accepts sizes with a longer horizontal side of 0.6–4.5, a shorter one of 0.18–1.8, and a
    /// height of 0.12–1.8. For example, (1.9, 0.5, 0.6) passes.
    /// </summary>
    static bool LooksLikeBench(Vector3 s)
    {
        float big = Mathf.Max(s.x, s.z);
        float small = Mathf.Min(s.x, s.z);
        return big >= 0.6f && big <= 4.5f && small >= 0.18f && small <= 1.8f && s.y >= 0.12f && s.y <= 1.8f;
    }

    static float BenchScore(Mesh m, Vector3 size, Vector3 want)
    {
        float score = (size - want).sqrMagnitude;
        string n = m.name.ToLowerInvariant();
        if (n.IndexOf("bench") >= 0) score -= 50f;
        if (n.IndexOf("seat") >= 0 || n.IndexOf("wood") >= 0) score -= 8f;
        return score;
    }

    /// <summary>
    /// Very large or very small meshes are rescaled so their long side becomes 1.9. A long side of
    /// 19 gives 0.1, and the 0.01 floor keeps a zero-size mesh from dividing by zero. The
    /// template's world scale takes precedence only when the mesh is already 0.25–6 long and that
    /// scale is between 0.01 and 8.
    /// </summary>
    static Vector3 BenchScale(Mesh mesh, GameObject template)
    {
        Vector3 meshSize = mesh.bounds.size;
        float big = Mathf.Max(meshSize.x, meshSize.z);
        float scale = 1.0f;
        if (big > 6f) scale = 1.9f / big;
        else if (big < 0.25f) scale = 1.9f / Mathf.Max(big, 0.01f);

        if (template != null)
        {
            Vector3 l = template.transform.lossyScale;
            float w = Mathf.Max(Mathf.Abs(l.x), Mathf.Abs(l.z));
            if (w > 0.01f && w < 8f && big >= 0.25f && big <= 6f)
                return l;
        }
        return Vector3.one * scale;
    }

    /// <summary>
    /// Takes the first template renderer, including inactive ones, that has at least one material.
    /// Otherwise it returns the cache, which may still be null.
    /// </summary>
    static Material[] FindBenchMaterials(GameObject template)
    {
        if (_cachedMats != null && _cachedMats.Length > 0)
            return _cachedMats;
        if (template != null)
        {
            Renderer[] rs = template.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rs.Length; i++)
            {
                if (rs[i] == null)
                    continue;
                if (rs[i].sharedMaterials != null && rs[i].sharedMaterials.Length > 0)
                {
                    _cachedMats = rs[i].sharedMaterials;
                    return _cachedMats;
                }
            }
        }
        return _cachedMats;
    }

    static void AddMeshPart(GameObject dest, Mesh mesh, Material[] mats, Vector3 scale)
    {
        GameObject part = new GameObject("BenchMesh") { layer = dest.layer };
        part.transform.SetParent(dest.transform, false);
        part.transform.localPosition = Vector3.zero;
        // Applies a fixed -90° turn about X to the mesh inside the bench.
        part.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        part.transform.localScale = scale;

        MeshFilter mf = part.AddComponent<MeshFilter>();
        mf.sharedMesh = mesh;
        MeshRenderer mr = part.AddComponent<MeshRenderer>();
        mr.enabled = true;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        mr.receiveShadows = true;
        // An index of -1 means no baked lightmap is applied to this renderer.
        mr.lightmapIndex = -1;
        mr.realtimeLightmapIndex = -1;
        if (mats != null && mats.Length > 0)
            mr.sharedMaterials = mats;
    }

    static int MakeTexturedStandIn(GameObject dest, Material[] mats)
    {
        AddBox(dest, new Vector3(0f, 0.40f, 0f), new Vector3(BenchAlong, 0.08f, 0.52f), mats);
        AddBox(dest, new Vector3(-0.82f, 0.18f, 0.18f), new Vector3(0.09f, 0.36f, 0.09f), mats);
        AddBox(dest, new Vector3(0.82f, 0.18f, 0.18f), new Vector3(0.09f, 0.36f, 0.09f), mats);
        AddBox(dest, new Vector3(-0.82f, 0.18f, -0.18f), new Vector3(0.09f, 0.36f, 0.09f), mats);
        AddBox(dest, new Vector3(0.82f, 0.18f, -0.18f), new Vector3(0.09f, 0.36f, 0.09f), mats);
        AddBox(dest, new Vector3(0f, 0.62f, -0.22f), new Vector3(BenchAlong, 0.28f, 0.08f), mats);
        return 6;
    }

    static void AddBox(GameObject dest, Vector3 localPos, Vector3 size, Material[] mats)
    {
        GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
        part.name = "BenchPart";
        part.layer = dest.layer;
        // Removes the cube's own collider so only the bench's BoxCollider takes part in physics.
        Object.Destroy(part.GetComponent<Collider>());
        part.transform.SetParent(dest.transform, false);
        part.transform.localPosition = localPos;
        part.transform.localRotation = Quaternion.identity;
        part.transform.localScale = size;
        MeshRenderer mr = part.GetComponent<MeshRenderer>();
        mr.enabled = true;
        mr.lightmapIndex = -1;
        if (mats != null && mats.Length > 0)
            mr.sharedMaterials = mats;
    }

    /// <summary>
    /// Unions the raw mesh bounds of every child mesh filter, ignoring the child transforms.
    /// Returns a zero-size box at the origin when there are none.
    /// </summary>
    static Bounds LocalMeshBounds(GameObject go)
    {
        MeshFilter[] mfs = go.GetComponentsInChildren<MeshFilter>(true);
        Bounds total = new Bounds(Vector3.zero, Vector3.zero);
        bool has = false;
        for (int i = 0; i < mfs.Length; i++)
        {
            if (mfs[i] == null || mfs[i].sharedMesh == null)
                continue;
            Bounds lb = mfs[i].sharedMesh.bounds;
            if (!has) { total = lb; has = true; }
            else total.Encapsulate(lb);
        }
        if (!has)
            return new Bounds(Vector3.zero, Vector3.zero);
        return total;
    }

    /// <summary>
    /// Probes all eight directions at 70 units before trying any at 100, and so on outward. It
    /// returns the first point with no land under it, or a point 120 units along +X if all 32
    /// probes hit land.
    /// </summary>
    static Vector3 FindOpenWater(Vector3 island, float water)
    {
        int mask = 0;
        try { mask = (int)GameInfo.LevelLayer; } catch { }
        try { mask |= (int)GameInfo.CanJumpOnLayers; } catch { }
        // If both layer lookups fail or give an empty mask, the default raycast layers are used.
        if (mask == 0)
            mask = Physics.DefaultRaycastLayers;

        Vector3[] dirs =
        {
            Vector3.forward, Vector3.back, Vector3.right, Vector3.left,
            (Vector3.forward + Vector3.right).normalized,
            (Vector3.forward + Vector3.left).normalized,
            (Vector3.back + Vector3.right).normalized,
            (Vector3.back + Vector3.left).normalized
        };
        float[] dists = { 70f, 100f, 140f, 180f };
        Vector3 fallback = island + Vector3.right * 120f;
        for (int d = 0; d < dists.Length; d++)
        {
            for (int i = 0; i < dirs.Length; i++)
            {
                Vector3 p = island + dirs[i] * dists[d];
                if (!LandAt(p, water, mask))
                    return p;
            }
        }
        return fallback;
    }

    /// <summary>
    /// Casts from 80 above the point down 130 units, so it reaches 50 below it. A hit counts as
    /// land only if it is more than 1.8 above the water. With water at 0, a hit at 1.0 counts as
    /// open water, and so does no hit at all.
    /// </summary>
    static bool LandAt(Vector3 xz, float water, int mask)
    {
        RaycastHit hit;
        if (!Physics.Raycast(xz + Vector3.up * 80f, Vector3.down, out hit, 130f, mask, QueryTriggerInteraction.Ignore))
            return false;
        return hit.point.y > water + 1.8f;
    }

    static void HideIsland()
    {
        // Restoring first keeps components from an earlier call from being left disabled and
        // untracked.
        RestoreIsland();
        Transform waterXf = null;
        try
        {
            // Reads WaterManager's private static _instance and its _mainWater by reflection. Any
            // failure leaves the water transform null, and name matching alone then protects the
            // water.
            object inst = AccessTools.Field(typeof(WaterManager), "_instance").GetValue(null);
            if (inst != null)
                waterXf = AccessTools.Field(typeof(WaterManager), "_mainWater").GetValue(inst) as Transform;
        }
        catch { }

        Renderer[] rends = Object.FindObjectsOfType<Renderer>();
        if (rends == null)
            return;
        for (int i = 0; i < rends.Length; i++)
        {
            Renderer r = rends[i];
            if (r == null || !r.enabled || KeepVisible(r.transform, waterXf))
                continue;
            r.enabled = false;
            _hiddenRends.Add(r);
        }

        Collider[] cols = Object.FindObjectsOfType<Collider>();
        if (cols == null)
            return;
        for (int i = 0; i < cols.Length; i++)
        {
            Collider c = cols[i];
            // Trigger colliders are left enabled. Only solid ones are turned off.
            if (c == null || !c.enabled || c.isTrigger || KeepVisible(c.transform, waterXf))
                continue;
            c.enabled = false;
            _hiddenCols.Add(c);
        }
    }

    /// <summary>
    /// Keeps the main water transform, its descendants and its ancestors, plus anything under a
    /// Player or Item. Name matching works on substrings, so a name such as "seawall" contains
    /// "sea" and is kept.
    /// </summary>
    static bool KeepVisible(Transform t, Transform waterXf)
    {
        if (t == null)
            return true;
        if (IsOurObject(t))
            return true;
        if (waterXf != null && (t == waterXf || t.IsChildOf(waterXf) || waterXf.IsChildOf(t)))
            return true;
        if (t.GetComponentInParent<Player>() != null)
            return true;
        if (t.GetComponentInParent<Item>() != null)
            return true;
        string n = t.gameObject.name.ToLowerInvariant();
        if (n.IndexOf("water") >= 0 || n.IndexOf("ocean") >= 0 || n.IndexOf("sea") >= 0)
            return true;
        if (n.IndexOf("wave") >= 0 || n.IndexOf("foam") >= 0 || n.IndexOf("horizon") >= 0)
            return true;
        if (n.IndexOf("sky") >= 0 || n.IndexOf("cloud") >= 0 || n.IndexOf("sun") >= 0)
            return true;
        return false;
    }

    /// <summary>
    /// Skips components destroyed since they were hidden, and clears both lists, so a second call
    /// does nothing.
    /// </summary>
    static void RestoreIsland()
    {
        for (int i = 0; i < _hiddenRends.Count; i++)
        {
            if (_hiddenRends[i] != null)
                _hiddenRends[i].enabled = true;
        }
        _hiddenRends.Clear();
        for (int i = 0; i < _hiddenCols.Count; i++)
        {
            if (_hiddenCols[i] != null)
                _hiddenCols[i].enabled = true;
        }
        _hiddenCols.Clear();
    }

    /// <summary>
    /// Places the root in the same scene as the current island. If that fails, it stays in the
    /// scene it was created in.
    /// </summary>
    static void MoveToIslandScene(GameObject go)
    {
        try
        {
            if (Island.CurIsland != null)
                UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(go, Island.CurIsland.gameObject.scene);
        }
        catch { }
    }

    /// <summary>
    /// Returns the index of the lowest set bit, first in CanJumpOnLayers and then in LevelLayer. A
    /// mask of 128 gives layer 7, and 0 is used when both are empty or fail.
    /// </summary>
    static int FirstJumpLayer()
    {
        int mask = 0;
        try { mask = (int)GameInfo.CanJumpOnLayers; } catch { }
        for (int i = 0; i < 32; i++)
        {
            if ((mask & (1 << i)) != 0)
                return i;
        }
        try
        {
            int level = (int)GameInfo.LevelLayer;
            for (int i = 0; i < 32; i++)
            {
                if ((level & (1 << i)) != 0)
                    return i;
            }
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Reads each active SpawnManager's private _playerSpawnPoint by reflection. It returns the
    /// first point more than 0.1 from the origin. Points at the origin are passed over, and any
    /// exception gives false.
    /// </summary>
    static bool TryIslandSpawn(out Vector3 pos, out float yaw)
    {
        pos = Vector3.zero;
        yaw = 0f;
        try
        {
            SpawnManager[] managers = Object.FindObjectsOfType<SpawnManager>();
            if (managers == null)
                return false;
            for (int i = 0; i < managers.Length; i++)
            {
                SpawnManager sm = managers[i];
                if (sm == null || !sm.isActiveAndEnabled)
                    continue;
                Transform point = AccessTools.Field(typeof(SpawnManager), "_playerSpawnPoint").GetValue(sm) as Transform;
                if (point == null)
                    continue;
                pos = point.position;
                yaw = point.eulerAngles.y;
                if (pos.sqrMagnitude > 0.01f)
                    return true;
            }
        }
        catch { }
        return false;
    }
}
