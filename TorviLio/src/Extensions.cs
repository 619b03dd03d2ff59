/*
 * Supplies extension helpers for four jobs: joining the messages of an exception chain, checking
 * whether a file can be opened exclusively, mapping a tooth number from 1 to 32 to a ToothIndexer,
 * and removing a bracketed part from a file name inside a path. The exception helper uses a
 * private generic walker that keeps applying a next-item function while a stop condition holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TorviLio
{
    public static class Extensions
    {
        /// <summary>
        /// Lazily yields source, then nextItem(source), and so on, stopping before the first item
        /// that fails canContinue; source is tested first, so a source that fails yields nothing.
        /// </summary>
        private static IEnumerable<TSource> FromHierarchy<TSource>(
        this TSource source,
        Func<TSource, TSource> nextItem,
        Func<TSource, bool> canContinue)
        {
            for (var current = source; canContinue(current); current = nextItem(current))
            {
                yield return current;
            }
        }
        /// <summary>
        /// Reference-type overload that stops at the first null, such as the end of an
        /// InnerException chain.
        /// </summary>
        private static IEnumerable<TSource> FromHierarchy<TSource>(
        this TSource source,
        Func<TSource, TSource> nextItem)
            where TSource : class
        {
            return FromHierarchy(source, nextItem, s => s != null);
        }

        /// <summary>
        /// Joins the message of the exception and each nested InnerException, outermost first, one
        /// per line; an outer "A" wrapping "B" gives "A", a newline, then "B". A null exception
        /// gives an empty string, because the walker stops at once.
        /// </summary>
        public static string GetAllMessages(this Exception exception)
        {
            var messages = exception.FromHierarchy(ex => ex.InnerException)
                .Select(ex => ex.Message);
            return string.Join(Environment.NewLine, messages);
        }

        /// <summary>
        /// Returns true whenever opening for read with FileShare.None throws, for any reason, so a
        /// missing file or a denied access also counts as locked; the finally block closes the
        /// stream if the open succeeded.
        /// </summary>
        public static bool IsFileLocked(this FileInfo file)
        {
            FileStream stream = null;
            try
            {
                stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (Exception)
            {
                return true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }

            //file is not locked
            return false;
        }

        /// <summary>
        /// Numbers 1–8 map to UR8..UR1 with indices 7..0, 9–16 to UL1..UL8 with 8..15, 17–24 to
        /// LL8..LL1 with 31..24, and 25–32 to LR1..LR8 with 16..23. Angle is angles[val - 1], so
        /// angles needs at least val entries; for example, val 9 gives UL1, index 8 and angle
        /// angles[8].
        /// </summary>
        public static ToothIndexer ToGalronexToothIndexer(this int val, int[] angles)
        {
            // Negative values and values above 32 return null here; 0 passes this check but
            // matches no case, so it returns null at the end.
            if (val < 0 || val > 32)
                return null;
            switch (val)
            {
                case 1:
                    return new ToothIndexer { ToothId = "UR8", ToothIndex = 7, Angle = angles[val - 1] };
                case 2:
                    return new ToothIndexer { ToothId = "UR7", ToothIndex = 6, Angle = angles[val - 1] };
                case 3:
                    return new ToothIndexer { ToothId = "UR6", ToothIndex = 5, Angle = angles[val - 1] };
                case 4:
                    return new ToothIndexer { ToothId = "UR5", ToothIndex = 4, Angle = angles[val - 1] };
                case 5:
                    return new ToothIndexer { ToothId = "UR4", ToothIndex = 3, Angle = angles[val - 1] };
                case 6:
                    return new ToothIndexer { ToothId = "UR3", ToothIndex = 2, Angle = angles[val - 1] };
                case 7:
                    return new ToothIndexer { ToothId = "UR2", ToothIndex = 1, Angle = angles[val - 1] };
                case 8:
                    return new ToothIndexer { ToothId = "UR1", ToothIndex = 0, Angle = angles[val - 1] };
                case 9:
                    return new ToothIndexer { ToothId = "UL1", ToothIndex = 8, Angle = angles[val - 1] };
                case 10:
                    return new ToothIndexer { ToothId = "UL2", ToothIndex = 9, Angle = angles[val - 1] };
                case 11:
                    return new ToothIndexer { ToothId = "UL3", ToothIndex = 10, Angle = angles[val - 1] };
                case 12:
                    return new ToothIndexer { ToothId = "UL4", ToothIndex = 11, Angle = angles[val - 1] };
                case 13:
                    return new ToothIndexer { ToothId = "UL5", ToothIndex = 12, Angle = angles[val - 1] };
                case 14:
                    return new ToothIndexer { ToothId = "UL6", ToothIndex = 13, Angle = angles[val - 1] };
                case 15:
                    return new ToothIndexer { ToothId = "UL7", ToothIndex = 14, Angle = angles[val - 1] };
                case 16:
                    return new ToothIndexer { ToothId = "UL8", ToothIndex = 15, Angle = angles[val - 1] };
                case 17:
                    return new ToothIndexer { ToothId = "LL8", ToothIndex = 31, Angle = angles[val - 1] };
                case 18:
                    return new ToothIndexer { ToothId = "LL7", ToothIndex = 30, Angle = angles[val - 1] };
                case 19:
                    return new ToothIndexer { ToothId = "LL6", ToothIndex = 29, Angle = angles[val - 1] };
                case 20:
                    return new ToothIndexer { ToothId = "LL5", ToothIndex = 28, Angle = angles[val - 1] };
                case 21:
                    return new ToothIndexer { ToothId = "LL4", ToothIndex = 27, Angle = angles[val - 1] };
                case 22:
                    return new ToothIndexer { ToothId = "LL3", ToothIndex = 26, Angle = angles[val - 1] };
                case 23:
                    return new ToothIndexer { ToothId = "LL2", ToothIndex = 25, Angle = angles[val - 1] };
                case 24:
                    return new ToothIndexer { ToothId = "LL1", ToothIndex = 24, Angle = angles[val - 1] };
                case 25:
                    return new ToothIndexer { ToothId = "LR1", ToothIndex = 16, Angle = angles[val - 1] };
                case 26:
                    return new ToothIndexer { ToothId = "LR2", ToothIndex = 17, Angle = angles[val - 1] };
                case 27:
                    return new ToothIndexer { ToothId = "LR3", ToothIndex = 18, Angle = angles[val - 1] };
                case 28:
                    return new ToothIndexer { ToothId = "LR4", ToothIndex = 19, Angle = angles[val - 1] };
                case 29:
                    return new ToothIndexer { ToothId = "LR5", ToothIndex = 20, Angle = angles[val - 1] };
                case 30:
                    return new ToothIndexer { ToothId = "LR6", ToothIndex = 21, Angle = angles[val - 1] };
                case 31:
                    return new ToothIndexer { ToothId = "LR7", ToothIndex = 22, Angle = angles[val - 1] };
                case 32:
                    return new ToothIndexer { ToothId = "LR8", ToothIndex = 23, Angle = angles[val - 1] };
            }

            return null;
        }

        /// <summary>
        /// Cuts the span from the first "(" to the last ")" out of the file name without its
        /// extension, trims the result, and then replaces every occurrence of the old name text in
        /// the path. For example, "C:\x\scan (1).stl" has the name "scan (1)", which becomes
        /// "scan", so the path becomes "C:\x\scan.stl".
        /// </summary>
        public static string RemoveRepair(this string path)
        {
            var fileName = Path.GetFileNameWithoutExtension(path);
            if (fileName.Contains("("))
            {
                var startIndex = fileName.IndexOf("(");
                var endIndex = fileName.LastIndexOf(")");
                var len = endIndex - startIndex + 1;
                var nfileName = fileName.Remove(startIndex, len).Trim();
                path = path.Replace(fileName, nfileName);
            }
            return path;
        }
    }
}
