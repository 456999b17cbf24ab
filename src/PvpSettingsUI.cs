/*
 * Adds host-only Rounds and Round Length arrow rows to the PauseManager's server settings screen
 * by cloning a vanilla arrow row. Update polls every 0.35 s; each pass finds the panel, checks the
 * host, builds the clones once per panel, hides the vanilla Difficulty, Session Type and Friendly
 * Fire rows and writes the current values. Arrow clicks step PvpSession.RoundCount and
 * RoundSeconds through fixed lists. When PVP is not queued, the panel is closed or the player is
 * not host, hidden rows are restored and the clones hidden. The panel hierarchy is logged once
 * automatically and again on F7.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HowToFishPvp
{
    // Rounds and Round Length rows, cloned from a vanilla arrow row. Showing them hides the vanilla rows.
    internal sealed class PvpSettingsUI : MonoBehaviour
    {
        /// <summary>
        /// The panel the current clones belong to; a different panel triggers a rebuild.
        /// </summary>
        private Transform _panel;
        private GameObject _roundsRow;
        private GameObject _lengthRow;
        private TMP_Text _roundsValue;
        private TMP_Text _lengthValue;
        private float _nextLook;
        /// <summary>
        /// Set once a dump has been written, which stops both the automatic dump and the waiting
        /// log.
        /// </summary>
        private bool _dumped;
        private int _probes;
        /// <summary>
        /// The vanilla rows this class turned off, so RestoreVanilla can turn exactly those back
        /// on.
        /// </summary>
        private readonly List<GameObject> _hiddenVanilla = new List<GameObject>();

        /// <summary>
        /// Values the arrows cycle through, wrapping at both ends; IndexOf falls back to 20 rounds
        /// and 90 seconds when the current value is not listed.
        /// </summary>
        private static readonly int[] RoundChoices = { 5, 10, 15, 20, 25, 30, 40, 50, 60, 70, 80, 90, 100 };
        private static readonly float[] LengthChoices = { 45f, 60f, 90f, 120f, 150f };

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.F7))
            {
                // Clearing the flag lets F7 dump again even after the automatic dump has run.
                _dumped = false;
                DumpPanel("F7");
            }

            // Unscaled time keeps the 0.35 s polling going even when timeScale is zero.
            if (Time.unscaledTime < _nextLook) return;
            _nextLook = Time.unscaledTime + 0.35f;

            if (!PvpSession.Queued)
            {
                RestoreVanilla();
                HideRows();
                return;
            }

            Transform panel = FindServerSettingsPanel();
            if (panel == null || !panel.gameObject.activeInHierarchy)
            {
                RestoreVanilla();
                HideRows();
                // Logs at most four times: _probes counts 0 to 3 before the check fails, and it is
                // not incremented at all once a dump has succeeded.
                if (!_dumped && _probes++ < 4)
                    Debug.Log("[HowToFishPvp] Settings probe: waiting for Escape Server Settings");
                return;
            }

            if (!_dumped) DumpPanel("auto");

            if (!IsHost())
            {
                RestoreVanilla();
                HideRows();
                return;
            }

            // Order matters: the rows must exist before HideVanilla so it can skip them and their
            // ancestors, and RefreshValues needs the value texts they create.
            EnsureRows(panel);
            HideVanilla(panel);
            RefreshValues();
            ShowRows(true);
        }

        private void EnsureRows(Transform panel)
        {
            // Rows are rebuilt only when the panel object changed or the clones were destroyed.
            if (_panel == panel && _roundsRow != null) return;

            // ClearRows also restores hidden vanilla rows, so a rebuild starts from the unmodified
            // panel.
            ClearRows();
            _panel = panel;

            Transform template = FindArrowRow(panel);
            // _panel is already set, but with _roundsRow still null the next poll tries to find a
            // template again.
            if (template == null)
            {
                Debug.Log("[HowToFishPvp] Settings: no arrow row template on " + Path(panel));
                return;
            }

            _roundsRow = CloneArrowRow(template, panel, "PvpRoundsRow", "Rounds", out _roundsValue);
            _lengthRow = CloneArrowRow(template, panel, "PvpLengthRow", "Round Length", out _lengthValue);
            // Left arrows step -1 and right arrows +1 through the choice lists.
            Wire(_roundsRow, -1, 1, ChangeRounds);
            Wire(_lengthRow, -1, 1, ChangeLength);

            // The clones were instantiated under the panel; PlaceAfter moves them into the
            // template's own parent, rounds directly after the template and length directly after
            // rounds.
            PlaceAfter(template, _roundsRow.transform);
            PlaceAfter(_roundsRow.transform, _lengthRow.transform);

            RefreshValues();
            Debug.Log("[HowToFishPvp] Settings: added Rounds + Round Length under " + template.name);
        }

        private static GameObject CloneArrowRow(Transform template, Transform parent,
            string name, string title, out TMP_Text valueText)
        {
            valueText = null;
            GameObject go = UnityEngine.Object.Instantiate(template.gameObject, parent);
            go.name = name;
            go.SetActive(true);

            Button[] buttons = go.GetComponentsInChildren<Button>(true);
            // Instantiate copies the template's click listeners along with its layout, so every
            // button gets a fresh, empty click event before Wire adds new ones.
            for (int i = 0; i < buttons.Length; i++) buttons[i].onClick = new Button.ButtonClickedEvent();

            TMP_Text[] texts = go.GetComponentsInChildren<TMP_Text>(true);
            TMP_Text titleText = null;
            // The title is the first text whose label or object name matches a known vanilla row
            // title and that sits directly under the row or is named like a text or title object;
            // if none matches, the first text is used.
            for (int i = 0; i < texts.Length; i++)
            {
                TMP_Text t = texts[i];
                if (t == null) continue;
                string tx = (t.text ?? "").Trim().ToLowerInvariant();
                if (titleText != null) continue;
                if ((tx == "difficulty" || tx == "session type" || tx == "friendly fire" ||
                    t.name.IndexOf("Title", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    t.name.IndexOf("DifficultyText", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (t.name.IndexOf("MultiplayerModeText", StringComparison.OrdinalIgnoreCase) >= 0 &&
                     t.name.IndexOf("Holder", StringComparison.OrdinalIgnoreCase) < 0)) &&
                    (t.transform.parent == go.transform || t.name.EndsWith("Text") || t.name.Contains("Title")))
                {
                    titleText = t;
                }
            }
            if (titleText == null && texts.Length > 0) titleText = texts[0];
            if (titleText != null) titleText.text = title;

            // Of the remaining texts, the first becomes the value display and the others are
            // hidden, so the clone shows one title and one value.
            TMP_Text value = null;
            for (int i = 0; i < texts.Length; i++)
            {
                TMP_Text t = texts[i];
                if (t == null || t == titleText) continue;
                if (value == null)
                {
                    value = t;
                    t.gameObject.SetActive(true);
                }
                else
                {
                    t.gameObject.SetActive(false);
                }
            }
            valueText = value;
            return go;
        }

        private static void Wire(GameObject row, int prevDir, int nextDir, Action<int> onStep)
        {
            if (row == null) return;
            Button[] buttons = row.GetComponentsInChildren<Button>(true);
            Button left = null, right = null;
            for (int i = 0; i < buttons.Length; i++)
            {
                // Buttons are sorted by name: prev or left steps with prevDir, next or right with
                // nextDir; rows without such names fall back to the first and second buttons in
                // hierarchy order.
                string n = buttons[i].gameObject.name.ToLowerInvariant();
                if (n.IndexOf("prev") >= 0 || n.IndexOf("left") >= 0) left = buttons[i];
                else if (n.IndexOf("next") >= 0 || n.IndexOf("right") >= 0) right = buttons[i];
            }
            if (left == null && buttons.Length >= 1) left = buttons[0];
            if (right == null && buttons.Length >= 2) right = buttons[1];
            if (left != null) left.onClick.AddListener(() => onStep(prevDir));
            if (right != null) right.onClick.AddListener(() => onStep(nextDir));
        }

        private void ChangeRounds(int dir)
        {
            // Changes are refused while a match runs, so the limits cannot shift mid-match.
            if (PvpSession.MatchRunning) return;

            int at = IndexOf(RoundChoices, PvpSession.RoundCount);
            // Adding the length before the modulo keeps the index non-negative: from 5 (index 0) a
            // -1 step gives (0 - 1 + 13) % 13 = 12, which is 100; from 100 a +1 step wraps to 5.
            // An unlisted value such as 17 maps to index 3, so +1 gives 25.
            at = (at + dir + RoundChoices.Length) % RoundChoices.Length;
            PvpSession.RoundCount = RoundChoices[at];
            RefreshValues();
            Debug.Log("[HowToFishPvp] Rounds set to " + PvpSession.RoundCount);
        }

        private void ChangeLength(int dir)
        {
            if (PvpSession.MatchRunning) return;

            // IndexOf matches within 0.1 s; an unlisted length counts as 90 s (index 2), so -1
            // from it gives 60 s, and +1 from 150 s wraps to 45 s.
            int at = IndexOf(LengthChoices, PvpSession.RoundSeconds);
            at = (at + dir + LengthChoices.Length) % LengthChoices.Length;
            PvpSession.RoundSeconds = LengthChoices[at];
            RefreshValues();
            Debug.Log("[HowToFishPvp] Round length set to " + PvpSession.RoundSeconds);
        }

        private void RefreshValues()
        {
            if (_roundsValue != null)
                _roundsValue.text = PvpSession.RoundCount.ToString();
            if (_lengthValue != null)
                _lengthValue.text = Mathf.RoundToInt(PvpSession.RoundSeconds) + "s";
        }

        private void ShowRows(bool on)
        {
            // SetActive is called only on a real change, since this runs on every poll.
            if (_roundsRow != null && _roundsRow.activeSelf != on) _roundsRow.SetActive(on);
            if (_lengthRow != null && _lengthRow.activeSelf != on) _lengthRow.SetActive(on);
        }

        private void HideRows() { ShowRows(false); }

        private void HideVanilla(Transform panel)
        {
            // Runs only while nothing is hidden yet, so after one successful pass it does nothing
            // until RestoreVanilla empties the list; if no row qualifies, it rescans on the next
            // poll.
            if (panel == null || _hiddenVanilla.Count > 0) return;

            TMP_Text[] texts = panel.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; texts != null && i < texts.Length; i++)
            {
                TMP_Text t = texts[i];
                if (t == null || t.text == null) continue;
                string tx = t.text.Trim().ToLowerInvariant();
                if (tx != "friendly fire" && tx != "session type" && tx != "difficulty") continue;
                // Each matching label is climbed to its row; the clones, containers holding them,
                // containers of several rows and rows already off are left alone, and a row is
                // recorded only once.
                Transform row = FindRowRoot(t.transform, panel);
                if (row == null) continue;
                if (row.gameObject == _roundsRow) continue;
                if (row.gameObject == _lengthRow) continue;
                if (OwnsPvpRow(row)) continue;
                if (HoldsSeveralRows(row)) continue;
                if (!row.gameObject.activeSelf) continue;
                if (_hiddenVanilla.Contains(row.gameObject)) continue;
                row.gameObject.SetActive(false);
                _hiddenVanilla.Add(row.gameObject);
            }
        }

        private bool OwnsPvpRow(Transform row)
        {
            if (row == null) return false;
            if (_roundsRow != null && _roundsRow.transform.IsChildOf(row)) return true;
            if (_lengthRow != null && _lengthRow.transform.IsChildOf(row)) return true;
            return false;
        }

        private void RestoreVanilla()
        {
            for (int i = 0; i < _hiddenVanilla.Count; i++)
                if (_hiddenVanilla[i] != null) _hiddenVanilla[i].SetActive(true);
            _hiddenVanilla.Clear();
        }

        private static Transform FindRowRoot(Transform from, Transform panel)
        {
            Transform t = from;
            int guard = 0;
            // First pass: the nearest object, from the label itself upward for at most six steps
            // and stopping before the panel, whose name contains "row".
            while (t != null && t != panel && guard++ < 6)
            {
                if (t.gameObject.name.ToLowerInvariant().IndexOf("row") >= 0) return t;
                t = t.parent;
            }
            // Second pass, starting at the parent: the first ancestor with at least two children,
            // one of which holds a Button or is named toggle, button or arrow, and which does not
            // itself group several rows.
            t = from.parent;
            guard = 0;
            while (t != null && t != panel && guard++ < 6)
            {
                bool hasCtl = false;
                for (int i = 0; i < t.childCount; i++)
                {
                    Transform c = t.GetChild(i);
                    if (c.GetComponent<Button>() != null || c.GetComponentInChildren<Button>(true) != null)
                    {
                        hasCtl = true;
                        break;
                    }
                    string n = c.gameObject.name.ToLowerInvariant();
                    if (n.IndexOf("toggle") >= 0 || n.IndexOf("button") >= 0 || n.IndexOf("arrow") >= 0)
                    {
                        hasCtl = true;
                        break;
                    }
                }
                if (hasCtl && t.childCount >= 2 && !HoldsSeveralRows(t)) return t;
                t = t.parent;
            }
            // If neither pass finds a row, the label's direct parent is used.
            return from.parent;
        }

        // True if t holds two or more child rows (not a row itself).
        private static bool HoldsSeveralRows(Transform t)
        {
            int rows = 0;
            for (int i = 0; i < t.childCount; i++)
            {
                string n = t.GetChild(i).gameObject.name.ToLowerInvariant();
                if (n.IndexOf("row") >= 0) rows++;
            }
            return rows >= 2;
        }

        private void ClearRows()
        {
            RestoreVanilla();
            // Destroy takes effect at the end of the frame; the fields are nulled now so
            // EnsureRows rebuilds on its next call.
            if (_roundsRow != null) Destroy(_roundsRow);
            if (_lengthRow != null) Destroy(_lengthRow);
            _roundsRow = null;
            _lengthRow = null;
            _roundsValue = null;
            _lengthValue = null;
            _panel = null;
        }

        private static void PlaceAfter(Transform after, Transform row)
        {
            if (after == null || row == null || after.parent == null) return;
            // worldPositionStays false keeps the clone's local layout values instead of converting
            // its world position.
            row.SetParent(after.parent, false);
            row.SetSiblingIndex(after.GetSiblingIndex() + 1);
            RectTransform r = row as RectTransform;
            RectTransform a = after as RectTransform;
            if (r != null && a != null)
            {
                r.anchorMin = a.anchorMin;
                r.anchorMax = a.anchorMax;
                r.pivot = a.pivot;
                r.sizeDelta = a.sizeDelta;
                // Without a VerticalLayoutGroup to stack the rows, the clone is placed one row
                // height plus 8 units below: a row at y -40 with height 50 puts the clone at y
                // -98.
                if (after.parent.GetComponent<VerticalLayoutGroup>() == null)
                    r.anchoredPosition = a.anchoredPosition + new Vector2(0f, -a.sizeDelta.y - 8f);
            }
        }

        private static Transform FindServerSettingsPanel()
        {
            try
            {
                PauseManager pm = FindObjectOfType<PauseManager>();
                if (pm != null)
                {
                    // The private screen field may hold a GameObject or a component, so both casts
                    // are tried; either is used only when active.
                    FieldInfo fi = AccessTools.Field(typeof(PauseManager), "_serverSettingsScreen");
                    if (fi != null)
                    {
                        GameObject go = fi.GetValue(pm) as GameObject;
                        if (go != null && go.activeInHierarchy) return go.transform;
                        Component c = fi.GetValue(pm) as Component;
                        if (c != null && c.gameObject.activeInHierarchy) return c.transform;
                    }
                }
            }
            catch { }

            try
            {
                // Fallback: the first active label reading friendly fire or server settings; up to
                // five ancestors are checked for an arrow row, else its grandparent is taken.
                TMP_Text[] texts = FindObjectsOfType<TMP_Text>(true);
                for (int i = 0; texts != null && i < texts.Length; i++)
                {
                    TMP_Text t = texts[i];
                    if (t == null || !t.gameObject.activeInHierarchy || t.text == null) continue;
                    string tx = t.text.Trim().ToLowerInvariant();
                    if (tx != "friendly fire" && tx != "server settings") continue;
                    Transform root = t.transform;
                    for (int up = 0; up < 5 && root.parent != null; up++)
                    {
                        root = root.parent;
                        if (FindArrowRow(root) != null) return root;
                    }
                    return t.transform.parent != null ? t.transform.parent.parent : t.transform.parent;
                }
            }
            catch { }
            return null;
        }

        private static Transform FindArrowRow(Transform root)
        {
            if (root == null) return null;
            // An arrow row is the parent of an active button named prev or next, provided that
            // parent holds a text; otherwise direct children with the vanilla row names are tried.
            Button[] buttons = root.GetComponentsInChildren<Button>(true);
            for (int i = 0; i < buttons.Length; i++)
            {
                Button b = buttons[i];
                if (b == null || !b.gameObject.activeInHierarchy) continue;
                string n = b.gameObject.name.ToLowerInvariant();
                if (n.IndexOf("prev") < 0 && n.IndexOf("next") < 0) continue;
                Transform row = b.transform.parent;
                if (row != null && row.GetComponentInChildren<TMP_Text>(true) != null) return row;
            }

            Transform diff = root.Find("DifficultyRow");
            if (diff != null) return diff;
            Transform mode = root.Find("MultiplayerModeRow");
            if (mode != null) return mode;
            return null;
        }

        private void DumpPanel(string why)
        {
            Transform panel = FindServerSettingsPanel();
            // Without a panel, the first label with a known settings text is climbed up to four
            // levels as a guessed root.
            if (panel == null)
            {
                Transform anchor = null;
                try
                {
                    TMP_Text[] texts = FindObjectsOfType<TMP_Text>(true);
                    for (int i = 0; texts != null && i < texts.Length; i++)
                    {
                        if (texts[i] == null || texts[i].text == null) continue;
                        string tx = texts[i].text.Trim().ToLowerInvariant();
                        if (tx == "difficulty" || tx == "session type" || tx == "friendly fire" ||
                            tx == "server settings")
                        {
                            anchor = texts[i].transform;
                            break;
                        }
                    }
                }
                catch { }
                if (anchor == null)
                {
                    Debug.Log("[HowToFishPvp] Settings dump (" + why + "): panel not found");
                    return;
                }
                panel = anchor;
                int guard = 0;
                while (guard++ < 4 && panel.parent != null) panel = panel.parent;
            }

            List<string> lines = new List<string>();
            lines.Add("panel=" + Path(panel));
            Walk(panel, 0, lines);
            // Set only after a panel or anchor was found, so a failed lookup leaves the automatic
            // dump armed.
            _dumped = true;

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            int acc = 0;
            // At most 200 lines, logged in blocks of 40: 95 lines give messages of 40, 40 and 15
            // lines.
            for (int i = 0; i < lines.Count && i < 200; i++)
            {
                sb.Append(lines[i]).Append('\n');
                if (++acc >= 40)
                {
                    Debug.Log("[HowToFishPvp] Settings dump (" + why + ")\n" + sb);
                    sb.Length = 0;
                    acc = 0;
                }
            }
            if (sb.Length > 0)
                Debug.Log("[HowToFishPvp] Settings dump (" + why + ")\n" + sb);
        }

        private static void Walk(Transform t, int depth, List<string> lines)
        {
            // Depth-first, indented two spaces per level, stopping below depth 6 or once 200 lines
            // exist.
            if (t == null || lines.Count >= 200 || depth > 6) return;
            lines.Add(new string(' ', depth * 2) + Describe(t));
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), depth + 1, lines);
        }

        private static string Describe(Transform t)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(t.gameObject.name);
            if (!t.gameObject.activeSelf) sb.Append("(off)");
            sb.Append(" {");
            // Transform and RectTransform are skipped because the name and rect values already
            // describe them.
            Component[] comps = t.GetComponents<Component>();
            for (int i = 0; i < comps.Length; i++)
            {
                if (comps[i] == null || comps[i] is Transform) continue;
                sb.Append(comps[i].GetType().Name).Append(' ');
            }
            sb.Append('}');
            RectTransform r = t as RectTransform;
            if (r != null)
            {
                sb.Append(" pos=").Append(r.anchoredPosition.ToString("F0"));
                sb.Append(" size=").Append(r.sizeDelta.ToString("F0"));
            }
            try
            {
                TMP_Text tx = t.GetComponent<TMP_Text>();
                if (tx != null && !string.IsNullOrEmpty(tx.text))
                {
                    string s = tx.text.Replace('\n', ' ');
                    // Text is flattened to one line and cut to 28 characters.
                    if (s.Length > 28) s = s.Substring(0, 28);
                    sb.Append(" \"").Append(s).Append('"');
                }
            }
            catch { }
            return sb.ToString();
        }

        private static string Path(Transform t)
        {
            if (t == null) return "?";
            string s = t.gameObject.name;
            Transform p = t.parent;
            int guard = 0;
            // At most eight ancestors are prefixed, so very deep objects show a truncated path.
            while (p != null && guard++ < 8)
            {
                s = p.gameObject.name + "/" + s;
                p = p.parent;
            }
            return s;
        }

        private static bool IsHost()
        {
            // If the server lookup throws, the player is treated as host and the rows are shown.
            try { return Server.Instance != null && Server.Instance.IsServerInitialized; }
            catch { return true; }
        }

        private static int IndexOf(int[] arr, int v)
        {
            for (int i = 0; i < arr.Length; i++) if (arr[i] == v) return i;
            return 3;
        }

        private static int IndexOf(float[] arr, float v)
        {
            for (int i = 0; i < arr.Length; i++) if (Mathf.Abs(arr[i] - v) < 0.1f) return i;
            return 2;
        }
    }
}
