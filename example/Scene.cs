// The example host's scene: the game's managers, two teammates and a spectate camera, with
// GhostCam loaded on a GameObject as BepInEx does. The tests drive this same scene.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using GhostCam;
using UnityEngine;
using UnityEngine.UI;

namespace GhostCamExample
{
    /// <summary>
    /// Builds one fixed scene in its constructor and changes it afterwards only through Frame, Stop
    /// and the fields the host and tests write; Labels reuses its label objects from call to call.
    /// </summary>
    public sealed class Scene
    {
        public readonly PlayerAvatar[] Teammates;
        public readonly Camera MainCamera;
        public readonly GhostCamPlugin Plugin;
        /// <summary>
        /// Not readonly because Stop, the host and the tests replace it with a new SpectateCamera.
        /// </summary>
        public SpectateCamera Spectate;
        public int FrameCount;
        private readonly List<Text> _window = new List<Text>();

        public Scene(string? locale)
        {
            var director = new GameObject("GameDirector").AddComponent<GameDirector>();
            MainCamera = new GameObject("Main Camera").AddComponent<Camera>();
            director.MainCamera = MainCamera;
            new GameObject("CameraAim").AddComponent<CameraAim>();
            new GameObject("CameraPosition").AddComponent<CameraPosition>();
            new GameObject("ChatManager").AddComponent<ChatManager>();
            new GameObject("MenuManager").AddComponent<MenuManager>();
            new GameObject("InputManager").AddComponent<InputManager>();
            InputManager.spectateModeCode[(int)KeyCode.Space] = "spectateMode";
            InputManager.spectateNextPlayerCode[(int)KeyCode.Space] = "spectateNextPlayerCode";
            InputManager.spectatePreviousPlayerCode[(int)KeyCode.LeftArrow] = "spectatePreviousPlayerCode";
            var localization = new GameObject("LocalizationManager").AddComponent<LocalizationManager>();
            // With no locale, ActiveLocale stays null; otherwise a code such as "zh-Hant" becomes
            // the active locale.
            localization.ActiveLocale = locale == null ? null : new Locale(new LocaleReference(new LocaleIdentifier(locale)));

            Teammates = new[] { Teammate("Alice", new Vector3(2f, 0f, 5f)), Teammate("Bob", new Vector3(-4f, 0f, 8f)) };
            director.PlayerList.AddRange(Teammates);
            Spectate = new GameObject("Spectate").AddComponent<SpectateCamera>();
            // The plug-in comes last: AddComponent runs its Awake at once, so everything else in
            // the scene already exists by then.
            Plugin = new GameObject("BepInEx_Manager").AddComponent<GhostCamPlugin>();
        }

        private static PlayerAvatar Teammate(string name, Vector3 at)
        {
            var avatar = new GameObject(name).AddComponent<PlayerAvatar>();
            avatar.transform.position = at;
            Transform Child(string childName, Vector3 local)
            {
                var child = new GameObject(name + "." + childName).transform;
                // worldPositionStays is false, so the local position set next is measured from the
                // avatar's root: Alice's eye, 1.6 up, lands at (2, 1.6, 5).
                child.SetParent(avatar.transform, false);
                child.localPosition = local;
                return child;
            }

            avatar.PlayerVisionTarget = Child("Vision", Vector3.zero).gameObject.AddComponent<PlayerVisionTarget>();
            avatar.PlayerVisionTarget.VisionTransform = Child("Eye", new Vector3(0f, 1.6f, 0f));
            avatar.localCamera = Child("LocalCamera", new Vector3(0f, 1.5f, 0f)).gameObject.AddComponent<Camera>();
            avatar.spectatePoint = Child("SpectatePoint", new Vector3(0f, 1.8f, -0.5f));
            // The line renderer and both flashlight renderers sit outside meshParent, and the
            // tests expect them to stay on while the model is hidden.
            Child("Line", Vector3.zero).gameObject.AddComponent<LineRenderer>();
            var flashlight = Child("Flashlight", new Vector3(0.3f, 1.2f, 0.2f)).gameObject.AddComponent<FlashlightController>();
            flashlight.mesh = flashlight.gameObject.AddComponent<Renderer>();
            flashlight.meshShadows = flashlight.gameObject.AddComponent<Renderer>();
            avatar.flashlightController = flashlight;
            var visuals = Child("Visuals", Vector3.zero).gameObject.AddComponent<PlayerAvatarVisuals>();
            visuals.meshParent = Child("MeshParent", Vector3.zero).gameObject;
            visuals.meshParent.AddComponent<Renderer>();
            // animBotRoot is a root object of its own, not under the avatar, which is why
            // ModelState gathers its renderers separately.
            visuals.animBotRoot = new GameObject(name + ".AnimBot");
            visuals.animBotRoot.AddComponent<Renderer>();
            avatar.playerAvatarVisuals = visuals;
            return avatar;
        }

