/*
 * Drives a round-based PvP mode from one MonoBehaviour whose Update runs every frame and reads the
 * shared flags in PvpSession. On the host, coroutines run the flow: StartLobbyMove leads to
 * MoveLobbyToForest, and StartMatch leads to RunMatch, which runs RunRound for each round and
 * ShowWinner at the end; RunRound uses RunCountdown and starts the RainWeapons coroutine while
 * fighting lasts. Clients do not run matches; each frame they rebuild arena pieces to match the
 * round number the host has set. The static _roundPos and _roundYaw slot lists are written by
 * ComputeRoundSlots and then read by PlacePlayersSafely and CaptureFreeze, and _freeze pins
 * players during the countdown. Weapon drops come from a prefab pool that is gathered once and
 * dealt like a shuffled deck, and shops, NPCs, boats and radios are hidden again and again while
 * the mode is queued.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HowToFishPvp
{
    /// <summary>
    /// Update and the coroutines only run while this component sits on an active GameObject. Every
    /// match, round and rain coroutine belongs to this instance, so disabling it stops them all.
    /// </summary>
    public class PvpController : MonoBehaviour
    {
        /// <summary>
        /// Holds the running match coroutine, or null when none runs. RunMatch sets it back to null
        /// when it ends, and StartMatch stops any old one before replacing it.
        /// </summary>
        private Coroutine _match;
        /// <summary>
        /// Non-null only while MoveLobbyToForest runs. StartLobbyMove checks it so that no second
        /// move starts.
        /// </summary>
        private Coroutine _lobbyMove;
        /// <summary>
        /// Holds the weapon-rain coroutine. StopRain stops it and sets it to null, and RainWeapons
        /// sets it to null itself when the fighting phase ends.
        /// </summary>
        private Coroutine _rain;
        /// <summary>
        /// Time.time after which Update may call HideShops again, which keeps the costly scene-wide
        /// search to about once every 1.25 s.
        /// </summary>
        private float _nextShopHide;
        /// <summary>
        /// Time.time of the next "waiting for players" message from the host, sent every 4 s while
        /// no match is running.
        /// </summary>
        private float _nextLobbyPulse;

        /// <summary>
        /// Names passed to GameInfo.GetSpawnable as a last source in DroppablePrefabs. A name with
        /// no spawnable is skipped, because ConsiderDrop returns on null and a thrown error is
        /// caught, and a found item is still kept only if IsCombatDrop accepts it.
        /// </summary>
        private static readonly string[] FallbackWeapons = {
            "pistol","revolver","shotgun","rifle","smg","sniper","ak","m4","glock","deagle",
            "crossbow","knife","dynamite","knuckles","brassknuckles","brass knuckles","grenade","bat"
        };

        /// <summary>
        /// The spot and facing a player is held to during the countdown. HoldFrozen snaps the
        /// player back to these when they drift too far.
        /// </summary>
        private struct FreezeHold
        {
            public Player Player;
            public Vector3 Pos;
            public float Yaw;
        }

        /// <summary>
        /// CaptureFreeze fills this just before the countdown. ClearFreeze empties it when the
        /// countdown or match starts, and HoldFrozen does nothing while it is empty.
        /// </summary>
        private static readonly List<FreezeHold> _freeze = new List<FreezeHold>();
        /// <summary>
        /// Parallel lists indexed by slot. Slot i goes to the i-th non-null player in
        /// SnapshotPlayers order, which is sorted by SteamName, so repeated placements give each
        /// player the same spot.
        /// </summary>
        private static readonly List<Vector3> _roundPos = new List<Vector3>();
        private static readonly List<float> _roundYaw = new List<float>();
        /// <summary>
        /// The island used last, so PickPvpIsland can avoid picking it twice in a row. RunMatch
        /// sets it to -1, meaning unset, and the first pick then copies the current island into it.
        /// </summary>
        private static int _lastIsland = -1;
        /// <summary>
        /// A cached list of combat prefabs. StartRain sets it to null each fight, so the pool is
        /// gathered again, and an empty result is never reused.
        /// </summary>
        private static List<Item> _dropPrefabs;
        /// <summary>
        /// Cursor into _dropPrefabs. When it passes the end, NextDropPrefab shuffles the list again
        /// and starts over.
        /// </summary>
        private static int _dropAt;
        /// <summary>
        /// Counts special weapons spawned this round. DropOneWeapon only tries for a special while
        /// this is below 1, and StartRain sets it back to 0.
        /// </summary>
        private static int _customsThisRound;
        /// <summary>
        /// Counts special weapons spawned this match. RunMatch sets it to 0, and NeedCustomPity
        /// reads it.
        /// </summary>
        private static int _customsThisMatch;
        /// <summary>
        /// Goes up by one on each sector pick in RandomIslandWish. Taken modulo 8, it steps the
        /// drop angle through eight 45° sectors in turn.
        /// </summary>
        private static int _dropSector;
        /// <summary>
        /// True only while Snap is teleporting a player. The finally block in Snap sets it back to
        /// false even if a teleport call throws.
        /// </summary>
        internal static bool QuietTeleport;

        /// <summary>
        /// Gives other classes the host check that IsHost keeps private.
        /// </summary>
        internal static bool HostNow() { return IsHost(); }

        /// <summary>
        /// Work before the Queued check runs every frame in any mode. Everything after it needs
        /// PvpSession.Queued, and most of it is also limited to the host. Clients only mirror arena
        /// pieces and snow.
        /// </summary>
        private void Update()
        {
            // Queues the mode on its own when the current server save name contains PVP, so a save
            // can start in PvP without using the menu.
            TryQueueFromSaveName();
            PvpSync.Tick();

            if (!PvpSession.Queued)
                MenuPatch.TryAttachIfNeeded();

            if (!PvpSession.Queued) return;

            // Starts the forest lobby move once. StartLobbyMove sets LobbyMoved, so this condition
            // is false on every later frame, and it waits until at least one player is counted.
            if (IsHost()
                && !PvpSession.LobbyMoved
                && !PvpSession.MatchRunning
                && OnlineIslandManager.Instance != null
                && PlayerCount() > 0)
                StartLobbyMove();

            // Inside the sky lobby, god mode is on and the local player's health and dead flag are
            // reset every frame, so nobody can die while waiting. Anywhere else, god mode is
            // switched off every frame.
            if (PvpLobby.IsSkyLobby())
            {
                PvpLobby.Ensure();
                PvpLobby.SetGod(true);

                PvpLobby.ForceHealth(Player.LocalPlayer);
                if (Player.LocalPlayer != null)
                    ClearDeadFlag(Player.LocalPlayer);
            }
            else
                PvpLobby.SetGod(false);

            // Pins players to their captured spots only while the host's match is in the countdown
            // phase. Once the phase leaves Countdown, Update stops calling HoldFrozen.
            if (IsHost() && PvpSession.MatchRunning && PvpSession.Phase == PvpPhase.Countdown)
                HoldFrozen();

            PvpFlood.Tick();
            PvpWinnerCam.Tick();

            // Clients never run RunRound, so they rebuild arena pieces each frame from the round
            // number. For the IceIsland map they keep live snow, and other ice-themed maps only
            // get the snow effect.
            if (!IsHost())
            {
                SyncArenaPieces();
                if (PvpArena.Built == ArenaMap.IceIsland)
                    PvpArena.EnsureSnowLive();
                else if (PvpArena.IsIceTheme)
                    PvpArena.EnsureSnowFx();
            }
            else if (IsHost() && PvpSession.MatchRunning)
            {
                if (PvpArena.Built == ArenaMap.IceIsland)
                    PvpArena.EnsureSnowLive();
                else if (PvpArena.IsIceTheme)
                    PvpArena.EnsureSnowFx();
            }

            // Revives and resets players while the protection window is open, while an island is
            // loading, or while in the sky lobby. Each phase change sets ProtectUntil, for example
            // 20 s before a round loads or 1.5 s after the fight starts.
            if (IsHost() && PvpSession.Queued && (Time.time < PvpSession.ProtectUntil || IslandManager.IsLoading || PvpLobby.IsSkyLobby()))
                KeepPlayersAlive();

            // Hunger is refilled on the host every frame for the whole time the mode is queued.
            if (IsHost() && PvpSession.Queued)
                KeepPlayersFed();

            IslandPatch.TickClean();
            PvpBoats.Tick();

            if (PvpSession.Queued && Time.time >= _nextShopHide)
            {
                _nextShopHide = Time.time + 1.25f;
                HideShops();
            }

            // A heartbeat for clients in the lobby. It is skipped during MatchOver so it does not
            // overwrite the winner message.
            if (IsHost()
                && PvpSession.Queued
                && !PvpSession.MatchRunning
                && PvpSession.Phase != PvpPhase.MatchOver
                && Time.time >= _nextLobbyPulse)
            {
                _nextLobbyPulse = Time.time + 4f;
                PvpSync.Send("waiting for players");
            }

            // Only the host can start a match, and only while none is running. F9 inside RunRound
            // ends a round.
            if (Input.GetKeyDown(KeyCode.F8) && IsHost() && !PvpSession.MatchRunning)
                StartMatch();
        }

        /// <summary>
        /// Runs every frame until the mode is queued. The check ignores case, so a save named "my
        /// pvp world" also matches, and a save that is null or has no name is ignored.
        /// </summary>
        private void TryQueueFromSaveName()
        {
            if (PvpSession.Queued) return;

            var cur = SaveManager.CurServerSave;
            if (cur == null || string.IsNullOrEmpty(cur.Name)) return;
            if (cur.Name.IndexOf("PVP", StringComparison.OrdinalIgnoreCase) < 0) return;

            PvpSession.EnsureQueued();
            PvpSession.Phase = PvpPhase.WaitingForPlayers;
            PvpSession.SubBanner = "Waiting for players... host press F8 to start";
            MenuPatch.ApplyPvpSaveIslands();
        }

        private void StartLobbyMove()
        {
            // This guard stops a second lobby move from starting while one is running, and
            // LobbyMoved stops Update from calling it again.
            if (_lobbyMove != null) return;
            PvpSession.LobbyMoved = true;
            _lobbyMove = StartCoroutine(MoveLobbyToForest());
        }

        /// <summary>
        /// Opens a 20 s protection window that covers both the wait for the server and the island
        /// load. After players are placed it shortens this to 8 s. WaitForLiveSpawn gives up after
        /// about 14 s, so the later steps run even if no spawn was found.
        /// </summary>
        private IEnumerator MoveLobbyToForest()
        {
            PvpSession.ProtectUntil = Time.time + 20f;

            yield return new WaitUntil(() =>
                Server.Instance != null && Server.Instance.IsServerInitialized);

            // GoToIsland is only called when the lobby island is not already loaded. Either way
            // the code waits for a live spawn before placing anyone.
            if (CurrentIsland() != PvpSession.LobbyIsland)
            {
                GoToIsland(PvpSession.LobbyIsland);
                yield return WaitForLiveSpawn(PvpSession.LobbyIsland);
            }
            else
                yield return WaitForLiveSpawn(PvpSession.LobbyIsland);

            PvpSession.IslandIndex = PvpSession.LobbyIsland;

            // Kills the creatures on the island. Errors are ignored so that the lobby setup goes
            // on.
            try { GameInfo.ToggleAllCreaturesKilled(true); } catch { }

            // Places players on fresh slots but does not strip their inventories in the lobby;
            // strip is true only at round start.
            PlacePlayersSafely(false);
            RestoreAllViews();
            HideShops();
            PvpSession.ProtectUntil = Time.time + 8f;
            PvpSession.SubBanner = "Waiting for players... host press F8 to start";
            PvpSync.Send("waiting for players");
            Debug.Log("[HowToFishPvp] Forest lobby at " + SpawnPos());

            // LobbyReady is set only after placement and broadcasting are done. _lobbyMove is
            // cleared last, so StartLobbyMove could run again, but LobbyMoved still blocks Update
            // from calling it.
            PvpSession.LobbyReady = true;
            _lobbyMove = null;
        }

        /// <summary>
        /// Starting a match while one runs restarts it from the beginning rather than running two
        /// at once.
        /// </summary>
        private void StartMatch()
        {
            if (_match != null) StopCoroutine(_match);
            _match = StartCoroutine(RunMatch());
        }

        /// <summary>
        /// Each pass of the outer loop is one match: scores are reset, a new map seed is rolled,
        /// RoundCount rounds are played and the winner is shown, then "newmatch" is sent. Matches
        /// repeat until Queued or MatchRunning turns false.
        /// </summary>
        private IEnumerator RunMatch()
        {
            PvpSession.MatchRunning = true;
            PvpSession.Phase = PvpPhase.WaitingForPlayers;
            PvpSession.SubBanner = "Setting up PVP...";
            // Clears the last-island memory and any freeze left from an earlier match before the
            // first round.
            _lastIsland = -1;
            ClearFreeze();
            PvpSession.BalanceRound = 0;

            yield return new WaitUntil(() =>
                Server.Instance != null && Server.Instance.IsServerInitialized);
            // Waits an extra 1.5 s after the server reports it is initialized before any match
            // setup.
            yield return new WaitForSeconds(1.5f);

            // Friendly fire is switched on so that every player can hurt every other.
            if (ServerSettings.Instance != null)
                ServerSettings.Instance.ToggleFriendlyFire(true);

            UnlockAllIslands();

            try { GameInfo.ToggleAllCreaturesKilled(true); } catch { }

            while (PvpSession.Queued && PvpSession.MatchRunning)
            {
                PvpSession.Scores.Clear();
                PvpSession.Names.Clear();
                PvpSession.Round = 0;
                PvpSession.FloodState = 0;
                PvpSession.CenterBanner = "";
                PvpSession.SpectateSteam = 0;
                PvpFlood.Restore();
                PvpWinnerCam.Stop();
                // One random seed per match is passed to PvpArena.Roll before any round. RunRound
                // then asks PvpArena.ForRound which map each round uses.
                PvpSession.MapSeed = UnityEngine.Random.Range(1, 2000000000);
                PvpArena.Roll(PvpSession.MapSeed);
                _customsThisMatch = 0;

                for (int round = 1; round <= PvpSession.RoundCount; round++)
                {
                    yield return RunRound(round);
                    // Stopping in the middle of a round exits here and clears only _match. This
                    // path does not reach the winner-cam and flood cleanup at the end of the
                    // method.
                    if (!PvpSession.Queued || !PvpSession.MatchRunning)
                    {
                        _match = null;
                        yield break;
                    }
                    // Waits one frame between rounds but not after the last one.
                    if (round < PvpSession.RoundCount)
                        yield return null;
                }

                yield return ShowWinner();
                if (!PvpSession.Queued || !PvpSession.MatchRunning)
                    break;
                PvpSync.Send("newmatch");
                yield return new WaitForSeconds(1.2f);
            }

            PvpWinnerCam.Stop();
            PvpFlood.Restore();
            PvpSession.MatchRunning = false;
            _match = null;
        }

        /// <summary>
        /// Shows the match winner for 8 s. A 20 s protection window and KeepPlayersAlive revive
        /// everyone while the winner camera runs. The name comes from the champion's SteamName, or,
        /// if that is empty, from the name stored with the top score.
        /// </summary>
        private IEnumerator ShowWinner()
        {
            PvpSession.Phase = PvpPhase.MatchOver;
            PvpSession.ProtectUntil = Time.time + 20f;
            KeepPlayersAlive();

            RestoreAllViews();
            StopRain();
            Player champion = HighestScorePlayer();
            PvpWinnerCam.Start(champion);
            string champName = champion != null && !string.IsNullOrEmpty(champion.SteamName)
                ? champion.SteamName
                : WinnerName();
            PvpSession.SubBanner = "WINNER — " + champName;

            // The broadcast carries the current SpectateSteam value and the champion name.
            Announce("winner " + PvpSession.SpectateSteam + " " + champName);

            yield return new WaitForSeconds(8f);

            // Stops the camera and resets round, scores and banners so the next match starts
            // clean.
            PvpWinnerCam.Stop();
            RestoreAllViews();
            PvpSession.Round = 0;
            PvpSession.Scores.Clear();
            PvpSession.CenterBanner = "";
            PvpSession.SpectateSteam = 0;
            PvpSession.Phase = PvpPhase.WaitingForPlayers;
        }

        /// <summary>
        /// One full round: pick and load an island, build the map, place and freeze players, count
        /// down, fight, then score. The ProtectUntil values change at each step: 20 s while
        /// loading, 12 s after placement, 1.5 s after the fight starts, and 12 s after the round
        /// ends.
        /// </summary>
        private IEnumerator RunRound(int round)
        {
            PvpSession.Round = round;
            PvpSession.IslandIndex = PickPvpIsland(round);
            PvpSession.CountdownDisplay = -1;
            PvpSession.Phase = PvpPhase.Countdown;

            // The map kind decides which builder runs below. The theme title is added to the
            // banner only when it is not empty; for example, round 2 with a theme reads "Round 2 —
            // <theme>".
            ArenaMap mapKind = PvpArena.ForRound(round);
            string theme = PvpArena.Title(mapKind);
            PvpSession.SubBanner = string.IsNullOrEmpty(theme)
                ? ("Round " + round)
                : ("Round " + round + " — " + theme);
            Announce("PVP Round " + round + "/" + PvpSession.RoundCount
                + (string.IsNullOrEmpty(theme) ? "" : " (" + theme + ")"));
            PvpSession.ProtectUntil = Time.time + 20f;

            GoToIsland((byte)PvpSession.IslandIndex);
            // After the spawn appears, the code waits one physics step and calls
            // Physics.SyncTransforms so that raycasts in slot placement see the new island's
            // colliders.
            yield return WaitForLiveSpawn(PvpSession.IslandIndex);
            yield return new WaitForFixedUpdate();
            Physics.SyncTransforms();

            // Removes everything built for the earlier round or the lobby before building for this
            // round.
            PvpLobby.DestroyPad();
            PvpBalance.Destroy();
            PvpLava.Destroy();
            PvpArena.Destroy();

            // Benches maps use PvpBalance and every other kind except None uses PvpArena. Both get
            // at least 1 as the player count, so an empty player list still builds one slot.
            if (mapKind == ArenaMap.Benches)
            {
                PvpBalance.Build(Mathf.Max(1, PlayerCount()));
                yield return null;
                Physics.SyncTransforms();
            }
            else if (mapKind != ArenaMap.None)
            {
                PvpArena.Build(mapKind, Mathf.Max(1, PlayerCount()));
                yield return null;
                Physics.SyncTransforms();
                yield return new WaitForFixedUpdate();
                yield return new WaitForFixedUpdate();
                // On ice maps the code waits 0.35 s, after the two physics steps, before
                // refreshing the snow.
                if (mapKind == ArenaMap.IceIsland)
                {
                    yield return new WaitForSeconds(0.35f);
                    PvpArena.RefreshSnow();
                }
            }

            // Wipes on both sides of the stripping placement: the first pass clears weapons left
            // on the ground, and the second clears combat items that StripOnly has just dropped
            // from inventories at the spawn slots.
            WipeCombatItems();
            PlacePlayersSafely(true);
            WipeCombatItems();
            HideShops();
            PvpSession.ProtectUntil = Time.time + 12f;

            // Snaps players back onto the same slots for 12 physics steps. Settle mode reuses the
            // slots while the player count stays the same, so players who slide or fall during
            // setup end up back in place.
            for (int pin = 0; pin < 12; pin++)
            {
                PlacePlayersSafely(false, settle: true);
                yield return new WaitForFixedUpdate();
            }

            // Players are frozen at their slots for the countdown, and HoldFrozen in Update
            // enforces this on the host. The freeze is cleared again before fighting starts.
            CaptureFreeze();
            yield return RunCountdown();
            ClearFreeze();
            PvpBoats.SeatPlayers();
            PvpFlood.BeginRound();
            PvpSession.ProtectUntil = Time.time + 1.5f;
            PvpSession.Phase = PvpPhase.Fighting;
            PvpSession.FightStartedAt = Time.time;
            // RoundEndsAt is set from RoundSeconds for display. The loop below ends the round on
            // its own 150 s limit, counted from FightStartedAt.
            PvpSession.RoundEndsAt = Time.time + PvpSession.RoundSeconds;
            StartRain();

            // The round ends when at least two players are present and at most one is alive, when
            // the host presses F9, or after 150 s. A lone player's round therefore ends only by F9
            // or by the time limit.
            while (true)
            {
                int alive = AliveCount();
                if ((PlayerCount() >= 2 && alive <= 1)
                    || Input.GetKeyDown(KeyCode.F9)
                    || (Time.time - PvpSession.FightStartedAt) > 150f)
                    break;
                yield return null;
            }

            PvpFlood.EndRound();
            // The winner is read before KeepPlayersAlive calls ServerResetVitals. Phase is still
            // Fighting during that call, so dead players are not reset yet; Update does that
            // later, once the phase is RoundOver.
            Player winner = LastAliveOrHealthiest();
            PvpSession.ProtectUntil = Time.time + 12f;
            KeepPlayersAlive();
            UnstickAlive();
            StopRain();
            WipeCombatItems();
            PvpSession.Phase = PvpPhase.RoundOver;
            PvpSession.CountdownDisplay = -1;

            // With no winner, meaning nobody has health above 0, no point is given and the banner
            // says so.
            if (winner != null)
            {
                PvpSession.AwardRound(winner);
                PvpSession.SubBanner = winner.SteamName + " wins round " + round;
            }
            else
                PvpSession.SubBanner = "Round " + round + " — no winner";

            Announce(PvpSession.SubBanner);
        }

        /// <summary>
        /// Shows 3, 2 and 1 one second apart, then GO. Display value 0 means GO, and -1 hides the
        /// display after another 0.7 s, so the whole countdown takes about 3.7 s.
        /// </summary>
        private IEnumerator RunCountdown()
        {
            PvpSession.Phase = PvpPhase.Countdown;
            for (int n = 3; n >= 1; n--)
            {
                PvpSession.CountdownDisplay = n;
                PvpSession.SubBanner = "";
                PvpSync.Send(n.ToString());
                yield return new WaitForSeconds(1f);
            }
            PvpSession.CountdownDisplay = 0;
            PvpSync.Send("GO");
            ClearFreeze();
            yield return new WaitForSeconds(0.7f);
            PvpSession.CountdownDisplay = -1;
        }

        /// <summary>
        /// Polls every frame and adds up Time.deltaTime until 14 s have passed. When it succeeds it
        /// waits 0.4 s and one physics step. When it times out it just returns, and callers carry
        /// on either way.
        /// </summary>
        private static IEnumerator WaitForLiveSpawn(int wantIsland)
        {
            float deadline = 14f;
            float t = 0f;
            while (t < deadline)
            {
                if (!IslandManager.IsLoading
                    && TryGetLiveSpawn(out _, out _)
                    && SpawnMatchesIsland(wantIsland))
                {
                    yield return new WaitForSeconds(0.4f);
                    yield return new WaitForFixedUpdate();
                    yield break;
                }
                t += Time.deltaTime;
                yield return null;
            }
        }

        /// <summary>
        /// A negative island, or no known island scene, counts as a match. Otherwise island i
        /// matches a scene with build index i + 1 (island 3 matches build index 4) or the online
        /// manager's current island byte.
        /// </summary>
        private static bool SpawnMatchesIsland(int island)
        {
            if (island < 0) return true;
            var scene = IslandScene();
            if (!scene.IsValid()) return true;
            if (scene.buildIndex == island + 1) return true;
            try
            {
                if (OnlineIslandManager.Instance != null && OnlineIslandManager.CurIsland == (byte)island)
                    return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Slots are worked out again unless this is a settle pass with the same player count. A
        /// normal pass revives the player, may strip them, snaps them and restores their view twice
        /// around the snap. A settle pass only snaps, stops falling and restores the view. Players
        /// beyond the number of slots are left where they are.
        /// </summary>
        private static void PlacePlayersSafely(bool strip, bool settle = false)
        {
            var list = SnapshotPlayers();
            int n = 0;
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null) n++;
            if (n < 1) return;

            if (!settle || _roundPos.Count != n)
            {
                if (!ComputeRoundSlots(n))
                    return;
            }

            // Calls PvpCloak.ClearRound on every placement pass, including each of the settle
            // passes.
            PvpCloak.ClearRound();

            int slot = 0;
            for (int i = 0; i < list.Count; i++)
            {
                var player = list[i];
                if (player == null) continue;
                PvpSession.EnsurePlayer(player);
                if (slot >= _roundPos.Count) break;
                Vector3 pos = _roundPos[slot];
                float yaw = slot < _roundYaw.Count ? _roundYaw[slot] : 0f;

                if (!settle)
                {
                    ReviveAt(player, pos, yaw);
                    if (strip) StripOnly(player, pos);
                    RestorePlayerView(player);
                    Snap(player, pos, yaw);
                    StopFall(player);
                    RestorePlayerView(player);
                }
                else
                {
                    Snap(player, pos, yaw);
                    StopFall(player);
                    RestorePlayerView(player);
                }
                slot++;
            }
        }

        /// <summary>
        /// Clears both lists and fills one position and yaw per player. An active PvpArena or
        /// PvpBalance slot wins. Otherwise PadSpawn rings players around the island spawn. It
        /// returns false only when there is no arena and no live spawn, and callers then leave
        /// players where they are.
        /// </summary>
        private static bool ComputeRoundSlots(int n)
        {
            _roundPos.Clear();
            _roundYaw.Clear();
            Vector3 spawn = Vector3.zero;
            float spawnYaw = 0f;
            // With an arena or balance map active no island spawn is needed, so spawn may stay at
            // the origin. Stand offset and water height are then worked out there, but arena slots
            // do not use them.
            bool arenaSlots = PvpArena.IsActive || PvpBalance.IsActive;
            if (!arenaSlots && !TryGetLiveSpawn(out spawn, out spawnYaw))
            {
                Debug.LogWarning("[HowToFishPvp] No live island spawn yet.");
                return false;
            }
            float stand = StandOffset(spawn);
            int mask = GroundMask();
            float water = WaterAt(spawn);
            for (int i = 0; i < n; i++)
            {
                Vector3 p;
                float face;
                if (PvpArena.IsActive && PvpArena.TryGetSlot(i, n, out p, out face))
                {
                    _roundPos.Add(p);
                    _roundYaw.Add(face);
                    continue;
                }
                if (PvpBalance.IsActive && PvpBalance.TryGetSlot(i, n, out p, out face))
                {
                    _roundPos.Add(p);
                    _roundYaw.Add(face);
                    continue;
                }
                p = PadSpawn(spawn, spawnYaw, i, n, stand, water, mask, out face);
                _roundPos.Add(p);
                _roundYaw.Add(face);
            }

            // Overwrites the yaw of every slot so that players face each other, whichever source
            // gave the positions.
            FaceSpawnsAtEachOther();
            return _roundPos.Count > 0;
        }

        /// <summary>
        /// Yaw is Atan2(x, z) in degrees, so 0 faces +Z. Two slots face each other: for (0,0,0) and
        /// (3,0,0) the first gets Atan2(3, 0) = 90°. Three or more face their centroid. A slot
        /// closer than 0.1 m horizontally keeps its old yaw.
        /// </summary>
        private static void FaceSpawnsAtEachOther()
        {
            int n = _roundPos.Count;
            if (n < 2) return;
            while (_roundYaw.Count < n)
                _roundYaw.Add(0f);

            if (n == 2)
            {
                for (int i = 0; i < 2; i++)
                {
                    Vector3 d = _roundPos[1 - i] - _roundPos[i];
                    d.y = 0f;
                    if (d.sqrMagnitude > 0.01f)
                        _roundYaw[i] = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                }
                return;
            }

            Vector3 mid = Vector3.zero;
            for (int i = 0; i < n; i++) mid += _roundPos[i];
            mid /= n;
            for (int i = 0; i < n; i++)
            {
                Vector3 d = mid - _roundPos[i];
                d.y = 0f;
                if (d.sqrMagnitude > 0.01f)
                    _roundYaw[i] = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            }
        }

        /// <summary>
        /// Refills fullness to 100 for any player below it. Errors from RestoreFullness are ignored
        /// for each player separately.
        /// </summary>
        private static void KeepPlayersFed()
        {
            var list = SnapshotPlayers();
            for (int i = 0; i < list.Count; i++)
            {
                Player p = list[i];
                if (p == null || p.Vitals == null) continue;
                if (p.Vitals.Fullness >= 100) continue;
                try { p.Vitals.RestoreFullness(100); } catch { }
            }
        }

        /// <summary>
        /// Mirrors the host's arena on a client from Round alone, and is called every frame, so
        /// each branch rebuilds only when needed. Lava is always removed. Benches are rebuilt when
        /// there are fewer pads than players. Ice is built once and then only keeps its snow alive.
        /// Any other map is rebuilt only when a different kind is built.
        /// </summary>
        private static void SyncArenaPieces()
        {
            if (!PvpSession.Queued || !PvpSession.MatchRunning)
            {
                if (PvpBalance.IsActive) PvpBalance.Destroy();
                if (PvpLava.IsActive) PvpLava.Destroy();
                if (PvpArena.IsLive) PvpArena.Destroy();
                return;
            }
            // Does nothing while an island loads, so pieces are not built on a scene that is being
            // replaced.
            if (IslandManager.IsLoading) return;

            var arena = PvpArena.ForRound(PvpSession.Round);
            if (PvpLava.IsActive) PvpLava.Destroy();

            if (arena == ArenaMap.None)
            {
                if (PvpBalance.IsActive) PvpBalance.Destroy();
                if (PvpArena.IsLive) PvpArena.Destroy();
                return;
            }

            if (arena == ArenaMap.Benches)
            {
                if (PvpArena.IsLive) PvpArena.Destroy();
                if (PvpBalance.IsActive
                    && PvpBalance.PadCount >= PlayerCount()
                    && PlayerCount() > 0)
                    return;
                PvpBalance.Build(Mathf.Max(1, PlayerCount()));
                return;
            }

            if (PvpBalance.IsActive) PvpBalance.Destroy();

            if (arena == ArenaMap.IceIsland)
            {
                if (PvpArena.Built != ArenaMap.IceIsland)
                    PvpArena.Build(arena, Mathf.Max(1, PlayerCount()));
                else
                    PvpArena.EnsureSnowLive();
                return;
            }

            if (PvpArena.Built == arena) return;
            PvpArena.Build(arena, Mathf.Max(1, PlayerCount()));
        }

        /// <summary>
        /// Lets other code force an arena sync at once on a client. On the host it does nothing,
        /// and errors are ignored.
        /// </summary>
        internal static void ClientSyncArenaNow()
        {
            if (IsHost()) return;
            try { SyncArenaPieces(); } catch { }
        }

        /// <summary>
        /// In the sky lobby every player is undead and healed. Elsewhere, dead players are reset
        /// only outside the fighting phase, so deaths stay in force during a fight. Living players
        /// are reset while the protection window is open.
        /// </summary>
        private static void KeepPlayersAlive()
        {
            var list = SnapshotPlayers();
            for (int i = 0; i < list.Count; i++)
            {
                Player p = list[i];
                if (p == null || p.Vitals == null) continue;

                if (PvpLobby.IsSkyLobby())
                {
                    ClearDeadFlag(p);
                    PvpLobby.ForceHealth(p);
                    continue;
                }

                if (p.Vitals.Health <= 0)
                {
                    if (!PvpSession.MatchRunning || PvpSession.Phase != PvpPhase.Fighting)
                        p.Vitals.ServerResetVitals();
                    continue;
                }

                if (Time.time < PvpSession.ProtectUntil)
                    p.Vitals.ServerResetVitals();
            }
        }

        /// <summary>
        /// Checks spawn sources in order: arena, balance pads, sky lobby pad, then a SpawnManager's
        /// private _playerSpawnPoint read by reflection. A spawn in the current island scene wins,
        /// and the first valid spawn in any other loaded scene is kept as a fallback. Points within
        /// 0.1 m of the origin are ignored.
        /// </summary>
        private static bool TryGetLiveSpawn(out Vector3 pos, out float yaw)
        {
            pos = Vector3.zero;
            yaw = 0f;
            if (PvpArena.TryGetSpawn(out pos, out yaw))
                return true;
            if (PvpBalance.TryGetSpawn(out pos, out yaw))
                return true;
            if (PvpLobby.IsSkyLobby())
            {
                if (PvpLobby.TryGetSpawn(out pos, out yaw))
                    return true;
            }

            var want = IslandScene();
            Vector3 fallbackPos = Vector3.zero;
            float fallbackYaw = 0f;
            bool have = false;
            try
            {
                var spawns = UnityEngine.Object.FindObjectsOfType<SpawnManager>();
                if (spawns != null)
                {
                    for (int i = 0; i < spawns.Length; i++)
                    {
                        var sm = spawns[i];
                        if (sm == null || !sm.isActiveAndEnabled) continue;
                        if (!sm.gameObject.scene.IsValid() || !sm.gameObject.scene.isLoaded) continue;
                        var sp = AccessTools.Field(typeof(SpawnManager), "_playerSpawnPoint")
                            .GetValue(sm) as Transform;
                        if (sp == null || sp.position.sqrMagnitude < 0.01f) continue;
                        if (want.IsValid() && sm.gameObject.scene != want)
                        {
                            if (!have)
                            {
                                fallbackPos = sp.position;
                                fallbackYaw = sp.eulerAngles.y;
                                have = true;
                            }
                            continue;
                        }
                        pos = sp.position;
                        yaw = sp.eulerAngles.y;
                        return true;
                    }
                }
            }
            catch { }

            if (have)
            {
                pos = fallbackPos;
                yaw = fallbackYaw;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses Island.CurIsland's scene if there is one, otherwise a loaded scene whose build
        /// index is CurrentIsland() + 1. It returns a default Scene, which is not valid, when
        /// neither is found, and callers treat that as "any scene".
        /// </summary>
        private static Scene IslandScene()
        {
            try
            {
                var cur = Island.CurIsland;
                if (cur != null)
                    return cur.gameObject.scene;
            }
            catch { }

            try
            {
                int want = CurrentIsland() + 1;
                for (int i = 0; i < SceneManager.sceneCount; i++)
                {
                    var s = SceneManager.GetSceneAt(i);
                    if (s.IsValid() && s.isLoaded && s.buildIndex == want)
                        return s;
                }
            }
            catch { }
            return default(Scene);
        }

        /// <summary>
        /// Places players on a ring around the spawn. For 4 players, baseDist = clamp(3 + 1.4) =
        /// 4.4 m and the arc is 90°, so index 0 aims at spawnYaw + 45°. It tries the distances 4.4,
        /// 3.17, 2.2, 1.6 and 0.8 m, each with angle offsets 0, ±18 and ±40°, and takes the first
        /// grounded spot.
        /// </summary>
        private static Vector3 PadSpawn(Vector3 spawn, float spawnYaw, int index, int count,
            float standOff, float water, int mask, out float faceYaw)
        {
            // A count of 0 or less is treated as 1. One player stands on the spawn itself and
            // faces spawnYaw + 180, because the face vector is zero.
            if (count < 1) count = 1;
            Vector3 result = spawn;
            if (count > 1)
            {
                float baseDist = count == 2 ? 3.4f : Mathf.Clamp(3f + count * 0.35f, 3.2f, 5.5f);
                float arc = 360f / count;
                float wish = spawnYaw + index * arc + arc * 0.5f;
                bool ok = false;
                float[] dists = { baseDist, baseDist * 0.72f, baseDist * 0.5f, 1.6f, 0.8f };
                float[] offs = { 0f, 18f, -18f, 40f, -40f };
                for (int d = 0; d < dists.Length && !ok; d++)
                {
                    for (int o = 0; o < offs.Length; o++)
                    {
                        Vector3 dir = Quaternion.Euler(0f, wish + offs[o], 0f) * Vector3.forward;
                        Vector3 around = spawn + dir * dists[d];
                        Vector3 land;
                        if (GroundAt(around, spawn, water, standOff, mask, out land))
                        {
                            result = land;
                            ok = true;
                            break;
                        }
                    }
                }
                // When no ground is found, the player is put 1.4 m to the left of the spawn for
                // index 0, or to the right for any other index, at spawn height, so several
                // players may share a spot.
                if (!ok)
                {
                    Vector3 side = Quaternion.Euler(0f, spawnYaw + (index == 0 ? -90f : 90f), 0f)
                        * Vector3.forward;
                    result = spawn + side * 1.4f;
                    result.y = spawn.y;
                }
            }

            // Each player is turned to face back toward the spawn point.
            Vector3 face = spawn - result;
            face.y = 0f;
            if (face.sqrMagnitude > 0.05f)
                faceYaw = Mathf.Atan2(face.x, face.z) * Mathf.Rad2Deg;
            else
                faceYaw = spawnYaw + 180f;
            return result;
        }

        /// <summary>
        /// Measures how high the spawn point sits above the ground so that pad spots get the same
        /// height above their own ground. For example, a spawn at y 10.5 over ground at 10 gives
        /// 0.5. The value is clamped to 0.04–1.25, and 0.9 is used when no ground is within 3.2 m.
        /// </summary>
        private static float StandOffset(Vector3 spawn)
        {
            int mask = GroundMask();
            RaycastHit hit;
            if (Physics.Raycast(spawn + Vector3.up * 1.4f, Vector3.down, out hit, 3.2f,
                    mask, QueryTriggerInteraction.Ignore))
                return Mathf.Clamp(spawn.y - hit.point.y, 0.04f, 1.25f);
            return 0.9f;
        }

        /// <summary>
        /// Casts from 1.7 m above spawn height down 3.6 m, covering spawn.y + 1.7 to spawn.y − 1.9.
        /// A hit counts only if its surface is flat enough (normal.y ≥ 0.62, at most about 52°), is
        /// at least 0.9 m above water, lies between 1.15 m below and 1.35 m above the spawn, and
        /// has 1.7 m of free headroom. Of these, the hit nearest the spawn's height is chosen,
        /// raised by standOff.
        /// </summary>
        private static bool GroundAt(Vector3 around, Vector3 spawn, float water,
            float standOff, int mask, out Vector3 stand)
        {
            stand = around;
            stand.y = spawn.y;
            var hits = Physics.RaycastAll(
                new Vector3(around.x, spawn.y + 1.7f, around.z),
                Vector3.down, 3.6f, mask, QueryTriggerInteraction.Ignore);
            if (hits == null || hits.Length == 0)
                return false;

            float best = float.MaxValue;
            bool found = false;
            Vector3 bestStand = stand;
            for (int h = 0; h < hits.Length; h++)
            {
                var hit = hits[h];
                if (hit.collider == null) continue;
                if (hit.normal.y < 0.62f) continue;
                if (hit.point.y < water + 0.9f) continue;
                if (hit.point.y > spawn.y + 1.35f) continue;
                if (hit.point.y < spawn.y - 1.15f) continue;
                RaycastHit blocker;
                if (Physics.Raycast(hit.point + Vector3.up * 0.12f, Vector3.up, out blocker,
                        1.7f, mask, QueryTriggerInteraction.Ignore))
                    continue;
                float dy = Mathf.Abs(hit.point.y - spawn.y);
                if (dy < best)
                {
                    best = dy;
                    bestStand = new Vector3(hit.point.x, hit.point.y + standOff, hit.point.z);
                    found = true;
                }
            }
            if (!found) return false;
            stand = bestStand;
            return true;
        }

        /// <summary>
        /// Combines the level and jumpable layer masks. If neither can be read, it uses every layer
        /// except layer 2, Unity's built-in Ignore Raycast layer.
        /// </summary>
        private static int GroundMask()
        {
            int mask = 0;
            try { mask |= (int)GameInfo.LevelLayer; } catch { }
            try { mask |= (int)GameInfo.CanJumpOnLayers; } catch { }
            if (mask == 0)
                mask = ~(1 << 2);
            return mask;
        }

        /// <summary>
        /// Uses the water height at this point, then the global water height, and returns -20 if
        /// both calls throw.
        /// </summary>
        private static float WaterAt(Vector3 at)
        {
            try { return WaterManager.GetWaterHeight(at); }
            catch
            {
                try { return WaterManager.WaterHeight; }
                catch { }
            }
            return -20f;
        }

        /// <summary>
        /// Used only for the lobby log line. It returns the origin when no spawn is found.
        /// </summary>
        private static Vector3 SpawnPos()
        {
            Vector3 p;
            float yaw;
            TryGetLiveSpawn(out p, out yaw);
            return p;
        }

        private static void ReviveAt(Player player, Vector3 pos, float yaw)
        {
            if (player == null || player.Vitals == null) return;
            try { player.Vitals.ServerResetVitals(); } catch { }
        }

        /// <summary>
        /// Drops the player's whole inventory at their slot, keeping the player's rotation.
        /// WipeCombatItems then removes the combat items among them.
        /// </summary>
        private static void StripOnly(Player player, Vector3 pos)
        {
            try
            {
                if (player != null && player.Inventory != null)
                    player.Inventory.ServerDropAll(pos, player.transform.rotation);
            }
            catch { }
        }

        private static void Teleport(Player player, Vector3 pos, float yaw)
        {
            Snap(player, pos, yaw);
            RestorePlayerView(player);
        }

        /// <summary>
        /// Moves the player both with the local teleport and with the server teleport RPC, then
        /// clears their velocity. QuietTeleport stays true for the whole move.
        /// </summary>
        private static void Snap(Player player, Vector3 pos, float yaw)
        {
            if (player == null) return;

            QuietTeleport = true;
            try
            {
                try { player.LocalTeleport(pos, yaw, true); } catch { }

                var server = Server.Instance;
                if (server != null)
                    server.RpcLogic___TeleportPlayer___3852204532(player, pos, yaw);

                StopFall(player);
            }
            finally
            {
                QuietTeleport = false;
            }
        }

        /// <summary>
        /// Returns the camera's yaw, or the fallback when there is no camera object or reading it
        /// throws.
        /// </summary>
        private static float LookYaw(Player player, float fallback)
        {
            try
            {
                if (player != null && player.CamObject != null)
                    return player.CamObject.eulerAngles.y;
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Uses reflection to clear PlayerMovement's private swimming flag and zero its rigidbody
        /// velocity, so that a player who was teleported does not keep falling or swimming. Any
        /// failure is ignored.
        /// </summary>
        private static void StopFall(Player player)
        {
            if (player == null) return;
            try
            {
                var movement = player.Movement;
                if (movement != null)
                    AccessTools.Field(typeof(PlayerMovement), "_isSwimming").SetValue(movement, false);
                var rig = AccessTools.Field(typeof(PlayerMovement), "_rig")
                    .GetValue(movement) as Rigidbody;
                if (rig != null)
                    rig.linearVelocity = Vector3.zero;
            }
            catch { }
        }

        /// <summary>
        /// Uses the same sorted snapshot as PlacePlayersSafely, so each player is frozen at the
        /// slot they were just put on. Players beyond the slots are frozen where they stand, facing
        /// their camera yaw.
        /// </summary>
        private static void CaptureFreeze()
        {
            _freeze.Clear();
            var list = SnapshotPlayers();
            int slot = 0;
            for (int i = 0; i < list.Count; i++)
            {
                Player p = list[i];
                if (p == null) continue;
                Vector3 pos = slot < _roundPos.Count ? _roundPos[slot] : BodyPos(p);
                float yaw = slot < _roundYaw.Count ? _roundYaw[slot] : LookYaw(p, 0f);
                _freeze.Add(new FreezeHold { Player = p, Pos = pos, Yaw = yaw });
                slot++;
            }
        }

        private static void ClearFreeze()
        {
            _freeze.Clear();
        }

        /// <summary>
        /// Runs every frame during the countdown. It stops falling each time, and snaps a player
        /// back only when they have drifted more than 2.5 m horizontally (squared distance above
        /// 6.25). Height changes are ignored, so a 2 m drift is allowed and a 3 m drift is snapped
        /// back.
        /// </summary>
        private static void HoldFrozen()
        {
            if (PvpBoats.IsRound)
                PvpBoats.Hold(freeze: true);
            if (_freeze.Count == 0) return;

            for (int i = 0; i < _freeze.Count; i++)
            {
                var hold = _freeze[i];
                Player player = hold.Player;
                if (player == null) continue;
                StopFall(player);

                Vector3 now = BodyPos(player);
                float dx = now.x - hold.Pos.x;
                float dz = now.z - hold.Pos.z;
                if (dx * dx + dz * dz > 2.5f * 2.5f)
                    Snap(player, hold.Pos, hold.Yaw);
            }
        }

        internal static void RestoreAllViews()
        {
            var list = SnapshotPlayers();
            for (int i = 0; i < list.Count; i++)
                RestorePlayerView(list[i]);
        }

        /// <summary>
        /// Resets the grab pose only for players who are alive, so dead bodies keep their pose.
        /// </summary>
        private static void UnstickAlive()
        {
            var list = SnapshotPlayers();
            for (int i = 0; i < list.Count; i++)
            {
                Player player = list[i];
                if (player == null) continue;
                try
                {
                    if (player.Dying != null && player.Dying.IsDead)
                        continue;
                }
                catch { }
                try
                {
                    if (player.Vitals != null && player.Vitals.Health <= 0)
                        continue;
                }
                catch { }

                PvpGrab.ResetPose(player);
            }
        }

        /// <summary>
        /// Clears PlayerDying's IsDead backing field by reflection, raises the resurrected event
        /// even when the player was not dead, then resets the pose and visuals.
        /// </summary>
        internal static void RestorePlayerView(Player player)
        {
            if (player == null) return;

            try
            {
                if (player.Dying != null && player.Dying.IsDead)
                    AccessTools.Field(typeof(PlayerDying), "<IsDead>k__BackingField")
                        .SetValue(player.Dying, false);
            }
            catch { }

            try { PlayerManager.OnPlayerResurrected(player); } catch { }
            PvpGrab.ResetPose(player);
            RestoreVisuals(player);
        }

        /// <summary>
        /// Unlike RestorePlayerView, this raises the resurrected event only when the player really
        /// was dead, and it leaves the pose and visuals alone.
        /// </summary>
        internal static void ClearDeadFlag(Player player)
        {
            if (player == null || player.Dying == null) return;
            bool dead = false;
            try
            {
                dead = player.Dying.IsDead;
                if (dead)
                    AccessTools.Field(typeof(PlayerDying), "<IsDead>k__BackingField")
                        .SetValue(player.Dying, false);
            }
            catch { }
            if (!dead) return;
            try { PlayerManager.OnPlayerResurrected(player); } catch { }
        }

        /// <summary>
        /// Returns early for a rope-ragdolled player, or for a dead player during a fight, so their
        /// state stays visible. Otherwise it turns the body, hands and other-view model back on.
        /// </summary>
        internal static void RestoreVisuals(Player player)
        {
            if (player == null) return;

            try
            {
                if (PvpGlue.IsRopeRagdolled(player))
                    return;
            }
            catch { }

            try
            {
                if (PvpSession.Phase == PvpPhase.Fighting
                    && player.Dying != null
                    && player.Dying.IsDead)
                    return;
            }
            catch { }

            try
            {
                if (player.Transform != null && player.Transform.gameObject != null)
                    player.Transform.gameObject.SetActive(true);
            }
            catch { }
            try { if (player.Hands != null) player.Hands.ToggleHandMeshes(true); } catch { }
            PvpGrab.UnstickArms(player);
            try
            {
                if (player.Other != null && player.Other.Transform != null)
                    player.Other.Transform.gameObject.SetActive(true);
            }
            catch { }

            // The camera and UI steps below only apply to the local player, and are skipped during
            // MatchOver so that the winner camera keeps control.
            if (player != Player.LocalPlayer)
                return;
            if (PvpSession.Phase == PvpPhase.MatchOver)
                return;

            try { Player.ToggleLocalPlayer(true); } catch { }
            try { if (player.DeathCam != null) player.DeathCam.DisableDeathCam(); } catch { }
            try { PlayerUI.ToggleDeathUI(false); } catch { }

            // Turns on the private list of first-person objects and turns off the third-person
            // ones by reflection, which puts the local player back in normal first-person view.
            try
            {
                var list = AccessTools.Field(typeof(Player), "_localObjects").GetValue(player)
                    as List<GameObject>;
                if (list != null)
                    for (int i = 0; i < list.Count; i++)
                        if (list[i] != null) list[i].SetActive(true);
            }
            catch { }
            try
            {
                var list = AccessTools.Field(typeof(Player), "_otherObjects").GetValue(player)
                    as List<GameObject>;
                if (list != null)
                    for (int i = 0; i < list.Count; i++)
                        if (list[i] != null) list[i].SetActive(false);
            }
            catch { }
            try
            {
                if (player.Camera != null && player.Camera.Cam != null)
                    player.SetCurCam(player.Camera.Cam);
            }
            catch { }
        }

        /// <summary>
        /// Clears the prefab cache and the special-weapon count for the round before a new rain
        /// coroutine starts.
        /// </summary>
        private void StartRain()
        {
            StopRain();
            _dropPrefabs = null;
            _customsThisRound = 0;
            _rain = StartCoroutine(RainWeapons());
        }

        private void StopRain()
        {
            if (_rain == null) return;
            StopCoroutine(_rain);
            _rain = null;
        }

        /// <summary>
        /// Sends an opening burst of max(2, 2 × players) drops 0.14 s apart; 3 players give 6
        /// drops. After that, one drop follows every 6–11 s while the match is in its fighting
        /// phase.
        /// </summary>
        private IEnumerator RainWeapons()
        {
            yield return new WaitForSeconds(0.25f);

            int first = Mathf.Max(2, PlayerCount() * 2);
            for (int i = 0; i < first; i++)
            {
                DropOneWeapon();
                yield return new WaitForSeconds(0.14f);
            }

            while (PvpSession.MatchRunning && PvpSession.Phase == PvpPhase.Fighting)
            {
                yield return new WaitForSeconds(UnityEngine.Random.Range(6f, 11f));
                if (PvpSession.Phase == PvpPhase.Fighting)
                    DropOneWeapon();
            }

            _rain = null;
        }

        /// <summary>
        /// Prefers the Transform property that Player exposes, and falls back to the component's
        /// own transform.
        /// </summary>
        private static Vector3 BodyPos(Player p)
        {
            if (p == null) return Vector3.zero;
            try
            {
                if (p.Transform != null)
                    return p.Transform.position;
            }
            catch { }
            return p.transform.position;
        }

        /// <summary>
        /// Arena and balance maps use tighter drop ranges than a full island.
        /// </summary>
        private static Vector3 PickDropLand()
        {
            List<Vector3> spots = AlivePositions();
            if (PvpArena.IsActive || PvpBalance.IsActive)
                return PickArenaDrop(spots);
            return PickIslandDrop(spots);
        }

        /// <summary>
        /// Tries 28 random spots. A spot is kept only if it is walkable and at least 1.15 m
        /// horizontally from every living player. After that it falls back to a random arena drop,
        /// and then to the players' midpoint.
        /// </summary>
        private static Vector3 PickArenaDrop(List<Vector3> spots)
        {
            int mask = DropMask();
            Vector3 mid = MidpointOf(spots, DropOrigin());
            for (int attempt = 0; attempt < 28; attempt++)
            {
                Vector3 wish = RandomArenaWish(spots, mid, attempt);
                Vector3 spot;
                if (!DropWalkable(wish, mask, out spot)) continue;
                if (NearestHoriz(spot, spots) < 1.15f) continue;
                return spot;
            }
            Vector3 arena;
            if (PvpArena.TryRandomDrop(out arena))
                return arena;
            return mid;
        }

        /// <summary>
        /// Picks the mode from (attempt + random 0–3) mod 4. Mode 0 lands 1.4–5.5 m from a player,
        /// mode 1 lands near a point between two random players (they may be the same one), and
        /// mode 2 lands 0.8–8.5 m from the midpoint. Anything else, including mode 1 with fewer
        /// than two players, uses a random arena drop or a point 2–10 m from the midpoint.
        /// </summary>
        private static Vector3 RandomArenaWish(List<Vector3> spots, Vector3 mid, int attempt)
        {
            int mode = (attempt + UnityEngine.Random.Range(0, 4)) % 4;
            if (spots.Count == 0) mode = 3;

            if (mode == 0 && spots.Count > 0)
            {
                Vector3 a = spots[UnityEngine.Random.Range(0, spots.Count)];
                float ang = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
                float dist = UnityEngine.Random.Range(1.4f, 5.5f);
                return a + new Vector3(Mathf.Cos(ang) * dist, 0f, Mathf.Sin(ang) * dist);
            }
            if (mode == 1 && spots.Count >= 2)
            {
                Vector3 a = spots[UnityEngine.Random.Range(0, spots.Count)];
                Vector3 b = spots[UnityEngine.Random.Range(0, spots.Count)];
                Vector3 between = Vector3.Lerp(a, b, UnityEngine.Random.Range(0.2f, 0.8f));
                float ang = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
                float dist = UnityEngine.Random.Range(0.4f, 4.2f);
                return between + new Vector3(Mathf.Cos(ang) * dist, 0f, Mathf.Sin(ang) * dist);
            }
            if (mode == 2)
            {
                float ang = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
                float dist = UnityEngine.Random.Range(0.8f, 8.5f);
                return mid + new Vector3(Mathf.Cos(ang) * dist, 0f, Mathf.Sin(ang) * dist);
            }

            Vector3 any;
            if (PvpArena.TryRandomDrop(out any))
                return any;
            float fallbackAng = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
            float fallbackDist = UnityEngine.Random.Range(2f, 10f);
            return mid + new Vector3(Mathf.Cos(fallbackAng) * fallbackDist, 0f, Mathf.Sin(fallbackAng) * fallbackDist);
        }

        /// <summary>
        /// Adds the island spawn to the players' positions. span starts at 22 and grows to 1.7 ×
        /// the farthest horizontal distance + 10, clamped to 22–52; a player 15 m from the midpoint
        /// gives 35.5. It makes 28 tries, each at least 1.8 m from every spot.
        /// </summary>
        private static Vector3 PickIslandDrop(List<Vector3> spots)
        {
            Vector3 spawn;
            float yaw;
            if (TryIslandSpawnPoint(out spawn, out yaw) && spawn.sqrMagnitude > 0.01f)
                spots.Add(spawn);

            Vector3 mid = MidpointOf(spots, DropOrigin());
            float span = 22f;
            for (int i = 0; i < spots.Count; i++)
            {
                Vector3 d = spots[i] - mid;
                d.y = 0f;
                span = Mathf.Max(span, d.magnitude * 1.7f + 10f);
            }
            span = Mathf.Clamp(span, 22f, 52f);

            int mask = DropMask();
            for (int attempt = 0; attempt < 28; attempt++)
            {
                Vector3 wish = RandomIslandWish(spots, mid, span, attempt);
                Vector3 spot;
                if (!DropWalkable(wish, mask, out spot)) continue;
                if (NearestHoriz(spot, spots) < 1.8f) continue;
                return spot;
            }
            return mid;
        }

        /// <summary>
        /// Uses the same modes as RandomArenaWish but with wider ranges. The last mode steps
        /// through eight 45° sectors: _dropSector 2 gives an angle of 90–135°, at a radius from
        /// 0.12 × span to span.
        /// </summary>
        private static Vector3 RandomIslandWish(List<Vector3> spots, Vector3 mid, float span, int attempt)
        {
            int mode = (attempt + UnityEngine.Random.Range(0, 4)) % 4;
            if (spots.Count == 0) mode = 3;

            if (mode == 0 && spots.Count > 0)
            {
                Vector3 a = spots[UnityEngine.Random.Range(0, spots.Count)];
                float ang = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
                float dist = UnityEngine.Random.Range(2.5f, 14f);
                return a + new Vector3(Mathf.Cos(ang) * dist, 0f, Mathf.Sin(ang) * dist);
            }
            if (mode == 1 && spots.Count >= 2)
            {
                Vector3 a = spots[UnityEngine.Random.Range(0, spots.Count)];
                Vector3 b = spots[UnityEngine.Random.Range(0, spots.Count)];
                Vector3 between = Vector3.Lerp(a, b, UnityEngine.Random.Range(0.15f, 0.85f));
                float ang = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
                float dist = UnityEngine.Random.Range(1f, 10f);
                return between + new Vector3(Mathf.Cos(ang) * dist, 0f, Mathf.Sin(ang) * dist);
            }
            if (mode == 2)
            {
                float ang = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
                float dist = UnityEngine.Random.Range(span * 0.05f, span * 0.55f);
                return mid + new Vector3(Mathf.Cos(ang) * dist, 0f, Mathf.Sin(ang) * dist);
            }

            float w = ((_dropSector++ % 8) + UnityEngine.Random.value) * 45f * Mathf.Deg2Rad;
            float r = UnityEngine.Random.Range(span * 0.12f, span);
            return mid + new Vector3(Mathf.Cos(w) * r, 0f, Mathf.Sin(w) * r);
        }

        /// <summary>
        /// Returns the fallback for an empty list, so callers never divide by zero.
        /// </summary>
        private static Vector3 MidpointOf(List<Vector3> spots, Vector3 fallback)
        {
            if (spots == null || spots.Count == 0) return fallback;
            Vector3 mid = Vector3.zero;
            for (int i = 0; i < spots.Count; i++) mid += spots[i];
            return mid / spots.Count;
        }

        /// <summary>
        /// Returns 999 when there are no spots, so the distance checks in the drop pickers always
        /// pass.
        /// </summary>
        private static float NearestHoriz(Vector3 point, List<Vector3> spots)
        {
            if (spots == null || spots.Count == 0) return 999f;
            float best = float.PositiveInfinity;
            for (int i = 0; i < spots.Count; i++)
            {
                Vector3 d = point - spots[i];
                d.y = 0f;
                float h = d.magnitude;
                if (h < best) best = h;
            }
            return best;
        }

        /// <summary>
        /// Returns a fresh list of living players' positions, leaving out the dead and anyone
        /// within 0.1 m of the origin. PickIslandDrop adds to this list.
        /// </summary>
        private static List<Vector3> AlivePositions()
        {
            var list = new List<Vector3>();
            var players = SnapshotPlayers();
            for (int i = 0; i < players.Count; i++)
            {
                Player p = players[i];
                if (p == null) continue;
                try
                {
                    if (p.Vitals != null && p.Vitals.Health <= 0)
                        continue;
                }
                catch { }
                Vector3 pos = BodyPos(p);
                if (pos.sqrMagnitude < 0.01f) continue;
                list.Add(pos);
            }
            return list;
        }

        /// <summary>
        /// Builds the same layer mask as GroundMask.
        /// </summary>
        private static int DropMask()
        {
            int mask = 0;
            try { mask |= (int)GameInfo.LevelLayer; } catch { }
            try { mask |= (int)GameInfo.CanJumpOnLayers; } catch { }
            if (mask == 0)
                mask = ~(1 << 2);
            return mask;
        }

        /// <summary>
        /// Casts from 18 m above down 46 m, covering +18 to −28. Hits are sorted highest first, and
        /// the first one with normal.y ≥ 0.35 that lies 0.45 m or more above the water is used, so
        /// tops of structures are preferred. If the water height cannot be read, it stays at -999
        /// and the water check is skipped.
        /// </summary>
        private static bool DropWalkable(Vector3 around, int mask, out Vector3 land)
        {
            land = around;
            float water = -999f;
            try { water = WaterManager.GetWaterHeight(around); }
            catch
            {
                try { water = WaterManager.WaterHeight; } catch { }
            }

            var hits = Physics.RaycastAll(
                around + Vector3.up * 18f,
                Vector3.down,
                46f,
                mask,
                QueryTriggerInteraction.Ignore);

            if (hits == null || hits.Length == 0) return false;
            Array.Sort(hits, delegate (RaycastHit a, RaycastHit b)
            {
                return b.point.y.CompareTo(a.point.y);
            });

            for (int h = 0; h < hits.Length; h++)
            {
                var hit = hits[h];
                if (hit.collider == null) continue;
                if (hit.normal.y < 0.35f) continue;
                if (water > -900f && hit.point.y < water + 0.45f) continue;
                land = hit.point;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the average position of living players, then the local player's position, then
        /// the island spawn, and finally the origin.
        /// </summary>
        private static Vector3 DropOrigin()
        {
            Vector3 sum = Vector3.zero;
            int n = 0;
            var players = SnapshotPlayers();
            for (int i = 0; i < players.Count; i++)
            {
                Player p = players[i];
                if (p == null) continue;
                try
                {
                    if (p.Vitals != null && p.Vitals.Health <= 0)
                        continue;
                }
                catch { }
                Vector3 pos = BodyPos(p);
                if (pos.sqrMagnitude < 0.01f) continue;
                sum += pos;
                n++;
            }
            if (n > 0)
                return sum / n;
            if (Player.LocalPlayer != null)
                return BodyPos(Player.LocalPlayer);
            Vector3 spawn;
            float yaw;
            if (TryIslandSpawnPoint(out spawn, out yaw))
                return spawn;
            return Vector3.zero;
        }

        /// <summary>
        /// Unlike TryGetLiveSpawn, this ignores arenas and has no fallback to other scenes. It
        /// returns the first non-origin spawn point in the island scene, or in any scene when no
        /// island scene is known.
        /// </summary>
        private static bool TryIslandSpawnPoint(out Vector3 pos, out float yaw)
        {
            pos = Vector3.zero;
            yaw = 0f;
            try
            {
                var spawns = UnityEngine.Object.FindObjectsOfType<SpawnManager>();
                if (spawns == null) return false;
                var want = IslandScene();
                for (int i = 0; i < spawns.Length; i++)
                {
                    var sm = spawns[i];
                    if (sm == null || !sm.isActiveAndEnabled) continue;
                    if (want.IsValid() && sm.gameObject.scene != want) continue;
                    var sp = AccessTools.Field(typeof(SpawnManager), "_playerSpawnPoint")
                        .GetValue(sm) as Transform;
                    if (sp == null) continue;
                    pos = sp.position;
                    yaw = sp.eulerAngles.y;
                    if (pos.sqrMagnitude > 0.01f)
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Places a drop near players, spawns it high above, registers it on the network and starts
        /// it falling. Without a server instance nothing happens.
        /// </summary>
        private static void DropOneWeapon()
        {
            var server = Server.Instance;
            if (server == null) return;

            Vector3 land = PickDropLand();
            if (land.sqrMagnitude < 0.01f)
                land = DropOrigin();
            // Weapons spawn 11–16 m above the landing point, and SlowDrop slows their fall: it caps
            // their fall speed and, for the first half second, snaps them back if something pushes
            // them 2 m or more from the spawn point.
            Vector3 pos = land + Vector3.up * UnityEngine.Random.Range(11f, 16f);
            Quaternion rot = Quaternion.Euler(
                UnityEngine.Random.Range(0f, 360f),
                UnityEngine.Random.Range(0f, 360f),
                UnityEngine.Random.Range(0f, 360f));

            bool wantPistol = false;
            bool wantRifle = false;
            bool wantKnife = false;
            bool wantGlue = false;
            Item prefab = null;
            // At most one special weapon per round. Each drop has a 2.2% chance, and the pity rule
            // forces one; the four kinds are equally likely, since Range(0, 4) never returns 4. If
            // the chosen prefab is null, the flags are cleared and a normal deck prefab is used
            // instead.
            if (_customsThisRound < 1)
            {
                if (NeedCustomPity()
                    || UnityEngine.Random.value < 0.022f)
                {
                    int pick = UnityEngine.Random.Range(0, 4);
                    if (pick == 0)
                    {
                        wantPistol = true;
                        prefab = PvpBoom.PistolPrefab();
                    }
                    else if (pick == 1)
                    {
                        wantRifle = true;
                        prefab = PvpSpike.RiflePrefab();
                    }
                    else if (pick == 2)
                    {
                        wantKnife = true;
                        prefab = PvpCloak.KnifePrefab();
                    }
                    else
                    {
                        wantGlue = true;
                        // The fourth special pick is PvpGlue's rope pistol, tracked with wantGlue.
                        prefab = PvpGlue.PistolPrefab();
                    }
                }
            }
            if (prefab == null)
            {
                wantPistol = wantRifle = wantKnife = wantGlue = false;
                prefab = NextDropPrefab();
            }
            if (prefab == null) return;

            Item spawned = UnityEngine.Object.Instantiate(prefab, pos, rot);
            if (spawned == null) return;
            // Unparents the item and sets its position both before and after Server.Spawn, so the
            // networked object starts at the drop height.
            spawned.transform.SetParent(null, true);
            spawned.transform.position = pos;

            server.Spawn(spawned.gameObject);
            spawned.transform.position = pos;

            // The special-weapon counts go up only when a special really spawned. Only normal
            // drops get random attachments.
            if (wantPistol)
            {
                PvpBoom.RegisterSpawned(spawned);
                _customsThisRound++;
                _customsThisMatch++;
            }
            else if (wantRifle)
            {
                PvpSpike.RegisterSpawned(spawned);
                _customsThisRound++;
                _customsThisMatch++;
            }
            else if (wantKnife)
            {
                PvpCloak.RegisterSpawned(spawned);
                _customsThisRound++;
                _customsThisMatch++;
            }
            else if (wantGlue)
            {
                PvpGlue.RegisterSpawned(spawned);
                _customsThisRound++;
                _customsThisMatch++;
            }
            else
            {
                RollAttachments(spawned);
            }

            var slow = spawned.gameObject.AddComponent<SlowDrop>();
            slow.HoldPos = pos;

            KickWeaponDown(spawned);
        }

        /// <summary>
        /// Forces a special weapon from round 16 on when none has spawned yet in the match.
        /// </summary>
        private static bool NeedCustomPity()
        {
            return _customsThisMatch == 0 && PvpSession.Round >= 16;
        }

        /// <summary>
        /// Reads the Attachments' private lists by reflection and rolls each part on its own: sight
        /// 82%, barrel 68%, laser 50%, extended mag 50% (with ammo refilled to the larger magazine
        /// size), and bullet upgrades 48%. Any error stops the rest without failing the drop.
        /// </summary>
        private static void RollAttachments(Item item)
        {
            if (item == null) return;

            try
            {
                var weapon = item.Weapon;
                if (weapon == null)
                    weapon = item.GetComponentInChildren<Weapon>(true);
                if (weapon == null) return;

                Attachments att = weapon.Attachments;
                if (att == null) return;

                var sights = AccessTools.Field(typeof(Attachments), "_sights").GetValue(att)
                    as System.Collections.IList;
                AttachmentInfo sight = PickAttachInfo(sights);
                if (sight != null && UnityEngine.Random.value < 0.82f)
                    att.SetAttachment(sight);

                var barrels = AccessTools.Field(typeof(Attachments), "_barrelAttachments")
                    .GetValue(att) as System.Collections.IList;
                AttachmentInfo barrel = PickAttachInfo(barrels);
                if (barrel != null && UnityEngine.Random.value < 0.68f)
                    att.SetAttachment(barrel);

                var laser = AccessTools.Field(typeof(Attachments), "_laserSight").GetValue(att)
                    as LaserSight;
                if (laser != null && laser.Info != null && UnityEngine.Random.value < 0.5f)
                    att.SetAttachment(laser.Info);

                var extended = AccessTools.Field(typeof(Attachments), "_extendedMagInfo").GetValue(att)
                    as AttachmentInfo;
                if (extended != null && UnityEngine.Random.value < 0.5f)
                {
                    try
                    {
                        att.SetAttachment(extended);
                    }
                    catch
                    {
                        var mag = AccessTools.Field(typeof(Attachments), "_syncedExtendedMag")
                            .GetValue(att);
                        if (mag != null)
                            AccessTools.Property(mag.GetType(), "Value").SetValue(mag, true);
                    }
                    try { AccessTools.Property(typeof(Weapon), "Ammo").SetValue(weapon, att.AmmoPerMag); }
                    catch { }
                }

                var bullets = AccessTools.Field(typeof(Attachments), "_bulletUpgrades")
                    .GetValue(att) as BulletUpgrade[];
                // Needs at least two upgrade levels. The count is 1 to Length − 1, so 4 levels
                // give 1–3 upgrades.
                if (bullets != null && bullets.Length > 1 && UnityEngine.Random.value < 0.48f)
                {
                    int n = UnityEngine.Random.Range(1, bullets.Length);
                    for (int b = 0; b < n; b++)
                        att.UpgradeBullets();
                }
            }
            catch { }
        }

        /// <summary>
        /// Keeps only entries that are Attachment objects with an Info and picks one at random. It
        /// returns null when none qualify.
        /// </summary>
        private static AttachmentInfo PickAttachInfo(System.Collections.IList list)
        {
            if (list == null || list.Count == 0) return null;
            var infos = new List<AttachmentInfo>();
            for (int i = 0; i < list.Count; i++)
            {
                var att = list[i] as Attachment;
                if (att == null || att.Info == null) continue;
                infos.Add(att.Info);
            }
            if (infos.Count == 0) return null;
            return infos[UnityEngine.Random.Range(0, infos.Count)];
        }

        /// <summary>
        /// Turns physics on, sets damping, gives the item a 3.4 m/s downward start and a random
        /// spin of up to 1.4 rad/s.
        /// </summary>
        private static void KickWeaponDown(Item spawned)
        {
            try
            {
                if (spawned.RigidbodySync != null)
                    spawned.RigidbodySync.SetKinematic(false);
                var rig = spawned.Rig;
                if (rig == null) return;
                rig.isKinematic = false;
                rig.useGravity = true;
                rig.linearDamping = 0.8f;
                rig.angularDamping = 0.9f;
                rig.linearVelocity = new Vector3(0f, -3.4f, 0f);
                rig.angularVelocity = UnityEngine.Random.insideUnitSphere * 1.4f;
            }
            catch { }
        }

        /// <summary>
        /// Gathers items both from ItemManager and from a scene search, avoiding duplicates. It
        /// removes each combat item from its holder's inventory before destroying it, and leaves
        /// non-combat items alone.
        /// </summary>
        private static void WipeCombatItems()
        {
            var list = new List<Item>();
            try
            {
                var items = ItemManager.Items;
                if (items != null)
                    foreach (var kv in items)
                        if (kv.Value != null) list.Add(kv.Value);
            }
            catch { }
            try
            {
                var all = UnityEngine.Object.FindObjectsOfType<Item>();
                if (all != null)
                    for (int i = 0; i < all.Length; i++)
                        if (all[i] != null && !list.Contains(all[i])) list.Add(all[i]);
            }
            catch { }

            // The special weapon states are cleared before the items are destroyed, and clients
            // are told to reset them.
            PvpBoom.Wipe();
            PvpSpike.Wipe();
            PvpCloak.Wipe();
            PvpGlue.Wipe();
            if (IsHost())
                PvpSync.Send("gluereset");

            for (int i = 0; i < list.Count; i++)
            {
                Item item = list[i];
                if (item == null) continue;
                if (!IsCombatDrop(item)) continue;
                try
                {
                    if (item.Holder != null && item.Holder.Inventory != null)
                        item.Holder.Inventory.RemoveItem(item);
                }
                catch { }
                try { item.DestroyItem(0, 255); } catch { }
            }
        }

        /// <summary>
        /// Deals prefabs like a deck: each one comes up once before the list is shuffled again. It
        /// returns null when the pool is empty.
        /// </summary>
        private static Item NextDropPrefab()
        {
            var pool = DroppablePrefabs();
            if (pool == null || pool.Count == 0) return null;
            if (_dropAt >= pool.Count)
            {
                Shuffle(pool);
                _dropAt = 0;
            }
            return pool[_dropAt++];
        }

        /// <summary>
        /// An in-place Fisher–Yates shuffle. The integer Range excludes its upper bound, so j runs
        /// from 0 to i.
        /// </summary>
        private static void Shuffle(List<Item> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                Item tmp = list[i];
                list[i] = list[j];
                list[j] = tmp;
            }
        }

        /// <summary>
        /// Returns the cached pool when it has items. Otherwise it gathers prefabs from the
        /// spawnable map, the item table, Resources, shop items, every loaded Item and the fallback
        /// names. Items with an ID are keyed by ID, so a later source replaces an earlier one.
        /// Name-keyed items are added only if not already in the list.
        /// </summary>
        private static List<Item> DroppablePrefabs()
        {
            if (_dropPrefabs != null && _dropPrefabs.Count > 0)
                return _dropPrefabs;

            var byId = new Dictionary<byte, Item>();
            var byName = new Dictionary<string, Item>();

            try
            {
                var map = AccessTools.Field(typeof(GameInfo), "_nameToSpawnable")
                    .GetValue(null) as Dictionary<string, Item>;
                if (map != null)
                    foreach (var kv in map)
                        ConsiderDrop(kv.Value, byId, byName);
            }
            catch { }
            try
            {
                var all = AccessTools.Field(typeof(GameInfo), "_allItems")
                    .GetValue(null) as Dictionary<byte, Item>;
                if (all != null)
                    foreach (var kv in all)
                        ConsiderDrop(kv.Value, byId, byName);
            }
            catch { }
            try
            {
                var loaded = Resources.LoadAll<Item>("");
                if (loaded != null)
                    for (int i = 0; i < loaded.Length; i++)
                        ConsiderDrop(loaded[i], byId, byName);
            }
            catch { }
            try
            {
                var purchasables = UnityEngine.Object.FindObjectsOfType<ItemPurchasable>(true);
                if (purchasables != null)
                {
                    var f = AccessTools.Field(typeof(ItemPurchasable), "_itemToPurchase");
                    for (int i = 0; i < purchasables.Length; i++)
                    {
                        if (purchasables[i] == null || f == null) continue;
                        var it = f.GetValue(purchasables[i]) as Item;
                        ConsiderDrop(it, byId, byName);
                    }
                }
            }
            catch { }
            try
            {
                var all = Resources.FindObjectsOfTypeAll<Item>();
                if (all != null)
                    for (int i = 0; i < all.Length; i++)
                        ConsiderDrop(all[i], byId, byName);
            }
            catch { }
            foreach (string weapon in FallbackWeapons)
            {
                try { ConsiderDrop(GameInfo.GetSpawnable(weapon), byId, byName); }
                catch { }
            }

            var list = new List<Item>();
            foreach (var kv in byId)
                list.Add(kv.Value);
            foreach (var kv in byName)
            {
                bool dup = false;
                for (int i = 0; i < list.Count; i++)
                    if (list[i] == kv.Value) { dup = true; break; }
                if (!dup) list.Add(kv.Value);
            }
            Shuffle(list);
            _dropPrefabs = list;
            _dropAt = 0;

            var names = new System.Text.StringBuilder();
            for (int i = 0; i < list.Count; i++)
            {
                if (i > 0) names.Append(", ");
                names.Append(list[i] != null ? list[i].name : "?");
            }
            Debug.Log("[HowToFishPvp] Combat drops: " + list.Count + " [" + names + "]");
            return list;
        }

        /// <summary>
        /// Skips scene instances, so that only prefab assets, whose scene is not valid, enter the
        /// pool. A non-zero ID is the key; otherwise the lowercased name without spaces is used, so
        /// "Brass Knuckles" becomes "brassknuckles".
        /// </summary>
        private static void ConsiderDrop(Item item, Dictionary<byte, Item> byId,
            Dictionary<string, Item> byName)
        {
            if (item == null || !IsCombatDrop(item)) return;
            try
            {
                if (item.gameObject.scene.IsValid() && item.gameObject.scene.isLoaded)
                    return;
            }
            catch { }
            try
            {
                byte id = item.ID;
                if (id != 0)
                {
                    byId[id] = item;
                    return;
                }
            }
            catch { }
            string key = item.name.Replace(" ", "").ToLowerInvariant();
            if (!string.IsNullOrEmpty(key))
                byName[key] = item;
        }

        /// <summary>
        /// Exclusions come first: quest items, creatures, rods, and names with bait, hook,
        /// attachment, ammo, skin, packed or backup. Then weapon, melee or explosive components,
        /// the Weapon type, or weapon words in the name make the item count. Any exception counts
        /// as not a combat drop.
        /// </summary>
        private static bool IsCombatDrop(Item item)
        {
            if (item == null) return false;
            try
            {
                if (item.IsQuestItem) return false;
                if (item.Fish != null || item.Bird != null || item.Creature != null
                    || item.DeadPlayer != null)
                    return false;
                if (item.FishingRod != null) return false;

                string n = item.name.ToLowerInvariant();
                if (n.IndexOf("bait") >= 0 || n.IndexOf("hook") >= 0
                    || n.IndexOf("attachment") >= 0)
                    return false;
                if (n.IndexOf("ammo") >= 0 || n.IndexOf("skin") >= 0)
                    return false;
                if (n.IndexOf("packed") >= 0 || n.IndexOf("backup") >= 0)
                    return false;

                if (item.Weapon != null || item.Melee != null || item.Explosive != null)
                    return true;
                if (item.GetComponentInChildren<Weapon>(true) != null)
                    return true;
                if (item.GetComponentInChildren<Melee>(true) != null)
                    return true;
                if (item.GetComponentInChildren<Explosive>(true) != null)
                    return true;

                if (item.Type == ItemType.Weapon)
                    return true;
                if (n.IndexOf("pistol") >= 0 || n.IndexOf("rifle") >= 0
                    || n.IndexOf("shotgun") >= 0)
                    return true;
                if (n.IndexOf("sniper") >= 0 || n.IndexOf("smg") >= 0
                    || n.IndexOf("revolver") >= 0)
                    return true;
                if (n.IndexOf("knife") >= 0 || n.IndexOf("dynamite") >= 0
                    || n.IndexOf("grenade") >= 0)
                    return true;
                if (n.IndexOf("knuckle") >= 0 || n.IndexOf("crossbow") >= 0)
                    return true;
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Unlocks all islands, records the target in the save, turns on player teleporting, asks
        /// the server to spawn the island when it is initialized, then loads it locally and raises
        /// the island-change event.
        /// </summary>
        internal static void GoToIsland(byte island)
        {
            byte from = CurrentIsland();
            UnlockAllIslands();

            try
            {
                var save = SaveManager.CurServerSave;
                if (save != null)
                    save.SpawnedIsland = island;
            }
            catch { }

            OnlineIslandManager.ToggleTeleportPlayers(true);

            if (OnlineIslandManager.Instance != null && OnlineIslandManager.Instance.IsServerInitialized)
                OnlineIslandManager.Instance.SpawnIsland(island);

            IslandManager.LoadIsland(island);
            IslandManager.OnIslandChange(island);

            Debug.Log("[HowToFishPvp] GoToIsland " + island + " from " + from);
        }

        /// <summary>
        /// Returns 255 when there is no online island manager or reading it fails. Callers treat
        /// 255 as unknown.
        /// </summary>
        private static byte CurrentIsland()
        {
            try
            {
                if (OnlineIslandManager.Instance != null)
                    return OnlineIslandManager.CurIsland;
            }
            catch { }
            return 255;
        }

        /// <summary>
        /// Disables interaction on every purchasable, hides its outline models and deactivates it.
        /// It only runs while the mode is queued, and Update calls it every 1.25 s to catch objects
        /// that appear later.
        /// </summary>
        internal static void HideShops()
        {
            if (!PvpSession.Queued) return;
            HideNpcsAndGambling();
            HideBoatsAndRadios();
            try
            {
                var purchasables = UnityEngine.Object.FindObjectsOfType<Purchasable>();
                if (purchasables == null) return;
                for (int i = 0; i < purchasables.Length; i++)
                {
                    var p = purchasables[i];
                    if (p == null) continue;
                    try { p.ToggleIsInteractable(false); } catch { }
                    FieldInfo f = AccessTools.Field(typeof(Interactable), "_modelsToOutline");
                    var models = f != null
                        ? f.GetValue(p) as GameObject[]
                        : null;
                    if (models != null)
                        for (int m = 0; m < models.Length; m++)
                            if (models[m] != null) models[m].SetActive(false);
                    if (p.gameObject.activeSelf)
                        p.gameObject.SetActive(false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Hides boats and boat triggers that PvpBoats does not keep. Only the host destroys radio
        /// items, but every instance hides the radio and its item object.
        /// </summary>
        private static void HideBoatsAndRadios()
        {
            try
            {
                var boat = BoatManager.Boat;
                if (boat != null && !PvpBoats.Keep(boat))
                    HideGo(boat.gameObject);
            }
            catch { }

            try
            {
                var boats = UnityEngine.Object.FindObjectsOfType<Boat>();
                if (boats != null)
                {
                    for (int i = 0; i < boats.Length; i++)
                        if (boats[i] != null && !PvpBoats.Keep(boats[i]))
                            HideGo(boats[i].gameObject);
                }
                var driving = UnityEngine.Object.FindObjectsOfType<SelfDrivingBoat>();
                HideComponents(driving);
                var boarders = UnityEngine.Object.FindObjectsOfType<BoatInteractable>();
                if (boarders != null)
                {
                    for (int i = 0; i < boarders.Length; i++)
                    {
                        if (boarders[i] != null && !PvpBoats.KeepGo(boarders[i].gameObject))
                            HideGo(boarders[i].gameObject);
                    }
                }
                var triggers = UnityEngine.Object.FindObjectsOfType<BoatTrigger>();
                if (triggers != null)
                {
                    for (int i = 0; i < triggers.Length; i++)
                    {
                        if (triggers[i] != null && !PvpBoats.KeepGo(triggers[i].gameObject))
                            HideGo(triggers[i].gameObject);
                    }
                }
            }
            catch { }

            Radio[] radios = null;
            try { radios = UnityEngine.Object.FindObjectsOfType<Radio>(); }
            catch { }
            if (radios == null) return;

            bool host = false;
            try { host = IsHost(); } catch { }

            for (int i = 0; i < radios.Length; i++)
            {
                var radio = radios[i];
                if (radio == null) continue;

                Item item = null;
                try { item = radio.GetComponent<Item>(); }
                catch { }
                if (item == null)
                {
                    try { item = radio.GetComponentInParent<Item>(); }
                    catch { }
                }

                if (host && item != null)
                {
                    try
                    {
                        if (item.Holder != null && item.Holder.Inventory != null)
                            item.Holder.Inventory.RemoveItem(item);
                    }
                    catch { }
                    try { item.DestroyItem(0, 255); } catch { }
                }

                HideGo(radio.gameObject);
                if (item != null)
                    HideGo(item.gameObject);
            }
        }

        /// <summary>
        /// Deactivates only objects that are active themselves, so inactive ones are not set again.
        /// </summary>
        private static void HideGo(GameObject go)
        {
            if (go == null || !go.activeSelf) return;
            go.SetActive(false);
        }

        /// <summary>
        /// Hides NPCs, quest givers and casino objects. All the searches share one try block.
        /// </summary>
        private static void HideNpcsAndGambling()
        {
            try
            {
                var npcs = UnityEngine.Object.FindObjectsOfType<NPC>();
                HideComponents(npcs);
                var npcInteract = UnityEngine.Object.FindObjectsOfType<NPCInteractable>();
                HideComponents(npcInteract);
                var quest = UnityEngine.Object.FindObjectsOfType<QuestInteractable>();
                HideComponents(quest);
                var slots = UnityEngine.Object.FindObjectsOfType<SlotMachine>();
                HideComponents(slots);
                var cards = UnityEngine.Object.FindObjectsOfType<CasinoBox>();
                HideComponents(cards);
                var casinos = UnityEngine.Object.FindObjectsOfType<LocalCasino>();
                HideComponents(casinos);
                var bets = UnityEngine.Object.FindObjectsOfType<BetButton>();
                HideComponents(bets);
            }
            catch { }
        }

        /// <summary>
        /// Disables the Interactable on the component or on its object, then deactivates the
        /// object.
        /// </summary>
        private static void HideComponents(UnityEngine.Component[] found)
        {
            if (found == null) return;
            for (int i = 0; i < found.Length; i++)
            {
                UnityEngine.Component c = found[i];
                if (c == null) continue;
                try
                {
                    Interactable it = c as Interactable;
                    if (it == null)
                        it = c.GetComponent<Interactable>();
                    if (it != null)
                        it.ToggleIsInteractable(false);
                }
                catch { }
                if (c.gameObject.activeSelf)
                    c.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Uses 255 as the unlock index and as the save's highest island.
        /// </summary>
        internal static void UnlockAllIslands()
        {
            if (OnlineIslandManager.Instance != null)
                OnlineIslandManager.Instance.UnlockIsland(255);
            var save = SaveManager.CurServerSave;
            if (save != null)
                save.MaxIsland = 255;
        }

        /// <summary>
        /// Sky-arena rounds always use island 1. Otherwise it picks at random from pool islands
        /// other than the current and last one; from pool {1,2,3,4} with current 2 and last 3 it
        /// picks 1 or 4. When no choice is left it relaxes to "not current", then to the whole
        /// pool, then to the other of islands 1 and 2.
        /// </summary>
        private static int PickPvpIsland(int round)
        {
            if (PvpArena.NeedsSkyArena(round))
            {
                _lastIsland = 1;
                PvpSession.IslandIndex = 1;
                return 1;
            }

            bool snow = PvpArena.ForRound(round) == ArenaMap.IceIsland;
            int cur = CurrentIsland();
            // An unknown current island (255) is treated as island 1.
            if (cur == 255)
                cur = 1;
            if (_lastIsland < 0)
                _lastIsland = cur;

            var pool = PvpIslandPool();
            var pick = new List<int>();
            for (int i = 0; i < pool.Count; i++)
            {
                int isl = pool[i];
                // The volcano island is excluded from ice rounds.
                if (snow && isl == PvpSession.VolcanoIsland) continue;
                if (isl != cur && isl != _lastIsland)
                    pick.Add(isl);
            }
            if (pick.Count == 0)
            {
                for (int i = 0; i < pool.Count; i++)
                {
                    int isl = pool[i];
                    if (snow && isl == PvpSession.VolcanoIsland) continue;
                    if (isl != cur)
                        pick.Add(isl);
                }
            }
            if (pick.Count == 0)
            {
                for (int i = 0; i < pool.Count; i++)
                {
                    if (snow && pool[i] == PvpSession.VolcanoIsland) continue;
                    pick.Add(pool[i]);
                }
            }
            if (pick.Count == 0)
                pick.Add(cur == 1 ? 2 : 1);

            int nextIsl = pick[UnityEngine.Random.Range(0, pick.Count)];
            _lastIsland = nextIsl;
            PvpSession.IslandIndex = nextIsl;
            Debug.Log("[HowToFishPvp] Pick island " + nextIsl + " (was " + cur + ")" + (snow ? " snow" : ""));
            return nextIsl;
        }

        /// <summary>
        /// Returns a point 1 m above the live spawn, or above the island's recorded position when
        /// there is no spawn.
        /// </summary>
        private static Vector3 DropCenter(int islandIndex)
        {
            Vector3 spawn;
            float yaw;
            if (TryGetLiveSpawn(out spawn, out yaw))
                return spawn + Vector3.up;
            return IslandCenter(islandIndex) + Vector3.up;
        }

        /// <summary>
        /// Reads the island count from IslandManager, then from its private info array, and uses 5
        /// if both give fewer than 2. It returns indices 1 to total − 1, so island 0 is never
        /// picked; a total of 5 gives 1–4.
        /// </summary>
        private static List<int> PvpIslandPool()
        {
            int total = IslandManager.TotalIslands;
            if (total < 2)
                total = IslandCount();
            if (total < 2)
                total = 5;

            var list = new List<int>();
            for (int i = 1; i < total; i++)
                list.Add(i);
            if (list.Count == 0)
                list.Add(1);
            return list;
        }

        /// <summary>
        /// Uses the island info's position, then the local player's position, and finally the
        /// origin.
        /// </summary>
        private static Vector3 IslandCenter(int index)
        {
            try
            {
                var info = IslandManager.GetIslandInfo(index);
                if (info != null)
                    return info.IslandPosition;
            }
            catch { }
            if (Player.LocalPlayer != null)
                return Player.LocalPlayer.transform.position;
            return Vector3.zero;
        }

        /// <summary>
        /// Reads IslandManager's private static instance and its island info array by reflection.
        /// It returns 0 on any failure.
        /// </summary>
        private static int IslandCount()
        {
            try
            {
                var inst = AccessTools.Field(typeof(IslandManager), "_instance").GetValue(null);
                if (inst == null) return 0;
                var arr = AccessTools.Field(typeof(IslandManager), "_islandInfos").GetValue(inst)
                    as IslandInfo[];
                return arr == null ? 0 : arr.Length;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Copies the non-null players and sorts them by SteamName with ordinal comparison, so
        /// every call gives the same order. Slot assignment and freezing depend on this.
        /// </summary>
        private static List<Player> SnapshotPlayers()
        {
            var list = new List<Player>();
            if (PlayerManager.Players == null) return list;
            foreach (Player p in PlayerManager.Players)
            {
                if (p != null) list.Add(p);
            }
            list.Sort(ComparePlayers);
            return list;
        }

        private static int ComparePlayers(Player a, Player b)
        {
            string sa = a != null ? a.SteamName : "";
            string sb = b != null ? b.SteamName : "";
            return string.CompareOrdinal(sa, sb);
        }

        private static int PlayerCount()
        {
            return PlayerManager.Players != null ? PlayerManager.Players.Count : 0;
        }

        private static int AliveCount()
        {
            return PlayerManager.AlivePlayers != null ? PlayerManager.AlivePlayers.Count : 0;
        }

        /// <summary>
        /// Exactly one alive player wins at once. Otherwise the highest health wins, ties going to
        /// the first player by name. It returns null when the best health is 0 or lower.
        /// </summary>
        private static Player LastAliveOrHealthiest()
        {
            if (PlayerManager.AlivePlayers != null && PlayerManager.AlivePlayers.Count == 1)
                return PlayerManager.AlivePlayers[0];
            Player best = null;
            int hp = -1;
            var list = SnapshotPlayers();
            for (int i = 0; i < list.Count; i++)
            {
                Player p = list[i];
                if (p == null || p.Vitals == null) continue;
                if (p.Vitals.Health > hp)
                {
                    hp = p.Vitals.Health;
                    best = p;
                }
            }
            return hp > 0 ? best : null;
        }

        /// <summary>
        /// The highest score wins, and ties go to the first entry the dictionary enumerates. It
        /// returns "Nobody" when there are no scores or no stored name.
        /// </summary>
        private static string WinnerName()
        {
            int hi = -1;
            string bestKey = null;
            foreach (var kv in PvpSession.Scores)
            {
                if (kv.Value > hi)
                {
                    hi = kv.Value;
                    bestKey = kv.Key;
                }
            }
            string n;
            if (!string.IsNullOrEmpty(bestKey) && PvpSession.Names.TryGetValue(bestKey, out n)
                && !string.IsNullOrEmpty(n))
                return n;
            return "Nobody";
        }

        /// <summary>
        /// Finds the connected player whose PvpSession key matches the top score. When there are no
        /// scores or no match, it falls back to LastAliveOrHealthiest.
        /// </summary>
        private static Player HighestScorePlayer()
        {
            int hi = -1;
            string bestKey = null;
            foreach (var kv in PvpSession.Scores)
            {
                if (kv.Value > hi)
                {
                    hi = kv.Value;
                    bestKey = kv.Key;
                }
            }
            if (string.IsNullOrEmpty(bestKey) || PlayerManager.Players == null)
                return LastAliveOrHealthiest();
            var list = SnapshotPlayers();
            for (int i = 0; i < list.Count; i++)
            {
                Player p = list[i];
                if (p != null && PvpSession.Key(p) == bestKey)
                    return p;
            }
            return LastAliveOrHealthiest();
        }

        private static void Announce(string message)
        {
            PvpSync.Send(message);
            Debug.Log("[HowToFishPvp] " + message);
        }

        /// <summary>
        /// An instance counts as host when it has an initialized server. Clients see a null server
        /// or one that is not initialized.
        /// </summary>
        private static bool IsHost()
        {
            return Server.Instance != null && Server.Instance.IsServerInitialized;
        }
    }
}
