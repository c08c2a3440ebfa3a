/*
 * Stand-in for the one member of the loader's own Harmony build that Lib.Harmony lacks:
 * UnpatchSelf removes every patch made under this instance's ID.
 */
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
