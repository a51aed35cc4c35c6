// Stand-in for the game's scenes: see Scenes.cs. Every level has a Mita: "Mita" with her agent,
// person, life emotions and look, an "Armature" rig of 36 bones (head chain
// Armature/Hips/Spine/Chest/Neck2/Neck1/Head), and the points she can be sent to walk to.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace StandIn.Host
{
    internal static partial class Scenes
    {
        /// <summary>The rig's leaves below "Armature"; the bones on the way are made with them.</summary>
        private static readonly string[] MitaBones = MitaBoneLeaves();

        private static void BuildMita(string scene)
        {
            GameObject mita = Make("Mita", null, typeof(NavMeshAgent), typeof(MitaPerson), typeof(MitaLifeEmotion), typeof(Character_Look));
            mita.transform.position = new Vector3(0f, 0f, 4f);
            Transform armature = Make("Armature", mita.transform).transform;
            foreach (string bone in MitaBones) Path(armature, bone);

            NavMeshAgent agent = mita.GetComponent<NavMeshAgent>();
            agent.stoppingDistance = 1f;
            Character_Look look = mita.GetComponent<Character_Look>();
            look.active = true;
            look.forwardPerson = mita.transform;
            look.timeAnimationPivotLegsRotate = 1f;
            MitaPerson person = mita.GetComponent<MitaPerson>();
            person.nma = agent;
            person.lookLife = look;
            if (scene == "Scene 5 - StartHorror") mita.AddComponent<Location5_MitaFollowPlayer>();

            for (int i = 0; i < 3; i++)
            {
                Path(null, "World/Mita Points/Point " + (i + 1)).transform.position = new Vector3(4f * (i - 1), 0f, 8f - 2f * (i % 2));
            }
        }

        private static string[] MitaBoneLeaves()
        {
            const string chest = "Hips/Spine/Chest";
            var leaves = new List<string> { chest + "/Neck2/Neck1/Head/Left eye", chest + "/Neck2/Neck1/Head/Right eye" };
            foreach (string side in new[] { "Left", "Right" })
            {
                string hand = chest + "/" + side + " shoulder/" + side + " arm/" + side + " elbow/" + side + " wrist/" + side + " ";
                foreach (string end in new[] { "item", "thumb", "index", "middle", "ring", "little" }) leaves.Add(hand + end);
                leaves.Add("Hips/" + side + " leg/" + side + " knee/" + side + " ankle/" + side + " toe");
            }
            return leaves.ToArray();
        }
    }
}
