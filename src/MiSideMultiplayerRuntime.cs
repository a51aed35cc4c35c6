/*
 * Unity component that keeps one persistent object alive across scene loads and forwards its
 * frame, late-frame, GUI and teardown callbacks to static plugin methods, so the plugin's runtime
 * work runs on Unity's main loop.
 */
using System;
using MiSideMultiplayer;
using UnityEngine;

namespace MiSideMultiplayer
{
    public sealed class MiSideMultiplayerRuntime : MonoBehaviour
    {
        public MiSideMultiplayerRuntime(IntPtr pointer) : base(pointer)
        {
        }

        private void Awake()
        {
            gameObject.name = "MiSideMultiplayer.Runtime";
            // Without this, loading a new scene would destroy the object and trigger the plugin's
            // dispose path.
            DontDestroyOnLoad(gameObject);
        }

        private void Update()
        {
            MiSideMultiplayerPlugin.TickRuntime();
        }

        private void LateUpdate()
        {
            MiSideMultiplayerPlugin.LateTickRuntime();
        }

        private void OnGUI()
        {
            MiSideMultiplayerPlugin.DrawRuntimeGui();
        }

        private void OnDestroy()
        {
            MiSideMultiplayerPlugin.DisposeRuntime();
        }
    }
}
