/*
 * Time and hashing helpers shared by the login flow: Unix time in whole seconds, and SHA-1 or MD5
 * of an object's ToString text as uppercase hex without separators.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace DotASellAuth
{
    static class Tiks
    {
        /// <summary>
        /// The given time is converted to UTC first, and a time whose Kind is Unspecified is
        /// treated as local. Integer division truncates, so 90.9 s after the epoch gives 90.
        /// </summary>
        public static long ConvertDateTimeInt(System.DateTime time)
        {
            System.DateTime startTime = new System.DateTime(1970, 1, 1, 0, 0, 0, 0);
            return (time.ToUniversalTime().Ticks - startTime.Ticks) / TimeSpan.TicksPerSecond;   //除10000000调整为10位
        }

        public static long ConvertDateTimeInt()
        {
            System.DateTime startTime = new System.DateTime(1970, 1, 1, 0, 0, 0, 0);
            return (DateTime.UtcNow.Ticks - startTime.Ticks) / TimeSpan.TicksPerSecond;   //除10000000调整为10位
        }

        public static string Sha1Ss2s(object inputstr)
        {
            SHA1CryptoServiceProvider sCSP = new SHA1CryptoServiceProvider();
            // Hashes the UTF-8 bytes of ToString, so a long such as 28333333 hashes as its digit
            // text.
            byte[] bytes_in = UTF8Encoding.UTF8.GetBytes(inputstr.ToString());
            byte[] bytes_out = sCSP.ComputeHash(bytes_in);
            sCSP.Clear();
            // BitConverter yields pairs like "0A-FF". Removing the dashes leaves 40 uppercase hex
            // chars for SHA-1 and 32 for MD5.
            return BitConverter.ToString(bytes_out).Replace("-", "");

        }

        public static string MD5s2s(object inputstr)
        {
            MD5CryptoServiceProvider sCSP = new MD5CryptoServiceProvider();
            byte[] bytes_in = UTF8Encoding.UTF8.GetBytes(inputstr.ToString());
            byte[] bytes_out = sCSP.ComputeHash(bytes_in);
            sCSP.Clear();
            return BitConverter.ToString(bytes_out).Replace("-", "");
        }
    }
}
