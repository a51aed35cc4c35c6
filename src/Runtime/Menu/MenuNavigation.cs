/*
 * Moves from one GameMenu to another by building a throwaway "__nav_hop" option under the source
 * menu, pointed at the destination, and calling vanilla MenuNextLocation.Click on it. The option
 * is then handed to HopCleanup, which destroys its GameObject on the first LateUpdate after it is
 * attached.
 */
using System;
using UnityEngine;
using MiSideMultiplayer.API;
using MiSideMultiplayer.API.Factories;

namespace MiSideMultiplayer.Runtime.Menu
{
    /// <summary>
    /// Navigates from one menu to another by building a temporary "__nav_hop"
    /// option on the source menu, clicking it through vanilla MenuNextLocation,
    /// and destroying it afterwards.
    /// </summary>
    internal static class MenuNavigation
    {
        public static void GoTo(GameMenu from, GameMenu to)
        {
            if (from == null || from.MenuObject == null)
            {
                DiagnosticLog.Warning("MenuNavigation.GoTo: source menu is null.");
                return;
            }
            if (to == null || to.MenuObject == null)
            {
                DiagnosticLog.Warning("MenuNavigation.GoTo: destination menu is null.");
                return;
            }

            try
            {
                // The hop gets the same factory path as a normal option, so the vanilla click
                // logic handles the page change.
                MenuOption hop = new MenuOptionFactory()
                    .SetName("__nav_hop")
                    .SetParent(from)
                    .SetNextLocation(to)
                    .Build();
                if (hop == null || hop.OptionObject == null)
                {
                    DiagnosticLog.Warning("MenuNavigation.GoTo: failed to build hop option.");
                    return;
                }

                // Move the hop offscreen so it is never visible.
                RectTransform rt = hop.OptionObject.GetComponent<RectTransform>();
                if (rt != null)
                {
                    var ap = rt.anchoredPosition;
                    ap.y = -9000f;
                    rt.anchoredPosition = ap;
                }
                Component menuNextPre = hop.OptionObject.GetComponent("MenuNextLocation");
                // The hop's own GameObject is written into the component's "changeCase" member
                // before Click runs, so the click sees it.
                if (menuNextPre != null) SysaRel.Fields.WriteRef(menuNextPre, "changeCase", hop.OptionObject);
                MenuNextLocation mnl = hop.OptionObject.GetComponent<MenuNextLocation>();
                if (mnl != null)
                {
                    mnl.Click();
                    DiagnosticLog.Info("MenuNavigation.GoTo: '" + from.MenuObject.name + "' → '" + to.MenuObject.name + "'.");
                }
                else
                {
                    // Even without a MenuNextLocation the hop is still passed to HopCleanup below,
                    // so the unused option does not remain under the source menu.
                    DiagnosticLog.Warning("MenuNavigation.GoTo: hop has no MenuNextLocation.");
                }

                // Destroy the hop at the end of the frame.
                HopCleanup.Attach(hop.OptionObject);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("MenuNavigation.GoTo failed:\n" + ex.ToString());
            }
        }
    }
}
