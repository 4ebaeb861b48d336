/*
 * Defines two small WPF controls. FBPackIcon looks up the shape data for its Kind in a table built
 * once for all instances and builds a Canvas of paths from it. It shows that Canvas through a
 * Viewbox that is its only visual child, so the icon scales to the control's size.
 * FBToggleButtonWithPopup ties its checked state to its ContextMenu.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace FBStyleNew
{
    /// <summary>
    /// Draws the icon of its Kind from FBPackIconDataFactory: the fill path filled and the stroke
    /// path outlined, in the Foreground brush, scaled from the entry's viewbox.
    /// </summary>
    public class FBPackIcon : Control
    {
        /// <summary>
        /// Built once for the type. Every Kind that is set, including the default Kind used by the
        /// constructor, needs an entry with a value, because UpdateIcon reads .Value directly.
        /// </summary>
        static readonly System.Collections.Generic.IDictionary<FBPackIconKind, FBPackIconData?> iconData = FBPackIconDataFactory.Create();

        public static readonly DependencyProperty KindProperty = DependencyProperty.Register("Kind", typeof(FBPackIconKind), typeof(FBPackIcon),
            new FrameworkPropertyMetadata(default(FBPackIconKind), (d, e) => ((FBPackIcon)d).UpdateIcon()));

        public FBPackIconKind Kind
        {
            get { return (FBPackIconKind)GetValue(KindProperty); }
            set { SetValue(KindProperty, value); }
        }

        readonly Viewbox viewbox = new Viewbox();

        public FBPackIcon()
        {
            Width = Height = 16;
            Foreground = Brushes.Black;
            // A control without a template must add its own visual child and report it through
            // VisualChildrenCount and GetVisualChild.
            AddVisualChild(viewbox);
            UpdateIcon();
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => viewbox;

        protected override Size MeasureOverride(Size constraint)
        {
            viewbox.Measure(constraint);
            return viewbox.DesiredSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            // The Viewbox fills the full arranged size and scales the canvas to fit, which is
            // 16x16 unless Width and Height are changed.
            viewbox.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }

        void UpdateIcon()
        {
            var data = iconData[Kind].Value;
            // The canvas is sized to the icon's own viewbox, so path coordinates keep their
            // original scale and the Viewbox does the resizing.
            var canvas = new Canvas { Width = data.CanvasWidth, Height = data.CanvasHeight, Margin = data.Margin };

            if (!string.IsNullOrEmpty(data.FillData))
            {
                var fill = new Path { Data = Geometry.Parse(data.FillData) };
                // The brush is bound rather than copied, so changing Foreground recolors the icon
                // without rebuilding it.
                fill.SetBinding(Shape.FillProperty, new System.Windows.Data.Binding("Foreground") { Source = this });
                canvas.Children.Add(fill);
            }

            if (!string.IsNullOrEmpty(data.StrokeData))
            {
                var stroke = new Path { Data = Geometry.Parse(data.StrokeData), StrokeThickness = data.StrokeWidth, StrokeMiterLimit = data.StrokeMiterLimit,
                    StrokeStartLineCap = data.StrokeLineCap, StrokeEndLineCap = data.StrokeLineCap };
                stroke.SetBinding(Shape.StrokeProperty, new System.Windows.Data.Binding("Foreground") { Source = this });
                canvas.Children.Add(stroke);
            }

            viewbox.Child = canvas;
        }
    }

    /// <summary>
    /// A toggle button that opens its ContextMenu below itself when checked, and unchecks when
    /// the menu closes.
    /// </summary>
    public class FBToggleButtonWithPopup : ToggleButton
    {
        public FBToggleButtonWithPopup()
        {
            Content = "\u22EE";
        }

        protected override void OnChecked(RoutedEventArgs e)
        {
            base.OnChecked(e);

            if (ContextMenu != null)
            {
                ContextMenu.PlacementTarget = this;
                ContextMenu.Placement = PlacementMode.Bottom;
                // Removing the handler first keeps exactly one attached, however many times the
                // button is checked.
                ContextMenu.Closed -= ContextMenu_Closed;
                ContextMenu.Closed += ContextMenu_Closed;
                ContextMenu.IsOpen = true;
            }
        }

        void ContextMenu_Closed(object sender, RoutedEventArgs e)
        {
            // Unchecking does not reopen the menu, because OnChecked runs only when the button
            // becomes checked.
            IsChecked = false;
        }
    }
}
