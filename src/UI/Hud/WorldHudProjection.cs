/*
 * Calls HudRoot.RefreshWorldProjection once per LateUpdate while the assigned HudRoot exists and
 * is enabled. Execution order 1100 makes this run after scripts with lower order.
 */
using UnityEngine;

namespace GarteTo.UI.Hud
{
    /// <summary>
    /// Refreshes the HUD's world-space projection late in each frame, after cameras have moved.
    /// </summary>
    [DefaultExecutionOrder(1100)]
    public sealed class WorldHudProjection : MonoBehaviour
    {
        public HudRoot Hud;

        private void LateUpdate()
        {
            if (Hud != null && Hud.enabled) Hud.RefreshWorldProjection();
        }
    }
}
