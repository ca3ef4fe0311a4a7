// The example host: loads GhostCam into the stand-in game's scene and plays the game from
// commands typed one a line (see the README). The one optional argument is the game's locale code.
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using GhostCamExample;
using UnityEngine;

var scene = new Scene(args.FirstOrDefault());
// Holds the keys from the last press command. They go down in the next frame only, because the
// frame loop clears them after its first pass: "press Space" then "frame 3" presses Space in frame
// 1 and no key in frames 2 and 3.
KeyCode[] pressed = Array.Empty<KeyCode>();
Console.WriteLine("ready: press KEY... | frame [N] | eye X Y Z [YAW] | state NAME | chat on|off | menu on|off | stop | set KEY VALUE | labels");
string? line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Parses word i with the invariant culture, so "1.5" reads the same under any system locale; a
    // missing word throws IndexOutOfRangeException, which the catch reports.
    float Number(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
    // Only format, argument, index and cast failures are caught and reported, after which the loop
    // reads the next line; any other exception ends the program.
    try
    {
        switch (words.FirstOrDefault())
        {
            case null:
                break;
            case "press":
                // Key names ignore case; an unknown name throws before the assignment, so pressed
                // keeps its previous keys.
                pressed = words.Skip(1).Select(k => Enum.Parse<KeyCode>(k, true)).ToArray();
                break;
            case "frame":
                // With no count, one frame runs; a count of zero or less runs none.
                for (int n = words.Length > 1 ? int.Parse(words[1]) : 1; n > 0; n--)
                {
                    Console.WriteLine(scene.Frame(pressed));
                    pressed = Array.Empty<KeyCode>();
                }
                break;
            case "eye":
                Transform eye = scene.Watched!.PlayerVisionTarget!.VisionTransform!;
                eye.position = new Vector3(Number(1), Number(2), Number(3));
                // Only yaw is set, in degrees about the vertical axis: "eye 2 1.6 5 90" puts the
                // eye at (2, 1.6, 5) facing +x.
                eye.rotation = Quaternion.Euler(0f, words.Length > 4 ? Number(4) : 0f, 0f);
                break;
            case "state":
                scene.Spectate.UpdateState(Enum.Parse<SpectateCamera.State>(words[1], true));
                break;
            case "chat":
                // Any word other than "on" turns chat off.
                ChatManager.instance!.chatActive = words[1] == "on";
                break;
            case "menu":
                MenuManager.instance!.currentMenuPage = words[1] == "on" ? new GameObject("Menu Page").AddComponent<MenuPage>() : null;
                break;
            case "stop":
                scene.Stop();
                break;
            case "set":
                ConfigEntryBase? entry = scene.Entry(words[1]);
                if (entry == null)
                {
                    Console.WriteLine($"no config entry {words[1]}");
                    break;
                }
                // The value is every word after the key, joined by single spaces, so "set
                // ToggleKey F + LeftControl" hands "F + LeftControl" to the parser; the printed
                // value is the stored one, after any clamping.
                entry.SetSerializedValue(string.Join(" ", words.Skip(2)));
                Console.WriteLine($"{words[1]} = {entry.BoxedValue}");
                break;
            case "labels":
                foreach (UnityEngine.UI.Text label in scene.Labels())
                {
                    Console.WriteLine("  " + label.text);
                }
                break;
            default:
                Console.WriteLine($"unknown command {words[0]}");
                break;
        }
    }
    catch (Exception e) when (e is FormatException or ArgumentException or IndexOutOfRangeException or InvalidCastException)
    {
        Console.WriteLine($"bad command '{line}': {e.Message}");
    }
}
