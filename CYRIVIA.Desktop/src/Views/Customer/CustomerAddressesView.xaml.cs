/*
 * Shows a customer's addresses as coloured pins and labels on an OpenStreetMap map, together with
 * red pins for the view model's Google search results. Data flows from the view model's Items and
 * GoogleResults into RefreshMapPins, which rebuilds two named layers and then moves the viewport.
 * On load, the map must be initialised before the first refresh, because RefreshMapPins does
 * nothing until _mapInitialized is set. Map taps either send coordinates to the view model while
 * editing or select the nearest pinned address. Keyboard and overlay handlers close the edit
 * modal, asking about unsaved changes first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Mapsui;
using Mapsui.Layers;
using Mapsui.Projections;
using Mapsui.Styles;
using Mapsui.UI.Wpf;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Desktop.ViewModels.Customer;

namespace CYRIVIA.Desktop.Views.Customer
{
    public partial class CustomerAddressesView : UserControl
    {
        /// <summary>
        /// Guards InitializeMap so the tile layer and the Info handler are added only once;
        /// RefreshMapPins also checks it and exits early until it is set.
        /// </summary>
        private bool _mapInitialized = false;
        /// <summary>
        /// Static initialisers run in textual order, so this path must stay declared above the Pin
        /// fields whose EnsurePin calls use it.
        /// </summary>
        private static readonly string PinDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "CYRIVIA_Pins");

        // Create teardrop-shaped PNG pin files that auto-anchor at bottom-center (like Google Maps)
        // White border makes markers visible on any tile color (green fields, dark roads, etc.)
        private static string EnsurePin(string name, byte r, byte g, byte b)
        {
            // CreateDirectory does nothing if the folder already exists, so this is cheap on every
            // call.
            System.IO.Directory.CreateDirectory(PinDir);
            var path = System.IO.Path.Combine(PinDir, $"pin_{name}.png");
            // An existing file is reused as is, so new r, g, b values for a name take effect only
            // after the old pin_{name}.png is removed from the temp folder.
            if (!System.IO.File.Exists(path))
                RenderTeardropPin(path, r, g, b);
            // Returns a file URI string, which is the form the ImageStyle.Image values in
            // RefreshMapPins are given.
            return new Uri(path).AbsoluteUri;
        }

        /// <summary>
        /// Draws the teardrop into a DrawingVisual, rasterises it to a bitmap and writes it as PNG
        /// to path, overwriting any file there.
        /// </summary>
        private static void RenderTeardropPin(string path, byte r, byte g, byte b)
        {
            var visual = new System.Windows.Media.DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
                var borderPen = new System.Windows.Media.Pen(System.Windows.Media.Brushes.White, 3);
                // Freezing makes the brush read-only for the rest of this drawing.
                brush.Freeze();

                // Teardrop geometry: circle at top (center ~32,28), tip at bottom (32,56)
                var geometry = System.Windows.Media.Geometry.Parse(
                    "M32 0C14.4 0 0 14.4 0 32c0 24 32 56 32 56s32-32 32-56C64 14.4 49.6 0 32 0z");
                // White border first, then colored fill
                dc.DrawGeometry(brush, borderPen, geometry);
                // Inner white dot
                var whiteBrush = System.Windows.Media.Brushes.White;
                dc.DrawEllipse(whiteBrush, null, new System.Windows.Point(32, 28), 10, 10);
            }

            // 64 by 88 pixels at 96 DPI, so one geometry unit is one pixel; Pbgra32 keeps the area
            // outside the teardrop transparent in the PNG.
            var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(64, 88, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bmp.Render(visual);

            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            // The using declaration disposes the stream at the end of the method, after Save has
            // written the encoded frame.
            using var stream = System.IO.File.Create(path);
            encoder.Save(stream);
        }

        /// <summary>
        /// All four PNGs are produced during type initialisation, before any instance of the view
        /// exists.
        /// </summary>
        private static readonly string PinBlue = EnsurePin("blue", 21, 101, 192);
        private static readonly string PinOrange = EnsurePin("orange", 255, 152, 0);
        private static readonly string PinGreen = EnsurePin("green", 76, 175, 80);
        private static readonly string PinRed = EnsurePin("red", 229, 57, 53);

        public CustomerAddressesView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Loads data only once per view model, then hooks events and draws the map; handlers use
        /// Dispatcher.Invoke because the view model events may be raised off the UI thread.
        /// </summary>
        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is CustomerAddressesViewModel viewModel)
            {
                if (!viewModel.IsDataInitialized)
                {
                    await viewModel.LoadDataCommand.ExecuteAsync(null);
                }
                
                // Hook up refresh events
                viewModel.MapNeedsRefresh += () => Dispatcher.Invoke(RefreshMapPins);
                // Collapses the map column to zero width when IsMapVisible turns false and
                // restores a star width when it turns true.
                viewModel.PropertyChanged += (s, args) =>
                {
                    if (args.PropertyName == nameof(CustomerAddressesViewModel.IsMapVisible))
                    {
                        Dispatcher.Invoke(() => MapColumn.Width = viewModel.IsMapVisible ? new GridLength(1, GridUnitType.Star) : new GridLength(0));
                    }
                };

                // Initialize map
                InitializeMap();
                // Must follow InitializeMap, otherwise the first refresh returns early and no pins
                // appear until the next MapNeedsRefresh.
                RefreshMapPins();
                // The returned task is not awaited, so the Loaded handler finishes while geocoding
                // continues.
                AutoGeocodeVisibleAddressesAsync(viewModel);
            }
        }

        private void InitializeMap()
        {
            // Returns at once on repeat calls, so the tile layer and the Info subscription are
            // never doubled.
            if (_mapInitialized) return;

            var map = AddressMapControl.Map;
            map.Layers.Add(Mapsui.Tiling.OpenStreetMap.CreateTileLayer(), 0);

            // Center on Ankara, Turkey by default
            var (x, y) = SphericalMercator.FromLonLat(32.85, 39.92);
            // Both coordinates are first converted to Web Mercator, the map's coordinate system,
            // before centring.
            map.Navigator.CenterOnAndZoomTo(new Mapsui.MPoint(x, y), 50000);

            // Wire up the Info event ONCE here — not in RefreshMapPins (which runs on every tap)
            AddressMapControl.Map.Info += Map_Info;

            _mapInitialized = true;
        }

        /// <summary>
        /// Handles every map tap: in edit mode it forwards the coordinates; otherwise it picks the
        /// nearest pinned address within a fixed squared-degree radius.
        /// </summary>
        private void Map_Info(object? sender, Mapsui.MapInfoEventArgs e)
        {
            if (DataContext is not CustomerAddressesViewModel vm) return;
            if (e.WorldPosition is null) return;
                
            // Convert tap position from Web Mercator to WGS84
            var webMercator = e.WorldPosition;
            // ToLonLat returns longitude first, so the pair is unpacked as (lon, lat) and then
            // passed to OnMapClicked in latitude, longitude order.
            var (lon, lat) = SphericalMercator.ToLonLat(webMercator.X, webMercator.Y);
            
            // Edit mode: tap sets coordinates on the server address being edited
            if (vm.IsEditing)
            {
                // Edit mode returns here, so a tap while editing never changes SelectedItem.
                vm.OnMapClicked((decimal)lat, (decimal)lon);
                return;
            }
            
            // Normal mode: proximity-based selection on pin markers
            if (vm.Items is null) return;
            // Linear scan over all items; the best candidate is kept even if far away and only
            // accepted by the threshold check after the loop.
            CustomerAddressItem? nearest = null;
            double nearestDist = double.MaxValue;
                
            foreach (var item in vm.Items)
            {
                var addr = item.Address;
                // Same skip rule as RefreshMapPins: addresses with no coordinates or exactly (0,
                // 0) have no pin and cannot be tapped.
                if (addr.Latitude is null || addr.Longitude is null || 
                    (addr.Latitude == 0 && addr.Longitude == 0)) continue;
                    
                var dLat = (double)addr.Latitude.Value - lat;
                var dLon = (double)addr.Longitude.Value - lon;
                // Squares are compared without a square root, which keeps the order of the
                // distances unchanged.
                var dist = dLat * dLat + dLon * dLon; // squared distance comparison
                    
                // ~0.03 degree threshold (approx 3km at Turkey's latitude)
                if (dist < nearestDist)
                {
                    nearestDist = dist;
                    nearest = item;
                }
            }
                
            // The limit applies to the squared value: for example, dLat 0.02 and dLon 0.02 give
            // 0.0008, which selects, while 0.03 and 0.03 give 0.0018, which does not.
            if (nearest is not null && nearestDist < 0.001) // ~3km
            {
                vm.SelectedItem = nearest;
            }
        }

        /// <summary>
        /// Rebuilds both pin layers from scratch on every call and then centres or fits the
        /// viewport.
        /// </summary>
        private void RefreshMapPins()
        {
            if (!_mapInitialized) return;
            if (DataContext is not CustomerAddressesViewModel vm) return;

            // The matching layers are copied with ToList before removal, because removing from the
            // collection while enumerating it would fail.
            var map = AddressMapControl.Map;

            // Remove old layers
            foreach (var layer in map.Layers.Where(l => l.Name == "AddressPins" || l.Name == "AddressLabels").ToList())
                map.Layers.Remove(layer);

            // Null Items is treated as an empty list by the loop below.
            var items = vm.Items;
            // Old layers are already gone at this point, so an empty list clears the address
            // pins. Search results are still drawn below.

            var pinLayer = new MemoryLayer { Name = "AddressPins", Style = null };
            var labelLayer = new MemoryLayer { Name = "AddressLabels", Style = null };
            var pinFeatures = new List<IFeature>();
            var labelFeatures = new List<IFeature>();
            MPoint? selectedPoint = null;
            var allPoints = new List<MPoint>();

            foreach (var item in items ?? Enumerable.Empty<CustomerAddressItem>())
            {
                var addr = item.Address;
                if (addr.Latitude is null || addr.Longitude is null || 
                    (addr.Latitude == 0 && addr.Longitude == 0)) continue;

                // Convert WGS84 (lat/lon) to Web Mercator (x/y)
                var (x, y) = SphericalMercator.FromLonLat((double)addr.Longitude.Value, (double)addr.Latitude.Value);

                // Reference comparison: only the exact item instance held in SelectedItem is drawn
                // green and larger.
                var isSelected = vm.SelectedItem == item;
                var isBranch = !string.IsNullOrEmpty(item.BranchName);

                // Track all points for bounding box zoom
                allPoints.Add(new MPoint(x, y));

                // Image-based pin: bottom tip anchors at coordinate (like Google Maps)
                var pinImg = isSelected ? PinGreen : isBranch ? PinOrange : PinBlue;
                // The label colours use the same RGB values as the pin PNGs, so a label always
                // matches its pin.
                var labelColor = isSelected
                    ? new Mapsui.Styles.Color(76, 175, 80, 255)
                    : isBranch
                        ? new Mapsui.Styles.Color(255, 152, 0, 255)
                        : new Mapsui.Styles.Color(21, 101, 192, 255);

                // Pin marker feature (teardrop PNG image, bottom-center auto-anchor)
                var pinFeature = new PointFeature(x, y);
                // The Offset is applied together with SymbolScale, which makes the selected pin
                // 0.6 and the others 0.4 of the PNG size.
                pinFeature.Styles.Add(new Mapsui.Styles.ImageStyle
                {
                    Image = pinImg,
                    SymbolScale = isSelected ? 0.6 : 0.4,
                    Offset = new Mapsui.Styles.Offset(0, 16)
                });
                pinFeatures.Add(pinFeature);

                // If several items match, the last one wins; in practice SelectedItem matches at
                // most one.
                if (isSelected)
                    selectedPoint = new MPoint(x, y);

                // Label: customer name or branch name above pin
                var displayName = isBranch ? item.BranchName : item.CustomerName;
                // For example, a 24-character name keeps its first 20 characters plus an ellipsis,
                // for 21 in total.
                if (displayName.Length > 20) displayName = displayName[..20] + "…";
                
                var label = new PointFeature(x, y);
                // A negative vertical offset places the label above the pin, further up for the
                // larger selected pin, and with a more opaque background.
                label.Styles.Add(new LabelStyle
                {
                    Text = displayName,
                    ForeColor = labelColor,
                    BackColor = new Mapsui.Styles.Brush(new Mapsui.Styles.Color(255, 255, 255, (byte)(isSelected ? 240 : 180))),
                    Font = new Mapsui.Styles.Font() { Size = isSelected ? 11 : 9, Bold = isSelected },
                    Offset = new Mapsui.Styles.Offset(0, isSelected ? -24 : -18),
                    Halo = new Pen(Mapsui.Styles.Color.White, 1)
                });
                labelFeatures.Add(label);
            }

            // Google Maps geocode results — dark red pins with address labels
            if (vm.GoogleResults != null)
            {
                // Numbering starts at 1 so the labels read #1, #2 and so on, in GoogleResults
                // order.
                int idx = 1;
                foreach (var gr in vm.GoogleResults)
                {
                    var (gx, gy) = SphericalMercator.FromLonLat((double)gr.Longitude, (double)gr.Latitude);
                    allPoints.Add(new MPoint(gx, gy));

                    // Red pin marker (not selected)
                    var gPin = new PointFeature(gx, gy);
                    gPin.Styles.Add(new Mapsui.Styles.ImageStyle
                    {
                        Image = PinRed,
                        SymbolScale = 0.45,
                        Offset = new Mapsui.Styles.Offset(0, 16)
                    });
                    pinFeatures.Add(gPin);

                    // Red label with address text
                    var gLabel = new PointFeature(gx, gy);
                    // Truncates at 30 characters and appends three dots, unlike the single
                    // ellipsis character used for address labels.
                    var shortAddr = gr.FormattedAddress.Length > 30 ? gr.FormattedAddress[..30] + "..." : gr.FormattedAddress;
                    gLabel.Styles.Add(new LabelStyle
                    {
                        Text = $"#{idx} {shortAddr}",
                        ForeColor = new Mapsui.Styles.Color(229, 57, 53, 255),
                        BackColor = new Mapsui.Styles.Brush(new Mapsui.Styles.Color(255, 255, 255, 230)),
                        Font = new Mapsui.Styles.Font() { Size = 9, Bold = true },
                        Offset = new Mapsui.Styles.Offset(0, -20),
                        Halo = new Pen(Mapsui.Styles.Color.White, 1)
                    });
                    labelFeatures.Add(gLabel);

                    // The first search result is centred only when no address is selected, so a
                    // selected address keeps precedence.
                    if (idx == 1 && selectedPoint == null)
                        selectedPoint = new MPoint(gx, gy);

                    idx++;
                }
            }

            pinLayer.Features = pinFeatures;
            labelLayer.Features = labelFeatures;
            // The label layer is added after the pin layer.
            map.Layers.Add(pinLayer, 0);
            map.Layers.Add(labelLayer, 0);

            // Center on selected point or fit bounds
            if (selectedPoint != null)
            {
                // Centering keeps the current zoom level; only the fit-bounds and single-point
                // branches change the zoom.
                map.Navigator.CenterOn(selectedPoint);
            }
            else if (allPoints.Count > 1)
            {
                // Pads the box by 5000 map units on each side: points at x 100000 and 120000 give
                // a box from 95000 to 125000.
                var minX = allPoints.Min(p => p.X) - 5000;
                var minY = allPoints.Min(p => p.Y) - 5000;
                var maxX = allPoints.Max(p => p.X) + 5000;
                var maxY = allPoints.Max(p => p.Y) + 5000;
                map.Navigator.ZoomToBox(new Mapsui.MRect(minX, minY, maxX, maxY));
            }
            else if (allPoints.Count == 1)
            {
                // With no points at all, none of the branches runs and the viewport is left where
                // it was.
                map.Navigator.CenterOnAndZoomTo(allPoints[0], 3000);
            }
        }

        /// <summary>
        /// A thin wrapper so the Loaded handler can start the geocode command without awaiting it.
        /// </summary>
        private async System.Threading.Tasks.Task AutoGeocodeVisibleAddressesAsync(CustomerAddressesViewModel vm)
        {
            await vm.AutoGeocodeAllCommand.ExecuteAsync(null);
        }

        private void CopyCell_Click(object sender, MouseButtonEventArgs e)
        {
            // Empty cells copy nothing and leave the event unhandled, so double-clicking them
            // still reaches the row.
            if (sender is TextBlock tb && !string.IsNullOrEmpty(tb.Text))
            {
                Clipboard.SetText(tb.Text);
                e.Handled = true; // Prevent row-level double-click from toggling editing
            }
        }

        private void GoogleSearch_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (DataContext is CustomerAddressesViewModel vm)
                {
                    // The task is not awaited, so the key handler returns immediately while the
                    // search runs.
                    vm.GoogleSearchCommand.ExecuteAsync(null);
                    e.Handled = true;
                }
            }
        }

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // PreviewKeyDown tunnels from the root, so Escape is seen here before the focused
            // child control can handle it.
            if (e.Key == Key.Escape)
            {
                // Don't treat Enter as "close modal" — ValidatingTextBox commits via LostFocus
                if (DataContext is CustomerAddressesViewModel vm && vm.IsEditing)
                {
                    // Escape while not editing is left unhandled for other controls.
                    TryCloseModal(vm);
                    e.Handled = true;
                }
            }
        }

        private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Source equals sender only when the overlay itself is clicked; clicks on the card are
            // also stopped by ModalCard_MouseLeftButtonDown.
            if (e.Source == sender) // Only if clicking directly on overlay
            {
                if (DataContext is CustomerAddressesViewModel vm)
                {
                    TryCloseModal(vm);
                }
            }
        }

        private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true; // Prevent click from reaching overlay
        }

        /// <summary>
        /// Async void handler: the caller returns at the first await, and any exception from
        /// SaveCommand is raised on the dispatcher.
        /// </summary>
        private async void TryCloseModal(CustomerAddressesViewModel viewModel)
        {
            if (viewModel.HasUnsavedChanges())
            {
                var dialog = new Dialogs.UnsavedChangesDialog(viewModel.GetChangeDetails())
                {
                    Owner = Window.GetWindow(this)
                };
                // ShowDialog blocks until the dialog closes, so SaveResult is already set when the
                // switch reads it.
                dialog.ShowDialog();

                switch (dialog.SaveResult)
                {
                    case SaveAction.Save:
                        await viewModel.SaveCommand.ExecuteAsync(null);
                        break;
                    case SaveAction.Discard:
                        viewModel.CancelEditCommand.Execute(null);
                        break;
                    case SaveAction.Cancel:
                        // Leaves IsEditing unchanged, so the modal and the user's edits stay as
                        // they were.
                        break; // Keep modal open
                }
            }
            else
            {
                // Without unsaved changes, closing is just a cancel, with no prompt.
                viewModel.CancelEditCommand.Execute(null);
            }
        }
    }
}
