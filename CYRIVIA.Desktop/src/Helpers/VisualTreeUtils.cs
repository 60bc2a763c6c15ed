/*
 * Helpers for walking WPF element trees. FindRowAncestor climbs upward to the DataGridRow that
 * holds an element. FindVisualChild searches downward, depth first, for the first descendant of a
 * given type; TextBoxAutoSelectBehavior uses it when a template has no PART_TextBox.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace CYRIVIA.Desktop.Helpers;

public static class VisualTreeUtils
{
    /// <summary>Görsel + mantıksal ağacı birlikte yürüyerek en yakın DataGridRow'u bulur (en fazla 50 adım).</summary>
    public static System.Windows.Controls.DataGridRow? FindRowAncestor(DependencyObject? source)
    {
        DependencyObject? current = source;
        int guard = 0;
        // The guard limits the climb to 50 steps, and the method returns null if no row is found
        // within them.
        while (current != null && guard++ < 50)
        {
            if (current is System.Windows.Controls.DataGridRow dgr) return dgr;
            if (current is Visual || current is Visual3D)
            {
                // Görsel ebeveyn varsa onunla devam edilir; yoksa mantıksal ağaca geçilir.
                if (VisualTreeHelper.GetParent(current) is DependencyObject visualParent)
                {
                    current = visualParent;
                    continue;
                }
            }
            // Reached for non-visual elements, or for visuals with no visual parent, so content
            // elements inside text still lead up to their row.
            current = LogicalTreeHelper.GetParent(current);
        }
        return null;
    }

    public static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        // Each child's whole subtree is searched before its next sibling, so a deep match under an
        // earlier child wins over a shallow one under a later child.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            if (child is T t) return t;
            T? result = FindVisualChild<T>(child);
            if (result != null) return result;
        }
        return null;
    }
}
