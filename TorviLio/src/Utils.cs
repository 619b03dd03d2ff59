/*
 * Provides the program folder, an "AViewer" folder under the system temp path, per-case folders
 * under that, and conversions between case ids and order ids based on a leading "20" or "60".
 */
using System;
using System.IO;
using System.Reflection;

namespace TorviLio
{
    public static class Utils
    {
        public static string GetWorkingPath => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        public static string GetTempPath => Path.Combine(Path.GetTempPath(), "AViewer");

        public static string GetCaseTempPath(int caseid)
        {
            return $"{GetTempPath}\\{caseid}";
        }

        /// <summary>
        /// Strips a leading "20" or "60" from the decimal digits, so 2012345 gives 12345, while
        /// 12345 comes back unchanged. The value 20 itself leaves nothing to parse, so it is
        /// returned as is; any exception gives -1.
        /// </summary>
        public static int GetOrderPublicId(this int caseId)
        {
            try
            {
                var cid = caseId.ToString();
                if (cid.StartsWith("20") || cid.StartsWith("60"))
                {
                    var cidStr = cid.Remove(0, 2);
                    if (int.TryParse(cidStr, out var justOrderId))
                        return justOrderId;
                }

                return caseId;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Prefixes "20" unless the digits already start with it, so 12345 gives 2012345. If the
        /// prefixed text does not parse as an int, for example because it is out of range or
        /// follows a minus sign, caseId is returned unchanged.
        /// </summary>
        public static int GetOrderContainer(this int caseId)
        {
            try
            {
                var cid = caseId.ToString();
                if (!cid.StartsWith("20"))
                {
                    var cidStr = "20" + cid;
                    if (int.TryParse(cidStr, out var containerId))
                        return containerId;
                }

                return caseId;
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
