/*
 * Shows an on-screen IMGUI overlay in the bottom-right corner while a multiplayer scene load runs,
 * and tracks that load through static state shared by all callers. Begin arms a load,
 * StartNativeLoad fires the game's scene transition once, and Show creates the single overlay
 * object and replays any phase that ApplyPhase stored before the overlay existed. While the
 * overlay is up, Update keeps it until the active scene's name matches the target and the loading
 * pipeline reports completion, then returns everything to Idle. Abort does the same teardown at
 * any point. The progress ring is drawn from two textures that are rebuilt on each phase change.
 */
using System;
using MiSideMultiplayer.Runtime.Loading;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MiSideMultiplayer.Runtime
{
    /// <summary>
    /// In-game overlay used during multiplayer host/client transitions (native load + pipeline phases).
    /// </summary>
    internal sealed class MultiplayerLoadingScene : MonoBehaviour
    {
        /// <summary>
        /// Idle means nothing is armed. Begin moves the state to Requested, Show moves it to
        /// Loading, and DestroySelf or Abort return it to Idle.
        /// </summary>
        internal enum LoadState
        {
            Idle,
            Requested,
            Loading
        }

        /// <summary>
        /// Shared by every static entry point. StartNativeLoad refuses to run while Idle, and OnGUI
        /// draws only in Loading.
        /// </summary>
        internal static LoadState State = LoadState.Idle;
        /// <summary>
        /// Update compares this name against the active scene's name to decide when the overlay can
        /// go. A null or empty value stops that check.
        /// </summary>
        internal static string? TargetSceneName;

        /// <summary>
        /// The single overlay component. Awake sets it, and OnDestroy, DestroySelf and Abort clear
        /// it. While it is null, ApplyPhase stores phases instead of drawing them.
        /// </summary>
        private static MultiplayerLoadingScene? _instance;
        /// <summary>
        /// Latest phase received before the overlay existed. Only the most recent one is kept, and
        /// Show replays it.
        /// </summary>
        private static PendingPhase? _pendingPhase;
        private static bool _hasPendingPhase;
        /// <summary>Set after TriggerNativeLoad fires; cleared by Begin/Abort.</summary>
        private static bool _nativeLoadFired;

        /// <summary>
        /// The ring texture is RingSize by RingSize pixels and is drawn at that same size in screen
        /// pixels.
        /// </summary>
        private const int RingSize = 96;
        private const float RingThickness = 8f;
        /// <summary>
        /// Spinner speed in radians per second of unscaled time. At 5.2 rad/s the arc makes one
        /// turn about every 1.21 seconds, and it keeps turning when the game's time scale is zero.
        /// </summary>
        private const float SpinSpeed = 5.2f;
        private const int MarginX = 40;
        private const int MarginY = 40;
        private const int GapToRing = 24;
        private const int TitleFontSize = 42;
        private const int SubtitleFontSize = 20;

        private int _stageIndex;
        /// <summary>
        /// Highest stage shown so far in this session. SetPhase drops any phase with a lower stage,
        /// so the display never steps backwards.
        /// </summary>
        private int _minimumVisibleStageIndex;
        private int _readyCount;
        private float _spin;
        private bool _hasRendered;
        private Texture2D? _ringTexture;
        private Color32[]? _ringPixels;
        private Texture2D? _ringTrackTexture;
        private Color32[]? _ringTrackPixels;
        private string _friendlyName = "Preparing...";
        private string _statusName = "Loaded Players";
        private int _expectedCount = 1;
        /// <summary>
        /// A value below zero selects the spinning quarter arc. A value from 0 to 1 fills that
        /// fraction of the ring, and only stage 0 keeps such a value.
        /// </summary>
        private float _progress = -1f;

        /// <summary>
        /// Wraps an existing native object pointer. The interop runtime uses this constructor when
        /// it creates the managed side of the component.
        /// </summary>
        public MultiplayerLoadingScene(nint ptr) : base(ptr)
        {
        }

        /// <summary>
        /// True from Show until teardown. The Requested state alone does not count as visible.
        /// </summary>
        internal static bool IsVisible => _instance != null && State == LoadState.Loading;

        /// <summary>
        /// Stays false until OnGUI has handled at least one Repaint event after Show, so callers
        /// can wait until the overlay is actually on screen.
        /// </summary>
        internal static bool HasRendered => _instance != null && State == LoadState.Loading && _instance._hasRendered;

        public static void Begin(string targetScene)
        {
            // An empty target would leave Update nothing to compare against, so the request is
            // refused and all state stays unchanged.
            if (string.IsNullOrEmpty(targetScene))
            {
                DiagnosticLog.Warning("MultiplayerLoadingScene.Begin: empty target scene; ignoring.");
                return;
            }

            // The hooks are reset before the state becomes Requested. The pending phase and the
            // fired flag left over from an earlier load are discarded as well.
            SceneLoadingHook.BeginMultiplayerLoad();
            SceneManagerHook.ResetForNewLoad();
            State = LoadState.Requested;
            TargetSceneName = targetScene;
            _pendingPhase = null;
            _hasPendingPhase = false;
            _nativeLoadFired = false;

            DiagnosticLog.Info($"MultiplayerLoadingScene: armed for '{targetScene}' (state=Requested).");
        }

        /// <summary>
        /// Triggers the native scene load through the game's BlackScreen
        /// transition. Fires at most once per armed load.
        /// </summary>
        public static void StartNativeLoad()
        {
            // All three guards must pass: not already fired for this arm, a target set by Begin,
            // and a state other than Idle. The flag is set before the call, so a trigger that
            // finds no BlackScreen is not retried until Begin or Abort clears it.
            if (_nativeLoadFired) return;
            if (string.IsNullOrEmpty(TargetSceneName)) return;
            if (State == LoadState.Idle) return;

            _nativeLoadFired = true;
            TriggerNativeLoad(TargetSceneName);
        }

        public static void Show()
        {
            // Reuses the existing overlay if there is one. AddComponent runs Awake straight away,
            // which already sets _instance to the same component.
            if (_instance == null)
            {
                var go = new GameObject("MiSideMPLoadingScene");
                DontDestroyOnLoad(go);
                // HideAndDontSave keeps the object out of the hierarchy. Together with
                // DontDestroyOnLoad, it survives scene unloads.
                go.hideFlags = HideFlags.HideAndDontSave;
                _instance = go.AddComponent<MultiplayerLoadingScene>();
            }

            // The reset must run before the pending phase is replayed. Otherwise ResetForSession
            // would overwrite that phase and drop the minimum stage back to zero.
            _instance!.ResetForSession();

            if (_hasPendingPhase)
            {
                _instance.SetPhase(
                    _pendingPhase!.StageIndex,
                    _pendingPhase.Progress,
                    _pendingPhase.ReadyCount,
                    _pendingPhase.ExpectedCount,
                    _pendingPhase.FriendlyName,
                    _pendingPhase.StatusName);
                _hasPendingPhase = false;
            }

            // Show sets Loading whatever the previous state was, so it also works without a prior
            // Begin. In that case there is no target, Update never dismisses the overlay, and only
            // Abort removes it.
            State = LoadState.Loading;
            DiagnosticLog.Info($"MultiplayerLoadingScene: overlay shown (state=Loading, target='{TargetSceneName ?? "<null>"}').");
        }

        public static void ApplyPhase(
            int stageIndex,
            string? phaseId,
            float progress,
            int readyCount,
            int expectedCount,
            string friendlyName,
            string statusName)
        {
            // Before Show, phases are buffered rather than dropped. Each call overwrites the last
            // one, so only the newest reaches the overlay.
            if (_instance == null)
            {
                _pendingPhase = new PendingPhase
                {
                    StageIndex = stageIndex,
                    Progress = progress,
                    ReadyCount = readyCount,
                    ExpectedCount = expectedCount,
                    FriendlyName = friendlyName,
                    StatusName = statusName
                };
                _hasPendingPhase = true;
                return;
            }

            _instance.SetPhase(stageIndex, progress, readyCount, expectedCount, friendlyName, statusName);
        }

        /// <summary>
        /// Drop the loading state without waiting for the scene-completion flag to become true.
        /// Used on session teardown when the native scene fell back to a non-Main scene and
        /// TargetReached could not be satisfied — leaving the overlay up would leave it stuck.
        /// </summary>
        public static void Abort()
        {
            // This branch runs only when the state is Idle, no overlay exists and no native load
            // fired. It skips the log and the teardown.
            if (State == LoadState.Idle && _instance == null && !_nativeLoadFired)
            {
                // Nothing was armed; still clear the pending-load counter defensively.
                SceneManagerHook.CancelPendingLoad();
                TargetSceneName = null;
                return;
            }

            DiagnosticLog.Info($"MultiplayerLoadingScene: Abort() from state={State}.");
            SceneManagerHook.CancelPendingLoad();
            TargetSceneName = null;
            _pendingPhase = null;
            _hasPendingPhase = false;
            _nativeLoadFired = false;
            State = LoadState.Idle;
            // Destroying the object also runs OnDestroy, which frees both ring textures.
            if (_instance != null)
            {
                Destroy(_instance.gameObject);
                _instance = null;
            }
        }

        internal static void ShowWaitingForPlayers(int expectedCount)
        {
            // Stage 1 is used as the waiting step, and nothing is shown if LoadingPhases has no
            // entry for it. expectedCount is raised to at least 1, so a count of 0 displays as
            // 0/1.
            var phase = LoadingPhases.Get(1);
            if (phase == null) return;
            ApplyPhase(
                1,
                phase.Id,
                progress: -1f,
                readyCount: 0,
                expectedCount: Mathf.Max(1, expectedCount),
                friendlyName: phase.FriendlyName,
                statusName: phase.StatusName);
        }

        private static void TriggerNativeLoad(string target)
        {
            try
            {
                // Uses the first BlackScreen found among the loaded objects, and its NextLevel
                // performs the actual scene change. Exceptions are logged, not rethrown, so
                // StartNativeLoad's callers never see a failure from here.
                var bs = UnityEngine.Object.FindObjectOfType<BlackScreen>();
                if (bs == null)
                {
                    DiagnosticLog.Warning("MultiplayerLoadingScene: no BlackScreen in scene.");
                    return;
                }
                DiagnosticLog.Info($"MultiplayerLoadingScene: requesting native load of '{target}' via BlackScreen.NextLevel.");
                bs.NextLevel(target);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning($"MultiplayerLoadingScene: BlackScreen.NextLevel threw: {ex.GetType().Name}: {ex.Message}");
            }
        }

        private void Awake()
        {
            // Repeated here so that an instance added by any path survives scene loads and becomes
            // the current overlay.
            DontDestroyOnLoad(gameObject);
            _instance = this;
        }

        private void OnDestroy()
        {
            // Both textures carry HideAndDontSave, which Unity does not unload on its own, so they
            // are destroyed together with the component.
            if (_ringTexture != null)
            {
                Destroy(_ringTexture);
            }

            if (_ringTrackTexture != null)
            {
                Destroy(_ringTrackTexture);
            }

            // The static reference is cleared only if it still points to this instance, so a newer
            // overlay is not forgotten.
            if (_instance == this)
            {
                _instance = null;
            }
        }

        private void ResetForSession()
        {
            // Starts the session at stage 0 with progress 0, which is an empty determinate ring.
            // It also reopens the stage floor so the new session can begin at a low stage.
            _minimumVisibleStageIndex = 0;
            _stageIndex = 0;
            _friendlyName = "Loading...";
            _statusName = "Loaded Players";
            _readyCount = 0;
            _expectedCount = 1;
            _progress = 0f;
            _spin = 0f;
            _hasRendered = false;
            // Does nothing until EnsureRingTexture has created the textures on the first repaint.
            UpdateRingTexture();
        }

        private void SetPhase(int stageIndex, float progress, int readyCount, int expectedCount, string friendlyName, string statusName)
        {
            // Negative stages count as 0. Example: while stage 2 is shown, a call for stage 1
            // returns here with nothing changed, but another stage-2 call still updates the counts
            // and names.
            int clampedStage = Mathf.Max(0, stageIndex);
            if (clampedStage < _minimumVisibleStageIndex)
            {
                return;
            }

            _minimumVisibleStageIndex = clampedStage;
            _stageIndex = clampedStage;
            // Any stage other than 0 forces the spinner whatever progress is passed. For stage 0,
            // a progress of 1.4 becomes 1.
            _progress = _stageIndex == 0 ? Mathf.Clamp01(progress) : -1f;
            _readyCount = Mathf.Max(0, readyCount);
            _expectedCount = Mathf.Max(1, expectedCount);
            // Empty names fall back to defaults so the labels never show blank text.
            _friendlyName = string.IsNullOrEmpty(friendlyName) ? "Preparing..." : friendlyName;
            _statusName = string.IsNullOrEmpty(statusName) ? "Loaded Players" : statusName;
            UpdateRingTexture();
        }

        private void Update()
        {
            // The spin angle advances only while the ring is indeterminate and is wrapped to stay
            // within 0..2π. This runs before the Idle check, so it also advances while Idle.
            if (_progress < 0f)
            {
                _spin += Time.unscaledDeltaTime * SpinSpeed;
                if (_spin > Mathf.PI * 2f)
                {
                    _spin -= Mathf.PI * 2f;
                }
            }

            if (State == LoadState.Idle) return;
            if (string.IsNullOrEmpty(TargetSceneName)) return;

            // Keep the overlay until both the target scene is active and the
            // loading pipeline has signalled completion.
            try
            {
                // The name match is exact and case-sensitive. A load that ends in a different
                // scene keeps the overlay up until Abort.
                bool sceneReached = SceneManager.GetActiveScene().name == TargetSceneName;
                bool pipelineDone = LoadingStageManager.PipelineCompleted;
                if (sceneReached && pipelineDone)
                {
                    DestroySelf();
                }
            }
            catch
            {
                // Ignore and retry next frame.
            }
        }

        private void DestroySelf()
        {
            // Resets the shared state before destroying the object, so a later Begin starts from
            // Idle with no target and no fired flag.
            DiagnosticLog.Info($"MultiplayerLoadingScene: DestroySelf (state={State}, target='{TargetSceneName ?? "<null>"}', pipelineCompleted={LoadingStageManager.PipelineCompleted}).");
            TargetSceneName = null;
            _nativeLoadFired = false;
            State = LoadState.Idle;
            // Only the current overlay destroys its own object. A stray instance only clears the
            // shared state.
            if (_instance == this)
            {
                Destroy(gameObject);
                _instance = null;
            }
        }

        private void OnGUI()
        {
            if (State != LoadState.Loading)
            {
                return;
            }

            // Layout and input events are skipped so drawing happens once per frame, on Repaint.
            // _hasRendered marks the first such frame.
            if (Event.current == null || Event.current.type != EventType.Repaint)
            {
                return;
            }

            _hasRendered = true;

            int w = Screen.width;
            int h = Screen.height;
            if (w <= 0 || h <= 0)
            {
                return;
            }

            // Depth, color and matrix are saved and restored at the end so this drawing does not
            // leak into other OnGUI code. The very low depth places the overlay above other OnGUI
            // output.
            int previousDepth = GUI.depth;
            Color previousColor = GUI.color;
            Matrix4x4 previousMatrix = GUI.matrix;
            GUI.depth = -32_000;
            GUI.color = Color.white;

            string line1 = _friendlyName;
            var def = LoadingPhases.Get(_stageIndex);
            // For stages 0 and 1, once the local player has finished the current phase, the title
            // switches to that phase's post-finish text.
            if (def != null && _stageIndex <= 1 && LoadingStageManagerLocalFlags.LocalFinishedCurrentPhase)
            {
                line1 = def.PostFinishName;
            }

            // Text sits to the LEFT of the ring, and the pair is pinned to the
            // BOTTOM-RIGHT corner.
            var titleStyle = new GUIStyle
            {
                alignment = TextAnchor.MiddleRight,
                fontSize = TitleFontSize,
                fontStyle = FontStyle.Bold,
                wordWrap = false,
            };
            titleStyle.normal.textColor = Color.white;

            var metaStyle = new GUIStyle
            {
                alignment = TextAnchor.MiddleRight,
                fontSize = SubtitleFontSize,
                fontStyle = FontStyle.Bold,
                wordWrap = false,
            };
            metaStyle.normal.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            const float metaHeight = 31f;

            // The title box width is the measured text width plus 8, clamped to 480..1200. A
            // 300-pixel title gets 480, and a 1500-pixel one is cut to 1200. Both labels share
            // this width and right-align to the same edge.
            float titleWidth = Mathf.Min(1200f, Mathf.Max(480f, titleStyle.CalcSize(new GUIContent(line1)).x + 8f));
            // Example on a 1920x1080 screen: the ring sits at x 1784, y 944 and is 96 pixels
            // square. The text block's right edge is at 1760, and its reference line is at y 992.
            float ringRight = w - MarginX - RingSize;
            float ringBottom = h - MarginY - RingSize;
            float blockRightEdge = ringRight - GapToRing;
            float blockBottomEdge = h - MarginY - 48f;
            float titleY = blockBottomEdge - 30.240002f;
            float metaY = blockBottomEdge + 14.28f;

            GUI.Label(new Rect(blockRightEdge - titleWidth, titleY, titleWidth, (float)(TitleFontSize * 1.45)), line1, titleStyle);
            string meta = $"({_statusName}: {_readyCount}/{_expectedCount})";
            GUI.Label(new Rect(blockRightEdge - titleWidth, metaY, titleWidth, metaHeight), meta, metaStyle);

            // The textures are created lazily on the first repaint. After that, only SetPhase and
            // ResetForSession rebuild them.
            EnsureRingTexture();
            if (_ringTexture != null && _ringTrackTexture != null)
            {
                var ringRect = new Rect(ringRight, ringBottom, RingSize, RingSize);
                // The grey track is drawn unrotated first and only the white arc is turned, so the
                // spinner reads as a segment moving around a fixed ring.
                GUI.DrawTexture(ringRect, _ringTrackTexture);
                if (_progress < 0f)
                {
                    const float ImguiRadToDeg = 180f / Mathf.PI;
                    // RotateAroundPivot changes GUI.matrix about the ring's centre, and the
                    // restore at the end of OnGUI undoes it. The spin is converted from radians to
                    // degrees and negated.
                    GUIUtility.RotateAroundPivot(-_spin * ImguiRadToDeg, new Vector2(ringRight + RingSize * 0.5f, ringBottom + RingSize * 0.5f));
                }
                GUI.DrawTexture(ringRect, _ringTexture);
            }

            GUI.matrix = previousMatrix;
            GUI.color = previousColor;
            GUI.depth = previousDepth;
        }

        private void EnsureRingTexture()
        {
            // Both textures and both pixel buffers are created together, so checking one texture
            // is enough.
            if (_ringTexture != null)
            {
                return;
            }

            _ringTexture = new Texture2D(RingSize, RingSize, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            // The pixel arrays are kept and reused on every rebuild instead of being reallocated.
            _ringPixels = new Color32[RingSize * RingSize];
            _ringTrackTexture = new Texture2D(RingSize, RingSize, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            _ringTrackPixels = new Color32[RingSize * RingSize];
            UpdateRingTexture();
        }

        private void UpdateRingTexture()
        {
            if (_ringTexture == null || _ringPixels == null || _ringTrackTexture == null || _ringTrackPixels == null)
            {
                return;
            }

            // With RingSize 96, the centre is 48, the outer radius 46 and the inner radius 38,
            // giving an 8-pixel band.
            const float center = RingSize * 0.5f;
            float outer = center - 2f;
            float inner = outer - RingThickness;
            // Sets the angle where the arc ends. Indeterminate mode draws a fixed quarter (π/2)
            // that OnGUI rotates, while a progress of 0.5 gives π, which is half the ring.
            float progress = _progress < 0f ? Mathf.PI * 0.5f : Mathf.PI * 2f * Mathf.Clamp01(_progress);
            var track = new Color32(120, 120, 120, 255);
            var active = new Color32(255, 255, 255, 255);
            var transparent = new Color32(0, 0, 0, 0);

            for (int y = 0; y < RingSize; y++)
            {
                for (int x = 0; x < RingSize; x++)
                {
                    float dx = x + 0.5f - center;
                    float dy = y + 0.5f - center;
                    float radius = Mathf.Sqrt((dx * dx) + (dy * dy));
                    int index = y * RingSize + x;
                    // Pixels more than one unit outside the band are cleared right away. The
                    // remaining pixels get an anti-aliased edge.
                    if (radius < inner - 1f || radius > outer + 1f)
                    {
                        _ringPixels[index] = transparent;
                        _ringTrackPixels[index] = transparent;
                        continue;
                    }

                    // Coverage fades the edges over about one pixel. Example: radius 46.3 gives
                    // min(0.2, 1) = 0.2, so alpha 51, while radius 42 gives 1 and full alpha.
                    float coverage = Mathf.Min(Mathf.Clamp01(outer - radius + 0.5f), Mathf.Clamp01(radius - inner + 0.5f));
                    if (coverage <= 0f)
                    {
                        _ringPixels[index] = transparent;
                        _ringTrackPixels[index] = transparent;
                        continue;
                    }

                    // Atan2 returns -π..π. Adding 2π to negative values gives 0..2π, so the angle
                    // can be compared with the arc end.
                    float angle = Mathf.Atan2(dy, dx);
                    if (angle < 0f)
                    {
                        angle += Mathf.PI * 2f;
                    }

                    _ringTrackPixels[index] = new Color32(track.r, track.g, track.b, (byte)(track.a * coverage));
                    // Every pixel in the band gets the track colour, and only those whose angle is
                    // below the arc end get the white fill.
                    _ringPixels[index] = angle < progress
                        ? new Color32(active.r, active.g, active.b, (byte)(active.a * coverage))
                        : transparent;
                }
            }

            _ringTexture.SetPixels32(_ringPixels);
            // Apply uploads each texture without mipmaps and keeps it readable for the next
            // rebuild.
            _ringTexture.Apply(false, false);
            _ringTrackTexture.SetPixels32(_ringTrackPixels);
            _ringTrackTexture.Apply(false, false);
        }

        /// <summary>
        /// A snapshot of ApplyPhase's arguments, kept while no overlay exists.
        /// </summary>
        private sealed class PendingPhase
        {
            public int StageIndex;
            public float Progress;
            public int ReadyCount;
            public int ExpectedCount;
            public string FriendlyName = string.Empty;
            public string StatusName = string.Empty;
        }
    }
}
