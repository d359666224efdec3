using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Meterheim.Example;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

// The stand-ins keep static state, as the engine does.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Meterheim.Tests
{
    // Each test loads the plug-in through the example's host in a folder of its own, runs frames
    // through the engine stand-in and reads what a user sees: the panel, the cfg and the log.
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// HudText returns exactly this while the panel is hidden or gone, so tests compare whole
        /// strings with it.
        /// </summary>
        private const string Hidden = "(the Meterheim HUD panel is hidden)";
        /// <summary>
        /// xUnit builds a new instance for every test, so every test gets a fresh folder with no
        /// cfg from an earlier run.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("meterheim").FullName;
        private readonly StringWriter log = new StringWriter();
        /// <summary>
        /// Not readonly: tests assign a new Host to load the plug-in again against the edited cfg.
        /// </summary>
        private Host host;

        /// <summary>
        /// The order matters: the current directory is set first so that the relative cfg path
        /// lands in this test's folder, and the console is redirected before the host is built so
        /// that the load message is captured in log.
        /// </summary>
        public PluginTests()
        {
            Directory.SetCurrentDirectory(folder);
            Console.SetOut(log);
            host = new Host(log);
        }

        /// <summary>
        /// The current directory leaves the folder before the folder is deleted recursively along
        /// with the cfg written into it.
        /// </summary>
        public void Dispose()
        {
            EngineLoop.LoadEmptyScene();
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Relative, so it resolves under the folder set as the current directory in the
        /// constructor.
        /// </summary>
        private static string CfgPath { get { return Path.Combine("BepInEx", "config", "ZallaTra.Meterheim.cfg"); } }

        /// <summary>
        /// Transform.Find gives null once the panel object is gone, which the switch-off and unload
        /// tests assert.
        /// </summary>
        private RectTransform Panel { get { return (RectTransform)host.GameHud.m_rootObject.transform.Find("Meterheim_010_DiagnosticPanel"); } }

        // Runs the example's commands, then 0.2 s standing still so that the text has refreshed.
        private string Hud(params string[] commands)
        {
            foreach (string command in commands.Append("wait 0.2"))
            {
                host.Execute(command);
            }
            return host.HudText();
        }

        // Frames in which the player, and the ship if one is given, move by step with no input.
        private static void Frames(int count, Vector3 step, Ship ship = null, float seconds = Host.FrameSeconds)
        {
            for (int frame = 0; frame < count; frame++)
            {
                Player.m_localPlayer.transform.position += step;
                if (ship)
                {
                    ship.transform.position += step;
                }
                EngineLoop.RunFrame(seconds);
            }
        }

        [Fact]
        public void LoadWritesEverySettingAndEditsActAtTheNextLaunch()
        {
            Assert.Contains("[Info   :Meterheim] Meterheim 1.0.0 loaded.", log.ToString());
            foreach (string setting in new[] { "[00 General]", "StartPause = F1", "Reset = F1 + LeftShift", "ShowHide = F1 + LeftControl",
                "PositionX = -18", "PositionY = -300", "ResetHudPosition = False", "FootStepAnchorMeters = 0.02", "[04 Target Measurement]",
                "MaximumRangeMeters = 100", "Enabled = False", "VerboseMovementSnapshots = False", "ShowCoordinates = True" })
            {
                Assert.Contains(setting, File.ReadAllText(CfgPath));
            }

            File.WriteAllText(CfgPath, File.ReadAllText(CfgPath).Replace("PositionX = -18", "PositionX = -100").Replace("ShowCoordinates = True", "ShowCoordinates = False"));
            host = new Host(log);
            Assert.Equal(-100.0f, Panel.anchoredPosition.x);
            Assert.DoesNotContain("XYZ", Hud());

            File.WriteAllText(CfgPath, File.ReadAllText(CfgPath).Replace("ResetHudPosition = False", "ResetHudPosition = True"));
            // ResetHudPosition = True puts the panel back at the default -18 and is written back
            // as False, so the reset acts at one launch only.
            host = new Host(log);
            Assert.Equal(-18.0f, Panel.anchoredPosition.x);
            Assert.Contains("ResetHudPosition = False", File.ReadAllText(CfgPath));
        }

        [Fact]
        public void F1StartsPausesAndResumesWithANewDirectSegment()
        {
            // The tape is 3 m here; the 4 m walk while paused adds nothing, and after resuming
            // Traveled is 3 + 4 = 7 m while Direct is 4 m, measured only from the resume point.
            Assert.Contains("Traveled: 3.000 m", Hud("press F1", "walk 3 0 1"));
            string paused = Hud("press F1", "walk 0 4 1");
            Assert.Contains("[PAUSED]", paused);
            Assert.Contains("Traveled: 3.000 m", paused);
            string resumed = Hud("press F1", "walk 0 4 1");
            Assert.Contains("[MEASURING]", resumed);
            Assert.Contains("Traveled: 7.000 m", resumed);
            Assert.Contains("Direct: 4.000 m", resumed);

            // A profile that is not loaded yet (ID 0) leaves no player to measure.
            host = new Host(log);
            Game.instance.m_playerProfile.m_playerID = 0;
            host.Execute("wait 0.1");
            host.Execute("press F1");
            Game.instance.m_playerProfile.m_playerID = 1;
            Assert.Contains("[PAUSED]", Hud());
        }

        [Fact]
        public void ShiftF1ResetsAndPausesWithoutPlainF1()
        {
            // Walking 3 and 4 would give a 5 m direct distance; Shift+F1 clears both to zero and
            // leaves the tape paused instead of also toggling it as a plain F1 press would.
            string reset = Hud("press F1", "walk 3 4 1", "press F1+LeftShift");
            Assert.Contains("[PAUSED]", reset);
            Assert.Contains("Traveled: 0.000 m", reset);
            Assert.Contains("Direct: 0.000 m", reset);
        }

        [Fact]
        public void CtrlF1HidesAndShowsThePanel()
        {
            // The first Ctrl+F1 hides the panel, the second shows it again, and the tape stays
            // paused because nothing started it.
            Assert.Equal(Hidden, Hud("press F1+LeftControl"));
            Assert.Contains("[PAUSED]", Hud("press F1+LeftControl"));
        }

        [Fact]
        public void OnFootOnlyHorizontalMovesWithInputCount()
        {
            host.Execute("press F1");
            host.LocalPlayer.m_moveDir = new Vector3(0.0f, 0.0f, 1.0f);
            // Three vertical metres with forward input count nothing, since only horizontal moves
            // are measured.
            Frames(60, new Vector3(0.0f, 0.05f, 0.0f));
            host.LocalPlayer.m_moveDir = Vector3.zero;
            // Then 1.2 m of horizontal drift with no input counts nothing, and the same drift
            // while attached counts nothing either.
            Frames(60, new Vector3(0.02f, 0.0f, 0.0f));
            host.LocalPlayer.m_attached = true;
            Frames(60, new Vector3(0.02f, 0.0f, 0.0f));
            host.LocalPlayer.m_attached = false;
            Assert.Contains("Traveled: 0.000 m", Hud());

            // 0.0005 m a frame is under the 0.02 m step; the steps add up to it once, and the
            // last 0.01 m stays short of the next.
            Assert.Contains("Traveled: 0.020 m", Hud("walk 0.03 0 1"));
            // Riding counts horizontal moves even with zero input: 60 × 0.02 = 1.2 m on top of the
            // 0.02 m already counted gives 1.22 m.
            host.LocalPlayer.m_riding = true;
            Frames(60, new Vector3(0.02f, 0.0f, 0.0f));
            Assert.Contains("Traveled: 1.220 m", Hud());
        }

        [Fact]
        public void DiscontinuitiesInterruptTheTapeWithoutAddingDistance()
        {
            // Each interruption is a single discontinuity: a 6 m jump in one frame, a 1 m move in
            // a 1.5 s frame, a frame spent teleporting, and a different Player object with the
            // same ID at the same place.
            Action[] interruptions =
            {
                () => Frames(1, new Vector3(6.0f, 0.0f, 0.0f)),
                () => Frames(1, new Vector3(1.0f, 0.0f, 0.0f), null, 1.5f),
                () =>
                {
                    host.LocalPlayer.m_teleporting = true;
                    Frames(1, new Vector3(1.0f, 0.0f, 0.0f));
                    host.LocalPlayer.m_teleporting = false;
                },
                () =>
                {
                    Player.m_localPlayer = new GameObject("Other").AddComponent<Player>();
                    Player.m_localPlayer.m_playerID = 1;
                    Player.m_localPlayer.transform.position = host.LocalPlayer.transform.position;
                    Frames(1, Vector3.zero);
                    Player.m_localPlayer = host.LocalPlayer;
                },
            };
            // F1 resumes the interrupted tape each round and only the 0.5 m walk counts, so round
            // i expects 0.5 × (i + 1), e.g. 2.000 m after the fourth; the jump in each
            // interruption never adds.
            for (int i = 0; i < interruptions.Length; i++)
            {
                host.Execute("press F1");
                host.Execute("walk 0.5 0 0.5");
                interruptions[i]();
                string text = Hud();
                Assert.Contains("[INTERRUPTED]", text);
                Assert.Contains("Traveled: " + (0.5 * (i + 1)).ToString("F3") + " m", text);
            }
        }

        [Fact]
        public void ShipTravelAtTheHelmAndRockingAboard()
        {
            Ship ship = new GameObject("karve").AddComponent<Ship>();
            host.LocalPlayer.m_controlledShip = ship;
            host.LocalPlayer.m_attached = true;
            host.Execute("press F1");
            // At the helm, 60 frames of 0.1 m make 6 m, and the 60 m one-frame jump that follows
            // is left out.
            Frames(60, new Vector3(0.0f, 0.0f, 0.1f), ship);
            Frames(1, new Vector3(0.0f, 0.0f, 60.0f), ship);
            Assert.Contains("Ship: Helm (6.000 m)", Hud());

            host.LocalPlayer.m_controlledShip = null;
            host.LocalPlayer.m_attached = false;
            host.LocalPlayer.m_standingOnShip = ship;
            host.Execute("press F1+LeftShift");
            host.Execute("press F1");
            // The first frame aboard only sets the baseline.
            Frames(1, Vector3.zero, ship);
            // Alternating ±0.3 m sideways over 30 frames ends where it began, and this rocking
            // counts nothing.
            for (int i = 0; i < 30; i++)
            {
                Frames(1, new Vector3(i % 2 == 0 ? 0.3f : -0.3f, 0.0f, 0.0f), ship);
            }
            string rocking = Hud();
            Assert.Contains("Ship: Passenger/deck candidate", rocking);
            Assert.Contains("Traveled: 0.000 m", rocking);
            // Six forward frames (0.30 m) still show nothing, while the seventh shows the whole
            // 0.35 m at once rather than only the last step.
            Frames(6, new Vector3(0.0f, 0.0f, 0.05f), ship);
            Assert.Contains("Traveled: 0.000 m", Hud());
            Frames(1, new Vector3(0.0f, 0.0f, 0.05f), ship);
            Assert.Contains("Traveled: 0.350 m", Hud());
        }

        [Fact]
        public void TargetShowsTheNearestSurfaceWithinRange()
        {
            // Without any added collider the host's scene yields a stone_wall 30 m away.
            string wall = Hud();
            Assert.Contains("Target: 30.000 m", wall);
            Assert.Contains("Object: stone_wall", wall);

            GameObject body = new GameObject("body");
            body.transform.SetParent(host.LocalPlayer.transform, false);
            // The player's own child collider 0.5 m ahead is skipped, while the crate centred at
            // 10.5 m with size 1 has its near face at 10.0 m.
            BoxCollider own = body.AddComponent<BoxCollider>();
            own.center = new Vector3(0.0f, 1.6f, 0.5f);
            own.size = new Vector3(0.4f, 0.4f, 0.4f);
            BoxCollider crate = new GameObject("crate").AddComponent<BoxCollider>();
            crate.center = new Vector3(0.0f, 1.6f, 10.5f);
            crate.size = new Vector3(1.0f, 1.0f, 1.0f);
            string nearer = Hud();
            Assert.Contains("Target: 10.000 m", nearer);
            Assert.Contains("Object: crate", nearer);

            // A 5 m range no longer reaches the crate at 10 m, so no distance is shown; switching
            // the feature off shows OFF instead.
            Plugin.Instance.TargetMaxRange.Value = 5.0f;
            Assert.Contains("Target: ---", Hud());
            Plugin.Instance.TargetEnabled.Value = false;
            Assert.Contains("Target: OFF", Hud());
        }

        [Fact]
        public void PanelHidesWithTheGameHudOrWithoutPlayerAndRefreshesEvery015Seconds()
        {
            host.GameHud.m_visible = false;
            Assert.Equal(Hidden, Hud());
            host.GameHud.m_visible = true;
            Player.m_localPlayer = null;
            Assert.Equal(Hidden, Hud());
            Player.m_localPlayer = host.LocalPlayer;
            Assert.Contains("XYZ: 0.0, 0.0, 0.0", Hud("press F1"));

            // The player moves every frame, so every refresh changes the text and the count of
            // changes between consecutive frames is the number of refreshes.
            host.LocalPlayer.m_moveDir = new Vector3(1.0f, 0.0f, 0.0f);
            List<string> texts = new List<string>();
            for (int frame = 0; frame < 60; frame++)
            {
                Frames(1, new Vector3(0.05f, 0.0f, 0.0f));
                texts.Add(host.HudText());
            }
            Assert.InRange(texts.Zip(texts.Skip(1), (before, after) => before != after).Count(changed => changed), 6, 7);
        }

        [Fact]
        public void DraggingMovesThePanelOnlyWithTheMenuOpenKeepsItOnScreenAndSavesIt()
        {
            // The pointer moves by (-500, -5500) between begin and drag.
            Action drag = () =>
            {
                PointerEventData pointer = new PointerEventData { button = PointerEventData.InputButton.Left, position = new Vector2(1000.0f, 500.0f) };
                Panel.GetComponent<IBeginDragHandler>().OnBeginDrag(pointer);
                pointer.position = new Vector2(500.0f, -5000.0f);
                Panel.GetComponent<IDragHandler>().OnDrag(pointer);
                Panel.GetComponent<IEndDragHandler>().OnEndDrag(pointer);
            };
            // With the menu closed the panel takes no raycasts and the drag leaves it at the
            // default position.
            drag();
            Assert.Equal(new Vector2(-18.0f, -300.0f), Panel.anchoredPosition);
            Assert.False(Panel.GetComponent<Image>().raycastTarget);

            // One frame with the menu open is enough for the panel to start taking raycasts.
            Menu.m_visible = true;
            EngineLoop.RunFrame(Host.FrameSeconds);
            Assert.True(Panel.GetComponent<Image>().raycastTarget);
            drag();
            // 1080 high, the 185-high panel keeps y within [-895, 0].
            Assert.Equal(new Vector2(-518.0f, -895.0f), Panel.anchoredPosition);
            // The position after the drag is written to the cfg straight away, with no new launch.
            Assert.Contains("PositionX = -518", File.ReadAllText(CfgPath));
            Assert.Contains("PositionY = -895", File.ReadAllText(CfgPath));
        }

        [Fact]
        public void KeysDoNothingWhileTypingDeadOrWaitingForRespawn()
        {
            // A selected object with an InputField counts as typing, so F1 is ignored and the tape
            // stays paused.
            EventSystem.current.currentSelectedGameObject = new GameObject("Chat", typeof(InputField));
            Assert.Contains("[PAUSED]", Hud("press F1"));
            EventSystem.current.currentSelectedGameObject = null;
            host.LocalPlayer.m_dead = true;
            host.Execute("press F1");
            host.LocalPlayer.m_dead = false;
            Assert.Contains("[PAUSED]", Hud());
            Game.instance.m_waitingForRespawn = true;
            host.Execute("press F1");
            Game.instance.m_waitingForRespawn = false;
            Assert.Contains("[PAUSED]", Hud());
        }

        [Fact]
        public void SwitchingOffPausesTheTapeAndRemovesThePanel()
        {
            Hud("press F1", "walk 2 0 1");
            // Switching off removes the panel, and the 1 m walk while off is not counted;
            // switching back on shows the tape paused with the earlier 2 m kept.
            Plugin.Instance.ModEnabled.Value = false;
            Assert.Equal(Hidden, Hud("walk 1 0 1"));
            Assert.Null(Panel);
            Plugin.Instance.ModEnabled.Value = true;
            string back = Hud();
            Assert.Contains("[PAUSED]", back);
            Assert.Contains("Traveled: 2.000 m", back);
        }

        [Fact]
        public void DiagnosticsLogNotesAndSnapshotsOnlyWhenEnabled()
        {
            // With diagnostics off, this start and pause write no [Squirrel] line.
            host.Execute("press F1");
            host.Execute("press F1");
            Assert.DoesNotContain("[Squirrel]", log.ToString());
            Plugin.Instance.Diagnostics.Value = true;
            host.Execute("press F1");
            Assert.Contains("[Info   :Meterheim] [Squirrel] Manual measurement started/resumed", log.ToString());
            Plugin.Instance.VerboseDiagnostics.Value = true;
            // With verbose snapshots on, the 3 s wait yields exactly two Motion snapshots.
            host.Execute("wait 3");
            Assert.Equal(2, Regex.Matches(log.ToString(), @"\[Squirrel\] Motion=").Count);
        }

        [Fact]
        public void UnloadingRemovesThePanel()
        {
            Assert.NotNull(Panel);
            // Destroying the plug-in's object removes the panel from the game HUD and clears
            // Plugin.Instance.
            UnityEngine.Object.Destroy(Plugin.Instance.gameObject);
            Assert.Null(Panel);
            Assert.Null(Plugin.Instance);
        }
    }
}
