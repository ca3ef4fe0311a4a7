/*
 * While spectating, a key switches the view between the game's third-person spectator camera and a
 * teammate's eye position. Awake binds the settings and applies three Harmony patches. Each frame,
 * the LateUpdate postfix reads the toggle key and moves the spectate camera and main camera onto
 * the watched player's eye, after the original method has placed them. It can also hide that
 * player's body. The static FirstPerson flag, LastInstance and the saved hide state are shared
 * across the patches, and they are reset when a new SpectateCamera appears, the state leaves
 * Active, or StopSpectate runs.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

// 解法：观战中按切换键（默认空格）把视角切到被观战队友的头部，让画面跟着他的头转。再按则切回第三人称。
using System.Reflection;

namespace GhostCam;

[BepInPlugin(PluginGuid, "GhostCam", "0.1.2")]
public class GhostCamPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Also used as the Harmony id, so every patch applied here belongs to this one instance.
    /// </summary>
    public const string PluginGuid = "com.telviza.GhostCam";

    internal static BepInEx.Logging.ManualLogSource Log = null!;

    /// <summary>
    /// These config entries stay null until Awake binds them, and binding happens before any patch
    /// is applied, so patch code reads them without null checks.
    /// </summary>
    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<KeyboardShortcut> ToggleKey = null!;
    internal static ConfigEntry<bool> HideWatchedModel = null!;
    internal static ConfigEntry<bool> SuppressSwitchOnToggle = null!;
    internal static ConfigEntry<float> EyeForwardOffset = null!;

    /// <summary>
    /// True only while the first-person view is requested, and it is cleared on every reset path.
    /// </summary>
    internal static bool FirstPerson;
    /// <summary>
    /// Compared each frame against the running SpectateCamera to detect a new instance.
    /// </summary>
    internal static SpectateCamera? LastInstance;

    private void Awake()
    {
        Log = Logger;

        Enabled = Config.Bind("General", "Enabled", true,
            "启用本插件的观战第一人称开关。关闭后完全回到原版第三人称观战。");
        ToggleKey = Config.Bind("General", "ToggleKey", new KeyboardShortcut(KeyCode.Space),
            "在第三人称 / 第一人称之间切换的按键（默认空格）。");
        HideWatchedModel = Config.Bind("General", "HideWatchedModel", true,
            "第一人称时把被观战队友的模型改成只投影，避免相机卡在他脑袋里看到模型内壁。");
        EyeForwardOffset = Config.Bind("General", "EyeForwardOffset", 0.05f,
            new ConfigDescription(
                "第一人称时把相机沿视线方向向前挪出的距离（米）。队友模型现在会被整体隐藏，所以一般留一点点就够；贴墙看时出现过画面闪烁可以调大，想要完全等同本人视角可以设 0。",
                new AcceptableValueRange<float>(0f, 0.5f)));
        SuppressSwitchOnToggle = Config.Bind("General", "SuppressSwitchOnToggle", true,
            "原版在观战时把空格（Jump）绑成了「切下一个队友」，和默认的切换键撞车。开启时，按下切换键的那一下不再触发切人；关掉则一次空格同时切视角和切队友。");

        var harmony = new Harmony(PluginGuid);
        // The patches are applied one by one, so if one throws, the later ones are not applied and
        // the plugin stays loaded with only the error logged.
        try
        {
            harmony.PatchAll(typeof(SpectateLateUpdatePatch));
            harmony.PatchAll(typeof(StopSpectatePatch));
            harmony.PatchAll(typeof(PlayerSwitchPatch));
            Log.LogInfo($"[GhostCam] 补丁成功：切换键={ToggleKey.Value}，启用={Enabled.Value}");
        }
        catch (Exception ex)
        {
            Log.LogError($"[GhostCam] 补丁失败：{ex}");
        }
    }
}

/// <summary>
/// 挂在 SpectateCamera.LateUpdate 的后置，紧接原版写完视角之后执行。
/// </summary>
[HarmonyPatch(typeof(SpectateCamera), "LateUpdate")]
internal static class SpectateLateUpdatePatch
{
    /// <summary>
    /// Reflection handles for non-public fields, resolved lazily on first use.
    /// </summary>
    private static FieldInfo? _fiPlayer;
    private static FieldInfo? _fiChatActive;
    private static FieldInfo? _fiCurrentMenuPage;
    /// <summary>
    /// The hide state is remembered so the body can be put back exactly as it was.
    /// </summary>
    private static PlayerAvatar? _hiddenTarget;
    private static GameObject? _savedMeshParent;
    private static bool _savedMeshParentActive;
    private static bool _hideApplied;
    /// <summary>
    /// Maps each renderer turned off to its enabled flag before hiding, and only the first value is
    /// stored.
    /// </summary>
    private static readonly Dictionary<Renderer, bool> SavedEnabled = new Dictionary<Renderer, bool>();

    private static void ResolveFields()
    {
        // The player field serves as the marker that lookup has already succeeded.
        if (_fiPlayer != null) return;
        _fiPlayer = AccessTools.Field(typeof(SpectateCamera), "player");
        _fiChatActive = AccessTools.Field(typeof(ChatManager), "chatActive");
        _fiCurrentMenuPage = AccessTools.Field(typeof(MenuManager), "currentMenuPage");
        if (_fiPlayer == null)
            GhostCamPlugin.Log.LogError("[GhostCam] 找不到 SpectateCamera.player 字段，第一人称不可用。");
    }

    /// <summary>
    /// Returns null when the field lookup failed or the field does not hold a PlayerAvatar, and
    /// PlayerSwitchPatch relies on that too.
    /// </summary>
    internal static PlayerAvatar? GetWatchedPlayer(SpectateCamera sc)
    {
        ResolveFields();
        if (_fiPlayer == null || sc == null) return null;
        return _fiPlayer.GetValue(sc) as PlayerAvatar;
    }

    // 聊天框开着 / 菜单打开时，按键不该被我们截走，让原版按键逻辑处理。
    private static bool InputIsFree()
    {
        // Any reflection or cast failure is swallowed, and the input is then treated as free.
        try
        {
            if (_fiChatActive != null && ChatManager.instance != null &&
                (bool)_fiChatActive.GetValue(ChatManager.instance))
                return false;
            // Any non-null current menu page counts as an open menu.
            if (_fiCurrentMenuPage != null && MenuManager.instance != null &&
                _fiCurrentMenuPage.GetValue(MenuManager.instance) != null)
                return false;
        }
        catch { }
        return true;
    }

    private static void Postfix(SpectateCamera __instance)
    {
        if (__instance == null) return;
        ResolveFields();

        // 关卡 / 场景切换后会有一个新的 SpectateCamera 实例，重置以免 HideWatchedModel 一直藏着队友的模型。
        if (GhostCamPlugin.LastInstance != __instance)
        {
            GhostCamPlugin.LastInstance = __instance;
            GhostCamPlugin.FirstPerson = false;
            RestoreHidden();
        }

        // 只有处于观战时才接管视角（State.Active）。
        if (!__instance.CheckState(SpectateCamera.State.Active))
        {
            // Leaving Active drops first person, so spectating again starts in third person.
            if (GhostCamPlugin.FirstPerson) GhostCamPlugin.FirstPerson = false;
            RestoreHidden();
            return;
        }

        // 切换键（默认空格）切换第一人称 / 第三人称
        if (GhostCamPlugin.Enabled.Value && InputIsFree() && GhostCamPlugin.ToggleKey.Value.IsDown())
        {
            GhostCamPlugin.FirstPerson = !GhostCamPlugin.FirstPerson;
            GhostCamPlugin.Log.LogInfo($"[GhostCam] 已切换到{(GhostCamPlugin.FirstPerson ? "第一人称" : "第三人称")}");
            // This also runs every frame below, and it does nothing when nothing was hidden.
            if (!GhostCamPlugin.FirstPerson)
                RestoreHidden();
        }

        if (!GhostCamPlugin.FirstPerson)
        {
            RestoreHidden();
            return;
        }

        // Read every frame, so switching teammates moves the camera and the hiding to the new
        // target.
        var target = GetWatchedPlayer(__instance);
        if (target == null)
        {
            RestoreHidden();
            return; // player 尚未绑定，我们也别动相机
        }

        var eye = ResolveEye(target);
        if (eye == null)
        {
            RestoreHidden();
            return;
        }

        ApplyCamera(__instance, eye);
        ApplyHide(target);
    }

    // 优先用队友自己的摄像机；兜底用视线跟踪点或观战点。
    private static Transform? ResolveEye(PlayerAvatar target)
    {
        // Candidates are tried in a fixed order: the avatar's own camera, then the vision
        // transform, then the spectate point. The first one with a usable position wins.
        if (target.localCamera != null)
        {
            var t = target.localCamera.transform;
            if (IsUsable(t.position)) return t;
        }
        if (target.PlayerVisionTarget != null && target.PlayerVisionTarget.VisionTransform != null)
        {
            var t = target.PlayerVisionTarget.VisionTransform;
            if (IsUsable(t.position)) return t;
        }
        if (target.spectatePoint != null && IsUsable(target.spectatePoint.position))
            return target.spectatePoint;
        return null;
    }

    private static bool IsUsable(Vector3 position)
    {
        // NaN or infinite coordinates would corrupt the camera pose.
        if (!float.IsFinite(position.x) || !float.IsFinite(position.y) || !float.IsFinite(position.z))
            return false;
        // Rejects positions within 0.01 of the world origin, since 0.01 squared is 0.0001, which
        // catches a transform sitting at (0,0,0).
        return position.sqrMagnitude > 0.0001f;
    }

    // 把观战镜头和主相机放到被观战玩家的眼睛上，沿视线向前挪一点。
    private static void ApplyCamera(SpectateCamera sc, Transform eye)
    {
        var mainCam = GameDirector.instance != null ? GameDirector.instance.MainCamera : null;
        float forward = GhostCamPlugin.EyeForwardOffset.Value;
        // The offset is applied along the eye's local forward axis. With the 0.05 default and an
        // eye facing world +X, the camera ends up 0.05 further along X.
        Vector3 pos = eye.position + eye.rotation * new Vector3(0f, 0f, forward);
        Quaternion rot = eye.rotation;

        if (CameraAim.Instance != null)
        {
            // Clears the local pose of the aim and position transforms.
            CameraAim.Instance.transform.localPosition = Vector3.zero;
            CameraAim.Instance.transform.localRotation = Quaternion.identity;
        }
        if (CameraPosition.instance != null)
        {
            CameraPosition.instance.transform.localPosition = Vector3.zero;
            CameraPosition.instance.transform.localRotation = Quaternion.identity;
        }

        sc.transform.position = pos;
        sc.transform.rotation = rot;
        if (mainCam != null)
        {
            mainCam.transform.position = pos;
            mainCam.transform.rotation = rot;
            // A very small near clip plane keeps surfaces right in front of the eye from being cut
            // away.
            mainCam.nearClipPlane = 0.01f;
            RenderSettings.fogStartDistance = 0.01f;
        }

        SemiFunc.PlayerCameraVisibilityRefresh();
    }

    private static void ApplyHide(PlayerAvatar target)
    {
        if (!GhostCamPlugin.HideWatchedModel.Value) { RestoreHidden(); return; }
        // Skips redoing the hide for the same target while the saved meshParent is still inactive.
        // If it has been reactivated, the hide is applied again.
        if (_hiddenTarget == target && _hideApplied &&
            (_savedMeshParent == null || !_savedMeshParent.activeSelf))
            return;

        // Restores first, so a previously watched body becomes visible again before the new one is
        // hidden.
        RestoreHidden();
        _hiddenTarget = target;

        // 先直接藏整个 meshParent
        var visuals = target.playerAvatarVisuals;
        // Saved only when it is currently active, so restoring sets it back to active.
        if (visuals != null && visuals.meshParent != null && visuals.meshParent.activeSelf)
        {
            _savedMeshParent = visuals.meshParent;
            _savedMeshParentActive = true;
            _savedMeshParent.SetActive(false);
        }

        // 再把身体里的渲染器全关掉（排除手电 / 束光，那是装备不是身体）。
        foreach (var r in target.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null) continue;
            // Renderers under a flashlight or grab beam stay visible.
            if (r.GetComponentInParent<FlashlightController>() != null) continue;
            if (r.GetComponentInParent<PhysGrabBeam>() != null) continue;
            // If the same renderer is hidden again, its original state is not overwritten with
            // false.
            if (!SavedEnabled.ContainsKey(r)) SavedEnabled[r] = r.enabled;
            r.enabled = false;
        }

        _hideApplied = true;
    }

    internal static void RestoreHidden()
    {
        // Does nothing when no hide is recorded, which lets Postfix call it every frame.
        if (_savedMeshParent != null)
        {
            _savedMeshParent.SetActive(_savedMeshParentActive);
            _savedMeshParent = null;
            _savedMeshParentActive = false;
        }
        if (SavedEnabled.Count > 0)
        {
            foreach (var kv in SavedEnabled)
                if (kv.Key != null) kv.Key.enabled = kv.Value;
            SavedEnabled.Clear();
        }
        _hiddenTarget = null;
        _hideApplied = false;
    }
}

/// <summary>停止观战时把我们的开关和隐藏态归零。</summary>
[HarmonyPatch(typeof(SpectateCamera), "StopSpectate")]
internal static class StopSpectatePatch
{
    private static void Postfix()
    {
        SpectateLateUpdatePatch.RestoreHidden();
        GhostCamPlugin.FirstPerson = false;
        // Clearing this makes the next LateUpdate treat its camera as new and reset once more.
        GhostCamPlugin.LastInstance = null;
    }
}

/// <summary>
/// 在按下切换键的那一帧拦下 PlayerSwitch，避免一次空格同时切视角又切队友。
/// </summary>
[HarmonyPatch(typeof(SpectateCamera), "PlayerSwitch")]
internal static class PlayerSwitchPatch
{
    private static bool Prefix(SpectateCamera __instance)
    {
        // Returning true lets the original PlayerSwitch run, and returning false skips it.
        if (!GhostCamPlugin.SuppressSwitchOnToggle.Value) return true;
        if (!GhostCamPlugin.Enabled.Value) return true;
        var sc = __instance;
        // With no watched player, switching is left alone so the player can still reach a target.
        if (SpectateLateUpdatePatch.GetWatchedPlayer(sc) == null)
            return true;
        // IsDown is true only in the frame the shortcut is pressed, so later frames switch
        // normally.
        return !GhostCamPlugin.ToggleKey.Value.IsDown();
    }
}
