/*
 * Shows a small red marker with the longitude, latitude and altitude of a GeoLocation and
 * collapses the control when there is none. Also converts a GeoLocation to a Web Mercator map
 * point. Setting Location calls Update through the dependency property callback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using AVORS.OzData;
using ESRI.ArcGIS.Client.Geometry;

namespace AVORS.OzVisual
{
    /// <summary>
    /// 显示所选记录的采集地点：一个标记和经纬度文字；无地点时隐藏。
    /// </summary>
    public class GeoLocator : UserControl
    {
        /// <summary>
        /// The change callback keeps visibility and text in step. Changing the fields of the same
        /// GeoLocation object does not refresh the text, because no new value is set.
        /// </summary>
        public static readonly DependencyProperty LocationProperty = DependencyProperty.Register("Location", typeof(GeoLocation), typeof(GeoLocator),
            new PropertyMetadata(null, (d, e) => ((GeoLocator)d).Update()));

        private readonly TextBlock _text = new TextBlock() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };

        public GeoLocator()
        {
            this.HorizontalAlignment = HorizontalAlignment.Left;
            this.VerticalAlignment = VerticalAlignment.Bottom;
            this.Margin = new Thickness(4);
            this.Background = new SolidColorBrush(Color.FromArgb(192, 255, 255, 255));
            // Starts collapsed because the default Location is null and the callback does not run
            // for the default.
            this.Visibility = Visibility.Collapsed;
            var panel = new StackPanel() { Orientation = Orientation.Horizontal, Margin = new Thickness(4) };
            panel.Children.Add(new Ellipse() { Width = 10, Height = 10, Fill = Brushes.Red, Stroke = Brushes.White });
            panel.Children.Add(this._text);
            this.Content = panel;
        }

        /// <summary>
        /// 采集地点。
        /// </summary>
        public GeoLocation Location
        {
            get { return (GeoLocation)GetValue(LocationProperty); }
            set { SetValue(LocationProperty, value); }
        }

        private void Update()
        {
            var l = this.Location;
            this.Visibility = l == null ? Visibility.Collapsed : Visibility.Visible;
            // The old text is left in place while hidden; it is rewritten only when a location is
            // present.
            if (l != null)
                this._text.Text = string.Format("经度 {0:F4}°，纬度 {1:F4}°，海拔 {2:F0} m", l.Longitude, l.Latitude, l.Altitude);
        }
    }

    /// <summary>
    /// 地理坐标换算。
    /// </summary>
    public static class GeoHelper
    {
        /// <summary>
        /// 经纬度（度）对应的 Web Mercator 坐标（米）；无地点得到 null。
        /// </summary>
        public static MapPoint lonLat2MercatorMapPoint(GeoLocation location)
        {
            if (location == null)
                return null;
            const double R = 6378137.0;
            // x = R·λ and y = R·ln tan(π/4 + φ/2), with angles in radians. For example, longitude
            // 180 gives x ≈ 20037508 m, and latitudes of ±90 have no finite y.
            return new MapPoint(R * location.Longitude * Math.PI / 180.0, R * Math.Log(Math.Tan(Math.PI / 4 + location.Latitude * Math.PI / 360.0)));
        }
    }
}
