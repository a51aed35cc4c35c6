using System.Collections.Generic;
using MiSideMultiplayer.API;
using UnityEngine;

namespace MiSideMultiplayer.Runtime.Menu.Music
{
    /// <summary>
    /// Swaps the game's menu music for the multiplayer track while multiplayer pages are open.
    /// The track has no asset yet, so its source plays no clip (silence) in its place.
    /// </summary>
    internal static class MultiplayerMenuMusic
    {
        private static bool _inMultiplayer;
        private static AudioSource _track;
        private static readonly List<AudioSource> PausedGameMusic = new List<AudioSource>();

        /// <summary>Does nothing while the multiplayer track is already on.</summary>
        public static void EnterMultiplayer()
        {
            if (_inMultiplayer || MenuManager.Instance == null) return;
            _inMultiplayer = true;

            GameObject menuObject = MenuManager.Instance.GameMenuController.gameObject;
            PausedGameMusic.Clear();
            foreach (AudioSource source in menuObject.GetComponentsInChildren<AudioSource>(true))
            {
                if (source == _track || !source.isPlaying) continue;
                source.Pause();
                PausedGameMusic.Add(source);
            }

            if (_track == null)
            {
                // Lives with the menu scene, so a reloaded menu gets a new one.
                var go = new GameObject("MultiplayerMenuMusic");
                go.transform.SetParent(menuObject.transform, false);
                _track = go.AddComponent<AudioSource>();
                _track.loop = true;
            }
            _track.Play();
            DiagnosticLog.Info("MultiplayerMenuMusic: multiplayer track on (" + PausedGameMusic.Count + " game source(s) paused).");
        }

        /// <summary>Does nothing unless the multiplayer track is on.</summary>
        public static void ExitMultiplayer()
        {
            if (!_inMultiplayer) return;
            _inMultiplayer = false;

            if (_track != null) _track.Stop();
            foreach (AudioSource source in PausedGameMusic)
            {
                if (source != null) source.UnPause();
            }
            PausedGameMusic.Clear();
            DiagnosticLog.Info("MultiplayerMenuMusic: game menu music back.");
        }
    }
}
