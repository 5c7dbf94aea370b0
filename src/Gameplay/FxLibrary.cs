using UnityEngine;

namespace GarteTo.Gameplay
{
    /// <summary>
    /// Scene-wide holder for the shared materials, reachable through <see cref="Instance"/>.
    /// </summary>
    public sealed class FxLibrary : MonoBehaviour
    {
        [SerializeField] private Material unlit;
        [SerializeField] private Material lines;
        [SerializeField] private Material dawnBurn;

        public static FxLibrary Instance { get; private set; }

        // Clears the static instance so it does not survive into the next play session.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { Instance = null; }

        public Material Unlit => unlit;
        public Material Lines => lines;
        public Material DawnBurn => dawnBurn;

        /// <summary>
        /// The most recently awakened library replaces any earlier instance.
        /// </summary>
        private void Awake() { Instance = this; }
        /// <summary>
        /// Clear only while this is still the instance, so destroying an older library does not
        /// unset a newer one.
        /// </summary>
        private void OnDestroy() { if (Instance == this) Instance = null; }
    }
}
