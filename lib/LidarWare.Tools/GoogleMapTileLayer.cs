/*
 * Map layer whose address for each tile is a local file path from GoogleTileRequest, which
 * downloads the tile first if it isn't cached; a change of MapStyle calls Refresh so tiles reload
 * in the new style.
 */
using System.Windows;
using ESRI.ArcGIS.Client;

namespace LidarWare.Tools
{
    /// <summary>
    /// 瓦片取自 GoogleTileRequest 本地缓存的地图图层；改变 MapStyle 时重新加载瓦片。
    /// </summary>
    public class GoogleMapTileLayer : TiledMapServiceLayer
    {
        public static readonly DependencyProperty MapStyleProperty = DependencyProperty.Register("MapStyle", typeof(MapStyle), typeof(GoogleMapTileLayer), new PropertyMetadata(MapStyle.BaiduSatlite, (d, e) => ((GoogleMapTileLayer)d).Refresh()));

        public MapStyle MapStyle
        {
            get { return (MapStyle)GetValue(MapStyleProperty); }
            set { SetValue(MapStyleProperty, value); }
        }

        /// <summary>
        /// 瓦片的本地文件路径；取不到时为 null。
        /// </summary>
        public override string GetTileUrl(int level, int row, int col)
        {
            return GoogleTileRequest.GetTileLocalPath(this.MapStyle, level, row, col);
        }
    }
}
