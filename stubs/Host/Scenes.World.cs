// Stand-in for the game's scenes: see Scenes.cs.
using UnityEngine;

namespace StandIn.Host
{
    internal static partial class Scenes
    {
        private const string HousePath = "House/HouseGameNormal/HomeGame Tamagochi/House";

        /// <summary>
        /// A level's World: quests, the house with its doors and wardrobe, key items, a story
        /// "Location*" object and colliders for the occupancy bounds. The World components go on
        /// last, so that their Awake sees the whole hierarchy, as in a loaded scene.
        /// </summary>
        private static void BuildWorld(string scene)
        {
            GameObject world = Make("World");
            Transform w = world.transform;

            AddBoxCollider(Make("Ground", w), new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f));
            GameObject house = Path(w, HousePath);
            AddBoxCollider(house, new Vector3(0f, 1.5f, 0f), new Vector3(12f, 3f, 10f));
            Path(house.transform, "Bedroom/Door Bedroom");
            Path(house.transform, "Bedroom/Bedroom Wardrobe");
            Path(house.transform, "Toilet/Door Toilet").transform.localPosition = new Vector3(4f, 0f, 2f);
            Path(w, "SpawnPoints/SpawnPoint 1").transform.localPosition = new Vector3(1f, 0.1f, 1f);
            Path(w, "SpawnPoints/SpawnPoint 2").transform.localPosition = new Vector3(-1f, 0.1f, 1f);
            Path(w, "Items/Phone");
            Path(w, "Items/Batteries");
            Make("Location Events", w);

            Transform quests = Make("Quests", w).transform;
            switch (scene)
            {
                case "Scene 1 - RealRoom":
                    Transform quest1 = Make("Quest 1 - Взять телефон", quests).transform;
                    Make("Tutorial", quest1, typeof(Location1Tutorial));
                    Make("Phone Ring", quest1);
                    Make("Hint Table", quest1).SetActive(false);
                    // A prologue quest root the sync leaves local.
                    Path(quests, "Quest 2 - Приветствие/Dialogue Start");
                    break;
                case "Scene 4 - StartSecret":
                    Path(quests, "Quest 1/Loading/Box Floor");
                    Path(quests, "Quest 1/Loading/BlackRoom Loading");
                    Path(quests, "Quest 2/Secret Door Trigger").SetActive(false);
                    break;
                case "Scene 5 - StartHorror":
                    Path(quests, "Quest 1/StartHorror");
                    Path(quests, "Quest 4/KeyTake/Key Basement");
                    Path(quests, "Quest 4/Basement Hint").SetActive(false);
                    GameObject frame = Path(house.transform, "Bedroom/General/BasementDoorFrame");
                    Make("BasementDoor", frame.transform, typeof(Events_Data));
                    Make("Location5_World", w, typeof(Location5_World));
                    break;
                default:
                    Path(quests, "Quest 1/Start");
                    Path(quests, "Quest 1/Trigger Next").SetActive(false);
                    break;
            }

            world.AddComponent<WorldPlayer>();
            world.AddComponent<World>().positionSpawn = new Vector3(0f, 0.1f, 0f);
        }

        private static void AddBoxCollider(GameObject go, Vector3 center, Vector3 size)
        {
            var box = go.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
        }
    }
}
