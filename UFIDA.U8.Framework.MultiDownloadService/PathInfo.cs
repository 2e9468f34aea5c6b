/*
 * Works out where served files live. That is the product install folder, read from a registry
 * value under HKEY_LOCAL_MACHINE, a root subfolder beneath it, or the system or Windows folder
 * chosen by a path prefix. The install folder is cached in a static field after the first
 * successful read. CheckInFolder runs both the expected folder and the resolved file through
 * Path.GetFullPath, so segments such as .. are collapsed before the two are compared.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace UFIDA.U8.Framework.MultiDownloadService
{
	public static class PathInfo
	{		
		public static string ProductPath{
			get{
				// The registry is read only while the cache is empty, which includes after an
				// earlier read threw.
				if (!string.IsNullOrEmpty(productPath))return productPath;
				
				RegistryKey hklm = Registry.LocalMachine; //项的基本名称
				string subKeyName = @"SOFTWARE\Selsaro\WF\V8.700\Install\CurrentInstPath";
				RegistryKey subKey = hklm.OpenSubKey(subKeyName);
				if (subKey == null) throw new Exception("读取u8路径失败.");
				// The key's default, unnamed value must be a string; any other kind counts as
				// failure, and the key is closed before throwing.
				if (subKey.GetValueKind("") != RegistryValueKind.String) {
					subKey.Close(); throw new Exception("读取u8路径失败.");
				}

				productPath = (string)subKey.GetValue("");
				subKey.Close();
				return productPath;
			}
		}
	
		public static string RootPath {
			get{
				return ProductPath + @"\U8SL\";
			}
		}

        private static string productPath = string.Empty;

        //在路径的前面加 \SystemFolder代表一个系统的目录(C:\Windows\System32)
        private static string SYSTEMPREFIX = "\\SystemFolder";
        //在路径的前面加 \WindowsFolder代表一个系统的目录(C:\Windows)
        private static string WINDOWPREFIX = "\\WindowsFolder";

        public static string GetSystemPath(string path) {
            // A bare prefix with nothing after it is returned unchanged; otherwise the remainder,
            // e.g. \x.dll from \SystemFolder\x.dll, is appended after the system directory and a
            // backslash.
            if (IsSystemDirectory(path) && path.Length > SYSTEMPREFIX.Length) {
                return System.Environment.SystemDirectory + "\\" + path.Substring(SYSTEMPREFIX.Length);
            }
            return path;
        }

        public static string GetWindowsPath(string path) {
            if (IsWindowsDirectory(path) && path.Length > WINDOWPREFIX.Length) {
                // The Windows folder is taken as the parent of the system directory.
                return Path.GetDirectoryName(System.Environment.SystemDirectory) + "\\" + path.Substring(WINDOWPREFIX.Length);
            }
            return path;
        }

        public static bool IsSystemDirectory(string path) {
            // Matching ignores case, so \systemfolder is recognized too.
            if (path.StartsWith(SYSTEMPREFIX, StringComparison.CurrentCultureIgnoreCase)) {
                return true;
            }
            return false;
        }

        public static bool IsWindowsDirectory(string path) {
            if (path.StartsWith(WINDOWPREFIX, StringComparison.CurrentCultureIgnoreCase)) {
                return true;
            }
            return false;
        }

        //文件解析后须留在其目录之下：系统目录、Windows目录或rootPath
        public static void CheckInFolder(string targetFile, string filePath, string rootPath) {
            string folder = IsSystemDirectory(targetFile) ? System.Environment.SystemDirectory
                : IsWindowsDirectory(targetFile) ? Path.GetDirectoryName(System.Environment.SystemDirectory) : rootPath;
            // The trailing separator makes the match stop at a folder boundary, so a sibling such
            // as U8SLX is not taken as inside U8SL; case is ignored, as in Windows paths.
            string root = Path.GetFullPath(folder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(filePath).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new Exception("指定的文件不在其目录之下. 文件名:" + targetFile);
        }

	}
}
