/*
 * Checks the key-binding rules apart from the game. The tests cover which other action a key
 * already belongs to, how capturing the next pressed key starts and ends, and how key codes are
 * shown as short labels. The fixed tables below stand for three co-op actions and two game
 * actions, each game action with a primary and a secondary key.
 */
using SailwindCoop.Runtime;
using Xunit;

namespace SailwindCoop.Tests
{
    public class KeybindRulesTests
    {
        private static readonly string[] CoopLabels = { "Co-op menu", "Gesture wheel", "Push-to-talk" };
        private static readonly string[] VanillaLabels = { "Move up", "Jump" };
        private static readonly int[] VanillaPrimary = { 119, CoopKeybindLogic.KeySpace };
        private static readonly int[] VanillaSecondary = { CoopKeybindLogic.KeyUpArrow, 0 };

        /// <summary>
        /// The co-op keys are given per call in the order of CoopLabels, and entry is the index of
        /// the action being rebound.
        /// </summary>
        private static string Conflict(int entry, int key, params int[] coopKeys) =>
            CoopKeybindLogic.FindConflict(entry, key, CoopLabels, coopKeys, VanillaLabels, VanillaPrimary, VanillaSecondary);

        [Fact]
        public void ConflictsNameTheFirstClashCoopBeforeVanillaAndNeverTheEntryItself()
        {
            int g = 103, v = 118, f8 = 289;
            // Gesture wheel holds g at index 1, so rebinding entry 2 to g clashes with it, while
            // entry 1 asking about its own key finds nothing.
            Assert.Equal("Also: Gesture wheel", Conflict(2, g, f8, g, v));
            Assert.Equal("", Conflict(1, g, f8, g, v));
            // Keys found only in the vanilla tables name those actions, whether set as primary
            // (Jump) or secondary (Move up). F10 is reported as the pause menu even though neither
            // table lists it.
            Assert.Equal("Also: Jump", Conflict(1, CoopKeybindLogic.KeySpace, f8, g, v));
            Assert.Equal("Also: Move up", Conflict(1, CoopKeybindLogic.KeyUpArrow, f8, g, v));
            Assert.Equal("Also: Pause menu", Conflict(0, CoopKeybindLogic.KeyF10, f8, g, v));
            Assert.Equal("", Conflict(1, CoopKeybindLogic.KeyNone, f8, 0, 0));
        }

        [Fact]
        public void CaptureIgnoresItsOpeningFrameAndEndsOnBindClearOrCancel()
        {
            var capture = new KeyCaptureState();
            capture.Begin(1, KeyCaptureSource.GameMenu, 10);
            Assert.False(capture.TryProcess(10, 103, true, out _, out _));
            // The press in the opening frame 10 and a Mouse0 press are both skipped, so only the
            // next key binds entry 1.
            Assert.False(capture.TryProcess(11, CoopKeybindLogic.KeyMouse0, true, out _, out _));
            Assert.True(capture.TryProcess(11, 103, true, out int entry, out KeyCaptureResult bound));
            Assert.Equal((1, KeyCaptureKind.Bind, 103), (entry, bound.Kind, bound.KeyCode));
            // The ending frame's input is suppressed only for the source that began the capture,
            // and not on the frame after.
            Assert.True(capture.ShouldSuppressFor(11, KeyCaptureSource.GameMenu));
            Assert.False(capture.ShouldSuppressFor(11, KeyCaptureSource.CoopWindow));
            Assert.False(capture.ShouldSuppress(12));

            capture.Begin(0, KeyCaptureSource.GameMenu, 20);
            Assert.False(capture.TryProcess(21, CoopKeybindLogic.KeyBackspace, false, out _, out _));
            Assert.True(capture.IsListening);
            // A cancel from the other source is refused, so the capture is still open for Escape
            // to end it as a cancel.
            Assert.False(capture.Cancel(21, KeyCaptureSource.CoopWindow));
            Assert.True(capture.TryProcess(21, CoopKeybindLogic.KeyEscape, false, out _, out KeyCaptureResult cancelled));
            Assert.Equal(KeyCaptureKind.Cancel, cancelled.Kind);

            capture.Begin(2, KeyCaptureSource.CoopWindow, 30);
            // Delete ends a capture as a clear, which sets the key to KeyNone rather than binding
            // Delete.
            Assert.True(capture.TryProcess(31, CoopKeybindLogic.KeyDelete, true, out _, out KeyCaptureResult cleared));
            Assert.Equal((KeyCaptureKind.Clear, CoopKeybindLogic.KeyNone), (cleared.Kind, cleared.KeyCode));
        }

        [Fact]
        public void KeyLabelsAreShortAndNeverBlank()
        {
            // Known names are shortened, and with no name the numeric code is shown, so a label is
            // never empty.
            Assert.Equal("---", CoopKeybindLogic.FormatKey(CoopKeybindLogic.KeyNone, "None"));
            Assert.Equal("7", CoopKeybindLogic.FormatKey(55, "Alpha7"));
            Assert.Equal("Num 3", CoopKeybindLogic.FormatKey(259, "Keypad3"));
            Assert.Equal("F8", CoopKeybindLogic.FormatKey(289, "F8"));
            Assert.Equal("600", CoopKeybindLogic.FormatKey(600, null));
        }
    }
}
