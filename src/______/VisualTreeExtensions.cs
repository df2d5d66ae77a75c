/*
 * Searches a WPF visual tree depth-first and returns the first match. Each child is tested before
 * its own descendants, and a child's whole subtree is searched before its later siblings.
 */
using System.Windows;
using System.Windows.Media;

namespace MathPractice
{
    public static class VisualTreeExtensions
    {
        // 深度优先查找第一个指定类型的子元素，找不到时返回null
        public static T? FindVisualChild<T>(this DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T found)
                {
                    return found;
                }

                var descendant = child.FindVisualChild<T>();
                if (descendant != null)
                {
                    return descendant;
                }
            }
            return null;
        }
    }
}
