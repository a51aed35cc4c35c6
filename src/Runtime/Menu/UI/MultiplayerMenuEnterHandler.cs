/*
 * Component that starts the multiplayer login fade when Enter is pressed on its page. Awake walks
 * up the hierarchy to find the enclosing MenuLocation. Each Update first advances the login state
 * through MultiplayerMenu.TickLogin, then reacts to Enter only when login is idle and both this
 * object and its page are active.
 */
using UnityEngine;

namespace MiSideMultiplayer.Runtime.Menu.UI
{
    /// <summary>
    /// Lightweight Enter handler attached to Join Multiplayer menu containers.
    /// Finds the parent MenuLocation and only reacts while it is active.
    /// The actual login fade is delegated back to MultiplayerMenu.StartLoginFade.
    /// </summary>
    public sealed class MultiplayerMenuEnterHandler : MonoBehaviour
    {
        private Component _parentLocation;
        private bool _loggedFirstUpdate;

        /// <summary>
        /// Checks this object first and then each ancestor, stopping at the first MenuLocation it
        /// finds.
        /// </summary>
        private void Awake()
        {
            Transform current = transform;
            while (current != null && _parentLocation == null)
            {
                // Looked up by type name, and kept as a plain Component, because the active flag
                // is read by name below.
                _parentLocation = current.GetComponent("MenuLocation");
                if (_parentLocation == null)
                    current = current.parent;
            }

            if (_parentLocation == null)
            {
                DiagnosticLog.Warning(
                    $"MultiplayerMenuEnterHandler: no MenuLocation found up the chain from '{gameObject.name}'.");
            }
        }

        private void Update()
        {
            if (!_loggedFirstUpdate)
            {
                _loggedFirstUpdate = true;
                DiagnosticLog.Info(
                    $"MultiplayerMenuEnterHandler: first Update tick. activeInHierarchy={gameObject.activeInHierarchy}");
            }

            // Runs before the idle check, so fades and other login states keep advancing while
            // Enter is ignored.
            MultiplayerMenu.TickLogin(Time.deltaTime);

            // Only respond when idle; fading/error states are handled by their own callbacks.
            if (MultiplayerMenu.CurrentState != MultiplayerMenu.LoginState.NotLoggedIn)
                return;

            if (!gameObject.activeInHierarchy)
                return;

            if (_parentLocation != null)
            {
                bool parentActive;
                try
                {
                    // Falls back to this object's own active state when the field cannot be read.
                    parentActive = API.SysaRel.Fields.ReadBool(_parentLocation, "active", gameObject.activeInHierarchy);
                }
                catch
                {
                    // If reading the field throws, the page is treated as active, so Enter still
                    // works.
                    parentActive = true;
                }
                if (!parentActive)
                    return;
            }

            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                DiagnosticLog.Info("MultiplayerMenuEnterHandler: Enter pressed, firing login fade.");
                MultiplayerMenu.StartLoginFade(this);
            }
        }
    }
}
