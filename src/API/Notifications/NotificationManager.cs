/*
 * Moves notification requests from callers to on-screen HintScreen clones. Enqueue,
 * EnqueuePersistent, ClearPersistent and RegisterPeriodic only touch lock-guarded collections.
 * Tick does the rest each call: it applies pending clears, fires due periodic providers, drains
 * the queue into TryShow, advances hide and destroy timers, and retries requests still waiting for
 * UI. A key stays in QueuedKeys from enqueue until its request is shown, absorbed, dropped or
 * cleared, so repeats of that key are swallowed in the meantime. Visible, WaitingForUi,
 * LastShownAt and the template fields have no lock and are used only by methods Tick calls, so
 * Tick must not run concurrently with itself.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MiSideMultiplayer.API.Notifications;

/// <summary>
/// Displays SysaRel notifications through the game's built-in HintScreen UI. The template is the active scene's
/// GameController.Interface/HintScreen instance. Notifications can disappear either after a duration or when a
/// persistent key is cleared. Callers retain lifetime responsibility for a returned periodic registration.
/// </summary>
internal static class NotificationManager
{
    /// <summary>
    /// Guards Requests, QueuedKeys and PendingPersistentClears, which callers can change from any
    /// thread.
    /// </summary>
    private static readonly object QueueLock = new();
    private static readonly Queue<Request> Requests = new();
    private static readonly HashSet<string> QueuedKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys passed to ClearPersistent that the next Tick still has to apply to WaitingForUi and
    /// Visible, since those two lists are not locked.
    /// </summary>
    private static readonly HashSet<string> PendingPersistentClears = new(StringComparer.Ordinal);
    /// <summary>
    /// Requests already dequeued whose TryShow returned false; RetryWaiting tries them again every
    /// Tick until they are shown or expire.
    /// </summary>
    private static readonly List<Request> WaitingForUi = new();
    private static readonly List<VisibleNotification> Visible = new();
    /// <summary>
    /// Realtime of the last new clone per key, read by the cooldown check; entries are overwritten
    /// but never removed.
    /// </summary>
    private static readonly Dictionary<string, float> LastShownAt = new(StringComparer.Ordinal);

    private static readonly object PeriodicLock = new();
    private static readonly List<PeriodicRequest> PeriodicRequests = new();
    /// <summary>
    /// Incremented before use, so the first id is 1 and 0 stays free as PeriodicHandle's disposed
    /// marker.
    /// </summary>
    private static int _nextPeriodicId;

    /// <summary>
    /// Animator bool set to true when a timed notification's HideAt passes, and back to false when
    /// a persistent request revives an entry.
    /// </summary>
    private static readonly int HideHash = Animator.StringToHash("Hide");
    private static GameObject? _hintTemplate;
    private static GameObject? _interfaceObject;
    private static float _bottomMargin;
    private static float _rightMargin;
    private static bool _marginsResolved;
    /// <summary>
    /// Realtime before which LogFailure stays silent.
    /// </summary>
    private static float _nextFailureWarningTime;

    private sealed class Request
    {
        public string Text = string.Empty;
        public string Key = string.Empty;
        public float Duration;
        public float Cooldown;
        /// <summary>
        /// Stays 0 until the request is first drained. DrainRequests then sets it 15 seconds ahead,
        /// and a non-persistent request not shown by then is dropped.
        /// </summary>
        public float ExpiresAt;
        public bool Persistent;
    }

    private sealed class VisibleNotification
    {
        public string Text = string.Empty;
        public string Key = string.Empty;
        public GameObject? Object;
        /// <summary>
        /// HideAt starts the hide animation. DestroyAt, normally one second later, removes the
        /// clone. Both are float.MaxValue while the entry is persistent.
        /// </summary>
        public float HideAt;
        public float DestroyAt;
        public bool HideStarted;
        public bool Persistent;
    }


    private sealed class PeriodicRequest
    {
        public int Id;
        public Func<string?> TextFactory = static () => null;
        public string Key = string.Empty;
        public float Interval;
        public float Duration;
        public float Cooldown;
        public float NextAt;
        public bool ShowImmediately;
        /// <summary>
        /// NextAt is set on the first Tick that sees the request, not at registration, so the first
        /// interval counts from that Tick.
        /// </summary>
        public bool Initialized;
    }

    private sealed class PeriodicHandle : IDisposable
    {
        private int _id;
        public PeriodicHandle(int id) => _id = id;
        public void Dispose()
        {
            // Swapping in 0 means only the first Dispose, even across threads, gets a nonzero id,
            // so repeated Dispose calls do nothing.
            int id = Interlocked.Exchange(ref _id, 0);
            if (id != 0) RemovePeriodic(id);
        }
    }


    internal static bool Enqueue(string text, float durationSeconds, string key, float cooldownSeconds)
        => EnqueueCore(text, durationSeconds, key, cooldownSeconds, persistent: false);

    internal static bool EnqueuePersistent(string text, string key)
        => EnqueueCore(text, 0f, key, 0f, persistent: true);

    private static bool EnqueueCore(string text, float durationSeconds, string key, float cooldownSeconds, bool persistent)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;

        // A blank key falls back to the trimmed text, so Enqueue("Saved ", 3, "", 0) uses key
        // "Saved" and repeats of the same text deduplicate.
        string resolvedKey = string.IsNullOrWhiteSpace(key) ? text.Trim() : key.Trim();
        // Duration is clamped to 0.25–60 seconds, so 0 becomes 0.25 and 120 becomes 60. The clamp
        // also runs for persistent requests, whose timers ignore it.
        var request = new Request
        {
            Text = text,
            Key = resolvedKey,
            Duration = Math.Max(0.25f, Math.Min(60f, durationSeconds)),
            Cooldown = Math.Max(0f, cooldownSeconds),
            Persistent = persistent
        };

        lock (QueueLock)
        {
            // A fresh persistent enqueue cancels a clear of the same key that Tick has not applied
            // yet, so clear-then-show within one frame still shows.
            if (persistent) PendingPersistentClears.Remove(resolvedKey);
            // If the key is already queued or waiting, the new request is discarded but still
            // reports success; the earlier request's text wins.
            if (!QueuedKeys.Add(resolvedKey)) return true;
            Requests.Enqueue(request);
        }

        return true;
    }

    internal static void ClearPersistent(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        string resolvedKey = key.Trim();
        lock (QueueLock)
        {
            // A Queue can't remove items in the middle, so it is rebuilt without the persistent
            // requests for this key. Non-persistent requests with the same key stay.
            if (Requests.Count > 0)
            {
                Request[] queued = Requests.ToArray();
                Requests.Clear();
                foreach (Request request in queued)
                    if (!request.Persistent || request.Key != resolvedKey)
                        Requests.Enqueue(request);
            }

            QueuedKeys.Remove(resolvedKey);
            // Tick applies the clear to requests already drained and to the visible clone.
            PendingPersistentClears.Add(resolvedKey);
        }
    }

    private static void ProcessPersistentClears()
    {
        string[] keys;
        // Snapshots and empties the set under the lock, so the list work below runs without
        // holding it.
        lock (QueueLock) { keys = new string[PendingPersistentClears.Count]; PendingPersistentClears.CopyTo(keys); PendingPersistentClears.Clear(); }
        if (keys.Length == 0) return;

        float now = Time.realtimeSinceStartup;
        var keySet = new HashSet<string>(keys, StringComparer.Ordinal);
        // Walks backwards so RemoveAt doesn't skip entries; their keys were already released by
        // ClearPersistent.
        for (int i = WaitingForUi.Count - 1; i >= 0; i--)
            if (WaitingForUi[i].Persistent && keySet.Contains(WaitingForUi[i].Key)) WaitingForUi.RemoveAt(i);

        for (int i = 0; i < Visible.Count; i++)
        {
            VisibleNotification visible = Visible[i];
            if (!visible.Persistent || !keySet.Contains(visible.Key) || visible.Object == null) continue;
            // Turns the entry into a timed one that hides now and is destroyed a second later;
            // UpdateVisible then plays the hide.
            visible.Persistent = false;
            visible.HideAt = now;
            visible.DestroyAt = now + 1f;
            visible.HideStarted = false;
        }
    }

    /// <summary>
    /// Each firing goes through Enqueue with one shared key. A firing while the previous text is
    /// still queued is dropped, and one while it is still visible is absorbed by TryShow without
    /// changing the shown text.
    /// </summary>
    internal static IDisposable RegisterPeriodic(Func<string?> textFactory, float intervalSeconds, string key, float durationSeconds, float cooldownSeconds, bool showImmediately)
    {
        if (textFactory == null) throw new ArgumentNullException(nameof(textFactory));
        int id = Interlocked.Increment(ref _nextPeriodicId);
        var request = new PeriodicRequest
        {
            Id = id,
            TextFactory = textFactory,
            Key = string.IsNullOrWhiteSpace(key) ? $"sysarel.periodic.{id}" : key.Trim(),
            Interval = Math.Max(0.5f, Math.Min(3600f, intervalSeconds)),
            Duration = Math.Max(0.25f, Math.Min(60f, durationSeconds)),
            Cooldown = Math.Max(0f, cooldownSeconds),
            ShowImmediately = showImmediately
        };
        lock (PeriodicLock) PeriodicRequests.Add(request);
        return new PeriodicHandle(id);
    }

    /// <summary>
    /// All steps run on the caller's thread. The one timestamp is shared by periodic, visible and
    /// retry updates, while DrainRequests and TryShow read the clock themselves.
    /// </summary>
    internal static void Tick()
    {
        float now = Time.realtimeSinceStartup;
        ProcessPersistentClears();
        UpdatePeriodicRequests(now);
        DrainRequests();
        UpdateVisible(now);
        RetryWaiting(now);
    }

    private static void UpdatePeriodicRequests(float now)
    {
        PeriodicRequest[] requests;
        // A snapshot lets providers register or dispose during their callback. A request disposed
        // after the snapshot may still fire once this Tick.
        lock (PeriodicLock) requests = PeriodicRequests.ToArray();
        for (int i = 0; i < requests.Length; i++)
        {
            PeriodicRequest request = requests[i];
            if (!request.Initialized)
            {
                request.Initialized = true;
                request.NextAt = request.ShowImmediately ? now : now + request.Interval;
            }
            if (now < request.NextAt) continue;
            // The next time is advanced before the provider runs and counts from now, so a
            // throwing provider waits a full interval and late Ticks never catch up with bursts.
            request.NextAt = now + request.Interval;
            try
            {
                string? text = request.TextFactory();
                if (!string.IsNullOrWhiteSpace(text)) Enqueue(text!, request.Duration, request.Key, request.Cooldown);
            }
            catch (Exception ex) { DiagnosticLog.Warning($"SysaRel notifications: periodic provider failed: {ex.Message}"); }
        }
    }

    private static void RemovePeriodic(int id)
    {
        lock (PeriodicLock) PeriodicRequests.RemoveAll(request => request.Id == id);
    }
    private static void DrainRequests()
    {
        while (true)
        {
            Request request;
            lock (QueueLock)
            {
                if (Requests.Count == 0) return;
                request = Requests.Dequeue();
            }

            // Example: drained at 100 s while a menu scene is active, the request waits; at 115 s
            // RetryWaiting drops it and releases its key.
            if (!request.Persistent && request.ExpiresAt <= 0f)
                request.ExpiresAt = Time.realtimeSinceStartup + 15f;
            if (!request.Persistent && request.ExpiresAt <= Time.realtimeSinceStartup)
            {
                ReleaseQueuedKey(request.Key);
                continue;
            }

            // The key stays in QueuedKeys while the request waits, so duplicates remain
            // suppressed.
            if (!TryShow(request))
                WaitingForUi.Add(request);
        }
    }

    private static void RetryWaiting(float now)
    {
        for (int i = WaitingForUi.Count - 1; i >= 0; i--)
        {
            Request request = WaitingForUi[i];
            if (!request.Persistent && request.ExpiresAt <= now)
            {
                WaitingForUi.RemoveAt(i);
                ReleaseQueuedKey(request.Key);
                continue;
            }

            if (TryShow(request))
                WaitingForUi.RemoveAt(i);
        }
    }

    private static bool TryShow(Request request)
    {
        // Menu and loading scenes have no HintScreen, so the request waits instead of being
        // consumed.
        if (!IsGameplayScene(SceneManager.GetActiveScene().name))
            return false;

        float now = Time.realtimeSinceStartup;
        // An existing live clone with the same key absorbs the request. Only a persistent request
        // upgrading a timed one changes it: new text, cancelled hide, reactivated. Every other
        // case leaves the clone as it is.
        for (int i = 0; i < Visible.Count; i++)
        {
            VisibleNotification existing = Visible[i];
            if (existing.Object == null || existing.Key != request.Key)
                continue;

            if (request.Persistent && !existing.Persistent)
            {
                existing.Text = request.Text;
                existing.Persistent = true;
                existing.HideAt = float.MaxValue;
                existing.DestroyAt = float.MaxValue;
                existing.HideStarted = false;
                Text? existingText = existing.Object.GetComponentInChildren<Text>();
                if (existingText != null) existingText.text = request.Text;
                Animator? existingAnimator = existing.Object.GetComponent<Animator>();
                if (existingAnimator != null) existingAnimator.SetBool(HideHash, false);
                if (!existing.Object.activeSelf) existing.Object.SetActive(true);
                UpdatePositions();
            }
            ReleaseQueuedKey(request.Key);
            return true;
        }

        // Example: cooldown 10, last shown at 50, now 55; 5 < 10, so the request is discarded with
        // true and is not retried.
        if (request.Cooldown > 0f && LastShownAt.TryGetValue(request.Key, out float lastShownAt) && now - lastShownAt < request.Cooldown)
        {
            ReleaseQueuedKey(request.Key);
            return true;
        }

        try
        {
            // False while GameController, Interface or HintScreen can't be found, which keeps the
            // request waiting.
            if (!ResolveTemplate())
                return false;
        }
        catch (Exception ex)
        {
            LogFailure($"could not resolve the game's HintScreen: {ex.Message}");
            return false;
        }

        GameObject? clone = null;
        try
        {
            clone = UnityEngine.Object.Instantiate(_hintTemplate!);
            if (clone == null)
                return false;

            // worldPositionStays false keeps the template's local layout values relative to
            // Interface.
            clone.transform.SetParent(_interfaceObject!.transform, false);
            Text? text = clone.GetComponentInChildren<Text>();
            // Returns true so a template without Text consumes the request instead of failing
            // again on every Tick.
            if (text == null)
            {
                UnityEngine.Object.Destroy(clone);
                ReleaseQueuedKey(request.Key);
                DiagnosticLog.Warning("SysaRel notifications: built-in HintScreen has no Text component.");
                return true;
            }

            text.text = request.Text;
            clone.SetActive(true);
            Visible.Add(new VisibleNotification
            {
                Text = request.Text,
                Key = request.Key,
                Object = clone,
                HideAt = request.Persistent ? float.MaxValue : now + request.Duration,
                DestroyAt = request.Persistent ? float.MaxValue : now + request.Duration + 1f,
                Persistent = request.Persistent
            });
            LastShownAt[request.Key] = now;
            ReleaseQueuedKey(request.Key);
            // The new entry is appended to Visible, so it takes the highest slot, above older
            // notifications.
            UpdatePositions();
            return true;
        }
        catch (Exception ex)
        {
            if (clone != null)
                UnityEngine.Object.Destroy(clone);
            LogFailure($"failed to show notification: {ex.Message}");
            return false;
        }
    }

    private static void UpdateVisible(float now)
    {
        bool changed = false;
        // Walks backwards so RemoveAt is safe. A clone destroyed elsewhere, for example by a scene
        // unload, compares equal to null and its entry is removed.
        for (int i = Visible.Count - 1; i >= 0; i--)
        {
            VisibleNotification visible = Visible[i];
            if (visible.Object == null)
            {
                Visible.RemoveAt(i);
                changed = true;
                continue;
            }
            // Persistent entries have no timers; only ProcessPersistentClears can make them hide.
            if (visible.Persistent)
                continue;

            // HideStarted makes the trigger fire once. Without an Animator there is no hide to
            // wait for, so the clone is destroyed in this same pass.
            if (!visible.HideStarted && now >= visible.HideAt)
            {
                visible.HideStarted = true;
                Animator? animator = visible.Object.GetComponent<Animator>();
                if (animator != null)
                    animator.SetBool(HideHash, true);
                else
                    visible.DestroyAt = now;
            }

            if (now >= visible.DestroyAt)
            {
                UnityEngine.Object.Destroy(visible.Object);
                Visible.RemoveAt(i);
                changed = true;
            }
        }

        if (changed)
            UpdatePositions();
    }

    private static bool ResolveTemplate()
    {
        // The cache holds until Unity destroys either object, as on a scene change. Then both
        // compare equal to null and are looked up again in the new scene.
        if (_hintTemplate != null && _interfaceObject != null)
            return true;

        _hintTemplate = null;
        _interfaceObject = null;
        // Until new margins are read, UpdatePositions uses zero offsets.
        _marginsResolved = false;

        GameController? controller = null;
        // An exception from the lookup counts as not found.
        try { controller = UnityEngine.Object.FindObjectOfType<GameController>(); } catch { }
        if (controller == null)
            return false;

        Transform parent = controller.transform;
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            if (child != null && child.name == "Interface")
            {
                _interfaceObject = child.gameObject;
                break;
            }
        }
        if (_interfaceObject == null)
            return false;

        Transform interfaceTransform = _interfaceObject.transform;
        for (int i = 0; i < interfaceTransform.childCount; i++)
        {
            Transform child = interfaceTransform.GetChild(i);
            if (child != null && child.name == "HintScreen")
            {
                _hintTemplate = child.gameObject;
                break;
            }
        }
        if (_hintTemplate == null)
            return false;

        var rect = _hintTemplate.GetComponent<RectTransform>();
        if (rect != null)
        {
            // Example: a template at (-30, 40) gives margins 30 and -40. UpdatePositions then
            // places slot 0 at (30, -40) and slot 1 at (30, 60).
            _bottomMargin = -rect.anchoredPosition.y;
            _rightMargin = -rect.anchoredPosition.x;
        }
        _marginsResolved = true;
        return true;
    }

    private static void UpdatePositions()
    {
        if (_interfaceObject == null)
            return;

        // Slot counts only live clones, so the stack has no gaps. Visible order sets the stacking,
        // oldest at the bottom, each slot 100 units up.
        int slot = 0;
        for (int i = 0; i < Visible.Count; i++)
        {
            VisibleNotification visible = Visible[i];
            if (visible.Object == null)
                continue;

            var rect = visible.Object.GetComponent<RectTransform>();
            if (rect != null)
            {
                rect.anchorMin = new Vector2(1f, 0f);
                rect.anchorMax = new Vector2(1f, 0f);
                rect.pivot = new Vector2(1f, 0f);
                rect.anchoredPosition = new Vector2(
                    _marginsResolved ? _rightMargin : 0f,
                    slot * 100f + (_marginsResolved ? _bottomMargin : 0f));
            }
            slot++;
        }
    }

    /// <summary>
    /// Every named scene except these two counts as gameplay.
    /// </summary>
    private static bool IsGameplayScene(string sceneName) =>
        !string.IsNullOrEmpty(sceneName) &&
        !string.Equals(sceneName, "SceneMenu", StringComparison.Ordinal) &&
        !string.Equals(sceneName, "SceneLoading", StringComparison.Ordinal);

    private static void ReleaseQueuedKey(string key)
    {
        lock (QueueLock)
            QueuedKeys.Remove(key);
    }

    /// <summary>
    /// At most one warning per 5 seconds reaches the log through here. Warnings logged directly
    /// elsewhere are not throttled.
    /// </summary>
    private static void LogFailure(string message)
    {
        float now = Time.realtimeSinceStartup;
        if (now < _nextFailureWarningTime)
            return;

        _nextFailureWarningTime = now + 5f;
        DiagnosticLog.Warning($"SysaRel notifications: {message}");
    }
}
