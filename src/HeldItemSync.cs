/*
 * Mirrors each remote player's held item onto its puppet by cloning the item's renderable children
 * under the puppet's right-hand item bone. Each Tick reads every live puppet's private latestState
 * snapshot through reflection and compares the item name and hidden flag with that puppet's record
 * in states. It builds clones or shows and hides them only when one of those changes. Clone
 * sources are found by name, first from the local player's hand bone or PlayerMove.item, then by
 * scene searches, and stay in sceneItemCache until the active scene changes. A scene change or a
 * puppet leaving the registry destroys that puppet's clones, and Dispose tears everything down.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MiSideMultiplayer
{
    /// <summary>
    /// Instance state is per sync object. The reflection results and the local PlayerMove cache are
    /// static, so every instance shares them and they stay set after Dispose.
    /// </summary>
    public sealed class HeldItemSync
    {

        /// <summary>
        /// Per-puppet clone record, keyed by puppet reference. An entry is created on the first
        /// successful remote read and dropped by PruneDestroyedPuppets once the puppet is no longer
        /// in the registry or has no GameObject.
        /// </summary>
        private readonly Dictionary<PuppetController, PuppetItemState> states =
            new Dictionary<PuppetController, PuppetItemState>();

        /// <summary>
        /// Maps an item name to its clone source, compared ordinally so names differing only in
        /// case are separate entries. It is cleared on every active-scene change because cached
        /// objects may belong to the unloaded scene.
        /// </summary>
        private readonly Dictionary<string, GameObject> sceneItemCache =
            new Dictionary<string, GameObject>(StringComparer.Ordinal);

        /// <summary>
        /// Name of the scene seen by the last Tick. A mismatch runs the reset path, including on
        /// the first Tick whose scene name differs from this starting value.
        /// </summary>
        private string cachedSceneName = "";

        // --- Item clone cache ---
        private sealed class PuppetItemState
        {
            /// <summary>
            /// Starts as the same value that ApplyToPuppet gives a null name. A newly seen puppet
            /// holding nothing therefore compares equal and needs no build.
            /// </summary>
            public string CurrentItemName = "";
            public bool CurrentHidden;
            /// <summary>
            /// Set only when a build produced at least one clone. While it is false and a name is
            /// set, ApplyToPuppet retries the lookup and build on every Tick.
            /// </summary>
            public bool HasBuiltClones;
            /// <summary>
            /// Limits the missing-item message to one per name change instead of one per Tick.
            /// </summary>
            public bool LoggedLookupFailure;
            /// <summary>
            /// Clone objects owned by this record. DestroyClones empties the list, and the loops
            /// skip entries that Unity reports as destroyed.
            /// </summary>
            public readonly List<GameObject> Clones = new List<GameObject>();
        }

        // --- Reflection caches ---
        private static FieldInfo puppetLatestStateField;
        /// <summary>
        /// Set before the lookup runs, so the field is looked up and reported once, not on every
        /// call.
        /// </summary>
        private static bool puppetLatestStateFieldResolved;

        private static PropertyInfo localPlayerMoveItemProp;
        /// <summary>
        /// Same once-only pattern for PlayerMove.item. Because these fields are static, a failed
        /// lookup stays failed for the life of the process.
        /// </summary>
        private static bool localPlayerMoveItemResolved;

        // GameController.scrpm is used as the getter for the local PlayerMove component.
        private static PropertyInfo gameControllerPlayerMoveProp;
        /// <summary>
        /// Once-only flag for resolving the GameController.scrpm property.
        /// </summary>
        private static bool gameControllerPlayerMoveResolved;

        /// <summary>
        /// Cached local PlayerMove component. Unity's overloaded null check makes a destroyed
        /// component read as null, so GetLocalPlayerMove searches again after it is destroyed.
        /// </summary>
        private static Component cachedLocalPlayerMove;
        /// <summary>
        /// Unscaled time before which GetLocalPlayerMove skips its search after a miss.
        /// </summary>
        private static float nextLocalPlayerMoveLookupTime;

        // Every 5s, log about unresolved local PlayerMove state.
        private static float nextDiagLogTime;
        private const float DiagLogInterval = 5f;

        // Detects active scene changes, then applies the remote held item to every live puppet.
        public void Tick()
        {
            // Ordinal name comparison: reloading a scene with the same name does not count as a
            // change.
            string activeSceneName = SceneManager.GetActiveScene().name;
            if (activeSceneName != cachedSceneName)
            {
                cachedSceneName = activeSceneName;
                // Cached sources may belong to the old scene, so every name must be resolved
                // again.
                sceneItemCache.Clear();
                // Scene change can replace the local PlayerMove and the hand tree.
                // Drop both cached lookups so the next Tick resolves fresh state.
                cachedLocalPlayerMove = null;
                // Also force rebuild on known puppets so they pick up items in the new scene.
                foreach (KeyValuePair<PuppetController, PuppetItemState> kv in states)
                {
                    PuppetItemState st = kv.Value;
                    if (st != null)
                    {
                        // Keeping CurrentItemName but clearing this flag makes the next
                        // ApplyToPuppet see needsBuild for every puppet that still holds an item.
                        // Clones are then rebuilt from a source in the new scene without logging a
                        // second lookup failure.
                        st.HasBuiltClones = false;
                        DestroyClones(st);
                    }
                }
                BuildSceneItemCache();
            }

            // The registry is copied first. The list drives the apply loop and also tells
            // PruneDestroyedPuppets which records to keep.
            List<PuppetController> livePuppets = new List<PuppetController>();
            foreach (PuppetController p in PuppetRegistry.AllPuppets)
            {
                if (p == null || p.GameObject == null) continue;
                livePuppets.Add(p);
            }

            for (int i = 0; i < livePuppets.Count; i++)
            {
                PuppetController puppet = livePuppets[i];
                if (puppet == null || puppet.GameObject == null) continue;
                // An exception from one puppet is logged and does not stop the other puppets or
                // the prune step.
                try { ApplyToPuppet(puppet); }
                catch (Exception ex) { DiagnosticLog.Warning("HeldItemSync: ApplyToPuppet threw: " + ex.GetType().Name + ": " + ex.Message); }
            }

            // Runs after the apply loop, so records created this Tick for live puppets are kept.
            PruneDestroyedPuppets(livePuppets);
        }

        public void Dispose()
        {
            // Works on a copy of the keys and destroys every record's clones before clearing both
            // caches. The static reflection results are left resolved.
            List<PuppetController> keys = new List<PuppetController>(states.Keys);
            for (int i = 0; i < keys.Count; i++)
            {
                PuppetController puppet = keys[i];
                PuppetItemState state;
                if (states.TryGetValue(puppet, out state) && state != null)
                    DestroyClones(state);
            }
            states.Clear();
            sceneItemCache.Clear();
            // Forces the next use to search for the local PlayerMove again.
            cachedLocalPlayerMove = null;
        }

        private void ApplyToPuppet(PuppetController puppet)
        {
            string itemName;
            bool hidden;
            // If the snapshot cannot be read, the puppet's clones and record are left as they are.
            if (!TryReadRemoteHeldItem(puppet, out itemName, out hidden))
                return;

            // Normalize null/empty: remote has no item.
            if (itemName == null) itemName = "";

            PuppetItemState state = GetOrCreateState(puppet);
            bool nameChanged = !string.Equals(state.CurrentItemName, itemName, StringComparison.Ordinal);
            bool hiddenChanged = state.CurrentHidden != hidden;
            // A build is needed when the name changed, or when the same non-empty name has no
            // clones yet. The second case covers failed lookups and the scene-change reset.
            // Example: 'A' to 'A' with HasBuiltClones false builds; 'A' to '' destroys the clones
            // and builds nothing.
            bool needsBuild = nameChanged || (!state.HasBuiltClones && !string.IsNullOrEmpty(itemName));
            bool needsVisUpdate = hiddenChanged;
            // When nothing changed the method stops here, so an unchanged puppet costs only the
            // reflection read each Tick.
            if (!needsBuild && !needsVisUpdate) return;

            if (needsBuild)
            {
                if (nameChanged)
                {
                    // A new name discards the old clones and clears the failure flag, so the next
                    // miss for the new name is reported.
                    DestroyClones(state);
                    state.CurrentItemName = itemName;
                    state.HasBuiltClones = false;
                    state.LoggedLookupFailure = false;
                }
                if (!string.IsNullOrEmpty(itemName))
                {
                    GameObject source;
                    // Every successful lookup path caches its result by name until the scene
                    // changes. Later ticks usually take the cache hit.
                    if (TryGetSceneItem(itemName, out source))
                    {
                        if (!state.HasBuiltClones)
                        {
                            // Empties the list before cloning, so a rebuild never stacks a second
                            // set of clones under the bone.
                            DestroyClones(state);
                            BuildClones(puppet, source, state);
                            // Zero clones leave the flag false, so the build is retried next Tick.
                            // This happens when the bone is missing or the source has no
                            // renderable child.
                            if (state.Clones.Count > 0) state.HasBuiltClones = true;
                        }
                    }
                    else
                    {
                        // Only the first miss after a name change is logged. Retries for the same
                        // name stay silent, including retries after a scene change.
                        if (nameChanged && !state.LoggedLookupFailure)
                        {
                            state.LoggedLookupFailure = true;
                            DiagnosticLog.Info(
                                "HeldItemSync: no scene item named '" + itemName +
                                "' to clone for puppet '" + puppet.GameObject.name + "' (will retry).");
                        }
                    }
                }
            }

            // Reached on every build or visibility change. BuildClones leaves clones active, so
            // this also applies the remote hidden flag to fresh clones. Example: a new item
            // arriving with hidden true builds active clones, then deactivates them here.
            state.CurrentHidden = hidden;
            SetClonesVisible(state, !hidden);
        }

        private bool TryReadRemoteHeldItem(PuppetController puppet, out string itemName, out bool hidden)
        {
            itemName = null;
            hidden = false;
            if (puppet == null) return false;

            // The field is resolved once for all instances. If it is not found, this method
            // returns false from then on and no puppet's item is read.
            if (!puppetLatestStateFieldResolved)
            {
                puppetLatestStateFieldResolved = true;
                try
                {
                    puppetLatestStateField = typeof(PuppetController).GetField(
                        "latestState",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Warning("HeldItemSync: reflection on PuppetController.latestState threw: "
                        + ex.GetType().Name + ": " + ex.Message);
                }
                if (puppetLatestStateField == null)
                    DiagnosticLog.Warning("HeldItemSync: PuppetController.latestState field NOT FOUND. Held items will not sync.");
                else
                    DiagnosticLog.Info("HeldItemSync: resolved PuppetController.latestState via reflection.");
            }
            if (puppetLatestStateField == null) return false;

            RemotePlayerState state = null;
            // Any value that is not a RemotePlayerState becomes null through the 'as' cast and is
            // treated like a missing snapshot.
            try { state = puppetLatestStateField.GetValue(puppet) as RemotePlayerState; }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("HeldItemSync: reading latestState failed: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
            if (state == null) return false;

            // Both values come straight from the snapshot; the caller turns a null name into the
            // no-item value.
            itemName = state.heldItemName;
            hidden = state.heldItemHidden;
            return true;
        }

        private PuppetItemState GetOrCreateState(PuppetController puppet)
        {
            PuppetItemState s;
            // A stored null record is replaced by a fresh one.
            if (states.TryGetValue(puppet, out s) && s != null) return s;
            s = new PuppetItemState();
            states[puppet] = s;
            return s;
        }

        private void PruneDestroyedPuppets(List<PuppetController> live)
        {
            List<PuppetController> toRemove = null;
            // Keys to drop are gathered first, because removing from a Dictionary while
            // enumerating it throws.
            foreach (KeyValuePair<PuppetController, PuppetItemState> kv in states)
            {
                PuppetController key = kv.Key;
                bool stillLive = false;
                for (int i = 0; i < live.Count; i++)
                {
                    // Reference comparison, so the check does not depend on any equality override.
                    // Cost grows with puppets times records.
                    if (ReferenceEquals(live[i], key)) { stillLive = true; break; }
                }
                if (stillLive) continue;
                if (toRemove == null) toRemove = new List<PuppetController>();
                toRemove.Add(key);
            }
            if (toRemove == null) return;
            for (int r = 0; r < toRemove.Count; r++)
            {
                PuppetItemState st;
                if (states.TryGetValue(toRemove[r], out st) && st != null)
                    DestroyClones(st);
                states.Remove(toRemove[r]);
            }
        }

        // Puppet prefab's "Right item" bone.
        private const string RightItemBonePath =
            "Person/Armature/Hips/Spine/Chest/Right shoulder/Right arm/Right elbow/Right wrist/Right item";

        /// <summary>
        /// Same path as RightItemBonePath, but FindLocalHandBone looks it up under the local
        /// GameController/Player object instead of a puppet root.
        /// </summary>
        private const string LocalHandRelativePath =
            "Person/Armature/Hips/Spine/Chest/Right shoulder/Right arm/Right elbow/Right wrist/Right item";

        /// <summary>
        /// Each clone is named with this prefix followed by the source child's name.
        /// </summary>
        private const string CloneNamePrefix = "MiSidePuppet_Item_";

        private void BuildClones(PuppetController puppet, GameObject source, PuppetItemState state)
        {
            // Transform.Find with a slash path walks named children level by level from the puppet
            // root, so any renamed step yields null.
            Transform boneT = puppet.GameObject.transform.Find(RightItemBonePath);
            Transform srcT = source.transform;
            int srcChildCount = (srcT != null) ? srcT.childCount : 0;

            DiagnosticLog.Info(
                "HeldItemSync[DIAG]: puppet='" + puppet.GameObject.name +
                "' boneFound=" + (boneT != null) +
                " source='" + source.name + "' sourceChildren=" + srcChildCount +
                "' sourceActiveInHierarchy=" + source.activeInHierarchy);

            // Without a bone nothing is built. The child dump shows which root names exist, and
            // ApplyToPuppet retries next Tick.
            if (boneT == null)
            {
                DiagnosticLog.Warning(
                    "HeldItemSync: puppet '" + puppet.GameObject.name +
                    "' has no 'Right item' bone. Dumping puppet root children:");
                Transform root = puppet.GameObject.transform;
                for (int i = 0; i < root.childCount; i++)
                {
                    Transform c = root.GetChild(i);
                    DiagnosticLog.Info("  child[" + i + "] = '" + (c != null ? c.name : "<null>") + "'");
                }
                return;
            }

            if (srcT == null)
            {
                DiagnosticLog.Warning("HeldItemSync: source '" + source.name + "' has no transform; cannot clone.");
                return;
            }

            int built = 0;
            // Only the source's direct children are cloned, each with its subtree; the source
            // object itself and its own components are never copied.
            for (int i = 0; i < srcT.childCount; i++)
            {
                Transform child = srcT.GetChild(i);
                if (child == null) continue;

                // A child with no Renderer anywhere in its subtree adds nothing visible and is
                // skipped.
                if (!HasRenderableDescendant(child))
                    continue;

                GameObject clone;
                try { clone = UnityEngine.Object.Instantiate(child.gameObject); }
                catch (Exception ex)
                {
                    DiagnosticLog.Warning(
                        "HeldItemSync: instantiate failed for '" + child.name + "': " + ex.Message);
                    continue;
                }

                clone.name = CloneNamePrefix + child.name;
                // With worldPositionStays false the local values are kept. The next three lines
                // give each clone the same pose relative to the bone that the child had relative
                // to its source.
                clone.transform.SetParent(boneT, false);
                clone.transform.localPosition = child.localPosition;
                clone.transform.localRotation = child.localRotation;
                clone.transform.localScale = child.localScale;
                // Ensure the clone is active so the model renders
                clone.SetActive(true);

                // Removes collision, physics, camera and audio-listener components so the copy
                // only renders.
                StripHostileComponents(clone);

                // Only successfully instantiated clones are tracked, and built counts the same
                // ones.
                state.Clones.Add(clone);
                built++;
            }

            DiagnosticLog.Info(
                "HeldItemSync: built " + built + " clone(s) for puppet '" +
                puppet.GameObject.name + "' from item '" + source.name + "'.");
        }

        /// <summary>
        /// Depth-first search that also checks the node itself, so a leaf carrying any Renderer
        /// subclass qualifies.
        /// </summary>
        private static bool HasRenderableDescendant(Transform t)
        {
            if (t == null) return false;
            if (t.GetComponent<Renderer>() != null) return true;

            for (int i = 0; i < t.childCount; i++)
                if (HasRenderableDescendant(t.GetChild(i))) return true;

            return false;
        }

        // Strip live-game components from a cloned hand-item subtree.
        private static void StripHostileComponents(GameObject go)
        {
            // Each component kind has its own try block, so a failure on one kind still lets the
            // others be removed.
            try
            {
                // Passing true includes inactive descendants, so disabled parts of the item are
                // cleaned too. Object.Destroy takes effect at the end of the frame.
                Collider[] cols = go.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < cols.Length; i++)
                    if (cols[i] != null) UnityEngine.Object.Destroy(cols[i]);
            }
            catch (Exception) { }

            try
            {
                Rigidbody[] rbs = go.GetComponentsInChildren<Rigidbody>(true);
                for (int i = 0; i < rbs.Length; i++)
                    if (rbs[i] != null) UnityEngine.Object.Destroy(rbs[i]);
            }
            catch (Exception) { }

            try
            {
                Camera[] cams = go.GetComponentsInChildren<Camera>(true);
                for (int i = 0; i < cams.Length; i++)
                    if (cams[i] != null) UnityEngine.Object.Destroy(cams[i]);
            }
            catch (Exception) { }

            try
            {
                AudioListener[] al = go.GetComponentsInChildren<AudioListener>(true);
                for (int i = 0; i < al.Length; i++)
                    if (al[i] != null) UnityEngine.Object.Destroy(al[i]);
            }
            catch (Exception) { }
        }

        private static void DestroyClones(PuppetItemState state)
        {
            if (state == null) return;
            for (int i = 0; i < state.Clones.Count; i++)
            {
                GameObject go = state.Clones[i];
                if (go == null) continue;
                // Destroy takes effect at the end of the frame, so the objects remain until then.
                // The list is emptied at once so later builds start fresh.
                try { UnityEngine.Object.Destroy(go); }
                catch (Exception) { }
            }
            state.Clones.Clear();
        }

        private static void SetClonesVisible(PuppetItemState state, bool visible)
        {
            if (state == null) return;
            for (int i = 0; i < state.Clones.Count; i++)
            {
                GameObject go = state.Clones[i];
                if (go == null) continue;
                try
                {
                    // Compares activeSelf first so unchanged clones are not toggled again.
                    if (go.activeSelf != visible) go.SetActive(visible);
                }
                catch (Exception) { }
            }
        }

        // Hook for DiagnosticLog; scene item resolution is lazy.
        private void BuildSceneItemCache()
        {
            // No scan happens here; TryGetSceneItem resolves names on demand.
            DiagnosticLog.Info(
                "HeldItemSync: scene changed to '" + cachedSceneName +
                "'; item cache will be resolved lazily.");
        }

        // --- Local player reflection access ---

        // Resolves the PlayerMove.item property once via reflection.
        private static PropertyInfo ResolveLocalPlayerMoveItem()
        {
            // The first call's result, including null, is reused on every later call.
            if (localPlayerMoveItemResolved) return localPlayerMoveItemProp;
            localPlayerMoveItemResolved = true;

            try
            {
                Type playerMoveType = null;
                Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < asms.Length; i++)
                {
                    // A bare name matches only a type named PlayerMove with no namespace. The
                    // first assembly that has one wins, and false makes GetType return null
                    // instead of throwing.
                    Type t = asms[i].GetType("PlayerMove", false);
                    if (t != null) { playerMoveType = t; break; }
                }
                if (playerMoveType == null)
                {
                    DiagnosticLog.Warning("HeldItemSync: PlayerMove type not found in any loaded assembly.");
                    return null;
                }
                // Both public and non-public instance properties are accepted.
                localPlayerMoveItemProp = playerMoveType.GetProperty(
                    "item",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (localPlayerMoveItemProp == null)
                    DiagnosticLog.Warning("HeldItemSync: PlayerMove.item property not found via reflection.");
                else
                    DiagnosticLog.Info("HeldItemSync: resolved PlayerMove.item via reflection.");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("HeldItemSync: reflecting PlayerMove.item failed: " + ex.GetType().Name + ": " + ex.Message);
            }
            return localPlayerMoveItemProp;
        }

        private static Component GetLocalPlayerMove()
        {
            if (cachedLocalPlayerMove != null) return cachedLocalPlayerMove;
            // Negative cache so we don't scan aggressively on every Tick.
            if (Time.unscaledTime < nextLocalPlayerMoveLookupTime) return null;
            // After a miss, further searches wait one second of unscaled time, which still
            // advances while Time.timeScale is zero. The timer is set before searching, so a hit
            // also sets it, but the cache then answers first.
            nextLocalPlayerMoveLookupTime = Time.unscaledTime + 1f;

            // 1) Read GameController.scrpm from the components on the "GameController" object.
            try
            {
                // The scrpm property is resolved once. The GameController object is searched on
                // every attempt.
                if (!gameControllerPlayerMoveResolved)
                {
                    gameControllerPlayerMoveResolved = true;
                    Type gcType = null;
                    Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
                    for (int i = 0; i < asms.Length; i++)
                    {
                        Type t = asms[i].GetType("GameController", false);
                        if (t != null) { gcType = t; break; }
                    }
                    if (gcType != null)
                    {
                        gameControllerPlayerMoveProp = gcType.GetProperty(
                            "scrpm",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    }
                    if (gameControllerPlayerMoveProp == null)
                        DiagnosticLog.Info("HeldItemSync: GameController.scrpm property not found.");
                }
                if (gameControllerPlayerMoveProp != null)
                {
                    // GameObject.Find returns only an active object with this name.
                    GameObject gcGo = GameObject.Find("GameController");
                    if (gcGo != null)
                    {
                        Component[] comps = gcGo.GetComponents<Component>();
                        if (comps != null)
                        {
                            for (int i = 0; i < comps.Length; i++)
                            {
                                Component c = comps[i];
                                if (c == null) continue;
                                object val = null;
                                // The property is tried on every component of the object. A
                                // component that is not the declaring type makes GetValue throw
                                // and is skipped. The first value that is a Component gets cached.
                                try { val = gameControllerPlayerMoveProp.GetValue(c); }
                                catch (Exception) { continue; } // not a GameController instance
                                Component pm = val as Component;
                                if (pm != null)
                                {
                                    cachedLocalPlayerMove = pm;
                                    DiagnosticLog.Info(
                                        "HeldItemSync: resolved PlayerMove via GameController.scrpm on component #"
                                        + i + " of '" + gcGo.name + "' -> '" + pm.gameObject.name + "'.");
                                    return pm;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("HeldItemSync: GameController.scrpm path failed: " + ex.GetType().Name + ": " + ex.Message);
            }

            // 2) FindObjectsOfTypeAll(Il2CppType PlayerMove) fallback.
            try
            {
                // Scans every loaded Component, inactive ones included, and takes the first whose
                // runtime type name is PlayerMove. Il2CppType.From gives this Il2Cpp call the type
                // handle it needs.
                UnityEngine.Object[] all = Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.From(typeof(Component)));
                if (all != null)
                {
                    for (int i = 0; i < all.Length; i++)
                    {
                        Component c = all[i] as Component;
                        if (c == null) continue;
                        if (c.GetType().Name != "PlayerMove") continue;
                        cachedLocalPlayerMove = c;
                        DiagnosticLog.Info(
                            "HeldItemSync: resolved PlayerMove via FindObjectsOfTypeAll on '" +
                            c.gameObject.name + "'.");
                        return c;
                    }
                }
            }
            catch (Exception) { }

            // Diagnostic rate-limit: log when a local PlayerMove instance is still unavailable.
            if (Time.unscaledTime >= nextDiagLogTime)
            {
                // At most one such message per five seconds of unscaled time, however many misses
                // occur.
                nextDiagLogTime = Time.unscaledTime + DiagLogInterval;
                DiagnosticLog.Info("HeldItemSync: PlayerMove instance not located yet (will retry).");
            }

            return null;
        }

        // GameObject.Find skips inactive objects so we fall back to
        // Resources.FindObjectsOfTypeAll(Il2CppType<GameObject>) and pick the
        // first scene-resident entry whose name matches.
        private bool TryGetSceneItem(string name, out GameObject source)
        {
            source = null;
            if (string.IsNullOrEmpty(name)) return false;

            GameObject cached;
            // A cached entry is reused unless it is the local hand bone and the local player no
            // longer holds this name. Example: 'A' is cached as the hand bone and the local player
            // now holds 'B', so the cache is bypassed and the search below runs.
            if (sceneItemCache.TryGetValue(name, out cached) && cached != null
                && (cached != FindLocalHandBone() || string.Equals(TryGetLocalHeldItemName(), name, StringComparison.Ordinal)))
            {
                source = cached;
                return true;
            }

            // When the local player holds the same item, use the local hand bone
            // as the clone source.
            try
            {
                string localHeldName = TryGetLocalHeldItemName();
                // The hand bone is used only when the local player holds an item of the same name
                // and the bone has children to clone.
                if (!string.IsNullOrEmpty(localHeldName) && string.Equals(localHeldName, name, StringComparison.Ordinal))
                {
                    GameObject handBone = FindLocalHandBone();
                    if (handBone != null)
                    {
                        Transform hbT = handBone.transform;
                        if (hbT != null && hbT.childCount > 0)
                        {
                            // The bone itself is cached, so BuildClones copies whatever children
                            // it has at build time.
                            sceneItemCache[name] = handBone;
                            source = handBone;
                            DiagnosticLog.Info(
                                "HeldItemSync: resolved '" + name +
                                "' via local hand clone (children=" + hbT.childCount + ").");
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("HeldItemSync: local hand-clone path failed for '" + name + "': " + ex.GetType().Name + ": " + ex.Message);
            }

            // 0) Local PlayerMove.item fallback.
            try
            {
                PropertyInfo itemProp = ResolveLocalPlayerMoveItem();
                if (itemProp != null)
                {
                    Component pm = GetLocalPlayerMove();
                    if (pm != null)
                    {
                        object val = itemProp.GetValue(pm);
                        GameObject local = val as GameObject;
                        // Used only when the local held object has exactly the requested name.
                        if (local != null && string.Equals(local.name, name, StringComparison.Ordinal))
                        {
                            sceneItemCache[name] = local;
                            source = local;
                            DiagnosticLog.Info(
                                "HeldItemSync: resolved '" + name +
                                "' via local PlayerMove.item (activeInHierarchy=" + local.activeInHierarchy + ").");
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("HeldItemSync: local PlayerMove.item path failed for '" + name + "': " + ex.GetType().Name + ": " + ex.Message);
            }

            // 1) Active-scene lookup.
            try
            {
                // Finds active objects only; inactive items fall through to the full scan.
                GameObject activeHit = GameObject.Find(name);
                if (activeHit != null)
                {
                    sceneItemCache[name] = activeHit;
                    source = activeHit;
                    DiagnosticLog.Info("HeldItemSync: resolved '" + name + "' via GameObject.Find (active).");
                    return true;
                }
            }
            catch (Exception) { }

            // 2) Resources.FindObjectsOfTypeAll fallback.
            try
            {
                UnityEngine.Object[] all = Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.From(typeof(GameObject)));
                if (all != null)
                {
                    GameObject active = null;
                    for (int i = 0; i < all.Length; i++)
                    {
                        GameObject go = all[i] as GameObject;
                        if (go == null) continue;
                        if (!string.Equals(go.name, name, StringComparison.Ordinal)) continue;
                        // Skips objects outside a valid, named scene, which excludes the prefabs
                        // and other assets that FindObjectsOfTypeAll also returns.
                        if (!go.scene.IsValid()) continue;
                        if (string.IsNullOrEmpty(go.scene.name)) continue;
                        // A root-level match wins at once; otherwise the first nested match is
                        // kept. Example: a nested match followed by a root match picks the root,
                        // and two nested matches pick the first.
                        if (go.transform.parent == null) { active = go; break; }
                        if (active == null) active = go;
                    }
                    if (active != null)
                    {
                        sceneItemCache[name] = active;
                        source = active;
                        DiagnosticLog.Info(
                            "HeldItemSync: resolved '" + name +
                            "' via Resources.FindObjectsOfTypeAll (activeInHierarchy=" +
                            active.activeInHierarchy + ", scene='" + active.scene.name + "').");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("HeldItemSync: FindObjectsOfTypeAll scan for '" + name + "' failed: " + ex.GetType().Name + ": " + ex.Message);
            }

            // Every path missed. The caller logs once per name change and retries next Tick.
            return false;
        }

        // --- Local-player hand-clone helpers ---

        private static GameObject FindLocalHandBone()
        {
            try
            {
                // GameController root → "Player" → armature subtree.
                GameObject gc = GameObject.Find("GameController");
                if (gc == null) return null;

                // Looks for a direct child named Player under the active GameController, then
                // follows the same arm path used for puppets.
                Transform playerT = gc.transform.Find("Player");
                if (playerT == null) return null;

                Transform boneT = playerT.Find(LocalHandRelativePath);
                if (boneT == null) return null;

                return boneT.gameObject;
            }
            catch (Exception) { return null; }
        }

        // Reads the name of the local PlayerMove.item object; null when unavailable.
        private static string TryGetLocalHeldItemName()
        {
            try
            {
                // Any null step or exception gives null, and callers treat that as the local
                // player holding nothing.
                PropertyInfo itemProp = ResolveLocalPlayerMoveItem();
                if (itemProp == null) return null;

                Component pm = GetLocalPlayerMove();
                if (pm == null) return null;

                object val = itemProp.GetValue(pm);
                if (val == null) return null;

                // Only a GameObject value has a name to compare; any other type gives null.
                GameObject go = val as GameObject;
                if (go == null) return null;
                return go.name;
            }
            catch (Exception) { return null; }
        }

        public HeldItemSync()
        {
        }
    }
}
