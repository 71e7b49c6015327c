/*
 * Each test builds a Session from settings text, runs scripted commands through it and checks
 * either the text it returns or the settings file it saves. The theories cover moving old layout
 * defaults in saved settings, which network role gates the bell, when the panel takes clicks,
 * keeping the fixed layout on screen, and placing the panel beside the emote shortcut. The
 * settings file at Session.SettingsPath is the only thing read back outside a Session's output.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace BellControl.Tests
{
    /// <summary>The rules and branches that the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// The first argument is the stored settings and the rest are lines the saved file must
        /// contain, so lines that should vanish are not checked. In the fourth row,
        /// HorizontalOffset 30 survives, and FollowEmote False and LayoutRevision 4 are written.
        /// </summary>
        [Theory]
        [InlineData("Anchor = TopRight\nHorizontalOffset = 14\nVerticalOffset = 200\nFollowEmote = false", "Anchor = BottomLeft\n", "HorizontalOffset = 26\n", "VerticalOffset = 80\n", "FollowEmote = True\n")]
        [InlineData("HorizontalOffset = 14\nVerticalOffset = 146\nFollowEmote = false", "HorizontalOffset = 26\n", "VerticalOffset = 80\n", "FollowEmote = True\n")]
        [InlineData("HorizontalOffset = 14\nVerticalOffset = 92\nFollowEmote = false", "VerticalOffset = 92\n", "FollowEmote = True\n", "LayoutRevision = 4\n")]
        [InlineData("HorizontalOffset = 30\nFollowEmote = false", "HorizontalOffset = 30\n", "FollowEmote = False\n", "LayoutRevision = 4\n")]
        [InlineData("Anchor = TopRight\nHorizontalOffset = 14\nVerticalOffset = 80\nLayoutRevision = 4", "Anchor = TopRight\n")]
        public void LayoutMigrationMovesOnlyOldDefaults(string settings, params string[] expected)
        {
            // Only the constructor's side effect on the settings file is under test, so the
            // instance is discarded.
            new Session(settings);
            string saved = File.ReadAllText(Session.SettingsPath);
            foreach (string line in expected) Assert.Contains(line, saved);
        }

        /// <summary>
        /// Every role gets the same commands; only the server row expects the bell to stay silent.
        /// </summary>
        [Theory]
        [InlineData("server", "bell did not ring")]
        [InlineData("client", "bell rang and swung")]
        [InlineData("offline", "bell rang and swung")]
        public void OnlyTheServerGatesAndOnlyAHostToggles(string network, string expected)
        {
            // The output must never offer guest access and must report no panel for any role.
            string output = new Session().Run(network, "key F8", "ring", "panel");
            Assert.DoesNotContain("Guest access", output);
            Assert.Contains("no panel", output);
            Assert.Contains(expected, output);
        }

        /// <summary>
        /// A null settings row expects the panel hidden, while both FixedLayout rows expect it
        /// shown.
        /// </summary>
        [Theory]
        [InlineData(Session.FixedLayout, "cursor locked", "click missed", "takes no clicks")]
        [InlineData(null, "cursor free", "click missed", "panel hidden")]
        [InlineData(Session.FixedLayout, "font Jersey10-Regular", "click landed", "font Jersey10-Regular, takes clicks")]
        public void PanelTakesClicksOnlyWhenShownWithAFreeCursorAndTakesTheGameFont(string settings, string action, string click, string panel)
        {
            // The click comes four seconds after the action, so the result reflects the state that
            // action leaves behind.
            string output = new Session(settings).Run("host", action, "wait 4", "click", "panel");
            Assert.Contains(click, output);
            Assert.Contains(panel, output);
        }

        /// <summary>
        /// Each expected string ends in a space after the scale, so "scale 1" cannot match the
        /// start of "scale 1.37".
        /// </summary>
        [Theory]
        [InlineData("Anchor = TopLeft", "1920 1080", "at TopLeft (26, -80) scale 1 ")]
        [InlineData("Anchor = TopRight", "1920 1080", "at TopRight (-26, -200) scale 1 ")]
        [InlineData("Anchor = TopRight\nAvoidGoldCounter = false", "1920 1080", "at TopRight (-26, -80) scale 1 ")]
        [InlineData("Anchor = BottomRight", "1920 1080", "at BottomRight (-26, 80) scale 1 ")]
        [InlineData("Scale = 3", "2560 1440", "at BottomLeft (26, 60) scale 1.6 ")]
        [InlineData("Scale = 1.6", "64 1080", "at BottomLeft (6, 438.18) scale 1.37 ")]
        [InlineData("HorizontalOffset = -50\nVerticalOffset = 5000", "1920 1080", "at BottomLeft (6, 1032) scale 1 ")]
        public void FixedLayoutKeepsThePanelOnScreen(string settings, string screen, string expected)
        {
            // FixedLayout is joined directly in front of each row's settings. The last row shows
            // clamping: offsets of -50 and 5000 on a 1080-high screen end at (6, 1032).
            string output = new Session(Session.FixedLayout + settings).Run("screen " + screen, "host", "panel");
            Assert.Contains(expected, output);
        }

        [Fact]
        public void EmoteFollowWaitsForGameplayAndTheShortcutAndFallsBackAfterEightSeconds()
        {
            // The panel is read before play, after 7.5 seconds and after 8.5 seconds, then again
            // one second after an emote shortcut appears.
            string output = new Session().Run("host", "panel", "play", "wait 7.5", "panel", "wait 1", "panel", "emote 40 980 120 36", "wait 1", "panel");
            // [\s\S]* spans line breaks, so the pattern fixes the order: two hidden reports, then
            // the fallback message, then a shown panel.
            Assert.Matches("panel hidden[\\s\\S]*panel hidden[\\s\\S]*Emote HUD unavailable[\\s\\S]*panel shown", output);
            Assert.EndsWith("at BottomLeft (26, 80) scale 1 font Arial, takes clicks\n", output);
        }

        [Fact]
        public void EmoteFollowMeasuresTheShortcutInScreenPixels()
        {
            // On a 2560 by 1440 screen, an emote box at x 40 puts the panel at x 40.
            string output = new Session().Run("screen 2560 1440", "host", "play", "emote 40 980 120 36", "wait 1", "panel");
            Assert.Contains("panel shown: BELL BLOCKED [ALLOW F8] at BottomLeft (40, 109)", output);
        }

        /// <summary>
        /// Each label is text:x:y with an optional CSS class. An emote-wheel class beats the
        /// lower-left rule, and "Remote" and "Emotes" are ignored.
        /// </summary>
        [Theory]
        [InlineData("Emote:300:900 Emote:40:1000 Emote:1500:1000", "(40, 92)")]
        [InlineData("Emote:40:1000 Emote:300:900:emote-wheel", "(300, 192)")]
        [InlineData("Remote:10:1040 Emotes:20:1040 Emote:300:900", "(300, 192)")]
        public void EmoteFollowPrefersTheLowerLeftThenANamedEmoteLabel(string labels, string expected)
        {
            var session = new Session();
            VisualElement root = new GameObject("HUD").AddComponent<UIDocument>().rootVisualElement;
            // Root and visual tree both get a 1920 by 1080 bound, so label positions are measured
            // against that size.
            root.panel.visualTree.worldBound = root.worldBound = new Rect(0f, 0f, 1920f, 1080f);
            foreach (string label in labels.Split(' '))
            {
                string[] parts = label.Split(':');
                var element = new TextElement { text = parts[0], worldBound = new Rect(float.Parse(parts[1]), float.Parse(parts[2]), 80f, 30f) };
                if (parts.Length > 3) element.AddToClassList(parts[3]);
                root.Add(element);
            }
            // The Session is created before the labels exist, yet this Run is expected to find
            // them.
            Assert.Contains("panel shown: BELL BLOCKED [ALLOW F8] at BottomLeft " + expected, session.Run("host", "play", "panel"));
        }
    }
}
