/*
 * Searches a WPF visual tree depth-first for the first element of a given type whose Name matches.
 */
using System.Windows;
using System.Windows.Media;

namespace ToolBox.Core
{
    public static class VisualTreeHelperEx
    {
        /// <summary>
        /// The first descendant of type T with that name, or null.
        /// </summary>
        public static T GetChildObject<T>(DependencyObject parent, string name) where T : FrameworkElement
        {
            // Each child is checked, then its whole subtree is searched before the next sibling,
            // so a match deep under an earlier child wins over a later direct child.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                // A child of another type, or with another name, is not returned, but its subtree
                // is still searched.
                T element = child as T;
                if (element != null && element.Name == name)
                {
                    return element;
                }
                element = GetChildObject<T>(child, name);
                if (element != null)
                {
                    return element;
                }
            }
            return null;
        }
    }
}
