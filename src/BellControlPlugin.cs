/*
 * Lets the host decide with F8, or with the panel's button, whether guests may ring the bell.
 * Harmony prefixes on the bell's server-side command handlers enforce that choice. Each frame,
 * Update tracks host status and resets the permission, the panel and the anchor search whenever
 * hosting starts or stops. It then builds the panel on demand and places it beside the in-game
 * Emote badge or at a fixed corner. The static GuestsMayRing is the state shared between the
 * plugin instance and the patches, and it is always false at load and after every hosting change.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace StonewardsBellControl
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class BellControlPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchSelf removes only this plugin's patches.
        /// </summary>
        public const string PluginGuid = "dev.stonewards.bellcontrol";
        public const string PluginName = "Stonewards Bell Lock";
        public const string PluginVersion = "0.1.1";

        private BepInEx.Configuration.ConfigEntry<PanelCorner> _anchor;
        private BepInEx.Configuration.ConfigEntry<int> _horizontalOffset;
        private BepInEx.Configuration.ConfigEntry<int> _verticalOffset;
        private BepInEx.Configuration.ConfigEntry<float> _scale;
        private BepInEx.Configuration.ConfigEntry<bool> _avoidGoldCounter;
        private BepInEx.Configuration.ConfigEntry<int> _layoutRevision;
        private BepInEx.Configuration.ConfigEntry<bool> _followEmote;
        private BepInEx.Configuration.ConfigEntry<int> _emoteGap;
        private BepInEx.Configuration.ConfigEntry<int> _emoteHorizontalAdjust;
        private EmoteHudAnchor _emoteHud;

        private Harmony _harmony;
        private BellControlPanel _panel;
        private bool _wasHosting;
        /// <summary>
        /// Once panel creation fails, this stops further attempts until hosting status changes.
        /// </summary>
        private bool _uiUnavailable;
        /// <summary>
        /// Set when the Emote badge cannot be found in time; the fixed layout is then used until
        /// hosting changes.
        /// </summary>
        private bool _anchorFallbackLocked;
        private bool _anchorSearchStarted;
        /// <summary>
        /// Deadline for finding the Emote badge, set 8 unscaled seconds after the first gameplay
        /// frame.
        /// </summary>
        private float _anchorDeadline;

        private const float AnchorResolutionTimeout = 8f;
        internal static bool GuestsMayRing { get; private set; }
        /// <summary>
        /// Both server and client active means the game is running as host; a pure client or a
        /// server-only process gives false.
        /// </summary>
        private static bool IsHost => NetworkServer.active && NetworkClient.active;

        private void Awake()
        {
            _anchor = Config.Bind(
                "Appearance", "Anchor", PanelCorner.BottomLeft,
                "Corner used to position the Bell Control panel.");
            _horizontalOffset = Config.Bind(
                "Appearance", "HorizontalOffset", 26,
                "Distance inward from the selected left/right screen edge, in reference-resolution units.");
            _verticalOffset = Config.Bind(
                "Appearance", "VerticalOffset", 80,
                "Distance inward from the selected top/bottom screen edge, in actual screen pixels.");
            _avoidGoldCounter = Config.Bind(
                "Appearance", "AvoidGoldCounter", true,
                "Keep the Bell Control panel below the native gold counter when anchored TopRight.");
            _followEmote = Config.Bind(
                "Appearance", "FollowEmote", true,
                "Follow the in-game Emote shortcut. Panel stays hidden until positioned, avoiding startup jumps.");
            _emoteGap = Config.Bind(
                "Appearance", "EmoteGap", 12,
                "Gap in physical pixels between Emote and the Bell Control panel.");
            _emoteHorizontalAdjust = Config.Bind(
                "Appearance", "EmoteHorizontalAdjust", 0,
                "Horizontal adjustment in physical pixels relative to the Emote shortcut.");
            _emoteHud = new EmoteHudAnchor(Logger);
            _scale = Config.Bind("Appearance", "Scale", 1f,
                new BepInEx.Configuration.ConfigDescription("Panel scale (0.65 - 1.60).", new BepInEx.Configuration.AcceptableValueRange<float>(0.65f, 1.6f)));
            _layoutRevision = Config.Bind("Appearance", "LayoutRevision", 0, "Internal layout migration version. Leave unchanged.");
            // Runs after every Bind, because it reads and rewrites those entries.
            MigrateLayoutIfNeeded();
            GuestsMayRing = false;

            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(BellControlPlugin).Assembly);
            Logger.LogInfo("Bell Lock loaded. Host: F8 toggles guest access to the bell.");
        }

        /// <summary>
        /// Below revision 2, it moves only specific old default combinations to the current
        /// defaults and leaves custom values alone. It then re-enables FollowEmote if the layout
        /// matches a default, stores revision 4 and saves, so it runs once. Example: TopRight, 14,
        /// 132 becomes BottomLeft, 26, 80, and FollowEmote turns on.
        /// </summary>
        private void MigrateLayoutIfNeeded()
        {
            if (_layoutRevision.Value >= 4) return;
            if (_layoutRevision.Value < 2)
            {
                if (_anchor.Value == PanelCorner.TopRight && _horizontalOffset.Value == 14 &&
                    (_verticalOffset.Value == 80 || _verticalOffset.Value == 132 || _verticalOffset.Value == 200))
                {
                    _anchor.Value = PanelCorner.BottomLeft; _horizontalOffset.Value = 26; _verticalOffset.Value = 80;
                }
                else if (_anchor.Value == PanelCorner.BottomLeft && _horizontalOffset.Value == 14 && _verticalOffset.Value == 146)
                {
                    _horizontalOffset.Value = 26; _verticalOffset.Value = 80;
                }
            }
            if (_anchor.Value == PanelCorner.BottomLeft && _emoteGap.Value == 12 && _emoteHorizontalAdjust.Value == 0 &&
                ((_horizontalOffset.Value == 14 && _verticalOffset.Value == 92) || (_horizontalOffset.Value == 26 && _verticalOffset.Value == 80)))
            {
                _followEmote.Value = true;
                Logger.LogInfo("Restored automatic Emote positioning with no visible startup jump.");
            }
            _layoutRevision.Value = 4;
            Config.Save();
        }

        private void Update()
        {
            bool hosting = IsHost;
            if (hosting != _wasHosting)
            {
                // Any change in hosting blocks guests again and discards the panel and anchor
                // search state, so each session starts fresh.
                GuestsMayRing = false;
                _wasHosting = hosting;
                _uiUnavailable = false;
                _anchorFallbackLocked = false;
                _anchorSearchStarted = false;
                _anchorDeadline = 0f;
                if (_emoteHud != null) _emoteHud.Reset();
                DisposePanel();
            }

            // Non-hosts get no panel and no F8 handling.
            if (!hosting) return;

            // Keyboard.current is null when no keyboard is present.
            if (Keyboard.current != null && Keyboard.current.f8Key.wasPressedThisFrame)
                ToggleGuests();

            // Built on demand, and rebuilt if the canvas was destroyed elsewhere so that IsAlive
            // reads false.
            if (_panel == null || !_panel.IsAlive)
            {
                if (_uiUnavailable) return;
                try
                {
                    _panel = new BellControlPanel(ToggleGuests);
                    _panel.SetAllowed(GuestsMayRing);
                }
                catch (Exception ex)
                {
                    // Prevents rebuilding every frame; the F8 check above still works without a
                    // panel.
                    _uiUnavailable = true;
                    DisposePanel();
                    Logger.LogError("Failed to create Bell Lock Canvas; F8 still works: " + ex);
                    return;
                }
            }

            bool requiresEmoteAnchor = _followEmote.Value && _anchor.Value == PanelCorner.BottomLeft;
            Rect? badgeBounds = null;
            bool showPanel = true;
            if (requiresEmoteAnchor && !_anchorFallbackLocked)
            {
                InputManager inputManager = InputManager.Instance;
                bool isGameplay = inputManager != null &&
                    (inputManager.CurrentInputState == InputManager.InputState.Default ||
                     inputManager.CurrentInputState == InputManager.InputState.Move);
                // Until gameplay input first appears, the panel stays hidden and the timeout has
                // not started.
                if (!isGameplay && !_anchorSearchStarted)
                {
                    showPanel = false;
                }
                else
                {
                    if (!_anchorSearchStarted)
                    {
                        _anchorSearchStarted = true;
                        _anchorDeadline = Time.unscaledTime + AnchorResolutionTimeout;
                    }
                    _emoteHud.RefreshIfNeeded();
                    // Found bounds are used directly. A badge that was located before but is
                    // missing now hides the panel with no time limit. Otherwise the panel hides
                    // until the deadline and then falls back.
                    if (_emoteHud.TryGetBadgeBounds(out Rect bounds)) badgeBounds = bounds;
                    else if (_emoteHud.WasLocated) showPanel = false;
                    else if (Time.unscaledTime < _anchorDeadline) showPanel = false;
                    else
                    {
                        _anchorFallbackLocked = true;
                        Logger.LogWarning("Emote HUD unavailable; using fixed layout for this session.");
                    }
                }
            }
            // Hidden frames skip layout, so the panel keeps its last position.
            if (showPanel)
            {
                _panel.UpdateLayout(_anchor.Value, _horizontalOffset.Value, _verticalOffset.Value,
                    _scale.Value, _avoidGoldCounter.Value, badgeBounds, _emoteGap.Value, _emoteHorizontalAdjust.Value);
            }
            _panel.SetVisible(showPanel);
            // Called after SetVisible so that the raycaster matches the visibility chosen this
            // frame.
            _panel.UpdateInteraction();
        }

        private void ToggleGuests()
        {
            // Guarded here because both the F8 key and the panel button reach this method.
            if (!IsHost) return;
            GuestsMayRing = !GuestsMayRing;
            if (_panel != null && _panel.IsAlive) _panel.SetAllowed(GuestsMayRing);
            Logger.LogInfo(GuestsMayRing ? "Guest access to the bell ENABLED." : "Guest access to the bell DISABLED.");
        }

        private void DisposePanel()
        {
            if (_panel == null) return;
            _panel.Dispose();
            _panel = null;
        }

        /// <summary>
        /// The target is the server-side invoke method for the ring command, so the check runs
        /// where the command executes. Returning false skips the original. The host's own commands
        /// arrive on its local connection and always run.
        /// </summary>
        [HarmonyPatch(typeof(Bell), "InvokeUserCode_CmdTryRing__FirstPersonController")]
        private static class GuestBellRingPatch
        {
            /// <summary>
            /// Harmony fills senderConnection by matching the parameter name of the patched method.
            /// Without an active server, the original always runs.
            /// </summary>
            [HarmonyPrefix]
            private static bool Prefix(NetworkConnectionToClient senderConnection) =>
                !NetworkServer.active || GuestsMayRing || senderConnection == NetworkServer.localConnection;
        }

        /// <summary>
        /// The animation command uses the same rule, so a blocked guest's ring animation is skipped
        /// along with the ring.
        /// </summary>
        [HarmonyPatch(typeof(Bell), "InvokeUserCode_CmdStartAnimation__FirstPersonController")]
        private static class GuestBellAnimationPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(NetworkConnectionToClient senderConnection) =>
                !NetworkServer.active || GuestsMayRing || senderConnection == NetworkServer.localConnection;
        }

        private void OnDestroy()
        {
            DisposePanel();
            // The null-conditional call covers the case where Awake did not get as far as creating
            // the Harmony instance.
            _harmony?.UnpatchSelf();
        }
    }
}
