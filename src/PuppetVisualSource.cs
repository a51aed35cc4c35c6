/*
 * Declares an empty class marked obsolete; it has no members or behavior.
 */
using System;
using BepInEx.Logging;
using UnityEngine;

namespace MiSideMultiplayer
{
    [Obsolete("Use Puppets.VisualRootCandidates config instead. This placeholder keeps stale IL2CPP marker files harmless.")]
    public sealed class PuppetVisualSource
    {
    }
}
