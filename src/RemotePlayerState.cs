namespace MiSideMultiplayer
{
    /// <summary>
    /// One player's own state as LocalPlayerSampler sends it and puppets apply it. Public fields,
    /// so System.Text.Json with IncludeFields writes them under these names.
    /// </summary>
    public sealed class RemotePlayerState
    {
        public string playerId;
        public string displayName;
        /// <summary>The sender's active scene; a puppet exists only in the same scene.</summary>
        public string sceneName;
        /// <summary>The player root's world pose (its feet).</summary>
        public NetVector3 position;
        public NetQuaternion rotation;
        /// <summary>The name of PlayerMove.item; empty when nothing is held.</summary>
        public string heldItemName;
        /// <summary>PlayerMove.hideItem: the item is put away.</summary>
        public bool heldItemHidden;
    }
}
