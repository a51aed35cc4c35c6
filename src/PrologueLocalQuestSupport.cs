/*
 * Once per visit to the RealRoom scene, finds the tutorial object at a fixed path under the World
 * root and invokes its two methods by reflection, in order. Tick is called repeatedly; outside
 * that scene it only clears its memory, so the next visit tries again.
 */
using System;
using System.Reflection;
using MiSideMultiplayer.API;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MiSideMultiplayer;

// Dismisses the opening tutorial quest hint in Scene 1 - RealRoom by calling
// Location1Tutorial.ChangePlayerQuest(false) and CloseQuestHint() once per instance.
internal static class PrologueLocalQuestSupport
{
    private const string SceneName = "Scene 1 - RealRoom";
    private const string TutorialPath =
        "Quests/Quest 1 - Взять телефон/Tutorial";
    private const string TutorialComponentName = "Location1Tutorial";

    /// <summary>
    /// Instance ID of the tutorial object handled during this visit to the scene. 0 means nothing
    /// has been handled yet, and any other value stops all further work until the scene is left.
    /// </summary>
    private static int _attemptedTutorialInstanceId;
    /// <summary>
    /// Limits the CloseQuestHint warning to once per visit; it is reset together with the attempt
    /// marker.
    /// </summary>
    private static bool _missingMethodLogged;

    public static void Tick()
    {
        string activeSceneName;
        try { activeSceneName = SceneManager.GetActiveScene().name; }
        catch { return; }
        if (!string.Equals(activeSceneName, SceneName, StringComparison.Ordinal))
        {
            _attemptedTutorialInstanceId = 0;
            _missingMethodLogged = false;
            return;
        }
        if (_attemptedTutorialInstanceId != 0) { return; }

        try
        {
            GameObject world = null;
            // Only root objects of the active scene are scanned, and the first one named exactly
            // World is used.
            GameObject[] roots = SceneManager.GetActiveScene().GetRootGameObjects();
            for (int i = 0; roots != null && i < roots.Length; i++)
            {
                if (roots[i] != null && string.Equals(roots[i].name, "World", StringComparison.Ordinal))
                {
                    world = roots[i];
                    break;
                }
            }
            Transform tutorialTransform = world != null
                ? world.transform.Find(TutorialPath)
                : null;
            // A missing object or component just returns; no attempt is recorded, so the next tick
            // looks again.
            if (tutorialTransform == null) { return; }
            GameObject tutorialObject = tutorialTransform.gameObject;
            Component tutorial = tutorialObject.GetComponent(TutorialComponentName);
            if (tutorial == null) { return; }

            int instanceId = tutorialObject.GetInstanceID();
            if (instanceId == _attemptedTutorialInstanceId) { return; }
            // Both methods are resolved on the component's runtime type before anything is
            // invoked, so if either is missing the tutorial is left unchanged.
            MethodInfo changePlayerQuest = tutorial.GetType().GetMethod(
                "ChangePlayerQuest",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                new Type[] { typeof(bool) },
                null);
            if (changePlayerQuest == null)
            {
                DiagnosticLog.Warning(
                    "PrologueLocalQuestSupport: Location1Tutorial.ChangePlayerQuest(bool) was not found; leaving the tutorial intact.");
                return;
            }

            MethodInfo closeHint = tutorial.GetType().GetMethod(
                "CloseQuestHint",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                Type.EmptyTypes,
                null);
            if (closeHint == null)
            {
                if (!_missingMethodLogged)
                {
                    DiagnosticLog.Warning(
                        "PrologueLocalQuestSupport: Location1Tutorial.CloseQuestHint() was not found.");
                    _missingMethodLogged = true;
                }
                return;
            }

            changePlayerQuest.Invoke(tutorial, new object[] { false });
            // Recorded after ChangePlayerQuest returns but before CloseQuestHint runs. An
            // exception from CloseQuestHint is logged without a retry, while one from
            // ChangePlayerQuest leaves the marker at 0, so the next tick tries again.
            _attemptedTutorialInstanceId = instanceId;
            closeHint.Invoke(tutorial, null);
            DiagnosticLog.Info(
                "PrologueLocalQuestSupport: dismissed the Scene 1 tutorial UI with CloseQuestHint().");
        }
        catch (Exception exception)
        {
            DiagnosticLog.Warning(
                "PrologueLocalQuestSupport: tutorial hint setup failed: "
                + exception.GetType().Name + ": " + exception.Message);
        }
    }
}
