/*
 * Converts database-style objects to string, int or ushort with a fallback value, maps a port
 * setting to the reader's numeric port, and encodes or decodes short strings with a reversible
 * character shift. The shift pair is used for the balance block: WriteVipAmt stores Encrypt of the
 * scaled amount, and ReadVipAmt reverses it with Decrypt before parsing.
 */
using System;

namespace MemoryCard
{
    /// <summary>
    /// 字符串帮助类
    /// </summary>
    internal static class StringHelper
    {
        /// <summary>
        /// 把 object 转成 字符串
        /// </summary>
        /// <param name="obj">object</param>
        /// <param name="defaultValue">转换失败返回时的默认值</param>
        /// <returns>返回值</returns>
        internal static string TryToString(object obj, string defaultValue)
        {
            string tempResult = defaultValue;
            // Both null and DBNull.Value return defaultValue. Anything else is converted with
            // ToString and trimmed.
            if (obj != null && obj != DBNull.Value)
            {
                tempResult = obj.ToString().Trim();
            }
            return tempResult;// 返回结果
        }

        /// <summary>
        /// 把 object 转成 int
        /// </summary>
        /// <param name="obj">object</param>
        /// <param name="defaultValue">转换失败返回时的默认值</param>
        /// <returns>返回值</returns>
        internal static int TryToInt(object obj, int defaultValue)
        {
            int tempResult = defaultValue;
            try
            {
                if (obj != null && obj != DBNull.Value)
                {
                    if (!int.TryParse(obj.ToString().Trim(), out tempResult))
                    {
                        // TryParse sets its out value to 0 on failure, so defaultValue is restored
                        // here. For example, "12a" returns defaultValue, not 0.
                        tempResult = defaultValue;
                    }
                }
            }
            catch (Exception)
            {
            }
            return tempResult;// 返回结果
        }

        /// <summary>
        /// 把 object 转成 ushort
        /// </summary>
        /// <param name="obj">object</param>
        /// <param name="defaultValue">转换失败返回时的默认值</param>
        /// <returns>返回值</returns>
        internal static ushort TryToUShort(object obj, ushort defaultValue)
        {
            ushort tempResult = defaultValue;
            try
            {
                if (obj != null && obj != DBNull.Value)
                {
                    // ushort.TryParse also fails for negative numbers and for values above 65535,
                    // so "-1" or "70000" return defaultValue.
                    if (!ushort.TryParse(obj.ToString().Trim(), out tempResult))
                    {
                        tempResult = defaultValue;
                    }
                }
            }
            catch (Exception)
            {
            }
            return tempResult;// 返回结果
        }

        /// <summary>
        /// 获取 COM 端口号
        /// </summary>
        /// <param name="port"> 端口号（"COM1" 或者 "USB"）</param>
        /// <returns>端口号对应的数值</returns>
        internal static short GetPortNum(string port)
        {
            short tempResult = -1;
            if (port != null && !string.IsNullOrEmpty(port.Trim()))
            {
                // Case and surrounding spaces are ignored, so " com3" is read as "COM3".
                port = port.Trim().ToUpper();
                if (port.StartsWith("COM"))
                {
                    if (!short.TryParse(port.Replace("COM", ""), out tempResult))
                    {
                        tempResult = -1;
                    }
                    else
                    {
                        // COM numbers are made zero-based: "COM1" gives 0 and "COM3" gives 2.
                        // "COM0" gives -1, which Init rejects like any invalid port.
                        tempResult--;
                    }
                }
                else if (port == "USB")
                {
                    // USB maps to 1.
                    tempResult = 1;
                }
                else
                {
                    tempResult = -1;
                }
            }
            return tempResult;// 返回结果
        }
        /// <summary>
        /// 加密
        /// </summary>
        /// <param name="source">原文</param>
        /// <returns></returns>
        internal static string Encrypt(string source)
        {
            if (source.Length == 0)
                return "";
            else
            {
                char[] tempChars = source.ToCharArray();
                for (int i = 0; i < tempChars.Length; i++)
                {
                    // Swaps each character in the first half with its mirror in the second half,
                    // which reverses the array. For an odd length the middle character stays in
                    // place, and a one-character string is unchanged.
                    if (i > tempChars.Length / 2 - 1) break;
                    char temp = tempChars[i];
                    tempChars[i] = tempChars[tempChars.Length - 1 - i];
                    tempChars[tempChars.Length - 1 - i] = temp;
                }
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                for (int i = 0; i < tempChars.Length; i++)
                {
                    // After the reversal, the character at index i is shifted by (length - i - 3)
                    // * 2. For "123" the reversed text is "321", the shifts are 0, -2 and -4, and
                    // the result is "30-".
                    char tChar = Convert.ToChar(Convert.ToInt32(tempChars[i]) + (tempChars.Length - (i + 1) - 2) * 2);
                    sb.Append(tChar);
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// 解密
        /// </summary>
        /// <param name="source">密文</param>
        /// <returns></returns>
        internal static string Decrypt(string source)
        {
            // Empty input returns empty, which lets ReadVipAmt treat a blank balance block as 0.
            if (source.Length == 0)
                return "";
            else
            {
                char[] tempChars = source.ToCharArray();
                int length = tempChars.Length;
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                for (int i = 0; i < length; i++)
                {
                    // Applies the opposite shift with the same formula first and reverses
                    // afterwards, undoing Encrypt step by step. For example, "30-" becomes "321"
                    // and then "123".
                    char tChar = Convert.ToChar(Convert.ToInt32(tempChars[i]) - (length - (i + 1) - 2) * 2);
                    sb.Append(tChar);
                }
                tempChars = sb.ToString().ToCharArray();
                for (int i = 0; i < tempChars.Length; i++)
                {
                    if (i > tempChars.Length / 2 - 1) break;
                    char temp = tempChars[i];
                    tempChars[i] = tempChars[tempChars.Length - 1 - i];
                    tempChars[tempChars.Length - 1 - i] = temp;
                }
                return new string(tempChars);
            }
        }

    }
}
