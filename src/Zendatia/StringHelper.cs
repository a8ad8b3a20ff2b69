using System;
using System.Text;
using Zendatia.Format;

namespace Zendatia
{
    /// <summary>
    /// Text forms of TSF byte fields: String as UTF-8, ByteString as one character per byte
    /// (Latin-1), Data as lowercase hex digits.
    /// </summary>
    public static class StringHelper
    {
        public static byte[] GetBytes(string s)
        {
            return Encoding.UTF8.GetBytes(s);
        }

        public static string GetString(byte[] bytes)
        {
            return Encoding.UTF8.GetString(bytes);
        }

        public static byte[] ConvertByteString(string s)
        {
            return Encoding.Latin1.GetBytes(s);
        }

        public static string ConvertByteString(byte[] bytes)
        {
            return Encoding.Latin1.GetString(bytes);
        }

        public static byte[] ConvertData(string hex)
        {
            return Uuid.HexStringToByteArray(hex);
        }

        public static string ConvertData(byte[] data, int offset, int count)
        {
            return Convert.ToHexStringLower(data, offset, count);
        }
    }
}
