// The start: a short console program that does the host's part, which BepInEx and the game's engine
// play in the game. It sets up the stand-in game, loads the plug-in as BepInEx does, then runs the
// commands read from standard input at 60 frames a second.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Meterheim.Example
{
    internal sealed class Host
    {
        // The game runs at 60 frames a second; the camera is 1.6 m above the player's feet.
        internal const float FrameSeconds = 1.0f / 60.0f;
        private static readonly Vector3 EyeHeight = new Vector3(0.0f, 1.6f, 0.0f);
        private const string Usage = "usage: press KEY[+MODIFIER] | walk DX DZ SECONDS | wait SECONDS | hud";

        private readonly TextWriter output;
        internal readonly Player LocalPlayer;
        internal readonly Hud GameHud;
        private readonly Camera camera;

        /// <summary>
        /// A fresh scene: a player with the profile's ID on the ground at the origin, the game HUD
        /// visible with a 1920x1080 root, the main camera at his eyes looking north (+Z), and a
        /// stone wall whose face is 30 m north. The plug-in is loaded in the working folder, and
        /// one frame runs so that it has seen the player.
        /// </summary>
        internal Host(TextWriter output)
        {
            this.output = output;
            EngineLoop.LoadEmptyScene();
            Input.keysHeld.Clear();
            Menu.m_visible = false;
            Ship.m_localShip = null;
            EventSystem.current = new EventSystem();
            Game.instance = new Game { m_playerProfile = new PlayerProfile { m_playerID = 1 } };
            LocalPlayer = new GameObject("Player").AddComponent<Player>();
            LocalPlayer.m_playerID = 1;
            Player.m_localPlayer = LocalPlayer;
            GameHud = new GameObject("Hud").AddComponent<Hud>();
            GameHud.m_rootObject = new GameObject("HudRoot", typeof(RectTransform));
            GameHud.m_rootObject.GetComponent<RectTransform>().sizeDelta = new Vector2(1920.0f, 1080.0f);
            Hud.instance = GameHud;
            camera = new GameObject("Main Camera").AddComponent<Camera>();
            camera.transform.position = EyeHeight;
            Camera.main = camera;
            BoxCollider wall = new GameObject("stone_wall").AddComponent<BoxCollider>();
            wall.center = new Vector3(0.0f, 2.0f, 30.5f);
            wall.size = new Vector3(40.0f, 6.0f, 1.0f);

            // As BepInEx does: the plug-in assembly's class with the BepInPlugin attribute is
            // created on a GameObject of its own.
            Type pluginType = Assembly.Load("Meterheim").GetTypes().First(type => type.GetCustomAttribute<BepInPlugin>() != null);
            new GameObject("BepInEx_Manager").AddComponent(pluginType);
            EngineLoop.RunFrame(FrameSeconds);
        }

        internal void Execute(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return;
            }
            float[] numbers = words.Skip(1).Select(word => float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out float number) ? number : float.NaN).ToArray();
            if (words[0] == "press" && words.Length == 2)
            {
                Press(words[1]);
            }
            else if (numbers.Any(float.IsNaN))
            {
                output.WriteLine(Usage);
            }
            else if (words[0] == "walk" && words.Length == 4)
            {
                Walk(numbers[0], numbers[1], numbers[2]);
            }
            else if (words[0] == "wait" && words.Length == 2)
            {
                Walk(0.0f, 0.0f, numbers[0]);
            }
            else if (words[0] == "hud" && words.Length == 1)
            {
                output.WriteLine(HudText());
            }
            else
            {
                output.WriteLine(Usage);
            }
        }

        // One frame in which KEY goes down while each MODIFIER is held, e.g. "F1+LeftShift".
        private void Press(string keys)
        {
            KeyCode[] codes = keys.Split('+').Select(key => Enum.TryParse(key, out KeyCode code) ? code : KeyCode.None).ToArray();
            if (codes.Contains(KeyCode.None))
            {
                output.WriteLine(Usage);
                return;
            }
            Input.keysDown.Add(codes[0]);
            Input.keysHeld.UnionWith(codes.Skip(1));
            EngineLoop.RunFrame(FrameSeconds);
            Input.keysHeld.Clear();
        }

        /// <summary>
        /// Runs the frames of SECONDS; each moves the player, and the camera with him, by an even
        /// share of (DX, DZ), with full move input while he moves and none while he stands.
        /// </summary>
        internal void Walk(float dx, float dz, float seconds)
        {
            int frames = Math.Max(1, (int)Math.Round(seconds / FrameSeconds));
            float length = (float)Math.Sqrt(dx * dx + dz * dz);
            LocalPlayer.m_moveDir = length > 0.0f ? new Vector3(dx / length, 0.0f, dz / length) : Vector3.zero;
            for (int frame = 0; frame < frames; frame++)
            {
                LocalPlayer.transform.position += new Vector3(dx / frames, 0.0f, dz / frames);
                camera.transform.position = LocalPlayer.transform.position + EyeHeight;
                EngineLoop.RunFrame(FrameSeconds);
            }
            LocalPlayer.m_moveDir = Vector3.zero;
        }

        // The panel's text as the player sees it, or one line when it is hidden or gone.
        internal string HudText()
        {
            Transform panel = GameHud.m_rootObject.transform.Find("Meterheim_010_DiagnosticPanel");
            if (!panel || !panel.gameObject.activeSelf)
            {
                return "(the Meterheim HUD panel is hidden)";
            }
            return panel.Find("Meterheim_Text").GetComponent<TextMeshProUGUI>().text;
        }

        private static void Main()
        {
            Host host = new Host(Console.Out);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                host.Execute(line);
            }
            Console.WriteLine(host.HudText());
        }
    }
}
