// Stand-in for the game's minigame classes (Assembly-CSharp): the table card game, the
// minigames controller, the Tamagotchi, key hints and interactive objects; only the members the
// plug-in calls, reads or patches.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// The table card game, on its "Game Card" object: StartGame shows the game's controls ("Game
/// Mechanic", "Interface Game") in place of the start prompt; when the round time is up the
/// game stops and "DialogueStopGame" appears.
/// </summary>
public class Location4TableCardGame : MonoBehaviour
{
    public bool play;
    public bool gameStop;
    public Interface_KeyHint_Key buttonShowCards;
    public Interface_KeyHint_Key buttonHideCards;
    public Interface_KeyHint_Key buttonThrowCard;
    public Interface_KeyHint_Key buttonRightCard;
    public Interface_KeyHint_Key buttonLeftCard;
    // The game's state, read and written by name.
    public bool playerHoldCards;
    public bool mitaHoldCards;
    public bool showCards;
    public bool canShowCards;
    public bool cardMitaShow;
    public int indexCard;
    public int indexCardThrow;
    public int indexCardMitaThrow;
    public int indexCardMitaTakeForThrow;
    public int typeFishkaNow;
    public int countSteps;
    public int scorePlayer;
    public int scoreMita;
    public float stepGame;
    public float timeStepGame;
    public float StopGameTime = 20f;
    public CardSlot[] cardsPlayer = new CardSlot[0];
    public CardSlot[] cardsMita = new CardSlot[0];
    public CardInfo[] cardsGeneral = new CardInfo[0];

    /// <summary>A place in a hand: the card shown there and which card of cardsGeneral it is.</summary>
    public class CardSlot
    {
        public GameObject objectCard;
        public int indexMemory = -1;
    }

    /// <summary>One card of the deck.</summary>
    public class CardInfo
    {
        public Mesh mesh;
        public int heart;
        public int damage;
        public int shield;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame()
    {
        play = true;
        gameStop = false;
        timeStepGame = 0f;
        Show("Start", false);
        Show("Interface Start", false);
        Show("Game Mechanic", true);
        Show("Interface Game", true);
    }

    private void Update()
    {
        if (!play || gameStop) return;
        timeStepGame += Time.deltaTime;
        if (timeStepGame < StopGameTime) return;
        play = false;
        gameStop = true;
        Show("Game Mechanic", false);
        Show("Interface Game", false);
        Show("DialogueStopGame", true);
    }

    private void Show(string child, bool active)
    {
        Transform t = transform.Find(child);
        if (t != null) t.gameObject.SetActive(active);
    }
}

/// <summary>A card of the table card game.</summary>
public class Location4TableCardGame_Card : MonoBehaviour
{
    public UnityEngine.UI.Text textHeart;
    public UnityEngine.UI.Text textDamage;
    public UnityEngine.UI.Text textShield;
}

/// <summary>One minigame that MinigamesController can start (an arcade machine).</summary>
public class MinigamesAutomate : MonoBehaviour
{
}

/// <summary>Runs the arcade minigames: one at a time, until it is finished or left.</summary>
public class MinigamesController : MonoBehaviour
{
    public MinigamesAutomate gameNow;
    public bool playing;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame(MinigamesAutomate _game)
    {
        gameNow = _game;
        playing = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameFinish()
    {
        playing = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExitGame()
    {
        playing = false;
        gameNow = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }
}

/// <summary>The Tamagotchi console: enters and leaves its minigames.</summary>
public class Tamagotchi_Main : MonoBehaviour
{
    public Tamagotchi_MiniGame miniGameNow;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MiniGamePlay(Tamagotchi_MiniGame _game)
    {
        miniGameNow = _game;
        if (_game != null) _game.StartGame(transform);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MiniGameStop()
    {
        if (miniGameNow != null) miniGameNow.StopGame();
        miniGameNow = null;
    }
}

/// <summary>One Tamagotchi minigame: its object is shown only while it is played.</summary>
public class Tamagotchi_MiniGame : MonoBehaviour
{
    public bool play;
    public Transform cameraTarget;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame(Transform _camera)
    {
        cameraTarget = _camera;
        play = true;
        gameObject.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopGame()
    {
        play = false;
        gameObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }
}

/// <summary>A key hint of the interface, bound to the player's PlayerMove.</summary>
public class Interface_KeyHint_Key : MonoBehaviour
{
    public PlayerMove scrpm;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        StartComponent();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartComponent()
    {
        if (scrpm == null && GlobalTag.player != null) scrpm = GlobalTag.player.GetComponent<PlayerMove>();
    }
}

/// <summary>An object that the player clicks to interact with.</summary>
public class ObjectInteractive : MonoBehaviour
{
    public UnityEngine.Events.UnityEvent eventClick = new UnityEngine.Events.UnityEvent();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Click()
    {
        if (eventClick != null) eventClick.Invoke();
    }
}
