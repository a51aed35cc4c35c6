/*
 * Carries one Mita's network state: its sender, scene and path, its slot in a host snapshot, its
 * pose and bones, navigation, magnet target, gaze target, life-emotion values, a host send time,
 * and any discrete events bundled with it.
 */
using System.Collections.Generic;

namespace MiSideMultiplayer;

/// <summary>
/// Mita 个体的网络快照。字段都是简单类型 - System.Text.Json 可以直接序列化。
/// </summary>
[System.Serializable]
public sealed class MitaState
{
    public string senderId;
    public string sceneName;
    public string mitaPath;   // 与 sceneName 一起用来匹配接收的 Mita
    /// <summary>
    /// When this is true, snapshotId, snapshotIndex and snapshotCount place the record in a host
    /// snapshot. MitaSnapshotSync counts it only with a non-empty id and an index from 0 to
    /// snapshotCount-1.
    /// </summary>
    public bool isFullSnapshot;
    public string snapshotId;
    public int snapshotIndex;
    public int snapshotCount;
    public long lastEventSequence;

    public NetVector3 position;
    public NetQuaternion rotation;
    public Dictionary<string, BoneTransformData> Bones;

    public bool navEnabled;
    public NetVector3 navDestination;

    public bool magnetActive;
    public NetVector3 magnetTargetPos;
    public NetQuaternion magnetTargetRot;

    public string gazeTargetPlayerId;
    public MitaLifeEmotionState lifeEmotion;

    public float hostSendTime;

    public MitaEvent[] events;
}

/// <summary>
/// Plain copy of a Mita's life-emotion timers, levels, indices and flags, nested in MitaState so it
/// serialises with it.
/// </summary>
[System.Serializable]
public sealed class MitaLifeEmotionState
{
    public bool active;
    public float timeDontActive;
    public float timeShy;
    public int levelShy;
    public int indexDialogueShy;
    public float timeIgnoryActivation;
    public int typeEmotionLongSee;
    public string emotionStart;
    public string emotionStop;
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
}
