// The host's commands: each is one act of a user or of the network, or a look at what a player
// would see. Typed input is checked: an unknown command or name is said plainly and the host goes on.
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    internal static class Commands
    {
        internal static void Execute(string line)
        {
            string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Length > w[0].Length ? line.Substring(w[0].Length).Trim() : "";
            try
            {
                switch (w[0])
                {
                    case "run": Run(w); break;
                    case "key": Key(w); break;
                    case "mouse": Mouse(w); break;
                    case "click": Click(rest); break;
                    case "type": TypeInto(w, rest); break;
                    case "show": Show.Print(); break;
                    case "tree": Show.Tree(rest); break;
                    default: Console.WriteLine("Unknown command: " + w[0]); break;
                }
            }
            catch (UsageException ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        private static void Run(string[] w)
        {
            float seconds = Number(w, 1, "run SECONDS");
            Engine.Run(seconds);
        }

        private static void Key(string[] w)
        {
            if (w.Length < 2 || !Enum.TryParse(w[1], true, out KeyCode key) || key == KeyCode.None)
                throw new UsageException("Usage: key F7|F8|F9|Escape");
            Input.PressKey(key);
            Engine.Frame();
        }

        private static void Mouse(string[] w)
        {
            if (w.Length < 3 || !int.TryParse(w[1], out int button) || button < 0 || button > 2 || (w[2] != "down" && w[2] != "up"))
                throw new UsageException("Usage: mouse 0|1 down|up");
            Input.SetMouseButton(button, w[2] == "down");
            Engine.Frame();
        }

        /// <summary>A click reaches a button that is shown and interactable, as the pointer would.</summary>
        private static void Click(string path)
        {
            GameObject go = Show.Find(path);
            Button b = go != null ? go.GetComponent<Button>() : null;
            if (b == null) throw new UsageException("No button: " + path);
            if (!b.isActiveAndEnabled || !b.interactable)
            {
                Console.WriteLine("The button " + b.name + " can't be clicked now.");
                return;
            }
            b.onClick.Invoke();
            Engine.Frame();
        }

        private static void TypeInto(string[] w, string rest)
        {
            if (w.Length < 2) throw new UsageException("Usage: type PATH TEXT");
            GameObject go = Show.Find(w[1]);
            TMP_InputField field = go != null ? go.GetComponent<TMP_InputField>() : null;
            if (field == null) throw new UsageException("No input field: " + w[1]);
            field.text = rest.Substring(w[1].Length).Trim();
            Engine.Frame();
        }

        internal static float Number(string[] w, int i, string usage)
        {
            if (w.Length <= i || !float.TryParse(w[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
                throw new UsageException("Usage: " + usage);
            return f;
        }
    }

    internal sealed class UsageException : Exception
    {
        internal UsageException(string message) : base(message) { }
    }
}
