// Stand-in for the one member of HarmonyX (the Harmony build that the mod loader ships) that the plug-in calls
// and the plain Harmony package lacks: UnpatchSelf removes every patch made under this instance's id.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
