using System;
using System.Windows;
using System.Windows.Media;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Helpers for the visual tree, the clipboard and colour values.
    /// </summary>
    public static class WpfUtils
    {
        /// <summary>
        /// Returns the nearest element of type T up the visual tree, starting with the element
        /// itself, or null.
        /// </summary>
        public static T FindAncestor<T>(DependencyObject theElement) where T : DependencyObject
        {
            while (theElement != null && !(theElement is T))
            {
                theElement = theElement is Visual ? VisualTreeHelper.GetParent(theElement) : LogicalTreeHelper.GetParent(theElement);
            }
            return theElement as T;
        }

        /// <summary>
        /// Returns the first element of type T below the element, searched depth first, or null.
        /// </summary>
        public static T GetFirstVisualChild<T>(DependencyObject theElement) where T : DependencyObject
        {
            if (theElement != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(theElement); i++)
                {
                    var child = VisualTreeHelper.GetChild(theElement, i);
                    var result = child as T ?? GetFirstVisualChild<T>(child);
                    if (result != null)
                    {
                        return result;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Converts a GDI colour value (COLORREF 0x00BBGGRR, as ETS stores colour parameters) to
        /// a WPF colour.
        /// </summary>
        public static Color FromGdiColor(object theValue)
        {
            var colorRef = Convert.ToUInt32(theValue);
            return Color.FromRgb((byte)(colorRef & 0xFF), (byte)((colorRef >> 8) & 0xFF), (byte)((colorRef >> 16) & 0xFF));
        }

        /// <summary>
        /// Puts the text on the clipboard.
        /// </summary>
        public static void ToClipboard(string theText)
        {
            Clipboard.SetText(theText ?? string.Empty);
        }
    }
}
