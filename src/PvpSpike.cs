/*
 * Turns a rifle into a "spike" gun and makes its shots spawn hostile urchin-like creatures. On the
 * host, DropFromSky spawns a rifle above the local player and RegisterSpawned marks it, dresses it
 * and broadcasts its network object id, which other peers store through HearGunId. Harmony
 * postfixes on Weapon.Shoot and on the ProjectileManager hit methods check that the local player
 * is holding a spike gun and then call Request. The host spawns a creature at once, while a member
 * publishes "x y z seq" for the host's HearFrom to parse. Shared static state holds cached
 * prefabs, a spawn throttle and the live creature list capped at MaxLive; Wipe clears the
 * creatures and ids.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using FishNet;
using FishNet.Connection;
using FishNet.Object;

namespace HowToFishPvp
{
    /// <summary>
    /// M4 are dressed as a cool skin + a red dot. Every shot spawns sea urchins, where it hits or
    /// lands in water; the host spawns them directly, every member publishes the shot for the host.
    /// </summary>
    [HarmonyPatch]
    internal static class PvpSpike
    {
        /// <summary>
        /// Cap on creatures tracked in LiveFish; when it is reached, SpawnFishAt despawns the
        /// oldest entries first.
        /// </summary>
        private const int MaxLive = 8;
        /// <summary>
        /// Lifetime in seconds, added to Time.time and stored as PvpSpikeFish.DieAt on each spawned
        /// creature.
        /// </summary>
        private const float FishLife = 22f;
        /// <summary>
        /// Last payload received from each sender id. Because members append an increasing sequence
        /// number, an identical string means the same shot arrived again.
        /// </summary>
        private static readonly Dictionary<ulong, string> LastShot = new Dictionary<ulong, string>();
        /// <summary>
        /// Network object ids of spike guns, filled by local registration and by HearGunId; cleared
        /// only by Wipe.
        /// </summary>
        private static readonly HashSet<int> KnownIds = new HashSet<int>();
        /// <summary>
        /// Creatures spawned by this host, oldest first; entries destroyed elsewhere become
        /// Unity-null and are removed by PruneLive.
        /// </summary>
        private static readonly List<Item> LiveFish = new List<Item>();

        /// <summary>
        /// Prefab caches filled on first successful lookup; while a lookup finds nothing the cache
        /// stays null and the search runs again on the next call.
        /// </summary>
        private static Item _gunPrefab;
        private static Creature _fishPrefab;
        /// <summary>
        /// Position and Time.time of the last accepted spawn, read by the throttle in SpawnFishAt.
        /// </summary>
        private static Vector3 _lastPos;
        private static float _lastAt;
        /// <summary>
        /// Per-member shot counter appended to each published position so that consecutive payloads
        /// differ even at the same spot.
        /// </summary>
        private static int _seq;
        /// <summary>
        /// Unscaled time before which StampMarks returns without scanning.
        /// </summary>
        private static float _nextStamp;
        private static bool _loggedSkins;

        /// <summary>
        /// Host-only: instantiates the rifle prefab 11–16 units above the local player with a
        /// random rotation, spawns it on the network, registers it and sends it falling.
        /// </summary>
        internal static void DropFromSky()
        {
            if (!IsHost()) return;
            var server = Server.Instance;
            if (server == null) return;

            Item prefab = GunPrefab();
            if (prefab == null)
            {
                Debug.Log("[HowToFishPvp] spike m4: no assault rifle prefab");
                return;
            }

            Player me = Player.LocalPlayer;
            Vector3 anchor = Vector3.zero;
            if (me != null)
            {
                // Prefers the Transform property and falls back to the component's own transform
                // if reading it throws.
                try { anchor = me.Transform != null ? me.Transform.position : me.transform.position; }
                catch { anchor = me.transform.position; }
            }
            // The anchor stays at zero when there is no local player, so this stops a drop at the
            // world origin.
            if (anchor.sqrMagnitude < 0.01f) return;

            var pos = anchor + Vector3.up * UnityEngine.Random.Range(11f, 16f);
            var rot = Quaternion.Euler(
                UnityEngine.Random.Range(0f, 360f),
                UnityEngine.Random.Range(0f, 360f),
                UnityEngine.Random.Range(0f, 360f));
            Item spawned = UnityEngine.Object.Instantiate(prefab, pos, rot);
            if (spawned == null) return;
            // The position is written before and after Spawn so pos is what the object ends with,
            // whatever the spawn step does to the transform.
            spawned.transform.SetParent(null, true);
            spawned.transform.position = pos;
            server.Spawn(spawned.gameObject);
            spawned.transform.position = pos;
            RegisterSpawned(spawned);
            spawned.gameObject.AddComponent<SlowDrop>().HoldPos = pos;
            // KickDown runs after Spawn so the physics changes apply to the networked object.
            KickDown(spawned);
            Debug.Log("[HowToFishPvp] dropped spike m4 at " + pos.ToString());
        }

        /// <summary>
        /// Marks the item, dresses it (host only, inside DressGun) and, when it has a nonzero
        /// object id, records and broadcasts "spikegun &lt;id&gt;". The mythic catch sound plays
        /// locally and is announced to the other peers on every call.
        /// </summary>
        internal static void RegisterSpawned(Item spawned)
        {
            if (spawned == null) return;
            if (spawned.GetComponent<PvpSpikeMark>() == null)
                spawned.gameObject.AddComponent<PvpSpikeMark>();
            DressGun(spawned);
            int id = IdOf(spawned);
            if (id != 0)
            {
                KnownIds.Add(id);
                PvpSync.Send("spikegun " + id);
            }
            PvpBoom.PlayMythicCatch();
            PvpSync.Send("mythic");
        }

        /// <summary>
        /// Receiving side of "spikegun &lt;id&gt;". Id 0 is the no-id sentinel from IdOf and is
        /// ignored.
        /// </summary>
        internal static void HearGunId(int id)
        {
            if (id == 0) return;
            KnownIds.Add(id);
            StampMarks();
        }

        /// <summary>
        /// Adds PvpSpikeMark to every item in ItemManager.Items whose id is in KnownIds. The scan
        /// runs at most once per 0.25 s of unscaled time, so a call inside that window does nothing
        /// and the id is stamped on a later call. Any exception during the scan is swallowed.
        /// </summary>
        internal static void StampMarks()
        {
            if (KnownIds.Count == 0) return;
            // Example: a scan at 10.00 sets the gate to 10.25, so a call at 10.10 returns here.
            if (Time.unscaledTime < _nextStamp) return;
            _nextStamp = Time.unscaledTime + 0.25f;
            try
            {
                var items = ItemManager.Items;
                if (items != null)
                {
                    foreach (var kv in items)
                    {
                        Item it = kv.Value;
                        if (it == null) continue;
                        int id = IdOf(it);
                        if (id != 0 && KnownIds.Contains(id) && it.GetComponent<PvpSpikeMark>() == null)
                            it.gameObject.AddComponent<PvpSpikeMark>();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Host-side handler for a member's published shot. Duplicate or unparsable payloads are
        /// dropped before anything is spawned.
        /// </summary>
        internal static void HearFrom(ulong steam, string data)
        {
            if (!IsHost() || string.IsNullOrEmpty(data)) return;

            string seen; if (LastShot.TryGetValue(steam, out seen) && seen == data) return;
            LastShot[steam] = data;

            Vector3 p;
            if (!ParsePos(data, out p)) return;
            // PlayerBySteam may return null, in which case no player is excluded when choosing a
            // victim.
            SpawnFishAt(p, PlayerBySteam(steam));
        }

        /// <summary>Full M4 dress: best-scoring skin + red dot sight.</summary>
        internal static void DressGun(Item item)
        {
            // Only the host changes the skin or sight, so on other peers this returns at once.
            if (item == null || !IsHost()) return;

            int skin = CoolSkinIndex(item);
            if (skin >= 0)
            {
                try
                {
                    // ServerSetSkin is called only when the chosen skin differs from the current
                    // one.
                    if (item.CurSkin != (byte)skin)
                        item.ServerSetSkin((byte)skin);
                }
                catch { }
            }
            EquipRedDot(item);
        }

        /// <summary>
        /// Builds "x y z seq" with two decimals in invariant culture, for example (1.234, 5, -2.5)
        /// with seq 3 gives "1.23 5.00 -2.50 3". The invariant culture keeps '.' as the decimal
        /// mark so ParsePos on the host reads it regardless of locale.
        /// </summary>
        internal static void SetMemberShot(Vector3 pos)
        {
            _seq++;
            PvpSync.SetMemberSpike(pos.x.ToString("F2", CultureInfo.InvariantCulture) + " " +
                                   pos.y.ToString("F2", CultureInfo.InvariantCulture) + " " +
                                   pos.z.ToString("F2", CultureInfo.InvariantCulture) + " " + _seq);
        }

        internal static void Wipe()
        {
            // The loop walks backwards because Despawn removes entries from LiveFish.
            for (int i = LiveFish.Count - 1; i >= 0; i--)
                Despawn(LiveFish[i]);
            LiveFish.Clear();
            KnownIds.Clear();
        }

        /// <summary>
        /// Removes the item from tracking first, then asks it to destroy itself, falling back to a
        /// plain Object.Destroy if that throws.
        /// </summary>
        internal static void Despawn(Item item)
        {
            if (item == null) return;
            LiveFish.Remove(item);
            try { item.DestroyItem(0, 255); }
            catch
            {
                try { UnityEngine.Object.Destroy(item.gameObject); }
                catch { }
            }
        }

        /// <summary>
        /// The single entry point for a shot position: the host spawns directly, a member publishes
        /// the position instead.
        /// </summary>
        private static void Request(Vector3 pos, Player shooter)
        {
            if (IsHost()) SpawnFishAt(pos, shooter);
            else SetMemberShot(pos);
        }

        private static void SpawnFishAt(Vector3 pos, Player shooter)
        {
            if (!IsHost()) return;
            // Throttle: a spawn within 0.12 s of the last accepted one and within 2 units of it
            // (squared distance under 4) is dropped. For example, (0,0,0) at t=1.00 followed by
            // (1,0,1) at t=1.05 gives a squared distance of 2, so the second is skipped. Only
            // accepted spawns move _lastAt.
            if (Time.time - _lastAt < 0.12f && (pos - _lastPos).sqrMagnitude < 4f) return;
            _lastAt = Time.time;
            _lastPos = pos;

            var server = Server.Instance;
            Creature prefab = FishPrefab();
            if (server == null || prefab == null)
            {
                Debug.Log("[HowToFishPvp] spike m4: no sea urchin prefab");
                return;
            }

            // Destroyed entries are pruned first so they don't count toward the cap, then the
            // oldest are evicted until one slot is free, which keeps the count at MaxLive or below
            // after the Add.
            PruneLive();
            while (LiveFish.Count >= MaxLive)
                Despawn(LiveFish[0]);

            // Raised 0.45 units above the hit point.
            Vector3 world = pos + Vector3.up * 0.45f;
            var spawned = UnityEngine.Object.Instantiate(prefab, world, UnityEngine.Random.rotation);
            if (spawned == null) return;

            spawned.transform.SetParent(null, true);
            spawned.transform.position = world;
            spawned.gameObject.AddComponent<PvpSpikeFish>().DieAt = Time.time + FishLife;

            // Writes private fields by reflection: the boss type is cleared and the creature's
            // LastPlayer is set to the shooter. Each write is independent, and a failure leaves
            // that field unchanged.
            try { AccessTools.Field(typeof(Creature), "_bossType").SetValue(spawned, BossType.None); }
            catch { }
            try { AccessTools.Field(typeof(Item), "<LastPlayer>k__BackingField").SetValue(spawned, shooter); }
            catch { }

            // Scale and target are set before Spawn, while the velocity kick is applied
            // afterwards.
            ShrinkIfHuge(spawned);
            AimAtVictim(spawned, world, shooter);

            server.Spawn(spawned.gameObject);
            spawned.transform.position = world;
            KickFish(spawned, world, shooter);

            LiveFish.Add(spawned);
        }

        /// <summary>
        /// If the largest world-scale axis exceeds 2.2, scales the creature so that axis becomes
        /// 0.55. For example, a largest axis of 4 gives a factor of 0.1375. Because SpawnFishAt
        /// detaches the creature first, local and world scale match.
        /// </summary>
        private static void ShrinkIfHuge(Creature spawned)
        {
            if (spawned == null) return;
            Vector3 s = spawned.transform.lossyScale;
            float big = Mathf.Max(s.x, Mathf.Max(s.y, s.z));
            if (big <= 2.2f) return;
            spawned.transform.localScale = spawned.transform.localScale * (0.55f / big);
        }

        /// <summary>
        /// Sets _target on the creature through both the Pufferfish and AttackingFish fields. The
        /// write that doesn't fit the creature's type throws and is ignored.
        /// </summary>
        private static void AimAtVictim(Creature spawned, Vector3 pos, Player shooter)
        {
            Player victim = PickVictim(pos, shooter);
            if (victim == null) return;
            try { AccessTools.Field(typeof(Pufferfish), "_target").SetValue(spawned, victim); }
            catch { }
            try { AccessTools.Field(typeof(AttackingFish), "_target").SetValue(spawned, victim); }
            catch { }
        }

        /// <summary>
        /// Makes the body non-kinematic with gravity and launches it at 4.2 toward the victim plus
        /// 2.4 upward, with a random spin. With no victim it uses world forward.
        /// </summary>
        private static void KickFish(Creature spawned, Vector3 pos, Player shooter)
        {
            try
            {
                if (spawned.RigidbodySync != null)
                {
                    spawned.RigidbodySync.SetKinematic(false);
                    spawned.RigidbodySync.StartSimulateLocal(Vector3.zero, Quaternion.identity);
                }
                var rb = spawned.Rig;
                if (rb == null) return;
                rb.isKinematic = false;
                rb.useGravity = true;

                Player victim = PickVictim(pos, shooter);
                Vector3 toward = Vector3.forward;
                if (victim != null && victim.Transform != null)
                    toward = (victim.Transform.position - pos).normalized;

                rb.linearVelocity = toward * 4.2f + Vector3.up * 2.4f;
                rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 8f;
            }
            catch { }
        }

        /// <summary>
        /// Picks the alive player nearest to pos by squared distance, skipping the shooter and any
        /// player whose position can't be read. Only when that finds nobody does it fall back to
        /// PlayerManager.GetNearestAlivePlayer, which is not filtered against the shooter here.
        /// </summary>
        private static Player PickVictim(Vector3 pos, Player shooter)
        {
            Player best = null;
            float bestSq = float.MaxValue;
            try
            {
                List<Player> alive = PlayerManager.AlivePlayers;
                if (alive != null)
                {
                    for (int i = 0; i < alive.Count; i++)
                    {
                        Player p = alive[i];
                        if (p == null || p == shooter) continue;
                        Vector3 at;
                        try { at = p.Transform != null ? p.Transform.position : p.transform.position; }
                        catch { continue; }
                        float d = (at - pos).sqrMagnitude;
                        if (d < bestSq)
                        {
                            bestSq = d;
                            best = p;
                        }
                    }
                }
            }
            catch { }

            if (best != null) return best;
            try { return PlayerManager.GetNearestAlivePlayer(pos); }
            catch { return null; }
        }

        private static void PruneLive()
        {
            for (int i = LiveFish.Count - 1; i >= 0; i--)
                if (LiveFish[i] == null) LiveFish.RemoveAt(i);
        }

        /// <summary>
        /// Checked in order: a mark on the item, a known object id, a mark on its Weapon component,
        /// or else any rifle whose current skin scores 80 or more. The last case means a rifle
        /// wearing a diamond, rainbow or tiger skin counts even if it wasn't spawned here.
        /// </summary>
        private static bool IsSpike(Item item)
        {
            if (item == null) return false;
            if (item.GetComponent<PvpSpikeMark>() != null) return true;
            int id = IdOf(item);
            if (id != 0 && KnownIds.Contains(id)) return true;
            Weapon w = item as Weapon ?? item.Weapon;
            if (w != null && w.GetComponent<PvpSpikeMark>() != null) return true;
            return IsRifle(item) && HasCoolSkin(item);
        }

        /// <summary>
        /// Looks at the player's currently held item; any exception while reading it counts as not
        /// holding one.
        /// </summary>
        private static bool OwnerHoldingSpike(Player player)
        {
            if (player == null) return false;
            try { return player.Holding != null && IsSpike(player.Holding.HeldItem); }
            catch { return false; }
        }

        /// <summary>
        /// Works on NameOf's lowercased, space-free name. "packed" and "backup" exclude first; then
        /// "assault" or "m4" qualifies, and "rifle" qualifies only without "sniper".
        /// </summary>
        private static bool IsRifle(Item item)
        {
            if (item == null) return false;
            string n = NameOf(item);
            if (n.IndexOf("packed") >= 0 || n.IndexOf("backup") >= 0) return false;
            if (n.IndexOf("assault") >= 0 || n.IndexOf("m4") >= 0) return true;
            return n.IndexOf("rifle") >= 0 && n.IndexOf("sniper") < 0;
        }

        private static bool HasCoolSkin(Item item)
        {
            if (item == null || item.SkinPreset == null) return false;
            try
            {
                var skins = item.SkinPreset.Skins;
                int cur = item.CurSkin;
                // The current skin index is range-checked against the skin list before it is used.
                if (skins == null || cur < 0 || cur >= skins.Count) return false;
                return SkinScore(skins[cur].Name) >= 80;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the index of the highest-scoring skin name. Ties keep the earliest index because
        /// the comparison is strict. The full skin list is logged once per session.
        /// </summary>
        private static int CoolSkinIndex(Item item)
        {
            if (item == null || item.SkinPreset == null) return -1;
            var skins = item.SkinPreset.Skins;
            if (skins == null || skins.Count == 0) return -1;

            if (!_loggedSkins)
            {
                _loggedSkins = true;
                var names = new List<string>();
                for (int i = 0; i < skins.Count; i++) names.Add(skins[i].Name);
                Debug.Log("[HowToFishPvp] m4 skins: " + string.Join(", ", names.ToArray()));
            }

            int best = -1;
            int bestScore = -1;
            for (int i = 0; i < skins.Count; i++)
            {
                int sc = SkinScore(skins[i].Name);
                if (sc > bestScore)
                {
                    bestScore = sc;
                    best = i;
                }
            }
            // Only fall back to the last skin when names are useless (all score 0).
            if (bestScore > 0) return best;
            return skins.Count - 1;
        }

        /// <summary>Higher = prefer.</summary>
        private static int SkinScore(string name)
        {
            // The first matching check below wins, so "gold tiger" scores 84. Unlike NameOf, this
            // keeps spaces, which "blue fade" needs. Plain "blue" must match the whole name.
            if (string.IsNullOrEmpty(name)) return 0;
            string n = name.ToLowerInvariant().Trim();
            if (n.IndexOf("diamond") >= 0) return 100;
            if (n.IndexOf("rainbow") >= 0) return 92;
            if (n.IndexOf("tiger") >= 0) return 84;
            if (n.IndexOf("hazard") >= 0) return 76;
            if (n.IndexOf("gold") >= 0) return 70;
            if (n.IndexOf("ruby") >= 0) return 64;
            if (n.IndexOf("pink") >= 0) return 50;
            if (n.IndexOf("emerald") >= 0) return 40;
            if (n.IndexOf("purple") >= 0 || n.IndexOf("violet") >= 0) return 36;
            if (n.IndexOf("blue fade") >= 0) return 20;
            if (n == "blue") return 10;
            return 0;
        }

        /// <summary>
        /// Reads the Attachments' private _sights list and scores each sight: a RedDotSight type
        /// scores 100, a "reddot"/"red dot" name on the object or its info scores 90, anything else
        /// 0. The first best wins, so when nothing matches the first non-null sight is chosen.
        /// </summary>
        private static void EquipRedDot(Item item)
        {
            if (item == null) return;
            try
            {
                Weapon weapon = item as Weapon ?? item.Weapon;
                if (weapon == null) weapon = item.GetComponentInChildren<Weapon>(true);
                if (weapon == null) return;
                Attachments atts = weapon.Attachments;
                if (atts == null) return;

                var field = AccessTools.Field(typeof(Attachments), "_sights");
                var sights = field.GetValue(atts) as System.Collections.IList;
                if (sights == null || sights.Count == 0) return;

                int pick = -1;
                int bestScore = -1;
                for (int i = 0; i < sights.Count; i++)
                {
                    Sight s = sights[i] as Sight;
                    if (s == null) continue;
                    int score = 0;
                    if (s is RedDotSight) score = 100;
                    string obj = s.name.ToLowerInvariant();
                    string inf = InfoName(s.Info);
                    if (obj.IndexOf("reddot") >= 0 || obj.IndexOf("red dot") >= 0 ||
                        inf.IndexOf("reddot") >= 0 || inf.IndexOf("red dot") >= 0)
                        score = Math.Max(score, 90);
                    if (score > bestScore)
                    {
                        bestScore = score;
                        pick = i;
                    }
                }
                if (pick < 0) return;

                Sight chosen = sights[pick] as Sight;
                if (chosen != null && chosen.Info != null)
                {
                    try
                    {
                        // The attachment is set only if it is not already fitted. If that throws,
                        // or the chosen sight has no Info, the index is written directly to the
                        // synced byte.
                        if (!atts.HasAttachment(chosen.Info))
                            atts.SetAttachment(chosen.Info);
                    }
                    catch
                    {
                        atts._syncedSight.Value = (byte)pick;
                    }
                }
                else atts._syncedSight.Value = (byte)pick;
            }
            catch { }
        }

        /// <summary>
        /// Returns a lowercased info name, or "" when it is null or unreadable, so the IndexOf
        /// checks never see null.
        /// </summary>
        private static string InfoName(AttachmentInfo info)
        {
            if (info == null) return "";
            try { return info.name.ToLowerInvariant(); }
            catch { return ""; }
        }

        internal static Item RiflePrefab() { return GunPrefab(); }

        /// <summary>
        /// Scores every weapon prefab by name. "assault" gives 220 minus the name length, so
        /// shorter names win; "m4a" gives 180; a non-sniper "rifle" gives 70 minus the length;
        /// anything else 0. For example, "assaultrifle" (12 chars) scores 208 and beats "m4a1" at
        /// 180. Because bestScore starts at int.MinValue, some weapon is always chosen if any
        /// exists.
        /// </summary>
        private static Item GunPrefab()
        {
            if (_gunPrefab != null) return _gunPrefab;

            Item best = null;
            int bestScore = int.MinValue;
            foreach (Item item in AllItems())
            {
                if (item == null) continue;
                string n = NameOf(item);
                if (n.IndexOf("packed") >= 0 || n.IndexOf("backup") >= 0 || n.IndexOf("attachment") >= 0) continue;
                // Only prefabs that are a Weapon or carry one are candidates.
                if (item.Weapon == null && !(item is Weapon)) continue;

                int score = 0;
                if (n.IndexOf("assault") >= 0) score = 220 - n.Length;
                else if (n.IndexOf("m4a") >= 0) score = 180;
                else if (n.IndexOf("rifle") >= 0 && n.IndexOf("sniper") < 0) score = 70 - n.Length;

                if (score > bestScore)
                {
                    bestScore = score;
                    best = item;
                }
            }
            _gunPrefab = best;
            if (best != null) Debug.Log("[HowToFishPvp] spike m4 prefab=" + best.name);
            return _gunPrefab;
        }

        /// <summary>
        /// Scores creature prefabs by name ("seaurchin" or exactly "urchin" 220, other "urchin"
        /// 200, "puffer" with "npc" 130, "puffer" 110, "spike" 90). It then adds 35 for a
        /// Pufferfish type and subtracts 90 for a SmallBoss or 25 for a Boss. For example, a
        /// Pufferfish named "pufferfish" scores 145.
        /// </summary>
        private static Creature FishPrefab()
        {
            if (_fishPrefab != null) return _fishPrefab;

            Creature best = null;
            int bestScore = int.MinValue;
            foreach (Creature c in AllCreatures())
            {
                if (c == null) continue;
                string n = NameOf(c);
                // Names containing "drip", "meat" or "fin" are skipped entirely.
                if (n.IndexOf("drip") >= 0 || n.IndexOf("meat") >= 0 || n.IndexOf("fin") >= 0) continue;

                int score = 0;
                if (n.IndexOf("seaurchin") >= 0 || n == "urchin") score = 220;
                else if (n.IndexOf("urchin") >= 0) score = 200;
                else if (n.IndexOf("puffer") >= 0 && n.IndexOf("npc") >= 0) score = 130;
                else if (n.IndexOf("puffer") >= 0) score = 110;
                else if (n.IndexOf("spike") >= 0) score = 90;

                if (c is Pufferfish) score += 35;
                try
                {
                    if (c.BossType == BossType.SmallBoss) score -= 90;
                    else if (c.BossType == BossType.Boss) score -= 25;
                }
                catch { }

                if (score > bestScore)
                {
                    bestScore = score;
                    best = c;
                }
            }
            _fishPrefab = best;
            if (best != null) Debug.Log("[HowToFishPvp] spike fish prefab=" + best.name);
            return _fishPrefab;
        }

        /// <summary>
        /// Merges the game's item dictionaries and Resources.LoadAll("Items"), deduplicated by
        /// instance id. Dictionary entries come first, which decides the strict-greater ties in
        /// GunPrefab.
        /// </summary>
        private static List<Item> AllItems()
        {
            var list = new List<Item>();
            var seen = new HashSet<int>();
            TryAddDict(list, seen);
            try
            {
                Item[] direct = Resources.LoadAll<Item>("Items");
                if (direct != null)
                    for (int i = 0; i < direct.Length; i++)
                        if (direct[i] != null && seen.Add(direct[i].GetInstanceID())) list.Add(direct[i]);
            }
            catch { }
            return list;
        }

        private static void TryAddDict(List<Item> list, HashSet<int> seen)
        {
            try
            {
                // Reads private static fields of GameInfo by reflection, hence GetValue(null).
                // Each source sits in its own try, so one failing doesn't skip the other.
                var byName = AccessTools.Field(typeof(GameInfo), "_nameToSpawnable").GetValue(null) as Dictionary<string, Item>;
                if (byName != null)
                    foreach (var kv in byName)
                        if (kv.Value != null && seen.Add(kv.Value.GetInstanceID())) list.Add(kv.Value);
            }
            catch { }

            try
            {
                var byId = AccessTools.Field(typeof(GameInfo), "_allItems").GetValue(null) as Dictionary<byte, Item>;
                if (byId != null)
                    foreach (var kv in byId)
                        if (kv.Value != null && seen.Add(kv.Value.GetInstanceID())) list.Add(kv.Value);
            }
            catch { }
        }

        /// <summary>
        /// Collects creatures from three sources in order: GameInfo's cached list,
        /// Resources.LoadAll("Items/Creatures"), and a spawnable looked up by two name spellings.
        /// Duplicates are removed by instance id.
        /// </summary>
        private static List<Creature> AllCreatures()
        {
            var list = new List<Creature>();
            var seen = new HashSet<int>();
            try
            {
                var cached = AccessTools.Field(typeof(GameInfo), "_allCreatures").GetValue(null) as List<Creature>;
                if (cached != null)
                    for (int i = 0; i < cached.Count; i++)
                        if (cached[i] != null && seen.Add(cached[i].GetInstanceID())) list.Add(cached[i]);
            }
            catch { }

            try
            {
                Creature[] direct = Resources.LoadAll<Creature>("Items/Creatures");
                if (direct != null)
                    for (int i = 0; i < direct.Length; i++)
                        if (direct[i] != null && seen.Add(direct[i].GetInstanceID())) list.Add(direct[i]);
            }
            catch { }

            try
            {
                Item byName = GameInfo.GetSpawnable("SeaUrchin");
                if (byName == null) byName = GameInfo.GetSpawnable("Sea Urchin");
                // The spawnable may be a Creature itself or an item carrying one.
                Creature c = byName as Creature ?? (byName != null ? byName.Creature : null);
                if (c != null && seen.Add(c.GetInstanceID())) list.Add(c);
            }
            catch { }

            return list;
        }

        /// <summary>
        /// Lowercases and strips spaces, so "Sea Urchin" becomes "seaurchin"; a null object gives
        /// "".
        /// </summary>
        private static string NameOf(UnityEngine.Object item)
        {
            if (item == null) return "";
            return item.name.Replace(" ", "").ToLowerInvariant();
        }

        /// <summary>
        /// Gives the dropped rifle a slow fall: damping 0.8 linear and 0.9 angular, a start
        /// velocity of 3.4 downward and a light random spin.
        /// </summary>
        private static void KickDown(Item spawned)
        {
            try
            {
                if (spawned.RigidbodySync != null)
                    spawned.RigidbodySync.SetKinematic(false);
                var rb = spawned.Rig;
                if (rb == null) return;
                rb.isKinematic = false;
                rb.useGravity = true;
                rb.linearDamping = 0.8f;
                rb.angularDamping = 0.9f;
                rb.linearVelocity = new Vector3(0f, -3.4f, 0f);
                rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 1.4f;
            }
            catch { }
        }

        /// <summary>
        /// Reads the first three space-separated tokens as invariant-culture floats. Fewer tokens
        /// or any bad number returns false, and extra tokens such as the sequence number are
        /// ignored.
        /// </summary>
        private static bool ParsePos(string data, out Vector3 pos)
        {
            pos = Vector3.zero;
            if (string.IsNullOrEmpty(data)) return false;
            string[] p = data.Split(' ');
            if (p.Length < 3) return false;
            float x, y, z;
            if (!float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)) return false;
            if (!float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)) return false;
            if (!float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) return false;
            pos = new Vector3(x, y, z);
            return true;
        }

        /// <summary>
        /// Sender id 0 maps to no player. The search includes inactive Player objects and skips any
        /// whose id throws.
        /// </summary>
        private static Player PlayerBySteam(ulong steam)
        {
            if (steam == 0UL) return null;
            foreach (Player p in UnityEngine.Object.FindObjectsOfType<Player>(true))
            {
                if (p == null) continue;
                try { if (p.SteamID == steam) return p; }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// The host is whichever peer has an initialized server; every spawn path checks this.
        /// </summary>
        private static bool IsHost()
        {
            return Server.Instance != null && Server.Instance.IsServerInitialized;
        }

        /// <summary>
        /// Object id, or 0 when the item is null or the id can't be read; 0 is treated as "no id"
        /// everywhere.
        /// </summary>
        private static int IdOf(Item item)
        {
            if (item == null) return 0;
            try { return item.ObjectId; }
            catch { return 0; }
        }

        /// <summary>
        /// Raycasts up to 250 units from the player's camera along its forward direction. On a miss
        /// it returns the point 80 units ahead, and with no camera it returns zero, which
        /// AfterShoot treats as no aim point.
        /// </summary>
        private static Vector3 AimPoint(Player player)
        {
            Transform cam = null;
            try { if (player != null) cam = player.CamObject; }
            catch { }
            if (cam == null) return Vector3.zero;

            // Defaults to all layers (-1) when the projectile hit layer can't be read.
            int mask = -1;
            try { mask = (int)GameInfo.ProjectileHitLayer; }
            catch { }

            RaycastHit hit;
            if (Physics.Raycast(cam.position, cam.forward, out hit, 250f, mask))
                return hit.point;
            return cam.position + cam.forward * 80f;
        }

        /// <summary>
        /// Harmony prefix returning false skips InitializeBossFight for creatures carrying
        /// PvpSpikeFish; all others run it normally.
        /// </summary>
        [HarmonyPatch(typeof(BossManager), "InitializeBossFight")]
        [HarmonyPrefix]
        private static bool SkipBoss(Creature creature)
        {
            return creature == null || creature.GetComponent<PvpSpikeFish>() == null;
        }

        /// <summary>
        /// Arguments bind by position: __0 is the projectile and __2 the hit. Only the local
        /// player's own projectiles fired while holding a spike gun request a spawn.
        /// </summary>
        [HarmonyPatch(typeof(ProjectileManager), "Hit")]
        [HarmonyPostfix]
        private static void AfterHit(Projectile __0, RaycastHit __2)
        {
            if (__0 == null || __0.Owner != Player.LocalPlayer || !OwnerHoldingSpike(__0.Owner)) return;
            Request(__2.point, __0.Owner);
        }

        /// <summary>
        /// Same check as AfterHit, but a water hit uses the projectile's current position.
        /// </summary>
        [HarmonyPatch(typeof(ProjectileManager), "HitWater")]
        [HarmonyPostfix]
        private static void AfterWater(Projectile __0)
        {
            if (__0 == null || __0.Owner != Player.LocalPlayer || !OwnerHoldingSpike(__0.Owner)) return;
            Request(__0.Position, __0.Owner);
        }

        /// <summary>
        /// Predicts whether Shoot will really fire: not reloading, ammo not zero, no cooldown. A
        /// check that can't be read through reflection counts as passing.
        /// </summary>
        private static bool ShootWouldFire(Weapon gun)
        {
            if (gun == null) return false;
            try
            {
                FieldInfo f = AccessTools.Field(typeof(Weapon), "_isReloading");
                if (f != null && (bool)f.GetValue(gun)) return false;
            }
            catch { }
            try { if (gun.Ammo == 0) return false; }
            catch { }
            try
            {
                MethodInfo m = AccessTools.Method(typeof(Weapon), "HasCooldown");
                if (m != null && (bool)m.Invoke(gun, null)) return false;
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Evaluated in the prefix so the decision reflects the weapon as it was when Shoot was
        /// called; Harmony passes __state from this prefix to the postfix of the same call.
        /// </summary>
        [HarmonyPatch(typeof(Weapon), "Shoot")]
        [HarmonyPrefix]
        private static void BeforeShoot(Weapon __instance, ref bool __state)
        {
            __state = __instance != null && IsSpike(__instance) && ShootWouldFire(__instance);
        }

        /// <summary>
        /// A fired shot requests a spawn at the camera's aim point, separately from the projectile
        /// hit postfixes. On the host the 0.12 s / 2-unit throttle drops a second request close to
        /// the first.
        /// </summary>
        [HarmonyPatch(typeof(Weapon), "Shoot")]
        [HarmonyPostfix]
        private static void AfterShoot(Weapon __instance, bool __state)
        {
            if (!__state || __instance == null) return;

            Player owner = null;
            try { owner = __instance.Holder; }
            catch { }
            if (owner == null || owner != Player.LocalPlayer) return;
            if (!OwnerHoldingSpike(owner)) return;

            Vector3 pos = AimPoint(owner);
            if (pos.sqrMagnitude < 0.01f) return;
            Request(pos, owner);
        }

        /// <summary>
        /// On pickup, a gun whose id is known gets its mark, and any spike gun is dressed. DressGun
        /// is host-only, so other peers only gain the mark.
        /// </summary>
        [HarmonyPatch(typeof(Weapon), "OnPickUp")]
        [HarmonyPostfix]
        private static void AfterPick(Weapon __instance)
        {
            if (__instance == null) return;
            int id = IdOf(__instance);
            if (id != 0 && KnownIds.Contains(id) && __instance.GetComponent<PvpSpikeMark>() == null)
                __instance.gameObject.AddComponent<PvpSpikeMark>();
            if (__instance.GetComponent<PvpSpikeMark>() != null || IsSpike(__instance))
                DressGun(__instance);
        }
    }
}
