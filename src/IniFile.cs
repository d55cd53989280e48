/*
 * Reads and writes key/value settings in an INI file through the Win32 private-profile functions.
 * SetLocalSysParam writes one value and GetLocalSysParam reads one, falling back to the caller's
 * default when the key is absent. FileName supplies a fixed file name.
 */
namespace MemoryCard
{
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// 客户端系统参数配置文件。
    /// </summary>
    internal class IniFile
    {
        #region API函数声明

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string strSection, string strKey, string strVal, string strFilePath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string strSection, string strKey, string strDef, StringBuilder retVal, int intSize, string strfilePath);

        #endregion

        /// <summary>
        /// 文件名称。
        /// </summary>
        public static string FileName
        {
            get
            {
                return "MemoryCard.ini";
            }
        }

        internal static long SetLocalSysParam(string section, string key, string value, string filePath)
        {
            return WritePrivateProfileString(section, key, value, filePath);
        }

        /// <summary>
        /// 读取本地配置文件。
        /// </summary>
        /// <param name="section">节名称。</param>
        /// <param name="key">键名称。</param>
        /// <param name="def">默认值。</param>
        /// <returns>节名称项下的键名称所对应的值</returns>
        internal static string GetLocalSysParam(string section, string key, string def, string filePath)
        {
            // The buffer holds 255 characters, so GetPrivateProfileString cuts longer values to
            // 254 characters plus the terminating NUL; the returned character count is ignored.
            StringBuilder temp = new StringBuilder(255);
            GetPrivateProfileString(section, key, def, temp, 255, filePath);
            return temp.ToString();
        }
    }
}
