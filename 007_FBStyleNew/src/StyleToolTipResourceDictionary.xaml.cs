/*
 * Code-behind for a resource dictionary whose handlers set the arrow placement of tooltips and
 * popups. Popup_Loaded subscribes the popup's Opened event so that OpenedHandler runs with the
 * popup as sender. OpenedHandler compares the position of the opened content with its placement
 * target and stores the resulting FBToolTipArrowPlacement on the content. LoadedHandler only
 * clears the enclosing popup's minimum width.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using FBThirdPartyToolkit;

using System.Reflection;

using BBLogLibraryCore;

namespace FBStyleNew
{
    /// <summary>
    /// Interaction logic for StyleToolTip.xaml
    /// </summary>
    public partial class StyleToolTipResourceDictionary : ResourceDictionary
    {
        public StyleToolTipResourceDictionary()
        {
            InitializeComponent();
        }

        /// <summary>
        /// No null checks: sender must be a ToolTip whose Parent is a Popup, or this throws.
        /// </summary>
        private void LoadedHandler(object sender, RoutedEventArgs e)
        {

            ((sender as ToolTip).Parent as Popup).MinWidth = 0;
        }

        private void OpenedHandler(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // A ToolTip is itself a ContentControl and is used directly. Any other sender must be
            // a Popup whose Child is a ContentControl.
            ContentControl popupCtrl = sender as ToolTip;

            if (popupCtrl == null)
            {
                popupCtrl = (sender as Popup)?.Child as ContentControl;

                if (popupCtrl != null)
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Popup control with ContentControl");
            }
            else
                BBLog.Info(MethodInfo.GetCurrentMethod(), "ToolTip control");

            if (popupCtrl != null)
            {
                // The sender is read as a Popup here only when it is not a ToolTip, and popupCtrl
                // being non-null means that cast succeeded.
                var target = sender is ToolTip ? (sender as ToolTip).PlacementTarget : (sender as Popup).PlacementTarget;
                var vo = sender is ToolTip ? (sender as ToolTip).VerticalOffset : (sender as Popup).VerticalOffset;
                var ho = sender is ToolTip ? (sender as ToolTip).HorizontalOffset : (sender as Popup).HorizontalOffset;

                // BottomLeft is kept when none of the tests below match.
                var placement = FBToolTipArrowPlacement.BottomLeft;
                // This is the bottom-right corner of the content in target coordinates. With vo =
                // 10 and that corner at Y = -12, -12 <= -5 holds and the result is TopLeft. The +5
                // gives a five-unit tolerance.
                var corner = popupCtrl.TranslatePoint(new Point(popupCtrl.ActualWidth, popupCtrl.ActualHeight), target);

                BBLog.Info(MethodInfo.GetCurrentMethod(), "Target: {0}, vo: {1}, ho: {2}, adjust: {3}", target, vo, ho, corner);

                // Above the target, then left of it (the arrow on the box's right side)
                if (corner.Y <= -vo + 5)
                    placement = FBToolTipArrowPlacement.TopLeft;
                else if (corner.X <= -ho + 5)
                    placement = FBToolTipArrowPlacement.RightTop;
                else if (target is FrameworkElement)
                {
                    // This measures the target's top-right corner in content coordinates. With ho
                    // = 0 and that corner at X = 3, 3 <= 5 holds and the result is BottomRight.
                    corner = target.TranslatePoint(new Point((target as FrameworkElement).ActualWidth, 0), popupCtrl);

                    if (corner.X <= -ho + 5)
                        placement = FBToolTipArrowPlacement.BottomRight;
                }

                BBLog.Info(MethodInfo.GetCurrentMethod(), "Set arrow placement: {0}", placement);

                FBToolTip.SetArrowPlacement(popupCtrl, placement);
            }
            else
                BBLog.Error(MethodInfo.GetCurrentMethod(), "Not a compatible control");

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void Popup_Loaded(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            (sender as Popup).Opened += (snd, evt) =>
                {
                    // Passes the captured popup rather than snd, and null event args, which
                    // OpenedHandler never reads.
                    OpenedHandler(sender, null);
                };

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
    }
}
