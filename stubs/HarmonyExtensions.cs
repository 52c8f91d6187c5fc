// Stand-in for the part of the Harmony that BepInEx ships which Lib.Harmony 2.4.3 lacks: UnpatchSelf
// hands on to the real Harmony's UnpatchAll for the instance's own id.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
