using GarroLix.Modeling;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GarroLix.Common
{
    public static class Extensions
    {

        /// <summary>
        /// Performs a search on the list of items in the linked list for one equal
        /// to the given item and returns the index of the first occurrence.
        /// </summary>
        /// <typeparam name="T">The type of item in the list.</typeparam>
        /// <param name="list">The <see cref="AlignersLinkedList"/></param>
        /// <param name="item">Item to find equality for.</param>
        /// <returns>Index of the first occurrence of the item in the list. -1 if the item is not found.</returns>
        public static int IndexOf<T>(this AlignersLinkedList list, T item)
        {
            int index = 0;
            var node = list.First;
            while (node != null)
            {
                // Equality is called on the searched item, so a null item throws on the first node
                // unless the list is empty. An empty list returns -1.
                if (item.Equals(node.Value))
                    return index;
                node = node.Next;
                // The index counts nodes from First, so it matches the position in the sequence
                // order.
                index++;
            }
            return -1;
        }

        /// <summary>
        /// Action for each item in a enumerable.
        /// </summary>
        /// <typeparam name="T">The type of item in the enumerable.</typeparam>
        /// <param name="items">The list of items.</param>
        /// <param name="action">The function to call on each item.</param>
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            // A null sequence runs the action on nothing rather than throwing.
            if (items == null)
                return;
            foreach (var item in items)
                action(item);
        }

        /// <summary>
        /// Performs a predicate on each item in a enumerable.
        /// </summary>
        /// <typeparam name="T">The type of item in the enumerable.</typeparam>
        /// <param name="items">The list of items.</param>
        /// <param name="predicate">The function to to apply to each item.</param>
        /// <returns>True if all items pass the predicate.</returns>
        public static bool All<T>(this IEnumerable<T> items, Func<int, T, bool> predicate)
        {
            // A null or empty sequence counts as passing, the same as an empty sequence under LINQ
            // All.
            if (items == null)
                return true;
            int index = 0;
            foreach (var item in items)
            {
                // The index passed is zero-based and the loop stops at the first failure, so later
                // items are never checked.
                if (!predicate(index, item))
                    return false;
                index++;
            }
            return true;
        }

        /// <summary>
        /// Check whether a string is null or empty.
        /// </summary>
        /// <param name="value">The string to check.</param>
        /// <returns>True if the string is null or empty.</returns>
        public static bool IsNullOrEmpty(this string value)
        {
            return String.IsNullOrEmpty(value);
        }

        /// <summary>
        /// Insert a list of arguments into a string. If the format or the arguments are null
        /// this will return NULL.
        /// </summary>
        /// <param name="format">The format string.</param>
        /// <param name="args">Each argument inserted into the format.</param>
        public static string Interpolate(this string format, params object[] args)
        {
            // The invariant culture keeps number and date text the same whatever the machine's
            // locale is.
            return Interpolate(format, CultureInfo.InvariantCulture, args);
        }

        /// <summary>
        /// Insert a list of arguments into a string. If the format or the arguments are null
        /// this will return NULL.
        /// </summary>
        /// <param name="format">The format string.</param>
        /// <param name="culture">The culture object to use</param>
        /// <param name="args">Each argument inserted into the format.</param>
        public static string Interpolate(this string format, CultureInfo culture, params object[] args)
        {
            // Only a null format gives null. A null args array is passed on to String.Format.
            if (format != null)
                return String.Format(culture, format, args);
            return null;
        }

        /// <summary>
        /// Convert an angle in degrees to an angle that is in radians.
        /// </summary>
        /// <param name="val">The angle in degrees.</param>
        /// <returns>Angle in radians.</returns>
        public static double ToRadians(this double val)
        {
            return (System.Math.PI / 180d) * val;
        }

        /// <summary>
        /// Convert an angle in degrees to an angle that is in radians.
        /// </summary>
        /// <param name="val">The angle in degrees.</param>
        /// <returns>Angle in radians.</returns>
        public static float ToRadians(this float val)
        {
            // The factor is narrowed to float before multiplying, so the result has float
            // precision.
            return (float)(System.Math.PI / 180d) * val;
        }


        /// <summary>
        /// Gets the relative texture color from distance
        /// </summary>
        /// <param name="distance">Distance in mm</param>
        /// <returns>The relative texture color</returns>
        public static double GetBaseTextureColor(this double distance)
        {
            // The sign is dropped, so a distance of -1.5 shades the same as 1.5.
            distance = Math.Abs(distance);
            // Anything beyond 2 mm returns the 0.8 ceiling directly, the same value the clamp
            // below would give.
            if (distance > 2d) return 0.8;

            const double max = 100;
            // The mapping is linear with the clamps below: 0.5 mm gives 25 and then 0.25, 1.6 mm
            // gives 0.8, and anything up to 0.4 mm is raised to the 0.2 floor.
            double col = distance * max / 2d; // max 2mm
            col = col / 100;
            if (col >= 0.8) col = 0.8;
            if (col <= 0.2) col = 0.2;
            return col;
        }
    }
}
