/*
 * Code-behind for a WPF user control that shows a dispatch list on a Mapsui map and lets two
 * panels be collapsed to thin strips. On Loaded it sets up the map once, hooks the view model's
 * RouteUpdated and PropertyChanged events, applies the current column and panel state, and draws
 * the route. Later changes redraw or re-layout only the affected part, and calls from other
 * threads are marshalled to the UI thread. DrawRoute rebuilds three named overlay layers on each
 * call and leaves the tile layer in place. Collapsing a panel stores its open size in a field so
 * reopening restores it.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Desktop.ViewModels.Sales;
using CYRIVIA.Infrastructure.Services;
using Mapsui;
using Mapsui.Layers;
using Mapsui.Projections;
using Mapsui.Styles;
using Mapsui.Tiling;
using Mapsui.UI.Wpf;
using NetTopologySuite.Geometries;

namespace CYRIVIA.Desktop.Views.Sales
{
    public partial class DispatchListDetailView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Guards InitializeMap so the tile layer and initial view are set only once, even if
        /// Loaded runs again when the control is re-attached to the visual tree.
        /// </summary>
        private bool _mapInitialized;
        private static readonly Color SeciliDurakRengi = new(124, 58, 237, 255);
        /// <summary>
        /// Same hue as the selected marker, with alpha 235 so the selected stop's number label is
        /// slightly translucent.
        /// </summary>
        private static readonly Color SeciliDurakEtiketZemini = new(124, 58, 237, 235);
        /// <summary>
        /// Size of a collapsed panel strip, used for both the stops column width and the items row
        /// height. It is also the threshold for deciding whether the current size is an open size
        /// worth remembering.
        /// </summary>
        private const double KapaliSeritKalinligi = 34;
        /// <summary>
        /// Minimum sizes apply only while a panel is open; collapsing resets them to 0 so the strip
        /// can shrink to 34.
        /// </summary>
        private const double DuraklarAcikMinGenislik = 300;
        private const double KalemlerAcikMinYukseklik = 150;
        /// <summary>
        /// Remembered open sizes, restored on reopen. They start at 380 pixels and 1.1 star and are
        /// overwritten by whatever size the user last dragged to.
        /// </summary>
        private GridLength _duraklarAcikGenislik = new GridLength(380);
        private GridLength _kalemlerAcikYukseklik = new GridLength(1.1, GridUnitType.Star);

        public DispatchListDetailView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Uses Invoke unconditionally because the event may be raised off the UI thread. It
        /// performs a full redraw with zoom-to-fit.
        /// </summary>
        private void OnRouteUpdated()
        {
            if (DataContext is DispatchListDetailViewModel vm)
            {
                Dispatcher.Invoke(() => DrawRoute(vm));
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is DispatchListDetailViewModel vm)
            {
                InitializeMap(vm);
                // Unsubscribing before subscribing leaves exactly one handler even when Loaded
                // fires more than once.
                vm.RouteUpdated -= OnRouteUpdated;
                vm.RouteUpdated += OnRouteUpdated;
                vm.PropertyChanged -= OnViewModelPropertyChanged;
                vm.PropertyChanged += OnViewModelPropertyChanged;
                // Changes made before load were not observed, so the current state is applied here
                // explicitly.
                KalemKolonlariniUygula(vm);
                DuraklarKolonunuUygula(vm);
                KalemlerSatiriniUygula(vm);
                DrawRoute(vm);
            }
        }

        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender is not DispatchListDetailViewModel vm)
            {
                return;
            }

            // A null PropertyName means all properties changed, so the lot columns and both panels
            // are refreshed as well.
            if (e.PropertyName is null or nameof(DispatchListDetailViewModel.ShowLotColumns))
            {
                if (Dispatcher.CheckAccess())
                {
                    KalemKolonlariniUygula(vm);
                }
                else
                {
                    Dispatcher.Invoke(() => KalemKolonlariniUygula(vm));
                }
            }

            if (e.PropertyName == nameof(DispatchListDetailViewModel.SelectedStop))
            {
                if (Dispatcher.CheckAccess())
                {
                    // zoomToFit is false so selecting a stop only restyles the markers and labels
                    // without moving the viewport.
                    DrawRoute(vm, zoomToFit: false);
                }
                else
                {
                    Dispatcher.Invoke(() => DrawRoute(vm, zoomToFit: false));
                }
            }

            if (e.PropertyName is null or nameof(DispatchListDetailViewModel.IsDuraklarPaneliAcik))
            {
                UiIsindeCalistir(() => DuraklarKolonunuUygula(vm));
            }

            if (e.PropertyName is null or nameof(DispatchListDetailViewModel.IsKalemlerPaneliAcik))
            {
                UiIsindeCalistir(() => KalemlerSatiriniUygula(vm));
            }
        }

        /// <summary>
        /// Runs the action directly on the UI thread, otherwise synchronously through Invoke. This
        /// is the same check written inline in the first two branches above.
        /// </summary>
        private void UiIsindeCalistir(Action eylem)
        {
            if (Dispatcher.CheckAccess())
            {
                eylem();
            }
            else
            {
                Dispatcher.Invoke(eylem);
            }
        }

        private void KalemKolonlariniUygula(DispatchListDetailViewModel vm)
        {
            // The Lot and Skt columns always share one visibility.
            var gorunurluk = vm.ShowLotColumns ? Visibility.Visible : Visibility.Collapsed;
            KalemKolonLot.Visibility = gorunurluk;
            KalemKolonSkt.Visibility = gorunurluk;
        }

        private void DuraklarKolonunuUygula(DispatchListDetailViewModel vm)
        {
            if (vm.IsDuraklarPaneliAcik)
            {
                DuraklarKolonu.MinWidth = DuraklarAcikMinGenislik;
                DuraklarKolonu.Width = _duraklarAcikGenislik;
                DuraklarSplitter.IsEnabled = true;
            }
            else
            {
                // Kapalıyken kullanıcının daha önce sürüklediği genişliği hatırla; geri açınca korunsun.
                if (DuraklarKolonu.Width.IsStar || DuraklarKolonu.Width.Value > KapaliSeritKalinligi)
                {
                    // Example: the user drags the column to 450 and then collapses it, so 450 is
                    // stored. Collapsing again while it is already 34 wide is not above the
                    // threshold, so 450 is kept. Star widths are always stored.
                    _duraklarAcikGenislik = DuraklarKolonu.Width;
                }

                DuraklarKolonu.MinWidth = 0;
                DuraklarKolonu.Width = new GridLength(KapaliSeritKalinligi);
                DuraklarSplitter.IsEnabled = false;
            }
        }

        private void KalemlerSatiriniUygula(DispatchListDetailViewModel vm)
        {
            if (vm.IsKalemlerPaneliAcik)
            {
                KalemlerSatiri.MinHeight = KalemlerAcikMinYukseklik;
                KalemlerSatiri.Height = _kalemlerAcikYukseklik;
                KalemSplitter.IsEnabled = true;
            }
            else
            {
                // Same remember-then-collapse rule as the stops column, applied to the row height.
                if (KalemlerSatiri.Height.IsStar || KalemlerSatiri.Height.Value > KapaliSeritKalinligi)
                {
                    _kalemlerAcikYukseklik = KalemlerSatiri.Height;
                }

                KalemlerSatiri.MinHeight = 0;
                KalemlerSatiri.Height = new GridLength(KapaliSeritKalinligi);
                KalemSplitter.IsEnabled = false;
            }
        }

        private static (double Lat, double Lon) DepoKonumu(DispatchListDetailViewModel vm)
        {
            // Falls back to the service's factory coordinates when either depot coordinate is
            // exactly zero. For example, latitude 41 with longitude 0 still uses the factory
            // position.
            return vm.DepotLatitude != 0m && vm.DepotLongitude != 0m
                ? ((double)vm.DepotLatitude, (double)vm.DepotLongitude)
                : ((double)RouteOptimizationService.FactoryLatitude, (double)RouteOptimizationService.FactoryLongitude);
        }

        private void InitializeMap(DispatchListDetailViewModel vm)
        {
            if (_mapInitialized)
            {
                return;
            }

            Map map = DetailMapControl.Map;

            // Added first, so it stays below the overlay layers. DrawRoute removes layers only by
            // name, so this layer survives redraws.
            map.Layers.Add(OpenStreetMap.CreateTileLayer());

            var (depoLat, depoLon) = DepoKonumu(vm);
            double radius = depoLat;
            // FromLonLat takes longitude first and returns projected x/y. The variable named
            // radius simply holds the depot latitude.
            var (x, y) = SphericalMercator.FromLonLat(depoLon, radius);
            map.Navigator.CenterOnAndZoomTo(new Mapsui.MPoint(x, y), 5000);

            _mapInitialized = true;
        }

        private void DrawRoute(DispatchListDetailViewModel vm, bool zoomToFit = true)
        {
            Map map = DetailMapControl.Map;

            // Clear existing route layers (but keep base tile layer)
            var toRemove = map.Layers
                .Where(l => l.Name == "Route" || l.Name == "Markers" || l.Name == "Labels")
                .ToList();
            // Removing by name keeps repeated redraws from stacking duplicate layers.
            foreach (var layer in toRemove)
            {
                map.Layers.Remove(layer);
            }

            // With no route points the old overlays are already gone, so the map shows only tiles
            // at its current view.
            if (vm.RoutePoints == null || vm.RoutePoints.Count == 0)
            {
                return;
            }

            var (depoLat, depoLon) = DepoKonumu(vm);
            double latRef = depoLat;
            // Projected once and reused for the line start, the depot marker and the depot label.
            var depotPt = SphericalMercator.FromLonLat(depoLon, latRef);

            // Route line layer
            var routeLayer = new MemoryLayer
            {
                Name = "Route",
                Style = null
            };

            var lineCoords = new List<Coordinate>();
            // A polyline with at least two points is drawn as the road route in a solid line.
            // Otherwise dashed straight segments run from the depot through the stops in
            // RouteOrder, without returning to the depot.
            bool uzakYolIleGercekRota = vm.LastRoutePolyline != null && vm.LastRoutePolyline.Count > 1;
            if (uzakYolIleGercekRota)
            {
                foreach (var p in vm.LastRoutePolyline!)
                {
                    var proj = SphericalMercator.FromLonLat(p.Lng, p.Lat);
                    lineCoords.Add(new Coordinate(proj.x, proj.y));
                }
            }
            else
            {
                lineCoords.Add(new Coordinate(depotPt.x, depotPt.y));
                // Only stops with HasCoordinates are used, and their nullable coordinates are read
                // with Value.
                foreach (var stop in vm.RoutePoints.Where(r => r.HasCoordinates).OrderBy(r => r.RouteOrder))
                {
                    var pt = SphericalMercator.FromLonLat((double)stop.Longitude!.Value, (double)stop.Latitude!.Value);
                    lineCoords.Add(new Coordinate(pt.x, pt.y));
                }
            }

            // Only the depot point yields a single coordinate, which is not enough for a
            // LineString. In that case the route layer is added with no features.
            if (lineCoords.Count > 1)
            {
                var lineString = new LineString(lineCoords.ToArray());
                var lineFeature = new Mapsui.Nts.GeometryFeature(lineString)
                {
                    Styles =
                    {
                        new VectorStyle
                        {
                            Line = new Pen(new Color(198, 40, 40, 220), 4)
                            {
                                PenStyle = uzakYolIleGercekRota ? PenStyle.Solid : PenStyle.Dash
                            }
                        }
                    }
                };
                routeLayer.Features = new[] { lineFeature };
            }

            map.Layers.Add(routeLayer);

            // Markers layer: depot + stops
            var markerLayer = new MemoryLayer
            {
                Name = "Markers",
                Style = null
            };

            var markerFeatures = new List<IFeature>();

            // depot marker
            var depotFeature = new PointFeature(depotPt.x, depotPt.y);
            // The depot gets a red ellipse with a white outline, distinct from the blue stop
            // markers.
            depotFeature.Styles.Add(new SymbolStyle
            {
                Fill = new Brush(new Color(198, 40, 40, 255)),
                Outline = new Pen(Color.White, 3),
                SymbolScale = 0.9,
                SymbolType = SymbolType.Ellipse
            });
            markerFeatures.Add(depotFeature);

            var secili = vm.SelectedStop;
            foreach (var stop in vm.RoutePoints.Where(r => r.HasCoordinates).OrderBy(r => r.RouteOrder))
            {
                var (lng, lat) = ((double)stop.Longitude!.Value, (double)stop.Latitude!.Value);
                var pt = SphericalMercator.FromLonLat(lng, lat);
                var f = new PointFeature(pt.x, pt.y);
                // Selection is matched by object identity, so SelectedStop must be the same
                // instance held in RoutePoints; an equal copy is not highlighted.
                bool seciliMi = ReferenceEquals(stop, secili);
                // The selected stop is purple, with a 4-pixel outline and scale 1.15; the others
                // are blue, 3 pixels and scale 0.8.
                f.Styles.Add(new SymbolStyle
                {
                    Fill = new Brush(seciliMi ? SeciliDurakRengi : new Color(21, 101, 192, 255)),
                    Outline = new Pen(Color.White, seciliMi ? 4 : 3),
                    SymbolScale = seciliMi ? 1.15 : 0.8,
                    SymbolType = SymbolType.Ellipse
                });
                markerFeatures.Add(f);
            }

            markerLayer.Features = markerFeatures;
            map.Layers.Add(markerLayer);

            // Labels layer (numbers + company name)
            // Label the depot with its name.
            var labelLayer = new MemoryLayer
            {
                Name = "Labels",
                Style = null
            };
            var labelFeatures = new List<IFeature>();

            // A null or blank depot name is labelled "DEPO".
            var depoEtiketi = string.IsNullOrWhiteSpace(vm.DepotName) ? "DEPO" : vm.DepotName!;
            var depoLabelFeature = new PointFeature(depotPt.x, depotPt.y);
            // The vertical offsets of -28 here, 1 for stop numbers and 24 for company names keep
            // the labels from overlapping their markers and each other.
            depoLabelFeature.Styles.Add(new LabelStyle
            {
                Text = depoEtiketi,
                ForeColor = Color.White,
                BackColor = new Brush(new Color(198, 40, 40, 230)),
                Font = new Font { Size = 12, Bold = true },
                Offset = new Offset(0, -28)
            });
            labelFeatures.Add(depoLabelFeature);

            // Iterates the same filtered, ordered stops as the marker pass, so each stop gets a
            // number label and a name label at its marker position.
            foreach (var stop in vm.RoutePoints.Where(r => r.HasCoordinates).OrderBy(r => r.RouteOrder))
            {
                var (lng, lat) = ((double)stop.Longitude!.Value, (double)stop.Latitude!.Value);
                var pt = SphericalMercator.FromLonLat(lng, lat);
                bool seciliMi = ReferenceEquals(stop, secili);
                var labelBg = seciliMi
                    ? SeciliDurakEtiketZemini
                    : new Color(21, 101, 192, 230);

                // Number label
                var numFeature = new PointFeature(pt.x, pt.y);
                numFeature.Styles.Add(new LabelStyle
                {
                    Text = $"{stop.RouteOrder}",
                    ForeColor = Color.White,
                    BackColor = new Brush(labelBg),
                    Font = new Font { Size = seciliMi ? 18 : 16, Bold = true },
                    Offset = new Offset(0, 1)
                });
                labelFeatures.Add(numFeature);

                // Company/label
                var compLabel = !stop.HasBranch ? stop.CustomerName : $"{stop.CustomerName} › {stop.BranchName}";
                // Long names are cut to 26 characters plus an ellipsis. For example, a
                // 30-character label becomes its first 26 characters followed by "…", 27
                // characters in all.
                var displayComp = compLabel.Length > 26 ? compLabel.Substring(0, 26) + "…" : compLabel;
                var compFeature = new PointFeature(pt.x, pt.y);
                compFeature.Styles.Add(new LabelStyle
                {
                    Text = displayComp,
                    ForeColor = seciliMi ? SeciliDurakRengi : new Color(21, 101, 192, 255),
                    BackColor = new Brush(new Color(255, 255, 255, 220)),
                    Font = new Font { Size = 11, Bold = true },
                    Offset = new Offset(0, 24)
                });
                labelFeatures.Add(compFeature);
            }

            labelLayer.Features = labelFeatures;
            map.Layers.Add(labelLayer);

            // Fit map to route coordinates so all stops and the whole line are visible
            if (zoomToFit && lineCoords.Count > 1)
            {
                // Pads the extent of the line coordinates by 5000 projected units on each side.
                // The box is built from the line, not from the markers.
                var minX = lineCoords.Min(c => c.X) - 5000;
                var minY = lineCoords.Min(c => c.Y) - 5000;
                var maxX = lineCoords.Max(c => c.X) + 5000;
                var maxY = lineCoords.Max(c => c.Y) + 5000;
                var boundingBox = new Mapsui.MRect(minX, minY, maxX, maxY);
                // MBoxFit.Fit keeps the whole padded box inside the view.
                DetailMapControl.Map.Navigator.ZoomToBox(boundingBox, Mapsui.MBoxFit.Fit);
            }
        }
    }
}
