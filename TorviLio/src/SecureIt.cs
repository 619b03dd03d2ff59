/*
 * Converts between SecureString and base64 text protected by Windows DPAPI in the current-user
 * scope, with fixed extra entropy taken from Values. EncryptString turns the SecureString into a
 * plain string, encodes it as UTF-16, protects the bytes and base64-encodes them; DecryptString
 * reverses those steps and returns a read-only SecureString. Every method here returns null for
 * null input.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace TorviLio
{
    public static class SecureIt
    {
        private static readonly byte[] Entropy = Values.Entropy;

        public static string EncryptString(this SecureString input)
        {
            if (input == null)
            {
                return null;
            }

            var encryptedData = ProtectedData.Protect(
               Encoding.Unicode.GetBytes(input.ToInsecureString()),
               Entropy,
               DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encryptedData);
        }

        /// <summary>
        /// If base64 decoding or unprotecting fails, for example for text protected under another
        /// user, the error is logged and an empty SecureString is returned instead of an exception,
        /// so callers cannot tell this case from an encrypted empty string.
        /// </summary>
        public static SecureString DecryptString(this string encryptedData)
        {
            if (encryptedData == null)
            {
                return null;
            }

            try
            {
                var decryptedData = ProtectedData.Unprotect(
                    Convert.FromBase64String(encryptedData),
                    Entropy,
                    DataProtectionScope.CurrentUser);
                return Encoding.Unicode.GetString(decryptedData).ToSecureString();
            }
            catch (Exception ex)
            {
                GalronexLog.Instance.LogException("DecryptString", ex);
                return new SecureString();
            }
        }

        /// <summary>
        /// Copies each char into a new SecureString and then makes it read-only, so callers cannot
        /// append to the result.
        /// </summary>
        public static SecureString ToSecureString(this IEnumerable<char> input)
        {
            if (input == null)
            {
                return null;
            }

            var secure = new SecureString();
            foreach (var c in input)
            {
                secure.AppendChar(c);
            }

            secure.MakeReadOnly();
            return secure;
        }

        /// <summary>
        /// Copies the SecureString into an unmanaged BSTR and reads it back as a managed string;
        /// the finally block zeroes and frees the BSTR whether or not the read succeeded.
        /// </summary>
        public static string ToInsecureString(this SecureString input)
        {
            if (input == null)
            {
                return null;
            }

            var ptr = Marshal.SecureStringToBSTR(input);
            try
            {
                return Marshal.PtrToStringBSTR(ptr);
            }
            catch (Exception ex)
            {
                GalronexLog.Instance.LogException("ToInsecureString", ex);
                return null;
            }
            finally
            {
                Marshal.ZeroFreeBSTR(ptr);
            }
        }
    }
}
