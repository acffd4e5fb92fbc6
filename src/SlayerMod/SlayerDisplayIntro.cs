using UnityEngine;

namespace SlayerMod {
    /// <summary>Lobby/select preview: plays the entry action once.</summary>
    public class SlayerDisplayIntro : MonoBehaviour {
        /// <summary>
        /// Runs in Start, so a SlayerRig must already be on this object or GetComponent returns
        /// null and this throws.
        /// </summary>
        private void Start() => GetComponent<SlayerRig>().PlayAction("entry", 1f, false);
    }
}
