/*
 * Draws the PVP overlay each frame from PvpSession state: a lobby title and host-or-guest status
 * line while queued, a horizontal scoreboard with Steam avatars during and after a match, and a
 * centre countdown or banner with a drop shadow. LateUpdate drives all of it: it ticks PvpSync,
 * builds the canvas lazily through EnsureHud once a font can be found, switches between lobby
 * labels and scoreboard, then refreshes scores and the countdown. Score rows are pooled in _rows
 * and reused by rank, so rows are only ever added and surplus ones are hidden. OnGUI draws a plain
 * IMGUI version whenever the canvas is absent or inactive. SteamAvatars turns Steam avatar handles
 * into cached Unity textures.
 */
using System.Collections.Generic;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;

namespace HowToFishPvp
{
    // PVP lobby / match UI driven by PvpSession plus local
    // player names and Steam profile pictures.
    public class PvpHud : MonoBehaviour
    {
        /// <summary>
        /// Stays null until EnsureHud finds a font and builds the overlay; it doubles as the built
        /// flag, so the other UI fields are only set once it is.
        /// </summary>
        private Canvas _canvas;
        private RectTransform _board;
        private TMPro.TMP_FontAsset _font;
        private TMPro.TextMeshProUGUI _lobbyTitle;
        private TMPro.TextMeshProUGUI _lobbySub;
        private TMPro.TextMeshProUGUI _countText;
        private TMPro.TextMeshProUGUI _countShadow;
        /// <summary>
        /// Rows indexed by rank; the pool grows to the largest player count seen and entries are
        /// reused on every refresh.
        /// </summary>
        private readonly List<ScoreRow> _rows = new List<ScoreRow>();
        /// <summary>
        /// Starts at a value that differs from 0, positive counts and the banner's -2, so the first
        /// of those registers as a change and triggers the pop.
        /// </summary>
        private int _lastCount = -99;
        /// <summary>
        /// Pop scale for the countdown text: set above 1 on each change and eased back to 1 every
        /// frame.
        /// </summary>
        private float _countScale = 1f;

        /// <summary>
        /// UI handles for one scoreboard slot; Key records whose score it showed on the last
        /// refresh.
        /// </summary>
        private sealed class ScoreRow
        {
            public string Key;
            public GameObject Root;
            public RawImage Avatar;
            public TMPro.TextMeshProUGUI Name;
            public TMPro.TextMeshProUGUI Score;
        }

        /// <summary>
        /// Per-refresh snapshot of one player's standing; SteamId 0 means no avatar is looked up.
        /// </summary>
        private struct ScoreEntry
        {
            public string Key;
            public string Name;
            public int Score;
            public ulong SteamId;
        }

        private void LateUpdate()
        {
            // Ticked before any early return, so syncing continues even while the HUD is hidden.
            PvpSync.Tick();
            // Visible while queued, during a match and on the match-over screen; otherwise an
            // existing canvas is deactivated, not destroyed.
            bool show = PvpSession.Queued || PvpSession.MatchRunning || PvpSession.Phase == PvpPhase.MatchOver;
            if (!show)
            {
                if (_canvas != null ) { _canvas.gameObject.SetActive(false); }
                return;
            }

            EnsureHud();
            // EnsureHud leaves _canvas null when no font exists yet; returning here retries the
            // build next frame.
            if (_canvas == null ) { return; }
            _canvas.gameObject.SetActive(true);

            // After a match ends Phase is MatchOver, so the board stays up even if Queued is still
            // true.
            bool inLobby = PvpSession.Queued && !PvpSession.MatchRunning
                           && PvpSession.Phase != PvpPhase.MatchOver;
            if (_lobbyTitle != null ) { _lobbyTitle.gameObject.SetActive(inLobby); if (inLobby) { _lobbyTitle.text = "PVP MODE"; } }
            if (_lobbySub != null )
            {
                _lobbySub.gameObject.SetActive(inLobby);
                if (inLobby)
                {
                    // Host indicator based on the actual server state.
                    bool host = Server.Instance != null && Server.Instance.IsServerInitialized;
                    _lobbySub.text = host
                        ? "Waiting for players... host press F8 to start"
                        : "Waiting for host to start";
                }
            }
            // Lobby labels and scoreboard are shown exclusively of each other.
            if (_board != null ) { _board.gameObject.SetActive(!inLobby); }

            // Scores refresh only outside the lobby, while the countdown updates in both states.
            if (!inLobby) { RefreshScores(); }
            UpdateCountdown();
        }

