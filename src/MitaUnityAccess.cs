using Il2CppInterop.Runtime;
using static MiSideMultiplayer.API.SysaRel;
using UnityEngine;
using UnityEngine.AI;

namespace MiSideMultiplayer
{
    internal static class MitaUnityAccess
    {
        // Resolve the Mita's NavMeshAgent. Prefer the declared MitaPerson.nma field,
        // then fall back to any NavMeshAgent on the Mita root or its descendants.
        internal static NavMeshAgent ResolveAgent(Component mitaPerson, GameObject root)
        {
            if (mitaPerson != null)
            {
                try
                {
                    var nma = Fields.ReadRef<NavMeshAgent>(mitaPerson, "nma");
                    if (nma != null) return nma;
                }
                catch { }
            }

            if (root == null) return null;

            var agent = root.GetComponent<NavMeshAgent>();
            if (agent != null) return agent;

            // Without includeInactive, agents on inactive descendants are not found.
            return root.GetComponentInChildren<NavMeshAgent>();
        }
    }
}
