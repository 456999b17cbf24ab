// The host's commands: each is one act of a user or of the network, or a look at what a player
// would see. Typed input is checked: an unknown command or name is said plainly and the host goes on.
using System;
using System.Collections.Generic;
using System.Globalization;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    internal static class Commands
    {
        internal static void Execute(string line)
        {
            // The line is split on spaces with empty entries dropped, so several spaces between
            // words count as one and w[0] is the command word.
            string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // rest is the text after the command word with its inner spacing kept, so chat and
            // written values can hold several spaces. For example, "chat hi  there" gives rest "hi
            // there".
            string rest = line.Length > w[0].Length ? line.Substring(w[0].Length).Trim() : "";
            try
            {
                // Command words are matched exactly and case-sensitively, so "Run" is reported as
                // an unknown command.
                switch (w[0])
                {
                    case "run": Run(w); break;
                    case "key": Key(w); break;
                    case "mouse": Mouse(w); break;
                    case "click": Click(rest); break;
                    case "type": TypeInto(w, rest); break;
                    case "join": Join(w); break;
                    case "joinlobby": JoinLobby(w); break;
                    case "lobby": LobbyData(w, rest); break;
                    case "member": MemberData(w, rest); break;
                    case "chat": ChatManager.ChatMessage(rest); Engine.Frame(); break;
                    case "hit": Hit(w); break;
                    case "interact": Interact(w); break;
                    case "pickup": PickUp(w); break;
                    case "drop": Drop(w); break;
                    case "aim": Aim(w); break;
                    case "shoot": Shoot(w); break;
                    case "swing": Swing(w); break;
                    case "move": Move(w); break;
                    case "show": Show.Print(); break;
                    case "tree": Show.Tree(rest); break;
                    case "look": Show.Look(rest); break;
                    default: Console.WriteLine("Unknown command: " + w[0]); break;
                }
            }
            catch (UsageException ex)
            {
                Console.WriteLine(ex.Message);
            }
            catch (Exception ex)
            {
                // Any other exception is a failure inside the game code. It goes to Unity's log
                // with its stack trace and is not rethrown, so one bad command never stops the
                // host.
                Debug.LogException(ex);
            }
        }

        private static void Run(string[] w)
        {
            // Number parses with the invariant culture, so "run 2.5" means two and a half seconds
            // whatever the machine's locale is.
            float seconds = Number(w, 1, "run SECONDS");
            Engine.Run(seconds);
        }

        private static void Key(string[] w)
        {
            // Enum.TryParse ignores case, so "key escape" works. It also accepts any KeyCode name,
            // not only the ones the usage lists. KeyCode.None is refused because it presses
            // nothing.
            if (w.Length < 2 || !Enum.TryParse(w[1], true, out KeyCode key) || key == KeyCode.None)
                throw new UsageException("Usage: key F7|F8|F9|Escape|R");
            Input.PressKey(key);
            Engine.Frame();
        }

        private static void Mouse(string[] w)
        {
            // The button must be 0, 1 or 2 and the state must be exactly "down" or "up". Anything
            // else prints the usage line.
            if (w.Length < 3 || !int.TryParse(w[1], out int button) || button < 0 || button > 2 || (w[2] != "down" && w[2] != "up"))
                throw new UsageException("Usage: mouse 0|1 down|up");
            Input.SetMouseButton(button, w[2] == "down");
            Engine.Frame();
        }

        /// <summary>A click reaches a button that is shown and interactable, as the pointer would.</summary>
        private static void Click(string path)
        {
            // Show.Find also finds inactive objects, so the button is found first and its state is
            // checked separately below.
            GameObject go = Show.Find(path);
            Button b = go != null ? go.GetComponent<Button>() : null;
            if (b == null) throw new UsageException("No button: " + path);
            // A hidden, disabled or non-interactable button is reported and left alone, and no
            // frame is stepped, the same as a pointer that cannot reach it.
            if (!b.isActiveAndEnabled || !b.interactable)
            {
                Console.WriteLine("The button " + b.name + " can't be clicked now.");
                return;
            }
            // Invoke calls the button's listeners directly, without any pointer event.
            b.onClick.Invoke();
            Engine.Frame();
        }

        private static void TypeInto(string[] w, string rest)
        {
            if (w.Length < 2) throw new UsageException("Usage: type PATH TEXT");
            GameObject go = Show.Find(w[1]);
            TMP_InputField field = go != null ? go.GetComponent<TMP_InputField>() : null;
            if (field == null) throw new UsageException("No input field: " + w[1]);
            // rest begins with the path, so cutting off w[1].Length characters leaves only the
            // text. For example, "type Form/Name Bob  Ray" gives rest "Form/Name Bob  Ray" and the
            // field text "Bob  Ray". The text is assigned directly, not typed key by key.
            field.text = rest.Substring(w[1].Length).Trim();
            Engine.Frame();
        }

        /// <summary>A remote player joins this host.</summary>
        private static void Join(string[] w)
        {
            // Index 2 must exist, so a name at w[1] is also guaranteed. A Steam id of zero is
            // refused.
            ulong steam = SteamId(w, 2, "join NAME STEAMID");
            // Remote players can only be joined to a host whose server has started.
            if (Server.Instance == null || !Server.Instance.IsServerInitialized)
                throw new UsageException("No server is running here: create one first.");
            Server.Instance.Join(w[1], steam);
            Engine.Frame();
        }

        /// <summary>This machine joins a remote host's lobby as a client.</summary>
        private static void JoinLobby(string[] w)
        {
            ulong steam = SteamId(w, 2, "joinlobby HOSTNAME STEAMID");
            // A machine that already has a local player cannot join another lobby.
            if (Player.LocalPlayer != null) throw new UsageException("Already in a game.");
            Server.Instance.JoinLobby(w[1], steam);
            Engine.Frame();
        }

        /// <summary>Lobby data as the lobby's owner writes it.</summary>
        private static void LobbyData(string[] w, string rest)
        {
            if (w.Length < 2) throw new UsageException("Usage: lobby KEY VALUE");
            // A lobby id of zero means this machine is in no lobby.
            if (SteamManager.CurrentLobbyID.m_SteamID == 0) throw new UsageException("Not in a lobby.");
            // The value is everything after the key, with its inner spaces kept.
            SteamMatchmaking.WriteLobbyData(SteamManager.CurrentLobbyID, w[1], rest.Substring(w[1].Length).Trim());
            Engine.Frame();
        }

        /// <summary>Member data as that member's client writes it.</summary>
        private static void MemberData(string[] w, string rest)
        {
            // Here the Steam id is the first argument, so index 1 is parsed and index 2 holds the
            // key.
            ulong steam = SteamId(w, 1, "member STEAMID KEY VALUE");
            if (w.Length < 3) throw new UsageException("Usage: member STEAMID KEY VALUE");
            var member = new CSteamID(steam);
            // A null result for the key is taken to mean the id is not a member of the current
            // lobby.
            if (SteamMatchmaking.GetLobbyMemberData(SteamManager.CurrentLobbyID, member, w[2]) == null)
                throw new UsageException("No lobby member " + steam);
            // The key is searched for only after the id's length, so a key whose text also appears
            // inside the id is not matched there. For "member 7656 k v 1", rest is "7656 k v 1",
            // the key "k" is found at 5, and the value is "v 1".
            string value = rest.Substring(rest.IndexOf(w[2], w[1].Length) + w[2].Length).Trim();
            SteamMatchmaking.WriteMemberData(SteamManager.CurrentLobbyID, member, w[2], value);
            Engine.Frame();
        }

        /// <summary>An attack lands: it goes through the server's hit, as a weapon's would.</summary>
        private static void Hit(string[] w)
        {
            Player attacker = PlayerNamed(w, 1, "hit ATTACKER TARGET DAMAGE");
            Player target = PlayerNamed(w, 2, "hit ATTACKER TARGET DAMAGE");
            // The cast truncates toward zero, so a damage of 12.7 becomes 12.
            int damage = (int)Number(w, 3, "hit ATTACKER TARGET DAMAGE");
            // The hit lands one unit above the target's origin. The direction passed is the
            // normalized vector from the attacker's origin to that point.
            Vector3 at = target.transform.position + Vector3.up;
            Server.Instance.HitPlayer(target, damage, (at - attacker.transform.position).normalized, at, 0, attacker);
            Engine.Frame();
        }

        /// <summary>A player looks at an object and uses it.</summary>
        private static void Interact(string[] w)
        {
            Player p = PlayerNamed(w, 1, "interact PLAYER OBJECT");
            GameObject go = w.Length > 2 ? Show.Find(w[2]) : null;
            Interactable it = go != null ? go.GetComponent<Interactable>() : null;
            if (it == null) throw new UsageException("Nothing to use: " + (w.Length > 2 ? w[2] : "(none)"));
            // A boat wheel is hovered by the player before Interact is called on it. Other
            // interactables are only interacted with.
            if (it is BoatInteractable wheel) wheel.Hover(p);
            it.Interact(p);
            Engine.Frame();
        }

        /// <summary>The player takes the nearest item lying in the world into their hands.</summary>
        private static void PickUp(string[] w)
        {
            Player p = PlayerNamed(w, 1, "pickup PLAYER");
            Item nearest = null;
            float best = float.MaxValue;
            // Only loose items count. Held items and creatures are skipped, and squared distances
            // are compared, which gives the same nearest item as true distances.
            foreach (Item item in UnityEngine.Object.FindObjectsOfType<Item>())
            {
                if (item.Holder != null || item is Creature) continue;
                float d = (item.transform.position - p.transform.position).sqrMagnitude;
                if (d < best) { best = d; nearest = item; }
            }
            if (nearest == null) throw new UsageException("Nothing lies near " + p.SteamName + " to pick up.");
            p.Inventory.PickUp(nearest);
            Engine.Frame();
        }

        private static void Drop(string[] w)
        {
            Player p = PlayerNamed(w, 1, "drop PLAYER");
            // DropHeld returning false is reported as having nothing in hand.
            if (!p.Inventory.DropHeld()) throw new UsageException(p.SteamName + " holds nothing to drop.");
            Engine.Frame();
        }

        private static void Aim(string[] w)
        {
            Player p = PlayerNamed(w, 1, "aim PLAYER X Y Z");
            var at = new Vector3(Number(w, 2, "aim PLAYER X Y Z"), Number(w, 3, "aim PLAYER X Y Z"), Number(w, 4, "aim PLAYER X Y Z"));
            // LookAt turns the player's camera transform so it faces the given world point.
            p.CamObject.LookAt(at);
            Engine.Frame();
        }

        private static void Shoot(string[] w)
        {
            Player p = PlayerNamed(w, 1, "shoot PLAYER");
            Weapon gun = Held(p) != null ? Held(p).Weapon : null;
            if (gun == null) throw new UsageException(p.SteamName + " holds no gun.");
            gun.Shoot();
            Engine.Frame();
        }

        private static void Swing(string[] w)
        {
            Player p = PlayerNamed(w, 1, "swing PLAYER");
            Item held = Held(p);
            // A carried dead body uses its primary input. Any other held item needs a melee
            // component to swing.
            if (held is DeadPlayer body) body.PrimaryInput();
            else if (held != null && held.Melee != null) held.Melee.StartAttacking();
            else throw new UsageException(p.SteamName + " holds nothing to swing.");
            Engine.Frame();
        }

        /// <summary>Holds a walk direction (x strafe, z forward) until the next move; 0 0 stops.</summary>
        private static void Move(string[] w)
        {
            Player p = PlayerNamed(w, 1, "move PLAYER X Z");
            p.Movement.MoveInput = new Vector2(Number(w, 2, "move PLAYER X Z"), Number(w, 3, "move PLAYER X Z"));
            Engine.Frame();
        }

        private static Item Held(Player p)
        {
            return p.Holding != null ? p.Holding.HeldItem : null;
        }

        /// <summary>
        /// Names are compared ignoring case, null entries are skipped, and the first match in
        /// PlayerManager.Players wins.
        /// </summary>
        internal static Player PlayerNamed(string[] w, int i, string usage)
        {
            if (w.Length <= i) throw new UsageException("Usage: " + usage);
            foreach (Player p in PlayerManager.Players)
                if (p != null && string.Equals(p.SteamName, w[i], StringComparison.OrdinalIgnoreCase)) return p;
            throw new UsageException("No player: " + w[i]);
        }

        private static ulong SteamId(string[] w, int i, string usage)
        {
            // A missing, unparsable or zero id all give the same usage message.
            if (w.Length <= i || !ulong.TryParse(w[i], out ulong id) || id == 0) throw new UsageException("Usage: " + usage);
            return id;
        }

        internal static float Number(string[] w, int i, string usage)
        {
            // NumberStyles.Float with the invariant culture accepts signs, a decimal point and
            // exponents such as "1e2". It rejects comma decimals.
            if (w.Length <= i || !float.TryParse(w[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
                throw new UsageException("Usage: " + usage);
            return f;
        }
    }

    /// <summary>
    /// This exception separates mistakes in typed input from real failures, so Execute can print
    /// the first kind plainly and log the second.
    /// </summary>
    internal sealed class UsageException : Exception
    {
        internal UsageException(string message) : base(message) { }
    }
}
