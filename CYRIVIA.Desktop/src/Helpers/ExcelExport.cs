using System.Windows;
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Helpers
{
    /// <summary>
    /// Excel export için özel attached properties
    /// </summary>
    public static class ExcelExport
    {
        /// <summary>
        /// Path property - Excel'de hangi property'nin kullanılacağını belirler
        /// </summary>
        public static readonly DependencyProperty PathProperty =
            DependencyProperty.RegisterAttached(
                "Path",
                typeof(string),
                typeof(ExcelExport),
                new PropertyMetadata(null));

        /// <summary>
        /// Attached to DataGridColumn only; the getter returns null when no path was set, since the
        /// metadata default is null.
        /// </summary>
        public static void SetPath(DataGridColumn element, string value)
        {
            element.SetValue(PathProperty, value);
        }

        /// <summary>
        /// Callers must handle a null result for columns that never had Path assigned.
        /// </summary>
        public static string GetPath(DataGridColumn element)
        {
            return (string)element.GetValue(PathProperty);
        }
    }
}