        /// <summary>
        /// Registers live players, builds the sorted list, grows the pool to fit, then binds each
        /// row in rank order and hides rows past the end of the list.
        /// </summary>
        private void RefreshScores()
        {
            TrackPlayers();
            List<ScoreEntry> order = OrderedScores();

            // New rows are parented to _board, which exists here because LateUpdate returns before
            // this while _canvas is null.
            while (_rows.Count < order.Count) { _rows.Add(MakeRow(_board, _font)); }
            for (int i = 0; i < _rows.Count; i++)
            {
                if (i >= order.Count)
                {
                    _rows[i].Root.SetActive(false);
                    continue;
                }
                ScoreEntry e = order[i];
                ScoreRow row = _rows[i];
                row.Root.SetActive(true);
                row.Key = e.Key;
                row.Name.text = e.Name;
                row.Score.text = e.Score.ToString();
                // Called every refresh but SteamAvatars returns cached textures; a null result
                // leaves the slot as a faint 15% alpha placeholder.
                Texture2D tex = SteamAvatars.Get(e.SteamId);
                if (row.Avatar != null)
                {
                    row.Avatar.texture = tex;
                    row.Avatar.color = (tex != null ) ? Color.white : new Color(1f, 1f, 1f, 0.15f);
                }
            }
        }

        /// <summary>
        /// Passes each current player to PvpSession.EnsurePlayer before OrderedScores reads the
        /// session's Scores.
        /// </summary>
        private static void TrackPlayers()
        {
            if (PlayerManager.Players == null ) { return; }
            foreach (Player p in PlayerManager.Players) { PvpSession.EnsurePlayer(p); }
        }

        /// <summary>Build the score list live from all of PlayerManager.Players so it never goes
        /// stale.</summary>
        private static List<ScoreEntry> OrderedScores()
        {
            // Players with no entry in Scores show 0, and the session key stands in for an empty
            // SteamName.
            List<ScoreEntry> list = new List<ScoreEntry>();
            if (PlayerManager.Players != null )
            {
                foreach (Player p in PlayerManager.Players)
                {
                    if (p == null ) { continue; }
                    string key = PvpSession.Key(p);
                    int score;
                    if (!PvpSession.Scores.TryGetValue(key, out score)) { score = 0; }
                    list.Add(new ScoreEntry
                    {
                        Key = key,
                        Name = (string.IsNullOrEmpty(p.SteamName)) ? key : p.SteamName,
                        Score = score,
                        SteamId = p.SteamID,
                    });
                }
            }
            // Only when no live players are found does it list every session score, naming each
            // from PvpSession.Names or the raw key, with SteamId 0 so no avatar is fetched.
            if (list.Count == 0)
            {
                // Fallback before local Player is instantiated.
                foreach (KeyValuePair<string, int> pair in PvpSession.Scores)
                {
                    string name;
                    if (!PvpSession.Names.TryGetValue(pair.Key, out name)) { name = pair.Key; }
                    list.Add(new ScoreEntry { Key = pair.Key, Name = name, Score = pair.Value, SteamId = 0 });
                }
            }
            // Highest score first, ties broken by ordinal name so order holds steady across
            // frames; e.g. Bob 5, Amy 5, Cat 7 sorts to Cat, Amy, Bob.
            list.Sort(delegate(ScoreEntry a, ScoreEntry b)
            {
                int cmp = b.Score.CompareTo(a.Score);
                return (cmp != 0) ? cmp : string.CompareOrdinal(a.Name, b.Name);
            });
            return list;
        }

