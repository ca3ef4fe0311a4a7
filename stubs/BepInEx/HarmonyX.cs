// Stand-in for the one member of HarmonyX (BepInEx's Harmony fork, not served by any registry)
// that GhostCam calls: PatchAll with a type, handed on to the real Lib.Harmony package.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // Applies the Harmony attributes of that one class.
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
