/*
 * Fixed, ordered table of the loading phases, each pairing an id with the texts shown during and
 * after the phase and a status label. Get gives bounds-checked access by position and returns null
 * outside 0..Count-1; for example, Get(6) yields FinishingUp and Get(7) yields null.
 */
namespace MiSideMultiplayer.Runtime.Loading;

public sealed class LoadingPhaseDef
{
    public readonly string Id;
    public readonly string FriendlyName;
    public readonly string PostFinishName;
    public readonly string StatusName;

    public LoadingPhaseDef(string id, string friendlyName, string postFinishName, string statusName)
    {
        Id = id;
        FriendlyName = friendlyName;
        PostFinishName = postFinishName;
        StatusName = statusName;
    }
}

public static class LoadingPhases
{
    /// <summary>
    /// Get indexes this array directly, so position defines each phase's index. In every entry
    /// FriendlyName equals PostFinishName, and StatusName is the same text throughout.
    /// </summary>
    public static readonly LoadingPhaseDef[] All = new[]
    {
        new LoadingPhaseDef("Loading", "Loading...", "Loading...", "Loaded Players"),
        new LoadingPhaseDef("LoadingLevels", "Waiting For Players...", "Waiting For Players...", "Loaded Players"),
        new LoadingPhaseDef("SyncingStates", "Syncing States...", "Syncing States...", "Loaded Players"),
        new LoadingPhaseDef("SyncingWorld", "Syncing World...", "Syncing World...", "Loaded Players"),
        new LoadingPhaseDef("SettingUpMitas", "Downloading Mita State...", "Downloading Mita State...", "Loaded Players"),
        new LoadingPhaseDef("Validating", "Validating...", "Validating...", "Loaded Players"),
        new LoadingPhaseDef("FinishingUp", "Finishing up...", "Finishing up...", "Loaded Players")
    };

    public static int Count => All.Length;

    public static LoadingPhaseDef? Get(int index)
    {
        if (index < 0 || index >= All.Length)
        {
            return null;
        }
        return All[index];
    }
}