        /// <summary>
        /// A non-empty CenterBanner wins over the countdown; otherwise positive values show the
        /// number, 0 shows GO and negative values leave the text blank.
        /// </summary>
        private void UpdateCountdown()
        {
            if (_countText == null ) { return; }
            int display = PvpSession.CountdownDisplay;
            string text = "";
            float size = 180f;
            if (!string.IsNullOrEmpty(PvpSession.CenterBanner))
            {
                text = PvpSession.CenterBanner;
                // Banners containing WINNER in any case get 86pt, other banners 52pt, countdown
                // digits stay at 180pt.
                size = (PvpSession.CenterBanner.IndexOf("WINNER", System.StringComparison.OrdinalIgnoreCase) >= 0) ? 86f : 52f;
                // Forcing -2 makes the change check below pop the text once when a banner appears,
                // but plays no sound since sound needs display of 0 or more.
                display = -2;
            }
            else if (display > 0) { text = display.ToString(); }
            else if (display == 0) { text = "GO"; }

            if (_countText != null )
            {
                _countText.fontSize = size;
                // Banners may wrap inside the 1400x320 box; countdown text stays on one line.
                _countText.textWrappingMode = string.IsNullOrEmpty(PvpSession.CenterBanner) ? TMPro.TextWrappingModes.NoWrap : TMPro.TextWrappingModes.Normal;
                _countText.rectTransform.sizeDelta = new Vector2(1400f, 320f);
            }
            if (_countShadow != null )
            {
                _countShadow.fontSize = size;
                _countShadow.textWrappingMode = string.IsNullOrEmpty(PvpSession.CenterBanner) ? TMPro.TextWrappingModes.NoWrap : TMPro.TextWrappingModes.Normal;
                _countShadow.rectTransform.sizeDelta = new Vector2(1400f, 320f);
            }

            if (_countShadow != null ) { _countShadow.text = text; }
            _countText.text = text;
            // Fires once per value change: e.g. 3 to 2 sets scale 1.35 and plays the digit sound,
            // reaching 0 sets 1.55 and plays the GO sound.
            if (display != _lastCount)
            {
                _lastCount = display;
                _countScale = (display == 0) ? 1.55f : 1.35f;
                if (display >= 0 ) { PlayCountSound(display == 0); }
            }
            // Eases toward 1; at 60 fps each frame closes about 13% of the remaining gap (8 ×
            // 1/60).
            _countScale = Mathf.Lerp(_countScale, 1f, Time.deltaTime * 8f);
            _countText.rectTransform.localScale = Vector3.one * _countScale;
            if (_countShadow != null ) { _countShadow.rectTransform.localScale = Vector3.one * _countScale; }
        }

        private void EnsureHud()
        {
            // Builds the overlay once; without a font nothing is built, so labels are never
            // created with no font and LateUpdate simply tries again.
            if (_canvas != null ) { return; }
            _font = FindFont();
            if (_font == null ) { return; }

            GameObject go = new GameObject("HowToFishPvpHud");
            // Keeps the canvas across scene loads, so the null check above builds it once rather
            // than per scene.
            DontDestroyOnLoad(go);
            _canvas = go.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 4000;
            CanvasScaler scaler = go.AddComponent<CanvasScaler>();
            // Scales against 1920x1080, weighing width and height equally, so the fixed sizes
            // below keep their proportions at other resolutions.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            _lobbyTitle = MakeLobbyLabel(go.transform, _font, "LobbyTitle", -22f, 34f);
            _lobbySub = MakeLobbyLabel(go.transform, _font, "LobbySub", -58f, 22f);

            // Scoreboard anchored top-centre 18 units below the edge; the layout group lines rows
            // up left to right and the size fitter shrinks the panel to their preferred size,
            // keeping the set centred.
            GameObject panel = new GameObject("Scores");
            panel.transform.SetParent(go.transform, false);
            _board = panel.AddComponent<RectTransform>();
            _board.anchorMin = new Vector2(0.5f, 1f);
            _board.anchorMax = new Vector2(0.5f, 1f);
            _board.pivot = new Vector2(0.5f, 1f);
            _board.anchoredPosition = new Vector2(0f, -18f);
            _board.sizeDelta = new Vector2(1600f, 48f);
            HorizontalLayoutGroup hlg = panel.AddComponent<HorizontalLayoutGroup>();
            hlg.childAlignment = TextAnchor.MiddleCenter;
            hlg.childForceExpandHeight = true;
            hlg.childForceExpandWidth = false;
            hlg.spacing = 36f;
            hlg.padding = new RectOffset(0, 0, 0, 0);
            ContentSizeFitter fit = panel.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Created before the main text so it renders beneath it, offset 6 units right and
            // down.
            _countShadow = MakeCountdown(go.transform, _font, "CountShadow", new Color(0f, 0f, 0f, 0.7f), new Vector2(6f, -6f));
            _countText = MakeCountdown(go.transform, _font, "Count", Color.white, new Vector2(0f, 0f));
        }

