/*
 * Points two vanilla menu pages back at a chosen page. ConvertExitToBack turns a location menu's
 * "Button Exit" into a BACK option, and PointExitGameNoButtonTo redirects "Button No" on "Location
 * ExitGame". Both write the target's GameObject into a MenuNextLocation component's "nextLocation"
 * member through SysaRel.Fields.WriteRef. Both stop with a warning when a lookup fails.
 * ModeSelectMenu.Build calls both with the mode-select page as the target.
 */
using System;
using UnityEngine;
using MiSideMultiplayer.API;

namespace MiSideMultiplayer.Runtime.Menu
{
    internal static class MenuTweaks
    {
        /// <summary>
        /// Returns silently on a null menu or target. The label change and the nextLocation write
        /// are tried separately, so a failed relabel does not skip the redirect.
        /// </summary>
        public static void ConvertExitToBack(GameMenu locationMenu, GameMenu backTarget)
        {
            if (locationMenu == null || locationMenu.MenuObject == null)
                return;

            if (backTarget == null || backTarget.MenuObject == null)
                return;

            MenuOption exitOption = locationMenu.Find("Button Exit");
            if (exitOption == null)
            {
                DiagnosticLog.Warning("MenuTweaks: 'Button Exit' not found in Location Menu.");
                return;
            }

            GameObject exitObject = exitOption.OptionObject;

            // Remove the Menu_RunMouse quit behaviour, preferring the "Button"
            // child and falling back to the option itself, then relabel the option
            // as BACK and point its next location at the back target.
            bool hasButtonChild = false;
            Transform buttonTransform = exitObject.transform.Find("Button");
            if (buttonTransform != null)
            {
                Component buttonRunMouse = buttonTransform.GetComponent("Menu_RunMouse");
                if (buttonRunMouse != null)
                {
                    UnityEngine.Object.Destroy(buttonRunMouse);
                    hasButtonChild = true;
                    DiagnosticLog.Info("MenuTweaks: removed Menu_RunMouse from Button Exit\\Button.");
                }
            }
            // The option root is searched only when the Button child is missing or has no
            // Menu_RunMouse, so one component is removed at most. Object.Destroy is deferred, so
            // the component still exists for the rest of this frame.
            if (!hasButtonChild)
            {
                Component rootRunMouse = exitObject.GetComponent("Menu_RunMouse");
                if (rootRunMouse != null) { UnityEngine.Object.Destroy(rootRunMouse); DiagnosticLog.Info("MenuTweaks: removed Menu_RunMouse from Button Exit."); }
            }

            try { exitOption.Text = "BACK"; }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("MenuTweaks: label change failed: " + ex.Message);
            }

            try
            {
                // Looked up on the option root only; unlike the "Button No" case, no child or
                // ancestor is searched.
                Component exitMenuNext = exitObject.GetComponent("MenuNextLocation");
                if (exitMenuNext != null)
                {
                    SysaRel.Fields.WriteRef(exitMenuNext, "nextLocation", backTarget.MenuObject);
                }
                else
                {
                    DiagnosticLog.Warning("MenuTweaks: Button Exit has no MenuNextLocation.");
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("MenuTweaks: nextLocation write failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Needs MenuManager.Instance to find "Location ExitGame"; the page is looked up here, not
        /// passed in.
        /// </summary>
        public static void PointExitGameNoButtonTo(GameMenu backTarget)
        {
            if (backTarget == null || backTarget.MenuObject == null)
                return;
            if (MenuManager.Instance == null)
            {
                DiagnosticLog.Warning("MenuTweaks: MenuManager not initialized.");
                return;
            }
            GameMenu exitGameMenu = MenuManager.Instance.Find("Location ExitGame");
            if (exitGameMenu == null)
            {
                DiagnosticLog.Warning("MenuTweaks: 'Location ExitGame' not found.");
                return;
            }
            MenuOption noOption = exitGameMenu.Find("Button No");
            if (noOption == null)
            {
                DiagnosticLog.Warning("MenuTweaks: 'Button No' not found in Location ExitGame.");
                return;
            }
            // Drill to the Button child (the actual clickable panel under "Button No").
            GameObject noRoot = noOption.OptionObject;
            Transform buttonChild = noRoot.transform.Find("Button");
            // Falls back to the option root when there is no "Button" child.
            GameObject noChild = buttonChild != null ? buttonChild.gameObject : noRoot;

            // MenuNextLocation may live on an ancestor of the option rather than on the option itself.
            Component noMenuNext = noChild.GetComponent("MenuNextLocation");
            if (noMenuNext == null)
            {
                // Walks upward from the parent and stops at the nearest ancestor that has the
                // component, which can lie above the option itself.
                for (Transform cur = noChild.transform.parent; cur != null && noMenuNext == null; cur = cur.parent)
                    noMenuNext = cur.GetComponent("MenuNextLocation");
            }
            if (noMenuNext == null)
            {
                DiagnosticLog.Warning("MenuTweaks: 'Button No' has no MenuNextLocation.");
                return;
            }
            // This write has no try block here, so an exception reaches the caller;
            // ModeSelectMenu.Build wraps the call.
            SysaRel.Fields.WriteRef(noMenuNext, "nextLocation", backTarget.MenuObject);
            DiagnosticLog.Info("MenuTweaks: pointed 'Button No' nextLocation to '" + backTarget.MenuObject.name + "'.");
        }
    }
}
