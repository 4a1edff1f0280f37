/*
 * Shows LidarStateData items from StateDatas in a read-only DataGrid whose columns are generated
 * from their properties, renaming those listed in Headers and formatting DateTime columns;
 * selecting a row sets SelectedData to the raw record whose AcquiredAt is nearest the row's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using AVORS.OzDCUData;

namespace AVORS.OzVisual
{
    /// <summary>
    /// 运行状态随时间的表格；选中一行即选中时间最近的原始记录。
    /// </summary>
    public class RunningParamDataView : IDataView
    {
        /// <summary>
        /// Maps property names to column headers; properties not listed keep their own name.
        /// </summary>
        private static readonly Dictionary<string, string> Headers = new Dictionary<string, string>()
        {
            { "AcquiredAt", "时间" }, { "GasPressure", "气体压力" }, { "LaserEnergy", "激光能量" }, { "DeviceHumidity", "设备湿度" },
            { "DeviceTemperature", "设备温度" }, { "Humidity", "环境湿度" }, { "Temperature", "环境温度" }, { "Baro", "气压" },
            { "WindDirection", "风向" }, { "WindSpeed", "风速" }, { "CoolerTemperature", "制冷温度" }, { "CrystalTemperature", "晶体温度" },
            { "DevConsumption", "设备功耗" },
        };

        private readonly DataGrid _grid = new DataGrid() { AutoGenerateColumns = true, IsReadOnly = true };

        public RunningParamDataView()
        {
            this._grid.AutoGeneratingColumn += (s, e) =>
            {
                string header;
                if (Headers.TryGetValue(e.PropertyName, out header))
                    e.Column.Header = header;
                // DateTime columns show both date and time in a fixed format through the column's
                // binding.
                if (e.PropertyType == typeof(DateTime))
                    ((DataGridBoundColumn)e.Column).Binding.StringFormat = "yyyy-MM-dd HH:mm:ss";
            };
            this._grid.SelectionChanged += (s, e) =>
            {
                var state = this._grid.SelectedItem as LidarStateData;
                if (state != null && this.RawDatas != null)
                    this.SelectedData = this.RawDatas.Collection.OrderBy(r => Math.Abs((r.AcquiredAt - state.AcquiredAt).Ticks)).FirstOrDefault();
            };
            this.SetBody(this._grid);
        }

        protected override void Draw()
        {
            var source = this.StateDatas == null ? null : this.StateDatas.Collection;
            // Reassigning only when the collection changes avoids regenerating the columns and
            // resetting the selection on each Draw.
            if (this._grid.ItemsSource != source)
                this._grid.ItemsSource = source;
        }
    }
}