        /// <summary>
        /// One slot 260 wide and 40 high: a 32px avatar, a 150-wide name that ellipsizes and a bold
        /// 50-wide score.
        /// </summary>
        private static ScoreRow MakeRow(Transform parent, TMPro.TMP_FontAsset font)
        {
            GameObject row = new GameObject("PlayerScore");
            row.transform.SetParent(parent, false);
            LayoutElement rle = row.AddComponent<LayoutElement>();
            rle.preferredHeight = 40f;
            rle.preferredWidth = 260f;
            HorizontalLayoutGroup hlg = row.AddComponent<HorizontalLayoutGroup>();
            hlg.childAlignment = TextAnchor.MiddleLeft;
            hlg.childForceExpandHeight = true;
            hlg.childForceExpandWidth = false;
            hlg.spacing = 8f;
            hlg.padding = new RectOffset(0, 0, 0, 0);

            // Avatar slot first so the Steam picture stays at a fixed left edge.
            GameObject avatarGo = new GameObject("Avatar");
            avatarGo.transform.SetParent(row.transform, false);
            RawImage avatar = avatarGo.AddComponent<RawImage>();
            avatar.raycastTarget = false;
            avatar.color = new Color(1f, 1f, 1f, 0.15f);
            LayoutElement ale = avatarGo.AddComponent<LayoutElement>();
            ale.preferredWidth = 32f;
            ale.preferredHeight = 32f;
            ale.minWidth = 32f;
            ale.minHeight = 32f;

            TMPro.TextMeshProUGUI name = MakeRowText(row.transform, font, "Name", 22f, 150f,
                TMPro.TextAlignmentOptions.Left | TMPro.TextAlignmentOptions.Midline);
            TMPro.TextMeshProUGUI score = MakeRowText(row.transform, font, "Score", 26f, 50f,
                TMPro.TextAlignmentOptions.Right | TMPro.TextAlignmentOptions.Midline);
            score.fontStyle = TMPro.FontStyles.Bold;
            return new ScoreRow { Root = row, Avatar = avatar, Name = name, Score = score };
        }

        /// <summary>
        /// The LayoutElement width is what the row's layout group honours, and Ellipsis trims long
        /// text to that width.
        /// </summary>
        private static TMPro.TextMeshProUGUI MakeRowText(Transform parent, TMPro.TMP_FontAsset font, string name,
                                                         float size, float width, TMPro.TextAlignmentOptions align)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            TMPro.TextMeshProUGUI tmp = go.AddComponent<TMPro.TextMeshProUGUI>();
            ApplyFont(tmp, font);
            tmp.color = Color.white;
            tmp.fontSize = size;
            tmp.alignment = align;
            tmp.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            tmp.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            tmp.raycastTarget = false;
            tmp.text = "";
            LayoutElement le = go.AddComponent<LayoutElement>();
            le.preferredWidth = width;
            le.preferredHeight = 36f;
            return tmp;
        }

        // ---- Font acquisition ----
        // The HUD is built lazily, possibly before a TextMeshProUGUI has
        // ever existed, so FindObjectOfType can return null and every label
        // would be invisible. Find the real game font instead.

