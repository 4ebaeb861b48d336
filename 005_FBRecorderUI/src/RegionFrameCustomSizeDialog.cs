/*
 * Shows a modal window that asks for a width and a height. It can only be opened through the
 * static Show, because the constructor is private. The constructor builds the controls in code and
 * places the window at the given screen point. OK closes the window only when both boxes hold
 * positive integers, and Show then parses the boxes back into the ref arguments.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using BBLogLibraryCore;

namespace FBRecorderUI
{
    /// <summary>
    /// Asks for the width and height of a custom recording area, in pixels.
    /// </summary>
    public class RegionFrameCustomSizeDialog : Window
    {
        private TextBox tbWidth = new TextBox { Width = 80, Margin = new Thickness(4) };
        private TextBox tbHeight = new TextBox { Width = 80, Margin = new Thickness(4) };

        private RegionFrameCustomSizeDialog(Point position, int width, int height)
        {
            Title = "Custom size";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            // Manual placement is needed for the Left and Top set below to take effect; otherwise
            // WPF would position the window itself.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Topmost = true;
            Left = position.X;
            Top = position.Y;

            tbWidth.Text = width.ToString();
            tbHeight.Text = height.ToString();

            var ok = new Button { Content = "OK", IsDefault = true, Width = 60, Margin = new Thickness(4) };
            ok.Click += (s, e) =>
            {
                int w, h;
                // Setting DialogResult closes the modal window. For input such as "0" or "abc",
                // nothing happens and the dialog stays open with no message.
                if (int.TryParse(tbWidth.Text, out w) && int.TryParse(tbHeight.Text, out h) && w > 0 && h > 0)
                    DialogResult = true;
            };
            // IsCancel makes Esc or this button close the dialog with DialogResult false, so Show
            // leaves width and height as they were passed in.
            var cancel = new Button { Content = "Cancel", IsCancel = true, Width = 60, Margin = new Thickness(4) };

            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8) };
            panel.Children.Add(tbWidth);
            panel.Children.Add(new TextBlock { Text = "x", VerticalAlignment = VerticalAlignment.Center });
            panel.Children.Add(tbHeight);
            panel.Children.Add(ok);
            panel.Children.Add(cancel);
            Content = panel;
        }

        /// <summary>
        /// True when the user gave a positive width and height; they are then written back.
        /// </summary>
        public static bool Show(Point position, ref int width, ref int height)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var dialog = new RegionFrameCustomSizeDialog(position, width, height);
            bool result = dialog.ShowDialog() == true;
            if (result)
            {
                // Parse cannot fail here, because OK accepted this same text; a true result
                // therefore always carries two positive values.
                width = int.Parse(dialog.tbWidth.Text);
                height = int.Parse(dialog.tbHeight.Text);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}, {1}x{2}", result, width, height);
            return result;
        }
    }
}
