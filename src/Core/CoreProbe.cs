using UnityEngine;

namespace BoplReborn.Core
{
    /// <summary>
    /// Forwards per-frame updates to the plugin, ignoring any error.
    /// </summary>
    public sealed class CoreProbe : MonoBehaviour
    {
        void Update()
        {
            // A missing plugin instance is skipped. Every exception is discarded, so failures here
            // leave no log.
            try { RebornPlugin.instance?.ProbeUpdate(); }
            catch { }
        }
    }
}
