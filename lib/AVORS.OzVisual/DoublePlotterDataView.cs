/*
 * Draws two plots side by side next to a list of raw-record times. One plot shows the profile of
 * each selected algorithm as of the chosen record; the other is a time series of each algorithm's
 * lowest valid value. Picking a time sets SelectedData, and that change redraws through the base
 * class.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using AVORS.OzData;

namespace AVORS.OzVisual
{
    /// <summary>
    /// 两张图：所选记录每种所选算法的臭氧廓线，与最低有值高度的臭氧随时间的变化；左侧的时间列表选择记录。
    /// </summary>
    public class DoublePlotterDataView : IDataView
    {
        private readonly ListBox _times = new ListBox() { Width = 160, DisplayMemberPath = "AcquiredAt", ItemStringFormat = "yyyy-MM-dd HH:mm:ss" };
        private readonly Canvas _profile;
        private readonly Canvas _series;

        public DoublePlotterDataView()
        {
            this._profile = this.NewCanvas();
            this._series = this.NewCanvas();
            this._times.SelectionChanged += (s, e) => this.SelectedData = this._times.SelectedItem as OzRawData;
            var plots = new UniformGrid() { Rows = 1 };
            plots.Children.Add(this._profile);
            plots.Children.Add(this._series);
            var body = new DockPanel();
            DockPanel.SetDock(this._times, Dock.Left);
            body.Children.Add(this._times);
            body.Children.Add(plots);
            this.SetBody(body);
        }

        protected override void Draw()
        {
            var source = this.RawDatas == null ? null : this.RawDatas.Collection;
            // ItemsSource is reassigned only when the source object changes, so redraws do not
            // reset the list. The selection is then copied back from SelectedData to keep the list
            // and the property in step.
            if (this._times.ItemsSource != source)
                this._times.ItemsSource = source;
            this._times.SelectedItem = this.SelectedData;
            var time = this.SelectedData == null ? (System.DateTime?)null : this.SelectedData.AcquiredAt;
            // Profiles is sorted by time, so LastOrDefault picks the latest profile at or before
            // the selected record. With no selection, time is null, every comparison is false and
            // each line is empty. Points put density on x and height on y.
            var profiles = Algrithms.Select(a => this.Profiles.LastOrDefault(p => p.Algrithm == a && p.AcquiredAt <= time))
                                    .Select(p => p == null ? new Point[0] : p.Heights.Select((h, i) => new Point(p.Densities[i], h)).ToArray()).ToList();
            DrawPlot(this._profile, "臭氧 (" + this.UnitText + ")", "高度 (m)", null, Palette, profiles);
            // Each line keeps its index in Algrithms, with an empty array for an unselected pair,
            // so Palette colours stay tied to the same algorithm. The first non-NaN density is the
            // lowest valued height because heights ascend.
            var series = Algrithms.Select(a => this.Profiles.Where(p => p.Algrithm == a)
                                  .Select(p => new Point(p.AcquiredAt.ToOADate(), p.Densities.Where(v => !double.IsNaN(v)).DefaultIfEmpty(double.NaN).First())).ToArray()).ToList();
            DrawPlot(this._series, "时间", "最低高度臭氧 (" + this.UnitText + ")", TimeText, Palette, series);
        }
    }
}
