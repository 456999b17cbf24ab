/*
 * Lets the host spawn a knife prefab high above the local player as a networked item, then mark
 * it, skin it and broadcast its object id so peers can recognize it as the cloak item. While a PVP
 * session is queued, Tick decides each frame whether the local player holds a cloak item they have
 * not yet used, publishes that state, gathers remote cloak states, and hides the renderers and
 * overlay objects of cloaked remote players. Before anything is hidden, its prior enabled or
 * active state is saved in shared maps, and it is restored once its player is no longer hidden or
 * the session or round ends. Harmony postfixes on melee attacks, pickups, drops and hand-mesh
 * toggles reveal attackers, re-mark and re-skin cloak items, and keep hand meshes off that the
 * game would turn back on.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using FishNet.Managing;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HowToFishPvp
{
    // the cloak knife sky drop + hiding cloaked players
    [HarmonyPatch]
    internal static class PvpCloak
    {
        /// <summary>
        /// Cache for KnifePrefab; a null result is not cached, so a failed search is repeated on
        /// the next call.
        /// </summary>
        private static Item _knifePrefab;
        /// <summary>
        /// Earliest unscaled time StampMarks may scan items again; each scan pushes it 0.25 s
        /// ahead.
        /// </summary>
        private static float _nextStamp;
        /// <summary>
        /// Earliest unscaled time an unchanged cloak state may be written again, set 0.8 s after
        /// each write.
        /// </summary>
        private static float _nextWrite;
        /// <summary>
        /// Set once the local player attacks or clicks while holding the cloak; cleared when
        /// nothing cloak-like is held, or when a cloak is dropped with no holder.
        /// </summary>
        private static bool _localUsed;
        private static bool _lastWriteOn;
        /// <summary>
        /// Stays false until the first write, so the very first WriteCloak call is never throttled.
        /// </summary>
        private static bool _wroteOnce;
        /// <summary>
        /// Ensures the skin list is logged once per run.
        /// </summary>
        private static bool _loggedSkins;
        /// <summary>
        /// Network object ids of cloak items, from this client's own spawns and from ids heard from
        /// peers; cleared by Wipe.
        /// </summary>
        private static readonly HashSet<int> KnownIds = new HashSet<int>();
        /// <summary>
        /// Steam ids currently cloaked, both local and remote; ApplyGhosts hides remote players
        /// whose id is here.
        /// </summary>
        private static readonly HashSet<ulong> Cloaked = new HashSet<ulong>();
        /// <summary>
        /// Original enabled flag of each renderer we disabled, used to put it back exactly as it
        /// was.
        /// </summary>
        private static readonly Dictionary<Renderer, bool> SavedRend = new Dictionary<Renderer, bool>();
        /// <summary>
        /// Renderers currently disabled by this class; membership decides whether the original
        /// state still needs saving.
        /// </summary>
        private static readonly HashSet<Renderer> HiddenRend = new HashSet<Renderer>();
        /// <summary>
        /// GameObject counterpart of SavedRend, holding each object's activeSelf from before we
        /// deactivated it.
        /// </summary>
        private static readonly Dictionary<GameObject, bool> SavedGo = new Dictionary<GameObject, bool>();
        private static readonly HashSet<GameObject> HiddenGo = new HashSet<GameObject>();

        // host: drops the knife prefab above the local player
        internal static void DropFromSky()
        {
            // Spawning a networked object is done through the server, so clients do nothing here.
            if (!IsHost()) return;
            Server s = Server.Instance;
            if (s == null) return;
            Item prefab = KnifePrefab();
            if (prefab == null) { Debug.Log("[HowToFishPvp] cloak knife: no knife prefab"); return; }
            Player local = Player.LocalPlayer;
            Vector3 center = Vector3.zero;
            if (local != null)
            {
                // Prefers the player's Transform property and falls back to the component's own
                // transform if reading the property throws.
                try { center = local.Transform != null ? local.Transform.position : local.transform.position; }
                catch { center = local.transform.position; }
            }
            // A center within 0.1 units of the origin (no local player, or one not placed yet)
            // cancels the drop.
            if (center.sqrMagnitude < 0.01f) return;
            // Drops from a random height of 11 to 16 units above the player, with a random
            // rotation on all three axes.
            Vector3 pos = center + Vector3.up * UnityEngine.Random.Range(11f, 16f);
            Quaternion rot = UnityEngine.Quaternion.Euler(
                UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(0f, 360f));
            Item inst = UnityEngine.Object.Instantiate<Item>(prefab, pos, rot);
            if (inst == null) return;
            // Detached with world pose kept, and the position is written before and after Spawn so
            // the item starts exactly at pos.
            inst.transform.SetParent(null, true);
            inst.transform.position = pos;
            s.Spawn(inst.gameObject, null, default(UnityEngine.SceneManagement.Scene));
            inst.transform.position = pos;
            // Registered after Spawn, so the item already has a network object id to broadcast;
            // with id 0 nothing is broadcast.
            RegisterSpawned(inst);
            SlowDrop sd = inst.gameObject.AddComponent<SlowDrop>();
            sd.HoldPos = pos;
            // Gives the rigidbody gravity, damping and an initial downward push so the item falls.
            KickDown(inst);
            Debug.Log("[HowToFishPvp] dropped cloak knife at " + pos.ToString());
        }
        // the best-named melee knife prefab, cached
        internal static Item KnifePrefab()
        {
            // Returns the cached prefab; otherwise scans every known item prefab.
            if (_knifePrefab != null) return _knifePrefab;
            Item found = null;
            int bestScore = int.MinValue;
            foreach (Item it in AllItems())
            {
                if (it == null) continue;
                string n = NameOf(it);
                // Names come from NameOf, lowercased with spaces removed; packed, backup and
                // attachment variants are skipped.
                if (n.IndexOf("packed") >= 0 || n.IndexOf("backup") >= 0 || n.IndexOf("attachment") >= 0) continue;
                if (n.IndexOf("knife") < 0) continue;
                // The item must be melee, either through its Melee property or by being a Melee
                // itself.
                if (it.Melee == null && !(it is Melee)) continue;
                // Shorter names score higher and the exact name gets 80 more: "knife" scores
                // 80-5+80=155, while "huntingknife" scores 80-12=68.
                int score = 80 - n.Length;
                if (n == "knife") score += 80;
                // Strict greater-than, so on a tie the first item found is kept.
                if (score > bestScore) { bestScore = score; found = it; }
            }
            _knifePrefab = found;
            if (_knifePrefab != null) Debug.Log("[HowToFishPvp] cloak knife prefab=" + _knifePrefab.name);
            return _knifePrefab;
        }

        // marks a fresh spawn as the cloak item and announces it
        internal static void RegisterSpawned(Item spawned)
        {
            if (spawned == null) return;
            // Adds the mark only when missing, so a second registration doesn't add a duplicate
            // component.
            if (spawned.GetComponent<PvpCloakMark>() == null)
                spawned.gameObject.AddComponent<PvpCloakMark>();
            // Applies the best skin; DressGun does nothing off the host.
            DressGun(spawned);
            int id = IdOf(spawned);
            // Object id 0 means there is none, so the id is stored and sent as "knifegun <id>"
            // only when set, letting peers mark the item by id.
            if (id != 0) { KnownIds.Add(id); PvpSync.Send("knifegun " + id); }
            // Plays the catch effect locally and sends "mythic" to peers.
            PvpBoom.PlayMythicCatch();
            PvpSync.Send("mythic");
        }
        internal static void HearGunId(int id)
        {
            // An id of 0 means no object id and is ignored.
            if (id == 0) return;
            KnownIds.Add(id);
            // Marks matching items right away, though StampMarks may skip this call if its 0.25 s
            // throttle hasn't passed.
            StampMarks();
        }
        internal static void Wipe()
        {
            // Only the id set is cleared; marks already added to items and the cloaked set stay as
            // they are.
            KnownIds.Clear();
        }
        internal static void HearCloak(ulong steam, bool on)
        {
            // Steam id 0 means unknown and is ignored; otherwise the id is added or removed
            // according to on.
            if (steam == 0) return;
            if (on) Cloaked.Add(steam); else Cloaked.Remove(steam);
        }
        internal static void StampMarks()
        {
            // Nothing to mark without known ids; otherwise runs at most once every 0.25 s of
            // unscaled time.
            if (KnownIds.Count == 0) return;
            if (Time.unscaledTime < _nextStamp) return;
            _nextStamp = Time.unscaledTime + 0.25f;
            try
            {
                Dictionary<Transform, Item> map = ItemManager.Items;
                if (map == null) return;
                foreach (KeyValuePair<Transform, Item> kv in map)
                {
                    Item it = kv.Value;
                    if (it == null) continue;
                    int id = IdOf(it);
                    if (id == 0 || !KnownIds.Contains(id)) continue;
                    // Adding the mark component lets IsCloak recognize these instances directly,
                    // without the id lookup.
                    if (it.GetComponent<PvpCloakMark>() == null)
                        it.gameObject.AddComponent<PvpCloakMark>();
                }
            }
            catch { }
        }
        internal static void DressGun(Item item)
        {
            // Skin changes go through the server call, so only the host dresses items.
            if (item == null || !IsHost()) return;
            int idx = CoolSkinIndex(item);
            if (idx < 0) return;
            try
            {
                // The server call is made only when the current skin differs, so repeated pickups
                // don't resend it.
                if (item.CurSkin != (byte)idx) item.ServerSetSkin((byte)idx);
            }
            catch { }
        }

        internal static void Tick()
        {
            // Outside a queued session, the cloak set is cleared and every hidden renderer and
            // object is restored.
            if (!PvpSession.Queued)
            {
                if (Cloaked.Count > 0 || HiddenRend.Count > 0)
                { Cloaked.Clear(); ShowAll(); }
                return;
            }
            // The local cloak state is decided and written first, then remote states are polled,
            // then the hiding pass uses the updated set.
            TickLocal();
            PvpSync.PollCloaks();
            ApplyGhosts();
            StampMarks();
        }
        internal static void ClearRound()
        {
            // Forgets every cloak and restores everything hidden, in session or not.
            Cloaked.Clear();
            ShowAll();
        }
        internal static void LateTick()
        {
            if (!PvpSession.Queued) return;
            // Repeats the hiding pass so renderers turned back on after Tick's pass are disabled
            // again.
            ApplyGhosts();
        }
        internal static void Reveal(Player player)
        {
            if (player == null) return;
            // Marking the local player as used keeps TickLocal from re-cloaking until the item
            // leaves their hands.
            if (player == Player.LocalPlayer) _localUsed = true;
            ulong steam = SteamOf(player);
            if (steam != 0ul) Cloaked.Remove(steam);
            // A forced write skips the throttle so the uncloak is published at once.
            if (player == Player.LocalPlayer) WriteCloak(false, true);
        }
        private static void TickLocal()
        {
            Player local = Player.LocalPlayer;
            bool holding = local != null && HoldingCloak(local);
            // Holding no cloak resets the used flag, so the next cloak pickup cloaks again.
            if (!holding) _localUsed = false;
            if (holding && KnifeAttacking(local)) _localUsed = true;
            if (holding)
            {
                // Any left click while holding the cloak counts as using it.
                if (Input.GetMouseButtonDown(0) || Input.GetMouseButton(0)) _localUsed = true;
            }
            // Cloaked only while holding a cloak that hasn't been used.
            bool on = holding && !_localUsed;
            ulong steam = SteamOf(local);
            if (steam != 0)
            {
                if (on) Cloaked.Add(steam);
                else Cloaked.Remove(steam);
            }
            WriteCloak(on, false);
        }
        private static void WriteCloak(bool on, bool force)
        {
            // first write always, an unchanged state waits out the sync tick
            if (!force && _wroteOnce && on == _lastWriteOn && Time.unscaledTime < _nextWrite) return;
            _nextWrite = Time.unscaledTime + 0.8f;
            _lastWriteOn = on;
            _wroteOnce = true;
            // Publishes the state as "1" or "0" through the member cloak value.
            PvpSync.SetMemberCloak(on ? "1" : "0");
            // The host also broadcasts "cloak <steamid> <1|0>" for its own player.
            if (IsHost())
            {
                ulong steam = SteamOf(Player.LocalPlayer);
                if (steam != 0) PvpSync.Send("cloak " + steam + " " + (on ? "1" : "0"));
            }
        }
        private static void ApplyGhosts()
        {
            Player[] players = null;
            // Includes inactive players; if the search throws, this pass is skipped and nothing is
            // restored.
            try { players = UnityEngine.Object.FindObjectsOfType<Player>(true); } catch { return; }
            if (players == null) return;
            Player local = Player.LocalPlayer;
            // Collect every renderer and object hidden this pass; anything hidden earlier but not
            // collected is restored by RestoreUnused.
            HashSet<Renderer> keepR = new HashSet<Renderer>();
            HashSet<GameObject> keepG = new HashSet<GameObject>();
            for (int i = 0; i < players.Length; i++)
            {
                Player p = players[i];
                // The local player is never hidden from themselves.
                if (p == null || p == local) continue;
                bool hide = ShouldHide(p);
                SetGhost(p, hide, keepR, keepG);
            }
            RestoreUnused(keepR, keepG);
        }
        private static bool ShouldHide(Player player)
        {
            if (player == null) return false;
            // Dead players are never hidden; if the death check throws, the cloak check still
            // runs.
            try { if (player.Dying != null && player.Dying.IsDead) return false; } catch { }
            ulong steam = SteamOf(player);
            // Hidden only when the player's Steam id is known and in the cloaked set.
            if (steam != 0ul && Cloaked.Contains(steam)) return true;
            return false;
        }
        private static void SetGhost(Player player, bool hide, HashSet<Renderer> keepR, HashSet<GameObject> keepG)
        {
            // Nothing is added to the keep sets for visible players, so their earlier hides are
            // undone in RestoreUnused.
            if (!hide) return;
            HideRoot(OtherRoot(player), keepR);
            HideRoot(player.Transform, keepR);
            // Each part sits in its own try, so a failure on one part doesn't stop the rest from
            // being hidden.
            try { if (player.Body != null) HideRoot(player.Body.transform, keepR); } catch { }
            try { if (player.Arms != null) HideRoot(player.Arms.transform, keepR); } catch { }
            try
            {
                if (player.Hands != null)
                {
                    HideRoot(player.Hands.transform, keepR);
                    // Turns the hand meshes off, then reads the private hand model fields by
                    // reflection so those renderers are also tracked and kept off.
                    player.Hands.ToggleHandMeshes(false);
                    HideRenderer(AccessTools.Field(typeof(PlayerHands), "_handModelLeft").GetValue(player.Hands) as Renderer, keepR);
                    HideRenderer(AccessTools.Field(typeof(PlayerHands), "_handModelRight").GetValue(player.Hands) as Renderer, keepR);
                }
            }
            catch { }
            // other players' cosmetic meshes
            try
            {
                // Reflection reads the private _otherObjects list; each entry's renderers are
                // hidden.
                List<GameObject> others = AccessTools.Field(typeof(Player), "_otherObjects").GetValue(player) as List<GameObject>;
                if (others != null)
                    for (int i = 0; i < others.Count; i++) if (others[i] != null) HideRoot(others[i].transform, keepR);
            }
            catch { }
            try
            {
                if (player.Other != null)
                {
                    // The canvas holder and name text are deactivated as GameObjects, not
                    // renderers, so they are tracked in the GameObject maps.
                    Transform holder = AccessTools.Field(typeof(OtherPlayer), "_otherPlayerCanvasHolder").GetValue(player.Other) as Transform;
                    HideGo(holder != null ? holder.gameObject : null, keepG);
                    // the name text as well
                    Component name = AccessTools.Field(typeof(OtherPlayer), "_nameText").GetValue(player.Other) as Component;
                    if (name != null) HideGo(name.gameObject, keepG);
                }
            }
            catch { }
            HideHeld(player, keepR);
        }
        private static Transform OtherRoot(Player player)
        {
            try
            {
                // Returns null on any failure; HideRoot ignores null.
                if (player.Other != null && player.Other.Transform != null) return player.Other.Transform;
            }
            catch { }
            return null;
        }
        private static void HideHeld(Player player, HashSet<Renderer> keepR)
        {
            // Hides the item in hand first, then every item in the registry whose holder is this
            // player.
            HideItemHands(player.Holding != null ? player.Holding.HeldItem : null, keepR);
            try
            {
                Dictionary<Transform, Item> map = ItemManager.Items;
                if (map == null) return;
                foreach (KeyValuePair<Transform, Item> kv in map)
                {
                    Item it = kv.Value;
                    if (it == null || it.Holder != player) continue;
                    HideItemHands(it, keepR);
                }
            }
            catch { }
        }
        private static void HideItemHands(Item item, HashSet<Renderer> keepR)
        {
            if (item == null) return;
            HideRoot(item.transform, keepR);
            try
            {
                // Hand models live under their own transforms, so each is hidden as a separate
                // root.
                if (item.HandModelRight != null) HideRoot(item.HandModelRight, keepR);
                if (item.HandModelLeft != null) HideRoot(item.HandModelLeft, keepR);
            }
            catch { }
            try
            {
                Tool tool = item.Tool;
                // The tool comes from the Tool property or from the item being a Tool; its hands
                // mesh is hidden on its own.
                if (tool == null) tool = item as Tool;
                if (tool != null && tool.HandsMesh != null) HideRenderer(tool.HandsMesh, keepR);
            }
            catch { }
        }
        private static void HideRenderer(Renderer r, HashSet<Renderer> keep)
        {
            if (r == null) return;
            keep.Add(r);
            // The original state is saved only the first time, so later passes don't record our
            // own false as the state to restore.
            if (!HiddenRend.Contains(r))
            {
                SavedRend[r] = r.enabled;
                HiddenRend.Add(r);
            }
            r.enabled = false;
        }
        private static void HideRoot(Transform root, HashSet<Renderer> keep)
        {
            if (root == null) return;
            // Covers inactive children too, so renderers under disabled parts are also tracked.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                keep.Add(r);
                if (HiddenRend.Contains(r))
                {
                    // Already tracked: only turned off again if something re-enabled it.
                    if (r.enabled) r.enabled = false;
                }
                else
                {
                    SavedRend[r] = r.enabled;
                    HiddenRend.Add(r);
                    r.enabled = false;
                }
            }
        }
        private static void HideGo(GameObject go, HashSet<GameObject> keep)
        {
            if (go == null) return;
            keep.Add(go);
            // Already tracked: deactivated again if needed, without overwriting the saved state.
            if (HiddenGo.Contains(go))
            {
                if (go.activeSelf) go.SetActive(false);
                return;
            }
            SavedGo[go] = go.activeSelf;
            HiddenGo.Add(go);
            if (go.activeSelf) go.SetActive(false);
        }
        private static void RestoreUnused(HashSet<Renderer> keepR, HashSet<GameObject> keepG)
        {
            if (HiddenRend.Count > 0)
            {
                // Renderers to restore are collected first, because a set can't be changed while
                // it is being enumerated.
                List<Renderer> dropR = new List<Renderer>();
                foreach (Renderer r in HiddenRend)
                    if (r == null || !keepR.Contains(r)) dropR.Add(r);
                for (int i = 0; i < dropR.Count; i++)
                {
                    Renderer r = dropR[i];
                    HiddenRend.Remove(r);
                    // Defaults to enabled when no state was saved; destroyed renderers are only
                    // removed from tracking.
                    bool was = true;
                    if (r != null) SavedRend.TryGetValue(r, out was);
                    SavedRend.Remove(r);
                    if (r != null) r.enabled = was;
                }
            }
            if (HiddenGo.Count > 0)
            {
                // Same restore for GameObjects, setting each back to its saved active state.
                List<GameObject> dropG = new List<GameObject>();
                foreach (GameObject go in HiddenGo)
                    if (go == null || !keepG.Contains(go)) dropG.Add(go);
                for (int i = 0; i < dropG.Count; i++)
                {
                    GameObject go = dropG[i];
                    HiddenGo.Remove(go);
                    bool was = true;
                    if (go != null) SavedGo.TryGetValue(go, out was);
                    SavedGo.Remove(go);
                    if (go != null) go.SetActive(was);
                }
            }
        }
        private static void ShowAll()
        {
            // Restores every saved state, then empties all four maps so tracking starts fresh.
            foreach (KeyValuePair<Renderer, bool> kv in SavedRend)
                if (kv.Key != null) kv.Key.enabled = kv.Value;
            foreach (KeyValuePair<GameObject, bool> kv in SavedGo)
                if (kv.Key != null) kv.Key.SetActive(kv.Value);
            SavedRend.Clear();
            HiddenRend.Clear();
            SavedGo.Clear();
            HiddenGo.Clear();
        }
        // true while our attack animation is still playing
        private static bool KnifeAttacking(Player player)
        {
            Item it = null;
            try { if (player != null && player.Holding != null) it = player.Holding.HeldItem; } catch { }
            Melee melee = it as Melee;
            if (melee == null && it != null) melee = it.Melee;
            if (melee == null) return false;
            // Reads the private _queuedAttack flag by reflection; a queued attack counts as
            // attacking.
            try { if ((bool)AccessTools.Field(typeof(Melee), "_queuedAttack").GetValue(melee)) return true; } catch { }
            // Any true entry in the private _isAttacking or _isReturning arrays also counts; each
            // read has its own try so one missing field doesn't stop the others.
            try { bool[] a = AccessTools.Field(typeof(Melee), "_isAttacking").GetValue(melee) as bool[];
                if (a != null) for (int i = 0; i < a.Length; i++) if (a[i]) return true; } catch { }
            try { bool[] a = AccessTools.Field(typeof(Melee), "_isReturning").GetValue(melee) as bool[];
                if (a != null) for (int i = 0; i < a.Length; i++) if (a[i]) return true; } catch { }
            return false;
        }
        private static bool HoldingCloak(Player player)
        {
            if (player == null) return false;
            try { return player.Holding != null && IsCloak(player.Holding.HeldItem); }
            catch { return false; }
        }
        private static bool IsCloak(Item item)
        {
            if (item == null) return false;
            // Recognized by mark component, by known object id, or as a knife wearing a skin that
            // scores at least 80 (galaxy, rainbow, diamond or blaze).
            if (item.GetComponent<PvpCloakMark>() != null) return true;
            int id = IdOf(item);
            if (id != 0 && KnownIds.Contains(id)) return true;
            return IsKnife(item) && HasCoolSkin(item);
        }
        private static bool IsKnife(Item item)
        {
            if (item == null) return false;
            string n = NameOf(item);
            // Looser than KnifePrefab: attachment names pass and no melee check is made.
            if (n.IndexOf("knife") < 0) return false;
            if (n.IndexOf("packed") >= 0 || n.IndexOf("backup") >= 0) return false;
            return true;
        }
        private static bool HasCoolSkin(Item item)
        {
            if (item == null || item.SkinPreset == null) return false;
            try
            {
                IReadOnlyList<ItemSkin> skins = item.SkinPreset.Skins;
                int cur = item.CurSkin;
                // An out-of-range current skin index counts as no cool skin.
                if (skins == null || cur < 0 || cur >= skins.Count) return false;
                return SkinScore(skins[cur].Name) >= 80;
            }
            catch { return false; }
        }
        private static int CoolSkinIndex(Item item)
        {
            if (item == null || item.SkinPreset == null) return -1;
            IReadOnlyList<ItemSkin> skins = item.SkinPreset.Skins;
            if (skins == null || skins.Count == 0) return -1;
            if (!_loggedSkins)
            {
                _loggedSkins = true;
                List<string> names = new List<string>();
                for (int i = 0; i < skins.Count; i++) names.Add(skins[i].Name);
                Debug.Log("[HowToFishPvp] knife skins: " + string.Join(", ", names.ToArray()));
            }
            // The highest score wins, the first on ties: skins Default, Gold, Galaxy give index 2
            // with 100.
            int best = -1;
            int bestScore = -1;
            for (int i = 0; i < skins.Count; i++)
            {
                int score = SkinScore(skins[i].Name);
                if (score > bestScore) { bestScore = score; best = i; }
            }
            // When no skin scores above 0, falls back to the last skin: Default, Plain gives index
            // 1.
            if (bestScore > 0) return best;
            return skins.Count - 1;
        }
        private static int SkinScore(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            // Case-insensitive substring match, checked in this order, so "Gold Galaxy" scores
            // 100, not 70.
            string n = name.ToLowerInvariant().Trim();
            if (n.IndexOf("galaxy") >= 0) return 100;
            if (n.IndexOf("rainbow") >= 0) return 92;
            if (n.IndexOf("diamond") >= 0) return 88;
            if (n.IndexOf("blaze") >= 0) return 80;
            if (n.IndexOf("gold") >= 0) return 70;
            if (n.IndexOf("ruby") >= 0) return 64;
            if (n.IndexOf("tiger") >= 0) return 50;
            if (n.IndexOf("hazard") >= 0) return 40;
            return 0;
        }
        private static List<Item> AllItems()
        {
            List<Item> list = new List<Item>();
            HashSet<int> seen = new HashSet<int>();
            try
            {
                // Reads the static private _nameToSpawnable map by reflection (GetValue with
                // null).
                Dictionary<string, Item> byName = AccessTools.Field(typeof(GameInfo), "_nameToSpawnable").GetValue(null) as Dictionary<string, Item>;
                if (byName != null)
                    foreach (KeyValuePair<string, Item> kv in byName)
                        if (kv.Value != null && seen.Add(kv.Value.GetInstanceID())) list.Add(kv.Value);
            }
            catch { }
            try
            {
                // Adds prefabs from the Resources "Items" folder; instance ids keep items found
                // both ways from appearing twice.
                Item[] loaded = Resources.LoadAll<Item>("Items");
                if (loaded != null)
                    for (int i = 0; i < loaded.Length; i++)
                        if (loaded[i] != null && seen.Add(loaded[i].GetInstanceID())) list.Add(loaded[i]);
            }
            catch { }
            return list;
        }
        private static string NameOf(Item item)
        {
            if (item == null) return "";
            // "Hunting Knife" becomes "huntingknife", so substring checks ignore case and spaces.
            return item.name.Replace(" ", "").ToLowerInvariant();
        }
        private static void KickDown(Item spawned)
        {
            try
            {
                // Physics is switched on through the rigidbody sync as well as on the Rigidbody
                // itself.
                if (spawned.RigidbodySync != null) spawned.RigidbodySync.SetKinematic(false);
                Rigidbody rb = spawned.Rig;
                if (rb == null) return;
                rb.isKinematic = false;
                rb.useGravity = true;
                rb.linearDamping = 0.8f;
                rb.angularDamping = 0.9f;
                // Starts falling at 3.4 units per second with a random spin of at most 1.4 radians
                // per second, since insideUnitSphere has length up to 1.
                rb.linearVelocity = new Vector3(0f, -3.4f, 0f);
                rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 1.4f;
            }
            catch { }
        }
        private static ulong SteamOf(Player player)
        {
            if (player == null) return 0ul;
            // Returns 0 if reading the id throws, which callers treat as unknown.
            try { return player.SteamID; }
            catch { return 0ul; }
        }
        private static bool IsHost()
        {
            // Host means this instance has an initialized server.
            return Server.Instance != null && Server.Instance.IsServerInitialized;
        }
        private static int IdOf(Item item)
        {
            if (item == null) return 0;
            // 0 stands for no id, both when unset and when reading it throws.
            try { return item.ObjectId; }
            catch { return 0; }
        }

        [HarmonyPatch(typeof(Melee), "StartAttacking")]
        [HarmonyPostfix]
        private static void AfterMelee(Melee __instance)
        {
            if (__instance == null) return;
            Player holder = __instance.Holder;
            if (holder == null) return;
            // Runs after an attack starts; any knife reveals its holder, not only a recognized
            // cloak.
            if (IsCloak(__instance) || HoldingCloak(holder) || IsKnife(__instance)) Reveal(holder);
        }
        [HarmonyPatch(typeof(Melee), "ObserverStartAttacking")]
        [HarmonyPostfix]
        private static void AfterMeleeObs(Melee __instance)
        {
            if (__instance == null) return;
            Player holder = __instance.Holder;
            if (holder == null) return;
            // The observer path reveals remote attackers on this client too.
            if (IsCloak(__instance) || HoldingCloak(holder) || IsKnife(__instance)) Reveal(holder);
        }
        [HarmonyPatch(typeof(Item), "OnPickUp")]
        [HarmonyPostfix]
        private static void AfterPick(Item __instance)
        {
            if (__instance == null) return;
            int id = IdOf(__instance);
            // An item whose id is known gets its mark on pickup, then cloak items are re-skinned,
            // which only happens on the host.
            if (id != 0 && KnownIds.Contains(id) && __instance.GetComponent<PvpCloakMark>() == null)
                __instance.gameObject.AddComponent<PvpCloakMark>();
            if (__instance.GetComponent<PvpCloakMark>() != null || IsCloak(__instance)) DressGun(__instance);
        }
        [HarmonyPatch(typeof(Item), "OnDrop")]
        [HarmonyPostfix]
        private static void AfterDrop(Item __instance)
        {
            // Drops of anything that isn't a cloak are ignored.
            if (__instance == null || !IsCloak(__instance)) return;
            // This runs on every drop; only when a cloak is left with no holder (and there is a
            // local player) does it clear the used flag, so a pickup cloaks again.
            if (Player.LocalPlayer != null && __instance.Holder == null) _localUsed = false;
        }
        [HarmonyPatch(typeof(Tool), "TryActivateAnimatedHands")]
        [HarmonyPostfix]
        private static void AfterToolHands(Tool __instance)
        {
            if (__instance == null) return;
            Player holder = __instance.Holder;
            // Only remote players currently meant to be hidden are affected.
            if (holder == null || holder == Player.LocalPlayer || !ShouldHide(holder)) return;
            // Turns off the hands mesh the tool just activated, since the hiding pass may not run
            // again until later.
            try { if (__instance.HandsMesh != null) __instance.HandsMesh.enabled = false; } catch { }
        }
        [HarmonyPatch(typeof(PlayerHands), "ToggleHandMeshes")]
        [HarmonyPostfix]
        private static void AfterToggleHands(PlayerHands __instance, bool enable)
        {
            // Only reacts when meshes are being enabled; the owner comes from the private _player
            // field.
            if (!enable || __instance == null) return;
            Player owner = AccessTools.Field(typeof(PlayerHands), "_player").GetValue(__instance) as Player;
            if (owner == null || owner == Player.LocalPlayer || !ShouldHide(owner)) return;
            try
            {
                Renderer left = AccessTools.Field(typeof(PlayerHands), "_handModelLeft").GetValue(__instance) as Renderer;
                Renderer right = AccessTools.Field(typeof(PlayerHands), "_handModelRight").GetValue(__instance) as Renderer;
                // Turns both hand models off again for hidden remote players.
                if (left != null) left.enabled = false;
                if (right != null) right.enabled = false;
            }
            catch { }
        }
    }
}
