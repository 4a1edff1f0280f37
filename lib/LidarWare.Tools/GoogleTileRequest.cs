/*
 * Fetches map tiles by style, level, row and column. GetTileLocalPath looks in TileLocalPath for a
 * file named from those four values and, if missing, downloads it with a URL template chosen by
 * style and saves it there. CheckTileLocalPath creates that directory, which has to exist before
 * File.WriteAllBytes can save a tile.
 */
using System;
using System.IO;
using System.Net;

namespace LidarWare.Tools
{
    /// <summary>
    /// 地图瓦片的样式。
    /// </summary>
    public enum MapStyle
    {
        BaiduSatlite,
        BaiduTraffic,
        BaiduMap
    }

    /// <summary>
    /// 按 Web 墨卡托的级别、行、列取地图瓦片：先在本地瓦片目录中找，没有时从瓦片服务器下载并存入该目录。
    /// </summary>
    public static class GoogleTileRequest
    {
        /// <summary>
        /// 本地瓦片目录：%LOCALAPPDATA%\LidarWare\Tiles。
        /// </summary>
        private static readonly string TileLocalPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LidarWare", "Tiles");

        /// <summary>
        /// 确保本地瓦片目录存在。
        /// </summary>
        public static void CheckTileLocalPath()
        {
            // Does nothing if the directory already exists.
            Directory.CreateDirectory(TileLocalPath);
        }

        /// <summary>
        /// 返回瓦片的本地文件路径，本地没有时先下载；下载失败返回 null。
        /// </summary>
        public static string GetTileLocalPath(MapStyle style, int level, int row, int col)
        {
            // The file name joins style, level, row and column, e.g. BaiduMap_3_2_5, so each style
            // has its own cached tiles.
            string path = Path.Combine(TileLocalPath, string.Format("{0}_{1}_{2}_{3}", style, level, row, col));
            if (!File.Exists(path))
            {
                // {0} 级别，{1} 行，{2} 列
                string template;
                // BaiduMap and any other value use the default template.
                switch (style)
                {
                    case MapStyle.BaiduSatlite:
                        template = "http://mt1.google.com/vt/lyrs=s&x={2}&y={1}&z={0}";
                        break;
                    case MapStyle.BaiduTraffic:
                        template = "http://mt1.google.com/vt/lyrs=m,traffic&x={2}&y={1}&z={0}";
                        break;
                    default:
                        template = "http://mt1.google.com/vt/lyrs=m&x={2}&y={1}&z={0}";
                        break;
                }
                try
                {
                    using (var client = new WebClient())
                    {
                        // The file is written only after the whole download returns, so a failed
                        // download leaves no partial file.
                        File.WriteAllBytes(path, client.DownloadData(string.Format(template, level, row, col)));
                    }
                }
                catch (WebException)
                {
                    return null;
                }
            }
            return path;
        }
    }
}
