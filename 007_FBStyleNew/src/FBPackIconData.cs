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
        /// <summary>
        /// Not defaulted, so every caller must supply a margin.
        /// </summary>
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
        public FBPackIconData(string FillData, string StrokeData, Thickness Margin, double StrokeWidth = 1d, double StrokeMiterLimit = 10d, PenLineCap StrokeLineCap = PenLineCap.Flat, double CanvasWidth = 16d, double CanvasHeight = 16d) {
            // A struct constructor must assign every field before returning, so dropping any of
            // these assignments fails to compile.
            this.FillData = FillData;
            this.StrokeData = StrokeData;
            this.StrokeWidth = StrokeWidth;
            this.StrokeMiterLimit = StrokeMiterLimit;
            this.StrokeLineCap = StrokeLineCap;
            this.CanvasWidth = CanvasWidth;
            this.CanvasHeight = CanvasHeight;
            this.Margin = Margin;
        }
    }
}