        private static TMPro.TMP_FontAsset FindFont()
        {
            // Tries a live game label's font, then TMP's default font asset, then the first loaded
            // font asset; returns null only when all three fail.
            TMPro.TextMeshProUGUI sample = FindSampleText();
            if (sample != null && sample.font != null ) { return sample.font; }
            // Any exception reading the settings is swallowed so the lookup falls through to
            // scanning loaded assets.
            try
            {
                if (TMPro.TMP_Settings.defaultFontAsset != null ) { return TMPro.TMP_Settings.defaultFontAsset; }
            }
            catch { }
            // Finds font assets even when no active object uses them.
            TMPro.TMP_FontAsset[] all = Resources.FindObjectsOfTypeAll<TMPro.TMP_FontAsset>();
            if (all != null )
            {
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i] != null ) { return all[i]; }
                }
            }
            return null;
        }

        private static void ApplyFont(TMPro.TextMeshProUGUI tmp, TMPro.TMP_FontAsset font)
        {
            tmp.font = font;
            // When the font has no material, the text's shared material is left unchanged.
            if (font != null && font.material != null ) { tmp.fontSharedMaterial = font.material; }
        }

        /// <summary>
        /// Reads the private _instance and label fields of CanvasManager and ButtonManager through
        /// Harmony reflection, taking the first label with a font set, then falls back to any
        /// TextMeshProUGUI in the scene.
        /// </summary>
        private static TMPro.TextMeshProUGUI FindSampleText()
        {
            CanvasManager cm = AccessTools.Field(typeof(CanvasManager), "_instance").GetValue(null) as CanvasManager;
            if (cm != null )
            {
                TMPro.TextMeshProUGUI vt = AccessTools.Field(typeof(CanvasManager), "_versionText").GetValue(cm) as TMPro.TextMeshProUGUI;
                if (vt != null && vt.font != null ) { return vt; }
            }
            ButtonManager bm = AccessTools.Field(typeof(ButtonManager), "_instance").GetValue(null) as ButtonManager;
            if (bm != null )
            {
                TMPro.TextMeshProUGUI it = AccessTools.Field(typeof(ButtonManager), "_islandText").GetValue(bm) as TMPro.TextMeshProUGUI;
                if (it != null && it.font != null ) { return it; }
            }
            return GameObject.FindObjectOfType<TMPro.TextMeshProUGUI>();
        }

        // ---- UI factory ----

        private static TMPro.TextMeshProUGUI MakeLobbyLabel(Transform parent, TMPro.TMP_FontAsset font,
                                                            string name, float y, float size)
        {
            // Top-centre label at vertical offset y, 1400 wide and non-wrapping so each lobby line
            // stays centred.
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            TMPro.TextMeshProUGUI tmp = go.AddComponent<TMPro.TextMeshProUGUI>();
            ApplyFont(tmp, font);
            tmp.color = Color.white;
            tmp.fontSize = size;
            tmp.alignment = TMPro.TextAlignmentOptions.Top;
            tmp.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            tmp.overflowMode = TMPro.TextOverflowModes.Overflow;
            tmp.raycastTarget = false;
            tmp.text = "";
            RectTransform rt = tmp.rectTransform;
            rt.anchorMin = new Vector2(0.5f, 1f);
            rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, y);
            rt.sizeDelta = new Vector2(1400f, 40f);
            return tmp;
        }

        /// <summary>
        /// Centre-anchored bold text; UpdateCountdown overrides its size, wrapping and box every
        /// frame.
        /// </summary>
        private static TMPro.TextMeshProUGUI MakeCountdown(Transform parent, TMPro.TMP_FontAsset font,
                                                           string name, Color color, Vector2 offset)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            TMPro.TextMeshProUGUI countTmp = go.AddComponent<TMPro.TextMeshProUGUI>();
            ApplyFont(countTmp, font);
            countTmp.color = color;
            countTmp.fontStyle = TMPro.FontStyles.Bold;
            countTmp.fontSize = 180f;
            countTmp.alignment = TMPro.TextAlignmentOptions.Center;
            countTmp.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            countTmp.overflowMode = TMPro.TextOverflowModes.Overflow;
            countTmp.raycastTarget = false;
            countTmp.text = "";
            RectTransform rt = countTmp.rectTransform;
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = offset;
            rt.sizeDelta = new Vector2(800f, 280f);
            return countTmp;
        }

        private static void PlayCountSound(bool go)
        {
            // true plays Hitmarker for GO, false plays Click for digits; exceptions are swallowed
            // so a failed clip cannot stop the HUD update.
            try
            {
                if (go) { AudioManager.PlayGlobalClip("Hitmarker", false, 1.3f, 0f, false); }
                else { AudioManager.PlayGlobalClip("Click", true, 1.45f, 0f, false); }
            }
            catch { }
        }

        // Fallback only — once the canvas HUD is active it owns lobby/countdown.
        private void OnGUI()
        {
            // Draws only while queued or in a match, and only when the canvas is not active, such
            // as before any font is found.
            if (!PvpSession.Queued && !PvpSession.MatchRunning ) { return; }
            if (_canvas != null && _canvas.gameObject.activeSelf ) { return; }
            GUIStyle title = new GUIStyle(GUI.skin.label);
            title.alignment = TextAnchor.UpperCenter;
            title.fontSize = 32;
            title.fontStyle = FontStyle.Bold;
            title.normal.textColor = Color.white;
            GUIStyle sub = new GUIStyle(title);
            sub.fontSize = 20;
            sub.fontStyle = FontStyle.Normal;

            GUI.Label(new Rect(0f, 18f, Screen.width, 40f), "PVP MODE", title);
            bool host = Server.Instance != null && Server.Instance.IsServerInitialized;
            // While a match runs, the status line shows PvpSession.ScoreLine in place of the
            // canvas scoreboard.
            string statusLine = PvpSession.MatchRunning
                ? PvpSession.ScoreLine()
                : (host ? "Waiting for players... host press F8 to start" : "Waiting for host to start");
            GUI.Label(new Rect(0f, 56f, Screen.width, 32f), statusLine, sub);

            // Unlike the canvas path, the countdown takes precedence over the banner here.
            if (PvpSession.CountdownDisplay > 0)
            {
                GUI.Label(new Rect(0f, Screen.height * 0.4f, Screen.width, 80f),
                          PvpSession.CountdownDisplay.ToString(), title);
            }
            else if (PvpSession.CountdownDisplay == 0)
            {
                GUI.Label(new Rect(0f, Screen.height * 0.4f, Screen.width, 80f), "GO", title);
            }
            else if (!string.IsNullOrEmpty(PvpSession.CenterBanner))
            {
                GUI.Label(new Rect(0f, Screen.height * 0.38f, Screen.width, 120f),
                          PvpSession.CenterBanner, title);
            }
        }
    }

    /// <summary>
    /// Caches only textures that loaded, so a failed or unavailable avatar is requested again on
    /// the next Get.
    /// </summary>
    internal static class SteamAvatars
    {
        private static readonly Dictionary<ulong, Texture2D> Cache = new Dictionary<ulong, Texture2D>();

        internal static Texture2D Get(ulong steamId)
        {
            // SteamId 0 comes from the fallback score entries and means no avatar.
            if (steamId == 0) { return null; }
            Texture2D cached;
            if (Cache.TryGetValue(steamId, out cached) && cached != null ) { return cached; }
            try
            {
                int handle = SteamFriends.GetMediumFriendAvatar(new CSteamID(steamId));
                // A handle of zero or less yields null without caching.
                if (handle <= 0) { return null; }
                uint w, h;
                if (!SteamUtils.GetImageSize(handle, out w, out h) || w == 0 || h == 0) { return null; }
                // Four bytes per pixel; e.g. a 64x64 avatar needs 16384 bytes.
                byte[] rgba = new byte[(int)(w * h) * 4];
                if (!SteamUtils.GetImageRGBA(handle, rgba, rgba.Length)) { return null; }
                Texture2D tex = new Texture2D((int)w, (int)h, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;

                // Steam images are stored top-down; flip rows for Unity's bottom-up origin.
                tex.LoadRawTextureData(FlipVertical(rgba, (int)w, (int)h));
                // Uploads without mipmaps and keeps the texture readable.
                tex.Apply(false, false);
                Cache[steamId] = tex;
                return tex;
            }
            catch { return null; }
        }

        /// <summary>
        /// Copies rows in reverse so source row y lands at row height-1-y; e.g. with height 3, rows
        /// 0, 1, 2 go to 2, 1, 0.
        /// </summary>
        private static byte[] FlipVertical(byte[] src, int width, int height)
        {
            int rowBytes = width * 4;
            byte[] dst = new byte[src.Length];
            for (int y = 0; y < height; y++)
            {
                int sy = y * rowBytes;
                int dy = (height - 1 - y) * rowBytes;
                System.Buffer.BlockCopy(src, sy, dst, dy, rowBytes);
            }
            return dst;
        }
    }
}
