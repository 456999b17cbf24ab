// What a player would see, printed: `show` for the state of the game and the HUD, `tree` for an
// object's hierarchy.
using System;
using System.Collections.Generic;
using System.Text;
using HowToFishPvp;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    internal static class Show
    {
        internal static void Print()
        {
            // Time.time and the frame count show how far the game has advanced between two shows.
            Console.WriteLine("time " + Time.time.ToString("0.00") + " frame " + Time.frameCount);
            Console.WriteLine("session: " + (PvpSession.Queued ? "queued" : "not queued") + ", match " + (PvpSession.MatchRunning ? "running" : "stopped")
                + ", phase " + PvpSession.Phase + ", round " + PvpSession.Round + "/" + PvpSession.RoundCount + ", length " + PvpSession.RoundSeconds + "s"
                + ", countdown " + PvpSession.CountdownDisplay + ", seed " + PvpSession.MapSeed + ", flood " + PvpSession.FloodState);
            Console.WriteLine("banners: \"" + PvpSession.Banner + "\" | \"" + PvpSession.SubBanner + "\" | \"" + PvpSession.CenterBanner.Replace("\n", " ") + "\"");
            var scores = new List<string>();
            foreach (var kv in PvpSession.Scores) scores.Add(kv.Key + " " + kv.Value);
            Console.WriteLine("scores: " + string.Join(", ", scores));
            // The HUD is looked up by the name of its root. GameObject.Find only sees active
            // objects, so a hidden HUD prints no hud line.
            GameObject hud = GameObject.Find("HowToFishPvpHud");
            if (hud != null)
            {
                var texts = new List<string>();
                // Only active text objects with non-empty text are listed. Newlines are flattened
                // so each part stays on the one line.
                foreach (TMP_Text t in hud.GetComponentsInChildren<TMP_Text>())
                    if (!string.IsNullOrEmpty(t.text)) texts.Add(t.text.Replace("\n", " "));
                Console.WriteLine("hud: " + string.Join(" | ", texts));
            }
            if (GUI.Drawn.Count > 0) Console.WriteLine("gui: " + string.Join(" | ", GUI.Drawn).Replace("\n", " "));
            int from = Math.Max(0, ChatManager.Feed.Count - 6);
            for (int i = from; i < ChatManager.Feed.Count; i++) Console.WriteLine("chat: " + ChatManager.Feed[i]);
            PrintSent();
            SaveManager.ServerSaveObject save = SaveManager.CurServerSave;
            if (save != null) Console.WriteLine("save: \"" + save.Name + "\" island " + save.SpawnedIsland + " max " + save.MaxIsland);
            if (Island.CurIsland != null) Console.WriteLine("island: " + Island.CurIsland.name + " (scene build index " + Island.CurIsland.gameObject.scene.buildIndex + ")");
            // Show.Find is used rather than GameObject.Find, so the water is found even when it is
            // inactive.
            GameObject sea = Find("MainWater");
            if (sea != null)
            {
                var tiles = new List<string>();
                foreach (Transform tile in sea.transform)
                    if (!tiles.Contains(tile.position.y.ToString("0.00"))) tiles.Add(tile.position.y.ToString("0.00"));
                Console.WriteLine("water: level " + WaterManager.WaterHeight.ToString("0.00") + ", main water at " + sea.transform.position.y.ToString("0.00") + ", tiles at " + string.Join(", ", tiles));
            }
            if (PvpSession.Phase == PvpPhase.Fighting) Console.WriteLine("fight: " + (Time.time - PvpSession.FightStartedAt).ToString("0.00") + " s");
            CSteamID lobby = SteamManager.CurrentLobbyID;
            // A lobby id of zero means there is no lobby, and then no lobby or member lines are
            // printed.
            if (lobby.m_SteamID != 0)
            {
                var data = new List<string>();
                foreach (var kv in SteamMatchmaking.AllLobbyData(lobby)) data.Add(kv.Key + "=" + kv.Value);
                Console.WriteLine("lobby: " + (SteamMatchmaking.IsPublic(lobby) ? "public" : "private") + ", " + SteamMatchmaking.GetNumLobbyMembers(lobby) + " members" + (data.Count > 0 ? ", " + string.Join(", ", data) : ""));
                PrintMemberData(lobby);
            }
            foreach (Player p in PlayerManager.Players)
            {
                if (p == null) continue;
                // A player without vitals is shown with 0 health and 0 food.
                string line = "player " + p.SteamName + " at " + p.transform.position + " hp " + (p.Vitals != null ? p.Vitals.Health : 0) + " food " + (p.Vitals != null ? p.Vitals.Fullness : 0);
                if (p.Dying != null && p.Dying.IsDead) line += " dead";
                if (p.Holding != null && p.Holding.HeldItem != null) line += " holding " + p.Holding.HeldItem.name + Looks(p.Holding.HeldItem);
                // Each of these helpers returns an empty string when there is nothing unusual, so
                // a normal player's line carries no extra text.
                line += Hidden(p) + Reach(p) + Feet(p);
                if (p == Player.LocalPlayer) line += " (you)";
                Console.WriteLine(line);
            }
            if (PlayerUI.DeathUIShown) Console.WriteLine("screen: you died");
            Player me = Player.LocalPlayer;
            // The death camera is reported only while its object is active in the hierarchy.
            if (me != null && me.DeathCam != null && me.DeathCam.Cam != null && me.DeathCam.Cam.gameObject.activeInHierarchy)
            {
                Transform cam = me.DeathCam.Cam.transform;
                Console.WriteLine("camera: death cam at " + cam.position + " looking " + cam.forward);
            }
            if (MainMenuManager.ShowingCutscene) Console.WriteLine("cinematic: crash playing");
            if (CanvasManager.BlackAlpha > 0f) Console.WriteLine("black screen: " + CanvasManager.BlackAlpha.ToString("0.00"));
            if (TutorialManager.Shown.Count > 0) Console.WriteLine("tips: " + string.Join(" | ", TutorialManager.Shown));
            TMP_Text tip = TipBox(me);
            if (tip != null) Console.WriteLine("tip box: " + tip.text);
            Boat boat = BoatManager.Boat;
            // Vector3 equality in Unity allows a tiny tolerance, so a boat that has not moved from
            // the spawn position reads as "spawned at". Any other position is reported as at the
            // dock.
            if (boat != null) Console.WriteLine("boat: " + (boat.transform.position == SpawnManager.BoatSpawnPos ? "spawned at " : "at the dock, ") + boat.transform.position + (boat.gameObject.activeInHierarchy ? "" : ", hidden"));
            // The rope root is printed as a rope. Every other root whose name starts with the
            // plug-in's prefix, except the HUD, is an arena, described by how many descendants are
            // named Pad and Spawn.
            foreach (GameObject root in Roots())
                if (root.name == "HowToFishPvpRope") PrintRope(root);
                else if (root.name.StartsWith("HowToFishPvp") && root.name != "HowToFishPvpHud")
                    Console.WriteLine("arena: " + root.name + " at " + root.transform.position + ", " + Count(root.transform, "Pad") + " pads, " + Count(root.transform, "Spawn") + " spawns");
            // Held items and dead bodies are left out. An item counts as falling only when it has
            // a non-kinematic body moving down faster than 0.01 m/s.
            foreach (Item item in UnityEngine.Object.FindObjectsOfType<Item>())
            {
                if (item.Holder != null || item is DeadPlayer) continue;
                Rigidbody rb = item.GetComponent<Rigidbody>();
                bool falling = rb != null && !rb.isKinematic && rb.linearVelocity.y < -0.01f;
                Console.WriteLine("item: " + item.name + " at " + item.transform.position + (falling ? ", falling " + (-rb.linearVelocity.y).ToString("0.00") + " m/s" : "") + Looks(item));
            }
            foreach (ExplosionManager.Blast b in ExplosionManager.Recent)
            {
                var hurt = new List<string>();
                // Each hurt entry pairs a player with a value that is printed after the player's
                // name.
                foreach (var kv in b.Hurt) hurt.Add(kv.Key.SteamName + " " + kv.Value);
                Console.WriteLine("explosion: at " + b.Point + " radius " + b.Radius.ToString("0.0") + " by " + (b.Attacker != null ? b.Attacker.SteamName : "nobody") + ", hurt " + (hurt.Count > 0 ? string.Join(", ", hurt) : "nobody"));
            }
        }

        /// <summary>The local player's tip box, while a tip shows in it.</summary>
        private static TMP_Text TipBox(Player me)
        {
            if (me == null) return null;
            foreach (TMP_Text t in me.GetComponentsInChildren<TMP_Text>())
            {
                // A tip counts as shown only when the text object is named TipText, its nearest
                // CanvasGroup is visible (alpha above zero) and it holds text.
                CanvasGroup group = t.GetComponentInParent<CanvasGroup>();
                if (t.name == "TipText" && group != null && group.alpha > 0f && !string.IsNullOrEmpty(t.text)) return t;
            }
            return null;
        }

        /// <summary>
        /// _sentShown is the index of the first sent line not yet printed. It persists between
        /// shows, so each line in OnlineChatManager.Sent is printed by one show only.
        /// </summary>
        private static int _sentShown;

        /// <summary>The chat lines this peer sent since the last show, each once with its count.</summary>
        private static void PrintSent()
        {
            var counts = new Dictionary<string, int>();
            var order = new List<string>();
            // Repeated lines are counted and printed once in order of first appearance. Sent lines
            // "a", "b", "a" print "sent: a (x2)" and then "sent: b".
            for (; _sentShown < OnlineChatManager.Sent.Count; _sentShown++)
            {
                string m = OnlineChatManager.Sent[_sentShown];
                if (!counts.ContainsKey(m)) order.Add(m);
                counts[m] = counts.TryGetValue(m, out int n) ? n + 1 : 1;
            }
            foreach (string m in order) Console.WriteLine("sent: " + m + (counts[m] > 1 ? " (x" + counts[m] + ")" : ""));
        }

        /// <summary>What each lobby member has written in its member data.</summary>
        private static void PrintMemberData(CSteamID lobby)
        {
            // The member count is read again on every pass, and each member's id comes from its
            // index.
            for (int i = 0; i < SteamMatchmaking.GetNumLobbyMembers(lobby); i++)
            {
                CSteamID m = SteamMatchmaking.GetLobbyMemberByIndex(lobby, i);
                var data = new List<string>();
                foreach (var kv in SteamMatchmaking.AllMemberData(lobby, m))
                    if (!string.IsNullOrEmpty(kv.Value)) data.Add(kv.Key + "=" + kv.Value);
                // Members whose entries are all empty print nothing.
                if (data.Count == 0) continue;
                string name = m.m_SteamID.ToString();
                foreach (Player p in PlayerManager.Players)
                    if (p != null && p.SteamID == m.m_SteamID) name = p.SteamName;
                Console.WriteLine("member " + name + ": " + string.Join(", ", data));
            }
        }

        /// <summary>The player's renderers switched off and a hidden name tag, as this peer sees them.</summary>
        private static string Hidden(Player p)
        {
            int off = 0, all = 0;
            // Inactive renderers are counted too. "off" counts only renderers whose enabled flag
            // is false.
            foreach (Renderer r in p.GetComponentsInChildren<Renderer>(true))
            {
                all++;
                if (!r.enabled) off++;
            }
            // The name tag is looked up under p.Other, and it counts as hidden when its own active
            // flag is off.
            Transform tag = p.Other != null ? p.Other.transform.Find("NameTag") : null;
            bool tagOff = tag != null && !tag.gameObject.activeSelf;
            if (off == 0 && !tagOff) return "";
            return ", hidden " + off + "/" + all + " renderers" + (tagOff ? " and name tag" : "");
        }

        /// <summary>Where the hands are when something holds them away from their rest.</summary>
        private static string Reach(Player p)
        {
            PlayerHands h = p.Hands;
            if (h == null || h.HandBoneRight == null || h.HandBoneLeft == null) return "";
            // The hands count as at rest when each hand bone lies within 0.01 units of its rest
            // local position (squared distance below 1E-4).
            if ((h.HandBoneRight.localPosition - PlayerHands.RestRight).sqrMagnitude < 1E-4f && (h.HandBoneLeft.localPosition - PlayerHands.RestLeft).sqrMagnitude < 1E-4f) return "";
            return ", hands at " + h.HandBoneRight.position + " " + h.HandBoneLeft.position;
        }

        /// <summary>Where the feet are when they hang well above the ground the player stands on.</summary>
        private static string Feet(Player p)
        {
            Transform right = p.Body != null ? p.Body.transform.Find("FootTargetR") : null;
            Transform left = p.Body != null ? p.Body.transform.Find("FootTargetL") : null;
            if (right == null || left == null) return "";
            // The feet count as dangling when either foot target is more than 0.3 units above the
            // player's origin. With the player at y 2, a foot at y 2.5 is printed and a foot at y
            // 2.2 is not.
            float y = p.transform.position.y + 0.3f;
            if (right.position.y < y && left.position.y < y) return "";
            return ", feet dangling at " + right.position + " " + left.position;
        }

        /// <summary>A rope strand: its two ends, its drawn points and its lowest point.</summary>
        private static void PrintRope(GameObject rope)
        {
            LineRenderer line = rope.GetComponent<LineRenderer>();
            // A rope with no line or no points prints nothing.
            if (line == null || line.positionCount == 0) return;
            float low = float.MaxValue;
            // The lowest point is the minimum y over all the drawn positions, not only the two
            // ends.
            for (int i = 0; i < line.positionCount; i++) low = Math.Min(low, line.GetPosition(i).y);
            Console.WriteLine("rope: " + line.GetPosition(0) + " to " + line.GetPosition(line.positionCount - 1) + ", " + line.positionCount + " points" + (line.enabled ? "" : " (hidden)") + ", lowest y " + low.ToString("0.00"));
        }

        /// <summary>How an item looks and what marks it: a skin other than the first, the sight
        /// on, the plug-in's marks, a creature's target.</summary>
        private static string Looks(Item item)
        {
            string s = "";
            // Skin index 0 is not reported, and an index outside the preset's list is ignored.
            if (item.SkinPreset != null && item.CurSkin > 0 && item.CurSkin < item.SkinPreset.Skins.Count) s += ", skin " + item.SkinPreset.Skins[item.CurSkin].Name;
            Sight sight = item.Weapon != null && item.Weapon.Attachments != null ? item.Weapon.Attachments.CurSight : null;
            if (sight != null) s += ", sight " + sight.name;
            foreach (Component c in item.GetComponents<Component>())
                if (c.GetType().Name.StartsWith("Pvp") && c.GetType().Name.EndsWith("Mark")) s += ", " + c.GetType().Name;
            if (item is Pufferfish fish) s += ", target " + (fish.Target != null ? fish.Target.SteamName : "none");
            return s;
        }

        /// <summary>
        /// FindObjectsOfType without true returns only active objects, so only active scene roots
        /// are yielded.
        /// </summary>
        private static IEnumerable<GameObject> Roots()
        {
            foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>())
                if (t.parent == null) yield return t.gameObject;
        }

        private static int Count(Transform root, string name)
        {
            int n = 0;
            // GetComponentsInChildren includes the root itself but skips inactive descendants.
            foreach (Transform t in root.GetComponentsInChildren<Transform>())
                if (t.name == name) n++;
            return n;
        }

        /// <summary>What an object and its children are made of, one line each: renderer (on/off,
        /// materials with colour and albedo, mesh and vertex colour, world size), collider (on/off,
        /// physics material) and body (kinematic, or its speed and fall).</summary>
        internal static void Look(string name)
        {
            GameObject go = Find(name);
            if (go == null)
            {
                Console.WriteLine("No object: " + name);
                return;
            }
            // The parent's path is stripped from every printed path, so lines begin at the
            // looked-at object's own name.
            string above = go.transform.parent != null ? Path(go.transform.parent) + "/" : "";
            // Inactive children are included here and flagged as inactive below.
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                var parts = new List<string>();
                Renderer r = t.GetComponent<Renderer>();
                if (r != null)
                {
                    var mats = new List<string>();
                    foreach (Material m in r.sharedMaterials)
                        mats.Add(m == null ? "none" : m.name + " " + m.color + (m.mainTexture != null ? " " + (m.mainTexture.name != "" ? m.mainTexture.name : "texture") : ""));
                    MeshFilter mf = t.GetComponent<MeshFilter>();
                    Mesh mesh = mf != null ? mf.sharedMesh : null;
                    // The vertex colour is taken from the first vertex only, and only when its
                    // alpha is above zero.
                    string verts = mesh != null && mesh.colors32.Length > 0 && mesh.colors32[0].a > 0 ? " verts " + (Color)mesh.colors32[0] : "";
                    parts.Add("renderer " + (r.enabled ? "on" : "off") + " [" + string.Join(", ", mats) + "]" + (mesh != null ? " mesh " + mesh.name + verts : "") + " size " + r.bounds.size);
                }
                Collider c = t.GetComponent<Collider>();
                if (c != null) parts.Add("collider " + (c.enabled ? "on" : "off") + (c.sharedMaterial != null ? " " + c.sharedMaterial.name : ""));
                Rigidbody rb = t.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    Vector3 v = rb.linearVelocity;
                    // Speed is horizontal only (x and z). Falling is reported separately once the
                    // body moves down faster than 0.01 m/s.
                    parts.Add(rb.isKinematic ? "body kinematic" : "body free, speed " + new Vector3(v.x, 0f, v.z).magnitude.ToString("0.00") + " m/s"
                        + (v.y < -0.01f ? ", falling " + (-v.y).ToString("0.00") + " m/s" : "") + ", yaw " + t.eulerAngles.y.ToString("0"));
                }
                // An object with nothing to report is skipped even when it is inactive. Otherwise
                // "inactive" is put first on its line.
                if (parts.Count > 0 && !t.gameObject.activeInHierarchy) parts.Insert(0, "inactive");
                // With the object at "Root/Boat", above is "Root/", so a child at "Root/Boat/Hull"
                // prints as "Boat/Hull".
                if (parts.Count > 0) Console.WriteLine(Path(t).Substring(above.Length) + ": " + string.Join("; ", parts));
            }
        }

        internal static void Tree(string name)
        {
            GameObject go = Find(name);
            if (go == null)
            {
                Console.WriteLine("No object: " + name);
                return;
            }
            var sb = new StringBuilder();
            // Only a scene root gets its scene's name printed above it.
            if (go.transform.parent == null) sb.Append("in scene ").Append(go.scene.name).Append('\n');
            Describe(go.transform, 0, sb);
            Console.Write(sb.ToString());
        }

        private static void Describe(Transform t, int depth, StringBuilder sb)
        {
            // Each level of depth indents the line by two more spaces.
            sb.Append(' ', depth * 2).Append(t.name);
            if (!t.gameObject.activeSelf) sb.Append(" [inactive]");
            var parts = new List<string>();
            foreach (Component c in t.GetComponents<Component>())
                if (!(c is Transform)) parts.Add(c.GetType().Name);
            if (parts.Count > 0) sb.Append(" (").Append(string.Join(", ", parts)).Append(')');
            TMP_Text text = t.GetComponent<TMP_Text>();
            if (text != null) sb.Append(" \"").Append(text.text).Append('"');
            Canvas canvas = t.GetComponent<Canvas>();
            if (canvas != null) sb.Append(" sorting order ").Append(canvas.sortingOrder);
            RawImage image = t.GetComponent<RawImage>();
            if (image != null && image.texture != null) sb.Append(" texture ").Append(image.texture.width).Append('x').Append(image.texture.height);
            sb.Append(" at ").Append(t.position);
            // UI objects also show their anchored position with two decimals.
            if (t is RectTransform rt) sb.Append(" anchored ").Append(rt.anchoredPosition.ToString("F2"));
            sb.Append('\n');
            // Enumerating a Transform yields all its direct children, inactive ones too, so the
            // tree is complete.
            foreach (Transform child in t) Describe(child, depth + 1, sb);
        }

        /// <summary>An object by name or by the end of its hierarchy path, inactive ones included.</summary>
        internal static GameObject Find(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            // The first object found that matches by exact name, by full path, or by a path ending
            // after a slash is returned. "Hud/Score" finds "Canvas/Hud/Score". When several
            // objects share a name, which one wins depends on the order FindObjectsOfType returns
            // them in.
            foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>(true))
            {
                string full = Path(t);
                if (t.name == path || full == path || full.EndsWith("/" + path)) return t.gameObject;
            }
            return null;
        }

        internal static string Path(Transform t)
        {
            string p = t.name;
            // The path is built upward from the object, each parent's name put in front with a
            // slash.
            for (Transform u = t.parent; u != null; u = u.parent) p = u.name + "/" + p;
            return p;
        }
    }
}
