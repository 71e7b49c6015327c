/*
 * Finds the game's Emote shortcut label by searching the live UI Toolkit documents, caches it, and
 * reports its on-screen rectangle so the Bell Control overlay can be placed beside it. Callers
 * invoke RefreshIfNeeded repeatedly: it rescans only when the cached label has left its panel and
 * the retry timer has expired, and it stops after a capped number of scans until Reset is called.
 * TryGetBadgeBounds reads the cached label, or the compact container around it, and converts panel
 * coordinates into screen pixels. Reset clears the cache, the probe counter and the one-time
 * logging flag together.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UIElements;

namespace StonewardsBellControl
{
    /// <summary>
    /// Follows the game's non-persistent Emote button instead of guessing where
    /// that button would be on an arbitrary resolution, HUD scale, or settings.
    /// </summary>
    internal sealed class EmoteHudAnchor
    {
        /// <summary>
        /// The first six probes are 0.35 s apart and later ones 1 s apart, so all 16 probes span
        /// 6×0.35 + 9×1.0 = 11.1 s after the first one.
        /// </summary>
        private const float InitialRetrySeconds = 0.35F;
        private const float LaterRetrySeconds = 1.0F;
        private const int MaxProbesPerHostSession = 16;
        /// <summary>
        /// This budget is shared across every document within one Discover call, not granted per
        /// document.
        /// </summary>
        private const int MaxVisitedElements = 4000;

        private readonly ManualLogSource _log;

        private TextElement _emoteLabel;
        private VisualElement _emoteBadge;
        private int _probeCount;
        private float _nextProbe;
        private bool _loggedFallback;
        /// <summary>
        /// This stays true after the cached label is lost, and only Reset clears it.
        /// </summary>
        private bool _everLocated;

        public bool WasLocated => _everLocated;

        public EmoteHudAnchor(ManualLogSource log)
        {
            _log = log;
        }

        public void Reset()
        {
            _emoteLabel = null;
            _emoteBadge = null;
            _probeCount = 0;
            _nextProbe = 0F;
            _loggedFallback = false;
            _everLocated = false;
        }

        public void RefreshIfNeeded()
        {
            // A label whose panel is null has been detached from the UI, so the cache is dropped
            // and a rescan becomes eligible.
            if (_emoteLabel != null && _emoteLabel.panel != null) return;

            _emoteLabel = null;
            _emoteBadge = null;

            // Time.unscaledTime ignores timeScale, so retries still run while the game is paused.
            if (_probeCount >= MaxProbesPerHostSession || Time.unscaledTime < _nextProbe) return;

            _probeCount += 1;
            // The count is incremented first, so probes 1 through 6 schedule the short delay and
            // probes 7 onward schedule the long one.
            _nextProbe = Time.unscaledTime + (_probeCount <= 6 ? InitialRetrySeconds : LaterRetrySeconds);
            Discover();
        }

        public bool TryGetBadgeBounds(out Rect bounds)
        {
            bounds = new Rect();

            if (_emoteLabel == null || _emoteLabel.panel == null) return false;

            try
            {
                if (!IsVisible(_emoteLabel)) return false;

                // The badge is measured only while it shares the label's panel; otherwise the
                // label itself is measured.
                VisualElement measured = _emoteBadge != null && _emoteBadge.panel == _emoteLabel.panel
                    ? _emoteBadge
                    : _emoteLabel;

                if (!TryGetScreenRect(measured, out bounds)) return false;
                // Rectangles of one pixel or less in either dimension count as not found.
                return bounds.width > 1F && bounds.height > 1F;
            }
            catch (Exception)
            {
                // Any failure drops the cache so that the next RefreshIfNeeded call rescans.
                _emoteLabel = null;
                _emoteBadge = null;
                return false;
            }
        }

        private void Discover()
        {
            try
            {
                // FindObjectsOfTypeAll also returns inactive and non-scene objects, which the
                // scene and activeInHierarchy filter below removes.
                UIDocument[] documents = Resources.FindObjectsOfTypeAll<UIDocument>();
                TextElement best = null;
                VisualElement bestBadge = null;
                float bestScore = float.NegativeInfinity;
                int visited = MaxVisitedElements;

                for (int d = 0; d < documents.Length && visited > 0; d++)
                {
                    UIDocument document = documents[d];
                    if (document == null)
                        continue;

                    // Actually displayed UI documents need a scene and an active
                    // game object.
                    if (!document.gameObject.scene.IsValid() || !document.gameObject.activeInHierarchy)
                        continue;

                    VisualElement root = document.rootVisualElement;
                    if (root == null || root.panel == null) continue;

                    Stack<VisualElement> pending = new Stack<VisualElement>();
                    pending.Push(root);

                    // The post-decrement uses up one unit of budget per popped element; once the
                    // budget reaches zero, the outer loop also ends.
                    while (pending.Count > 0 && visited-- > 0)
                    {
                        VisualElement current = pending.Pop();

                        TextElement label = current as TextElement;
                        if (label != null && IsEmoteLabel(label) && IsVisible(label) && TryGetScreenRect(label, out Rect labelRect))
                        {
                            // The game corner is lower-left in Screen coordinates. Prefer
                            // a nearby label/container that looks like a real Emote UI item.
                            bool lowerLeft = labelRect.xMin >= 0F &&
                                             labelRect.xMin < Screen.width * 0.36F &&
                                             labelRect.yMin > Screen.height * 0.62F;
                            if (lowerLeft)
                            {
                                // Example: on a 1920×1080 screen, a label at xMin 100, yMin 900
                                // scores 1 − 0.052 + 0.833 ≈ 1.78. The position term lies between
                                // 1.26 and 2 inside the lower-left zone, so the +2 bonus always
                                // ranks a named candidate above an unnamed one.
                                float score = 1F - labelRect.xMin / Screen.width +
                                              labelRect.yMin / Screen.height;
                                if (HasEmoteNameNearby(label)) score += 2F;

                                // The comparison is strict, so on a tie the first label visited is
                                // kept.
                                if (score > bestScore)
                                {
                                    bestScore = score;
                                    best = label;
                                    bestBadge = FindShortcutBadge(label, labelRect);
                                }
                            }
                        }

                        // Children are pushed in reverse so they pop in their natural order, which
                        // gives a depth-first pre-order walk.
                        for (int i = current.childCount - 1; i >= 0; i--)
                            pending.Push(current.ElementAt(i));
                    }
                }

                if (best != null)
                {
                    _emoteLabel = best;
                    // FindShortcutBadge returns at least the label itself, so the fallback only
                    // guards against null.
                    _emoteBadge = bestBadge ?? best;
                    _everLocated = true;
                    _log.LogInfo("Located Emote HUD. Bell Control will follow its live position.");
                }
                else if (!_loggedFallback)
                {
                    _loggedFallback = true;
                    _log.LogInfo("Emote HUD is not ready yet; retrying before displaying Bell Control.");
                }
            }
            catch (Exception e)
            {
                // Whether the scan finds nothing or throws, at most one message is logged until
                // Reset.
                if (!_loggedFallback)
                {
                    _loggedFallback = true;
                    _log.LogWarning("Emote HUD discovery attempt failed: " + e.Message);
                }
            }
        }

        private static bool IsEmoteLabel(TextElement label)
        {
            string text = label.text;
            // Long text blocks are rejected before any matching is attempted.
            if (string.IsNullOrWhiteSpace(text) || text.Length > 64) return false;

            // Only match the emote-prefixed shortcut label.
            text = text.Trim();
            // Example: "Emote" and "[T] Emote" match directly, while "Emotes" matches only when
            // the label or a nearby ancestor has an emote-related name or class.
            return text.Equals("Emote", StringComparison.OrdinalIgnoreCase) ||
                   text.EndsWith(" Emote", StringComparison.OrdinalIgnoreCase) ||
                   (HasEmoteNameNearby(label) && text.IndexOf("Emote", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static bool HasEmoteNameNearby(VisualElement element)
        {
            int depth = 0;
            VisualElement current = element;
            // The loop checks the element itself plus up to three ancestors, four elements in
            // total.
            while (current != null && depth++ < 4)
            {
                if (HasEmoteKeyword(current.name)) return true;

                foreach (string cls in current.GetClasses())
                    if (HasEmoteKeyword(cls)) return true;

                current = current.parent;
            }

            return false;
        }

        private static bool HasEmoteKeyword(string value)
        {
            return !string.IsNullOrEmpty(value) &&
                   value.IndexOf("emote", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The visible button is commonly a tiny parent that wraps the label
        /// and keyboard-shortcut text. Climb only to compact known containers.
        /// </summary>
        private static VisualElement FindShortcutBadge(TextElement label, Rect labelRect)
        {
            VisualElement best = label;
            int climbed = 0;
            VisualElement parent = label.parent;

            // The climb goes up at most five ancestors and stops at the first one that exceeds
            // 225×85 screen pixels, is smaller than the label, or starts right of or below it. The
            // last ancestor that passed all checks is returned.
            while (parent != null && climbed++ < 5)
            {
                if (!TryGetScreenRect(parent, out Rect rect)) break;
                if (rect.width > 225F || rect.height > 85F) break;
                if (rect.width < labelRect.width || rect.height < labelRect.height) break;
                if (rect.xMin > labelRect.xMin || rect.yMin > labelRect.yMin) break;

                best = parent;
                parent = parent.parent;
            }

            return best;
        }

        private static bool IsVisible(VisualElement element)
        {
            VisualElement current = element;
            while (current != null)
            {
                IResolvedStyle style = current.resolvedStyle;
                // An element counts as hidden if any element on its ancestor chain is hidden in
                // any of these three ways.
                if (style.display == DisplayStyle.None ||
                    style.visibility == Visibility.Hidden ||
                    style.opacity <= 0.01F)
                {
                    return false;
                }

                current = current.parent;
            }

            // The element must also still be attached to a panel.
            return element.panel != null;
        }

        private static bool TryGetScreenRect(VisualElement element, out Rect rect)
        {
            rect = new Rect();
            if (element == null || element.panel == null) return false;

            // The panel's root element spans the whole panel, so its bounds define the coordinate
            // space to scale from.
            VisualElement measurementRoot = element.panel.visualTree;
            Rect root = measurementRoot.worldBound;
            Rect world = element.worldBound;
            if (root.width <= 0F || root.height <= 0F || world.width <= 0F || world.height <= 0F)
                return false;

            // Scale the panel root into current display coordinates.
            float scaleX = Screen.width / root.width;
            float scaleY = Screen.height / root.height;
            // Example: with a 1280×720 panel root on a 1920×1080 screen, the scale is 1.5, so an
            // element at (100,600) sized 80×40 maps to (150,900) sized 120×60.
            rect = new Rect(
                (world.xMin - root.xMin) * scaleX,
                (world.yMin - root.yMin) * scaleY,
                world.width * scaleX,
                world.height * scaleY);

            // A one-pixel tolerance absorbs rounding; rectangles that extend further off-screen
            // are rejected.
            return rect.xMin >= -1F &&
                   rect.yMin >= -1F &&
                   rect.xMax <= Screen.width + 1F &&
                   rect.yMax <= Screen.height + 1F;
        }
    }
}
