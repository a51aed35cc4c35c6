/*
 * Plain serializable data classes with public fields and no logic: one group carries host and
 * client session messages, the other carries session-directory results. Their lowercase field
 * names match the JSON property names that SessionDirectory reads and writes by hand.
 */
using System;
using System.Collections.Generic;

namespace MiSideMultiplayer.Runtime.Lobby
{
    // ----- Session host <-> client message DTOs -----

    [Serializable]
    public sealed class SessionHelloMessage
    {
        public string playerId;
        public string displayName;
        public string pluginVersion;
        public bool isHost;
        public bool isReady;
        public string selectedScene;
    }

    [Serializable]
    public sealed class SessionReadyMessage
    {
        public string playerId;
        public bool isReady;
    }

    [Serializable]
    public sealed class SessionSceneSelectedMessage
    {
        public string sceneName;
        public string selectedByPlayerId;
    }

    [Serializable]
    public sealed class SessionStartMessage
    {
        public string sceneName;
        public string startedByPlayerId;
        public int expectedPlayerCount;
    }

    [Serializable]
    public sealed class SessionSceneLoadedMessage
    {
        public string playerId;
        public string sceneName;
    }

    [Serializable]
    public sealed class SessionInfoMessage
    {
        public string sessionName;
        public string hostPlayerId;
        public int maxPlayers;
        /// <summary>
        /// Stored as the SessionVisibility enum, whose explicit values 0 to 2 are the ints used on
        /// the wire.
        /// </summary>
        public SessionVisibility visibility;
        public string code;
    }

    [Serializable]
    public sealed class SessionPlayerJoinedNotice
    {
        /// <summary>
        /// The three notice classes share one field layout, so this field is what tells them apart.
        /// </summary>
        public string type;
        public string roomId;
        public string playerId;
        public string playerName;
    }

    [Serializable]
    public sealed class SessionPlayerLeftNotice
    {
        public string type;
        public string roomId;
        public string playerId;
        public string playerName;
    }

    [Serializable]
    public sealed class SessionHostLeftNotice
    {
        public string type;
        public string roomId;
        public string playerId;
        public string playerName;
    }

    [Serializable]
    public sealed class SessionColorAssignMessage
    {
        public string playerId;
        public int joinOrder;
    }

    // ----- Session directory models -----

    [Serializable]
    public sealed class DirectorySessionEntry
    {
        /// <summary>
        /// When built by SessionDirectory this is never null or blank, because such rows are
        /// skipped.
        /// </summary>
        public string sessionId;
        public string sessionName;
        public string hostDisplayName;
        public int playerCount;
        public int maxPlayers;
        public bool inGame;
        /// <summary>
        /// In list rows a missing value becomes 0, which is Public.
        /// </summary>
        public SessionVisibility visibility;
        /// <summary>Relay index the list row came from.</summary>
        public int relayEndpointIndex = -1;
    }

    [Serializable]
    public sealed class DirectoryListResponse
    {
        public List<DirectorySessionEntry> sessions;
    }

    [Serializable]
    public sealed class DirectoryJoinByCodeRequest
    {
        public string code;
    }

    [Serializable]
    public sealed class DirectoryJoinByCodeResponse
    {
        /// <summary>
        /// False both when the directory answers without a match and when no dispatcher was
        /// available.
        /// </summary>
        public bool found;
        public string sessionId;
        public string hostAddress;
        public int hostPort;
        /// <summary>
        /// When found and absent from the reply this becomes Private (1); when not found it is
        /// never set, so it stays Public (0).
        /// </summary>
        public SessionVisibility visibility;
        /// <summary>Relay index reported by the code response; -1 if unavailable.</summary>
        public int relayEndpointIndex = -1;
    }
}
