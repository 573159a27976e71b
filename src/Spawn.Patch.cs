using HarmonyLib;
using Il2CppSLZ.Marrow.Pool;

namespace OrbitalStrike
{
    /// <summary>
    /// Reports every pooled object to the world as it spawns.
    /// </summary>
    [HarmonyPatch(typeof(Poolee), nameof(Poolee.OnSpawnEvent))]
    internal static class SpawnPatch
    {
        public static void Postfix(Poolee __instance)
        {
            // Exceptions are swallowed so a failure here never breaks the pool's own spawn event.
            try { World.Seen(__instance); }
            catch { }
        }
    }
}
