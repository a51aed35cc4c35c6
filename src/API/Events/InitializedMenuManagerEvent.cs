/*
 * Invoke calls every registered callback in registration order, logging and moving past any that
 * throws; a callback is run once for each time it was registered.
 */
using System;
using System.Collections.Generic;

namespace MiSideMultiplayer.API.Events
{
    public static class InitializedMenuManagerEvent
    {
        private static readonly List<Action> Actions = new();

        public static void AddEventListener(Action listener) => Actions.Add(listener);

        internal static void Invoke()
        {
            foreach (var action in Actions)
            {
                try { action.Invoke(); }
                catch (Exception ex)
                {
                    DiagnosticLog.Warning("SysaRel: InitializedMenuManager event listener error: " + ex);
                }
            }
        }
    }
}
