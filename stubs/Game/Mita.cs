// Stand-in for the game's Mita classes (Assembly-CSharp): the person, its life emotions, its
// look controller and Scene 5's follower; only the members the plug-in calls, reads or patches.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

/// <summary>A Mita: face, state, and walking to targets with its NavMeshAgent.</summary>
public class MitaPerson : MonoBehaviour
{
    // A plain field: the plug-in reads it directly and by GetField (the walk redirect); its raw
    // read (SysaRel.Fields) then finds no native slot and falls back to the agent on the root.
    public NavMeshAgent nma;
    public Character_Look lookLife;
    public string emotionNow = "";
    public int faceLayerNow;
    public int stateNow;
    // Non-public fields, read and written by reflection (magnet sync, walk redirect).
    private Transform magnetTarget;
    private Transform tTarget;
    private Transform targetMoveTo;
    private UnityEvent eventFinish;

    /// <summary>Walks the agent to the current target; at arrival the walk ends and its event runs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (targetMoveTo == null || nma == null || !nma.enabled) return;
        if (Vector3.Distance(transform.position, targetMoveTo.position) > Mathf.Max(nma.stoppingDistance, 0.1f))
        {
            nma.SetDestination(targetMoveTo.position);
            return;
        }
        UnityEvent finished = eventFinish;
        tTarget = null;
        targetMoveTo = null;
        eventFinish = null;
        nma.ResetPath();
        if (finished != null) finished.Invoke();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FaceEmotion(string _name) => emotionNow = _name ?? "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FaceEmotionFast(string _name) => emotionNow = _name ?? "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FaceEmotionOff() => emotionNow = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FaceEmotionFastOff() => emotionNow = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FaceLayer(int _index) => faceLayerNow = _index;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FaceLayerFast(int _index) => faceLayerNow = _index;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetState(int _stateId) => stateNow = _stateId;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AiWalkToTarget(Transform _target, UnityEvent _eventFinish) => WalkTo(_target, _eventFinish);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AiWalkToTarget(Transform _target, UnityEvent _eventFinish, AnimationClip _animation) => WalkTo(_target, _eventFinish);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AiWalkToTargetTranform(Transform _target, UnityEvent _eventFinish) => WalkTo(_target, _eventFinish);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AiWalkToTargetRotate(Transform _target, UnityEvent _eventFinish) => WalkTo(_target, _eventFinish);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AiShraplyStop()
    {
        tTarget = null;
        targetMoveTo = null;
        eventFinish = null;
        if (nma != null) nma.ResetPath();
    }

    public void MagnetToTarget(Transform _target) => magnetTarget = _target;

    public void MagnetOff() => magnetTarget = null;

    private void WalkTo(Transform target, UnityEvent finished)
    {
        tTarget = target;
        targetMoveTo = target;
        eventFinish = finished;
        if (target != null && nma != null && nma.enabled) nma.SetDestination(target.position);
    }
}

/// <summary>Mita's idle life: while it runs, her eyes go to the player.</summary>
public class MitaLifeEmotion : MonoBehaviour
{
    public bool active = true;
    public float timeDontActive;
    public float timeShy;
    public int levelShy;
    public int indexDialogueShy;
    public float timeIgnoryActivation;
    public TypeEmotionLongSee typeEmotionLongSee;
    public string emotionStart = "";
    public string emotionStop = "";
    public bool randomEmotion;
    public float timeRanomEmotion;
    public bool lookFullPlayer;
    public float timeLookFullPlayer;
    public int orderLookFullPlayer;
    public int dialogueFarAwayIndex;
    public int dialogueCloselyIndex;
    public float dialogueFarAwayTime;
    public float dialogueCloselyTime;
    public float speedTimeOtherDiaolgue;
    public bool lookHead;

    public enum TypeEmotionLongSee
    {
        None,
        Shy,
        Angry
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!active || GlobalTag.cameraPlayer == null) return;
        MitaPerson mita = GetComponent<MitaPerson>();
        if (mita != null && mita.lookLife != null) mita.lookLife.lookObjectEyes = GlobalTag.cameraPlayer.transform;
    }
}

