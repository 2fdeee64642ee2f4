// Stands in for the loader's Harmony fork: its one extra member that the plug-in calls, handed on to Lib.Harmony.
namespace HarmonyLib;

public static class HarmonyExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
