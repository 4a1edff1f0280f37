// Stand-in for the ESRI ArcGIS API for WPF (ESRI.ArcGIS.Client), written from its callers: a map control that
// holds its layers and keeps its resolution and centre, a tiled layer base and a map point. It draws no map.
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using ESRI.ArcGIS.Client.Geometry;

[assembly: XmlnsDefinition("http://schemas.esri.com/arcgis/client/2009", "ESRI.ArcGIS.Client")]
[assembly: XmlnsDefinition("http://schemas.esri.com/arcgis/client/2009", "ESRI.ArcGIS.Client.Geometry")]

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// A map that takes its layers as XAML content and keeps its resolution (map units per pixel) and centre.
    /// </summary>
    [ContentProperty("Layers")]
    public class Map : Control
    {
        public Map()
        {
            this.Layers = new LayerCollection();
            // Web Mercator's whole world on one 256-pixel tile.
            this.Resolution = 156543.03392804097;
            this.Center = new MapPoint(0, 0);
        }

        public LayerCollection Layers { get; private set; }

        public double Resolution { get; private set; }

        public MapPoint Center { get; private set; }

        /// <summary>
        /// Zooms in by the factor (below 1 zooms out): the resolution is divided by it.
        /// </summary>
        public void Zoom(double factor)
        {
            this.Resolution /= factor;
        }

        /// <summary>
        /// Shows the map at the resolution, centred on the point.
        /// </summary>
        public void ZoomToResolution(double resolution, MapPoint center)
        {
            this.Resolution = resolution;
            this.Center = center;
        }
    }

    /// <summary>
    /// The layers of a map, also found by their ID.
    /// </summary>
    public class LayerCollection : Collection<Layer>
    {
        /// <summary>
        /// The layer with this ID, or null.
        /// </summary>
        public Layer this[string id]
        {
            get { return this.FirstOrDefault(l => l.ID == id); }
        }
    }

    /// <summary>
    /// A map layer.
    /// </summary>
    public abstract class Layer : DependencyObject
    {
        public string ID { get; set; }
    }

    /// <summary>
    /// A layer drawn from tiles, each named by a level, row and column and fetched from the address the subclass gives.
    /// </summary>
    public abstract class TiledMapServiceLayer : Layer
    {
        /// <summary>
        /// The address of one tile.
        /// </summary>
        public abstract string GetTileUrl(int level, int row, int col);

        /// <summary>
        /// Drops the drawn tiles so they are asked for again; the stand-in map draws none.
        /// </summary>
        public void Refresh()
        {
        }
    }
}

namespace ESRI.ArcGIS.Client.Geometry
{
    /// <summary>
    /// A point in map units.
    /// </summary>
    public class MapPoint
    {
        public MapPoint(double x, double y)
        {
            this.X = x;
            this.Y = y;
        }

        public double X { get; set; }

        public double Y { get; set; }
    }
}
