using HarmonyLib;

namespace GhostCam;

[HarmonyPatch(typeof(SpectateCamera), "StopSpectate")]
internal static class StopSpectatePatch
{
    // Runs whenever spectate ends. Always restore + clear, ignoring
    // the --enabled gate, so nothing is left hidden or stale.
    private static void Postfix()
    {
        SpectateLateUpdatePatch.RestoreHidden();
        // The next spectate session starts out of first-person view.
        GhostCamPlugin.FirstPerson = false;
        GhostCamPlugin.LastInstance = null;
    }
}
