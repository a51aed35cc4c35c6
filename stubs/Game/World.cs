// Stand-in for the game's world classes (Assembly-CSharp): the level's World root, the player's
// world component, the events table and the prologue's tutorial; only the members the plug-in
// calls, reads or patches.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The root of a level's world.</summary>
public class World : MonoBehaviour
{
    public Vector3 positionSpawn { get => Il2CppValue<Vector3>(); set => Il2CppValue(value); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        GlobalGame.playWorld = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }
}

/// <summary>Runs the world's per-frame work that needs the player (GlobalTag).</summary>
public class WorldPlayer : MonoBehaviour
{
    public int framesRun;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        // The game's own Update reads these without checks.
        _ = GlobalTag.gameController.transform;
        _ = GlobalTag.player.transform;
        _ = GlobalTag.cameraPlayer.transform;
        framesRun++;
    }
}

/// <summary>A level's scripted events, run by index.</summary>
public class Events_Data : MonoBehaviour
{
    public int lastEvent = -1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NewEvent(int x)
    {
        lastEvent = x;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EV(int x)
    {
        NewEvent(x);
    }
}

/// <summary>The prologue's tutorial: the quest hint to take the phone.</summary>
public class Location1Tutorial : MonoBehaviour
{
    public bool playerQuest = true;
    public bool hintOpen = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangePlayerQuest(bool x)
    {
        playerQuest = x;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseQuestHint()
    {
        hintOpen = false;
    }
}

/// <summary>Scene 5's world script.</summary>
public class Location5_World : MonoBehaviour
{
    public bool knife;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MitaKnife()
    {
        knife = true;
    }
}

/// <summary>Marks a 3D dialogue text (looked up by type name).</summary>
public class Dialogue_3DText : MonoBehaviour
{
}

/// <summary>Moves its object to a target (looked up by type name).</summary>
public class Transform_Position : MonoBehaviour
{
}
