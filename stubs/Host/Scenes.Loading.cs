// Stand-in for the game's scenes: see Scenes.cs.
using UnityEngine;

namespace StandIn.Host
{
    internal static partial class Scenes
    {
        /// <summary>
        /// The loading scene: its SceneLoading loads GlobalGame.LoadingLevel asynchronously and
        /// activates it with LoadGo; objectInterfaceLoading is the bar and text the plug-in hides.
        /// </summary>
        private static void BuildLoading()
        {
            GameObject root = Make("SceneLoading");
            GameObject ui = Make("Interface Loading", root.transform);
            Make("Text Loading", ui.transform);
            root.AddComponent<SceneLoading>().objectInterfaceLoading = ui;
        }
    }
}
