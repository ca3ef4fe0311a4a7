// Stand-in for the game that loads GhostCam (assembly Assembly-CSharp, global namespace): no
// registry serves it, so this holds only the members that GhostCam, its example host and its tests
// call, and plays the game's own part plainly: a third-person spectate camera, teammate switching
// from the input tables, and managers that register themselves in Awake.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SpectateCamera : MonoBehaviour
{
    public enum State
    {
        Head,
        Normal,
    }

    private State currentState = State.Head;
    private PlayerAvatar? player;

    public PlayerAvatar? Player => player;

    // A new spectate watches the first teammate.
    private void Awake() => player = GameDirector.instance!.PlayerList[0];

    public bool CheckState(State state) => currentState == state;

    public void UpdateState(State state) => currentState = state;

    // The game's third-person view: behind and above the watched teammate, facing its way.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (player == null)
        {
            return;
        }
        transform.position = player.transform.position + player.transform.rotation * new Vector3(0f, 2f, -3f);
        transform.rotation = player.transform.rotation;
        Transform cam = GameDirector.instance!.MainCamera.transform;
        cam.position = transform.position;
        cam.rotation = transform.rotation;
    }

    // Switches to the next or previous teammate when a key bound in those tables went down.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateStart()
    {
        int step = 0;
        foreach (int code in InputManager.spectateNextPlayerCode.Keys)
        {
            step += Input.GetKeyDown((KeyCode)code) ? 1 : 0;
        }
        foreach (int code in InputManager.spectatePreviousPlayerCode.Keys)
        {
            step -= Input.GetKeyDown((KeyCode)code) ? 1 : 0;
        }
        List<PlayerAvatar> players = GameDirector.instance!.PlayerList;
        if (step != 0 && player != null)
        {
            player = players[((players.IndexOf(player) + step) % players.Count + players.Count) % players.Count];
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopSpectate() => player = null;
}

public class PlayerAvatar : MonoBehaviour
{
    public Camera? localCamera;
    public PlayerVisionTarget? PlayerVisionTarget;
    public Transform? spectatePoint;
    public PlayerAvatarVisuals? playerAvatarVisuals;
    public FlashlightController? flashlightController;
}

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform? VisionTransform;
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public GameObject? meshParent;
    public GameObject? animBotRoot;
}

public class FlashlightController : MonoBehaviour
{
    public Renderer? mesh;
    public Renderer? meshShadows;
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector? instance;
    public Camera MainCamera = null!;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();

    private void Awake() => instance = this;
}

public class ChatManager : MonoBehaviour
{
    public static ChatManager? instance;
    public bool chatActive;

    private void Awake() => instance = this;
}

public class MenuPage : MonoBehaviour
{
}

public class MenuManager : MonoBehaviour
{
    public static MenuManager? instance;
    public MenuPage? currentMenuPage;

    private void Awake() => instance = this;
}

// Key code to action name, for the spectate controls.
public class InputManager : MonoBehaviour
{
    public static InputManager? instance;
    public static Dictionary<int, string> spectateModeCode = new Dictionary<int, string>();
    public static Dictionary<int, string> spectatePreviousPlayerCode = new Dictionary<int, string>();
    public static Dictionary<int, string> spectateNextPlayerCode = new Dictionary<int, string>();

    private void Awake() => instance = this;
}

public class CameraAim : MonoBehaviour
{
    public static CameraAim? Instance;

    private void Awake() => Instance = this;
}

public class CameraPosition : MonoBehaviour
{
    public static CameraPosition? instance;

    private void Awake() => instance = this;
}

public static class SemiFunc
{
    // The game re-evaluates here which player models the camera shows; this stand-in draws nothing.
    public static void PlayerCameraVisibilityRefresh()
    {
    }
}

public class LocalizationManager : MonoBehaviour
{
    public static LocalizationManager? instance;

    public Locale? ActiveLocale { get; set; }

    private void Awake() => instance = this;
}

public sealed record Locale(LocaleReference LocaleReference);

public sealed record LocaleReference(LocaleIdentifier Identifier);

public sealed record LocaleIdentifier(string Code);
