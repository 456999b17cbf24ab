// What a player would see, printed: `show` for the state of the game and the HUD, `tree` for an
// object's hierarchy.
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    internal static class Show
    {
        internal static void Print()
        {
            Console.WriteLine("time " + Time.time.ToString("0.00") + " frame " + Time.frameCount);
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
            Describe(go.transform, 0, sb);
            Console.Write(sb.ToString());
        }

        private static void Describe(Transform t, int depth, StringBuilder sb)
        {
            sb.Append(' ', depth * 2).Append(t.name);
            if (!t.gameObject.activeSelf) sb.Append(" [inactive]");
            var parts = new List<string>();
            foreach (Component c in t.GetComponents<Component>())
                if (!(c is Transform)) parts.Add(c.GetType().Name);
            if (parts.Count > 0) sb.Append(" (").Append(string.Join(", ", parts)).Append(')');
            TMP_Text text = t.GetComponent<TMP_Text>();
            if (text != null) sb.Append(" \"").Append(text.text).Append('"');
            sb.Append(" at ").Append(t.position).Append('\n');
            foreach (Transform child in t) Describe(child, depth + 1, sb);
        }

        /// <summary>An object by name or by the end of its hierarchy path; live objects first.</summary>
        internal static GameObject Find(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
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
            for (Transform u = t.parent; u != null; u = u.parent) p = u.name + "/" + p;
            return p;
        }
    }
}
