/*
 * Reads and writes INI values through the Windows profile API, treating any path without a colon
 * as relative to the application's base directory. Before writing, SetIni makes sure the file's
 * folder chain and an empty file exist, building missing levels with CreateDir; GetIni reads
 * straight into a fixed-size buffer.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;

namespace ExistsProc
{
    public static class RWINI
    {
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key,
      string val, string filePath);   //定义API函数
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key,
         string def, StringBuilder retVal, int size, string filePath);   //定义API函数
        /// <summary>
        /// ini节点
        /// </summary>
        public static void SetIni(string path, string Section, string Key, string Value)
        {
            if (path.IndexOf(":") < 0) path = AppDomain.CurrentDomain.BaseDirectory + path;
            try
            {
                // A path with no backslash makes Substring throw, so the empty catch skips this
                // step and the write still runs.
                if (!Directory.Exists(path.Substring(0, path.LastIndexOf("\\"))))
                    CreateDir(path.Substring(0, path.LastIndexOf("\\")));
                if (!File.Exists(path))
                    File.Create(path).Close();

            }
            catch { }
            WritePrivateProfileString(Section, Key, Value, path);
        }
        /// <summary>
        /// 获取值||ini
        /// </summary>
        public static string GetIni(string path, string Section, string Key,string sRef, int bufLen=255)
        {
            if (path.IndexOf(":") < 0) path = AppDomain.CurrentDomain.BaseDirectory + path;
            StringBuilder temp = new StringBuilder(bufLen);
            // sRef comes back when the key is absent, and values longer than bufLen minus one
            // characters are cut off.
            GetPrivateProfileString(Section, Key, sRef, temp, bufLen, path);
            return temp.ToString();
        }
        private static string CreateDir(string filepath)
        {
            try
            {
                if (string.IsNullOrEmpty(filepath))
                    return "Error:无法创建空路径";
                if (filepath.Substring(filepath.Length - 1) != @"\")
                    filepath = filepath + @"\";
                string[] dirs = filepath.Split(new char[] { '\\' });


                string path = dirs[0];
                // The added trailing backslash leaves an empty last element, which this bound
                // skips; e.g. "C:\a\b" splits into "C:", "a", "b", "" and creates C:\a, then
                // C:\a\b.
                for (int i = 1; i < dirs.Count() - 1; i++)
                {
                    // Skips the empty parts that doubled backslashes produce.
                    if (dirs[i].Length > 0)
                    {
                        path = path + "\\" + dirs[i];
                        if (!Directory.Exists(path))
                            Directory.CreateDirectory(path);
                    }
                }
                // The result is "" on success and an error text otherwise, and SetIni ignores it.
                return Directory.Exists(filepath) ? "" : "Error:创建目录失败";
            }
            catch (Exception ex)
            {
                return "Error:创建目录失败:" + ex.Message + ex.StackTrace;
            }
        }
    }
}
