// Stand-in for the game's scenes: see Scenes.cs. This part builds a level's GameController: the
// local player (controller, rig with hand bones, body renderer, head camera, held item) and the
// interface objects the plug-in looks up (HintScreen template, BlackScreen, FastMenu).
using UnityEngine;
using UnityEngine.UI;

namespace StandIn.Host
{
    internal static partial class Scenes
    {
        private const string Chest = "Person/Armature/Hips/Spine/Chest/";

        private static void BuildGameController(string scene)
        {
            GameObject root = Make("GameController");
            root.tag = "Game";

            GameObject player = Make("Player", root.transform, typeof(PlayerMove), typeof(CharacterController), typeof(Player_Ring));
            player.transform.localPosition = Vector3.zero;
            var body = player.GetComponent<CharacterController>();
            body.center = new Vector3(0f, 0.9f, 0f);
            body.height = 1.8f;
            body.radius = 0.3f;

            Path(player.transform, "Person/Armature/Hips").transform.localPosition = new Vector3(0f, 0.9f, 0f);
            Path(player.transform, Chest + "Right shoulder").transform.localPosition = new Vector3(0.2f, 0.5f, 0f);
            Transform rightItem = Path(player.transform, Chest + "Right shoulder/Right arm/Right elbow/Right wrist/Right item").transform;
            Path(player.transform, Chest + "Left shoulder").transform.localPosition = new Vector3(-0.2f, 0.5f, 0f);
            Path(player.transform, Chest + "Left shoulder/Left arm/Left elbow/Left wrist/Left item");

            // The body renderer uses a toon shader, as the game's characters do.
            var skin = Make("Body", player.transform.Find("Person"), typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>();
            var toon = new Material(Shader.Find("RealToon/Version 5/Default/Default")) { name = "Player Body" };
            toon.SetColor("_MainColor", Color.white);
            toon.SetTexture("_MainTex", new Texture2D(4, 4) { name = "Player Body" });
            skin.sharedMaterial = toon;

            // The held item: an anchor with its visible parts below it.
            GameObject phone = Make("Phone", rightItem);
            var model = Make("Model", phone.transform, typeof(MeshRenderer)).GetComponent<MeshRenderer>();
            var plain = new Material(Shader.Find("Standard")) { name = "Phone" };
            plain.SetColor("_Color", Color.black);
            model.sharedMaterial = plain;
            var move = player.GetComponent<PlayerMove>();
            move.item = phone;

            GameObject head = Make("HeadPlayer", player.transform);
            head.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            GameObject camera = Make("Main Camera", head.transform, typeof(Camera), typeof(AudioListener));
            camera.tag = "MainCamera";

            GameObject ui = Make("Interface", root.transform, typeof(RectTransform), typeof(Canvas));
            GameObject hint = Make("HintScreen", ui.transform, typeof(RectTransform), typeof(Animator));
            hint.GetComponent<Animator>().AddParameter("Hide", AnimatorControllerParameterType.Bool);
            // The game's own hint (empty until it has one); the notifications show clones of it.
            Make("Text", hint.transform, typeof(RectTransform), typeof(Text));
            Make("BlackScreen", ui.transform, typeof(RectTransform), typeof(BlackScreen));
            GameObject fastMenu = Make("FastMenu(Clone)", ui.transform, typeof(RectTransform));
            fastMenu.SetActive(false);

            // Last, so its Awake finds the player and the camera.
            var controller = root.AddComponent<GameController>();
            controller.fastMenuObject = fastMenu;
        }
    }
}
