// Stand-in for HarmonyX, which BepInEx ships: Lib.Harmony lacks its UnpatchSelf().
namespace HarmonyLib
{
    public static class HarmonyX
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
