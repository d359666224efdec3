/*
 * Measures how far the local player moves in the horizontal plane during a manually started
 * session, and shows the result on a draggable HUD panel. Plugin.Update reads the shortcuts, gated
 * by InputGuard, to start, pause, reset or hide. LateUpdate then samples the MeasurementEngine,
 * samples the target service, rebuilds the panel if needed and refreshes its text at most every
 * 0.15 s. The engine sorts each frame's step into the traveled path or into rejected counters for
 * idle drift, furniture and ship rocking. Squirrel logs notes and two-second snapshots only when
 * the diagnostic config entries allow it.
 */
using System;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Meterheim
{
    /// <summary>
    /// Gate for the measurement shortcuts, used only by Plugin.Update before any key is read.
    /// </summary>
    internal static class InputGuard
    {
        internal static bool AllowMeasurementKeys()
        {
            // Each check returns false on its own, so keys do nothing while there is no local
            // player, or while the player is dead, teleporting or in an intro or cutscene.
            Player player = Player.m_localPlayer;
            if (!player || player.IsDead() || player.IsTeleporting() || player.InIntro() || player.InCutscene())
            {
                return false;
            }
            if (Game.instance == null || Game.instance.IsShuttingDown() || Game.instance.WaitingForRespawn())
            {
                return false;
            }
            // EventSystem.current can be null, so the selected object falls back to null. Both the
            // legacy InputField and the TextMeshPro input field count as text entry, so typing
            // into either never triggers a measurement key.
            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (selected && (selected.GetComponent<InputField>() || selected.GetComponent<TMP_InputField>()))
            {
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Holds one manual measurement plus the ship diagnostics. Only Sample adds distance; Toggle
    /// and Reset just change flags and totals. While hasBaseline is false, the next running sample
    /// records start and last positions instead of adding a step.
    /// </summary>
    internal sealed class MeasurementEngine
    {
        /// <summary>
        /// Bound player instance and profile ID; when either changes, Sample invalidates and any
        /// running measurement is interrupted.
        /// </summary>
        private Player player;
        private long profileId;
        private bool hasBaseline;
        private Vector3 lastPosition;
        private Vector3 startPosition;
        /// <summary>
        /// Unscaled time of the previous Sample or Invalidate; it drives dt and the one-second gap
        /// rules for both the tape and the ship counter.
        /// </summary>
        private float lastSampleTime;
        /// <summary>
        /// Remembers a teleport so that the first usable frame afterwards rebaselines once more.
        /// </summary>
        private bool lastTeleporting;

        private Ship ship;
        private bool hasShipBaseline;
        private Vector3 lastShipPosition;

        /// <summary>
        /// Reset does not clear this total, so it keeps growing for as long as any ship is
        /// resolved, whether or not measuring is running.
        /// </summary>
        private double shipDiagnosticMeters;
        private double rejectedIdleRawMeters;
        private double rejectedFurnitureMeters;
        private double rejectedShipRockMeters;
        private bool lastFurnitureIdle;
        private bool lastAboardShip;
        /// <summary>
        /// Tracked even while paused; it gives the per-frame rawStep, unlike lastPosition, which
        /// only moves when a step is counted or discarded.
        /// </summary>
        private Vector3 lastRawPosition;
        private bool hasRawPosition;
        /// <summary>
        /// Ship position when it was first resolved or when the last step was counted aboard; the
        /// ship counts as travelling once it is 0.35 m or more away from this point.
        /// </summary>
        private Vector3 shipTravelAnchor;
        private bool hasShipTravelAnchor;

        internal bool Running { get; private set; }
        /// <summary>
        /// Set only when Invalidate pauses a running measurement, so the HUD can show INTERRUPTED
        /// instead of PAUSED.
        /// </summary>
        internal bool Interrupted { get; private set; }
        internal double PathMeters { get; private set; }
        internal double DisplacementMeters { get; private set; }
        internal Vector3 Position { get; private set; }
        internal bool HasPlayer { get; private set; }
        internal string Motion { get; private set; } = "No player";
        internal string ShipStatus { get; private set; } = "None";
        internal double ShipDiagnosticMeters { get { return shipDiagnosticMeters; } }
        internal double RejectedIdleRawMeters { get { return rejectedIdleRawMeters; } }
        internal double RejectedFurnitureMeters { get { return rejectedFurnitureMeters; } }
        internal double RejectedShipRockMeters { get { return rejectedShipRockMeters; } }

        // 手动测量工具: F1 开始；再次 F1 暂停/继续，位移重新以当时位置为起点
        internal void Toggle()
        {
            if (Running)
            {
                // Clearing the baseline makes a resume start from wherever the player is then, so
                // movement while paused is never added.
                Running = false;
                hasBaseline = false;
                Squirrel.Note("Manual measurement paused");
                return;
            }

            // HasPlayer reflects the last Sample, so the key is ignored until a valid player has
            // been seen. PathMeters keeps its total across resumes.
            if (HasPlayer)
            {
                Running = true;
                Interrupted = false;
                hasBaseline = false;
                DisplacementMeters = 0.0;
                Squirrel.Note("Manual measurement started/resumed; new displacement segment");
            }
        }

        // 重置按钮：把已走路程与位移清零并回到暂停状态
        internal void Reset()
        {
            // The rejected counters and transition flags are cleared too, but shipDiagnosticMeters
            // and the ship baseline are left as they were.
            Running = false;
            Interrupted = false;
            PathMeters = 0.0;
            DisplacementMeters = 0.0;
            hasBaseline = false;
            rejectedIdleRawMeters = 0.0;
            rejectedFurnitureMeters = 0.0;
            rejectedShipRockMeters = 0.0;
            lastFurnitureIdle = false;
            lastAboardShip = false;
            hasRawPosition = false;
            hasShipTravelAnchor = false;
            Squirrel.Note("Manual measurement reset");
        }

        // 每帧刷新 LateUpdate 调用：只记距离，不改游戏数值
        internal void Sample()
        {
            // Each guard below ends the frame through Invalidate, which pauses a running
            // measurement, so no distance is taken across a load, a respawn wait or a player swap.
            Player p = Player.m_localPlayer;
            Game game = Game.instance;
            if (!p || game == null || game.IsShuttingDown() || game.WaitingForRespawn())
            {
                Invalidate("Missing player / session transition", true);
                return;
            }

            PlayerProfile profile = game.GetPlayerProfile();
            // A profile ID of 0 means the identity is not ready, and the player object must carry
            // the same ID as the profile.
            long profileIdentity = profile != null ? profile.GetPlayerID() : 0;
            if (profileIdentity == 0 || p.GetPlayerID() != profileIdentity)
            {
                Invalidate("Player identity not ready", true);
                return;
            }

            // Rebinding invalidates but does not return; the frame goes on with Running already
            // cleared, so nothing is added.
            if (player != p || profileId != profileIdentity)
            {
                player = p;
                profileId = profileIdentity;
                Invalidate("Bound to player instance / character " + profileIdentity, true);
            }

            bool teleporting = p.IsTeleporting();
            // This invalidates again on every frame of a teleport; lastTeleporting then forces one
            // more rebaseline on the first normal frame.
            if (teleporting || p.IsDead() || p.InIntro() || p.InCutscene())
            {
                Invalidate(teleporting ? "Teleporting" : "Player unavailable", true);
                lastTeleporting = teleporting;
                return;
            }
            if (lastTeleporting)
            {
                Invalidate("Teleport finished; rebaseline", true);
                lastTeleporting = false;
            }

            Vector3 position = p.transform.position;
            if (!Finite(position))
            {
                Invalidate("Nonfinite player position", true);
                return;
            }
            Position = position;
            // The first frame after an Invalidate gives 0, because Invalidate clears
            // hasRawPosition.
            double rawStep = hasRawPosition ? Horizontal(lastRawPosition, position) : 0.0;
            lastRawPosition = position;
            hasRawPosition = true;
            HasPlayer = true;
            // The first matching state wins, so a rider who is also airborne shows "Riding" and a
            // swimmer is never shown as "Airborne".
            Motion = p.IsRiding() ? "Riding"
                : p.IsSwimming() ? "Swimming"
                : p.IsDebugFlying() ? "Debug flying"
                : p.IsAttached() ? "Attached"
                : !p.IsOnGround() ? "Airborne"
                : p.IsRunning() ? "Running"
                : "Foot (non-run)";

            // A new or lost ship drops the ship baseline and travel anchor, so the gap between two
            // ships is never counted as ship travel.
            Ship resolvedShip = ResolveShip(p);
            if (resolvedShip != ship)
            {
                ship = resolvedShip;
                hasShipBaseline = false;
                hasShipTravelAnchor = false;
                Squirrel.Note("Ship reference changed: " + (ship ? ship.name : "none"));
            }
            ShipStatus = ship ? ((p.GetControlledShip() == ship) ? "Helm" : "Passenger/deck candidate") : "None";

            if (ship)
            {
                Vector3 shipPosition = ship.transform.position;
                if (Finite(shipPosition))
                {
                    if (!hasShipTravelAnchor)
                    {
                        shipTravelAnchor = shipPosition;
                        hasShipTravelAnchor = true;
                    }
                    // lastSampleTime still holds the previous frame's time here. After a gap of 1
                    // s or more the ship step is skipped, but the baseline below still moves on.
                    if (hasShipBaseline && Time.unscaledTime - lastSampleTime < 1.0f)
                    {
                        double shipRaw = Horizontal(lastShipPosition, shipPosition);
                        // A frame step over 50 m is logged and dropped, yet lastShipPosition still
                        // takes the new position, so tracking resumes from there.
                        if (shipRaw <= 50.0)
                        {
                            shipDiagnosticMeters += shipRaw;
                        }
                        else
                        {
                            Squirrel.Note("Ship jump rejected: " + shipRaw.ToString("F2") + "m");
                        }
                    }
                    lastShipPosition = shipPosition;
                    hasShipBaseline = true;
                }
                else
                {
                    hasShipBaseline = false;
                }
            }

            if (Running)
            {
                // The first running sample after a start, resume or invalidate only sets the
                // segment start; it adds nothing.
                if (!hasBaseline)
                {
                    startPosition = position;
                    lastPosition = position;
                    hasBaseline = true;
                }
                else
                {
                    double dt = Time.unscaledTime - lastSampleTime;
                    double raw = Horizontal(lastPosition, position);
                    // The input thresholds use a squared magnitude of 0.0025, which is a
                    // move-direction length of 0.05.
                    Vector3 input = p.GetMoveDir();
                    bool plainFoot = !ship && !p.IsSwimming() && !p.IsRiding() && !p.IsAttached() && !p.IsDebugFlying() && p.IsOnGround();
                    bool idle = plainFoot && input.sqrMagnitude < 0.0025f;
                    bool furnitureIdle = !ship && p.IsAttached() && !p.IsRiding() && !p.IsSwimming() && input.sqrMagnitude < 0.0025f;
                    bool aboard = ship && !p.IsSwimming();
                    bool movedOnShip = aboard && !p.IsAttached() && input.sqrMagnitude >= 0.0025f;
                    // Ship travel is measured from the anchor, not frame to frame. A ship drifting
                    // 0.1 m a frame becomes travelling on the fourth frame, once it is 0.4 m from
                    // the anchor.
                    bool shipTravelling = aboard && hasShipTravelAnchor && Horizontal(shipTravelAnchor, ship.transform.position) >= 0.35;
                    // A transition is entering or leaving furniture-idle or ship-aboard state
                    // since the last running sample.
                    bool transition = furnitureIdle != lastFurnitureIdle || aboard != lastAboardShip;
                    lastFurnitureIdle = furnitureIdle;
                    lastAboardShip = aboard;
                    // The branches are tried in order and only the first one applies. A gap over 1
                    // s, or a step over max(5, 45·dt), is a jump. At dt 0.02 the limit is 5 m; at
                    // dt 0.5 it is 22.5 m. A jump interrupts the measurement.
                    if (dt > 1.0 || raw > Math.Max(5.0, 45.0 * dt))
                    {
                        Squirrel.Note("Position discontinuity rejected: " + raw.ToString("F2") + "m / " + dt.ToString("F3") + "s");
                        Invalidate("Position discontinuity", true);
                    }
                    else if (idle)
                    {
                        // Idle drift is logged and the baseline moves past it, so the drift can
                        // never reach the path later.
                        rejectedIdleRawMeters += raw;
                        lastPosition = position;
                    }
                    else if (furnitureIdle)
                    {
                        rejectedFurnitureMeters += raw;
                        lastPosition = position;
                    }
                    else if (transition)
                    {
                        // The step that crosses a state change is skipped without any counter.
                        lastPosition = position;
                    }
                    else if (aboard && !movedOnShip && !shipTravelling)
                    {
                        // rawStep is used here because raw is measured from the unchanged
                        // lastPosition and would count the same drift again each frame. Since
                        // lastPosition stays put, the next counted step measures from the last
                        // counted position.
                        rejectedShipRockMeters += rawStep;
                    }
                    else
                    {
                        // A passenger on a travelling ship needs at least 0.35 m, and plain foot
                        // uses MinFootStep clamped to 0–0.25 (a setting of 0.5 becomes 0.25);
                        // everything else needs 0. A shorter step keeps lastPosition, so small
                        // moves pile up: at 0.01 m a frame against 0.02, 0.02 m is added every
                        // second frame.
                        double minimum = aboard && !movedOnShip ? 0.35 : plainFoot && Plugin.Instance != null
                            ? Math.Max(0.0, Math.Min(0.25, Plugin.Instance.MinFootStep.Value)) : 0.0;
                        if (raw >= minimum)
                        {
                            PathMeters += raw;
                            // Displacement is the straight horizontal line from this segment's
                            // start, not a sum of steps.
                            DisplacementMeters = Horizontal(startPosition, position);
                            lastPosition = position;
                            if (aboard && hasShipTravelAnchor)
                            {
                                // Moving the anchor means the ship must again get 0.35 m from here
                                // before a standing passenger counts as travelling.
                                shipTravelAnchor = ship.transform.position;
                            }
                        }
                    }
                }
            }

            // Early returns skip this line, but each of them went through Invalidate, which sets
            // the same time.
            lastSampleTime = Time.unscaledTime;
            // Zero vectors stand in when there is no ship anchor, and a timeScale of 0 is reported
            // as the game being paused.
            Squirrel.Snapshot(Motion, ShipStatus, PathMeters, DisplacementMeters,
                rejectedIdleRawMeters, rejectedFurnitureMeters, rejectedShipRockMeters,
                position, ship && hasShipTravelAnchor ? ship.transform.position : Vector3.zero,
                ship && hasShipTravelAnchor ? shipTravelAnchor : Vector3.zero, ship && hasShipTravelAnchor, Running, Time.timeScale == 0.0f);
        }

        /// <summary>
        /// The order is: the ship the player controls, then the ship they stand on, then the local
        /// ship if it contains the player.
        /// </summary>
        private static Ship ResolveShip(Player p)
        {
            Ship controlled = p.GetControlledShip();
            if (controlled) return controlled;
            Ship standing = p.GetStandingOnShip();
            if (standing) return standing;
            Ship local = Ship.GetLocalShip();
            if (local && local.IsPlayerInBoat(p)) return local;
            return null;
        }

        /// <summary>
        /// Every call in this file passes true for pauseManual. PathMeters and the rejected
        /// counters are kept; only baselines and the displayed state reset.
        /// </summary>
        private void Invalidate(string reason, bool pauseManual)
        {
            if (pauseManual && Running)
            {
                Running = false;
                Interrupted = true;
            }
            // The note is logged only if something was valid before, so repeated invalid frames
            // log once.
            if (hasBaseline || hasShipBaseline || HasPlayer)
            {
                Squirrel.Note(reason);
            }
            hasBaseline = false;
            lastFurnitureIdle = false;
            lastAboardShip = false;
            hasRawPosition = false;
            hasShipTravelAnchor = false;
            hasShipBaseline = false;
            HasPlayer = false;
            Motion = "Unavailable";
            ShipStatus = "None";
            // Resetting the time here makes the next dt count from the invalidation, not from the
            // last good sample.
            lastSampleTime = Time.unscaledTime;
        }

        /// <summary>
        /// Height is ignored and the math runs in double. From (0, 5, 0) to (3, 100, 4) the result
        /// is 5.
        /// </summary>
        internal static double Horizontal(Vector3 a, Vector3 b)
        {
            double x = b.x - a.x;
            double z = b.z - a.z;
            return Math.Sqrt(x * x + z * z);
        }

        private static bool Finite(Vector3 p)
        {
            return !(float.IsNaN(p.x) || float.IsInfinity(p.x) || float.IsNaN(p.y) || float.IsInfinity(p.y)
                || float.IsNaN(p.z) || float.IsInfinity(p.z));
        }
    }

    /// <summary>
    /// Owns the diagnostic panel under the game HUD's root object. Ensure builds it or rebuilds it
    /// when the HUD instance changes, Refresh writes the text, and Dispose destroys it. Enabled is
    /// flipped by the show/hide shortcut.
    /// </summary>
    internal sealed class MeasurementHud
    {
        private Hud owner;
        private GameObject root;
        private TextMeshProUGUI label;
        private Image background;
        private MeterheimDragHandler dragHandler;

        internal bool Enabled = true;

        internal void Ensure()
        {
            Hud hud = Hud.instance;
            // Without a HUD root any old panel is destroyed, and Ensure tries again next frame.
            if (!hud || !hud.m_rootObject)
            {
                Dispose();
                return;
            }
            // Nothing is done when a panel already exists for this same HUD instance, so calling
            // this every frame costs little.
            if (root && owner == hud)
            {
                return;
            }

            Dispose();
            owner = hud;
            root = new GameObject("Meterheim_010_DiagnosticPanel", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            root.transform.SetParent(owner.m_rootObject.transform, false);
            RectTransform rootRect = root.GetComponent<RectTransform>();
            // Anchor and pivot sit at the top-right corner, so anchoredPosition is an offset from
            // that corner: negative x moves left and negative y moves down, as in the default
            // (-18, -300).
            rootRect.anchorMin = new Vector2(1.0f, 1.0f);
            rootRect.anchorMax = new Vector2(1.0f, 1.0f);
            rootRect.pivot = new Vector2(1.0f, 1.0f);
            rootRect.anchoredPosition = Plugin.Instance != null ? Plugin.Instance.GetHudPosition() : new Vector2(-18f, -300f);
            rootRect.sizeDelta = new Vector2(265f, 185f);
            background = root.GetComponent<Image>();
            background.color = new Color(0.10f, 0.085f, 0.07f, 0.79f);
            // Off at build time; UpdateDragAvailability turns it on only while the menu is
            // visible, so the panel does not catch clicks during play.
            background.raycastTarget = false;
            dragHandler = root.AddComponent<MeterheimDragHandler>();
            dragHandler.Initialize(rootRect);
            // A saved position that is outside the current parent is pulled back inside before the
            // first frame.
            dragHandler.ClampCurrentPosition();

            GameObject textObject = new GameObject("Meterheim_Text", typeof(RectTransform), typeof(CanvasRenderer));
            // The text object stays inactive while it is being configured and is switched on at
            // the end.
            textObject.SetActive(false);
            textObject.transform.SetParent(root.transform, false);
            RectTransform textRect = textObject.GetComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = new Vector2(12f, 8f);
            textRect.offsetMax = new Vector2(-8f, -8f);
            label = textObject.AddComponent<TextMeshProUGUI>();
            // The font and material are borrowed from an existing HUD text, the hover name first
            // and then the gamepad name. If neither has a font, the TextMeshPro default is used.
            TMP_Text sample = owner.m_hoverName ? owner.m_hoverName : owner.m_gpName;
            if (sample && sample.font)
            {
                label.font = sample.font;
                label.fontSharedMaterial = sample.fontSharedMaterial;
            }
            label.fontSize = 16f;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.alignment = TextAlignmentOptions.TopLeft;
            label.color = new Color(0.95f, 0.83f, 0.59f, 1.0f);
            // Rich text is off, so names with angle brackets are shown literally.
            label.richText = false;
            label.raycastTarget = false;
            textObject.SetActive(true);
        }

        // HUD 拖动：只有菜单打开时拖动把手才生效（避免误触）
        internal void UpdateDragAvailability()
        {
            if (background)
            {
                // This runs every frame, so the panel's hit area follows menu visibility from one
                // frame to the next.
                background.raycastTarget = Menu.IsVisible();
            }
        }

        internal void Refresh(MeasurementEngine measure, TargetMeasurementService target, bool coordinates, bool targetEnabled)
        {
            if (!root)
            {
                return;
            }

            // The panel is hidden when it is toggled off, when the game HUD is hidden, or when the
            // engine has no valid player. Comparing against activeSelf avoids calling SetActive
            // every refresh.
            bool shouldShow = Enabled && owner && owner.IsVisible() && measure.HasPlayer;
            if (root.activeSelf != shouldShow)
            {
                root.SetActive(shouldShow);
            }
            if (!shouldShow || !label)
            {
                return;
            }

            // Running takes priority, and INTERRUPTED shows only when Invalidate stopped a running
            // measurement.
            string state = measure.Running ? "MEASURING" : measure.Interrupted ? "INTERRUPTED" : "PAUSED";
            string targetValue;
            string targetObject;
            if (!targetEnabled)
            {
                targetValue = "OFF";
                targetObject = "OFF";
            }
            else if (target.HasTarget)
            {
                targetValue = Format(target.HorizontalMeters) + " m";
                targetObject = target.TargetName;
            }
            else
            {
                targetValue = "---";
                targetObject = "---";
            }
            // The Ship line shows the ship total across all ships, which Reset does not clear.
            label.text = "METERHEIM 1.0.0  [" + state + "]\n"
                       + "Traveled: " + Format(measure.PathMeters) + " m\n"
                       + "Direct: " + Format(measure.DisplacementMeters) + " m\n"
                       + "Target: " + targetValue + "\n"
                       + "Object: " + targetObject + "\n"
                       + "Motion: " + measure.Motion + "\n"
                       + "Ship: " + measure.ShipStatus + " (" + Format(measure.ShipDiagnosticMeters) + " m)"
                       + (coordinates
                           ? "\nXYZ: " + measure.Position.x.ToString("F1", CultureInfo.InvariantCulture)
                             + ", " + measure.Position.y.ToString("F1", CultureInfo.InvariantCulture)
                             + ", " + measure.Position.z.ToString("F1", CultureInfo.InvariantCulture)
                           : "");
        }

        private static string Format(double value)
        {
            // The invariant culture keeps a dot as the decimal separator in every locale; 12.5
            // becomes "12.500".
            return value.ToString("F3", CultureInfo.InvariantCulture);
        }

        internal void Dispose()
        {
            // This also works when nothing was built, and nulling owner makes the next Ensure
            // rebuild.
            if (root)
            {
                UnityEngine.Object.Destroy(root);
            }
            root = null;
            label = null;
            background = null;
            dragHandler = null;
            owner = null;
        }
    }

    // Meterheim 的独立拖拽处理器：只处理自己的 HUD，不使用 Valheim Hotbar。
    internal sealed class MeterheimDragHandler : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// The panel and its parent are cached by Initialize. Positions are kept in the parent's
        /// local space.
        /// </summary>
        private RectTransform panel;
        private RectTransform parent;
        private Vector2 pointerAtStart;
        private Vector2 panelAtStart;
        private bool dragging;

        /// <summary>
        /// The parent is read once here, so this must run after the panel has been parented, as
        /// Ensure does.
        /// </summary>
        internal void Initialize(RectTransform target)
        {
            panel = target;
            parent = target.parent as RectTransform;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // Clearing the flag first means a refused start also blocks the OnDrag and OnEndDrag
            // calls that follow.
            dragging = false;
            if (!Menu.IsVisible() || eventData.button != PointerEventData.InputButton.Left || !parent)
            {
                return;
            }
            // The pointer is converted into the parent's local space, the same space as
            // anchoredPosition.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, eventData.position, eventData.pressEventCamera, out pointerAtStart))
            {
                return;
            }
            panelAtStart = panel.anchoredPosition;
            dragging = true;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!dragging || !Menu.IsVisible() || !panel || !parent)
            {
                return;
            }
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, eventData.position, eventData.pressEventCamera, out Vector2 current))
            {
                return;
            }
            // The panel moves by the pointer's offset since the drag began: a start of (-18, -300)
            // and a pointer move of (-40, 10) gives (-58, -290), before clamping.
            Vector2 next = panelAtStart + (current - pointerAtStart);
            panel.anchoredPosition = Clamp(next);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!dragging)
            {
                return;
            }
            dragging = false;
            // The position is saved only once, at the end of a drag that actually started.
            if (panel && Plugin.Instance != null)
            {
                Plugin.Instance.SaveHudPosition(panel.anchoredPosition);
            }
        }

        internal void ClampCurrentPosition()
        {
            if (panel)
            {
                panel.anchoredPosition = Clamp(panel.anchoredPosition);
            }
        }

        /// <summary>
        /// Assumes the top-right anchor and pivot that Ensure sets. If the parent has no size yet,
        /// the position is returned unchanged.
        /// </summary>
        private Vector2 Clamp(Vector2 position)
        {
            if (!panel || !parent || parent.rect.width <= 0.0f || parent.rect.height <= 0.0f)
            {
                return position;
            }

            // For a 1920-wide parent and a 265-wide panel, x is kept in [-1655, 0]. A panel wider
            // than its parent is pinned to the corner.
            float minX = -Mathf.Max(0.0f, parent.rect.width - panel.rect.width);
            float minY = -Mathf.Max(0.0f, parent.rect.height - panel.rect.height);
            return new Vector2(Mathf.Clamp(position.x, minX, 0.0f), Mathf.Clamp(position.y, minY, 0.0f));
        }
    }

    [BepInPlugin("ZallaTra.Meterheim", "Meterheim", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static access point for the engine and the drag handler to reach config values; it is
        /// cleared in OnDestroy.
        /// </summary>
        internal static Plugin Instance { get; private set; }

        private readonly MeasurementEngine engine = new MeasurementEngine();
        private readonly MeasurementHud hud = new MeasurementHud();
        private readonly TargetMeasurementService target = new TargetMeasurementService();

        internal ConfigEntry<bool> ModEnabled;
        internal ConfigEntry<KeyboardShortcut> ToggleMeasure;
        internal ConfigEntry<KeyboardShortcut> ResetMeasure;
        internal ConfigEntry<KeyboardShortcut> ToggleHud;
        internal ConfigEntry<bool> Diagnostics;
        internal ConfigEntry<bool> VerboseDiagnostics;
        internal ConfigEntry<bool> ShowCoordinates;

        internal ConfigEntry<float> HudPositionX;
        internal ConfigEntry<float> HudPositionY;
        internal ConfigEntry<bool> ResetHudPosition;

        internal ConfigEntry<float> MinFootStep;
        internal ConfigEntry<bool> TargetEnabled;
        internal ConfigEntry<float> TargetMaxRange;
        /// <summary>
        /// Unscaled time of the next allowed HUD text refresh.
        /// </summary>
        private float nextHudUpdate;

        /// <summary>
        /// Binds all config entries, applies a one-shot HUD position reset, and sets up logging.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            ModEnabled = Config.Bind("00 General", "Enabled", true, "Enable or disable all Meterheim measurement functions and the HUD.");

            ToggleMeasure = Config.Bind("01 Controls", "StartPause", new KeyboardShortcut(KeyCode.F1), "Start, pause or resume a measurement.");
            // Reset and ShowHide share F1 with a modifier; Update tries them before the plain
            // start/pause key.
            ResetMeasure = Config.Bind("01 Controls", "Reset", new KeyboardShortcut(KeyCode.F1, KeyCode.LeftShift), "Reset the manual measurement.");
            ToggleHud = Config.Bind("01 Controls", "ShowHide", new KeyboardShortcut(KeyCode.F1, KeyCode.LeftControl), "Show or hide the measurement HUD.");

            // The tag object marks these entries as not browsable for a configuration manager that
            // reads it.
            HudPositionX = Config.Bind("02 HUD", "PositionX", -18.0f, new ConfigDescription("Saved HUD horizontal position.", null, new ConfigurationManagerAttributes { Browsable = false }));
            HudPositionY = Config.Bind("02 HUD", "PositionY", -300.0f, new ConfigDescription("Saved HUD vertical position.", null, new ConfigurationManagerAttributes { Browsable = false }));
            ResetHudPosition = Config.Bind("02 HUD", "ResetHudPosition", false, new ConfigDescription("Restore the default HUD position on the next launch.", null, new ConfigurationManagerAttributes { Browsable = false }));

            MinFootStep = Config.Bind("03 Measurement", "FootStepAnchorMeters", 0.02f, "Minimum foot movement accumulated before the manual tape adds distance (meters). Default: 0.02.");

            TargetEnabled = Config.Bind("04 Target Measurement", "Enabled", true, "Enable crosshair-to-surface distance measurement.");
            TargetMaxRange = Config.Bind("04 Target Measurement", "MaximumRangeMeters", 100.0f, new ConfigDescription("Maximum crosshair raycast distance in meters.", new AcceptableValueRange<float>(1.0f, 500.0f)));

            // The reset is applied before any panel exists, so the first build uses the default,
            // and the flag clears itself.
            if (ResetHudPosition.Value)
            {
                HudPositionX.Value = -18.0f;
                HudPositionY.Value = -300.0f;
                ResetHudPosition.Value = false;
            }

            Diagnostics = Config.Bind("99 Diagnostics", "Enabled", false, "Log transitions, controls and rejected movement events.");
            VerboseDiagnostics = Config.Bind("99 Diagnostics", "VerboseMovementSnapshots", false, "Log detailed movement snapshots every two seconds (very chatty).");
            ShowCoordinates = Config.Bind("99 Diagnostics", "ShowCoordinates", true, "Show player coordinates in the diagnostic HUD.");
            // Until this runs, Squirrel.Note logs nothing because its toggle is null.
            Squirrel.Initialize(Logger, Diagnostics, VerboseDiagnostics);
            Logger.LogInfo("Meterheim 1.0.0 loaded.");
        }

        private void Update()
        {
            if (!ModEnabled.Value)
            {
                return;
            }
            if (!InputGuard.AllowMeasurementKeys())
            {
                return;
            }
            // With else-if, at most one action runs per frame, and the modified shortcuts are
            // tried before the plain start/pause key.
            if (ResetMeasure.Value.IsDown())
            {
                engine.Reset();
            }
            else if (ToggleHud.Value.IsDown())
            {
                hud.Enabled = !hud.Enabled;
            }
            else if (ToggleMeasure.Value.IsDown())
            {
                engine.Toggle();
            }
        }

        private void LateUpdate()
        {
            // While disabled, this runs every frame: a running measurement is paused with its
            // totals kept, and the target and panel are cleared.
            if (!ModEnabled.Value)
            {
                if (engine.Running)
                {
                    engine.Toggle();
                }
                target.Clear();
                hud.Dispose();
                return;
            }

            // The engine is sampled before the HUD, so a refresh shows this frame's values.
            engine.Sample();
            target.Sample(TargetEnabled.Value, TargetMaxRange.Value);
            hud.Ensure();
            hud.UpdateDragAvailability();
            // The text is rebuilt at most every 0.15 s of unscaled time, so it keeps refreshing
            // while the game is paused.
            if (Time.unscaledTime >= nextHudUpdate)
            {
                nextHudUpdate = Time.unscaledTime + 0.15f;
                hud.Refresh(engine, target, ShowCoordinates.Value, TargetEnabled.Value);
            }
        }

        private void OnDestroy()
        {
            target.Clear();
            hud.Dispose();
            // Instance is cleared only if it still points at this object.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        internal Vector2 GetHudPosition()
        {
            return new Vector2(HudPositionX.Value, HudPositionY.Value);
        }

        /// <summary>
        /// Called by the drag handler when a drag ends; writing the entries also changes what
        /// GetHudPosition returns on the next build.
        /// </summary>
        internal void SaveHudPosition(Vector2 position)
        {
            HudPositionX.Value = position.x;
            HudPositionY.Value = position.y;
        }
    }

    /// <summary>
    /// Nullable field; a null value leaves the default behaviour.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? Browsable;
    }

    /// <summary>
    /// Diagnostic logger shared through static state. Note logs only when Diagnostics is on, and
    /// Snapshot logs only when VerboseMovementSnapshots is on.
    /// </summary>
    internal static class Squirrel
    {
        private static ManualLogSource logger;
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<bool> verbose;
        private static float nextSnapshot;

        internal static void Initialize(ManualLogSource source, ConfigEntry<bool> diagnosticToggle, ConfigEntry<bool> verboseToggle)
        {
            logger = source;
            enabled = diagnosticToggle;
            verbose = verboseToggle;
        }

        internal static void Note(string message)
        {
            if (enabled != null && enabled.Value)
            {
                // The null-conditional call means nothing is logged before Initialize has supplied
                // a logger.
                logger?.LogInfo("[Squirrel] " + message);
            }
        }

        internal static void Snapshot(string motion, string ship, double path, double displacement, double rejectedIdle, double rejectedFurniture, double rejectedShipRock, Vector3 playerPosition, Vector3 shipPosition, Vector3 shipAnchor, bool hasShip, bool meterheimRunning, bool gamePaused)
        {
            // At most one snapshot every two seconds of unscaled time, however often Sample calls
            // this.
            if (verbose == null || !verbose.Value || Time.unscaledTime < nextSnapshot)
            {
                return;
            }
            nextSnapshot = Time.unscaledTime + 2.0f;
            // Ship progress is the horizontal distance from the ship to its travel anchor, the
            // same distance the engine compares with 0.35 m; it is 0 when there is no anchor.
            float shipProgress = hasShip ? Vector2.Distance(new Vector2(shipPosition.x, shipPosition.z), new Vector2(shipAnchor.x, shipAnchor.z)) : 0.0f;
            logger?.LogInfo("[Squirrel] Motion=" + motion + ", Ship=" + ship + ", "
                + string.Format("MeterheimRunning={0}, GamePaused={1}, ", meterheimRunning, gamePaused)
                + string.Format("Path={0:F3}, Direct={1:F3}, ", path, displacement)
                + string.Format("IgnoredIdleRaw={0:F3}, ", rejectedIdle)
                + string.Format("IgnoredFurnitureRaw={0:F3}, ", rejectedFurniture)
                + string.Format("IgnoredShipRockRaw={0:F3}, ", rejectedShipRock)
                + string.Format("PlayerXZ=({0:F3}, {1:F3}), ", playerPosition.x, playerPosition.z)
                + "ShipXZ=" + (hasShip ? string.Format("({0:F3}, {1:F3})", shipPosition.x, shipPosition.z) : "None") + ", "
                + "ShipAnchorXZ=" + (hasShip ? string.Format("({0:F3}, {1:F3})", shipAnchor.x, shipAnchor.z) : "None") + ", "
                + string.Format("ShipProgress={0:F3}", shipProgress));
        }
    }
}
