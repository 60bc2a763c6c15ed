/*
 * Draws a pallet loading plan in 3D with WPF: a deck box of the configured length, width and deck
 * height, plus one box per CartonPlacement in Koliler stacked on the deck. Any dependency-property
 * change rebuilds the whole model through Ciz, which records the top of the load and re-aims the
 * camera via Sigdir. GorunenKatman hides cartons above the chosen layer. AnlikGoruntuAl renders an
 * off-screen copy of the scene to PNG bytes at a requested pixel size.
 */
using System.Collections;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using CYRIVIA.Domain.Helpers;

namespace CYRIVIA.Desktop.Views.MDM;

/// <summary>
/// Palet yükleme planının 3B görünümü: palet tablası ve kolileri kutu olarak çizer; görünen
/// katman seçiliyse o katmana kadar olan koliler gösterilir. Sığdır kamerayı yüke göre yeniden
/// konumlar, anlık görüntü PDF talimatı için PNG üretir.
/// </summary>
public class PaletGorunum3D : UserControl
{
    /// <summary>
    /// Every property registered through Kayit redraws the scene on change, so setting several in
    /// turn rebuilds the model once per property.
    /// </summary>
    public static readonly DependencyProperty KolilerProperty = Kayit(nameof(Koliler), typeof(IEnumerable), null);
    public static readonly DependencyProperty PaletUzunlukCmProperty = Kayit(nameof(PaletUzunlukCm), typeof(decimal), 120m);
    public static readonly DependencyProperty PaletGenislikCmProperty = Kayit(nameof(PaletGenislikCm), typeof(decimal), 80m);
    public static readonly DependencyProperty PaletTablaCmProperty = Kayit(nameof(PaletTablaCm), typeof(decimal), 14.4m);
    /// <summary>
    /// Null shows every layer, while a value shows that layer and all layers below it.
    /// </summary>
    public static readonly DependencyProperty GorunenKatmanProperty = Kayit(nameof(GorunenKatman), typeof(int?), null);

    private static DependencyProperty Kayit(string ad, Type tur, object? varsayilan) =>
        DependencyProperty.Register(ad, tur, typeof(PaletGorunum3D),
            new PropertyMetadata(varsayilan, (d, _) => ((PaletGorunum3D)d).Ciz()));

    public IEnumerable? Koliler { get => (IEnumerable?)GetValue(KolilerProperty); set => SetValue(KolilerProperty, value); }
    public decimal PaletUzunlukCm { get => (decimal)GetValue(PaletUzunlukCmProperty); set => SetValue(PaletUzunlukCmProperty, value); }
    public decimal PaletGenislikCm { get => (decimal)GetValue(PaletGenislikCmProperty); set => SetValue(PaletGenislikCmProperty, value); }
    public decimal PaletTablaCm { get => (decimal)GetValue(PaletTablaCmProperty); set => SetValue(PaletTablaCmProperty, value); }
    public int? GorunenKatman { get => (int?)GetValue(GorunenKatmanProperty); set => SetValue(GorunenKatmanProperty, value); }

    private readonly Viewport3D _viewport = new();
    private readonly ModelVisual3D _model = new();
    private readonly PerspectiveCamera _camera = new() { FieldOfView = 45 };
    /// <summary>
    /// Holds the highest drawn box top in centimetres, which Sigdir reads to set the camera
    /// distance.
    /// </summary>
    private double _yukseklik;

    public PaletGorunum3D()
    {
        _viewport.Camera = _camera;
        // Fixed lighting of ambient grey plus one white directional light, so box faces shade
        // differently by orientation.
        _viewport.Children.Add(new ModelVisual3D
        {
            Content = new Model3DGroup
            {
                Children =
                {
                    new AmbientLight(Color.FromRgb(110, 110, 110)),
                    new DirectionalLight(Colors.White, new Vector3D(-1, -2, -3))
                }
            }
        });
        _viewport.Children.Add(_model);
        Content = new Border { Background = Brushes.WhiteSmoke, Child = _viewport };
        // Draws the empty deck with the default dimensions before any binding applies.
        Ciz();
    }

