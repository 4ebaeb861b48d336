using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace BBCustomControlsNew
{
    /// <summary>
    /// A hotkey: a Win32 virtual key with its modifiers. Its settings text is the modifiers and
    /// the virtual key number joined by '+', e.g. "Control+Shift+120"; an empty text is no key.
    /// </summary>
    public class BBKeyGesture
    {
        static readonly ModifierKeys[] modifierOrder = { ModifierKeys.Control, ModifierKeys.Alt, ModifierKeys.Shift, ModifierKeys.Windows };

        public int VKey { get; private set; }
        public ModifierKeys Modifiers { get; private set; }
        public bool NoRepeat { get; private set; }

        public BBKeyGesture(int vkey, ModifierKeys modifiers, bool noRepeat)
        {
            VKey = vkey;
            Modifiers = modifiers;
            NoRepeat = noRepeat;
        }

        public static string KeyGestureToString(BBKeyGesture gesture)
        {
            if (gesture == null || gesture.VKey == 0)
                return "";

            var parts = modifierOrder.Where(x => gesture.Modifiers.HasFlag(x)).Select(x => x.ToString()).ToList();
            parts.Add(gesture.VKey.ToString());
            return string.Join("+", parts);
        }

        /// <summary>
        /// Reads a settings text back; text that is empty or not in that form gives a gesture
        /// with no key.
        /// </summary>
        public static BBKeyGesture StringToKeyGesture(string text)
        {
            var modifiers = ModifierKeys.None;
            int vkey = 0;

            if (!string.IsNullOrEmpty(text))
            {
                var parts = text.Split('+');
                ModifierKeys modifier;
                if (!int.TryParse(parts[parts.Length - 1], out vkey))
                    vkey = 0;
                for (int i = 0; i < parts.Length - 1; i++)
                {
                    if (Enum.TryParse(parts[i], out modifier))
                        modifiers |= modifier;
                    else
                        vkey = 0;
                }
            }

            return new BBKeyGesture(vkey, vkey == 0 ? ModifierKeys.None : modifiers, false);
        }
    }
}
