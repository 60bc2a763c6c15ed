// Stand-in for the Mapsui map library (Mapsui, Mapsui.Nts, Mapsui.Tiling, Mapsui.UI.Wpf), which no
// package registry serves here. A map renderer is not rebuilt: the map keeps its layers, features
// and styles and its view centre, and the WPF MapControl draws nothing. Only the members the
// program calls. The spherical-mercator projection is done for real.
using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace Mapsui
{
    public class MPoint
    {
        public MPoint(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public class MRect
    {
        public MRect(double minX, double minY, double maxX, double maxY)
        {
            MinX = minX; MinY = minY; MaxX = maxX; MaxY = maxY;
        }
        public double MinX { get; }
        public double MinY { get; }
        public double MaxX { get; }
        public double MaxY { get; }
        public MPoint Centroid => new((MinX + MaxX) / 2, (MinY + MaxY) / 2);
    }

    public enum MBoxFit { Fit, Fill }

    /// <summary>Keeps the view centre and resolution the program asks for; nothing is drawn.</summary>
    public class Navigator
    {
        public MPoint? Center { get; private set; }
        public double Resolution { get; private set; }

        public void CenterOn(MPoint center) => Center = center;

        public void CenterOnAndZoomTo(MPoint center, double resolution)
        {
            Center = center;
            Resolution = resolution;
        }

        /// <summary>
        /// Only moves the centre to the box's midpoint and ignores boxFit, leaving Resolution
        /// unchanged. In Mapsui, zooming to a box also changes the resolution so that the box fits
        /// the view.
        /// </summary>
        public void ZoomToBox(MRect box, MBoxFit boxFit = MBoxFit.Fit) => Center = box.Centroid;
    }

    public class MapInfoEventArgs : EventArgs
    {
        public MPoint? WorldPosition { get; set; }
    }

    public class LayerCollection : Collection<Layers.ILayer>
    {
        public void Add(Layers.ILayer layer, int group) => Insert(0, layer);
    }

    public class Map
    {
        public LayerCollection Layers { get; } = new();
        public Navigator Navigator { get; } = new();
        public event EventHandler<MapInfoEventArgs>? Info;

        /// <summary>Raised by a control when the map is tapped.</summary>
        public void OnInfo(MapInfoEventArgs args) => Info?.Invoke(this, args);
    }
}

namespace Mapsui.Layers
{
    using Mapsui.Styles;

    public interface IFeature
    {
        ICollection<IStyle> Styles { get; }
    }

    public class PointFeature : IFeature
    {
        public PointFeature(double x, double y) { Point = new MPoint(x, y); }
        public MPoint Point { get; }
        public ICollection<IStyle> Styles { get; } = new List<IStyle>();
    }

    public interface ILayer
    {
        string Name { get; set; }
    }

    public class Layer : ILayer
    {
        public string Name { get; set; } = string.Empty;
        public IStyle? Style { get; set; }
    }

    public class MemoryLayer : Layer
    {
        public IEnumerable<IFeature> Features { get; set; } = Array.Empty<IFeature>();
    }
}

namespace Mapsui.Styles
{
    public interface IStyle { }

    public class Color
    {
        public Color(int r, int g, int b, int a = 255) { R = r; G = g; B = b; A = a; }
        public int R { get; }
        public int G { get; }
        public int B { get; }
        public int A { get; }
        public static Color White => new(255, 255, 255, 255);
    }

    public class Brush
    {
        public Brush() { }
        public Brush(Color color) { Color = color; }
        public Color? Color { get; set; }
    }

    public enum PenStyle { Solid, Dash }

    public class Pen
    {
        public Pen() { }
        public Pen(Color color, double width = 1) { Color = color; Width = width; }
        public Color? Color { get; set; }
        public double Width { get; set; } = 1;
        public PenStyle PenStyle { get; set; }
    }

    public class Font
    {
        public double Size { get; set; } = 10;
        public bool Bold { get; set; }
    }

    public class Offset
    {
        public Offset(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }

    public enum SymbolType { Ellipse, Rectangle, Triangle }

    public class Style : IStyle { }

    public class VectorStyle : Style
    {
        public Brush? Fill { get; set; }
        public Pen? Outline { get; set; }
        public Pen? Line { get; set; }
    }

    public class SymbolStyle : VectorStyle
    {
        public double SymbolScale { get; set; } = 1;
        public SymbolType SymbolType { get; set; }
        public Offset? Offset { get; set; }
    }

    public class ImageStyle : Style
    {
        public string? Image { get; set; }
        public double SymbolScale { get; set; } = 1;
        public Offset? Offset { get; set; }
    }

    public class LabelStyle : Style
    {
        public string? Text { get; set; }
        public Color? ForeColor { get; set; }
        public Brush? BackColor { get; set; }
        public Font Font { get; set; } = new();
        public Offset? Offset { get; set; }
        public Pen? Halo { get; set; }
    }
}

namespace Mapsui.Projections
{
    /// <summary>WGS84 degrees to and from web-mercator metres (EPSG:3857).</summary>
    public static class SphericalMercator
    {
        private const double Radius = 6378137.0;

        public static (double x, double y) FromLonLat(double lon, double lat)
        {
            var x = lon * Math.PI / 180.0 * Radius;
            var y = Math.Log(Math.Tan(Math.PI / 4.0 + lat * Math.PI / 360.0)) * Radius;
            return (x, y);
        }

        public static (double lon, double lat) ToLonLat(double x, double y)
        {
            var lon = x / Radius * 180.0 / Math.PI;
            var lat = (2.0 * Math.Atan(Math.Exp(y / Radius)) - Math.PI / 2.0) * 180.0 / Math.PI;
            return (lon, lat);
        }
    }
}

namespace Mapsui.Tiling
{
    /// <summary>The tile layer is an empty named layer: no tiles are fetched or drawn.</summary>
    public static class OpenStreetMap
    {
        public static Mapsui.Layers.ILayer CreateTileLayer() => new Mapsui.Layers.Layer { Name = "OpenStreetMap" };
    }
}

namespace Mapsui.Nts
{
    /// <summary>A feature holding a NetTopologySuite geometry.</summary>
    public class GeometryFeature : Mapsui.Layers.IFeature
    {
        public GeometryFeature(NetTopologySuite.Geometries.Geometry geometry) { Geometry = geometry; }
        public NetTopologySuite.Geometries.Geometry Geometry { get; }
        public ICollection<Mapsui.Styles.IStyle> Styles { get; set; } = new List<Mapsui.Styles.IStyle>();
    }
}

namespace Mapsui.Nts.Extensions
{
    public static class GeometryExtensions { }
}

namespace Mapsui.Extensions
{
    public static class MapExtensions { }
}

namespace Mapsui.Widgets.SlippyMapWidget
{
    public class SlippyMapWidget { }
}

namespace Mapsui.UI.Wpf
{
    /// <summary>The map control: holds a Map and draws nothing.</summary>
    public class MapControl : UserControl
    {
        public Mapsui.Map Map { get; set; } = new();
    }
}
