/*
 * Shows one image from a web or absolute file address in a window that closes on Escape or a mouse
 * click. The bitmap is built in the constructor. If any step throws, including for a null or
 * relative address, the window closes itself once it has loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using MahApps.Metro.Controls;

namespace CYRIVIA.Desktop.Views.Dialogs
{
    public partial class ImageZoomWindow : MetroWindow
    {
        public ImageZoomWindow(string imageUrl)
        {
            InitializeComponent();
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                
                if (imageUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    bitmap.UriSource = new Uri(imageUrl);
                }
                else
                {
                    bitmap.UriSource = new Uri(imageUrl, UriKind.Absolute);
                }

                // OnLoad reads the whole image into memory when EndInit runs, so the file or
                // stream is not held open afterwards.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();

                ZoomImage.Source = bitmap;
            }
            catch
            {
                Loaded += (s, e) => this.Close();
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
        }

        private void Window_Click(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }
    }
}
