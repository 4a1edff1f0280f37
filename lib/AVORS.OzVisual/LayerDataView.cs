/*
 * Draws ozone density against time and height as a coloured bitmap. Draw keeps the profiles of the
 * first algorithm whose flag is in SelectedAlgrithms, gives each one a column, maps heights to
 * rows and densities to colours from Stops, and places the image in the area DrawPlot returns.
 * _columns and _area are set by Draw and read by the click handler, so clicks map to columns only
 * after a draw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using AVORS.OzDataLoader;

namespace AVORS.OzVisual
{
    /// <summary>
    /// 第一种所选算法的臭氧时间—高度图：每个时间一列、每个高度一格，旁边是色标；点击一列选中该时间的原始记录。
    /// </summary>
    public class LayerDataView : IDataView
    {
        /// <summary>
        /// Ordered from low to high density; ColorOf and the colour bar gradient both spread these
        /// evenly over 0..1.
        /// </summary>
        private static readonly Color[] Stops = { Colors.Blue, Colors.Cyan, Colors.Lime, Colors.Yellow, Colors.Red };

        private readonly Canvas _canvas;
        private readonly TextBlock _max = new TextBlock() { FontSize = 10 };
        private readonly TextBlock _min = new TextBlock() { FontSize = 10 };
        /// <summary>
        /// Profiles shown by the last Draw, in display order; index c is bitmap column c.
        /// </summary>
        private List<NotifyCaculatedDataEventArgs> _columns = new List<NotifyCaculatedDataEventArgs>();
        /// <summary>
        /// Plot area in canvas coordinates; positions the bitmap and the marker line and converts
        /// clicks to columns.
        /// </summary>
        private Rect _area;

        public LayerDataView()
        {
            this._canvas = this.NewCanvas();
            this._canvas.MouseLeftButtonDown += (s, e) =>
            {
                // Scales the click's offset within the plot area to a column index, e.g. width 400
                // and 10 columns, a click 130 px in gives 3.25, truncated to 3.
                int column = (int)((e.GetPosition(this._canvas).X - this._area.X) / this._area.Width * this._columns.Count);
                if (column >= 0 && column < this._columns.Count)
                    this.SelectedData = this._columns[column].RawData;
            };
            // Runs from bottom (offset 0, blue) to top (offset 1, red) with stops at 0, 0.25, 0.5,
            // 0.75 and 1, matching ColorOf.
            var gradient = new LinearGradientBrush() { StartPoint = new Point(0, 1), EndPoint = new Point(0, 0) };
            for (int i = 0; i < Stops.Length; i++)
                gradient.GradientStops.Add(new GradientStop(Stops[i], i / (Stops.Length - 1.0)));
            var scale = new DockPanel() { Width = 90, Margin = new Thickness(4, 8, 4, 32) };
            DockPanel.SetDock(this._max, Dock.Top);
            DockPanel.SetDock(this._min, Dock.Bottom);
            scale.Children.Add(this._max);
            scale.Children.Add(this._min);
            scale.Children.Add(new Rectangle() { Width = 16, HorizontalAlignment = HorizontalAlignment.Left, Fill = gradient });
            var body = new DockPanel();
            DockPanel.SetDock(scale, Dock.Right);
            body.Children.Add(scale);
            body.Children.Add(this._canvas);
            this.SetBody(body);
        }

        protected override void Draw()
        {
            var first = Algrithms.FirstOrDefault(a => this.SelectedAlgrithms.HasFlag(a));
            this._columns = this.Profiles.Where(p => p.Algrithm == first && p.Heights.Length > 0).ToList();
            int cols = this._columns.Count;
            if (cols == 0)
            {
                DrawPlot(this._canvas, "时间", "高度 (m)", TimeText, new Brush[0], new Point[0][]);
                this._max.Text = this._min.Text = "";
                return;
            }
            double hMin = this._columns.Min(p => p.Heights.Min()), hMax = this._columns.Max(p => p.Heights.Max());
            // At least 1 so equal heights don't divide by zero in the row mapping.
            double span = Math.Max(hMax - hMin, 1);
            // Row count is the longest profile; cells no profile fills stay 0, which is fully
            // transparent in Bgra32.
            int rows = this._columns.Max(p => p.Heights.Length);
            var values = this._columns.SelectMany(p => p.Densities).Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).OrderBy(v => v).ToArray();
            // Colour range clips to the 2nd and 98th percentiles of finite densities, e.g. 100
            // values give indices 2 and 98; with none the range is 0..1.
            double lo = values.Length == 0 ? 0 : values[values.Length / 50], hi = values.Length == 0 ? 1 : values[values.Length * 49 / 50];
            // Keeps hi - lo positive, since it divides the density offset below.
            if (hi <= lo)
                hi = lo + 1;
            this._max.Text = hi.ToString("G4") + "\n" + this.UnitText;
            this._min.Text = lo.ToString("G4");
            // The first and last columns' times and the height extremes give DrawPlot the axis
            // extent.
            var corners = new[] { new Point(this._columns[0].AcquiredAt.ToOADate(), hMin), new Point(this._columns[cols - 1].AcquiredAt.ToOADate(), hMax) };
            this._area = DrawPlot(this._canvas, "时间", "高度 (m)", TimeText, new Brush[] { null }, new[] { corners });
            var pixels = new int[cols * rows];
            for (int c = 0; c < cols; c++)
            {
                var p = this._columns[c];
                for (int j = 0; j < p.Heights.Length; j++)
                {
                    if (double.IsNaN(p.Densities[j]) || double.IsInfinity(p.Densities[j]))
                        continue;
                    // The highest height maps to row 0 at the top, e.g. with 5 rows hMin gives row
                    // 4 and hMax row 0; heights rounding to the same row overwrite earlier ones.
                    int row = rows - 1 - (int)Math.Round((p.Heights[j] - hMin) / span * (rows - 1));
                    pixels[row * cols + c] = ColorOf((p.Densities[j] - lo) / (hi - lo));
                }
            }
            var bitmap = new WriteableBitmap(cols, rows, 96, 96, PixelFormats.Bgra32, null);
            bitmap.WritePixels(new Int32Rect(0, 0, cols, rows), pixels, cols * 4, 0);
            var image = new Image() { Source = bitmap, Stretch = Stretch.Fill, Width = this._area.Width, Height = this._area.Height };
            // Keeps cells as sharp blocks when the small bitmap is stretched over the plot area.
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
            Canvas.SetLeft(image, this._area.X);
            Canvas.SetTop(image, this._area.Y);
            // Index 0 puts the image beneath the children already on the canvas.
            this._canvas.Children.Insert(0, image);
            // 竖线标出所选记录所在的列。
            int selected = this.SelectedData == null ? -1 : this._columns.FindLastIndex(p => p.AcquiredAt <= this.SelectedData.AcquiredAt);
            if (selected >= 0)
            {
                // Centre of the column, e.g. width 400, 10 columns and column 3 give X + 140.
                double x = this._area.X + (selected + 0.5) * this._area.Width / cols;
                this._canvas.Children.Add(new Line() { X1 = x, X2 = x, Y1 = this._area.Y, Y2 = this._area.Bottom, Stroke = Brushes.Black });
            }
        }

        /// <summary>
        /// 0..1 在色标上的颜色（BGRA 像素）。
        /// </summary>
        private static int ColorOf(double f)
        {
            // Scales the clamped fraction to segment units, e.g. 0.6 becomes 2.4, so i is 2 and
            // Lime blends 0.4 toward Yellow, giving R 102, G 255, B 0.
            f = Math.Max(0, Math.Min(1, f)) * (Stops.Length - 1);
            // Capping i at 3 makes f = 1 land at the end of the last segment, pure red, instead of
            // reading past Stops.
            int i = Math.Min((int)f, Stops.Length - 2);
            Color a = Stops[i], b = Stops[i + 1];
            f -= i;
            // Packs alpha 255 with R, G and B so the int's little-endian bytes are B, G, R, A as
            // Bgra32 expects.
            return (255 << 24) | ((int)(a.R + (b.R - a.R) * f) << 16) | ((int)(a.G + (b.G - a.G) * f) << 8) | (int)(a.B + (b.B - a.B) * f);
        }
    }
}
