/*
 * Runs a PvP boat round: the host spawns fight boats on start slots, and each machine adopts
 * active boats away from the dock into the shared _fight list. It then makes those boats walkable,
 * interactable and seat-marked, and holds them on their slots through the countdown. Build starts
 * a round (after Wipe), Tick refreshes it, SeatPlayers releases the hold and Wipe tears everything
 * down. Harmony patches set _redirect and _inputPlayer around the game's Hover, Interact,
 * SendBoatInput and SetDriver calls, so the BoatManager.Boat getter answers with the fight boat of
 * the player being handled. Other patches add fight boats' colliders to BoatManager.ColToBoat and
 * block RemoveBoat during a round.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using FishNet.Connection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HowToFishPvp
{
    /// <summary>
    /// Marks the class for Harmony's attribute scanning; each patch method below names its own
    /// target type and method.
    /// </summary>
    [HarmonyPatch]
    internal static class PvpBoats
    {
        // Fight boats and their start poses, parallel lists.
        private static readonly List<Boat> _fight = new List<Boat>();
        /// <summary>
        /// Only host-spawned boats get slots, and they are added first. Boats adopted later by
        /// BindLive are appended to _fight with no slot, so _slotPos can be shorter than _fight,
        /// and SnapSlots and BindLive's cleanup allow for that.
        /// </summary>
        private static readonly List<Vector3> _slotPos = new List<Vector3>();
        private static readonly List<Quaternion> _slotRot = new List<Quaternion>();

        /// <summary>
        /// When set, PickBoat returns this boat before any other check, even outside a round.
        /// HoverUseThis/HoverClear set it around the original Hover call, and DriveThis around its
        /// driver calls (it then skips the original Interact), so it must be cleared after each.
        /// </summary>
        private static Boat _redirect;
        // Player whose boat input is being handled; set around the input and
        // driver calls and cleared after them.
        private static Player _inputPlayer;
        // Set while the round boats are torn down, so BoatManager.RemoveBoat runs.
        private static bool _wiping;
        private static bool _held;
        /// <summary>
        /// True from Build until Wipe; every round-only branch reads it through IsRound.
        /// </summary>
        private static bool _live;

        internal static bool IsRound { get { return _live; } }

        /// <summary>
        /// Listed fight boats count even outside a round. Otherwise a boat counts only during a
        /// round, when its name holds "PvpFight" (as SpawnOne names clones) or it is more than 20 m
        /// from the dock. Example: an unnamed boat 15 m from the dock during a round is not kept.
        /// </summary>
        internal static bool Keep(Boat boat)
        {
            if (boat == null)
                return false;
            if (IsFight(boat))
                return true;
            if (!IsRound)
                return false;
            try { if (boat.gameObject.name.IndexOf("PvpFight") >= 0) return true; } catch { }
            return !NearDock(boat);
        }

        internal static bool KeepGo(GameObject go)
        {
            if (go == null)
                return false;
            try
            {
                // GetComponentInParent also checks the object itself; if a Boat is found, its Keep
                // result is final and the OwnsGo scan is not reached.
                Boat owner = go.GetComponentInParent<Boat>();
                if (owner != null)
                    return Keep(owner);
            }
            catch { }
            // Reached for objects with no Boat above them, such as rigs or holders parented
            // outside the boat root; these count only when they belong to a fight boat.
            if (!IsRound)
                return false;
            for (int i = 0; i < _fight.Count; i++)
                if (OwnsGo(_fight[i], go))
                    return true;
            return false;
        }

        // Any piece of this boat (rig, hull, trigger) belongs to it.
        private static bool OwnsGo(Boat boat, GameObject go)
        {
            if (boat == null || go == null)
                return false;
            // Checks run in order: root, VisualBoat, hidden rig, visual rig, trigger, then the
            // private collider holder. Each check has its own catch, so a failing one falls
            // through to the next.
            Transform cur = go.transform;
            try { if (cur == boat.transform || cur.IsChildOf(boat.transform)) return true; } catch { }
            try { if (boat.VisualBoat != null && (cur == boat.VisualBoat || cur.IsChildOf(boat.VisualBoat))) return true; } catch { }
            // Unlike the other checks, this also matches when go is an ancestor of the hidden rig,
            // so a container holding the rig counts as part of the boat.
            try { if (boat.HiddenPhysicsRig != null && (cur == boat.HiddenPhysicsRig.transform || cur.IsChildOf(boat.HiddenPhysicsRig.transform) || boat.HiddenPhysicsRig.transform.IsChildOf(cur))) return true; } catch { }
            try { if (boat.VisualPhysicsRig != null && (cur == boat.VisualPhysicsRig.transform || cur.IsChildOf(boat.VisualPhysicsRig.transform))) return true; } catch { }
            try { if (boat.BoatTrigger != null && (go == boat.BoatTrigger.gameObject || cur.IsChildOf(boat.BoatTrigger.transform))) return true; } catch { }
            try
            {
                // The private field is looked up by name on each call; if it is absent, the null
                // FieldInfo throws into the catch and the check is skipped.
                Transform cols = AccessTools.Field(typeof(Boat), "_dynamicObjectColsHolder").GetValue(boat) as Transform;
                if (cols != null && (cur == cols || cur.IsChildOf(cols))) return true;
            }
            catch { }
            return false;
        }

        // Start a boat round: the host spawns one boat per player (at least two)
        // around the center, then every live boat away from the dock is adopted.
        internal static void Build(int players, Vector3 center, float water)
        {
            // Wipe clears the previous round's boats and slots and resets _live, so _live must be
            // set after it.
            Wipe();
            _live = true;
            // Marks boats as unlocked in the current server save when one exists; a failure here
            // does not stop the round.
            try { SaveManager.ServerSaveObject so = SaveManager.CurServerSave; if (so != null) so.UnlockedBoat = true; } catch { }
            // Only the host spawns; each spawn is sent over the network and then adopted by
            // BindLive. Mathf.Max keeps at least two boats, so 0 or 1 players still yields two.
            if (IsHost())
                SpawnAll(Mathf.Max(2, players), center, water);
            // Runs after SpawnAll so spawned boats are already listed with their slots, and
            // adopted boats land after them without one.
            BindLive();
        }

        /// <summary>
        /// Outside a round this does nothing. During a round each call re-adopts new boats, drops
        /// destroyed ones and re-unlocks every fight boat.
        /// </summary>
        internal static void Tick()
        {
            if (!IsRound)
                return;

            BindLive();
            UnlockAll();
            // During the countdown every Tick re-freezes and re-seats the boats, undoing any drift
            // since the last call.
            if (PvpSession.Phase == PvpPhase.Countdown)
            {
                Hold(true);
                SnapSlots();
            }
        }

        // Hold the round boats on their start poses through the countdown.
        internal static void Hold(bool freeze)
        {
            // Freezing snaps the boats to their slots before stopping the rigs. Unfreezing only
            // releases the rigs, so the boats stay where they are.
            _held = freeze;
            if (freeze)
                SnapSlots();
            for (int i = 0; i < _fight.Count; i++)
                FreezeRig(_fight[i], freeze);
        }

        /// <summary>
        /// Releases the countdown hold and re-enables driving on every fight boat; outside a round
        /// it does nothing.
        /// </summary>
        internal static void SeatPlayers()
        {
            if (!IsRound)
                return;
            Hold(false);
            UnlockAll();
        }

        // True when the player is near a round boat and higher than 0.9 below its StandOn
        // point (0.45 below the deck when it has one).
        internal static bool IsStandingOnBoat(Player player)
        {
            // Example: a boat whose root is at y=0 with no deck gives StandOn y=1.45 and a
            // threshold of 0.55, so a player at y=0.6 counts. Only boats within 5.5 m horizontally
            // are considered.
            if (!IsRound || player == null)
                return false;
            Boat near = NearPlayer(player);
            if (near == null)
                return false;
            Vector3 pos = Vector3.zero;
            // Prefers player.Transform over the component's own transform; an exception reports
            // the player as not on a boat.
            try { if (player.Transform != null) pos = player.Transform.position; else pos = player.transform.position; }
            catch { return false; }
            return pos.y > StandOn(near).y - 0.9f;
        }

        /// <summary>
        /// Every boat in _fight is removed, including ones adopted by BindLive that this code did
        /// not spawn. Then all round state is reset, with _wiping cleared last.
        /// </summary>
        internal static void Wipe()
        {
            // Host despawns the boats over the network; a client destroys them locally.
            _wiping = true;
            for (int i = 0; i < _fight.Count; i++)
            {
                Boat boat = _fight[i];
                if (boat == null)
                    continue;
                // If the network despawn throws, the boat is still destroyed locally.
                try { if (IsHost()) Server.Instance.Despawn(boat.gameObject); else UnityEngine.Object.Destroy(boat.gameObject); }
                catch { try { UnityEngine.Object.Destroy(boat.gameObject); } catch { } }
            }
            _fight.Clear();
            _slotPos.Clear();
            _slotRot.Clear();
            _redirect = null;
            _inputPlayer = null;
            _held = false;
            _live = false;
            _wiping = false;
        }

        private static void SpawnAll(int count, Vector3 center, float water)
        {
            // Without a prefab nothing spawns, and the round runs only with adopted boats.
            Boat prefab = FindPrefab();
            if (prefab == null)
            {
                Debug.LogWarning("[HowToFishPvp] No boat prefab for boat round.");
                return;
            }

            for (int i = 0; i < count; i++)
            {
                Vector3 pos;
                Quaternion rot;
                SlotPose(i, count, center, water, out pos, out rot);
                Boat boat = SpawnOne(prefab, pos, rot, i);
                // A failed spawn adds neither boat nor slot, which keeps the three lists aligned;
                // that start pose stays empty.
                if (boat == null)
                    continue;

                _fight.Add(boat);
                _slotPos.Add(pos);
                _slotRot.Add(rot);
                UnlockOne(boat);
            }
        }

        // Side by side for two boats, a two-wide grid for more.
        private static void SlotPose(int i, int count, Vector3 center, float water,
            out Vector3 pos, out Quaternion rot)
        {
            // Slots are 8.5 m apart. Example with count 2: i=0 gets x=-4.25 and i=1 gets x=4.25,
            // both at z=0.
            float side = 8.5f;
            float x;
            float z;
            if (count <= 2)
            {
                x = ((count <= 1) ? 0f : (i == 0 ? -0.5f : 0.5f)) * side;
                z = 0f;
            }
            else
            {
                int col = i % 2;
                int row = i / 2;
                // Example with count 5: i=0..3 fill (±4.25, -4.25) and (±4.25, 4.25), and i=4 (col
                // 0, row 2) gets (-4.25, 12.75). Rows extend along +z, so the grid is centered
                // only up to four boats.
                x = (col - 0.5f) * side;
                z = (row - 0.5f) * side;
            }

            pos = new Vector3(center.x + x, water, center.z + z);
            // Every slot faces world +z; the height is the water level passed to Build.
            rot = Quaternion.LookRotation(Vector3.forward);
        }

        // Instantiate the boat, move it into the island's scene and spawn it
        // over the network when running as server.
        private static Boat SpawnOne(Boat prefab, Vector3 pos, Quaternion rot, int index)
        {
            // A failed or null Instantiate returns null, which SpawnAll skips.
            Boat clone = null;
            try { clone = UnityEngine.Object.Instantiate(prefab, pos, rot); }
            catch { return null; }
            if (clone == null)
                return null;

            // The index suffix makes names unique, and the "PvpFight" prefix is what Keep matches.
            clone.gameObject.name = "PvpFightBoat" + index;
            clone.gameObject.SetActive(true);
            // Places the clone in the island's scene rather than the scene active at Instantiate.
            try { if (Island.CurIsland != null) SceneManager.MoveGameObjectToScene(clone.gameObject, Island.CurIsland.gameObject.scene); } catch { }
            try
            {
                // A failed network spawn is only logged; the clone is still posed, armed and
                // returned for local use.
                if (Server.Instance != null && Server.Instance.IsServerInitialized)
                    Server.Instance.Spawn(clone.gameObject, null, default(Scene));
            }
            catch (Exception e) { Debug.LogWarning("[HowToFishPvp] Boat spawn failed: " + e.Message); }

            // Posing after the spawn call sets the rigs and interpolation caches to the slot.
            SnapPose(clone, pos, rot);
            ArmWalk(clone);
            return clone;
        }

        // Adopt every active boat away from the dock and re-arm all fight boats.
        private static void BindLive()
        {
            try
            {
                // Only active objects are returned. An exception abandons adoption, but the null
                // cleanup and re-arming below still run.
                Boat[] boats = UnityEngine.Object.FindObjectsOfType<Boat>();
                if (boats == null)
                    return;
                for (int i = 0; i < boats.Length; i++)
                {
                    Boat fresh = boats[i];
                    if (fresh == null || IsFight(fresh))
                        continue;
                    if (!fresh.gameObject.activeInHierarchy)
                        continue;
                    if (NearDock(fresh))
                        continue;
                    _fight.Add(fresh);
                }
            }
            catch { }

            // Destroyed boats compare equal to null in Unity, so this drops boats that were
            // despawned elsewhere, each with its slot so the later boats keep theirs.
            for (int i = _fight.Count - 1; i >= 0; i--)
            {
                if (_fight[i] != null)
                    continue;
                _fight.RemoveAt(i);
                if (i < _slotPos.Count) { _slotPos.RemoveAt(i); _slotRot.RemoveAt(i); }
            }
            // Runs on every BindLive call; AddDeck and MarkDeck reuse an existing deck and marker,
            // so repeated calls do not stack objects.
            for (int i = 0; i < _fight.Count; i++)
            {
                Boat boat = _fight[i];
                UnlockOne(boat);
                ArmWalk(boat);
                MarkDeck(boat);
            }
        }

        // Give the boat one "PvpBoatSpawn" marker on its deck and register it
        // as an arena spawn point.
        private static void MarkDeck(Boat boat)
        {
            if (boat == null)
                return;

            // Only direct children are checked for the marker, matching where it is parented
            // below, so each boat is registered with PvpArena once.
            Transform visual = boat.VisualBoat != null ? boat.VisualBoat : boat.transform;
            for (int i = 0; i < visual.childCount; i++)
                if (visual.GetChild(i).name == "PvpBoatSpawn")
                    return;

            Vector3 p = StandOn(boat);
            GameObject mark = new GameObject("PvpBoatSpawn");
            // Parented without keeping world pose and then placed at the stand point, so
            // afterwards the marker moves with the visual root.
            mark.transform.SetParent(visual, false);
            mark.transform.position = p;
            PvpArena.AddSpawn(mark.transform);
        }

        // Where a rider's feet go: 0.45 above the added deck, or 1.45 above the
        // boat root when there is no deck.
        private static Vector3 StandOn(Boat boat)
        {
            try
            {
                // Transform.Find with a plain name searches direct children only, the same root
                // AddDeck parents the deck to. With the deck at +1.02, feet end up at +1.47 above
                // that root.
                Transform deck = (boat.VisualBoat != null ? boat.VisualBoat : boat.transform).Find("PvpBoatDeck");
                if (deck != null)
                    return deck.position + Vector3.up * 0.45f;
            }
            catch { }
            Vector3 root = boat.transform.position;
            return new Vector3(root.x, root.y + 1.45f, root.z);
        }

        private static void UnlockAll()
        {
            for (int i = 0; i < _fight.Count; i++)
                UnlockOne(_fight[i]);
        }

        /// <summary>
        /// Each step has its own catch, so a failing UnlockBoat still lets the interactable,
        /// including an inactive one, be enabled.
        /// </summary>
        private static void UnlockOne(Boat boat)
        {
            if (boat == null)
                return;
            try { boat.UnlockBoat(); } catch { }
            try
            {
                BoatInteractable bi = boat.GetComponentInChildren<BoatInteractable>(true);
                if (bi != null)
                    bi.ToggleIsInteractable(true);
            }
            catch { }
        }

        // Re-seat every round boat on its start pose.
        private static void SnapSlots()
        {
            // Boats beyond the slot count (adopted ones) are left where they are; a missing
            // rotation falls back to identity.
            int n = Mathf.Min(_fight.Count, _slotPos.Count);
            for (int i = 0; i < n; i++)
                if (_fight[i] != null)
                    SnapPose(_fight[i], _slotPos[i], i < _slotRot.Count ? _slotRot[i] : Quaternion.identity);
        }

        // Put root, both rigs, VisualBoat and _dynamicObjectColsHolder on one
        // pose with no velocity, and reset every lerp cache along with it.
        private static void SnapPose(Boat boat, Vector3 pos, Quaternion rot)
        {
            if (boat == null)
                return;
            // Root, rigs, visual and collider holder are each set on their own instead of relying
            // on parenting, so parts outside the root hierarchy move too.
            try { boat.transform.position = pos; boat.transform.rotation = rot; }
            catch { }
            MoveRb(boat.HiddenPhysicsRig, pos, rot);
            MoveRb(boat.VisualPhysicsRig, pos, rot);
            try
            {
                if (boat.VisualBoat != null)
                {
                    boat.VisualBoat.position = pos;
                    boat.VisualBoat.rotation = rot;
                }
            }
            catch { }
            try
            {
                Transform cols = AccessTools.Field(typeof(Boat), "_dynamicObjectColsHolder").GetValue(boat) as Transform;
                if (cols != null)
                {
                    cols.gameObject.SetActive(true);
                    cols.position = pos;
                    cols.rotation = rot;
                }
            }
            catch { }
            // The field is read as a Rigidbody; any other type gives null, which MoveRb ignores.
            try { MoveRb(AccessTools.Field(typeof(Boat), "_itemColsHolder").GetValue(boat) as Rigidbody, pos, rot); } catch { }

            // Reset the interpolation buffers so the next update starts from this pose.
            SetBoatField(boat, "_curLerpedPos", pos);
            SetBoatField(boat, "_lastPos", pos);
            SetBoatField(boat, "_lastFramePos", pos);
            SetBoatField(boat, "_serverPos", pos);
            SetBoatField(boat, "_curLerpedRot", rot);
            SetBoatField(boat, "_lastRot", rot);
            SetBoatField(boat, "_lastFrameRot", rot);
            // The server rotation is stored as Euler angles. A type mismatch on any of these
            // fields makes SetValue throw, and SetBoatField then leaves that field unchanged.
            SetBoatField(boat, "_serverRot", rot.eulerAngles);
        }

        /// <summary>
        /// Activates the object, clears linear and angular velocity, and sets both the body's pose
        /// and its Transform so they agree at once.
        /// </summary>
        private static void MoveRb(Rigidbody rb, Vector3 pos, Quaternion rot)
        {
            if (rb == null)
                return;
            try
            {
                rb.gameObject.SetActive(true);
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                rb.position = pos;
                rb.rotation = rot;
                rb.transform.position = pos;
                rb.transform.rotation = rot;
            }
            catch { }
        }

        /// <summary>
        /// Looks the field up by name on each call; a missing field or a wrong value type leaves
        /// the boat unchanged.
        /// </summary>
        private static void SetBoatField(Boat boat, string name, object value)
        {
            try
            {
                FieldInfo field = AccessTools.Field(typeof(Boat), name);
                if (field != null)
                    field.SetValue(boat, value);
            }
            catch { }
        }

        // Make the boat walkable: add the deck, enable its dynamic colliders
        // and register all its colliders with BoatManager.
        private static void ArmWalk(Boat boat)
        {
            if (boat == null)
                return;
            // Adds or realigns the deck before colliders are collected, so the deck's box is
            // included in the registration.
            AddDeck(boat);
            try
            {
                Transform holder = AccessTools.Field(typeof(Boat), "_dynamicObjectColsHolder").GetValue(boat) as Transform;
                if (holder != null)
                {
                    holder.gameObject.SetActive(true);
                    Collider[] cols = holder.GetComponentsInChildren<Collider>(true);
                    if (cols != null)
                        for (int i = 0; i < cols.Length; i++)
                            if (cols[i] != null)
                                cols[i].enabled = true;
                }
            }
            catch { }
            try
            {
                Collider[] all = CollectCols(boat);
                // During a round, or for a fight boat, this call goes through KeepFightCols, which
                // only adds colliders not yet mapped, so repeated arming is harmless.
                if (all.Length != 0)
                    BoatManager.SetBoat(all, boat);
            }
            catch { }
        }

        // A thin solid box just above the boat root to stand on.
        private static void AddDeck(Boat boat)
        {
            Transform root = null;
            try { root = boat.VisualBoat; } catch { }
            if (root == null)
                root = boat.transform;

            // The deck is found by name among direct children of the visual root (or the boat
            // root), the same place StandOn looks.
            Transform deck = root.Find("PvpBoatDeck");
            if (deck != null)
            {
                deck.gameObject.SetActive(true);
                deck.position = new Vector3(root.position.x, root.position.y + 1.02f, root.position.z);
                deck.rotation = root.rotation;
                BoxCollider box = deck.GetComponent<BoxCollider>();
                if (box != null)
                {
                    box.enabled = true;
                    box.isTrigger = false;
                    // A reused deck gets this fixed 3.6 by 1.8 size, not the bounds-based size a
                    // new deck gets.
                    box.size = new Vector3(3.6f, 0.12f, 1.8f);
                    box.center = Vector3.zero;
                }
                return;
            }

            Bounds bounds;
            // Bounds are measured before the deck exists, so its own box is never included; only
            // the bounds' size is used, not its center.
            if (!DeckBounds(boat, out bounds))
                bounds = new Bounds(root.position + Vector3.up * 0.9f, new Vector3(5.6f, 0.7f, 2.4f));

            GameObject go = new GameObject("PvpBoatDeck");
            // The deck goes on the boat layer, or layer 0 when none is found.
            go.layer = Mathf.Max(0, BoatLayerIndex());
            go.transform.SetParent(root, true);
            float y = root.position.y + 1.02f;
            go.transform.position = new Vector3(root.position.x, y, root.position.z);
            go.transform.rotation = root.rotation;
            BoxCollider col = go.AddComponent<BoxCollider>();
            // Example: bounds 8 m wide give min(8, 6.2)*0.7 = 4.34. The fallback bounds 5.6 by 2.4
            // give 3.92 by 1.68, and anything narrower than about 4.6 m is raised to the 3.2
            // floor.
            col.size = new Vector3(
                Mathf.Max(3.2f, Mathf.Min(bounds.size.x, 6.2f) * 0.7f),
                0.12f,
                Mathf.Max(1.5f, Mathf.Min(bounds.size.z, 3.2f) * 0.7f));
            col.center = Vector3.zero;
            col.isTrigger = false;
            col.enabled = true;
        }

        // Bounds of the enabled renderers, or else of the solid colliders.
        private static bool DeckBounds(Boat boat, out Bounds bounds)
        {
            bounds = default(Bounds);
            bool found = false;
            Transform root = null;
            try { root = boat.VisualBoat; } catch { }
            if (root == null)
                root = boat.transform;

            // Inactive renderers are skipped by the search and disabled ones by the check. The
            // bounds are world-space, so a rotated boat measures larger along the world axes.
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>();
            if (renderers != null)
            {
                for (int i = 0; i < renderers.Length; i++)
                {
                    if (renderers[i] == null || !renderers[i].enabled)
                        continue;
                    if (!found)
                    {
                        bounds = renderers[i].bounds;
                        found = true;
                    }
                    else
                        bounds.Encapsulate(renderers[i].bounds);
                }
            }
            if (found)
                return true;

            // Used only when no renderer counted; trigger colliders are left out so they do not
            // widen the deck.
            Collider[] cols = root.GetComponentsInChildren<Collider>();
            if (cols == null)
                return false;
            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] == null || cols[i].isTrigger)
                    continue;
                if (!found)
                {
                    bounds = cols[i].bounds;
                    found = true;
                }
                else
                    bounds.Encapsulate(cols[i].bounds);
            }
            return found;
        }

        private static Collider[] CollectCols(Boat boat)
        {
            // The visual root or rig may sit under the boat root, so the same collider can be
            // found twice; AddCols keeps one copy of each.
            List<Collider> list = new List<Collider>();
            AddCols(list, boat.gameObject);
            try { if (boat.VisualBoat != null) AddCols(list, boat.VisualBoat.gameObject); } catch { }
            try { if (boat.HiddenPhysicsRig != null) AddCols(list, boat.HiddenPhysicsRig.gameObject); } catch { }
            return list.ToArray();
        }

        private static void AddCols(List<Collider> list, GameObject go)
        {
            if (go == null)
                return;
            Collider[] cols = go.GetComponentsInChildren<Collider>(true);
            if (cols == null)
                return;
            for (int i = 0; i < cols.Length; i++)
                if (cols[i] != null && !list.Contains(cols[i]))
                    list.Add(cols[i]);
        }

        private static int BoatLayerIndex()
        {
            try
            {
                // Returns the lowest set bit of the mask; for a mask of 512 the layer is 9. An
                // empty mask falls through to the name lookup, and a missing name gives 0.
                int mask = GameInfo.BoatLayer.value;
                for (int i = 0; i < 32; i++)
                    if ((mask & (1 << i)) != 0)
                        return i;
            }
            catch { }
            int layer = LayerMask.NameToLayer("Boat");
            if (layer < 0)
                return 0;
            return layer;
        }

        // Stop the hidden rig; on the server also make it kinematic while frozen.
        private static void FreezeRig(Boat boat, bool freeze)
        {
            if (boat == null)
                return;
            try
            {
                Rigidbody rb = boat.HiddenPhysicsRig;
                if (rb == null)
                    return;
                if (freeze)
                {
                    rb.linearVelocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                }
                // Only the side where the boat is server-initialized makes the rig kinematic;
                // elsewhere freezing only zeroes its velocity, and unfreezing never touches
                // velocity.
                if (boat.IsServerInitialized)
                    rb.isKinematic = freeze;
            }
            catch { }
        }

        private static Boat FindPrefab()
        {
            try
            {
                // Sources in order: the private prefab field on any scene SpawnManager, then any
                // loaded Boat outside a valid scene, then the BoatManager.Boat getter.
                SpawnManager[] managers = UnityEngine.Object.FindObjectsOfType<SpawnManager>();
                if (managers != null)
                {
                    FieldInfo boatPrefabField = AccessTools.Field(typeof(SpawnManager), "_boatPrefab");
                    for (int i = 0; i < managers.Length; i++)
                    {
                        if (managers[i] == null || boatPrefabField == null)
                            continue;
                        Boat prefab = boatPrefabField.GetValue(managers[i]) as Boat;
                        if (prefab != null)
                            return prefab;
                    }
                }
            }
            catch { }

            try
            {
                // Resources.FindObjectsOfTypeAll also returns assets, and a prefab asset's
                // GameObject has no valid scene.
                Boat[] all = Resources.FindObjectsOfTypeAll<Boat>();
                if (all != null)
                    for (int i = 0; i < all.Length; i++)
                        if (all[i] != null && !all[i].gameObject.scene.IsValid())
                            return all[i];
            }
            catch { }
            // This getter goes through PickBoat; Build has just emptied _fight, so unless
            // _redirect is set, the game's own value is returned.
            return BoatManager.Boat;
        }

        // Within 20m (flat) of the boat launch spot.
        private static bool NearDock(Boat boat)
        {
            if (boat == null)
                return false;
            try
            {
                // Only horizontal distance counts. Example: dock (100, 0, 50) and boat (112, 3,
                // 66) give 144+256 = 400, which is not under 400, so a boat exactly 20 m away is
                // not near.
                Vector3 dock = SpawnManager.BoatSpawnPos;
                Vector3 b = boat.transform.position;
                dock.y = 0f;
                b.y = 0f;
                // A dock at the origin is treated as unset, so no boat is near it and during a
                // round every boat is kept and adopted.
                if (dock.sqrMagnitude < 0.01f)
                    return false;
                return (b - dock).sqrMagnitude < 400f;
            }
            catch { return false; }
        }

        private static bool IsFight(Boat boat)
        {
            return boat != null && _fight.Contains(boat);
        }

        private static Boat DrivenBy(Player player)
        {
            if (player == null)
                return null;
            // Returns the first fight boat whose Driver is this player, or null.
            for (int i = 0; i < _fight.Count; i++)
            {
                Boat boat = _fight[i];
                if (boat == null)
                    continue;
                try { if (boat.Driver == player) return boat; } catch { }
            }
            return null;
        }

        private static Boat NearPlayer(Player player)
        {
            // The 5.5 m default is the reach used for hover, standing and interact fallbacks.
            return NearPlayer(player, 5.5f);
        }

        private static Boat NearPlayer(Player player, float radius)
        {
            if (player == null)
                return null;
            Vector3 p = Vector3.zero;
            try { if (player.Transform != null) p = player.Transform.position; else p = player.transform.position; }
            catch { return null; }

            Boat closest = null;
            // best starts at the squared radius (30.25 for 5.5), so only boats strictly closer
            // than it qualify; on a tie the earlier boat in _fight wins.
            float best = radius * radius;
            for (int i = 0; i < _fight.Count; i++)
            {
                Boat boat = _fight[i];
                if (boat == null)
                    continue;
                Vector3 pos = boat.transform.position;
                try { if (boat.VisualBoat != null) pos = boat.VisualBoat.position; } catch { }
                // Height is ignored by giving the boat the player's y; the visual root's position
                // is used when there is one.
                pos.y = p.y;
                float d = (pos - p).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    closest = boat;
                }
            }
            return closest;
        }

        private static Player PlayerFromConn(NetworkConnection conn)
        {
            // Matches the player whose Owner is this connection; no match or no player list gives
            // null.
            if (conn == null || PlayerManager.Players == null)
                return null;
            foreach (Player candidate in PlayerManager.Players)
            {
                if (candidate == null)
                    continue;
                try { if (candidate.Owner == conn) return candidate; } catch { }
            }
            return null;
        }

        /// <summary>
        /// True wherever the server side is running, including a host that is also a client.
        /// </summary>
        private static bool IsHost()
        {
            return Server.Instance != null && Server.Instance.IsServerInitialized;
        }

        // During a round BoatManager.Boat answers with the fight boat of the
        // player being handled (driven, or else nearby).
        [HarmonyPatch(typeof(BoatManager), "get_Boat")]
        [HarmonyPostfix]
        private static void PickBoat(ref Boat __result)
        {
            // _redirect wins even outside a round. Otherwise, during a round, a player's driven
            // boat is chosen over a nearby one, and with neither the game's own value stands.
            if (_redirect != null)
            {
                __result = _redirect;
                return;
            }
            if (!IsRound)
                return;
            // On the host, while a remote client's input or driver call is handled, _inputPlayer
            // is that client's player, so the boat resolves for the sender rather than the host.
            Player player = _inputPlayer != null ? _inputPlayer : Player.LocalPlayer;
            Boat boat = DrivenBy(player) ?? NearPlayer(player);
            if (boat != null)
                __result = boat;
        }

        // Add colliders to the map without clearing the other boats' entries.
        [HarmonyPatch(typeof(BoatManager), "SetBoat")]
        [HarmonyPrefix]
        private static bool KeepFightCols(Collider[] cols, Boat boat)
        {
            // The game's SetBoat runs when there is neither a round nor a fight boat, or when an
            // argument is null.
            if (!IsRound && !IsFight(boat))
                return true;
            if (cols == null || boat == null)
                return true;
            try
            {
                Dictionary<Collider, Boat> map = BoatManager.ColToBoat;
                // A collider already in the map keeps its first boat; only unmapped colliders are
                // added.
                for (int i = 0; i < cols.Length; i++)
                    if (cols[i] != null && !map.ContainsKey(cols[i]))
                        map.Add(cols[i], boat);
            }
            catch { }
            // Returning false makes Harmony skip the game's SetBoat.
            return false;
        }

        [HarmonyPatch(typeof(BoatManager), "RemoveBoat")]
        [HarmonyPrefix]
        private static bool SkipClearAll()
        {
            // Harmony skips the game's RemoveBoat when this returns false, which happens only
            // during a round outside Wipe.
            return _wiping || !IsRound;
        }

        [HarmonyPatch(typeof(BoatInteractable), "Hover")]
        [HarmonyPrefix]
        private static void HoverUseThis(BoatInteractable __instance)
        {
            // Only kept boats are unlocked and redirected, so BoatManager.Boat read inside Hover
            // returns this boat; HoverClear resets it afterwards.
            Boat boat = __instance != null ? __instance.GetComponentInParent<Boat>() : null;
            if (boat == null || !Keep(boat))
                return;
            try { boat.UnlockBoat(); } catch { }
            _redirect = boat;
        }

        [HarmonyPatch(typeof(BoatInteractable), "Hover")]
        [HarmonyPostfix]
        private static void HoverClear()
        {
            _redirect = null;
        }

        // While queued, interacting with a boat makes the player drive that
        // fight boat; outside a round the interaction is blocked.
        [HarmonyPatch(typeof(BoatInteractable), "Interact")]
        [HarmonyPrefix]
        private static bool DriveThis(BoatInteractable __instance, Player player)
        {
            // When not queued the game's Interact runs. When queued but outside a round, or with
            // no boat found, it is blocked.
            if (!PvpSession.Queued)
                return true;
            if (!IsRound)
                return false;
            Boat boat = __instance != null ? __instance.GetComponentInParent<Boat>() : null;
            if (boat == null)
                boat = NearPlayer(player);
            if (boat == null)
                return false;
            try { boat.UnlockBoat(); } catch { }
            try { __instance.ToggleIsInteractable(true); } catch { }
            // The redirect makes the driver calls below see this boat through BoatManager.Boat; it
            // is cleared before the game's Interact is skipped.
            _redirect = boat;
            try { Boat.ToggleWantToDrive(true); } catch { }
            try { if (Server.Instance != null) Server.Instance.SetDriver(player); } catch { }
            try { boat.TrySetDriver(player); } catch { }
            _redirect = null;
            return false;
        }

        [HarmonyPatch(typeof(Server), "SendBoatInput")]
        [HarmonyPrefix]
        private static void LocalInputStart()
        {
            // Pins the local player for the duration of the send; LocalInputEnd clears it.
            if (IsRound)
                _inputPlayer = Player.LocalPlayer;
        }

        [HarmonyPatch(typeof(Server), "SendBoatInput")]
        [HarmonyPostfix]
        private static void LocalInputEnd()
        {
            _inputPlayer = null;
        }

        [HarmonyPatch(typeof(Server), "RpcReader___SendBoatInput___1949707525")]
        [HarmonyPrefix]
        private static void NoteInputConn(NetworkConnection __2)
        {
            // __2 is Harmony's by-position parameter, the third argument of the reader, taken as
            // the sending connection.
            if (IsRound)
                _inputPlayer = PlayerFromConn(__2);
        }

        [HarmonyPatch(typeof(Server), "RpcReader___SendBoatInput___1949707525")]
        [HarmonyPostfix]
        private static void ClearInputConn()
        {
            _inputPlayer = null;
        }

        [HarmonyPatch(typeof(Server), "RpcReader___SetDriver___3849956746")]
        [HarmonyPrefix]
        private static void NoteDriverConn(NetworkConnection __2)
        {
            // The driver request is likewise resolved for the connection that sent it.
            if (IsRound)
                _inputPlayer = PlayerFromConn(__2);
        }

        [HarmonyPatch(typeof(Server), "RpcReader___SetDriver___3849956746")]
        [HarmonyPostfix]
        private static void ClearDriverConn()
        {
            _inputPlayer = null;
        }
    }
}
