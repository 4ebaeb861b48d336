using System.Windows;
using System.Windows.Media;

namespace FBThirdPartyToolkit.MahApps
{
    /// <summary>
    /// The base window of the recorder's main and videos windows.
    /// </summary>
    public class MetroWindow : Window
    {
    }

    public static class TreeHelper
    {
        /// <summary>
        /// The nearest ancestor of the given type, through the visual tree and, where that ends,
        /// the logical tree (a popup's content has no visual parent).
        /// </summary>
        public static T TryFindParent<T>(this DependencyObject child) where T : DependencyObject
        {
            var parent = child == null ? null : (child is Visual ? VisualTreeHelper.GetParent(child) : null) ?? LogicalTreeHelper.GetParent(child);

            if (parent == null)
                return null;

            return parent as T ?? TryFindParent<T>(parent);
        }

        /// <summary>
        /// The first descendant of the given type whose Name is childName (any name when it is empty).
        /// </summary>
        public static T FindChild<T>(this DependencyObject parent, string childName) where T : DependencyObject
        {
            if (parent == null)
                return null;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                if (child is T found && (string.IsNullOrEmpty(childName) || (child as FrameworkElement)?.Name == childName))
                    return found;

                var result = FindChild<T>(child, childName);
                if (result != null)
                    return result;
            }

            return null;
        }
    }
}