    private void Ciz()
    {
        var grup = new Model3DGroup();
        double tabla = (double)PaletTablaCm;
        // The deck starts at the origin and spans X by length, Y by width and Z by deck height.
        grup.Children.Add(Kutu(0, 0, 0, (double)PaletUzunlukCm, (double)PaletGenislikCm, tabla, Color.FromRgb(181, 137, 84)));
        _yukseklik = tabla;
        if (Koliler != null)
        {
            // OfType silently ignores items that are not CartonPlacement.
            foreach (var k in Koliler.OfType<PalletLayoutCalculator.CartonPlacement>())
            {
                // With GorunenKatman 2, cartons on layers up to 2 are drawn and layer 3 and above
                // are skipped.
                if (GorunenKatman is { } katman && k.Layer > katman) continue;
                // Even and odd layers get two close shades so neighbouring layers stay
                // distinguishable.
                var renk = k.Layer % 2 == 0 ? Color.FromRgb(205, 170, 125) : Color.FromRgb(222, 190, 145);
                // Carton Z is measured from the deck top, so the deck height is added to it.
                grup.Children.Add(Kutu((double)k.X, (double)k.Y, tabla + (double)k.Z,
                    (double)k.FootprintACm, (double)k.FootprintBCm, (double)k.HeightCm, renk));
                // For example, a deck of 14.4 with a carton at Z 100 and height 25 raises the top
                // to 139.4.
                _yukseklik = Math.Max(_yukseklik, tabla + (double)(k.Z + k.HeightCm));
            }
        }
        _model.Content = grup;
        Sigdir();
    }

    /// <summary>Kamerayı palet ve yükün tamamı görünecek şekilde konumlar.</summary>
    public void Sigdir()
    {
        double u = (double)PaletUzunlukCm, g = (double)PaletGenislikCm;
        var merkez = new Point3D(u / 2, g / 2, _yukseklik / 2);
        // The distance grows with the largest of length, width and load height: for 120 x 80 with
        // top 139.4, it is 139.4 x 1.9 + 40 = 304.86.
        double mesafe = Math.Max(Math.Max(u, g), _yukseklik) * 1.9 + 40;
        // With those numbers, the camera lands near (303.9, -264.9, 283.1), looking at the centre
        // (60, 40, 69.7) from the side, front and above.
        var konum = new Point3D(merkez.X + mesafe * 0.8, merkez.Y - mesafe, merkez.Z + mesafe * 0.7);
        _camera.Position = konum;
        _camera.LookDirection = merkez - konum;
        // Z is up because box heights are drawn along Z.
        _camera.UpDirection = new Vector3D(0, 0, 1);
    }

    /// <summary>Görünümün PNG anlık görüntüsü (verilen piksel boyutunda).</summary>
    public byte[] AnlikGoruntuAl(int genislik, int yukseklik)
    {
        // A separate viewport, with cloned camera and model contents, is rendered at the requested
        // size so the on-screen viewport's size and camera stay untouched.
        var kopya = new Viewport3D { Camera = _camera.Clone(), Width = genislik, Height = yukseklik };
        foreach (var v in _viewport.Children.OfType<ModelVisual3D>())
            kopya.Children.Add(new ModelVisual3D { Content = v.Content?.Clone() });
        // Layout is run by hand to give the copy the requested size before it is rendered.
        kopya.Measure(new Size(genislik, yukseklik));
        kopya.Arrange(new Rect(0, 0, genislik, yukseklik));
        var hedef = new RenderTargetBitmap(genislik, yukseklik, 96, 96, PixelFormats.Pbgra32);
        var zemin = new DrawingVisual();
        // A Pbgra32 target starts transparent, so a white rectangle is rendered first and the
        // scene is drawn over it.
        using (var dc = zemin.RenderOpen()) dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, genislik, yukseklik));
        hedef.Render(zemin);
        hedef.Render(kopya);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(hedef));
        using var ms = new MemoryStream();
        png.Save(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Builds an axis-aligned box from its minimum corner (x, y, z) and its sizes along each axis.
    /// </summary>
    private static GeometryModel3D Kutu(double x, double y, double z, double dx, double dy, double dz, Color renk)
    {
        var m = new MeshGeometry3D();
        // Corners 0 to 3 form the bottom face at z and 4 to 7 the top face at z + dz, in the same
        // order around.
        Point3D[] k =
        {
            new(x, y, z), new(x + dx, y, z), new(x + dx, y + dy, z), new(x, y + dy, z),
            new(x, y, z + dz), new(x + dx, y, z + dz), new(x + dx, y + dy, z + dz), new(x, y + dy, z + dz)
        };
        foreach (var p in k) m.Positions.Add(p);
        // Thirty-six indices describe six faces, each split into two triangles of three corners.
        int[] yuzler = { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7 };
        foreach (var i in yuzler) m.TriangleIndices.Add(i);
        var malzeme = new DiffuseMaterial(new SolidColorBrush(renk));
        // Using the same material on the back keeps faces visible whichever way their triangles
        // wind.
        return new GeometryModel3D(m, malzeme) { BackMaterial = malzeme };
    }
}
