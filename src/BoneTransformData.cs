namespace MiSideMultiplayer
{
    /// <summary>
    /// One bone's local pose on the wire. A struct: MitaBoneSync.Interpolate copies a buffered
    /// sample, changes the copy and stores it, which must leave the buffered sample as it was.
    /// </summary>
    public struct BoneTransformData
    {
        public float PosX { get; set; }
        public float PosY { get; set; }
        public float PosZ { get; set; }
        public float RotX { get; set; }
        public float RotY { get; set; }
        public float RotZ { get; set; }
        public float RotW { get; set; }
    }
}
