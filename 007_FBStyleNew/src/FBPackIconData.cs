using System.Windows;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace FBStyleNew {
    //
    // 摘要:
    //     Icon data information.
    internal struct FBPackIconData {
        /// <summary>
        /// Two path strings, one outlined with the stroke settings below and one filled; the
        /// constructor takes fill before stroke, the reverse of this field order.
        /// </summary>
        public string StrokeData;
        public string FillData;
        public Thickness Margin;

        //
        // 摘要:
        //     Stroke Width
        public double StrokeWidth;

        //
        // 摘要:
        //     Stroke Miter Limit Default value is 10.
        public double StrokeMiterLimit;

        //
        // 摘要:
        //     Stroke Line Cap Default value is PenLineCap.Flat.
        public PenLineCap StrokeLineCap;

        //
        // 摘要:
        //     Canvas Width Default value is 16.
        public double CanvasWidth;

        //
        // 摘要:
        //     Canvas Height Default value is 16.
        public double CanvasHeight;

        //
        // 摘要:
        //     Init FBPackIcon
        public FBPackIconData(string geometryData = null, string geometryData2 = null, Thickness margin = default, double strokeThickness = 1d, double strokeMiterLimit = 10d, PenLineCap strokeLineCap = PenLineCap.Flat, double viewboxWidth = 16d, double viewboxHeight = 16d) {
            // A struct constructor must assign every field before returning, so dropping any of
            // these assignments fails to compile.
            this.FillData = geometryData;
            this.StrokeData = geometryData2;
            this.StrokeWidth = strokeThickness;
            this.StrokeMiterLimit = strokeMiterLimit;
            this.StrokeLineCap = strokeLineCap;
            this.CanvasWidth = viewboxWidth;
            this.CanvasHeight = viewboxHeight;
            this.Margin = margin;
        }
    }
}