/// <summary>Where Mita's head and eyes look, and her turning on the spot.</summary>
public class Character_Look : MonoBehaviour
{
    public Transform lookObject { get => Il2CppRef<Transform>(); set => Il2CppRef(value); }
    public Transform lookObjectEyes { get => Il2CppRef<Transform>(); set => Il2CppRef(value); }
    public Transform forwardPerson { get => Il2CppRef<Transform>(); set => Il2CppRef(value); }
    public bool offLimitAngleLook { get => Il2CppValue<bool>(); set => Il2CppValue(value); }
    public float timeLookObjectEyes { get => Il2CppValue<float>(); set => Il2CppValue(value); }
    public float timeCheckEyes { get => Il2CppValue<float>(); set => Il2CppValue(value); }
    public Vector3 eyesPositionRandom { get => Il2CppValue<Vector3>(); set => Il2CppValue(value); }
    public bool randomLook { get => Il2CppValue<bool>(); set => Il2CppValue(value); }
    public float timeAnimationPivotLegsRotate { get => Il2CppValue<float>(); set => Il2CppValue(value); }
    public bool active { get => Il2CppValue<bool>(); set => Il2CppValue(value); }
    public Transform priorityLook;
    public Vector3 rotateTarget;

    /// <summary>With nothing else to look at, Mita looks at the player; the eyes are checked now and then.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!active) return;
        if (lookObject == null && GlobalTag.cameraPlayer != null) lookObject = GlobalTag.cameraPlayer.transform;
        timeCheckEyes -= Time.deltaTime;
        if (timeCheckEyes <= 0f) CheckLookForEyes();
    }

    /// <summary>Turns her on the spot toward the point StartRotate gave, over one second.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (!active || timeAnimationPivotLegsRotate >= 1f) return;
        timeAnimationPivotLegsRotate = Mathf.Min(1f, timeAnimationPivotLegsRotate + Time.deltaTime);
        Vector3 to = rotateTarget - transform.position;
        to.y = 0f;
        if (to.sqrMagnitude > 1e-4f) transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(to), timeAnimationPivotLegsRotate);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LookOnObject(Transform _target) => lookObject = _target;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LookOnObjectSmooth(Transform _target) => lookObject = _target;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LookOnPlayer() => lookObject = GlobalTag.cameraPlayer != null ? GlobalTag.cameraPlayer.transform : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LookOnPlayerAndRotate()
    {
        LookOnPlayer();
        if (lookObject != null) StartRotate(lookObject.position);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LookRotatePriorityOnPlayer()
    {
        LookOnPlayerAndRotate();
        PriorityLook(lookObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PriorityLookOnPlayer() => PriorityLook(GlobalTag.cameraPlayer != null ? GlobalTag.cameraPlayer.transform : null);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PriorityLookAndOnPlayer()
    {
        PriorityLookOnPlayer();
        LookOnPlayer();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EyesLookOnPlayer(float _time)
    {
        lookObjectEyes = GlobalTag.cameraPlayer != null ? GlobalTag.cameraPlayer.transform : null;
        timeLookObjectEyes = _time;
    }

    /// <summary>The eyes follow the head's target until the next check, 1 to 5 s later.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckLookForEyes()
    {
        lookObjectEyes = lookObject;
        timeLookObjectEyes = 1f;
        timeCheckEyes = Random.Range(1f, 5f);
    }

    public void StartRotate(Vector3 _position)
    {
        rotateTarget = _position;
        timeAnimationPivotLegsRotate = 0f;
    }

    public void PriorityLook(Transform _target) => priorityLook = _target;
}

/// <summary>Scene 5: Mita follows the player.</summary>
public class Location5_MitaFollowPlayer : MonoBehaviour
{
    public Transform target;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (target == null && GlobalTag.player != null) target = GlobalTag.player.transform;
        NavMeshAgent agent = GetComponent<NavMeshAgent>();
        if (target != null && agent != null && agent.enabled) agent.SetDestination(target.position);
    }
}
