// Stand-in for the game's grappling rope, as far as the plug-in's sawblade cuts it.
using System.Collections.Generic;
using BoplFixedMath;

public partial class Rope
{
    // The points the rope runs through, from its anchor to the body hanging on it.
    public List<Vec2> points = new List<Vec2>();

    public void Cut() { Destroy(gameObject); }
}
