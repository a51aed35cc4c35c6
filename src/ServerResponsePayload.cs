/*
 * Serializable pair of a text string and a color string, with no other state.
 */
using System;

namespace MiSideMultiplayer
{
    [Serializable]
    public sealed class ServerResponsePayload
    {
        public string text;
        public string color;
    }
}
