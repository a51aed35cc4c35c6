namespace MiSideMultiplayer
{
    /// <summary>
    /// The main bones of a Mita rig, as paths from the person root that Transform.Find takes.
    /// MitaBoneSync.CountMatchingBones counts how many of the first 16 a rig has, so the list
    /// holds at least that many and starts with the trunk and head chain.
    /// </summary>
    internal static class BoneSyncData
    {
        private const string Chest = "Armature/Hips/Spine/Chest";

        internal static readonly string[] BonePaths =
        {
            "Armature/Hips",
            "Armature/Hips/Spine",
            Chest,
            Chest + "/Neck2",
            Chest + "/Neck2/Neck1",
            Chest + "/Neck2/Neck1/Head",
            Chest + "/Left shoulder",
            Chest + "/Left shoulder/Left arm",
            Chest + "/Left shoulder/Left arm/Left elbow",
            Chest + "/Left shoulder/Left arm/Left elbow/Left wrist",
            Chest + "/Right shoulder",
            Chest + "/Right shoulder/Right arm",
            Chest + "/Right shoulder/Right arm/Right elbow",
            Chest + "/Right shoulder/Right arm/Right elbow/Right wrist",
            "Armature/Hips/Left leg",
            "Armature/Hips/Left leg/Left knee",
            "Armature/Hips/Left leg/Left knee/Left ankle",
            "Armature/Hips/Right leg",
            "Armature/Hips/Right leg/Right knee",
            "Armature/Hips/Right leg/Right knee/Right ankle",
        };
    }
}
