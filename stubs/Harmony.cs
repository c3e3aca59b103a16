// Lib.Harmony 2.4.3 is the real package; its Harmony lacks UnpatchSelf, which src/Plugin.cs calls.
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        /// <summary>Removes only the patches made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
