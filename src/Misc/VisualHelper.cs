using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;

namespace LFSRecord2.Misc
{
    /// <summary>
    /// Visual tree helper functions.
    /// </summary>
    public static class VisualHelper
    {
        /// <summary>
        /// Returns all descendants of the given type in the visual tree below an element (none if the element is null).
        /// </summary>
        public static Collection<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            Collection<T> found = new Collection<T>();
            if (parent == null)
            {
                return found;
            }

            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                T typedChild = child as T;
                if (typedChild != null)
                {
                    found.Add(typedChild);
                }
                foreach (T descendant in FindVisualChildren<T>(child))
                {
                    found.Add(descendant);
                }
            }
            return found;
        }
    }
}
