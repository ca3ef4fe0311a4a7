/*
 * Checks GhostCam end to end on the example host's scene. Host builds that scene once, with the
 * console captured so the plug-in's load log can be checked, and every test drives it through
 * Scene.Frame and then reads the camera, the model's renderers, the config entries and the labels.
 * The scene, the plug-in's settings and the game's managers are static and shared. For that reason
 * the assembly turns off parallel runs, and each test's Dispose resets the settings, chat, menu
 * and Alice's offsets, then starts a fresh spectate with one empty frame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using GhostCam;
using GhostCamExample;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GhostCam.Tests
{
    // The example host's scene, with the plug-in loaded once for the whole run.
    internal static class Host
    {
        internal static readonly string LoadLog;
        internal static readonly Scene Scene;

        static Host()
        {
            Scene? scene = null;
            LoadLog = Logged(() => scene = new Scene(null));
            Scene = scene!;
        }

        /// <summary>
        /// Console.Out is process-wide, so this swap relies on tests never running in parallel; the
        /// finally restores the old writer even when the action throws.
        /// </summary>
        internal static string Logged(Action action)
        {
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return log.ToString();
        }
    }

    public sealed class GhostCamTests : IDisposable
    {
        private static Scene S => Host.Scene;
        private static PlayerAvatar Alice => S.Teammates[0];
        private static PlayerAvatar Bob => S.Teammates[1];
        private static Vector3 Cam => S.MainCamera.transform.position;
        /// <summary>
        /// The spot the tests expect for the game's own camera, 2 m up and 3 m back along world z:
        /// (2, 2, 2) for Alice at (2, 0, 5).
        /// </summary>
        private static Vector3 ThirdPerson(PlayerAvatar p) => p.transform.position + new Vector3(0f, 2f, -3f);
        private static Transform Eye(PlayerAvatar p) => p.PlayerVisionTarget!.VisionTransform!;
        /// <summary>
        /// Each of these roots holds one renderer in the scene, so [0] is that renderer.
        /// </summary>
        private static Renderer Body(PlayerAvatar p) => p.playerAvatarVisuals!.meshParent!.GetComponentsInChildren<Renderer>(true)[0];
        private static Renderer Bot(PlayerAvatar p) => p.playerAvatarVisuals!.animBotRoot!.GetComponentsInChildren<Renderer>(true)[0];

        private static void Near(Vector3 expected, Vector3 actual) =>
            Assert.True(Vector3.Distance(expected, actual) < 1e-3f, $"expected {expected}, got {actual}");

        // The plug-in is loaded before the first test reads its settings.
        public GhostCamTests() => _ = Host.Scene;

        // Settings back to their defaults, Alice's eyes back in place, and a new spectate.
        public void Dispose()
        {
            GhostCamPlugin.Language.Value = GhostCamPlugin.UiLanguage.Auto;
            GhostCamPlugin.Enabled.Value = true;
            GhostCamPlugin.ToggleKey.Value = new KeyboardShortcut(KeyCode.Space);
            GhostCamPlugin.HideWatchedModel.Value = true;
            GhostCamPlugin.EyeForwardOffset.Value = 0f;
            GhostCamPlugin.FollowSmoothing.Value = 20f;
            GhostCamPlugin.SuppressSwitchOnToggle.Value = true;
            ChatManager.instance!.chatActive = false;
            MenuManager.instance!.currentMenuPage = null;
            // These are the offsets Scene.Teammate gave, which several tests move.
            Eye(Alice).localPosition = new Vector3(0f, 1.6f, 0f);
            Eye(Alice).localRotation = Quaternion.identity;
            Alice.localCamera!.transform.localPosition = new Vector3(0f, 1.5f, 0f);
            Alice.spectatePoint!.localPosition = new Vector3(0f, 1.8f, -0.5f);
            S.Stop();
            // The empty frame lets the new spectate camera run StateStart and LateUpdate once
            // before the next test presses anything.
            S.Frame();
        }

        [Fact]
        public void LoadingBindsTheSettingsAndInstallsThePatches()
        {
            Assert.Contains("[GhostCam] 补丁成功：切换键=Space，启用=True", Host.LoadLog);
            Assert.Contains("[GhostCam] config labels: 1 text setter(s) patched.", Host.LoadLog);
            Assert.DoesNotContain("补丁失败", Host.LoadLog);
            // Entries are expected in binding order, with the shortcut compared through its text
            // "Space".
            Assert.Equal(
                new object[] { GhostCamPlugin.UiLanguage.Auto, true, "Space", true, 0f, 20f, true },
                S.Plugin.Config.Keys.Select(k => S.Plugin.Config[k].BoxedValue is KeyboardShortcut key ? key.ToString() : S.Plugin.Config[k].BoxedValue));
            Assert.Equal(
                new[] { "Language", "Enabled", "ToggleKey", "HideWatchedModel", "EyeForwardOffset", "FollowSmoothing", "SuppressSwitchOnToggle" },
                S.Plugin.Config.Keys.Select(k => k.Key));
            var patched = new MethodBase[]
            {
                AccessTools.Method(typeof(SpectateCamera), "LateUpdate"),
                AccessTools.Method(typeof(SpectateCamera), "StopSpectate"),
                AccessTools.Method(typeof(SpectateCamera), "StateStart"),
                AccessTools.PropertySetter(typeof(Text), "text"),
            };
            // GetPatchInfo gives the patches on each method; the plug-in's GUID must be among
            // their owners for all four methods.
            Assert.All(patched, m => Assert.Contains(GhostCamPlugin.PluginGuid, Harmony.GetPatchInfo(m)!.Owners));
        }

        [Fact]
        public void SpaceTogglesBetweenTheTeammatesEyeAndTheGamesCamera()
        {
            // These offsets are moved off their defaults first, so the asserts below can show the
            // toggle resetting them.
            CameraAim.Instance!.transform.localPosition = new Vector3(1f, 1f, 1f);
            CameraPosition.instance!.transform.localRotation = Quaternion.Euler(0f, 30f, 0f);
            S.Frame(KeyCode.Space);
            Assert.True(GhostCamPlugin.FirstPerson);
            // The toggle frame itself puts the camera exactly on the eye, with no easing from the
            // third-person spot.
            Near(Eye(Alice).position, Cam);
            Near(Eye(Alice).position, S.Spectate.transform.position);
            Assert.Equal(0.01f, S.MainCamera.nearClipPlane);
            Assert.Equal(0.01f, RenderSettings.fogStartDistance);
            Near(Vector3.zero, CameraAim.Instance.transform.localPosition);
            Assert.Equal(Quaternion.identity, CameraPosition.instance.transform.localRotation);

            S.Frame(KeyCode.Space);
            Assert.False(GhostCamPlugin.FirstPerson);
            Near(ThirdPerson(Alice), Cam);
        }

        [Fact]
        public void ToggleIsIgnoredWhileDisabledChatActiveOrMenuOpen()
        {
            // Each blocker is on only during its Space frame and is lifted before the assert, so a
            // later pair sees none of it.
            var blockers = new (Action Block, Action Unblock)[]
            {
                (() => GhostCamPlugin.Enabled.Value = false, () => GhostCamPlugin.Enabled.Value = true),
                (() => ChatManager.instance!.chatActive = true, () => ChatManager.instance!.chatActive = false),
                (() => MenuManager.instance!.currentMenuPage = new GameObject("Page").AddComponent<MenuPage>(), () => MenuManager.instance!.currentMenuPage = null),
            };
            foreach (var (block, unblock) in blockers)
            {
                block();
                S.Frame(KeyCode.Space);
                unblock();
                Assert.False(GhostCamPlugin.FirstPerson);
            }
        }

        [Fact]
        public void UnusableEyesFallToLocalCameraThenSpectatePointThenTheGamesCamera()
        {
            S.Frame(KeyCode.Space);
            // An eye at the origin is expected to count as unusable, so the camera goes to the
            // local camera at (2, 1.5, 5).
            Eye(Alice).position = Vector3.zero;
            S.Frame();
            Near(Alice.localCamera!.transform.position, Cam);

            // Non-finite coordinates rule out both the eye and the local camera, leaving the
            // spectate point at (2, 1.8, 4.5).
            Eye(Alice).position = new Vector3(float.NaN, 1f, 1f);
            Alice.localCamera.transform.position = new Vector3(1f, float.PositiveInfinity, 1f);
            S.Frame();
            Near(Alice.spectatePoint!.position, Cam);

            // A spectate point 5 mm from the origin is also rejected, which leaves the game's
            // camera and a shown model.
            Alice.spectatePoint.position = new Vector3(0.005f, 0f, 0f);
            S.Frame();
            Near(ThirdPerson(Alice), Cam);
            Assert.StartsWith("shown (5/5", Scene.ModelState(Alice));
        }

        [Fact]
        public void EyeForwardOffsetRunsAlongTheEyesFacingUpToHalfAMetre()
        {
            GhostCamPlugin.FollowSmoothing.Value = 0f;
            GhostCamPlugin.EyeForwardOffset.Value = 0.2f;
            // A yaw of 90 faces +x, so with smoothing off the 0.2 m offset adds exactly (0.2, 0,
            // 0).
            Eye(Alice).rotation = Quaternion.Euler(0f, 90f, 0f);
            S.Frame(KeyCode.Space);
            Near(Eye(Alice).position + new Vector3(0.2f, 0f, 0f), Cam);

            // An offset of 0.9 is expected to be cut to 0.5.
            GhostCamPlugin.EyeForwardOffset.Value = 0.9f;
            S.Frame();
            Near(Eye(Alice).position + new Vector3(0.5f, 0f, 0f), Cam);
        }

        [Fact]
        public void FollowSmoothingEasesSnapsOnLongJumpsAndZeroFollowsHard()
        {
            S.Frame(KeyCode.Space);
            Vector3 start = Eye(Alice).position;
            Eye(Alice).position = start + new Vector3(0f, 0f, 1f);
            S.Frame();
            // One 1/60 s frame at smoothing 20 covers 1 − e^(−20/60) ≈ 0.283 of a 1 m gap, so the
            // camera ends up about 0.283 m along.
            Near(start + new Vector3(0f, 0f, 1f - MathF.Exp(-20f / 60f)), Cam);

            // The gap is now about 6.7 m, which is expected to snap the camera straight to the
            // eye.
            Eye(Alice).position = start + new Vector3(0f, 0f, 7f);
            S.Frame();
            Near(Eye(Alice).position, Cam);

            // At zero smoothing, even a 1 m move is followed exactly.
            GhostCamPlugin.FollowSmoothing.Value = 0f;
            Eye(Alice).position = start + new Vector3(0f, 0f, 8f);
            S.Frame();
            Near(Eye(Alice).position, Cam);
        }

        [Fact]
        public void FirstPersonHidesTheModelButKeepsLineAndFlashlight()
        {
            S.Frame(KeyCode.Space);
            Assert.False(Alice.playerAvatarVisuals!.meshParent!.activeSelf);
            Assert.False(Body(Alice).enabled);
            Assert.False(Bot(Alice).enabled);
            Assert.True(Alice.gameObject.GetComponentsInChildren<LineRenderer>(true).Single().enabled);
            Assert.True(Alice.flashlightController!.mesh!.enabled && Alice.flashlightController.meshShadows!.enabled);

            S.Frame(KeyCode.Space);
            Assert.Equal("shown (5/5 renderers on)", Scene.ModelState(Alice));
        }

        [Fact]
        public void HidingRestoresWhatItChangedWhenTurnedOffOrOnSwitchingTeammate()
        {
            // The AnimBot renderer is off before first person, so "4/5" afterwards shows it was
            // left off rather than switched on; the finally re-enables it for the shared scene.
            Bot(Alice).enabled = false;
            try
            {
                S.Frame(KeyCode.Space);
                GhostCamPlugin.HideWatchedModel.Value = false;
                S.Frame();
                Assert.Equal("shown (4/5 renderers on)", Scene.ModelState(Alice));

                GhostCamPlugin.HideWatchedModel.Value = true;
                // With F as the toggle, the empty frame lets hiding take effect on Alice again,
                // and the Space frame then only triggers the game's switch to Bob, which must hand
                // Alice back as she was.
                GhostCamPlugin.ToggleKey.Value = new KeyboardShortcut(KeyCode.F);
                S.Frame();
                S.Frame(KeyCode.Space);
                Assert.Same(Bob, S.Watched);
                Assert.Equal("shown (4/5 renderers on)", Scene.ModelState(Alice));
                Assert.StartsWith("hidden", Scene.ModelState(Bob));
            }
            finally
            {
                Bot(Alice).enabled = true;
            }
        }

        [Fact]
        public void BareSpaceToggleSuppressesTheGamesTeammateSwitch()
        {
            Dictionary<int, string>[] tables = { InputManager.spectateModeCode, InputManager.spectatePreviousPlayerCode, InputManager.spectateNextPlayerCode };
            // Snapshots of the game's key tables, used to show that suppressing the switch leaves
            // them as they were.
            var before = tables.Select(t => t.ToList()).ToArray();
            S.Frame(KeyCode.Space);
            Assert.True(GhostCamPlugin.FirstPerson);
            Assert.Same(Alice, S.Watched);
            Assert.Equal(before, tables.Select(t => t.ToList()).ToArray());

            GhostCamPlugin.SuppressSwitchOnToggle.Value = false;
            // With suppression off, the same Space press both leaves first person and lets the
            // game move on to Bob.
            S.Frame(KeyCode.Space);
            Assert.False(GhostCamPlugin.FirstPerson);
            Assert.Same(Bob, S.Watched);

            GhostCamPlugin.SuppressSwitchOnToggle.Value = true;
            GhostCamPlugin.ToggleKey.Value = new KeyboardShortcut(KeyCode.F);
            // Space is no longer the toggle, so only the game's switch runs, moving from Bob back
            // to Alice.
            S.Frame(KeyCode.Space);
            Assert.False(GhostCamPlugin.FirstPerson);
            Assert.Same(Alice, S.Watched);
        }

        [Fact]
        public void StopNewSpectateOrLeavingHeadReturnsToThirdPerson()
        {
            void FirstPerson()
            {
                S.Frame(KeyCode.Space);
                Assert.True(GhostCamPlugin.FirstPerson);
            }
            void ThirdPersonShown()
            {
                Assert.False(GhostCamPlugin.FirstPerson);
                Assert.Equal("shown (5/5 renderers on)", Scene.ModelState(Alice));
            }

            FirstPerson();
            S.Spectate.StopSpectate();
            ThirdPersonShown();

            // A new spectate starts without the old one being stopped; the empty frame is expected
            // to drop first person.
            S.Spectate = new GameObject("Spectate").AddComponent<SpectateCamera>();
            FirstPerson();
            S.Spectate = new GameObject("Spectate").AddComponent<SpectateCamera>();
            S.Frame();
            ThirdPersonShown();

            FirstPerson();
            // Changing the state to Normal is also expected to end first person.
            S.Spectate.UpdateState(SpectateCamera.State.Normal);
            S.Frame();
            ThirdPersonShown();
        }

        [Fact]
        public void LabelsShowThePluginsTextsInTheActiveLanguage()
        {
            var label = new GameObject("Label").AddComponent<Text>();
            GhostCamPlugin.Language.Value = GhostCamPlugin.UiLanguage.Chinese;
            string chinese = GhostCamPlugin.Enabled.Description.Description;
            // In Chinese, an entry key assigned as label text is expected to come out translated.
            // In English, a Chinese description maps back to the English one, and text GhostCam
            // does not own, such as "Spectate", passes through unchanged.
            label.text = "SuppressSwitchOnToggle";
            Assert.Equal("切换键不切人", label.text);

            GhostCamPlugin.Language.Value = GhostCamPlugin.UiLanguage.English;
            label.text = chinese;
            Assert.Equal(GhostCamPlugin.Enabled.Description.Description, label.text);
            label.text = "Spectate";
            Assert.Equal("Spectate", label.text);
        }

        [Fact]
        public void ChangingLanguageRewritesDescriptionsAndShownLabels()
        {
            GhostCamPlugin.Language.Value = GhostCamPlugin.UiLanguage.English;
            // Every entry except Language, which is bound first, with their English descriptions
            // kept for comparison.
            ConfigEntryBase[] entries = S.Plugin.Config.Keys.Skip(1).Select(k => S.Plugin.Config[k]).ToArray();
            string[] english = entries.Select(e => e.Description.Description).ToArray();
            // The labels are written while English is active, so the asserts below show the
            // language change rewriting labels already on screen.
            IReadOnlyList<Text> window = S.Labels();

            string log = Host.Logged(() => GhostCamPlugin.Language.Value = GhostCamPlugin.UiLanguage.Chinese);
            Assert.Contains("config language -> Chinese", log);
            Assert.Equal(new[] { "通用", "语言" }, window.Take(2).Select(t => t.text));
            Assert.Equal(GhostCamPlugin.Enabled.Description.Description, window[4].text);
            Assert.All(entries.Zip(english), pair => Assert.NotEqual(pair.Second, pair.First.Description.Description));
        }

        [Fact]
        public void AutoFollowsAZhGameLocaleElseTheOsLanguage()
        {
            // The UI culture and the game locale are process-wide and shared, so both are restored
            // in finally.
            CultureInfo culture = CultureInfo.CurrentUICulture;
            try
            {
                // Switching to English before each Auto makes the Auto assignment a real change;
                // the Value setter skips equal values and would raise no SettingChanged.
                GhostCamPlugin.Language.Value = GhostCamPlugin.UiLanguage.English;
                CultureInfo.CurrentUICulture = new CultureInfo("en-US");
                LocalizationManager.instance!.ActiveLocale = new Locale(new LocaleReference(new LocaleIdentifier("zh-Hant")));
                GhostCamPlugin.Language.Value = GhostCamPlugin.UiLanguage.Auto;
                Assert.True(GhostCamPlugin.Chinese);

                GhostCamPlugin.Language.Value = GhostCamPlugin.UiLanguage.English;
                // With no game locale, Auto falls back to the OS language, which
                // Application.systemLanguage here reads from this UI culture.
                CultureInfo.CurrentUICulture = new CultureInfo("zh-CN");
                LocalizationManager.instance.ActiveLocale = null;
                GhostCamPlugin.Language.Value = GhostCamPlugin.UiLanguage.Auto;
                Assert.True(GhostCamPlugin.Chinese);
            }
            finally
            {
                CultureInfo.CurrentUICulture = culture;
                LocalizationManager.instance!.ActiveLocale = null;
            }
        }
    }
}
