/*
 * Base control for ozone views. It puts algorithm checkboxes at the top, an optional diagnostic
 * plot at the bottom and the subclass body in between, and turns loader results into the Profiles
 * a subclass draws. Results come from a DataLoader on a worker thread and are marshalled onto the
 * UI thread into _results. Refresh filters them by the selected algorithms and runs them through
 * OzProfileRules; Redraw calls the subclass Draw and then the diagnostic plot. Option changes call
 * Refresh, while selection, size and source changes only call Redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using AVORS.OzData;
using AVORS.OzDataLoader;
using AVORS.OzDCUData;
using Microsoft.Research.DynamicDataDisplay.DataSources;

namespace AVORS.OzVisual
{
    /// <summary>
    /// 所选算法改变。
    /// </summary>
    public class SelectedAlgrithmsChangedEventArgs : EventArgs
    {
        public OzAlgrithm SelectedValue { get; set; }
    }

    /// <summary>
    /// 视图的基类：工具栏选项、算法复选框、收集反演结果并按 OzProfileRules 处理成 Profiles、诊断图；子类只画 Draw。
    /// </summary>
    public abstract class IDataView : UserControl
    {
        /// <summary>
        /// Replacing the source moves the DataChanged handler from the old source to the new one in
        /// OnSourceChanged.
        /// </summary>
        public static readonly DependencyProperty RawDatasProperty = DependencyProperty.Register("RawDatas", typeof(ObservableDataSource<OzRawData>), typeof(IDataView),
            new PropertyMetadata(null, (d, e) => ((IDataView)d).OnSourceChanged<OzRawData>(e)));

        public static readonly DependencyProperty StateDatasProperty = DependencyProperty.Register("StateDatas", typeof(ObservableDataSource<LidarStateData>), typeof(IDataView),
            new PropertyMetadata(null, (d, e) => ((IDataView)d).OnSourceChanged<LidarStateData>(e)));

        /// <summary>
        /// Each option is registered through Option, whose change callback reprocesses results with
        /// Refresh.
        /// </summary>
        public static readonly DependencyProperty EnableRangeLimitProperty = Option("EnableRangeLimit", false);
        public static readonly DependencyProperty SelectedAverageTypeProperty = Option("SelectedAverageType", TimeAverageType.None);
        public static readonly DependencyProperty UseRangeAverageProperty = Option("UseRangeAverage", false);
        public static readonly DependencyProperty IsCorrectOzProperty = Option("IsCorrectOz", false);
        public static readonly DependencyProperty OzUnitProperty = Option("OzUnit", OzUnit.MoleculePerCm3);
        /// <summary>
        /// Selecting a record only redraws; it does not reprocess results.
        /// </summary>
        public static readonly DependencyProperty SelectedDataProperty = DependencyProperty.Register("SelectedData", typeof(OzRawData), typeof(IDataView),
            new PropertyMetadata(null, (d, e) => ((IDataView)d).Redraw()));

        /// <summary>
        /// 可选的算法，颜色依次为 Palette。
        /// </summary>
        protected static readonly OzAlgrithm[] Algrithms = { OzAlgrithm.DIAL266_289, OzAlgrithm.DIAL289_316, OzAlgrithm.DIAL266_316 };

        /// <summary>
        /// Colours are matched to Algrithms by index, for checkboxes and plot lines alike, so the
        /// two arrays have to keep the same length and order.
        /// </summary>
        protected static readonly Brush[] Palette = { Brushes.Red, Brushes.Blue, Brushes.Green };

        /// <summary>
        /// Indexed by the integer value of OzUnit, so its order has to follow that enum.
        /// </summary>
        private static readonly string[] UnitNames = { "分子/cm³", "µg/m³", "ppb" };

        /// <summary>
        /// Holds every result of the last load for all algorithms and is touched only on the UI
        /// thread. Changing the selection or an option therefore reprocesses without reloading.
        /// </summary>
        private readonly List<NotifyCaculatedDataEventArgs> _results = new List<NotifyCaculatedDataEventArgs>();
        private readonly WrapPanel _boxes = new WrapPanel() { Margin = new Thickness(2) };
        private readonly DockPanel _root = new DockPanel();
        private readonly Canvas _diagnostic;
        private DataLoader _dataLoader;
        private OzAlgrithm _selectedAlgrithms = OzAlgrithm.DIAL266_289;
        private float _rangeLimitation = 3000f;
        private float _rangeAverageInterval = 100f;
        private bool _dignostic;
        /// <summary>
        /// True between the loader's Begin and End on the UI thread. While it is set, source data
        /// changes do not trigger redraws.
        /// </summary>
        private bool _computing;

        protected IDataView()
        {
            for (int i = 0; i < Algrithms.Length; i++)
            {
                // Tag carries the algorithm flag, so the shared handlers know which bit to set or
                // clear.
                var box = new CheckBox() { Content = Algrithms[i].ToString(), Tag = Algrithms[i], Foreground = Palette[i], Margin = new Thickness(4, 2, 4, 2) };
                box.IsChecked = this._selectedAlgrithms.HasFlag(Algrithms[i]);
                // Both handlers go through SelectedAlgrithms, which writes IsChecked back to every
                // box; its early return on an unchanged value ends that round trip.
                box.Checked += (s, e) => this.SelectedAlgrithms |= (OzAlgrithm)((CheckBox)s).Tag;
                box.Unchecked += (s, e) => this.SelectedAlgrithms &= ~(OzAlgrithm)((CheckBox)s).Tag;
                this._boxes.Children.Add(box);
            }
            this._diagnostic = this.NewCanvas();
            this._diagnostic.Height = 160;
            this._diagnostic.Visibility = Visibility.Collapsed;
            DockPanel.SetDock(this._boxes, Dock.Top);
            DockPanel.SetDock(this._diagnostic, Dock.Bottom);
            // The boxes and the diagnostic canvas are added first, so a body added later by
            // SetBody is the last child and fills the remaining space.
            this._root.Children.Add(this._boxes);
            this._root.Children.Add(this._diagnostic);
            this.Content = this._root;
        }

        public event EventHandler<SelectedAlgrithmsChangedEventArgs> SelectedAlgrithmsChanged;

        public ObservableDataSource<OzRawData> RawDatas
        {
            get { return (ObservableDataSource<OzRawData>)GetValue(RawDatasProperty); }
            set { SetValue(RawDatasProperty, value); }
        }

        public ObservableDataSource<LidarStateData> StateDatas
        {
            get { return (ObservableDataSource<LidarStateData>)GetValue(StateDatasProperty); }
            set { SetValue(StateDatasProperty, value); }
        }

        public bool EnableRangeLimit
        {
            get { return (bool)GetValue(EnableRangeLimitProperty); }
            set { SetValue(EnableRangeLimitProperty, value); }
        }

        public TimeAverageType SelectedAverageType
        {
            get { return (TimeAverageType)GetValue(SelectedAverageTypeProperty); }
            set { SetValue(SelectedAverageTypeProperty, value); }
        }

        public bool UseRangeAverage
        {
            get { return (bool)GetValue(UseRangeAverageProperty); }
            set { SetValue(UseRangeAverageProperty, value); }
        }

        public bool IsCorrectOz
        {
            get { return (bool)GetValue(IsCorrectOzProperty); }
            set { SetValue(IsCorrectOzProperty, value); }
        }

        public OzUnit OzUnit
        {
            get { return (OzUnit)GetValue(OzUnitProperty); }
            set { SetValue(OzUnitProperty, value); }
        }

        public OzRawData SelectedData
        {
            get { return (OzRawData)GetValue(SelectedDataProperty); }
            set { SetValue(SelectedDataProperty, value); }
        }

        public float RangeLimitation
        {
            get { return this._rangeLimitation; }
            // Unlike the options above, this is a plain CLR property, so it reprocesses by calling
            // Refresh directly.
            set { this._rangeLimitation = value; this.Refresh(); }
        }

        public float RangeAverageInterval
        {
            get { return this._rangeAverageInterval; }
            set { this._rangeAverageInterval = value; this.Refresh(); }
        }

        /// <summary>
        /// 诊断模式：另外显示所选记录三个通道的距离校正信号。
        /// </summary>
        public bool Dignostic
        {
            get { return this._dignostic; }
            set
            {
                this._dignostic = value;
                this._diagnostic.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                this.Redraw();
            }
        }

        /// <summary>
        /// 所选的反演算法；改变时同步复选框并触发 SelectedAlgrithmsChanged。
        /// </summary>
        public OzAlgrithm SelectedAlgrithms
        {
            get { return this._selectedAlgrithms; }
            set
            {
                if (value == this._selectedAlgrithms)
                    return;
                this._selectedAlgrithms = value;
                foreach (CheckBox box in this._boxes.Children)
                    box.IsChecked = value.HasFlag((OzAlgrithm)box.Tag);
                // The event fires before reprocessing, so a listener sees the new value while
                // Profiles still reflects the old selection.
                this.SelectedAlgrithmsChanged?.Invoke(this, new SelectedAlgrithmsChangedEventArgs() { SelectedValue = value });
                this.Refresh();
            }
        }

        /// <summary>
        /// 提供反演结果的加载器；设置时换掉旧加载器的事件，null 只解除。
        /// </summary>
        public DataLoader DataLoader
        {
            get { return this._dataLoader; }
            set
            {
                // Detaching from the old loader stops its later events from adding results to this
                // view.
                if (this._dataLoader != null)
                {
                    this._dataLoader.LoadingCaculatedDataBegin -= this.Loader_Begin;
                    this._dataLoader.CaculatedDataLoaded -= this.Loader_Loaded;
                    this._dataLoader.LoadingCaculatedDataEnd -= this.Loader_End;
                }
                this._dataLoader = value;
                if (value != null)
                {
                    value.LoadingCaculatedDataBegin += this.Loader_Begin;
                    value.CaculatedDataLoaded += this.Loader_Loaded;
                    value.LoadingCaculatedDataEnd += this.Loader_End;
                }
            }
        }

        /// <summary>
        /// 所选算法的结果按当前选项处理后的廓线，按时间排序。
        /// </summary>
        protected List<NotifyCaculatedDataEventArgs> Profiles { get; private set; } = new List<NotifyCaculatedDataEventArgs>();

        protected string UnitText
        {
            get { return UnitNames[(int)this.OzUnit]; }
        }

        /// <summary>
        /// 画出视图自己的内容。
        /// </summary>
        protected abstract void Draw();

        /// <summary>
        /// 设置视图的主体，占满复选框与诊断图之间的区域。
        /// </summary>
        protected void SetBody(UIElement body)
        {
            this._root.Children.Add(body);
        }

        /// <summary>
        /// 新建一个画布，大小改变时重画。
        /// </summary>
        protected Canvas NewCanvas()
        {
            var canvas = new Canvas() { Background = Brushes.White, ClipToBounds = true };
            canvas.SizeChanged += (s, e) => this.Redraw();
            return canvas;
        }

        /// <summary>
        /// 时间轴的刻度文字，x 为 OLE 自动化日期。
        /// </summary>
        protected static string TimeText(double x)
        {
            // Pairs with plots that use ToOADate for x, as the time series in
            // DoublePlotterDataView does.
            return DateTime.FromOADate(x).ToString("MM-dd HH:mm");
        }

        /// <summary>
        /// 在画布上画坐标框、两端刻度、标题与折线（数据坐标，NaN 点略去），返回绘图区；xText 为 null 时用数字刻度。
        /// </summary>
        protected static Rect DrawPlot(Canvas canvas, string xTitle, string yTitle, Func<double, string> xText, IList<Brush> brushes, IList<Point[]> lines)
        {
            canvas.Children.Clear();
            // The plot area leaves 60 px on the left for y labels, 8 px at the top, 10 px on the
            // right and 32 px at the bottom for x labels. Max(1, …) keeps it valid before layout,
            // when ActualWidth and ActualHeight are still zero.
            var area = new Rect(60, 8, Math.Max(1, canvas.ActualWidth - 70), Math.Max(1, canvas.ActualHeight - 40));
            // Adding X and Y lets one test reject a point when either coordinate is NaN or
            // infinite: NaN or opposite infinities make the sum NaN, and a single infinity makes
            // it infinite.
            Func<Point, bool> valid = p => !double.IsNaN(p.X + p.Y) && !double.IsInfinity(p.X + p.Y);
            var points = lines.SelectMany(l => l).Where(valid).ToArray();
            canvas.Children.Add(new Path() { Stroke = Brushes.Gray, Data = new RectangleGeometry(area) });
            Label(canvas, xTitle, area.X, area.Bottom + 14, area.Width, TextAlignment.Center);
            Label(canvas, yTitle, area.X + 4, area.Y + 2, area.Width - 8, TextAlignment.Left);
            if (points.Length == 0)
                return area;
            // The range is shared by all lines, so they are drawn on one scale.
            double x0 = points.Min(p => p.X), x1 = points.Max(p => p.X), y0 = points.Min(p => p.Y), y1 = points.Max(p => p.Y);
            // A flat range, such as a single point, is widened by 1 so that the mapping below
            // never divides by zero.
            if (x1 <= x0)
                x1 = x0 + 1;
            if (y1 <= y0)
                y1 = y0 + 1;
            xText = xText ?? (v => v.ToString("G4"));
            Label(canvas, xText(x0), area.X, area.Bottom + 2, 120, TextAlignment.Left);
            Label(canvas, xText(x1), area.Right - 120, area.Bottom + 2, 120, TextAlignment.Right);
            Label(canvas, y1.ToString("G4"), 0, area.Y, 56, TextAlignment.Right);
            Label(canvas, y0.ToString("G4"), 0, area.Bottom - 12, 56, TextAlignment.Right);
            for (int i = 0; i < lines.Count; i++)
            {
                // Y is flipped because canvas coordinates grow downward. Example: x0 = 0, x1 = 10,
                // area.X = 60 and width 200 place x = 5 at 160 px. Invalid points are dropped
                // rather than breaking the line, so the polyline joins their neighbours.
                var mapped = lines[i].Where(valid).Select(p => new Point(area.X + (p.X - x0) / (x1 - x0) * area.Width, area.Bottom - (p.Y - y0) / (y1 - y0) * area.Height));
                // brushes[i] needs at least as many brushes as lines; the callers here pass
                // Palette with up to three lines.
                canvas.Children.Add(new Polyline() { Stroke = brushes[i], StrokeThickness = 1.5, Points = new PointCollection(mapped) });
            }
            return area;
        }

        private static void Label(Canvas canvas, string text, double x, double y, double width, TextAlignment alignment)
        {
            var block = new TextBlock() { Text = text, Width = Math.Max(0, width), TextAlignment = alignment, FontSize = 10 };
            Canvas.SetLeft(block, x);
            Canvas.SetTop(block, y);
            canvas.Children.Add(block);
        }

        private static DependencyProperty Option<T>(string name, T defaultValue)
        {
            // The registered type is taken from T, so the default value passed fixes the property
            // type; for example, false registers a bool.
            return DependencyProperty.Register(name, typeof(T), typeof(IDataView), new PropertyMetadata(defaultValue, (d, e) => ((IDataView)d).Refresh()));
        }

        private void OnSourceChanged<T>(DependencyPropertyChangedEventArgs e)
        {
            var old = e.OldValue as ObservableDataSource<T>;
            if (old != null)
                old.DataChanged -= this.Source_DataChanged;
            var source = e.NewValue as ObservableDataSource<T>;
            if (source != null)
                source.DataChanged += this.Source_DataChanged;
            this.Redraw();
        }

        /// <summary>
        /// 反演进行中不重画，等它结束。
        /// </summary>
        private void Source_DataChanged(object sender, EventArgs e)
        {
            if (!this._computing)
                this.Redraw();
        }

        private void Loader_Begin(object sender, EventArgs e)
        {
            // Loader events come from a worker thread. BeginInvoke queues each action to the UI
            // thread in the order raised, so this clear runs before the adds queued after it.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this._computing = true;
                this._results.Clear();
            }));
        }

        private void Loader_Loaded(object sender, NotifyCaculatedDataEventArgs e)
        {
            // Results are only collected here; Profiles is rebuilt once, at End.
            this.Dispatcher.BeginInvoke(new Action(() => this._results.Add(e)));
        }

        private void Loader_End(object sender, EventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this._computing = false;
                // A single Refresh after all results have arrived processes the whole load at
                // once.
                this.Refresh();
            }));
        }

        /// <summary>
        /// 按当前选项重新处理所选算法的结果并重画。
        /// </summary>
        private void Refresh()
        {
            // The filter keeps a result when its single algorithm bit is in the current selection.
            var selected = this._selectedAlgrithms;
            this.Profiles = OzProfileRules.Apply(this._results.Where(r => selected.HasFlag(r.Algrithm)), this.SelectedAverageType, this.UseRangeAverage,
                this.RangeAverageInterval, this.EnableRangeLimit, this.RangeLimitation, this.OzUnit, this.IsCorrectOz);
            this.Redraw();
        }

        /// <summary>
        /// 重画视图，诊断模式下也重画所选记录扣除背景后的 P·r²。
        /// </summary>
        private void Redraw()
        {
            this.Draw();
            if (!this._dignostic)
                return;
            var d = this.SelectedData;
            // Without a loader or parameters, bins is 0 and no background is subtracted.
            int bins = this._dataLoader != null && this._dataLoader.ComputeParam != null ? this._dataLoader.ComputeParam.BackgroundBins : 0;
            var lines = d == null ? new List<Point[]>() : new[] { d.CH266, d.CH289, d.CH316 }.Select(ch =>
            {
                // Skipping the full length leaves nothing when bins is 0, and DefaultIfEmpty turns
                // that into a background of 0.
                double background = ch.Skip(ch.Length - bins).DefaultIfEmpty(0f).Average();
                // Range r is i times Resolution, so at bin 100 with a 7.5 m resolution the
                // background-corrected signal is scaled by 750² = 562500.
                return ch.Select((v, i) => new Point(i * d.Resolution, (v - background) * Math.Pow(i * d.Resolution, 2))).ToArray();
            }).ToList();
            DrawPlot(this._diagnostic, "距离 (m)", "P·r²（266 红，289 蓝，316 绿）", null, Palette, lines);
        }
    }
}
