// Stand-in for the game's player and game-controller classes (Assembly-CSharp): only the members
// the plug-in calls, reads or patches.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The objects the game looks up by tag once a level has started.</summary>
public static class GlobalTag
{
    public static GameObject gameController;
    public static GameObject player;
    public static GameObject cameraPlayer;
}

/// <summary>The level's controller: the player, the key items, the pause and the FastMenu.</summary>
public class GameController : MonoBehaviour
{
    public PlayerMove scrpm { get; set; }
    public GameObject fastMenuObject { get; set; }
    public Il2CppSystem.Collections.Generic.List<GameObject> keyItems { get => Il2CppRef<Il2CppSystem.Collections.Generic.List<GameObject>>(); set => Il2CppRef(value); }
    public bool paused;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (keyItems == null) keyItems = new Il2CppSystem.Collections.Generic.List<GameObject>();
        GlobalTag.gameController = gameObject;
        if (scrpm == null) scrpm = GetComponentInChildren<PlayerMove>(true);
        if (scrpm != null) GlobalTag.player = scrpm.gameObject;
        Camera cam = GetComponentInChildren<Camera>(true);
        if (cam != null) GlobalTag.cameraPlayer = cam.gameObject;
        GlobalGame.play = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKeyItem(GameObject item)
    {
        if (item != null && !keyItems.Contains(item)) keyItems.Add(item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveKeyItem(GameObject item)
    {
        keyItems.Remove(item);
    }

    /// <summary>Pauses the world (time and sounds), or resumes it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pause(bool x, bool fullPause)
    {
        paused = x;
        Time.timeScale = x ? 0f : 1f;
        foreach (AudioSource source in FindObjectsOfType<AudioSource>(true))
        {
            if (x) source.Pause();
            else source.UnPause();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FastMenuOpen()
    {
        if (fastMenuObject != null) fastMenuObject.SetActive(true);
        Pause(true, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FastMenuClose()
    {
        if (fastMenuObject != null) fastMenuObject.SetActive(false);
        Pause(false, false);
    }
}

/// <summary>The local player's controller: what it holds, and whether mouse-look is stopped.</summary>
public class PlayerMove : MonoBehaviour
{
    public bool stopMouseMove { get; set; }
    public GameObject item { get; set; }
    public bool keepItem;
    public bool hideItem;
    public bool animationHandRun;
    public GameObject objectCast;
    public GameObject objectCastInteractive;
    public GameObject objectCastHandInteractive;
    public string nameStatePlayNow = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Transform GetBoneRightItem() => transform.Find("Person/Armature/Hips/Spine/Chest/Right shoulder/Right arm/Right elbow/Right wrist/Right item");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Transform GetBoneLeftItem() => transform.Find("Person/Armature/Hips/Spine/Chest/Left shoulder/Left arm/Left elbow/Left wrist/Left item");
}

/// <summary>The player's ring (read by the held-item probe).</summary>
public class Player_Ring : MonoBehaviour
{
    public GameObject ring;
}
