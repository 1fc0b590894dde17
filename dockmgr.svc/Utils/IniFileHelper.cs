/*
 * Reads and writes Windows INI entries through the kernel32 private-profile functions, acting only
 * when the file already exists.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Utils
{
    class IniFileHelper
    {
        [DllImport("kernel32", EntryPoint = "WritePrivateProfileString")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("kernel32",EntryPoint = "GetPrivateProfileString")]
        private static extern long GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        // 读ini文件方法
        public static string ReadIniData(string Section, string Key, string NoText, string iniFilePath)
        {
            // A missing file returns an empty string, not NoText. Otherwise the API fills temp
            // with the value, or with NoText when the key is absent, cut to at most 1023
            // characters plus the terminator.
            if (System.IO.File.Exists(iniFilePath))
            {
                StringBuilder temp = new StringBuilder(1024);
                GetPrivateProfileString(Section, Key, NoText, temp, 1024, iniFilePath);
                return temp.ToString();
            }
            return string.Empty;
        }

        // 写ini文件方法
        public static bool WriteIniData(string Section, string Key, string Value, string iniFilePath)
        {
            // Existence is checked first because WritePrivateProfileString would otherwise create
            // the file. A zero return from the API means the write failed.
            if (System.IO.File.Exists(iniFilePath))
            {
                if (WritePrivateProfileString(Section, Key, Value, iniFilePath) == 0)
                {
                    return false;
                }
                return true;
            }
            return false;
        }
    }
}
