/*
 * Serializable record of a text line with a color string and a scene name.
 */
using System;

namespace MiSideMultiplayer
{
    [Serializable]
    public sealed class ChatSystemMessagePayload
    {
        public string text;
        public string color;
        public string sceneName;
    }
}
