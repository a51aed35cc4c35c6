/*
 * Serializable data carrier for one chat line, holding sender identity, scene, position and text.
 */
using System;

namespace MiSideMultiplayer
{
    [Serializable]
    public sealed class ChatMessagePayload
    {
        public string senderId;
        public string displayName;
        public string sceneName;
        public NetVector3 position;
        public string text;
    }
}
