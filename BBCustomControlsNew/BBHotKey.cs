using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BBCustomControlsNew
{
    /// <summary>
    /// A box that records the key pressed in it, with its modifiers, as its Value. Back or Delete
    /// without modifiers clears it. Each change raises ValueChanged.
    /// </summary>
    public class BBHotKey : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(BBKeyGesture), typeof(BBHotKey),
            new FrameworkPropertyMetadata(new BBKeyGesture(0, ModifierKeys.None, false), OnValueChanged));

        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BBHotKey));

        static readonly Key[] modifierKeys = { Key.LeftCtrl, Key.RightCtrl, Key.LeftAlt, Key.RightAlt, Key.LeftShift, Key.RightShift, Key.LWin, Key.RWin };

        public BBHotKey()
        {
            IsReadOnly = true;
            IsReadOnlyCaretVisible = false;
            IsUndoEnabled = false;
            // The default value from the metadata does not run OnValueChanged, so the initial
            // "None" text is set here.
            Text = GetDisplayText(Value);
        }

        public BBKeyGesture Value
        {
            get { return (BBKeyGesture)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public event RoutedEventHandler ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Set before the early return, so a lone modifier press is swallowed too, as are keys
            // such as Tab that would otherwise act.
            e.Handled = true;

            // While Alt is held WPF reports Key.System and puts the real key in SystemKey. Without
            // this, Alt+X would be recorded as System.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // A modifier alone is no gesture, so the old value stays until a non-modifier key
            // arrives.
            if (modifierKeys.Contains(key))
                return;

            // Only an unmodified Back or Delete clears the value; Ctrl+Delete, for example, is
            // recorded as a hotkey.
            if ((key == Key.Back || key == Key.Delete) && Keyboard.Modifiers == ModifierKeys.None)
                Value = new BBKeyGesture(0, ModifierKeys.None, false);
            else
                Value = new BBKeyGesture(KeyInterop.VirtualKeyFromKey(key), Keyboard.Modifiers, false);
        }

        static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var hotKey = (BBHotKey)d;
            hotKey.Text = GetDisplayText(hotKey.Value);
            hotKey.RaiseEvent(new RoutedEventArgs(ValueChangedEvent, hotKey));
        }

        static string GetDisplayText(BBKeyGesture gesture)
        {
            // VKey 0 is the cleared value that OnPreviewKeyDown sets.
            if (gesture == null || gesture.VKey == 0)
                return "None";

            var text = BBKeyGesture.KeyGestureToString(gesture);
            var last = text.LastIndexOf('+');
            // Keeps the modifier part up to the last '+' and spaces each '+', then appends the WPF
            // Key name of VKey. With no '+', last is -1 and only the key name remains.
            return text.Substring(0, last + 1).Replace("+", " + ") + KeyInterop.KeyFromVirtualKey(gesture.VKey);
        }
    }
}
