/*
 * Serializable door snapshot: sender, scene, path, open flag and local rotation.
 */
using System;

namespace MiSideMultiplayer
{
    [Serializable]
    public sealed class WorldDoorState
    {
        public string senderId;
        public string sceneName;
        public string path;
        public bool isOpen;
        public NetQuaternion localRotation;
    }
}
