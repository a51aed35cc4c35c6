// Stand-in for the game's scene-transition classes (Assembly-CSharp): BlackScreen.NextLevel
// goes through the "SceneLoading" scene, whose SceneLoading loads the level asynchronously and
// activates it with LoadGo once it is ready; only the members the plug-in calls or patches.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>The game's static state.</summary>
public static class GlobalGame
{
    public static string LoadingLevel;
    public static bool play;
    public static bool playWorld;
    public static Font fontUse;
}

/// <summary>The black fade of the interface; NextLevel leaves for another level.</summary>
public class BlackScreen : MonoBehaviour
{
    public bool holdBlack;
    public float alpha;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NextLevel(string level)
    {
        GlobalGame.LoadingLevel = level;
        GlobalGame.play = false;
        alpha = 1f;
        SceneManager.LoadScene("SceneLoading");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HoldBlack(bool x, bool fast)
    {
        holdBlack = x;
        if (x) alpha = 1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BlackScreenAlpha(float x)
    {
        alpha = x;
    }
}

/// <summary>The loading screen: loads GlobalGame.LoadingLevel and activates it when ready.</summary>
public class SceneLoading : MonoBehaviour
{
    public AsyncOperation asyncLoad;
    public GameObject objectInterfaceLoading;
    public string levelLoadName;
    public bool loadReady;
    public bool go;
    public bool sceneAcyncGo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        levelLoadName = GlobalGame.LoadingLevel;
        asyncLoad = SceneManager.LoadSceneAsync(levelLoadName);
        asyncLoad.allowSceneActivation = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (asyncLoad == null) return;
        if (asyncLoad.progress >= 0.9f) loadReady = true;
        if (loadReady && !go) LoadGo();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGo()
    {
        go = true;
        sceneAcyncGo = true;
        if (asyncLoad != null) asyncLoad.allowSceneActivation = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopLoad()
    {
        go = false;
    }
}

/// <summary>The game's scene-load helper (looked up by type only).</summary>
public class Scene_Load : MonoBehaviour
{
}
