/*
 * Holds one discrete Mita event as plain serialisable fields: the sender, scene and Mita path it
 * targets, an event kind, and typed payload values.
 */
namespace MiSideMultiplayer;

/// <summary>
/// 离散的 Mita 事件，不属于连续状态流，随 MitaState 数据包一起发送。
/// </summary>
[System.Serializable]
public sealed class MitaEvent
{
    public string senderId;
    public string sceneName;
    public string mitaPath;
    public string kind;

    public string stringValue;
    public string targetPlayerId;
    public int intValue;
    public float floatValue;
    public bool boolValue;
    public long sequence;

    public NetVector3 targetPosition;
}
