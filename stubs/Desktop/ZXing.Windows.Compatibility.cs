// Stand-in for the ZXing.Net.Bindings.Windows.Compatibility package (System.Drawing bindings of
// ZXing.Net), which no package registry serves here. The program only imports its namespace; the
// barcode work itself runs through ZXing.Net.
namespace ZXing.Windows.Compatibility
{
    /// <summary>Barcode reader over System.Drawing bitmaps; the program calls none of its members.</summary>
    public class BarcodeReader
    {
    }
}
