/*
 * Builds and drives the multiplayer login page, where the player presses a key to start a
 * version-check login and then moves on to the multiplayer home menu. Build creates the page with
 * three overlapping centred texts, a BACK option and an off-screen CONTINUE option, and resets the
 * static state. StartLoginFade fades the prompt out and queues the login flow. TickLogin must then
 * be called repeatedly: it runs the queued step once the prompt fade ends and advances the login
 * controller. On success, SetLoggedIn navigates to home by clicking CONTINUE; BACK and the close
 * handler reset the page to NotLoggedIn.
 */
using System;
using MiSideMultiplayer.API;
using MiSideMultiplayer.API.Factories;
using MiSideMultiplayer.Runtime.Login;
using MiSideMultiplayer.Runtime.Menu.UI;
using UnityEngine;
using UnityEngine.UI;

namespace MiSideMultiplayer.Runtime.Menu
{
    /// <summary>
    /// All state is static, so only one page instance is tracked at a time, and the helpers find
    /// that page again by PageName on each call.
    /// </summary>
    internal static class MultiplayerMenu
    {
        /// <summary>
        /// Registry key that Build, SetChildActive and GetFader pass to MenuManager.Find; renaming
        /// it breaks every lookup of the page.
        /// </summary>
        public const string PageName = "Location Multiplayer";
        public const string PageTitle = "MULTIPLAYER";
        public const string PromptText = "PRESS 'ENTER' TO CONTINUE";
        public const string PromptChildName = "Prompt";
        public const string LoggingInText = "LOGGING IN...";
        public const string LoggingInChildName = "LoggingIn";
        public const string LoggedInText = "";
        public const string LoggedInChildName = "LoggedIn";

        /// <summary>
        /// Name looked up in SetLoggedIn to find an already registered home menu before falling
        /// back to building one.
        /// </summary>
        public const string HomeMenuName = "Location Multiplayer Home";

        private const string ContinueOptionName = "CONTINUE";

        /// <summary>
        /// Y for BACK's anchoredPosition; only y is changed, so the factory's x is kept.
        /// </summary>
        private const float BackY = -650.0f;
        private const float PromptWidth = 700.0f;
        private const float PromptHeight = 80.0f;
        private const float PromptX = 450.0f;
        /// <summary>
        /// Pushes CONTINUE far below the visible area while keeping it in the hierarchy, so
        /// SetLoggedIn can still call Click on its MenuNextLocation.
        /// </summary>
        private const float ContinueOffscreenY = -9000.0f;

        private const float FadeDuration = 0.2f;

        /// <summary>
        /// Close calls within this many unscaled seconds of the last open are dropped by
        /// OnMenuClosed.
        /// </summary>
        private const float CloseDebounceSeconds = 0.4f;

        /// <summary>
        /// NotLoggedIn means the prompt is shown, LoggingIn means the login flow is queued or
        /// running, and LoggedIn is set just before navigating to home.
        /// </summary>
        public enum LoginState
        {
            NotLoggedIn,
            LoggingIn,
            LoggedIn,
        }

        public static LoginState CurrentState => _currentState;
        public static LoginStageController? LoginController => _loginController;

        /// <summary>
        /// Changed by Build, OnMenuOpened, OnMenuClosed, StartLoginFade and SetState, and read by
        /// the guards that drop repeated opens and login starts.
        /// </summary>
        private static LoginState _currentState = LoginState.NotLoggedIn;
        private static LoginStageController? _loginController;
        /// <summary>
        /// Starts far in the past so a close before any open always passes the debounce: for
        /// example, 0 - (-999) = 999, which is not below 0.4.
        /// </summary>
        private static float _lastOpenTime = -999f;

        private static MenuOption? _backOption;
        private static MenuOption? _continueOption;
        /// <summary>
        /// The GameObject that BACK leads to, kept so SetBackEnabled(true) can restore it after
        /// SetBackEnabled(false) has cleared the link.
        /// </summary>
        private static GameObject? _cachedBackTarget;

        /// <summary>
        /// Fades BACK in and out; null when BACK was not built or the fader could not be attached.
        /// </summary>
        private static CanvasGroupFader? _backFader;

        /// <summary>
        /// Action to run once the prompt fade-out finishes, together with the flag TickPendingFade
        /// polls; both are set by StartLoginFade and cleared by TickPendingFade or OnMenuClosed.
        /// </summary>
        private static Action? _pendingAfterPromptFadeOut;
        private static bool _waitingForPromptFadeOut;

