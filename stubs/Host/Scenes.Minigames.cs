// Stand-in for the game's scenes: see Scenes.cs. The minigames are in "Scene 4 - StartSecret":
// Quest 1's table card game ("Game Card", started from its "Start", with its Mita "MitaGame")
// and "Game Aihastion" (started from its "Interactive", finished from
// Animations/AnimationPlayerInspect), Quest 2 (shown when the card game is done), an arcade
// machine run by a MinigamesController and a Tamagotchi console; each starts with a click on its
// ObjectInteractive.
using System;
using UnityEngine;
using UnityEngine.AI;

namespace StandIn.Host
{
    internal static partial class Scenes
    {
        private static void BuildMinigames(string scene)
        {
            if (scene != "Scene 4 - StartSecret") return;
            Transform quests = Path(null, "World/Quests").transform;

            Transform card = Path(quests, "Quest 1/Game Card").transform;
            var cardGame = card.gameObject.AddComponent<Location4TableCardGame>();
            Make("MitaGame", card, typeof(NavMeshAgent), typeof(MitaPerson)).transform.localPosition = new Vector3(0f, 0f, 1f);
            Make("Game Mechanic", card).SetActive(false);
            Transform hud = Make("Interface Game", card).transform;
            Interface_KeyHint_Key Hint(string name) => Make(name, hud, typeof(Interface_KeyHint_Key)).GetComponent<Interface_KeyHint_Key>();
            cardGame.buttonShowCards = Hint("Key Show Cards");
            cardGame.buttonHideCards = Hint("Key Hide Cards");
            cardGame.buttonThrowCard = Hint("Key Throw Card");
            cardGame.buttonRightCard = Hint("Key Right Card");
            cardGame.buttonLeftCard = Hint("Key Left Card");
            hud.gameObject.SetActive(false);
            OnClick(Make("Start", card, typeof(ObjectInteractive)), cardGame.StartGame);
            Make("Interface Start", card);
            Make("DialogueStopGame", card).SetActive(false);

            Transform aihastion = Path(quests, "Quest 1/Game Aihastion").transform;
            GameObject[] controls =
            {
                Make("TargetCamera", aihastion), Make("AudioMovePlayer", aihastion), Make("AudioMoveMita", aihastion),
                Path(aihastion, "Animations/AnimationPlayerStart"), Path(aihastion, "Animations/AnimationPlayerInspect"),
            };
            GameObject stop = Path(aihastion, "Animations/AnimationPlayerStop");
            foreach (GameObject control in controls) control.SetActive(false);
            stop.SetActive(false);
            OnClick(Make("Interactive", aihastion, typeof(ObjectInteractive)), () => { foreach (GameObject control in controls) control.SetActive(true); });
            OnClick(controls[4].AddComponent<ObjectInteractive>().gameObject, () => stop.SetActive(true));

            Path(quests, "Quest 2").SetActive(false);

            var controller = Path(null, "World/Minigames").AddComponent<MinigamesController>();
            GameObject automate = Make("Arcade Machine", controller.transform, typeof(MinigamesAutomate), typeof(ObjectInteractive));
            OnClick(automate, () => controller.StartGame(automate.GetComponent<MinigamesAutomate>()));
            var tamagotchi = Path(null, "World/Tamagotchi").AddComponent<Tamagotchi_Main>();
            GameObject miniGame = Make("Tamagotchi Game", tamagotchi.transform, typeof(Tamagotchi_MiniGame));
            miniGame.SetActive(false);
            tamagotchi.gameObject.AddComponent<ObjectInteractive>();
            OnClick(tamagotchi.gameObject, () => tamagotchi.MiniGamePlay(miniGame.GetComponent<Tamagotchi_MiniGame>()));
        }

        /// <summary>What a click on the object's ObjectInteractive does (the scene's wiring).</summary>
        private static void OnClick(GameObject interactive, Action action)
        {
            interactive.GetComponent<ObjectInteractive>().eventClick.AddListener(action);
        }
    }
}
