using HarmonyLib;
using UnityEngine;

namespace GhostCam;

// Keeps the game's own freecam target cycling from resetting our retarget:
// when --suppress-player-switch is on, consume the ToggleKey press while a
// watched player is being filmed, so the camera stays on them.
[HarmonyPatch(typeof(SpectateCamera), "PlayerSwitch")]
internal static class PlayerSwitchPatch
{
    private static bool Prefix(SpectateCamera __instance)
    {
        if (!GhostCamPlugin.SuppressSwitchOnToggle.Value) return true;
        if (!GhostCamPlugin.Enabled.Value) return true;
        if (SpectateLateUpdatePatch.GetWatchedPlayer(__instance) == null) return true;
        // False skips the game's PlayerSwitch only on the frame the toggle key goes down; other
        // frames still run it.
        return !GhostCamPlugin.ToggleKey.Value.IsDown();
    }
}