        /// <summary>
        /// Returns the registered page if one exists; otherwise it builds a new one and wires BACK
        /// only when backTarget is non-null. Returns null when MenuManager is missing or the
        /// factory fails.
        /// </summary>
        public static GameMenu? Build(GameMenu? backTarget)
        {
            if (MenuManager.Instance == null)
                return null;

            var existing = MenuManager.Instance.Find(PageName);
            if (existing != null)
            {
                // An existing page is returned as is and the static references are not rebuilt, so
                // a stale BACK reference stays stale and is only logged.
                if (_backOption == null || _backOption.OptionObject == null)
                    DiagnosticLog.Warning("MultiplayerMenu.Build: existing menu found but BACK reference is stale.");
                return existing;
            }

            // Clears references left over from an earlier page before building a new one, so no
            // fader, pending action or debounce time carries over.
            _backOption = null;
            _continueOption = null;
            _cachedBackTarget = null;
            _backFader = null;
            _pendingAfterPromptFadeOut = null;
            _waitingForPromptFadeOut = false;
            _lastOpenTime = -999f;

            var menu = new MenuFactory()
                .SetObjectName(PageName)
                .SetTitle(PageTitle)
                .Build();
            if (menu == null)
                return null;

            // All three texts sit at the same anchored spot and start at alpha 0, so which one
            // shows depends only on the fader alphas.
            AddCenteredText(menu, PromptChildName, PromptText, 0f);
            AddCenteredText(menu, LoggingInChildName, LoggingInText, 0f);
            AddCenteredText(menu, LoggedInChildName, LoggedInText, 0f);

            // Without a back target there is no BACK option, and SetBackEnabled logs a warning and
            // does nothing.
            if (backTarget != null)
            {
                var back = new MenuOptionFactory()
                    .SetName("BACK")
                    .SetParent(menu)
                    .SetNextLocation(backTarget)
                    .SetOnClick(() => OnBackClicked())
                    .Build();

                _backOption = back;

                if (back != null && back.OptionObject != null)
                {
                    var rt = back.OptionObject.GetComponent<RectTransform>();
                    if (rt != null)
                    {
                        var pos = rt.anchoredPosition;
                        pos.y = BackY;
                        rt.anchoredPosition = pos;
                    }

                    // Caches the target before anything disables BACK, while nextLocation still
                    // holds the original destination.
                    CacheBackTargetFromOption(back.OptionObject);
                    _backFader = AttachFaderToOption(back.OptionObject);
                }
            }

            // CONTINUE parks off-screen so its clickable hit-area never blocks the
            // menu; SetLoggedIn() re-points it at the home menu.
            try
            {
                _continueOption = new MenuOptionFactory()
                    .SetName(ContinueOptionName)
                    .SetParent(menu)
                    .SetNextLocation(menu) // placeholder — re-pointed at home in SetLoggedIn()
                    .Build();

                if (_continueOption != null && _continueOption.OptionObject != null)
                {
                    var rt = _continueOption.OptionObject.GetComponent<RectTransform>();
                    if (rt != null)
                    {
                        var pos = rt.anchoredPosition;
                        pos.y = ContinueOffscreenY;
                        rt.anchoredPosition = pos;
                    }
                    // Looks the component up by type name as a string and writes the "changeCase"
                    // field with the option's own object through SysaRel.Fields.WriteRef.
                    var next = _continueOption.OptionObject.GetComponent("MenuNextLocation");
                    if (next != null)
                        SysaRel.Fields.WriteRef(next, "changeCase", _continueOption.OptionObject); // self => can't escape
                    else
                        DiagnosticLog.Warning("MultiplayerMenu: CONTINUE has no MenuNextLocation at build time.");
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("MultiplayerMenu: CONTINUE option failed: " + ex.Message);
                _continueOption = null;
            }

            // Adds MultiplayerMenuEnterHandler to the page root.
            menu.MenuObject.AddComponent<MultiplayerMenuEnterHandler>();

            // Sets state directly and applies it so BACK's link is valid and all text children are
            // active on a freshly built page.
            _currentState = LoginState.NotLoggedIn;
            ApplyStateInstant();

            DiagnosticLog.Info($"MultiplayerMenu: built '{PageName}'.");

            return menu;
        }

        /// <summary>
        /// Reuses any CanvasGroup and CanvasGroupFader already on the object and adds only what is
        /// missing, so calling it twice does not stack components. Returns null after logging if
        /// anything throws.
        /// </summary>
        private static CanvasGroupFader? AttachFaderToOption(GameObject optionObject)
        {
            if (optionObject == null)
                return null;

            try
            {
                var cg = optionObject.GetComponent<CanvasGroup>();
                if (cg == null)
                    cg = optionObject.AddComponent<CanvasGroup>();

                var fader = optionObject.GetComponent<CanvasGroupFader>();
                if (fader == null)
                    fader = optionObject.AddComponent<CanvasGroupFader>();

                fader.FadeDuration = FadeDuration;
                // Starts hidden; OnMenuOpened makes BACK visible.
                fader.Initialize(cg, startVisible: false);

                DiagnosticLog.Info("MultiplayerMenu: BACK fader attached (starts hidden).");
                return fader;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("MultiplayerMenu: AttachFaderToOption failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Records the open time for the close debounce before any early return, so even an ignored
        /// open postpones the next close.
        /// </summary>
        public static void OnMenuOpened()
        {
            _lastOpenTime = Time.unscaledTime;

            // A login is already in flight: don't re-run the prompt fade-in or
            // touch BACK — the login flow owns its own state.
            if (_currentState == LoginState.LoggingIn)
            {
                DiagnosticLog.Info("MultiplayerMenu: OnMenuOpened ignored (state=LoggingIn).");
                return;
            }

            // Returning from home leaves the state at LoggedIn; it is reset here so the prompt
            // fades in again and Enter can start a new login.
            if (_currentState != LoginState.NotLoggedIn)
            {
                _currentState = LoginState.NotLoggedIn;
                DiagnosticLog.Info("MultiplayerMenu: OnMenuOpened resetting state to NotLoggedIn.");
            }

            var prompt = GetFader(PromptChildName);
            if (prompt == null)
            {
                DiagnosticLog.Warning("MultiplayerMenu: OnMenuOpened — no prompt fader.");
                return;
            }

            // Reactivates all children, since alpha alone does not show an inactive object.
            SetChildActive(PromptChildName, true);
            SetChildActive(LoggingInChildName, true);
            SetChildActive(LoggedInChildName, true);

            var logging = GetFader(LoggingInChildName);
            if (logging != null)
                logging.SetAlpha(0f);

            // Alpha is forced to 0 before fading, so the prompt always fades in from fully
            // transparent even if an earlier fade was cut short.
            prompt.SetAlpha(0f);
            prompt.FadeTo(1f, FadeDuration);

            if (_backFader != null)
                _backFader.SetVisible(true);

            SetBackEnabled(true);

            DiagnosticLog.Info("MultiplayerMenu: OnMenuOpened — fading prompt + BACK in from 0.");
        }

        /// <summary>
        /// Fades the texts and BACK out, cancels a queued login flow and returns the state to
        /// NotLoggedIn. Dropping the controller means TickLogin no longer advances it.
        /// </summary>
        public static void OnMenuClosed()
        {
            // For example, opened at t=10.0 and closed at t=10.3 gives 0.3 < 0.4, so the call is
            // ignored; closed at t=10.5 gives 0.5, so it proceeds.
            if (Time.unscaledTime - _lastOpenTime < CloseDebounceSeconds)
            {
                DiagnosticLog.Info($"MultiplayerMenu: OnMenuClosed ignored (within {CloseDebounceSeconds:F2}s of open).");
                return;
            }

            var prompt = GetFader(PromptChildName);
            var logging = GetFader(LoggingInChildName);

            if (prompt != null)
                prompt.FadeTo(0f, FadeDuration);
            if (logging != null)
                logging.FadeTo(0f, FadeDuration);

            if (_backFader != null)
                _backFader.SetVisible(false);

            // Clears the queue so a login flow pending behind the prompt fade never starts after
            // the page is left.
            _pendingAfterPromptFadeOut = null;
            _waitingForPromptFadeOut = false;

            _currentState = LoginState.NotLoggedIn;

            _loginController = null;

            DiagnosticLog.Info("MultiplayerMenu: OnMenuClosed — fading prompt/logging/BACK out, state → NotLoggedIn.");
        }

        /// <summary>
        /// Goes through OnMenuClosed, so a BACK click within 0.4 s of opening skips the reset.
        /// </summary>
        private static void OnBackClicked()
        {
            OnMenuClosed();
        }

        /// <summary>
        /// Runs only from NotLoggedIn, so repeated presses during a login are ignored. A null
        /// runner or a missing fader aborts before the state changes; otherwise the state becomes
        /// LoggingIn at once and the login flow waits for the prompt fade-out.
        /// </summary>
        public static void StartLoginFade(MonoBehaviour runner)
        {
            if (_currentState != LoginState.NotLoggedIn)
            {
                DiagnosticLog.Info($"MultiplayerMenu: StartLoginFade ignored (state={_currentState}).");
                return;
            }

            if (runner == null)
                return;

            var prompt = GetFader(PromptChildName);
            var loggingFader = GetFader(LoggingInChildName);
            if (prompt == null || loggingFader == null)
            {
                DiagnosticLog.Warning("MultiplayerMenu: StartLoginFade — missing fader.");
                return;
            }

            // The state is set before the fades, so an OnMenuOpened during the fade sees LoggingIn
            // and leaves the page alone.
            _currentState = LoginState.LoggingIn;

            SetChildActive(PromptChildName, true);
            SetChildActive(LoggingInChildName, true);
            SetChildActive(LoggedInChildName, true);

            loggingFader.SetAlpha(0f);

            if (_backFader != null)
                _backFader.SetVisible(false);

            // The flag and the action are set before the fade starts; TickPendingFade then runs
            // the action on the first tick that finds the prompt no longer fading.
            _waitingForPromptFadeOut = true;
            _pendingAfterPromptFadeOut = () =>
            {
                loggingFader.SetAlpha(0f);
                loggingFader.FadeTo(1f, FadeDuration);
                DiagnosticLog.Info("MultiplayerMenu: prompt faded out — fading logging-in in, starting login flow.");
                StartLoginFlow();
            };

            // Fades only the prompt here; the logging-in text fades in later, inside the queued
            // action, so the two texts do not overlap at full opacity.
            prompt.FadeTo(0f, FadeDuration);
            SetBackEnabled(false);

            DiagnosticLog.Info("MultiplayerMenu: state → LoggingIn. Prompt + BACK fading out; login flow queued.");
        }

        public static void SetNotLoggedIn() => SetState(LoginState.NotLoggedIn);
        public static void SetLoggingIn() => SetState(LoginState.LoggingIn);
        /// <summary>
        /// Finds or builds the home menu, sets LoggedIn, then navigates by retargeting CONTINUE and
        /// calling its MenuNextLocation.Click.
        /// </summary>
        public static void SetLoggedIn()
        {
            // Use the registered home menu if there is one.
            GameMenu? home = null;
            try { home = MenuManager.Instance != null ? MenuManager.Instance.Find(HomeMenuName) : null; } catch { home = null; }

            if (home == null)
            {
                // Fallback: registry not (yet) updated — build it inline with the
                // menu-select as BACK target so we still get a working home.
                GameMenu? backTarget = null;
                // The fallback page gets the menu named "Location Mode Select" as its BACK target,
                // or null if that is not found.
                try { backTarget = MenuManager.Instance != null ? MenuManager.Instance.Find("Location Mode Select") : null; }
                catch { backTarget = null; }
                try { home = MultiplayerHomeMenu.Build(backTarget); }
                catch (Exception ex)
                {
                    DiagnosticLog.Warning($"MultiplayerMenu.SetLoggedIn: MultiplayerHomeMenu.Build threw:\n{ex}");
                    home = null;
                }
            }

            // Set state BEFORE navigating so the menu's OnOpen handler doesn't run
            // the NotLoggedIn/LoggingIn fade-in on the way to home.
            SetState(LoginState.LoggedIn);

            if (home == null || home.MenuObject == null)
            {
                DiagnosticLog.Warning("MultiplayerMenu: home menu not available; cannot navigate.");
                return;
            }

            DiagnosticLog.Info($"MultiplayerMenu: home menu ready ('{home.MenuObject.name}').");

            // Point the CONTINUE option's navigation at the home menu and let its own
            // MenuNextLocation.Click() do the transition.
            if (_continueOption != null && _continueOption.OptionObject != null)
            {
                try
                {
                    // NextLocation is set before Click so the click leads to home rather than to
                    // the placeholder, which is this page.
                    _continueOption.NextLocation = home.MenuObject;
                    var next = _continueOption.OptionObject.GetComponent<MenuNextLocation>();
                    if (next != null)
                    {
                        next.Click();
                        DiagnosticLog.Info($"MultiplayerMenu: MenuNextLocation.Click() → '{home.MenuObject.name}'.");
                    }
                    else
                    {
                        DiagnosticLog.Warning("MultiplayerMenu: CONTINUE has no MenuNextLocation component.");
                    }
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Warning($"MultiplayerMenu: CONTINUE Click() failed:\n{ex}");
                }
            }
            else
            {
                DiagnosticLog.Warning("MultiplayerMenu: CONTINUE option missing; cannot navigate to home.");
            }
        }

        /// <summary>
        /// Public setter that also applies the state at once without fades, changing only child
        /// activation and BACK's link.
        /// </summary>
        public static void SetState(LoginState next)
        {
            _currentState = next;
            ApplyStateInstant();
            DiagnosticLog.Info($"MultiplayerMenu: state → {next}.");
        }

        /// <summary>
        /// TickPendingFade runs first, so on the tick the queued action creates the controller,
        /// that controller is also ticked with the same dt.
        /// </summary>
        public static void TickLogin(float dt)
        {
            TickPendingFade();

            if (_loginController == null)
                return;

            _loginController.Tick(dt);
        }

        /// <summary>
        /// Polls the prompt fader instead of using a callback; if the prompt fader can no longer be
        /// found, the action waits until it can.
        /// </summary>
        private static void TickPendingFade()
        {
            if (!_waitingForPromptFadeOut)
                return;

            var prompt = GetFader(PromptChildName);
            if (prompt == null || prompt.IsFading)
                return;

            // The action is taken and the flag cleared before invoking it, so a throwing action
            // runs only once and is only logged.
            var action = _pendingAfterPromptFadeOut;
            _pendingAfterPromptFadeOut = null;
            _waitingForPromptFadeOut = false;

            if (action != null)
            {
                try { action.Invoke(); }
                catch (Exception ex) { DiagnosticLog.Warning("MultiplayerMenu: pending fade action threw: " + ex.Message); }
            }
        }

        /// <summary>
        /// Every state activates all three text children; only BACK differs, being disabled while
        /// LoggingIn and enabled in NotLoggedIn and LoggedIn.
        /// </summary>
        private static void ApplyStateInstant()
        {
            switch (_currentState)
            {
                case LoginState.NotLoggedIn:
                    SetChildActive(PromptChildName, true);
                    SetChildActive(LoggingInChildName, true);
                    SetChildActive(LoggedInChildName, true);
                    SetBackEnabled(true);
                    break;
                case LoginState.LoggingIn:
                    SetChildActive(PromptChildName, true);
                    SetChildActive(LoggingInChildName, true);
                    SetChildActive(LoggedInChildName, true);
                    SetBackEnabled(false);
                    break;
                case LoginState.LoggedIn:
                    SetChildActive(PromptChildName, true);
                    SetChildActive(LoggingInChildName, true);
                    SetChildActive(LoggedInChildName, true);
                    SetBackEnabled(true);
                    break;
            }
        }

        // --- Login flow -------------------------------------------------------

        private static void StartLoginFlow()
        {
            // A new controller is made for each attempt with a single version-check stage; the
            // handlers below null _loginController so TickLogin stops ticking it after success or
            // failure.
            _loginController = new LoginStageController();
            _loginController.Add(new Login.Stages.VersionCheckStage());

            _loginController.OnStageStarted += stage =>
                DiagnosticLog.Info($"LoginStage started: index={stage.StageIndex}");

            _loginController.OnAllStagesCompleted += () =>
            {
                DiagnosticLog.Info("Login flow complete → LoggedIn.");
                _loginController = null;
                SetLoggedIn();
            };

            _loginController.OnStageFailed += (stage, ex) =>
            {
                DiagnosticLog.Error($"Login flow failed at stage {stage.StageIndex}: {ex}");
                _loginController = null;
                // A version mismatch or an unreachable version check gets its own
                // dialog; any other failure just resets the page.
                switch (ex)
                {
                    case Login.Stages.VersionMismatchException mismatch:
                        MultiplayerConnectionErrorHandler.ShowVersionMismatch(mismatch.RequiredVersion);
                        break;
                    case Login.Stages.VersionCheckUnavailableException:
                        MultiplayerConnectionErrorHandler.ShowVersionCheckConnectionError();
                        break;
                    default:
                        SetNotLoggedIn();
                        break;
                }
            };

            // Start is called only after all handlers are attached, so no stage event is missed.
            _loginController.Start();
        }

        /// <summary>
        /// Enables or disables BACK by writing its MenuNextLocation's "nextLocation" field: the
        /// cached target when enabling, null when disabling. Missing references or exceptions are
        /// logged and leave BACK unchanged.
        /// </summary>
        private static void SetBackEnabled(bool enabled)
        {
            try
            {
                if (_backOption == null || _backOption.OptionObject == null)
                {
                    DiagnosticLog.Warning("MultiplayerMenu.SetBackEnabled: BACK option reference is null.");
                    return;
                }

                var go = _backOption.OptionObject;

                // The component is searched for on the option object first, then on a child named
                // "Button", the same order CacheBackTargetFromOption uses.
                var next = go.GetComponent("MenuNextLocation");
                if (next == null)
                {
                    var buttonTr = go.transform.Find("Button");
                    if (buttonTr != null)
                        next = buttonTr.GetComponent("MenuNextLocation");
                }

                if (next == null)
                {
                    DiagnosticLog.Warning("MultiplayerMenu.SetBackEnabled: BACK has no MenuNextLocation.");
                    return;
                }

                if (enabled)
                {
                    if (_cachedBackTarget != null)
                    {
                        SysaRel.Fields.WriteRef(next, "nextLocation", _cachedBackTarget);
                        DiagnosticLog.Info($"MultiplayerMenu: BACK enabled → {_cachedBackTarget.name}.");
                    }
                    else
                    {
                        DiagnosticLog.Warning("MultiplayerMenu.SetBackEnabled(true): no cached target to restore.");
                    }
                }
                else
                {
                    // Caches the target only if none is cached yet, so an already cleared field
                    // never overwrites a good cached target with null.
                    if (_cachedBackTarget == null)
                        CacheBackTargetFromComponent(next);

                    SysaRel.Fields.WriteRef(next, "nextLocation", null);
                    DiagnosticLog.Info("MultiplayerMenu: BACK disabled.");
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("MultiplayerMenu.SetBackEnabled failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Finds BACK's MenuNextLocation on the option or its "Button" child and caches its target;
        /// does nothing if neither has one.
        /// </summary>
        private static void CacheBackTargetFromOption(GameObject optionGO)
        {
            if (optionGO == null)
                return;

            Component next = optionGO.GetComponent("MenuNextLocation");
            if (next == null)
            {
                var buttonTr = optionGO.transform.Find("Button");
                if (buttonTr != null)
                    next = buttonTr.GetComponent("MenuNextLocation");
            }
            if (next != null)
                CacheBackTargetFromComponent(next);
        }

        /// <summary>
        /// Reads "nextLocation" through SysaRel.Fields.ReadRef and keeps it only if TryCast yields
        /// a GameObject; a null or non-GameObject value leaves the cached target as it was.
        /// </summary>
        private static void CacheBackTargetFromComponent(Component next)
        {
            try
            {
                var raw = SysaRel.Fields.ReadRef<Il2CppSystem.Object>(next, "nextLocation");
                if (raw == null) return;

                var go = raw.TryCast<GameObject>();
                if (go != null)
                {
                    _cachedBackTarget = go;
                    DiagnosticLog.Info($"MultiplayerMenu: cached BACK target '{go.name}'.");
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("MultiplayerMenu.CacheBackTargetFromComponent failed: " + ex.Message);
            }
        }

        private static void SetAlpha(string childName, float alpha)
        {
            var fader = GetFader(childName);
            if (fader != null)
                fader.SetAlpha(alpha);
        }

        /// <summary>
        /// Silently does nothing when the manager, the registered page or the named child is
        /// missing; exceptions are logged, not thrown.
        /// </summary>
        private static void SetChildActive(string childName, bool active)
        {
            try
            {
                if (MenuManager.Instance == null)
                    return;

                var menu = MenuManager.Instance.Find(PageName);
                if (menu == null || menu.MenuObject == null)
                    return;

                Transform? tr = menu.MenuObject.transform.Find(childName);
                if (tr != null)
                    tr.gameObject.SetActive(active);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning($"MultiplayerMenu.SetChildActive('{childName}') failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null in every failure case, including exceptions, so callers only need a null
        /// check.
        /// </summary>
        private static TextFader? GetFader(string childName)
        {
            try
            {
                if (MenuManager.Instance == null)
                    return null;

                var menu = MenuManager.Instance.Find(PageName);
                if (menu == null || menu.MenuObject == null)
                    return null;

                Transform? tr = menu.MenuObject.transform.Find(childName);
                if (tr == null)
                    return null;

                var fader = tr.gameObject.GetComponent<TextFader>();
                return fader;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Clones the page's "Text" child when present, so the new text inherits its look;
        /// otherwise it builds a bare Text object. Either way it is renamed, stripped of the listed
        /// components, restyled, centred and given a TextFader.
        /// </summary>
        private static void AddCenteredText(GameMenu menu, string childName, string content, float startAlpha)
        {
            if (menu == null || menu.MenuObject == null)
                return;

            GameObject? templateGo = null;
            var credits = menu.MenuObject.transform.Find("Text");
            if (credits != null)
                templateGo = credits.gameObject;

            GameObject go;
            if (templateGo != null)
            {
                go = UnityEngine.Object.Instantiate(templateGo, menu.MenuObject.transform);
            }
            else
            {
                go = new GameObject(childName);
                go.transform.SetParent(menu.MenuObject.transform, false);
                go.AddComponent<RectTransform>();
                go.AddComponent<UnityEngine.UI.Text>();
            }

            go.name = childName;

            // Reparents only if the object ended up under a different parent, with
            // worldPositionStays false so the layout below uses local coordinates.
            if (go.transform.parent != menu.MenuObject.transform)
                go.transform.SetParent(menu.MenuObject.transform, false);

            // Runs before the text is styled.
            StripInterferingComponents(go);

            var txt = go.GetComponent<UnityEngine.UI.Text>();
            if (txt == null)
                txt = go.GetComponentInChildren<UnityEngine.UI.Text>(true);

            if (txt != null)
            {
                txt.text = content;
                txt.font = GlobalGame.fontUse;
                txt.alignment = TextAnchor.MiddleCenter;
                txt.horizontalOverflow = HorizontalWrapMode.Overflow;
                txt.verticalOverflow = VerticalWrapMode.Overflow;

                // Sets only alpha and keeps the template's RGB; every call in Build passes 0, so
                // the texts start invisible.
                var c = txt.color;
                c.a = startAlpha;
                txt.color = c;
            }

            var rt = go.GetComponent<RectTransform>();
            if (rt != null)
            {
                rt.anchorMin = new Vector2(0.5f, 0.5f);
                rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                // With anchors and pivot at the centre, this puts the 700 by 80 box 450 units
                // right of the page centre.
                rt.anchoredPosition = new Vector2(PromptX, 0f);
                rt.localScale = Vector3.one;
                rt.sizeDelta = new Vector2(PromptWidth, PromptHeight);
            }

            // Always adds a new TextFader, and GetFader returns the first one it finds on the
            // object.
            var fader = go.AddComponent<TextFader>();
            fader.Initialize(txt);
        }

        /// <summary>
        /// Removes components named in the list from the object and its direct children only;
        /// deeper descendants are not searched. Object.Destroy takes effect at the end of the
        /// frame, not immediately.
        /// </summary>
        private static void StripInterferingComponents(GameObject go)
        {
            if (go == null)
                return;

            string[] banned = {
                "Localization_UIText",
                "UI_Colors",
                "UIShadow",
                "UIShiny",
                "UI_TextFontLanguage",
            };

            foreach (var typeNameStr in banned)
            {
                var c = go.GetComponent(typeNameStr);
                if (c != null) UnityEngine.Object.Destroy(c);

                // The child loop is inside the name loop, so each banned name is checked on the
                // root and then on every direct child.
                for (int i = 0; i < go.transform.childCount; i++)
                {
                    var ch = go.transform.GetChild(i);
                    if (ch == null)
                        continue;

                    var cc = ch.GetComponent(typeNameStr);
                    if (cc != null) UnityEngine.Object.Destroy(cc);
                }
            }
        }
    }
}
