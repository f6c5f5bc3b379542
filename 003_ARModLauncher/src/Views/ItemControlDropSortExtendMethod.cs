/*
 * Supports reordering a WPF items control by drag and drop. The mouse overload of GetDragItem
 * finds the item under the pointer so a drag can start. The drag overload pairs the dropped
 * payload with the item under the drop point. ChangeItemIndex then moves the payload next to that
 * target in the collection.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ARModLauncher.Views
{
    internal static class ItemControlDropSortExtendMethod
    {
        /// <summary>
        /// Returns obj itself or its nearest visual ancestor of type T, or null once the walk
        /// passes the tree root without a match.
        /// </summary>
        public static T? FindVisualParent<T>(DependencyObject obj) where T : class
        {
            while (obj != null)
            {
                if (obj is T result)
                {
                    return result;
                }

                obj = VisualTreeHelper.GetParent(obj);
            }

            return null;
        }

        public static bool GetDragItem(this MouseEventArgs e, object? sender, out object? data)
        {
            data = null;
            var position = e.GetPosition((IInputElement)sender);
            var result = VisualTreeHelper.HitTest((Visual)sender, position);
            if (result == null)
            {
                return false;
            }
            // The nearest FrameworkElement at or above the hit visual supplies the DataContext,
            // which inside an item template is inherited from the bound item.
            var item = FindVisualParent<FrameworkElement>(result.VisualHit);
            if (item == null)
            {
                return false;
            }
            if (item.DataContext is null)
            {
                return false;
            }
            data = item.DataContext;
            return true;
        }

        public static bool GetDragItem(this DragEventArgs e, object? sender, out object? from, out object? to)
        {
            from = null;
            to = null;
            var position = e.GetPosition((IInputElement)sender);
            var result = VisualTreeHelper.HitTest((Visual)sender, position);
            if (result == null)
            {
                return false;
            }
            var data = e.Data.GetData(e.Data.GetFormats()[0]);
            if (data == null)
            {
                return false;
            }
            var item = FindVisualParent<FrameworkElement>(result.VisualHit);
            if (item == null)
            {
                return false;
            }
            from = data;
            // to can be null here while the method still returns true; ChangeItemIndex then leaves
            // the collection unchanged.
            to = item.DataContext;
            return true;
        }

        /// <summary>
        /// pre 0 places from before to and pre 1 places it after; null, non-T or equal arguments
        /// leave the collection unchanged.
        /// </summary>
        public static void ChangeItemIndex<T>(this Collection<T> itemSource, object? fromObject, object? toObject, int pre)
        {
            if (fromObject == null || toObject == null)
            {
                return;
            }
            if (fromObject is T from && toObject is T to)
            {
                if (fromObject.Equals(toObject))
                {
                    return;
                }
                itemSource.Remove(from);
                // The index is taken after the removal: in [A,B,C,D], moving A onto C gives 1, so
                // pre 0 yields [B,A,C,D] and pre 1 yields [B,C,A,D].
                var toIndex = itemSource.IndexOf(to);
                if (toIndex == 0 && pre == 0)
                {
                    itemSource.Insert(0, from);
                    return;
                }
                if (toIndex == itemSource.Count - 1 && pre == 1)
                {
                    itemSource.Add(from);
                    return;
                }
                itemSource.Insert(toIndex + pre, from);
            }
        }
    }
}
