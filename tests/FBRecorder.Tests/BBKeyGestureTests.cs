/*
 * Checks that a key gesture written to its settings text reads back with the same key code and
 * modifiers, and that key code 0, empty text and the two unrecognised texts shown all mean no key.
 */
using System.Windows.Input;
using BBCustomControlsNew;
using Xunit;

namespace FBRecorder.Tests
{
    public class BBKeyGestureTests
    {
        [Fact]
        public void AGestureReadBackFromItsSettingsTextHasTheSameKeys()
        {
            var gesture = new BBKeyGesture(0x78, ModifierKeys.Control | ModifierKeys.Shift, false);

            var read = BBKeyGesture.StringToKeyGesture(BBKeyGesture.KeyGestureToString(gesture));

            Assert.Equal(0x78, read.VKey);
            Assert.Equal(ModifierKeys.Control | ModifierKeys.Shift, read.Modifiers);
        }

        [Fact]
        public void NoKeyIsAnEmptyTextAndEmptyOrUnknownTextIsNoKey()
        {
            // Alt is set here, yet a zero key code still writes as empty text.
            Assert.Equal("", BBKeyGesture.KeyGestureToString(new BBKeyGesture(0, ModifierKeys.Alt, false)));
            Assert.Equal(0, BBKeyGesture.StringToKeyGesture("").VKey);
            Assert.Equal(0, BBKeyGesture.StringToKeyGesture("Control+F9").VKey);
            Assert.Equal(0, BBKeyGesture.StringToKeyGesture("Hyper+120").VKey);
        }
    }
}
