/*
 * Shared helpers for the client patch sync. They build paths under the client install root and
 * read HKLM values under InstallKey. They download folders of files through ServiceCallSrv on one
 * shared channel. They move files from the PatchTemp folder into the install root, and they turn
 * XML or data rows into a DataSet or a case-insensitive dictionary.
 * CopyUnableInterceptFilesToRightPath records its progress in the patchFileCopySuccess registry
 * value, which it sets before it clears the temp folder and resets afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;
using UFIDA.U8.Framework.MultiDownloadService;

namespace peldavik.U8.IntelInstall.Patchsync.Common
{
    public static class Functions
    {
        /// <summary>
        /// Both keys are read under HKEY_LOCAL_MACHINE; SmartGuidKey is a subkey of InstallKey.
        /// </summary>
        public const string InstallKey = @"SOFTWARE\Selsaro\WF\V8.700\Install";
        public const string SmartGuidKey = InstallKey + @"\SmartGuid";

        // 客户端U8安装路径
        public static string GetU8InstallPath()
        {
            return PathInfo.ProductPath;
        }

        // 下载的无法拦截文件在放到正确位置之前所在的临时目录
        public static string TempDir
        {
            get { return GetU8InstallPath() + @"\SmartClient\PatchTemp"; }
        }

        public static bool IsTempDirExistFiles()
        {
            // True only when the folder exists and holds at least one file at any depth; a tree of
            // empty subfolders counts as empty.
            return Directory.Exists(TempDir) && Directory.GetFiles(TempDir, "*", SearchOption.AllDirectories).Length > 0;
        }

        public static void CreatePathDirectory(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        public static object GetRegistryValue(string key, string name)
        {
            using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(key))
            {
                // Yields null both when the key is missing and when the key exists without that
                // value name.
                return subKey == null ? null : subKey.GetValue(name);
            }
        }

        // 客户端最后一次同步的服务端补丁guid
        public static string GetPatchGuid()
        {
            // The as-cast yields null when the value is missing or is not stored as a string.
            return GetRegistryValue(SmartGuidKey, "SmartClient") as string;
        }

        // 智能客户端：存在已安装状态库
        public static bool IsSmartClient()
        {
            return File.Exists(GetU8InstallPath() + @"\SmartClient\InstalledState.db");
        }

        // 传统纯客户端：安装项OnlyClient的值为1
        public static bool IsOnlyClient()
        {
            // Convert.ToString turns a missing value into an empty string, which gives false; a
            // numeric 1 also converts to "1" and gives true.
            return Convert.ToString(GetRegistryValue(InstallKey, "OnlyClient")) == "1";
        }

        public static string GetStartU8CmdLine(string strAccId, string strUserID, string strPassword, string strDateTime, string strAppServer, string strLanguage)
        {
            // Each value is wrapped in double quotes and separated by one space, e.g. "001" and
            // "demo" start the line as "001" "demo".
            return string.Format("\"{0}\" \"{1}\" \"{2}\" \"{3}\" \"{4}\" \"{5}\"", strAccId, strUserID, strPassword, strDateTime, strAppServer, strLanguage);
        }

        public static string ConvertToBase64String(string s)
        {
            // Encodes the UTF-8 bytes, e.g. "ab" becomes "YWI=".
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        }

        public static void KillUnableInterceptFilesSync()
        {
            // Kills every running process with this name and waits for each one to exit before it
            // moves on to the next.
            foreach (Process process in Process.GetProcessesByName("UnableInterceptFilesSync"))
            {
                Trace.WriteLine("结束进程：" + process.Id);
                process.Kill();
                process.WaitForExit();
            }
        }

        // 从应用服务器下载folder目录下的文件到本地相同目录
        public static bool DownloadFiles(string strAppServer, string folder, out string errMsg, params string[] files)
        {
            errMsg = string.Empty;
            // Begin makes every download in the loop reuse one channel; the finally block's End
            // closes it on success, on early return and on an exception.
            ServiceCallSrv.Begin();
            try
            {
                foreach (string file in files)
                {
                    // The same relative path is used on the server and locally, e.g. folder "bin"
                    // and file "A.dll" fetch bin\A.dll into <install root>\bin\A.dll.
                    string relativePath = folder + @"\" + file;
                    if (!ServiceCallSrv.DownloadFileFromU8AppServer(strAppServer, relativePath, GetU8InstallPath() + @"\" + relativePath, false, out errMsg))
                    {
                        // Stops at the first failure with that call's errMsg; files already
                        // fetched stay on disk and later ones are not attempted.
                        return false;
                    }
                }
                return true;
            }
            finally
            {
                ServiceCallSrv.End();
            }
        }

        // 把临时目录下的文件放到安装目录下的相同位置，然后清空临时目录
        public static bool CopyUnableInterceptFilesToRightPath(string strAccId, string strUserID, string strPassword, string strDateTime, string strAppServer, string strLanguage, IntPtr hWnd, out string errMsg)
        {
            errMsg = string.Empty;
            string tempDir = TempDir;
            // With no temp folder there is nothing to move, which counts as success.
            if (!Directory.Exists(tempDir))
            {
                return true;
            }
            try
            {
                string root = GetU8InstallPath();
                foreach (string file in Directory.GetFiles(tempDir, "*", SearchOption.AllDirectories))
                {
                    // TempDir has no trailing separator, so the relative path keeps its leading
                    // backslash, e.g. PatchTemp\bin\X.dll gives \bin\X.dll and the target becomes
                    // <root>\bin\X.dll.
                    string relativePath = file.Substring(tempDir.Length);
                    // Skips only PatchFilesInfo.xml at the top of the temp folder; a file of that
                    // name in a subfolder is still copied.
                    if (relativePath.TrimStart('\\', '/').Equals("PatchFilesInfo.xml", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    string target = root + relativePath;
                    CreatePathDirectory(Path.GetDirectoryName(target));
                    Trace.WriteLine("复制文件：" + file + " -> " + target);
                    // Overwrites any file already at the target.
                    File.Copy(file, target, true);
                }
                // 文件已复制但临时目录还没清空时为1
                if (!ServiceCallSrv.WriteRegistry(SmartGuidKey, "patchFileCopySuccess", "1", out errMsg))
                {
                    return false;
                }
                // The recursive delete also removes the skipped PatchFilesInfo.xml; if it throws,
                // the catch returns false and the flag stays at "1".
                Directory.Delete(tempDir, true);
                return ServiceCallSrv.WriteRegistry(SmartGuidKey, "patchFileCopySuccess", "0", out errMsg);
            }
            catch (Exception ex)
            {
                // Files copied before the failure remain in the install root.
                errMsg = ex.Message;
                Trace.WriteLine("复制无法拦截的文件异常：" + ex.Message + ex.StackTrace);
                return false;
            }
        }

        public static DataSet GetDataSetFromXml(string xml)
        {
            DataSet ds = new DataSet();
            using (StringReader reader = new StringReader(xml))
            {
                // ReadXml infers the tables and columns from the XML itself, and every value comes
                // back as a string.
                ds.ReadXml(reader);
            }
            return ds;
        }

        // 路径作为键时不区分大小写
        public static Dictionary<string, string> ConvertDataRowsToDic(DataRow[] rows, string keyColumn, string valueColumn)
        {
            // Keys such as "BIN\A.dll" and "bin\a.dll" collide, and only the first row for a key
            // is kept; a DBNull value becomes an empty string through ToString.
            Dictionary<string, string> dic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow row in rows)
            {
                string key = row[keyColumn].ToString();
                if (!dic.ContainsKey(key))
                {
                    dic.Add(key, row[valueColumn].ToString());
                }
            }
            return dic;
        }

        public static void WriteLog()
        {
            // Only flushes buffered Trace output to its listeners; it writes nothing itself.
            Trace.Flush();
        }
    }
}
