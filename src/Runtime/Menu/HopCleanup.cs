using UnityEngine;

namespace MiSideMultiplayer.Runtime.Menu
{
    /// <summary>
    /// One-shot cleanup for the temporary "__nav_hop" option: destroys its
    /// GameObject on the first LateUpdate after it was attached.
    /// </summary>
    public sealed class HopCleanup : MonoBehaviour
    {
        /// <summary>
        /// Ensures Destroy is requested only once.
        /// </summary>
        private bool _armed;

        public static void Attach(GameObject go)
        {
            if (go == null) return;
            HopCleanup c = go.AddComponent<HopCleanup>();
            c._armed = true;
        }

        private void LateUpdate()
        {
            if (_armed)
            {
                _armed = false;
                // Unity defers the actual destruction to the end of the frame.
                Destroy(gameObject);
            }
        }
    }
}
