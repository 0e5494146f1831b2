/*
 * Builds the four beam tiers from a 0xRRGGBB value by blending the opaque color toward white by
 * 85, 48, 20 and 0 percent. Each byte cast keeps the low eight bits, so bits above 24 are ignored.
 */
using static DetPhysics;
using UnityEngine;
namespace BoplReborn.Cosmetics
{
    /// <summary>
    /// Four brightness tiers of one owner color for a beam.
    /// </summary>
    internal static class OwnerBeamColors
    {
        internal static BeamColors For(uint rgb)
        {
            Color opaque = new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255),
                  white = Color.white;
            return new BeamColors
            {
                white = Color.Lerp(opaque, white, 0.85f),
                yellow = Color.Lerp(opaque, white, 0.48f),
                orange = Color.Lerp(opaque, white, 0.20f),
                red = opaque,
            };
        }
    }
}
