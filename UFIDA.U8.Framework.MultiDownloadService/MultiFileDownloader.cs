/*
 * Serves files to remote callers as byte arrays. It returns whole files under the root folder, and
 * sizes, timestamps and byte ranges of files under the product folder. Each public method resolves
 * the requested name the same way. It prefixes the base folder and swaps in the system or Windows
 * folder when the name starts with a marker prefix. PathInfo.CheckInFolder then rejects any result
 * outside that folder before the disk is read. Both base folders are copied from PathInfo once, in
 * the static constructor, and shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SelsaRo.U8.Framework.ServiceMarkable;

namespace UFIDA.U8.Framework.MultiDownloadService {
    [ServiceVisibleAttribute(true)]
    public class MultiFileDownloader : IMultiDownloadServiceCode {
        #region IMultiDownloadServiceCode 成员

        //根目录
        internal static string RootPath = string.Empty;
        internal static string productPath = string.Empty;

        /// <summary>
        /// Runs once per process; if reading ProductPath throws, the type fails to initialize and
        /// every later use of it fails too.
        /// </summary>
        static MultiFileDownloader() {
            productPath = PathInfo.ProductPath;
            RootPath = PathInfo.RootPath;
        }

        public byte[] Download(string targetFile) {
            // Plain concatenation onto RootPath, which ends in a backslash, e.g. "a\b.dll" becomes
            // the root folder followed by a\b.dll.
            string filePath = RootPath + targetFile;
            if(PathInfo.IsSystemDirectory(targetFile))
                filePath = PathInfo.GetSystemPath(targetFile);
            else if(PathInfo.IsWindowsDirectory(targetFile))
                filePath = PathInfo.GetWindowsPath(targetFile);
            // Must come after the prefix swap so the check sees the final path; it throws instead
            // of returning a flag, so reaching the read means the path passed.
            PathInfo.CheckInFolder(targetFile, filePath, RootPath);
            return GetFileAllBytes(filePath, targetFile);
        }
        /// <summary>
        /// Returns null when the file does not exist; otherwise a one-entry dictionary keyed by the
        /// file's timestamps, with the size in bytes as the value.
        /// </summary>
        public Dictionary<string, long> GetFileLength(string targetFile) {
            Dictionary<string,long> dic=null;
            string filePath = productPath + targetFile;
            if(PathInfo.IsSystemDirectory(targetFile))
                filePath = PathInfo.GetSystemPath(targetFile);
            else if(PathInfo.IsWindowsDirectory(targetFile))
                filePath = PathInfo.GetWindowsPath(targetFile);
            PathInfo.CheckInFolder(targetFile, filePath, productPath);
            if(File.Exists(filePath)) {
                FileInfo fileInfo = new FileInfo(filePath);
                System.DateTime creationFile = File.GetCreationTime(filePath);
                System.DateTime writeFile = File.GetLastWriteTime(filePath);
                System.DateTime accessFile = File.GetLastAccessTime(filePath);
                // Local creation, last-write and last-access times, each formatted as yyyy-MM-dd
                // HH:mm:ss in 24-hour form, joined by '&'.
                string dt=creationFile.ToString("yyyy-MM-dd HH:mm:ss") + "&" + writeFile.ToString("yyyy-MM-dd HH:mm:ss") + "&" + accessFile.ToString("yyyy-MM-dd HH:mm:ss");
                if(!string.IsNullOrEmpty(dt)) {
                    dic=new Dictionary<string, long>();
                    dic.Add(dt, fileInfo.Length);
                }
            }
            return dic;
        }
        /// <summary>
        /// Reads one chunk of a file resolved against productPath, not RootPath, so a caller can
        /// fetch a large file piece by piece by advancing the offset itself.
        /// </summary>
        public byte[] AutoDownload(string targetFile, long offset, long length) {
            string filePath = productPath + targetFile;
            if(PathInfo.IsSystemDirectory(targetFile))
                filePath = PathInfo.GetSystemPath(targetFile);
            else if(PathInfo.IsWindowsDirectory(targetFile))
                filePath = PathInfo.GetWindowsPath(targetFile);
            PathInfo.CheckInFolder(targetFile, filePath, productPath);
            return GetFilePartBytes(filePath, offset, length);
        }

        #endregion
        #region private method
        private byte[] GetFileAllBytes(string filePath, string targetFile) {
            if(!File.Exists(filePath))
                throw new Exception("指定的文件不存在. 文件名:" + filePath);


            return File.ReadAllBytes(filePath);

        }
        //返回从文件的任意位置,读取指定的长度
        private byte[] GetFilePartBytes(string filePath, long offset, long length) {
            if(!File.Exists(filePath))
                throw new Exception("指定的文件不存在. 文件名:" + filePath);
            //文件流
            FileStream filestream = null;
            long len=length;
            FileInfo info=new FileInfo(filePath);
            // An offset at or past the end yields null, not an empty array; a range running past
            // the end is shortened, e.g. a 100-byte file with offset 80 and length 50 gives len
            // 20.
            if(info.Length<=offset) {
                return null;
            } else if(info.Length<offset+length) {
                len=info.Length-offset;
            }

            //保存文件流的字节数组
            byte[] dataBytes = new byte[len];


            //读取文件操作
            try {
                //读取文件到文件流
                filestream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                //从文件的任意位置开始读取
                filestream.Seek(offset, SeekOrigin.Begin);
                //读取文件,同时记录文件中字节数
                int count = filestream.Read(dataBytes, 0, (int)len);//此方法的返回值是实际读取的字节数

            } catch(Exception e) {
                throw e;
            } finally {
                // Closes the stream on every path, including when Seek or Read throws.
                if(filestream!=null)
                    filestream.Close();
            }
            //返回文件流的字节数组
            return dataBytes;
        }


        /// <summary>
        /// 从待下载的数据中获得AssemblyName，总装件下载路径
        /// </summary>
        /// <param name="targetFile"></param>
        /// <returns></returns>
        private string getAssemblyPath(string targetFile) {
            string path = "";
            /*
             * 总装件默认放在装配件组成的装配件的根目录中，总装件的名字也
             * 和装配件的名字与用户在开发平台服务注册填写的名字一致
             * 如：AssemblynName/1.zip
             */
            try {
                // Keeps everything up to and including the last '/', e.g. "Asm/1.zip" gives
                // "Asm/"; with no '/', LastIndexOf returns -1, so Remove(0) yields an empty
                // string.
                path = targetFile.Remove(targetFile.LastIndexOf("/") + 1);
            } catch(Exception err) {
                throw new Exception("AssemblyName格式不对." + err.Message);
            }

            return path;
        }

        /// <summary>
        /// Returns the text after the last '/', e.g. "Asm/1.zip" gives "1.zip", or the whole name
        /// when there is no '/'; a trailing '/' gives an empty string, and a null name ends up as
        /// the wrapped exception.
        /// </summary>
        private string GetAssemblyName(string assemblyName) {
            string strAssemblyName = string.Empty;
            try {
                //转换指定到服务器端可以解析的字符串
                if(assemblyName.Contains("/")) {
                    int location = assemblyName.LastIndexOf('/');
                    strAssemblyName = assemblyName.Substring(location + 1);
                } else {
                    strAssemblyName = assemblyName;
                }
                return strAssemblyName;
            } catch(Exception err) {
                throw new Exception("AssemblyName格式不对。LoadRefConfigFile(" + assemblyName + ")." + err.Message);
            }
        }

        #endregion
    }
}
