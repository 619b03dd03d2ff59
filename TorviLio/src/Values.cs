/*
 * Holds the DPAPI entropy bytes that SecureIt uses and a current version string.
 */
using System.Text;

namespace TorviLio
{
    public static class Values
    {
        public static readonly byte[] Entropy = Encoding.Unicode.GetBytes("ENTROPY_PLACEHOLDER");
        public static readonly string CurrentVersion = "0.1";
    }
}
