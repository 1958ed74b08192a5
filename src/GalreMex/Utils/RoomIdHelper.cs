/*
 * Converts unsigned 64-bit ids to and from short base-62 strings, using digits, then lowercase,
 * then uppercase letters as digit values 0 to 61.
 */
using UnityEngine;

namespace GalreMex.Utils
{
    public static class RoomIdHelper
    {
        // 基础字母表 (62进制，更短)
        private static readonly string Chars = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";

        /// <summary>
        /// 自定义编码：将无符号整数编码为Base62字符串
        /// </summary>
        public static string Encode(ulong num)
        {
            if (num == 0) return "0";

            string result = "";
            // Builds the most significant digit first by prepending remainders: 125 gives
            // remainder 1, then 2, so "21".
            while (num > 0)
            {
                // 对62取余得到字符索引，确保转换为整数类型
                result = Chars[(int)(num % 62)] + result;
                num /= 62;
            }
            return result;
        }

        /// <summary>
        /// 自定义解码：将Base62字符串解码为无符号整数
        /// </summary>
        public static ulong Decode(string str)
        {
            if (string.IsNullOrEmpty(str)) return 0;

            ulong result = 0;
            foreach (char c in str)
            {
                // Any character outside the alphabet yields 0, the same result as empty input;
                // "21" decodes as 2*62+1 = 125.
                int val = Chars.IndexOf(c);
                if (val < 0) return 0;
                result = result * 62 + (ulong)val;
            }
            return result;
        }
    }
}
