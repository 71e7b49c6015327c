/*
 * Builds and drives a small always-on-top overlay panel. The panel shows whether guests may ring
 * the bell and has a button that calls the toggle callback supplied at construction. The
 * constructor builds every piece as a child of one canvas, which starts hidden and does not take
 * clicks. The owner then calls SetAllowed, UpdateLayout, SetVisible and UpdateInteraction to keep
 * the panel's text, position, visibility and clickability current. Labels prefer the game's
 * Jersey10 font and otherwise fall back to another font, and UpdateInteraction retries the game
 * font every 4 seconds until it loads. Dispose destroys the canvas and everything under it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace StonewardsBellControl
{
    internal sealed class BellControlPanel : IDisposable
    {
        private readonly Action _onToggle;
        private readonly GameObject _canvasObject;
        private readonly Canvas _canvas;
        private readonly GraphicRaycaster _raycaster;
        private readonly RectTransform _panelRoot;
        private readonly Text _statusText;
        private readonly Text _actionText;
        private readonly Text _shortcutText;
        private readonly Image _statusBar;
        private readonly Image _buttonFill;
        private readonly Image _buttonFillCenter;
        /// <summary>
        /// Every Text created by AddText is kept here, so a game font found later can be applied to
        /// all labels at once.
        /// </summary>
        private readonly List<Text> _labels = new List<Text>();
        /// <summary>
        /// Unscaled time before which UpdateInteraction skips the font search; it starts at 0, so
        /// the first call searches straight away.
        /// </summary>
        private float _nextFontCheck;
        /// <summary>
        /// True once the labels use the game font; while it is true, the periodic font search is
        /// skipped.
        /// </summary>
        private bool _gameFontApplied;
        /// <summary>
        /// Mirrors _canvas.enabled, so SetVisible only touches the canvas when visibility actually
        /// changes.
        /// </summary>
        private bool _visible;

        /// <summary>
        /// Width and Height are the unscaled panel size in reference units, and every child
        /// coordinate below fits inside this 248×42 box.
        /// </summary>
        private const float Width = 248f;
        private const float Height = 42f;
        private const float EdgePadding = 6f;
        /// <summary>
        /// A minimum top offset in physical pixels, used only for the TopRight corner with
        /// gold-counter avoidance on; UpdateLayout divides it by the screen scale.
        /// </summary>
        private const float GoldSafeTopPixels = 200f;

        private static readonly Color PanelFrame = new Color(0.72f, 0.64f, 0.48f);
        private static readonly Color PanelBackground = new Color(0.07450981f, 0.09019608f, 0.1254902f, 0.97f);
        private static readonly Color PanelHeader = new Color(0.29803923f, 0.18039216f, 0.1882353f);
        private static readonly Color Divider = new Color(0.71f, 0.63f, 0.48f, 0.38f);
        private static readonly Color Heading = new Color(0.98f, 0.79f, 0.51f);
        private static readonly Color TextColor = new Color(0.98f, 0.9f, 0.76f);
        private static readonly Color Green = new Color(0.47f, 0.87f, 0.56f);
        private static readonly Color Red = new Color(1f, 0.52f, 0.5f);
        private static readonly Color ButtonFill = new Color(0.21568628f, 0.23137255f, 0.27058825f);
        private static readonly Color ButtonActive = new Color(0.30980393f, 0.22352941f, 0.23921569f);
        private static readonly Color ButtonOutline = new Color(0.69803923f, 0.6f, 0.37254903f);

        /// <summary>
        /// Unity's overloaded == reports destroyed objects as null, so this turns false once the
        /// canvas is destroyed, even though the fields still hold references.
        /// </summary>
        public bool IsAlive => _canvasObject != null && _panelRoot != null;

        public BellControlPanel(Action onToggle)
        {
            _onToggle = onToggle ?? throw new ArgumentNullException(nameof(onToggle));
            _canvasObject = new GameObject("Stonewards Bell Control Canvas", typeof(RectTransform));
            // Keeps the canvas across scene loads, so its lifetime is controlled only by Dispose.
            UnityEngine.Object.DontDestroyOnLoad(_canvasObject);
            _canvas = _canvasObject.AddComponent<Canvas>();
            // The canvas, and the raycaster below, start disabled so nothing shows or takes clicks
            // until SetVisible(true) and UpdateInteraction enable them.
            _canvas.enabled = false;
            _visible = false;
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 110;

            var scaler = _canvasObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // A 0.5 match makes the canvas scale the geometric mean of the width and height
            // ratios, which is the same fixedScale that UpdateLayout computes by hand.
            scaler.matchWidthOrHeight = 0.5f;
            _raycaster = _canvasObject.AddComponent<GraphicRaycaster>();
            _raycaster.enabled = false;

            Font gameFont = FindGameFont();
            // Recorded before the fallback is chosen, so the periodic retry runs only when the
            // real game font was missing.
            _gameFontApplied = gameFont != null;
            if (gameFont == null) gameFont = GetFallbackFont();
            // The owner catches this exception and stops trying to build the panel.
            if (gameFont == null) throw new InvalidOperationException("Neither a Stonewards font nor a fallback UI font was found.");

            // The root starts at the origin; UpdateLayout replaces its anchors, pivot, position
            // and scale.
            _panelRoot = CreateRect("Bell Control Window", _canvasObject.transform, 0f, 0f, Width, Height);

            // Two overlapping fills, one full height but 7 units narrower on each side and one
            // full width but 7 units shorter at top and bottom, leave notched corners that match
            // the stepped frame.
            AddSolid("Background Top", _panelRoot, 7f, 0f, 234f, Height, PanelBackground);
            AddSolid("Background Center", _panelRoot, 0f, 7f, Width, 28f, PanelBackground);
            AddSolid("Burgundy Title Top", _panelRoot, 7f, 2f, 51f, 38f, PanelHeader);
            AddSolid("Burgundy Title Center", _panelRoot, 2f, 7f, 56f, 28f, PanelHeader);
            // Drawn after the fills, because later siblings render on top.
            DrawWindowFrame(_panelRoot, Width, Height);

            AddText("Title", _panelRoot, gameFont, "BELL", 17, true, Heading,
                TextAnchor.MiddleLeft, 12f, 5f, Height, 31f);
            AddSolid("Divider", _panelRoot, 59f, 10f, 1f, 22f, Divider);
            // Starts red to match the "BLOCKED" default; SetAllowed overwrites both colours.
            _statusBar = AddSolid("Status Accent", _panelRoot, 65f, 13f, 3f, 17f, Red);
            _statusText = AddText("Status", _panelRoot, gameFont, "BLOCKED", 16, true, Red,
                TextAnchor.MiddleCenter, 71f, 5f, 69f, 31f);

            RectTransform buttonRect = CreateRect("Guest Permission Button", _panelRoot, 147f, 7f, 92f, 28f);
            _buttonFill = AddSolid("Button Top", buttonRect, 3f, 0f, 86f, 28f, ButtonFill);
            _buttonFillCenter = AddSolid("Button Center", buttonRect, 0f, 3f, 92f, 22f, ButtonFill);
            DrawButtonFrame(buttonRect, 92f, 28f);
            // Only this image takes raycasts, because AddSolid and AddText turn them off, so the
            // clickable area is its 86×28 rectangle.
            _buttonFill.raycastTarget = true;
            var button = buttonRect.gameObject.AddComponent<Button>();
            button.targetGraphic = _buttonFill;
            // With no transition, the button's colours come only from SetAllowed.
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(OnButtonClicked);

            _actionText = AddText("Action", buttonRect, gameFont, "ALLOW", 16, true, TextColor,
                TextAnchor.MiddleCenter, 5f, 0f, 57f, 28f);
            _shortcutText = AddText("Shortcut", buttonRect, gameFont, "F8", 12, true, Heading,
                TextAnchor.MiddleCenter, 64f, 0f, 22f, 28f);
        }

        /// <summary>
        /// The status shows the current state, while the button shows the action a click would
        /// perform; allowed uses green with the darker burgundy button fill.
        /// </summary>
        public void SetAllowed(bool allowed)
        {
            if (!IsAlive) return;
            _statusText.text = allowed ? "ALLOWED" : "BLOCKED";
            _statusText.color = allowed ? Green : Red;
            _statusBar.color = allowed ? Green : Red;
            _actionText.text = allowed ? "BLOCK" : "ALLOW";
            _shortcutText.text = "F8";
            _buttonFill.color = allowed ? ButtonActive : ButtonFill;
            _buttonFillCenter.color = allowed ? ButtonActive : ButtonFill;
        }

        /// <summary>
        /// Hiding always disables the raycaster, even if the panel was already hidden; only
        /// UpdateInteraction turns it back on.
        /// </summary>
        public void SetVisible(bool visible)
        {
            if (!IsAlive) return;
            if (_visible != visible)
            {
                _visible = visible;
                _canvas.enabled = visible;
            }
            if (!visible) _raycaster.enabled = false;
        }

        public void UpdateInteraction()
        {
            if (!IsAlive) return;
            // Clicks are accepted only while the panel is visible and the cursor is visible and
            // unlocked, so mouselook play is not captured.
            _raycaster.enabled = _visible && Cursor.visible && Cursor.lockState == CursorLockMode.None;
            if (_gameFontApplied || Time.unscaledTime < _nextFontCheck) return;
            // Limits the costly search over all loaded fonts to one try every 4 seconds of
            // unscaled time.
            _nextFontCheck = Time.unscaledTime + 4f;
            Font gameFont = FindGameFont();
            if (gameFont == null) return;
            for (int i = 0; i < _labels.Count; i++)
            {
                if (_labels[i] == null) continue;
                _labels[i].font = gameFont;
                // Normal style matches AddText, which never fakes bold on Jersey10 fonts, and
                // FindGameFont only returns those.
                _labels[i].fontStyle = FontStyle.Normal;
            }
            _gameFontApplied = true;
        }

        /// <summary>
        /// The horizontal offset is in reference units, while the vertical offset, the gold limit
        /// and the emote values are physical pixels that get divided by fixedScale.
        /// </summary>
        public void UpdateLayout(PanelCorner corner, int horizontalOffset, int verticalOffset,
            float requestedScale, bool avoidGoldCounter, Rect? emoteBadge, int emoteGapPixels, int emoteHorizontalAdjustPixels)
        {
            if (!IsAlive) return;
            // This matches the canvas scaler's factor; for example, at 2560×1440 both ratios are
            // 1.333, so fixedScale is 1.333 and the reference area is 1920×1080.
            float fixedScale = Mathf.Max(0.01f, Mathf.Sqrt(Mathf.Max(0.01f, Screen.width / 1920f) *
                                                           Mathf.Max(0.01f, Screen.height / 1080f)));
            float referenceWidth = Screen.width / fixedScale;
            float referenceHeight = Screen.height / fixedScale;
            // The requested scale is clamped to 0.65–1.6 and then shrunk if the panel plus 6-unit
            // padding would not fit the reference area.
            float scale = Mathf.Clamp(requestedScale, 0.65f, 1.6f);
            scale = Mathf.Min(scale, Mathf.Max(0.1f, (referenceWidth - EdgePadding * 2f) / Width),
                                     Mathf.Max(0.1f, (referenceHeight - EdgePadding * 2f) / Height));
            _panelRoot.localScale = Vector3.one * scale;
            bool right = corner == PanelCorner.TopRight || corner == PanelCorner.BottomRight;
            bool top = corner == PanelCorner.TopLeft || corner == PanelCorner.TopRight;
            var anchor = new Vector2(right ? 1f : 0f, top ? 1f : 0f);
            // Anchor and pivot sit on the same corner, so anchoredPosition measures from that
            // corner; right and top corners therefore need negative offsets.
            _panelRoot.anchorMin = anchor; _panelRoot.anchorMax = anchor; _panelRoot.pivot = anchor;
            // The Max keeps maxX at or above EdgePadding, so the Clamp calls below always have a
            // valid range.
            float maxX = Mathf.Max(EdgePadding, referenceWidth - Width * scale - EdgePadding);
            float maxY = Mathf.Max(EdgePadding, referenceHeight - Height * scale - EdgePadding);
            if (corner == PanelCorner.BottomLeft && emoteBadge.HasValue)
            {
                Rect badge = emoteBadge.Value;
                float physicalX = badge.xMin + emoteHorizontalAdjustPixels;
                // With a 1920×1080 screen, yMin 900 and a gap of 12, this gives 1080 − 900 + 12 =
                // 192 pixels, which is 192 reference units at fixedScale 1. A negative gap counts
                // as 0.
                float physicalY = Screen.height - badge.yMin + Mathf.Max(0, emoteGapPixels);
                float referenceX = Mathf.Clamp(physicalX / fixedScale, EdgePadding, maxX);
                float referenceY = Mathf.Clamp(physicalY / fixedScale, EdgePadding, maxY);
                _panelRoot.anchoredPosition = new Vector2(referenceX, referenceY);
                return;
            }
            // Negative offsets become 0 and are then raised to at least EdgePadding.
            float xOffset = Mathf.Clamp(Mathf.Max(0, horizontalOffset), EdgePadding, maxX);
            // EdgePadding × fixedScale becomes exactly EdgePadding after the division below; for
            // example, at fixedScale 1.333 with a vertical offset of 80 and gold avoidance,
            // max(80, 200) / 1.333 gives 150 units.
            float minY = top && right && avoidGoldCounter ? GoldSafeTopPixels : EdgePadding * fixedScale;
            float yOffset = Mathf.Clamp(Mathf.Max(Mathf.Max(0, verticalOffset), minY) / fixedScale, EdgePadding, maxY);
            _panelRoot.anchoredPosition = new Vector2(right ? -xOffset : xOffset, top ? -yOffset : yOffset);
        }

        /// <summary>
        /// Draws 2-unit edges plus two 3×2 step blocks per corner, forming diagonal cuts that
        /// follow the background's notches; y grows downward.
        /// </summary>
        private static void DrawWindowFrame(Transform parent, float w, float h)
        {
            AddSolid("Frame Top", parent, 8f, 0f, w - 16f, 2f, PanelFrame);
            AddSolid("Top Left Step 1", parent, 5f, 2f, 3f, 2f, PanelFrame);
            AddSolid("Top Left Step 2", parent, 2f, 5f, 3f, 2f, PanelFrame);
            AddSolid("Left Border", parent, 0f, 7f, 2f, h - 14f, PanelFrame);
            AddSolid("Top Right Step 1", parent, w - 8f, 2f, 3f, 2f, PanelFrame);
            AddSolid("Top Right Step 2", parent, w - 5f, 5f, 3f, 2f, PanelFrame);
            AddSolid("Right Border", parent, w - 2f, 7f, 2f, h - 14f, PanelFrame);
            AddSolid("Bottom Border", parent, 8f, h - 2f, w - 16f, 2f, PanelFrame);
            AddSolid("Bottom Left Step 1", parent, 5f, h - 4f, 3f, 2f, PanelFrame);
            AddSolid("Bottom Left Step 2", parent, 2f, h - 7f, 3f, 2f, PanelFrame);
            AddSolid("Bottom Right Step 1", parent, w - 8f, h - 4f, 3f, 2f, PanelFrame);
            AddSolid("Bottom Right Step 2", parent, w - 5f, h - 7f, 3f, 2f, PanelFrame);
        }

        /// <summary>
        /// Draws a 2-unit outline with 4-unit gaps at each corner, filled by single 2×2 corner
        /// blocks.
        /// </summary>
        private static void DrawButtonFrame(Transform parent, float w, float h)
        {
            AddSolid("Button Top Frame", parent, 4f, 0f, w - 8f, 2f, ButtonOutline);
            AddSolid("Button Bottom Frame", parent, 4f, h - 2f, w - 8f, 2f, ButtonOutline);
            AddSolid("Button Left Frame", parent, 0f, 4f, 2f, h - 8f, ButtonOutline);
            AddSolid("Button Right Frame", parent, w - 2f, 4f, 2f, h - 8f, ButtonOutline);
            AddSolid("Button TL", parent, 2f, 2f, 2f, 2f, ButtonOutline);
            AddSolid("Button TR", parent, w - 4f, 2f, 2f, 2f, ButtonOutline);
            AddSolid("Button BL", parent, 2f, h - 4f, 2f, 2f, ButtonOutline);
            AddSolid("Button BR", parent, w - 4f, h - 4f, 2f, 2f, ButtonOutline);
        }

        /// <summary>
        /// Places a child by its top-left corner, with y measured downward because it is negated;
        /// parenting with worldPositionStays false keeps these local values as given.
        /// </summary>
        private static RectTransform CreateRect(string name, Transform parent,
            float x, float y, float w, float h)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f); rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f); rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(w, h);
            return rect;
        }

        private static Image AddSolid(string name, Transform parent, float x, float y,
            float w, float h, Color color)
        {
            var image = CreateRect(name, parent, x, y, w, h).gameObject.AddComponent<Image>();
            image.color = color; image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Each label is registered in _labels for later font swaps; bold is skipped for Jersey10
        /// fonts, text never wraps horizontally, and vertical overflow is cut off.
        /// </summary>
        private Text AddText(string name, Transform parent, Font font, string value, int size,
            bool bold, Color color, TextAnchor align, float x, float y, float w, float h)
        {
            var text = CreateRect(name, parent, x, y, w, h).gameObject.AddComponent<Text>();
            text.text = value; text.font = font; text.fontSize = size;
            text.fontStyle = bold && !font.name.StartsWith("Jersey10", StringComparison.OrdinalIgnoreCase)
                ? FontStyle.Bold : FontStyle.Normal;
            text.color = color; text.alignment = align;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Truncate; text.raycastTarget = false;
            _labels.Add(text);
            return text;
        }

        /// <summary>
        /// Searches every loaded Font, not only those in the scene. An exact "Jersey10-Regular"
        /// returns at once, the last "Jersey10-Regular2" seen is kept as a backup, and null means
        /// neither was found.
        /// </summary>
        private static Font FindGameFont()
        {
            Font fallback = null;
            Font[] fonts = Resources.FindObjectsOfTypeAll<Font>();
            for (int i = 0; i < fonts.Length; i++)
            {
                if (fonts[i] == null) continue;
                if (fonts[i].name == "Jersey10-Regular") return fonts[i];
                if (fonts[i].name == "Jersey10-Regular2") fallback = fonts[i];
            }
            return fallback;
        }

        private static Font GetFallbackFont()
        {
            // The built-in lookup sits in try/catch because it can throw, and any failure moves on
            // to the next option.
            try
            {
                Font builtin = Resources.GetBuiltinResource<Font>("Arial.ttf");
                if (builtin != null) return builtin;
            }
            catch (Exception) { /* fall through to any loaded font */ }
            // The last resort is the first non-null loaded font of any kind.
            Font[] fonts = Resources.FindObjectsOfTypeAll<Font>();
            for (int i = 0; i < fonts.Length; i++)
                if (fonts[i] != null) return fonts[i];
            return null;
        }

        /// <summary>
        /// Only forwards the click; the new state comes back through the owner calling SetAllowed.
        /// </summary>
        private void OnButtonClicked() => _onToggle();

        public void Dispose()
        {
            // Every element the constructor made is parented under this object, so destroying it
            // removes the whole panel.
            if (_canvasObject != null) UnityEngine.Object.Destroy(_canvasObject);
        }
    }
}
