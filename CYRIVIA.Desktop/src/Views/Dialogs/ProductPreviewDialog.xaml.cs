/*
 * Shows a read-only product card that is filled once, at construction, from a Product. The
 * constructor stores the product and an optional navigation callback, then LoadProductData copies
 * fields into text blocks. It reveals the barcode section only when a GTIN exists, loads a cached
 * image, and shows the detail button only when a callback was given. Clicking the image opens a
 * zoom window on the same cached file. Clicking the overlay closes the dialog, while the card
 * marks its own mouse-down handled.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using CYRIVIA.Desktop.Converters;
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Desktop.Views.Dialogs
{
    public partial class ProductPreviewDialog : Window
    {
        private readonly Product _product;
        /// <summary>
        /// This callback receives the product Id. When it is null, the detail button is collapsed.
        /// </summary>
        private readonly Action<int>? _navigateToDetail;
        private bool _isClosing;

        public ProductPreviewDialog(Product product, Action<int>? navigateToDetail = null)
        {
            InitializeComponent();
            _product = product;
            _navigateToDetail = navigateToDetail;
            // This must run after InitializeComponent because it writes to the named controls.
            LoadProductData();
        }

        private void LoadProductData()
        {
            TxtProductName.Text = _product.ProductName;
            TxtProductCode.Text = _product.ProductCode;
            TxtProductType.Text = _product.ProductType;

            // A missing category or brand shows "-", and a missing base unit falls back to "AD".
            TxtCategory.Text = _product.Category?.CategoryName ?? "-";
            TxtBrand.Text = _product.Brand?.BrandName ?? "-";
            TxtBrandVal.Text = _product.Brand?.BrandName ?? "-";
            TxtUnit.Text = _product.BaseUnit?.UnitCode ?? "AD";

            // A null price makes the null-conditional yield null, which concatenates as empty, so
            // the text becomes just " ₺". Otherwise N2 formats with two decimals and culture group
            // separators.
            TxtPrice.Text = _product.ListPrice?.ToString("N2") + " ₺";
            TxtCost.Text = _product.StandardCost?.ToString("N2") + " ₺";
            TxtPack.Text = _product.PackQuantity?.ToString() ?? "-";
            TxtShelfLife.Text = _product.ShelfLifeDays.HasValue ? $"{_product.ShelfLifeDays} gün" : "-";

            // CaseGTIN is only checked inside this block, so a case barcode without a GTIN stays
            // hidden.
            if (!string.IsNullOrEmpty(_product.GTIN))
            {
                BarcodeSection.Visibility = Visibility.Visible;
                TxtBarcode.Text = _product.GTIN;
                if (!string.IsNullOrEmpty(_product.CaseGTIN))
                {
                    TxtCaseBarcode.Visibility = Visibility.Visible;
                    TxtCaseBarcode.Text = $"Koli: {_product.CaseGTIN}";
                }
            }

            LoadImage();
            BtnDetail.Visibility = _navigateToDetail != null ? Visibility.Visible : Visibility.Collapsed;
        }

        private void LoadImage()
        {
            // The image is read only from a local cache path. With no cache service or no cached
            // copy, the fallback icon remains.
            if (string.IsNullOrEmpty(_product.ImageUrl)) return;

            var localPath = ImageUrlToSourceConverter.CacheService?.GetLocalPath(_product.ImageUrl);
            if (localPath == null) return;

            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(localPath, UriKind.Absolute);
                // OnLoad reads the whole file during EndInit so the file is not held open.
                // Decoding at 400 pixels wide limits memory, and Freeze makes the bitmap
                // immutable.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.DecodePixelWidth = 400;
                bitmap.EndInit();
                bitmap.Freeze();

                ProductImage.Source = bitmap;
                ProductImage.Visibility = Visibility.Visible;
                FallbackIcon.Visibility = Visibility.Collapsed;
            }
            catch { }
        }

        private void Image_Click(object sender, MouseButtonEventArgs e)
        {
            // A null Source means LoadImage skipped or failed, so there is nothing to zoom.
            if (string.IsNullOrEmpty(_product.ImageUrl) || ProductImage.Source == null) return;

            var localPath = ImageUrlToSourceConverter.CacheService?.GetLocalPath(_product.ImageUrl);
            if (localPath == null) return;

            var zoomWindow = new ImageZoomWindow(localPath)
            {
                Owner = this
            };
            zoomWindow.ShowDialog();
            // Marking the event handled stops ancestor handlers for the same routed mouse event
            // from running.
            e.Handled = true;
        }

        private void Overlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        private void Card_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void DetailButton_Click(object sender, RoutedEventArgs e)
        {
            // The callback runs before Close, with the product's Id.
            _navigateToDetail?.Invoke(_product.Id);
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
