/*
 * Turns a marked pistol into a gun whose shots set off explosions, and keeps that mark known on
 * every peer. The host drops a pistol from the sky and registers it: it adds PvpBoomMark, dresses
 * it with a red skin and a red-dot sight, records its object id in KnownIds and sends that id
 * through PvpSync, so other peers can mark the same object with HearGunId and StampMarks. When the
 * local player fires a marked gun, the Harmony postfixes on projectile hits, water hits and
 * Weapon.Shoot call Request. On the host this explodes at once. A client writes the point and a
 * sequence number to its lobby member data, and the host reads it back through HearFrom.
 * Explosions spawn an invisible dynamite at the point and explode it through the server.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HowToFishPvp
{
    /// <summary>
    /// Once added to a boom gun, this component re-stamps known guns and re-dresses its own item
    /// every 0.35 s.
    /// </summary>
    internal sealed class PvpBoomMark : MonoBehaviour
    {
        private float _nextPaint;

        private void LateUpdate()
        {
            if (Time.unscaledTime < _nextPaint)
            {
                return;
            }
            // Unscaled time keeps the timer running even when the game's time scale is zero.
            _nextPaint = Time.unscaledTime + 0.35f;
            PvpBoom.StampMarks();
            PvpBoom.DressGun(GetComponent<Item>());
        }
    }

    [HarmonyPatch]
    internal static class PvpBoom
    {
        /// <summary>
        /// LastBoom holds the last member-data string handled for each Steam id, so the same string
        /// read again does not explode twice.
        /// </summary>
        private static readonly Dictionary<ulong, string> LastBoom = new Dictionary<ulong, string>();
        /// <summary>
        /// KnownIds holds the network object ids of boom guns. These are used to mark the matching
        /// items on whichever peer sees them.
        /// </summary>
        private static readonly HashSet<int> KnownIds = new HashSet<int>();
        private static Item _pistolPrefab;
        private static Item _dynamitePrefab;
        /// <summary>
        /// _lastPos and _lastAt record the last explosion, so a second request close to it in place
        /// and time can be dropped.
        /// </summary>
        private static Vector3 _lastPos;
        private static float _lastAt;
        /// <summary>
        /// _seq is appended to each client request, so two shots at the same rounded point still
        /// produce different strings.
        /// </summary>
        private static int _seq;
        /// <summary>
        /// _nextStamp limits StampMarks to one full pass every 0.25 s, however many marks call it.
        /// </summary>
        private static float _nextStamp;

        internal static void DropFromSky()
        {
            // Only the host spawns networked items, so this does nothing on clients.
            if (!IsHost())
            {
                return;
            }
            Server server = Server.Instance;
            if (server == null)
            {
                return;
            }
            Item prefab = PistolPrefab();
            if (prefab == null)
            {
                Debug.Log("[HowToFishPvp] boom pistol: no pistol prefab");
                return;
            }
            Player player = Player.LocalPlayer;
            Vector3 feet = Vector3.zero;
            if (player != null)
            {
                try
                {
                    // The Transform property is tried first. If reading it throws, the plain
                    // transform is used instead.
                    feet = player.Transform != null ? player.Transform.position : player.transform.position;
                }
                catch
                {
                    feet = player.transform.position;
                }
            }
            // A position within 0.1 units of the world origin is treated as having no player
            // position, and nothing drops.
            if (feet.sqrMagnitude < 0.01f)
            {
                return;
            }
            // The gun appears 11 to 16 units above the player's feet, turned at random on all
            // three axes.
            Vector3 pos = feet + Vector3.up * UnityEngine.Random.Range(11f, 16f);
            Quaternion rot = Quaternion.Euler(
                UnityEngine.Random.Range(0f, 360f),
                UnityEngine.Random.Range(0f, 360f),
                UnityEngine.Random.Range(0f, 360f));
            Item spawned = UnityEngine.Object.Instantiate(prefab, pos, rot);
            if (spawned == null)
            {
                return;
            }
            // The gun is detached from any parent, keeping its world position, so it falls on its
            // own.
            spawned.transform.SetParent(null, true);
            spawned.transform.position = pos;
            server.Spawn(spawned.gameObject);
            // The position is written again after Server.Spawn, so the item stands at pos once
            // spawned, whatever spawning did.
            spawned.transform.position = pos;
            RegisterSpawned(spawned);
            spawned.gameObject.AddComponent<SlowDrop>().HoldPos = pos;
            // KickDown makes the gun's body dynamic and sends it downward with a little spin.
            KickDown(spawned);
            Debug.Log("[HowToFishPvp] dropped boom pistol at " + pos.ToString());
        }

        internal static Item PistolPrefab()
        {
            // Only a found prefab is cached. If none was found, the search runs again on the next
            // call.
            if (_pistolPrefab != null)
            {
                return _pistolPrefab;
            }
            _pistolPrefab = FindPrefab("pistol", true);
            return _pistolPrefab;
        }

        internal static void RegisterSpawned(Item spawned)
        {
            if (spawned == null)
            {
                return;
            }
            // The mark is added only once, even if an item is registered twice.
            if (spawned.GetComponent<PvpBoomMark>() == null)
            {
                spawned.gameObject.AddComponent<PvpBoomMark>();
            }
            DressGun(spawned);
            // An id of zero means the item has no network id yet. It is then neither recorded nor
            // sent, so other peers can only learn of the gun from its mark.
            int id = IdOf(spawned);
            if (id != 0)
            {
                KnownIds.Add(id);
                PvpSync.Send("boomgun " + id);
            }
            // The catch sound plays here, and "mythic" is sent so other peers can play it too.
            PlayMythicCatch();
            PvpSync.Send("mythic");
        }

        internal static void HearGunId(int id)
        {
            // Zero is never a valid gun id.
            if (id == 0)
            {
                return;
            }
            KnownIds.Add(id);
            StampMarks();
        }

        /// <summary>
        /// The round's combat drops are despawned, so their ids are forgotten before another item
        /// can be given one of them.
        /// </summary>
        internal static void Wipe()
        {
            // Forgetting the ids stops a later item that receives a reused id from being taken for
            // a boom gun.
            KnownIds.Clear();
        }

        internal static void StampMarks()
        {
            // With no known guns there is nothing to stamp, and the throttle is not advanced.
            if (KnownIds.Count == 0)
            {
                return;
            }
            if (Time.unscaledTime < _nextStamp)
            {
                return;
            }
            // Stamping walks every item, so it runs at most every 0.25 s of unscaled time.
            _nextStamp = Time.unscaledTime + 0.25f;
            try
            {
                // Items are read from ItemManager.Items. An item whose id is in KnownIds but that
                // lacks the mark gets one, which then keeps it dressed.
                Dictionary<Transform, Item> items = ItemManager.Items;
                if (items == null)
                {
                    return;
                }
                foreach (KeyValuePair<Transform, Item> pair in items)
                {
                    Item item = pair.Value;
                    if (item == null)
                    {
                        continue;
                    }
                    int id = IdOf(item);
                    if (id == 0 || !KnownIds.Contains(id))
                    {
                        continue;
                    }
                    if (item.GetComponent<PvpBoomMark>() == null)
                    {
                        item.gameObject.AddComponent<PvpBoomMark>();
                    }
                }
            }
            catch
            {
            }
        }

        internal static void PlayMythicCatch()
        {
            try
            {
                AudioManager.PlayRandomGlobalClip("ShinyCreatureCaught_0", 1, 3, false, 0.5f, 0.1f);
            }
            catch
            {
            }
        }

        internal static void HearFrom(ulong steam, string data)
        {
            // Only the host turns member data into explosions, and empty data means no request.
            if (!IsHost() || string.IsNullOrEmpty(data))
            {
                return;
            }
            string last;
            // Member data stays in place until it is overwritten, so the same string can be read
            // many times. Only a change counts: "1.00 2.00 3.00 5" followed by "1.00 2.00 3.00 6"
            // is two requests.
            if (LastBoom.TryGetValue(steam, out last) && last == data)
            {
                return;
            }
            LastBoom[steam] = data;
            Vector3 pos;
            // ParsePos reads the first three fields. The sequence number only makes the string
            // unique and is ignored here.
            if (!ParsePos(data, out pos))
            {
                return;
            }
            // The shooter is looked up by Steam id. It may be null if no player has that id.
            ExplodeAt(pos, PlayerBySteam(steam));
        }

        internal static void DressGun(Item item)
        {
            // Skins and sights are set by the server, so only the host dresses guns.
            if (item == null || !IsHost())
            {
                return;
            }
            int skin = BoomSkinIndex(item);
            if (skin >= 0)
            {
                try
                {
                    // The skin is written only when it differs, so the 0.35 s repaint does not set
                    // the same skin over and over.
                    if (item.CurSkin != (byte)skin)
                    {
                        item.ServerSetSkin((byte)skin);
                    }
                }
                catch
                {
                }
            }
            EquipRedDot(item);
        }

        internal static void SetMemberBoom(Vector3 pos)
        {
            _seq++;
            // Coordinates are written with two decimals in the invariant culture, then the
            // sequence number. The point (1.234, 5, -0.5) as request 3 becomes "1.23 5.00 -0.50
            // 3".
            PvpSync.SetMemberBoom(
                pos.x.ToString("F2", CultureInfo.InvariantCulture) + " " +
                pos.y.ToString("F2", CultureInfo.InvariantCulture) + " " +
                pos.z.ToString("F2", CultureInfo.InvariantCulture) + " " +
                _seq);
        }

        private static void Request(Vector3 pos, Player shooter)
        {
            // The host explodes directly. A client can only ask, by publishing the point in its
            // member data.
            if (IsHost())
            {
                ExplodeAt(pos, shooter);
                return;
            }
            SetMemberBoom(pos);
        }

        private static void ExplodeAt(Vector3 pos, Player shooter)
        {
            if (!IsHost())
            {
                return;
            }
            // One shot can reach Request twice, once from the Shoot postfix at the aim point and
            // once from the projectile hit. A request within 0.18 s and within 2.5 units (6.25 is
            // 2.5 squared) of the last explosion is dropped.
            if (Time.time - _lastAt < 0.18f)
            {
                if ((pos - _lastPos).sqrMagnitude < 6.25f)
                {
                    return;
                }
            }
            _lastAt = Time.time;
            _lastPos = pos;
            Server server = Server.Instance;
            Item prefab = DynamitePrefab();
            if (server == null || prefab == null)
            {
                return;
            }
            // Exploding a real dynamite item gives the explosion its normal blast from the server.
            Item bomb = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            if (bomb == null)
            {
                return;
            }
            bomb.transform.SetParent(null, true);
            bomb.transform.position = pos;
            // The dynamite is shrunk to 1% and its renderers are disabled, so no stick of dynamite
            // is seen at the point.
            bomb.transform.localScale = Vector3.one * 0.01f;
            HideVisual(bomb);
            try
            {
                // The shooter is written into the item's LastPlayer backing field and, below, into
                // the explosive's PlayerWhoForcedExplosion, so both record who caused the blast. A
                // failed write is skipped.
                AccessTools.Field(typeof(Item), "<LastPlayer>k__BackingField").SetValue(bomb, shooter);
            }
            catch
            {
            }
            // The explosive part may be the item itself or a component it holds.
            Explosive explosive = bomb as Explosive;
            if (explosive == null)
            {
                explosive = bomb.Explosive;
            }
            if (explosive != null)
            {
                try
                {
                    AccessTools.Field(typeof(Explosive), "<PlayerWhoForcedExplosion>k__BackingField").SetValue(explosive, shooter);
                }
                catch
                {
                }
            }
            server.Spawn(bomb.gameObject);
            // The position is written again after spawning, so the blast happens at the requested
            // point.
            bomb.transform.position = pos;
            ExplosionInfo info = bomb.GetExplosionInfo();
            if (info == null && explosive != null)
            {
                info = explosive.GetExplosionInfo();
            }
            // Without explosion info there is nothing to explode, and the method stops.
            if (info == null)
            {
                return;
            }
            ExplosionManager.ServerExplode(bomb, info);
        }

        /// <summary>
        /// A glue mark always outranks a boom mark. After that, an item counts as a boom gun if it
        /// has the boom mark, has a known id, or its weapon part carries the mark.
        /// </summary>
        private static bool IsBoom(Item item)
        {
            if (item == null)
            {
                return false;
            }
            if (item.GetComponent<PvpGlueMark>() != null)
            {
                return false;
            }
            if (item.GetComponent<PvpBoomMark>() != null)
            {
                return true;
            }
            int id = IdOf(item);
            if (id != 0 && KnownIds.Contains(id))
            {
                return true;
            }
            Weapon w = item as Weapon ?? item.Weapon;
            if (w != null)
            {
                if (w.GetComponent<PvpGlueMark>() != null)
                {
                    return false;
                }
                if (w.GetComponent<PvpBoomMark>() != null)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool OwnerHoldingBoom(Player player)
        {
            if (player == null)
            {
                return false;
            }
            try
            {
                // Any exception while reading what the player holds counts as not holding a boom
                // gun.
                return player.Holding != null && IsBoom(player.Holding.HeldItem);
            }
            catch
            {
                return false;
            }
        }

        private static bool IsPistol(Item item)
        {
            if (item == null)
            {
                return false;
            }
            string clean = NameOf(item);
            if (clean.IndexOf("pistol") < 0)
            {
                return false;
            }
            if (clean.IndexOf("packed") >= 0 || clean.IndexOf("backup") >= 0)
            {
                return false;
            }
            return true;
        }

        private static bool HasBoomSkin(Item item)
        {
            if (item == null || item.SkinPreset == null)
            {
                return false;
            }
            try
            {
                IReadOnlyList<ItemSkin> skins = item.SkinPreset.Skins;
                int idx = item.CurSkin;
                if (skins == null || idx < 0 || idx >= skins.Count)
                {
                    return false;
                }
                return SkinScore(skins[idx].Name) >= 80;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The skin with the highest SkinScore wins, and the first one wins a tie. Skins "Default",
        /// "Gold", "Crimson" score 0, 10 and 90, so index 2 is chosen. If nothing scores above
        /// zero, the last skin is used: "Default", "Blue" gives index 1.
        /// </summary>
        private static int BoomSkinIndex(Item item)
        {
            if (item == null || item.SkinPreset == null)
            {
                return -1;
            }
            IReadOnlyList<ItemSkin> skins = item.SkinPreset.Skins;
            if (skins == null || skins.Count == 0)
            {
                return -1;
            }
            int best = -1;
            int bestScore = -1;
            for (int i = 0; i < skins.Count; i++)
            {
                int s = SkinScore(skins[i].Name);
                if (s > bestScore)
                {
                    bestScore = s;
                    best = i;
                }
            }
            if (bestScore > 0)
            {
                return best;
            }
            return skins.Count - 1;
        }

        private static int SkinScore(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return 0;
            }
            // The checks run in order, so "redwood" gets 70 before the "starts with red" rule
            // could give it 80, and names like "red dot" are kept out of that rule.
            string n = name.ToLowerInvariant().Trim();
            if (n.IndexOf("ruby") >= 0)
            {
                return 100;
            }
            if (n.IndexOf("crimson") >= 0 || n.IndexOf("scarlet") >= 0)
            {
                return 90;
            }
            if (n == "red")
            {
                return 85;
            }
            if (n.IndexOf("redwood") >= 0)
            {
                return 70;
            }
            if (n.StartsWith("red") && n.IndexOf("dot") < 0)
            {
                return 80;
            }
            if (n.IndexOf("gold") >= 0)
            {
                return 10;
            }
            return 0;
        }

        /// <summary>
        /// The gun's weapon is found on the item itself, through its Weapon property, or in a
        /// child, inactive children included. The sight list is then read from the private _sights
        /// field.
        /// </summary>
        private static void EquipRedDot(Item item)
        {
            if (item == null)
            {
                return;
            }
            try
            {
                Weapon weapon = item as Weapon;
                if (weapon == null)
                {
                    weapon = item.Weapon;
                }
                if (weapon == null)
                {
                    weapon = item.GetComponentInChildren<Weapon>(true);
                }
                if (weapon == null)
                {
                    return;
                }
                Attachments attachments = weapon.Attachments;
                if (attachments == null)
                {
                    return;
                }
                FieldInfo sightsField = AccessTools.Field(typeof(Attachments), "_sights");
                System.Collections.IList sightsList = sightsField != null ? sightsField.GetValue(attachments) as System.Collections.IList : null;
                if (sightsList == null || sightsList.Count == 0)
                {
                    return;
                }
                int best = -1;
                int bestScore = -1;
                for (int i = 0; i < sightsList.Count; i++)
                {
                    Sight sight = sightsList[i] as Sight;
                    if (sight == null)
                    {
                        continue;
                    }
                    // A RedDotSight scores 100, a red-dot name on the object or its attachment
                    // info 90, and "rds" 80. Every other sight scores 0, so when no sight matches,
                    // the first non-null sight is chosen.
                    int score = 0;
                    if (sight is RedDotSight)
                    {
                        score = 100;
                    }
                    string objName = sight.name.ToLowerInvariant();
                    string infoName = InfoName(sight.Info);
                    if (objName.IndexOf("reddot") >= 0 || objName.IndexOf("red dot") >= 0 ||
                        infoName.IndexOf("reddot") >= 0 || infoName.IndexOf("red dot") >= 0)
                    {
                        score = Math.Max(score, 90);
                    }
                    if (objName.IndexOf("rds") >= 0 || infoName.IndexOf("rds") >= 0)
                    {
                        score = Math.Max(score, 80);
                    }
                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = i;
                    }
                }
                if (best < 0)
                {
                    return;
                }
                Sight pick = sightsList[best] as Sight;
                if (pick != null && pick.Info != null)
                {
                    try
                    {
                        // The attachment is set only when it is missing, so repeated dressing
                        // changes nothing.
                        if (!attachments.HasAttachment(pick.Info))
                        {
                            attachments.SetAttachment(pick.Info);
                        }
                        return;
                    }
                    catch
                    {
                        // If setting the attachment throws, the chosen index is written straight
                        // into the synced sight value.
                        attachments._syncedSight.Value = (byte)best;
                        return;
                    }
                }
                // A chosen sight without attachment info is also equipped by writing its index to
                // the synced value.
                attachments._syncedSight.Value = (byte)best;
            }
            catch
            {
            }
        }

        /// <summary>
        /// The private _name is preferred, then the localized name, then the asset name. Each is
        /// lowercased, so the searches above are effectively case-insensitive.
        /// </summary>
        private static string InfoName(AttachmentInfo info)
        {
            if (info == null)
            {
                return "";
            }
            try
            {
                FieldInfo nameField = AccessTools.Field(typeof(AttachmentInfo), "_name");
                if (nameField != null)
                {
                    string internalName = nameField.GetValue(info) as string;
                    if (!string.IsNullOrEmpty(internalName))
                    {
                        return internalName.ToLowerInvariant();
                    }
                }
            }
            catch
            {
            }
            try
            {
                string loc = info.NameLocalized;
                if (!string.IsNullOrEmpty(loc))
                {
                    return loc.ToLowerInvariant();
                }
            }
            catch
            {
            }
            return info.name.ToLowerInvariant();
        }

        private static Item DynamitePrefab()
        {
            if (_dynamitePrefab != null)
            {
                return _dynamitePrefab;
            }
            _dynamitePrefab = FindPrefab("dynamite", false);
            return _dynamitePrefab;
        }

        /// <summary>
        /// Candidates must contain the key and must not be packed, backup or attachment variants. A
        /// gun needs a weapon part; otherwise the item needs something that can explode. The score
        /// is 40 minus the name's length, plus 80 for an exact match. So "pistol" scores 114 and
        /// "goldpistol" 30, and among partial matches the shortest name wins.
        /// </summary>
        private static Item FindPrefab(string key, bool gun)
        {
            Item best = null;
            int bestScore = int.MinValue;
            foreach (Item item in AllItems())
            {
                if (item == null)
                {
                    continue;
                }
                string clean = NameOf(item);
                if (clean.IndexOf(key) < 0)
                {
                    continue;
                }
                if (clean.IndexOf("packed") >= 0 || clean.IndexOf("backup") >= 0 ||
                    clean.IndexOf("attachment") >= 0)
                {
                    continue;
                }
                if (gun)
                {
                    if (item.Weapon == null && !(item is Weapon))
                    {
                        continue;
                    }
                }
                else
                {
                    if (item.GetExplosionInfo() == null && item.Explosive == null && !(item is Explosive))
                    {
                        continue;
                    }
                }
                int score = 40 - clean.Length;
                if (clean == key)
                {
                    score += 80;
                }
                if (score > bestScore)
                {
                    bestScore = score;
                    best = item;
                }
            }
            return best;
        }

        /// <summary>
        /// Items are gathered from GameInfo's name map, then its id map, then every Item under
        /// Resources "Items". Instance ids prevent the same prefab from being listed twice. A
        /// source that cannot be read is skipped.
        /// </summary>
        private static List<Item> AllItems()
        {
            List<Item> items = new List<Item>();
            HashSet<int> seen = new HashSet<int>();
            try
            {
                FieldInfo nameField = AccessTools.Field(typeof(GameInfo), "_nameToSpawnable");
                Dictionary<string, Item> map = nameField == null ? null : nameField.GetValue(null) as Dictionary<string, Item>;
                if (map != null)
                {
                    foreach (KeyValuePair<string, Item> pair in map)
                    {
                        if (pair.Value != null && seen.Add(pair.Value.GetInstanceID()))
                        {
                            items.Add(pair.Value);
                        }
                    }
                }
            }
            catch
            {
            }
            try
            {
                FieldInfo byIdField = AccessTools.Field(typeof(GameInfo), "_allItems");
                Dictionary<byte, Item> byId = byIdField == null ? null : byIdField.GetValue(null) as Dictionary<byte, Item>;
                if (byId != null)
                {
                    foreach (KeyValuePair<byte, Item> pair in byId)
                    {
                        if (pair.Value != null && seen.Add(pair.Value.GetInstanceID()))
                        {
                            items.Add(pair.Value);
                        }
                    }
                }
            }
            catch
            {
            }
            Item[] loaded = null;
            try
            {
                loaded = Resources.LoadAll<Item>("Items");
            }
            catch
            {
            }
            if (loaded != null)
            {
                for (int i = 0; i < loaded.Length; i++)
                {
                    if (loaded[i] != null && seen.Add(loaded[i].GetInstanceID()))
                    {
                        items.Add(loaded[i]);
                    }
                }
            }
            return items;
        }

        private static string NameOf(Item item)
        {
            if (item == null)
            {
                return "";
            }
            // Spaces are removed and the name is lowercased, so "Boom Pistol" becomes
            // "boompistol".
            return item.name.Replace(" ", "").ToLowerInvariant();
        }

        private static void HideVisual(Item item)
        {
            try
            {
                Renderer[] rends = item.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < rends.Length; i++)
                {
                    rends[i].enabled = false;
                }
            }
            catch
            {
            }
        }

        private static void KickDown(Item spawned)
        {
            try
            {
                // Sync is switched off kinematic first, then the body itself is set dynamic with
                // gravity.
                if (spawned.RigidbodySync != null)
                {
                    spawned.RigidbodySync.SetKinematic(false);
                }
                Rigidbody rb = spawned.Rig;
                if (rb == null)
                {
                    return;
                }
                rb.isKinematic = false;
                rb.useGravity = true;
                // Damping slows the fall and the spin. The drop starts at 3.4 m/s downward, with a
                // random spin of at most 1.4 in magnitude.
                rb.linearDamping = 0.8f;
                rb.angularDamping = 0.9f;
                rb.linearVelocity = new Vector3(0f, -3.4f, 0f);
                rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 1.4f;
            }
            catch
            {
            }
        }

        private static bool ParsePos(string data, out Vector3 pos)
        {
            pos = Vector3.zero;
            if (string.IsNullOrEmpty(data))
            {
                return false;
            }
            // At least three space-separated fields are needed. Extra fields, such as the sequence
            // number, are ignored.
            string[] parts = data.Split(' ');
            if (parts.Length < 3)
            {
                return false;
            }
            float x;
            if (!float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x))
            {
                return false;
            }
            float y;
            if (!float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y))
            {
                return false;
            }
            float z;
            if (!float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
            {
                return false;
            }
            pos = new Vector3(x, y, z);
            return true;
        }

        private static Player PlayerBySteam(ulong steam)
        {
            if (steam == 0)
            {
                return null;
            }
            // Inactive players are searched too. A player whose SteamID cannot be read is skipped.
            Player[] all = UnityEngine.Object.FindObjectsOfType<Player>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] == null)
                {
                    continue;
                }
                try
                {
                    if (all[i].SteamID == steam)
                    {
                        return all[i];
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        private static bool IsHost()
        {
            return Server.Instance != null && Server.Instance.IsServerInitialized;
        }

        private static int IdOf(Item item)
        {
            if (item == null)
            {
                return 0;
            }
            try
            {
                return item.ObjectId;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// A ray from the camera, up to 250 units along the projectile hit layers, gives the hit
        /// point. If the layer mask cannot be read, all layers are used. With no hit, the point is
        /// 80 units ahead. With no camera, zero is returned, which callers read as having no aim
        /// point.
        /// </summary>
        private static Vector3 AimPoint(Player player)
        {
            Transform cam = null;
            try
            {
                if (player != null)
                {
                    cam = player.CamObject;
                }
            }
            catch
            {
            }
            if (cam == null)
            {
                return Vector3.zero;
            }
            RaycastHit hit;
            int mask = -1;
            try
            {
                mask = (int)GameInfo.ProjectileHitLayer;
            }
            catch
            {
            }
            if (Physics.Raycast(cam.position, cam.forward, out hit, 250f, mask))
            {
                return hit.point;
            }
            return cam.position + cam.forward * 80f;
        }

        /// <summary>
        /// Harmony passes the patched method's arguments by position: __0 is the projectile and __2
        /// the raycast hit.
        /// </summary>
        [HarmonyPatch(typeof(ProjectileManager), "Hit")]
        [HarmonyPostfix]
        private static void AfterHit(Projectile __0, RaycastHit __2)
        {
            // Only projectiles owned by the local player, and only while that player holds a boom
            // gun, make a request. So each explosion is asked for by the peer that fired.
            if (__0 == null || __0.Owner != Player.LocalPlayer || !OwnerHoldingBoom(__0.Owner))
            {
                return;
            }
            Request(__2.point, __0.Owner);
        }

        [HarmonyPatch(typeof(ProjectileManager), "HitWater")]
        [HarmonyPostfix]
        private static void AfterWater(Projectile __0)
        {
            if (__0 == null || __0.Owner != Player.LocalPlayer || !OwnerHoldingBoom(__0.Owner))
            {
                return;
            }
            // A water hit has no raycast point, so the projectile's own position is used.
            Request(__0.Position, __0.Owner);
        }

        /// <summary>
        /// The gun counts as unable to fire while reloading, with zero ammo, or while its private
        /// cooldown check reports a cooldown. A check that cannot be read does not block the shot.
        /// </summary>
        private static bool ShootWouldFire(Weapon gun)
        {
            if (gun == null)
            {
                return false;
            }
            try
            {
                FieldInfo reloading = AccessTools.Field(typeof(Weapon), "_isReloading");
                if (reloading != null && (bool)reloading.GetValue(gun))
                {
                    return false;
                }
            }
            catch
            {
            }
            try
            {
                if (gun.Ammo == 0)
                {
                    return false;
                }
            }
            catch
            {
            }
            try
            {
                MethodInfo hasCooldown = AccessTools.Method(typeof(Weapon), "HasCooldown");
                if (hasCooldown != null && (bool)hasCooldown.Invoke(gun, null))
                {
                    return false;
                }
            }
            catch
            {
            }
            return true;
        }

        [HarmonyPatch(typeof(Weapon), "Shoot")]
        [HarmonyPrefix]
        private static void BeforeShoot(Weapon __instance, ref bool __state)
        {
            // The check is made before Shoot runs and carried to the postfix in __state, so it
            // reflects the gun's state as Shoot found it.
            __state = __instance != null && IsBoom(__instance) && ShootWouldFire(__instance);
        }

        [HarmonyPatch(typeof(Weapon), "Shoot")]
        [HarmonyPostfix]
        private static void AfterShoot(Weapon __instance, bool __state)
        {
            if (!__state || __instance == null)
            {
                return;
            }
            Player holder = null;
            try
            {
                holder = __instance.Holder;
            }
            catch
            {
            }
            // Only the local player's own shots are acted on here, which keeps each peer from
            // requesting explosions for other players.
            if (holder == null || holder != Player.LocalPlayer)
            {
                return;
            }
            if (!OwnerHoldingBoom(holder))
            {
                return;
            }
            Vector3 where = AimPoint(holder);
            // A zero aim point means no camera was found, so nothing explodes.
            if (where.sqrMagnitude < 0.01f)
            {
                return;
            }
            Request(where, holder);
        }

        [HarmonyPatch(typeof(Weapon), "OnPickUp")]
        [HarmonyPostfix]
        private static void AfterPick(Weapon __instance)
        {
            if (__instance == null)
            {
                return;
            }
            // A picked-up gun whose id is known gets the mark again, since that mark may be
            // missing on this peer.
            int id = IdOf(__instance);
            if (id != 0 && KnownIds.Contains(id) && __instance.GetComponent<PvpBoomMark>() == null)
            {
                __instance.gameObject.AddComponent<PvpBoomMark>();
            }
            if (__instance.GetComponent<PvpBoomMark>() != null || IsBoom(__instance))
            {
                DressGun(__instance);
            }
        }
    }

    /// <summary>
    /// Works like PvpBoomMark, but calls PvpCloak's StampMarks and DressGun every 0.35 s of
    /// unscaled time.
    /// </summary>
    internal sealed class PvpCloakMark : MonoBehaviour
    {
        private float _nextPaint;

        private void LateUpdate()
        {
            if (Time.unscaledTime < _nextPaint)
            {
                return;
            }
            _nextPaint = Time.unscaledTime + 0.35f;
            PvpCloak.StampMarks();
            PvpCloak.DressGun(GetComponent<Item>());
        }
    }
}
