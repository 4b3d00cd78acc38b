using UnityEngine;

namespace Runeforged
{
    /// <summary>A visual that does nothing alone: it destroys itself after a while.</summary>
    public class AutoDestruir : MonoBehaviour
    {
        public float Seconds = 4f;
        /// <summary>
        /// The delay counts from Start, not from when the prefab was made.
        /// </summary>
        private void Start() { Destroy(gameObject, Seconds); }
    }
}
