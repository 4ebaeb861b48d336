using System.Windows;

namespace FBThirdPartyToolkit
{
    /// <summary>
    /// Where a tool tip box sits against its target and the end its arrow is at: BottomLeft (the
    /// default) and BottomRight below the target, TopLeft above it, RightTop to its left with the
    /// arrow on the box's right side.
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
