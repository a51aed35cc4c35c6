/*
 * These tests run the plug-in's own static helpers in the test process, with no game client or
 * relay. They cover how a player id picks a central relay and wraps around the ring, how fine the
 * session clock is, and reading and writing game-class fields by name. They also cover blending
 * Mita bone poses, and which scene paths world sync leaves to their local owner or to the minigame
 * owner.
 */
using System.Collections.Generic;
using System.Threading;
using MiSideMultiplayer.API;
using MiSideMultiplayer.Runtime.Lobby;
using UnityEngine;
using Xunit;

namespace MiSideMultiplayer.Tests
{
    /// <summary>The rules the jobs rest on, run in this process against the plug-in's own classes.</summary>
    public sealed class RuleTests
    {
        [Fact]
        public void CentralRelaysAreChosenByPlayerIdAndFailOverInARing()
        {
            // The start index ignores case, as the upper-case id gives the same value, and always
            // falls within the endpoint range.
            int start = QBRelayFailover.GetStableStartIndex("Player-42");
            Assert.Equal(start, QBRelayFailover.GetStableStartIndex("PLAYER-42"));
            Assert.InRange(start, 0, QBRelayFailover.EndpointCount - 1);
            Assert.Equal(0, QBRelayFailover.GetStableStartIndex(""));
            // Ports wrap modulo EndpointCount in both directions. Index EndpointCount maps to 0,
            // and -1 maps to the last endpoint.
            Assert.Equal(QBRelayFailover.GetPort(0), QBRelayFailover.GetPort(QBRelayFailover.EndpointCount));
            Assert.Equal(QBRelayFailover.GetPort(QBRelayFailover.EndpointCount - 1), QBRelayFailover.GetPort(-1));
            // GetIndex reverses GetHost and GetPort. A known host with a port that doesn't match
            // any endpoint gives -1.
            Assert.Equal(3, QBRelayFailover.GetIndex(QBRelayFailover.GetHost(3), QBRelayFailover.GetPort(3)));
            Assert.Equal(-1, QBRelayFailover.GetIndex(QBRelayFailover.GetHost(3), 1));
        }

        [Fact]
        public void SessionClockKeepsSubSecondSteps()
        {
            float before = SessionPlayer.NowUtcSeconds();
            Thread.Sleep(60);
            // After 60 ms the difference must be at least 0.04 s, so the clock is not rounded to
            // whole seconds.
            Assert.InRange(SessionPlayer.NowUtcSeconds() - before, 0.04f, 1f);
        }

        [Fact]
        public void FieldsReadAndWriteWhatTheGameClassSeesThroughItsParents()
        {
            var option = new GameObject("Option").AddComponent<MenuNextLocation>();
            var page = new GameObject("Page");
            // WriteRef sets the field by name, and the direct read on the next line confirms the
            // game class sees the new value.
            Assert.True(SysaRel.Fields.WriteRef(option, "nextLocation", page));
            Assert.Same(page, option.nextLocation);
            option.changeCase = page;
            // A read gives a wrapper of the same object, as under the interop.
            Assert.True(SysaRel.Fields.ReadRef<GameObject>(option, "changeCase") == page);

            // The same name on two classes lives at two offsets.
            var location = page.AddComponent<MenuLocation>();
            var look = new GameObject("Look").AddComponent<Character_Look>();
            location.active = true;
            look.active = false;
            Assert.True(SysaRel.Fields.ReadBool(location, "active"));
            // The third argument is a fallback. Getting false back instead of true shows the field
            // was read, not defaulted.
            Assert.False(SysaRel.Fields.ReadBool(look, "active", true));
            Assert.True(SysaRel.Fields.WriteVector3(look, "eyesPositionRandom", new Vector3(1f, 2f, 3f)));
            Assert.Equal(new Vector3(1f, 2f, 3f), look.eyesPositionRandom);

            Assert.False(SysaRel.Fields.Exists(look, "noSuchField"));
            Assert.Null(SysaRel.Fields.ReadRef<GameObject>(look, "noSuchField"));
            // A missing field makes every accessor fall back: Exists gives false, ReadRef gives
            // null and ReadFloat gives the passed 0.5.
            Assert.Equal(0.5f, SysaRel.Fields.ReadFloat(look, "noSuchField", 0.5f));
        }

        [Fact]
        public void BlendingBonePosesLeavesTheBufferedSamplesAsReceived()
        {
            var previous = new Dictionary<string, BoneTransformData> { ["Hips"] = new BoneTransformData { RotW = 1f } };
            var latest = new Dictionary<string, BoneTransformData>
            {
                ["Hips"] = new BoneTransformData { PosX = 4f, RotW = 1f },
                ["Head"] = new BoneTransformData { PosY = 1.5f, RotW = 1f }
            };
            // At t = 0.25, Hips x blends from 0 toward 4 by a quarter: 0 + (4 - 0) × 0.25 = 1.
            // Head exists only in latest, so its y of 1.5 is taken as is.
            Dictionary<string, BoneTransformData> blended = MitaBoneSync.Interpolate(previous, latest, 0.25f, null);
            Assert.Equal(1f, blended["Hips"].PosX, 3);
            Assert.Equal(1.5f, blended["Head"].PosY);
            // The input dictionaries are left untouched by the blend.
            Assert.Equal(4f, latest["Hips"].PosX);
            // At t = 1 the latest dictionary is returned as the same instance, with no copy.
            Assert.Same(latest, MitaBoneSync.Interpolate(previous, latest, 1f, null));
        }

        [Fact]
        public void WorldSyncLeavesLocalQuestsAndMinigameObjectsToTheirOwners()
        {
            // Quest 2 paths stay local to each player, while the Quest 1 hint table is synced,
            // which LevelTests checks across two players.
            Assert.True(WorldStoryObjectSync.IsLocalOnlyPrologueQuestPath("World/Quests/Quest 2 - Приветствие/Dialogue Start"));
            Assert.False(WorldStoryObjectSync.IsLocalOnlyPrologueQuestPath("World/Quests/Quest 1 - Взять телефон/Hint Table"));

            const string card = "World/Quests/Quest 1/Game Card";
            Assert.True(MinigameSync.IsGameCardMitaPath(card + "/MitaGame/Armature"));
            Assert.False(MinigameSync.IsGameCardMitaPath("Mita"));
            // Paths under a game card skip world story sync. A host's state for them is refused,
            // but a plain quest path still accepts it.
            Assert.True(MinigameSync.ShouldBypassWorldStorySync(card + "/Game Mechanic"));
            Assert.False(MinigameSync.ShouldAcceptRemoteWorldStoryState(card + "/Game Mechanic", "host"));
            Assert.True(MinigameSync.ShouldAcceptRemoteWorldStoryState("World/Quests/Quest 2", "host"));
        }
    }
}
