using System.Windows;

namespace FBThirdPartyToolkit
{
    /// <summary>
    /// The corner of a tool tip box that its arrow points from, toward the target.
    /// </summary>
    public enum FBToolTipArrowPlacement
    {
        BottomLeft,
        RightTop,
        TopLeft,
        BottomRight
    }

    /// <summary>
    /// The attached ArrowPlacement that the tool tip style sets on a tool tip box.
    /// </summary>
    public static class FBToolTip
    {
        public static readonly DependencyProperty ArrowPlacementProperty = DependencyProperty.RegisterAttached("ArrowPlacement", typeof(FBToolTipArrowPlacement), typeof(FBToolTip),
            new FrameworkPropertyMetadata(FBToolTipArrowPlacement.BottomLeft, FrameworkPropertyMetadataOptions.Inherits));

        public static void SetArrowPlacement(DependencyObject element, FBToolTipArrowPlacement value)
        {
            element.SetValue(ArrowPlacementProperty, value);
        }
    }
}
