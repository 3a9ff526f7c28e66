// Stand-in for the one HarmonyX member the plug-in uses that Lib.Harmony 2.4.3 lacks.
namespace HarmonyLib
{
    public static class HarmonyX
    {
        // Removes only this instance's patches: UnpatchAll(null) would remove every owner's.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
