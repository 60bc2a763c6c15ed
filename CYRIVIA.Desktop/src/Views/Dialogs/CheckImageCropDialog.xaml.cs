/*
 * Lets the user add either a cropped image or its original, and reports the choice through Result.
 * The constructor stores both paths and previews the cropped one first. The radio handler swaps
 * the preview. Each button sets Result before DialogResult, so callers can read it once ShowDialog
 * returns. Closing the window any other way leaves Result as Cancel.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using MahApps.Metro.Controls;

namespace CYRIVIA.Desktop.Views.Dialogs;

public partial class CheckImageCropDialog : MetroWindow
{
    private readonly string _originalPath;
    private readonly string _croppedPath;

    public enum CropChoice { Cancel, UseCropped, UseOriginal }
    public CropChoice Result { get; private set; } = CropChoice.Cancel;

    public CheckImageCropDialog(string originalPath, string croppedPath)
    {
        InitializeComponent();
        _originalPath = originalPath;
        _croppedPath = croppedPath;
        ShowPreview(_croppedPath);
    }

    private void ShowPreview(string path)
    {
        try
        {
            // A missing file leaves the current preview unchanged.
            if (!File.Exists(path)) return;
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(path, UriKind.Absolute);
            // OnLoad reads the whole file during EndInit, so the file is not held open. Freeze
            // then makes the bitmap immutable.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();
            PreviewImage.Source = bmp;
        }
        catch
        {
            // Any load failure blanks the preview instead of throwing.
            PreviewImage.Source = null;
        }
    }

    private void PreviewMode_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while InitializeComponent is still building the XAML, before
        // PreviewImage is assigned.
        if (PreviewImage == null) return;
        ShowPreview((ShowOriginalRadio.IsChecked == true) ? _originalPath : _croppedPath);
    }

    private void AddCropped_Click(object sender, RoutedEventArgs e)
    {
        Result = CropChoice.UseCropped;
        DialogResult = true;
    }

    private void AddOriginal_Click(object sender, RoutedEventArgs e)
    {
        Result = CropChoice.UseOriginal;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Result = CropChoice.Cancel;
        DialogResult = false;
    }
}
