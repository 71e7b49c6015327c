/*
 * Drives the plug-in through a Session that takes host commands and returns the console output,
 * then checks that text with Contains, Matches or EndsWith. The first test also reads the settings
 * file at Session.SettingsPath. Sessions built with Session.FixedLayout are expected to show the
 * panel at the configured corner offsets.
 */
using System.IO;
using Xunit;

namespace BellControl.Tests
{
    /// <summary>One test for each job the plug-in offers, run as a player runs it.</summary>
    public class JobTests
    {
        [Fact]
        public void LoadWritesDefaultSettingsAndPatchesTheBell()
        {
            // A plain ring comes from a guest connection, and guests start blocked, so neither the
            // ring nor the swing may run.
            string output = new Session().Run("host", "ring");
            Assert.Contains("Loading [Stonewards Bell Lock 0.1.1]", output);
            Assert.Contains("Bell Lock loaded.", output);
            Assert.Contains("bell did not ring and did not swing", output);
            string settings = File.ReadAllText(Session.SettingsPath);
            // Each default is checked on its own with Contains, so line order and the description
            // lines between them don't matter.
            foreach (string line in new[] { "[Appearance]", "Anchor = BottomLeft", "HorizontalOffset = 26", "VerticalOffset = 80",
                "AvoidGoldCounter = True", "FollowEmote = True", "EmoteGap = 12", "EmoteHorizontalAdjust = 0", "Scale = 1", "LayoutRevision = 4" })
                Assert.Contains(line, settings);
        }

        [Fact]
        public void BellGateSkipsGuestRingsUntilTheHostAllowsThem()
        {
            string output = new Session().Run("host", "ring", "ring host", "key F8", "ring");
            // A guest ring is skipped, the host's ring passes, and after F8 logs ENABLED the guest
            // ring passes too; the pattern fixes that order.
            Assert.Matches("did not ring and did not swing\nThe bell rings.\nThe bell swings.\nbell rang and swung\n.*ENABLED.*\nThe bell rings.\nThe bell swings.\nbell rang and swung", output);
        }

        [Fact]
        public void F8TogglesGuestAccessAndLogsIt()
        {
            string output = new Session().Run("host", "key F8", "key F8");
            Assert.Matches("ENABLED[\\s\\S]*DISABLED", output);
        }

        [Fact]
        public void StatusPanelShowsPermissionAndItsButtonToggles()
        {
            // The click flips the permission, so both the status text and the button's action
            // label change.
            string output = new Session(Session.FixedLayout).Run("host", "panel", "click", "panel");
            Assert.Contains("panel shown: BELL BLOCKED [ALLOW F8]", output);
            Assert.Contains("click landed", output);
            Assert.Contains("panel shown: BELL ALLOWED [BLOCK F8]", output);
        }

        [Fact]
        public void FixedLayoutPlacesThePanelAtItsCorner()
        {
            string output = new Session(Session.FixedLayout).Run("host", "panel");
            // The values 26 and 80 are the default HorizontalOffset and VerticalOffset from the
            // first test, at the default BottomLeft anchor.
            Assert.Contains("at BottomLeft (26, 80) scale 1 ", output);
        }

        [Fact]
        public void EmoteFollowSitsAboveTheShortcutAndFollowsIt()
        {
            // The expected y values equal the badge's distance from the bottom of the 1080 HUD
            // plus the default EmoteGap of 12: 1080 − 980 + 12 = 112, and 1080 − 900 + 12 = 192.
            // The x value is the badge's left edge.
            string output = new Session().Run("host", "play", "emote 40 980 120 36", "wait 1", "panel", "emote 100 900 120 36", "panel", "emote hide", "panel");
            Assert.Contains("panel shown: BELL BLOCKED [ALLOW F8] at BottomLeft (40, 112)", output);
            Assert.Contains("panel shown: BELL BLOCKED [ALLOW F8] at BottomLeft (100, 192)", output);
            // Once the badge is hidden, the panel hides and takes no clicks but keeps its last
            // position.
            Assert.EndsWith("panel hidden: BELL BLOCKED [ALLOW F8] at BottomLeft (100, 192) scale 1 font Arial, takes no clicks\n", output);
        }

        [Fact]
        public void SessionChangeBlocksGuestsAndStartsAfresh()
        {
            // Hosting again clears the fixed-layout fallback, so the Emote search starts again.
            string output = new Session().Run("host", "play", "wait 9", "key F8", "offline", "panel", "host", "panel", "ring");
            Assert.Matches("no panel\n[\\s\\S]*panel hidden[\\s\\S]*bell did not ring", output);
        }

        [Fact]
        public void UnloadRemovesThePanelAndThePatches()
        {
            // After quit, a plain ring still comes from a guest connection, so the bell ringing
            // shows the gate is gone.
            string output = new Session(Session.FixedLayout).Run("host", "quit", "panel", "ring");
            Assert.Contains("no panel\n", output);
            Assert.Contains("bell rang and swung", output);
        }
    }
}