        public PlayerAvatar? Watched => Spectate.Player;

        // One frame of 1/60 s with these keys down: the game's StateStart, then its LateUpdate.
        public string Frame(params KeyCode[] keys)
        {
            // The keys count as down only during this call: the second SetFrameKeys releases them
            // before the summary is built, and FrameCount numbers the lines from 1.
            Input.SetFrameKeys(keys);
            Spectate.StateStart();
            Spectate.LateUpdate();
            Input.SetFrameKeys();
            FrameCount++;
            // The reported state is the first State value, in declaration order, for which
            // CheckState returns true.
            return $"frame {FrameCount}: state {System.Enum.GetValues<SpectateCamera.State>().First(Spectate.CheckState)}, watching {Watched?.name ?? "nobody"}, "
                + $"camera {MainCamera.transform.position} facing {MainCamera.transform.forward}, model {ModelState(Watched)}";
        }

        public static string ModelState(PlayerAvatar? avatar)
        {
            if (avatar == null)
            {
                return "none";
            }
            // Inactive objects are included, so a hidden meshParent still counts. The five
            // renderers are the line, the flashlight's two, the mesh and the AnimBot, and "5/5"
            // means all of them are enabled.
            Renderer[] renderers = avatar.gameObject.GetComponentsInChildren<Renderer>(true)
                .Concat(avatar.playerAvatarVisuals!.animBotRoot!.GetComponentsInChildren<Renderer>(true)).ToArray();
            bool shown = avatar.playerAvatarVisuals.meshParent!.activeSelf;
            return $"{(shown ? "shown" : "hidden")} ({renderers.Count(r => r.enabled)}/{renderers.Length} renderers on)";
        }

        // The spectate ends, and at the next death the game starts a new one.
        public void Stop()
        {
            Spectate.StopSpectate();
            // Later frames run on this new camera; the old one stays in the scene.
            Spectate = new GameObject("Spectate").AddComponent<SpectateCamera>();
        }

        /// <summary>
        /// Matches the key only, whatever the section, and gives null when nothing is bound under
        /// that key.
        /// </summary>
        public ConfigEntryBase? Entry(string key) =>
            Plugin.Config.Keys.Where(d => d.Key == key).Select(d => Plugin.Config[d]).FirstOrDefault();

        // The config window: the section, each entry's name and description, and Language's
        // options, each written to its own label as a config window does.
        public IReadOnlyList<Text> Labels()
        {
            // Texts run "General", then each entry's key and description in binding order, then
            // the language names. With Language bound first, window[1] is "Language" and window[4]
            // is Enabled's description.
            var texts = new List<string> { "General" };
            foreach (ConfigDefinition definition in Plugin.Config.Keys)
            {
                texts.Add(definition.Key);
                texts.Add(Plugin.Config[definition].Description.Description);
            }
            texts.AddRange(System.Enum.GetNames<GhostCamPlugin.UiLanguage>());
            for (int i = 0; i < texts.Count; i++)
            {
                // Labels are only ever added, one for each missing index, so a later call writes
                // into the same Text objects the caller got before.
                if (i == _window.Count)
                {
                    _window.Add(new GameObject("Label").AddComponent<Text>());
                }
                // The assignment goes through Text.text's setter, which the plug-in patches, so a
                // label can end up holding a translated text rather than texts[i].
                _window[i].text = texts[i];
            }
            return _window;
        }
    }
}
