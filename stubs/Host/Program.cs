// The host program: a stand-in for the game and its BepInEx loader. It loads the plug-in as the
// loader does, then reads one command a line from standard input and runs a frame after each,
// as the game would, on the stand-ins in stubs/. README.md lists the commands.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using Mirror;
using StonewardsBellControl;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.UIElements;

namespace BellControlHost
{
    public static class Program
    {
        public static void Main()
        {
            var game = new Game();
            // The end of input quits like quit.
            while (game.Run(Console.ReadLine() ?? "quit"))
            {
            }
        }
    }

    public sealed class Game
    {
        private const float FrameSeconds = 1f / 60f;
        private const string Usage = "usage: host | server | client | offline | play | key F8 | cursor free|locked | click | ring [host]"
            + " | screen W H | emote X Y W H | emote hide | font NAME | wait S | panel | quit";

        private readonly GameObject _loader;
        private readonly Bell _bell;
        private VisualElement _emoteBadge;
        private TextElement _emoteLabel;

        public Game()
        {
            // A new game unloads whatever an earlier one left and starts the engine afresh.
            foreach (var old in Resources.FindObjectsOfTypeAll<UnityEngine.Object>()) UnityEngine.Object.Destroy(old);
            Screen.width = 1920;
            Screen.height = 1080;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            // Time.unscaledTime starts at 0 here and advances only through Frame, by a fixed 1/60
            // s per frame regardless of real time.
            Time.unscaledTime = 0f;
            Keyboard.current = new Keyboard();
            SetNetwork(false, false);
            InputManager.Instance = null;
            _bell = new GameObject("Bell").AddComponent<Bell>();

            _loader = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(_loader);
            var log = new ManualLogSource("BepInEx");
            foreach (Type type in typeof(BellControlPlugin).Assembly.GetTypes())
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null) continue;
                log.LogInfo($"Loading [{info.Name} {info.Version}]");
                _loader.AddComponent(type);
            }
        }

        /// <summary>Runs one command and then a frame; false once the game has quit.</summary>
        public bool Run(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            float[] numbers = words.Skip(1)
                .Select(word => float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out float n) ? n : float.NaN)
                .Where(n => !float.IsNaN(n)).ToArray();
            bool numbersOnly = numbers.Length == words.Length - 1;
            switch (words.FirstOrDefault() + " " + (numbersOnly ? numbers.Length.ToString() : string.Join(" ", words.Skip(1))))
            {
                case "host 0": SetNetwork(true, true); break;
                case "server 0": SetNetwork(true, false); break;
                case "client 0": SetNetwork(false, true); break;
                case "offline 0": SetNetwork(false, false); break;
                case "play 0": InputManager.Instance = new GameObject("InputManager").AddComponent<InputManager>(); break;
                case "key F8": Keyboard.current.f8Key.wasPressedThisFrame = true; break;
                case "cursor free": SetCursor(true); break;
                case "cursor locked": SetCursor(false); break;
                case "click 0": Console.WriteLine(Click() ? "click landed" : "click missed"); break;
                case "ring 0": Ring(new NetworkConnectionToClient()); break;
                case "ring host": Ring(NetworkServer.localConnection); break;
                case "screen 2": Screen.width = (int)numbers[0]; Screen.height = (int)numbers[1]; break;
                case "emote 4": ShowEmote(new Rect(numbers[0], numbers[1], numbers[2], numbers[3])); break;
                case "emote hide": if (_emoteBadge != null) _emoteBadge.style.display = DisplayStyle.None; break;
                case "wait 1": for (int i = (int)Math.Round(numbers[0] / FrameSeconds); i > 1; i--) Frame(); break;
                case var _ when words.Length == 2 && words[0] == "font": new Font(words[1]); break;
                case "panel 0": Console.WriteLine(DescribePanel()); break;
                case "quit 0": UnityEngine.Object.Destroy(_loader); return false;
                default: Console.WriteLine(Usage); return true;
            }
            Frame();
            return true;
        }

        private void Frame()
        {
            Time.unscaledTime += FrameSeconds;
            // Only the loader object's behaviours get Update, disabled ones too, whereas Unity
            // runs Update on every enabled MonoBehaviour in the scene.
            _loader.SendMessage("Update");
            Keyboard.current.f8Key.wasPressedThisFrame = false;
        }

        private static void SetNetwork(bool server, bool client)
        {
            NetworkServer.active = server;
            NetworkClient.active = client;
            NetworkServer.localConnection = server && client ? new NetworkConnectionToClient() : null;
        }

        private static void SetCursor(bool free)
        {
            Cursor.visible = free;
            Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        }

        /// <summary>The server runs a ring command and its bell animation command from a guest's or the host's connection.</summary>
        private void Ring(NetworkConnectionToClient sender)
        {
            int rings = _bell.Rings, swings = _bell.Swings;
            _bell.InvokeUserCode_CmdTryRing__FirstPersonController(sender);
            _bell.InvokeUserCode_CmdStartAnimation__FirstPersonController(sender);
            Console.WriteLine("bell " + (_bell.Rings > rings ? "rang" : "did not ring") + " and " + (_bell.Swings > swings ? "swung" : "did not swing"));
        }

        /// <summary>The event system delivers a click only to a shown canvas whose raycaster is on, on a graphic that takes raycasts.</summary>
        private static bool Click()
        {
            // The first Button found takes the click wherever it is drawn, with no hit test on the
            // pointer's position or on what covers it, unlike Unity's event system.
            Button button = Resources.FindObjectsOfTypeAll<Button>().FirstOrDefault();
            if (button == null || !button.targetGraphic.raycastTarget) return false;
            Transform root = button.transform;
            while (root.parent != null) root = root.parent;
            Canvas canvas = root.gameObject.GetComponent<Canvas>();
            GraphicRaycaster raycaster = root.gameObject.GetComponent<GraphicRaycaster>();
            if (canvas == null || !canvas.enabled || raycaster == null || !raycaster.enabled) return false;
            button.onClick.Invoke();
            return true;
        }

        /// <summary>The game's HUD, laid out in a 1920 by 1080 panel, shows its Emote shortcut badge at this rect.</summary>
        private void ShowEmote(Rect badge)
        {
            if (_emoteBadge == null)
            {
                var hud = new GameObject("HUD").AddComponent<UIDocument>();
                hud.rootVisualElement.panel.visualTree.worldBound = hud.rootVisualElement.worldBound = new Rect(0f, 0f, 1920f, 1080f);
                _emoteBadge = new VisualElement();
                _emoteLabel = new TextElement { text = "Emote" };
                _emoteBadge.Add(_emoteLabel);
                hud.rootVisualElement.Add(_emoteBadge);
            }
            _emoteBadge.style.display = DisplayStyle.Flex;
            // Bounds are set directly on the elements here; in Unity they come from layout.
            _emoteBadge.worldBound = badge;
            _emoteLabel.worldBound = new Rect(badge.xMin + 4f, badge.yMin + 4f, badge.width - 8f, badge.height - 8f);
        }

        private static string DescribePanel()
        {
            Canvas canvas = Resources.FindObjectsOfTypeAll<Canvas>().FirstOrDefault();
            if (canvas == null) return "no panel";
            RectTransform window = Find<RectTransform>("Bell Control Window");
            Text status = Find<Text>("Status");
            string corner = (window.anchorMin.y > 0f ? "Top" : "Bottom") + (window.anchorMin.x > 0f ? "Right" : "Left");
            return string.Format(CultureInfo.InvariantCulture, "panel {0}: {1} {2} [{3} {4}] at {5} ({6:0.##}, {7:0.##}) scale {8:0.##} font {9}, {10}",
                canvas.enabled ? "shown" : "hidden", Find<Text>("Title").text, status.text, Find<Text>("Action").text, Find<Text>("Shortcut").text,
                corner, window.anchoredPosition.x, window.anchoredPosition.y, window.localScale.x, status.font.name,
                canvas.gameObject.GetComponent<GraphicRaycaster>().enabled ? "takes clicks" : "takes no clicks");
        }

        private static T Find<T>(string name) where T : Component => Resources.FindObjectsOfTypeAll<T>().First(c => c.name == name);
    }
}
