/*
 * Adds a first-person mode to the spectate camera. A toggle key flips the static FirstPerson flag,
 * and a postfix on SpectateCamera.LateUpdate then places the camera at the watched teammate's eye
 * on every frame, optionally easing it there and hiding that teammate's renderers. Awake binds the
 * config entries, picks the description language, registers the description pairs with
 * ConfigLabels and installs the Harmony patches. A postfix on the stop-spectate methods clears the
 * flag and undoes the hiding. A prefix and postfix around StateStart take the previous/next player
 * bindings out of the input tables for the length of that call when the toggle is plain Space, so
 * one Space does not also change teammate.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GhostCam
{
    /// <summary>
    /// BepInEx finds and loads the plugin through this attribute; the same GUID constant also
    /// serves as the Harmony id in Awake.
    /// </summary>
    [BepInPlugin(PluginGuid, "GhostCam", "0.1.3")]
    public class GhostCamPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used as the Harmony instance id in Awake, so all patches of this plugin, label patches
        /// included, share that owner id.
        /// </summary>
        public const string PluginGuid = "com.telviza.GhostCam";

        // Shared so the other patch classes can log + read the toggle state.
        internal static ManualLogSource Log = null!;

        /// <summary>
        /// Bound before every other entry because its value decides which language T returns for
        /// their descriptions.
        /// </summary>
        internal static ConfigEntry<UiLanguage> Language = null!;
        internal static ConfigEntry<bool> Enabled = null!;
        internal static ConfigEntry<KeyboardShortcut> ToggleKey = null!;
        internal static ConfigEntry<bool> HideWatchedModel = null!;
        internal static ConfigEntry<bool> SuppressSwitchOnToggle = null!;
        /// <summary>
        /// Limited to 0..0.5 by the AcceptableValueRange given at bind; ApplyCamera adds it along
        /// the eye's forward axis.
        /// </summary>
        internal static ConfigEntry<float> EyeForwardOffset = null!;
        /// <summary>
        /// The rate k in alpha = 1 - exp(-k * dt) inside ApplyCamera; range 0..60, and 0 or below
        /// skips easing entirely.
        /// </summary>
        internal static ConfigEntry<float> FollowSmoothing = null!;

        /// <summary>
        /// Auto hands the choice to ConfigLabels.GameIsChinese; the names Chinese and English are
        /// also keys in ConfigLabels' table, so the dropdown rows can be translated.
        /// </summary>
        public enum UiLanguage
        {
            Auto,
            Chinese,
            English,
        }

        // Code-controlled state, NOT a config entry. It defaults off on every launch, so spectating
        // always starts in the third-person view until the toggle is pressed.
        internal static bool FirstPerson;
        /// <summary>
        /// The spectate camera the LateUpdate postfix last handled; seeing a different instance
        /// resets FirstPerson and undoes any hiding before anything else runs.
        /// </summary>
        internal static SpectateCamera? LastInstance;

        /// <summary>
        /// Every description exists as a Chinese and an English constant; T picks one at bind and
        /// on language change, and Awake registers each pair with ConfigLabels.
        /// </summary>
        private const string EnabledCn = "启用本插件的观战第一人称开关。关闭后完全回到原版第三人称观战。";
        private const string EnabledEn = "Enable the first-person spectate toggle. Off falls back to the vanilla third-person camera.";

        private const string ToggleKeyCn = "在第三人称 / 第一人称之间切换的按键（默认空格）。";
        private const string ToggleKeyEn = "Key that switches between third-person and first-person (Space by default).";

        private const string HideModelCn = "第一人称时把被观战队友的模型改成只投影，避免相机卡在他脑袋里看到模型内壁。";
        private const string HideModelEn = "Shadows-only the watched teammate in first-person so the camera does not sit inside their head.";

        private const string EyeOffsetCn = "第一人称时把相机沿视线方向再向前挪出的距离（米）。默认 0 = 正好落在队友眼球位置，与他自己看到的画面一致。队友模型默认会被整体隐藏，所以通常不需要加；只有在模型没藏干净、出现穿模闪烁时才调到 0.03~0.1。";
        private const string EyeOffsetEn = "Extra distance (metres) to push the camera forward along the view ray in first-person. 0 = exactly at the teammate's eyes, matching what they see. The model is hidden by default, so you normally do not need this; raise it to 0.03-0.1 only if the model still clips.";

        private const string SmoothingCn = "相机跟随平滑系数。原版对远程队友的位置不做插值（网络包到了就直接搬过去），所以贴到他眼睛上看会一顿一顿的；这里把相机做成指数平滑来抹平那些台阶。越大越跟手、越小越顺滑，0 = 关闭平滑回到硬跟随。";
        private const string SmoothingEn = "Camera follow smoothing. Remote teammates are not interpolated, so sitting at their eyes jitters; this smooths it exponentially. Higher = tighter, lower = smoother, 0 = hard follow.";

        private const string SuppressCn = "原版在观战时把空格（Jump）绑成了「切下一个队友」，和默认的切换键撞车。开启时，按下切换键的那一下不再触发切人；关掉则一次空格同时切视角和切队友。";
        private const string SuppressEn = "Vanilla binds Space (Jump) to \"switch to next teammate\" while spectating, which collides with the default toggle key. On: that keypress no longer switches player. Off: one Space does both.";

        private const string LanguageCn = "Auto 跟随游戏语言；Chinese / English 强制指定。";
        private const string LanguageEn = "Auto follows the game language; Chinese / English force it.";

        /// <summary>
        /// Set from Language in Awake and again in the SettingChanged handler; T and the
        /// ConfigLabels setter prefixes read it.
        /// </summary>
        internal static bool Chinese { get; private set; }

        /// <summary>
        /// Chinese true returns cn, otherwise en; it has to be set before the entries are bound.
        /// </summary>
        private static string T(string cn, string en) => Chinese ? cn : en;

        private void Awake()
        {
            Log = Logger;

            // This description carries both languages joined by a newline, since the language is
            // not known until this entry's own value has been read.
            Language = Config.Bind("General", "Language", UiLanguage.Auto, LanguageCn + "\n" + LanguageEn);
            // Must run before the binds below, because each of them reads Chinese through T.
            Chinese = ResolveChinese(Language.Value);

            // Descriptions passed here are fixed in the startup language; later switches rewrite
            // them through ApplyDescriptions.
            Enabled = Config.Bind("General", "Enabled", true, T(EnabledCn, EnabledEn));
            ToggleKey = Config.Bind("General", "ToggleKey", new KeyboardShortcut(KeyCode.Space), T(ToggleKeyCn, ToggleKeyEn));
            HideWatchedModel = Config.Bind("General", "HideWatchedModel", true, T(HideModelCn, HideModelEn));
            EyeForwardOffset = Config.Bind(
                "General",
                "EyeForwardOffset",
                0.0f,
                new ConfigDescription(T(EyeOffsetCn, EyeOffsetEn), new AcceptableValueRange<float>(0f, 0.5f)));
            FollowSmoothing = Config.Bind(
                "General",
                "FollowSmoothing",
                20.0f,
                new ConfigDescription(T(SmoothingCn, SmoothingEn), new AcceptableValueRange<float>(0f, 60f)));
            SuppressSwitchOnToggle = Config.Bind("General", "SuppressSwitchOnToggle", true, T(SuppressCn, SuppressEn));

            ApplyDescriptions();

            // Register the description pairs so the patched text setters can swap them
            // when the language changes.
            ConfigLabels.AddPair(EnabledEn, EnabledCn, bothWays: true);
            // bothWays also maps Chinese to English, so a label already showing the Chinese text
            // is recognised by the tracking prefix and stored with its English text.
            ConfigLabels.AddPair(ToggleKeyEn, ToggleKeyCn, bothWays: true);
            ConfigLabels.AddPair(HideModelEn, HideModelCn, bothWays: true);
            ConfigLabels.AddPair(EyeOffsetEn, EyeOffsetCn, bothWays: true);
            ConfigLabels.AddPair(SmoothingEn, SmoothingCn, bothWays: true);
            ConfigLabels.AddPair(SuppressEn, SuppressCn, bothWays: true);

            // The order matters: Chinese is updated first, because ApplyDescriptions reads it
            // through T and the patched setters that RefreshAll drives read it to choose the shown
            // text.
            Language.SettingChanged += (sender, args) =>
            {
                Chinese = ResolveChinese(Language.Value);
                ApplyDescriptions();
                ConfigLabels.RefreshAll();
                Log.LogInfo("[GhostCam] config language -> " + (Chinese ? "Chinese" : "English"));
            };

            // Label patching runs outside the try below, so a failure there in the camera patches
            // does not take the translated config window with it.
            var harmony = new Harmony(PluginGuid);
            ConfigLabels.Install(harmony);

            // If any camera patch cannot be applied, the exception is logged and Awake finishes,
            // leaving the config entries and label translation working.
            try
            {
                // Each patch class is applied on its own; a class that already threw stops the
                // ones after it in this block.
                harmony.PatchAll(typeof(SpectateLateUpdatePatch));
                harmony.PatchAll(typeof(StopSpectatePatch));
                harmony.PatchAll(typeof(PlayerSwitchPatch));
                Log.LogInfo($"[GhostCam] 补丁成功：切换键={ToggleKey.Value}，启用={Enabled.Value}");
            }
            catch (Exception exc)
            {
                Log.LogError($"[GhostCam] 补丁失败：{exc}");
            }
        }

        // ConfigEntryBase.Description has no public setter, so the description text is rewritten
        // through its backing fields whenever the language changes.
        private static void ApplyDescriptions()
        {
            // Each entry is paired with the same two constants T used when it was bound, so
            // startup and switched texts match.
            ForceDescription(Enabled, T(EnabledCn, EnabledEn));
            ForceDescription(ToggleKey, T(ToggleKeyCn, ToggleKeyEn));
            ForceDescription(HideWatchedModel, T(HideModelCn, HideModelEn));
            ForceDescription(EyeForwardOffset, T(EyeOffsetCn, EyeOffsetEn));
            ForceDescription(FollowSmoothing, T(SmoothingCn, SmoothingEn));
            ForceDescription(SuppressSwitchOnToggle, T(SuppressCn, SuppressEn));
        }

        /// <summary>
        /// A null entry, a missing backing field or any reflection error leaves the current
        /// description as it is; the switch is cosmetic only.
        /// </summary>
        private static void ForceDescription(ConfigEntryBase? entry, string text)
        {
            if (entry == null)
            {
                return;
            }

            try
            {
                // Reads the private field behind ConfigEntryBase.Description by name, because the
                // property itself cannot be assigned.
                var descField = typeof(ConfigEntryBase).GetField("<Description>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
                if (descField == null)
                {
                    return;
                }

                object? desc = descField.GetValue(entry);
                if (desc == null)
                {
                    return;
                }

                // The same field name is looked up on the description object's own type to reach
                // its text.
                var textField = desc.GetType().GetField("<Description>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
                if (textField == null)
                {
                    return;
                }

                textField.SetValue(desc, text);
                // The description object is written back to the entry once its text has been
                // replaced.
                descField.SetValue(entry, desc);
            }
            catch
            {
                // Cosmetic only. A missing field just leaves the original language until restart.
            }
        }

        /// <summary>
        /// Chinese and English force the result; Auto, and any other value, asks
        /// ConfigLabels.GameIsChinese.
        /// </summary>
        private static bool ResolveChinese(UiLanguage mode)
        {
            return mode switch
            {
                UiLanguage.Chinese => true,
                UiLanguage.English => false,
                _ => ConfigLabels.GameIsChinese()
            };
        }
    }

    // ----- Postfix on LateUpdate: moves the camera to the watched teammate's eyes in first-person -----
    [HarmonyPatch(typeof(SpectateCamera), "LateUpdate")]
    internal static class SpectateLateUpdatePatch
    {
        /// <summary>
        /// Resolved once, lazily, by ResolveFields; _fiPlayer doubles as the "already resolved"
        /// marker, and the chat and menu fields may stay null on their own, which only skips their
        /// check in InputIsFree.
        /// </summary>
        private static FieldInfo? _fiPlayer;
        private static FieldInfo? _fiChatActive;
        private static FieldInfo? _fiCurrentMenuPage;

        /// <summary>
        /// The avatar whose renderers are hidden now; ApplyHide restores everything before it moves
        /// on to a different avatar.
        /// </summary>
        private static PlayerAvatar? _hiddenTarget;
        private static GameObject? _savedMeshParent;
        private static bool _savedMeshParentActive;
        /// <summary>
        /// Each renderer's enabled state from the moment it was first collected; RestoreHidden
        /// writes these back and clears the map.
        /// </summary>
        private static readonly Dictionary<Renderer, bool> SavedEnabled = new Dictionary<Renderer, bool>();
        /// <summary>
        /// Collected once per hidden avatar and nulled by RestoreHidden, so the next target gathers
        /// its own set.
        /// </summary>
        private static Renderer[]? _cachedRenderers;
        /// <summary>
        /// Makes the eye diagnostic log once per switch into first person instead of once per
        /// frame.
        /// </summary>
        private static bool _eyeLogged;

        // Camera-side smoothing state. Reset whenever smoothing is turned off or first-person is switched on.
        private static Vector3 _smoothPosition;
        /// <summary>
        /// With _smoothPosition, this is the eased pose from the previous frame; _smoothReady false
        /// forces the next frame to snap to the eye.
        /// </summary>
        private static Quaternion _smoothRotation = Quaternion.identity;
        private static bool _smoothReady;
        /// <summary>
        /// The eye transform the easing last followed; a different transform makes ApplyCamera snap
        /// rather than glide across.
        /// </summary>
        private static Transform? _smoothTarget;

        private static void ResolveFields()
        {
            if (_fiPlayer != null)
            {
                return;
            }

            _fiPlayer = AccessTools.Field(typeof(SpectateCamera), "player");
            _fiChatActive = AccessTools.Field(typeof(ChatManager), "chatActive");
            _fiCurrentMenuPage = AccessTools.Field(typeof(MenuManager), "currentMenuPage");

            if (_fiPlayer == null)
            {
                GhostCamPlugin.Log.LogError("[GhostCam] 找不到 SpectateCamera.player 字段，第一人称不可用。");
            }
        }

        // Public reads keep fragile reflection out of the other patch classes.
        internal static PlayerAvatar? GetWatchedPlayer(SpectateCamera sc)
        {
            // Returns null when the player field is missing, the camera is null, or the field does
            // not hold a PlayerAvatar.
            ResolveFields();
            if (_fiPlayer == null || sc == null)
            {
                return null;
            }
            return _fiPlayer.GetValue(sc) as PlayerAvatar;
        }

        // Chat/menu own keyboard input; never hijack Space while they are open.
        private static bool InputIsFree()
        {
            try
            {
                // Any open chat or any non-null current menu page counts as input owned by the
                // game, so the toggle key is not read.
                if (_fiChatActive != null && ChatManager.instance != null && (bool)_fiChatActive.GetValue(ChatManager.instance))
                {
                    return false;
                }
                if (_fiCurrentMenuPage != null && MenuManager.instance != null && _fiCurrentMenuPage.GetValue(MenuManager.instance) != null)
                {
                    return false;
                }
            }
            catch
            {
                // Fail safe: if chat/menu state cannot be read, leave the keyboard alone.
            }
            return true;
        }

        /// <summary>
        /// As a postfix it runs after the game's own LateUpdate, so the first-person pose written
        /// here replaces the game's camera placement for that frame.
        /// </summary>
        private static void Postfix(SpectateCamera __instance)
        {
            if (__instance == null)
            {
                return;
            }

            ResolveFields();

            // New observer instance => spectating ended without StopSpectate; drop stale state.
            if (GhostCamPlugin.LastInstance != __instance)
            {
                // A camera other than the stored one means a new spectate session, so first person
                // starts off again.
                GhostCamPlugin.LastInstance = __instance;
                GhostCamPlugin.FirstPerson = false;
                RestoreHidden();
            }

            // First person is applied only in the Head state; any other state clears the flag and
            // undoes the hiding.
            if (!__instance.CheckState(SpectateCamera.State.Head))
            {
                if (GhostCamPlugin.FirstPerson)
                {
                    GhostCamPlugin.FirstPerson = false;
                }
                RestoreHidden();
                return;
            }

            // The key is read only when the plugin is enabled and no chat or menu is open; IsDown
            // is true just on the frame the shortcut is pressed.
            if (GhostCamPlugin.Enabled.Value && InputIsFree())
            {
                if (GhostCamPlugin.ToggleKey.Value.IsDown())
                {
                    GhostCamPlugin.FirstPerson = !GhostCamPlugin.FirstPerson;
                    GhostCamPlugin.Log.LogInfo("[GhostCam] 已切换到" + (GhostCamPlugin.FirstPerson ? "第一人称" : "第三人称"));
                    if (!GhostCamPlugin.FirstPerson)
                    {
                        RestoreHidden();
                    }
                    else
                    {
                        // Clearing both makes the first frame in first person log the eye again
                        // and snap the camera straight onto it instead of easing from an old pose.
                        _eyeLogged = false;
                        _smoothReady = false;
                    }
                }
            }

            // Every early exit restores the hidden model; RestoreHidden does nothing when nothing
            // is saved, so calling it each frame costs little.
            if (!GhostCamPlugin.FirstPerson)
            {
                RestoreHidden();
                return;
            }

            // Read through reflection each frame, so a change of watched teammate is picked up at
            // once and ApplyHide swaps the hidden avatar.
            PlayerAvatar? target = GetWatchedPlayer(__instance);
            if (target == null)
            {
                RestoreHidden();
                return;
            }

            // With no usable eye transform this frame, the model is shown again and the game's own
            // camera placement stands.
            Transform? eye = ResolveEye(target);
            if (eye == null)
            {
                RestoreHidden();
                return;
            }

            // The camera is placed before hiding, and the hiding then runs every frame to keep the
            // renderers off.
            ApplyCamera(__instance, eye);
            ApplyHide(target);

            if (!_eyeLogged)
            {
                _eyeLogged = true;
                // Logs the chosen eye, its height above the avatar root and how many renderers are
                // being hidden.
                GhostCamPlugin.Log.LogInfo(
                    $"[GhostCam] 第一人称视点 = {eye.name}，离人物根节点高度差 {(eye.position.y - target.transform.position.y):F2}m，" +
                    $"隐藏 Renderer {(_cachedRenderers != null ? _cachedRenderers.Length : 0)} 个");
            }
        }

        // Pick the best head/eye transform. Every candidate is validated; an unusable one falls
        // through to the next:
        //   1. playerVisionTarget.VisionTransform
        //   2. playerAvatar.localCamera
        //   3. spectatePoint
        private static Transform? ResolveEye(PlayerAvatar target)
        {
            if (target.PlayerVisionTarget != null && target.PlayerVisionTarget.VisionTransform != null)
            {
                Transform vision = target.PlayerVisionTarget.VisionTransform;
                // An eye transform can exist and still sit at the origin or hold non-finite values
                // before it is tracked, so each candidate's position is checked.
                if (IsUsable(vision.position))
                {
                    return vision;
                }
            }

            if (target.localCamera != null)
            {
                Transform head = target.localCamera.transform;
                if (IsUsable(head.position))
                {
                    return head;
                }
            }

            if (target.spectatePoint != null && IsUsable(target.spectatePoint.position))
            {
                return target.spectatePoint;
            }

            return null;
        }

        // NaN, infinities, and the (0,0,0) spawn placeholder all mean "not a real tracked point yet".
        private static bool IsUsable(Vector3 position)
        {
            // Example: (0, 0.005, 0) has sqrMagnitude 0.000025, below 0.0001, so it is rejected;
            // anything within 1 cm of the world origin counts as a placeholder.
            if (!float.IsFinite(position.x) || !float.IsFinite(position.y) || !float.IsFinite(position.z))
            {
                return false;
            }
            return position.sqrMagnitude > 0.0001f;
        }

        private static void ApplyCamera(SpectateCamera sc, Transform eye)
        {
            // Without a GameDirector or main camera only the spectate camera's own transform is
            // moved below.
            Camera? cam = GameDirector.instance != null ? GameDirector.instance.MainCamera : null;

            // Forward offset in the eye's own space: normally 0, so we sit exactly where the
            // watched teammate's vision transform is. Kept as a knob for fine tuning.
            float forward = GhostCamPlugin.EyeForwardOffset.Value;

            // eye.rotation * (0,0,f) is f times the eye's forward vector; with f = 0.05 the camera
            // sits 5 cm in front of the eye along its view.
            Vector3 targetPosition = eye.position + (eye.rotation * new Vector3(0f, 0f, forward));
            Quaternion targetRotation = eye.rotation;

            // Remote teammates are not interpolated by the game, so their head moves in discrete
            // jumps and a first-person camera welded to it shakes. Ease the camera toward the eye
            // exponentially to smooth those steps:
            //   alpha = 1 - exp(-k * dt)   frame-rate independent.
            // A new eye or a jump of more than 5 m snaps instead of easing.
            float smoothing = GhostCamPlugin.FollowSmoothing.Value;
            if (smoothing > 0.0f)
            {
                // Snaps when no history exists, when the followed eye changed, or when the eased
                // position is over 5 m behind, such as after a teleport.
                if (!_smoothReady || _smoothTarget != eye || Vector3.Distance(_smoothPosition, targetPosition) > 5.0f)
                {
                    _smoothPosition = targetPosition;
                    _smoothRotation = targetRotation;
                    _smoothReady = true;
                    _smoothTarget = eye;
                }
                else
                {
                    // With k = 20 and dt = 1/60, alpha is about 0.283, leaving 0.717 of the gap;
                    // two such frames leave 0.513, the same as one 1/30 frame with alpha 0.487, so
                    // the speed does not depend on frame rate.
                    float alpha = 1.0f - Mathf.Exp(-smoothing * Time.deltaTime);
                    _smoothPosition = Vector3.Lerp(_smoothPosition, targetPosition, alpha);
                    _smoothRotation = Quaternion.Slerp(_smoothRotation, targetRotation, alpha);
                }
                targetPosition = _smoothPosition;
                targetRotation = _smoothRotation;
            }
            else
            {
                // Smoothing off: drop history so it does not start from a stale point when re-enabled.
                _smoothReady = false;
                // Clearing the target too means that turning smoothing back on starts with a snap.
                _smoothTarget = null;
            }

            if (CameraAim.Instance != null)
            {
                CameraAim.Instance.transform.localPosition = Vector3.zero;
                CameraAim.Instance.transform.localRotation = Quaternion.identity;
            }
            if (CameraPosition.instance != null)
            {
                CameraPosition.instance.transform.localPosition = Vector3.zero;
                CameraPosition.instance.transform.localRotation = Quaternion.identity;
            }

            // Both the spectate camera transform and the main camera get the same eased pose, so
            // they agree for this frame.
            sc.transform.position = targetPosition;
            sc.transform.rotation = targetRotation;

            if (cam != null)
            {
                cam.transform.position = targetPosition;
                cam.transform.rotation = targetRotation;
                // A 1 cm near plane keeps surfaces right in front of the eye from being cut away;
                // the fog start is pulled in to the same distance.
                cam.nearClipPlane = 0.01f;
                RenderSettings.fogStartDistance = 0.01f;
            }

            SemiFunc.PlayerCameraVisibilityRefresh();
        }

        /// <summary>
        /// When hiding is turned off mid-session, anything hidden earlier is shown again at once.
        /// </summary>
        private static void ApplyHide(PlayerAvatar target)
        {
            if (!GhostCamPlugin.HideWatchedModel.Value)
            {
                RestoreHidden();
                return;
            }

            // Changing the watched teammate first restores the old one, so two avatars are never
            // hidden at the same time.
            if (_hiddenTarget != target)
            {
                RestoreHidden();
                _hiddenTarget = target;
            }

            // Hide the visual mesh parent, remembering it so it can be restored.
            PlayerAvatarVisuals? visuals = target.playerAvatarVisuals;
            if (visuals != null && visuals.meshParent != null && visuals.meshParent.activeSelf)
            {
                // Saved only once per hide session; the activeSelf check above means the saved
                // state is always active, which is what RestoreHidden puts back.
                if (_savedMeshParent == null)
                {
                    _savedMeshParent = visuals.meshParent;
                    _savedMeshParentActive = true;
                }
                visuals.meshParent.SetActive(false);
            }

            // Then disable every other renderer collected for this avatar.
            if (_cachedRenderers == null)
            {
                // Collected after meshParent has been switched off, which is why AppendRenderers
                // includes inactive children.
                _cachedRenderers = CollectHideableRenderers(target);
            }

            foreach (Renderer r in _cachedRenderers)
            {
                if (r == null)
                {
                    continue;
                }
                // Only act on renderers that are still enabled.
                if (r.enabled)
                {
                    // Runs every frame, so a renderer switched back on since the last frame is
                    // turned off again.
                    r.enabled = false;
                }
            }
        }

        // Renderers under the avatar, plus the anim bot root when it lives outside the avatar
        // hierarchy. Line renderers and the flashlight meshes are left visible.
        private static Renderer[] CollectHideableRenderers(PlayerAvatar target)
        {
            var keep = new List<Renderer>(64);
            AppendRenderers(target.gameObject, target, keep);

            // The anim bot root is scanned only when it sits outside the avatar's hierarchy;
            // otherwise the first pass has already covered it.
            if (target.playerAvatarVisuals != null && target.playerAvatarVisuals.animBotRoot != null
                && !target.playerAvatarVisuals.animBotRoot.transform.IsChildOf(target.transform))
            {
                AppendRenderers(target.playerAvatarVisuals.animBotRoot, target, keep);
            }

            return keep.ToArray();
        }

        private static void AppendRenderers(GameObject root, PlayerAvatar target, List<Renderer> keep)
        {
            // includeInactive is true so renderers under objects already switched off, such as the
            // hidden meshParent, are still recorded and later restored.
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            FlashlightController? flashlight = target.flashlightController;

            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                // keep.Contains drops duplicates when both roots share renderers; line renderers
                // are never hidden.
                if (r == null || keep.Contains(r) || r is LineRenderer)
                {
                    continue;
                }
                // Keep the flashlight visible.
                if (flashlight != null && (r == flashlight.mesh || r == flashlight.meshShadows))
                {
                    continue;
                }

                // Only remember the first state we found, so a renderer seen again keeps its
                // original value rather than being recorded as "disabled".
                if (!SavedEnabled.ContainsKey(r))
                {
                    // A renderer already disabled by this plugin would otherwise be saved as
                    // disabled and never shown again.
                    SavedEnabled[r] = r.enabled;
                }

                keep.Add(r);
            }
        }

        /// <summary>
        /// The single undo point for hiding: it restores the mesh parent and renderers, then clears
        /// every piece of hide state, so a second call does nothing.
        /// </summary>
        internal static void RestoreHidden()
        {
            if (_savedMeshParent != null)
            {
                _savedMeshParent.SetActive(_savedMeshParentActive);
                _savedMeshParent = null;
                _savedMeshParentActive = false;
            }

            if (SavedEnabled.Count > 0)
            {
                foreach (KeyValuePair<Renderer, bool> kv in SavedEnabled)
                {
                    // Unity's null check also catches renderers destroyed since they were saved;
                    // those are skipped and dropped with the map.
                    if (kv.Key != null)
                    {
                        kv.Key.enabled = kv.Value;
                    }
                }
                SavedEnabled.Clear();
            }

            _hiddenTarget = null;
            _cachedRenderers = null;
        }
    }

    [HarmonyPatch]
    internal static class StopSpectatePatch
    {
        [HarmonyTargetMethods]
        private static IEnumerable<MethodBase> Targets()
        {
            // StopSpectate is always yielded, while StopSpectateAll is patched only when the
            // method is found.
            yield return AccessTools.Method(typeof(SpectateCamera), "StopSpectate");
            MethodInfo? stopAll = AccessTools.Method(typeof(CameraAim), "StopSpectateAll");
            if (stopAll != null)
            {
                yield return stopAll;
            }
        }

        /// <summary>
        /// Runs after either stop method, so the next spectate session starts in third person with
        /// the model visible.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix()
        {
            if (GhostCamPlugin.FirstPerson)
            {
                GhostCamPlugin.Log.LogInfo("[GhostCam] 停止观战，已回到第三人称状态。");
            }
            GhostCamPlugin.FirstPerson = false;
            SpectateLateUpdatePatch.RestoreHidden();
        }
    }

    /// <summary>
    /// Prefix and Postfix bracket one StateStart call: the prefix takes the switch bindings out and
    /// stores them in the static fields, and the postfix puts them back.
    /// </summary>
    [HarmonyPatch(typeof(SpectateCamera), "StateStart")]
    internal static class PlayerSwitchPatch
    {
        /// <summary>
        /// The key each binding had when removed; the Present flags tell the postfix whether there
        /// is anything to put back.
        /// </summary>
        private static int? _switchPreviousPlayerCode;
        private static int? _switchNextPlayerCode;
        private static bool _switchPreviousPlayerPresent;
        private static bool _switchNextPlayerPresent;

        /// <summary>
        /// Resolved when the class is first used; a missing field makes GetInputDictionary return
        /// null, so nothing is removed or restored.
        /// </summary>
        private static readonly FieldInfo? FiSpectateModeCode = AccessTools.Field(typeof(InputManager), "spectateModeCode");
        private static readonly FieldInfo? FiSpectatePreviousCode = AccessTools.Field(typeof(InputManager), "spectatePreviousPlayerCode");
        private static readonly FieldInfo? FiSpectateNextCode = AccessTools.Field(typeof(InputManager), "spectateNextPlayerCode");

        [HarmonyPrefix]
        private static void Prefix()
        {
            // With the plugin or suppression off nothing is removed, and the postfix finds both
            // Present flags false.
            if (!GhostCamPlugin.Enabled.Value || !GhostCamPlugin.SuppressSwitchOnToggle.Value)
            {
                return;
            }

            try
            {
                InputManager? im = InputManager.instance;
                if (im == null)
                {
                    return;
                }

                // Only suppress while the toggle is our default Space; a custom key keeps vanilla switching.
                KeyboardShortcut toggle = GhostCamPlugin.ToggleKey.Value;
                // Only a bare Space counts; Space with any modifier leaves vanilla switching
                // alone.
                bool spaceToggle = toggle.MainKey == KeyCode.Space &&
                    (toggle.Modifiers == null || !toggle.Modifiers.Any());
                if (!spaceToggle)
                {
                    return;
                }

                // Returns the key of the "spectateMode" entry in the spectateModeCode table; when
                // none is found nothing is removed.
                int? spaceCode = GetRawSpaceCode();
                if (spaceCode == null)
                {
                    return;
                }

                // Both tables are handled alike; each Present flag records whether that table
                // actually lost an entry.
                _switchPreviousPlayerPresent = RemoveInputValue(GetInputDictionary(FiSpectatePreviousCode), "spectatePreviousPlayerCode", spaceCode.Value, out _switchPreviousPlayerCode);
                _switchNextPlayerPresent = RemoveInputValue(GetInputDictionary(FiSpectateNextCode), "spectateNextPlayerCode", spaceCode.Value, out _switchNextPlayerCode);
            }
            catch (Exception exc)
            {
                GhostCamPlugin.Log.LogWarning("[GhostCam] 压制相机切人失败：" + exc.Message);
            }
        }

        [HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                if (_switchPreviousPlayerPresent)
                {
                    TryRestoreInputValue(GetInputDictionary(FiSpectatePreviousCode), "spectatePreviousPlayerCode", _switchPreviousPlayerCode);
                }

                if (_switchNextPlayerPresent)
                {
                    TryRestoreInputValue(GetInputDictionary(FiSpectateNextCode), "spectateNextPlayerCode", _switchNextPlayerCode);
                }
            }
            catch (Exception exc)
            {
                GhostCamPlugin.Log.LogWarning("[GhostCam] 恢复相机切人录入失败：" + exc.Message);
            }
            finally
            {
                // Cleared in finally so a code removed during one StateStart call can never be
                // restored by a later one.
                _switchPreviousPlayerCode = null;
                _switchNextPlayerCode = null;
                _switchPreviousPlayerPresent = false;
                _switchNextPlayerPresent = false;
            }
        }

        private static int? GetRawSpaceCode()
        {
            try
            {
                if (FiSpectateModeCode == null)
                {
                    return null;
                }
                // The tables are static fields, read with a null instance, that map an int code to
                // an action name.
                var dict = FiSpectateModeCode.GetValue(null) as Dictionary<int, string>;
                if (dict == null)
                {
                    return null;
                }
                foreach (KeyValuePair<int, string> kv in dict)
                {
                    if (kv.Value == "spectateMode")
                    {
                        return kv.Key;
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        private static Dictionary<int, string>? GetInputDictionary(FieldInfo? field)
        {
            return field?.GetValue(null) as Dictionary<int, string>;
        }

        /// <summary>
        /// Removes the first entry whose value equals actionName, whatever its key, and reports
        /// that key. Example: {32: "spectateNextPlayerCode"} gives previousCode 32 and returns
        /// true.
        /// </summary>
        private static bool RemoveInputValue(Dictionary<int, string>? dict, string actionName, int value, out int? previousCode)
        {
            previousCode = null;

            try
            {
                if (dict == null)
                {
                    return false;
                }

                foreach (KeyValuePair<int, string> kv in dict)
                {
                    if (kv.Value == actionName)
                    {
                        previousCode = kv.Key;
                        dict.Remove(kv.Key);
                        // Returning straight after Remove keeps the loop from touching the
                        // enumerator of a dictionary it has just changed.
                        return true;
                    }
                }

                if (dict.TryGetValue(value, out string? action) && action == actionName)
                {
                    previousCode = value;
                    dict.Remove(value);
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Does nothing without a table or a saved code. Example: 32 was removed, but if some entry
        /// now uses key 32 or the action is bound again under another key, that binding is left as
        /// it is.
        /// </summary>
        private static void TryRestoreInputValue(Dictionary<int, string>? dict, string actionName, int? previousCode)
        {
            if (dict == null || !previousCode.HasValue)
            {
                return;
            }

            // A binding may have been added under the saved code meanwhile; never clobber it.
            if (dict.ContainsKey(previousCode.Value))
            {
                return;
            }

            // Keep an existing binding for the same action as it is.
            foreach (KeyValuePair<int, string> kv in dict)
            {
                if (kv.Value == actionName)
                {
                    return;
                }
            }
            // Puts the binding back under the key it had before the prefix removed it.
            dict[previousCode.Value] = actionName;
        }
    }
}
