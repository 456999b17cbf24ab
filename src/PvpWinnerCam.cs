/*
 * Points the local death camera at the match winner once the match is over. Start records the
 * winner's steam id and a WINNER banner in PvpSession and turns the death cam on; Tick, run each
 * frame, eases the camera toward a spot behind and above the winner and stops everything once the
 * phase leaves MatchOver. Stop clears those session fields, disables the death cam and restores
 * the local player's visuals.
 */
using HarmonyLib;
using UnityEngine;

namespace HowToFishPvp
{
    internal static class PvpWinnerCam
    {
        private static bool _on;

        internal static void Start(Player winner)
        {
            PvpSession.SpectateSteam = 0;
            PvpSession.CenterBanner = "WINNER";
            if (winner != null)
            {
                try { PvpSession.SpectateSteam = winner.SteamID; } catch { }
                var nm = winner.SteamName;
                if (!string.IsNullOrEmpty(nm)) PvpSession.CenterBanner = "WINNER\n" + nm;
            }
            _on = true;
            TryEnable();
        }

        internal static void Stop()
        {
            _on = false;
            PvpSession.SpectateSteam = 0;
            PvpSession.CenterBanner = "";
            var local = Player.LocalPlayer;
            if (local == null || local.DeathCam == null) return;
            try { local.DeathCam.DisableDeathCam(); } catch { }
            PvpController.RestoreVisuals(local);
        }

        internal static void Tick()
        {
            // A peer that never called Start still switches on when the session shows match over
            // with a spectate target.
            if (!_on && PvpSession.Phase == PvpPhase.MatchOver && PvpSession.SpectateSteam != 0)
                _on = true;
            if (PvpSession.Phase != PvpPhase.MatchOver || PvpSession.SpectateSteam == 0)
            {
                if (_on && PvpSession.Phase != PvpPhase.MatchOver) Stop();
                return;
            }

            var target = Find(PvpSession.SpectateSteam);
            var local = Player.LocalPlayer;
            if (target == null || local == null || local.DeathCam == null) return;

            var cam = DeathCamera(local);
            if (cam == null) return;
            // Re-enables the death cam if its camera object was turned off.
            if (!cam.gameObject.activeSelf) TryEnable();

            var pivot = Body(target) + Vector3.up * 1.2f;
            var fwd = Vector3.back;
            try
            {
                if (target.Transform != null)
                {
                    fwd = target.Transform.forward;
                    fwd.y = 0f;
                    fwd = fwd.sqrMagnitude < 0.01f ? Vector3.back : fwd.normalized;
                }
            }
            catch { }

            // Aims for 6.4 behind the winner's facing and 2.3 above a pivot 1.2 over their root,
            // moving 5 × deltaTime of the way each frame while looking at the pivot; with a
            // vertical or unreadable facing it sits on the +z side instead.
            var want = pivot - fwd * 6.4f + Vector3.up * 2.3f;
            cam.transform.position = Vector3.Lerp(cam.transform.position, want, Time.deltaTime * 5f);
            cam.transform.LookAt(pivot);
        }

        private static void TryEnable()
        {
            var local = Player.LocalPlayer;
            if (local == null || local.DeathCam == null) return;
            try { local.DeathCam.EnableDeathCam(); } catch { }
        }

        private static Camera DeathCamera(Player player)
        {
            try
            {
                // The actual Camera is PlayerDeathCam's private _deathCam.
                return AccessTools.Field(typeof(PlayerDeathCam), "_deathCam").GetValue(player.DeathCam) as Camera;
            }
            catch { return null; }
        }

        private static Vector3 Body(Player player)
        {
            try
            {
                if (player.Transform != null) return player.Transform.position;
            }
            catch { }
            return player.transform.position;
        }

        private static Player Find(ulong steam)
        {
            if (steam == 0 || PlayerManager.Players == null) return null;
            foreach (var p in PlayerManager.Players)
            {
                if (p == null) continue;
                try { if (p.SteamID == steam) return p; }
                catch { }
            }
            return null;
        }
    }
}
