/*
 * Holds static callbacks that Invoke runs in registration order; a listener that throws is logged
 * and the rest still run, and a callback added twice runs twice.
 */
using System;
using System.Collections.Generic;

namespace MiSideMultiplayer.API.Events
{
    public static class InitializedEvent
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
                    DiagnosticLog.Warning("SysaRel: Initialized event listener error: " + ex);
                }
            }
        }
    }
}
