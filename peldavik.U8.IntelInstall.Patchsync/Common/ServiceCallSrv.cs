/*
 * Performs the client's side effects: it writes HKLM registry values, runs a program and waits for
 * it, and downloads files from the app server. The downloads run over net.tcp, reusing the
 * patch-information client's binding on port 4523. Download state lives in three static fields
 * shared by the whole process. The channel is created lazily by the first download. It stays open
 * between Begin and End, and otherwise it is closed after each file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Microsoft.Win32;
using UFIDA.U8.Framework.MultiDownloadService;
using peldavik.U8.IntelInstall.Patchsync.Service;

namespace peldavik.U8.IntelInstall.Patchsync.Common
{
    public static class ServiceCallSrv
    {
        // 下载服务的端口，与补丁信息服务的4522不同
        public const int DownloadPort = 4523;
        // 每次下载的字节数
        const long PartLength = 1024 * 1024;

        /// <summary>
        /// Set only by Begin and cleared by End; while false, each download closes its channel when
        /// it finishes.
        /// </summary>
        static bool _shared;
        /// <summary>
        /// _factory and _channel are set together in DownloadFileFromU8AppServer and cleared
        /// together by CloseChannel.
        /// </summary>
        static ChannelFactory<IMultiDownloadServiceCode> _factory;
        static IMultiDownloadServiceCode _channel;

        public static bool WriteRegistry(string key, string name, string value, out string errMsg)
        {
            errMsg = string.Empty;
            try
            {
                // CreateSubKey opens or creates the key, and a string value is stored as REG_SZ.
                using (RegistryKey subKey = Registry.LocalMachine.CreateSubKey(key))
                {
                    subKey.SetValue(name, value);
                }
                return true;
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                return false;
            }
        }

        // 启动程序并等待其结束
        public static bool StartProgram(string exe, out string errMsg, params string[] args)
        {
            errMsg = string.Empty;
            try
            {
                // Each argument is quoted and the arguments are joined by spaces, e.g. "a" and "b
                // c" give "a" "b c"; no shell is used.
                ProcessStartInfo info = new ProcessStartInfo(exe, string.Join(" ", args.Select(a => "\"" + a + "\"")));
                info.UseShellExecute = false;
                using (Process process = Process.Start(info))
                {
                    // Blocks until the program ends; any non-zero exit code turns into false with
                    // that code in errMsg.
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        errMsg = string.Format("程序{0}执行失败，返回值：{1}", exe, process.ExitCode);
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Start failures such as a missing executable are also reported as false rather
                // than thrown.
                errMsg = string.Format("启动程序{0}失败：{1}", exe, ex.Message);
                return false;
            }
        }

        // 下载服务的地址，绑定与补丁信息服务相同
        public static ChannelFactory<IMultiDownloadServiceCode> CreateDownloadFactory(string appServer)
        {
            GetAppServerPatchFileInfoSrvClient client = new GetAppServerPatchFileInfoSrvClient(appServer);
            return new ChannelFactory<IMultiDownloadServiceCode>(client.Endpoint.Binding, new EndpointAddress("net.tcp://" + appServer + ":" + DownloadPort + "/MultiDownloadService/"));
        }

        // Begin和End之间的下载共用一个通道
        public static void Begin()
        {
            // Only sets the flag; no channel is opened until a download needs one.
            _shared = true;
        }

        public static void End()
        {
            _shared = false;
            // Closes the channel even if no download ran.
            CloseChannel();
        }

        static void CloseChannel()
        {
            if (_factory != null)
            {
                try
                {
                    _factory.Close();
                }
                catch (Exception)
                {
                    // Abort tears the factory down without waiting when Close fails, and the
                    // fields are reset either way.
                    _factory.Abort();
                }
            }
            _factory = null;
            _channel = null;
        }

        // 从应用服务器安装目录下载文件到localFile
        public static bool DownloadFileFromU8AppServer(string appServer, string file, string localFile, bool isAssembly, out string errMsg)
        {
            errMsg = string.Empty;
            // Makes the path start with exactly one backslash, e.g. "bin\A.dll" and "\\bin\A.dll"
            // both become "\bin\A.dll".
            string targetFile = @"\" + file.TrimStart('\\');
            try
            {
                // While a channel is open, the appServer passed to later calls is not used.
                if (_channel == null)
                {
                    _factory = CreateDownloadFactory(appServer);
                    _channel = _factory.CreateChannel();
                }
                Dictionary<string, long> fileInfo = _channel.GetFileLength(targetFile);
                // The service answers null for a file it does not have.
                if (fileInfo == null)
                {
                    errMsg = "应用服务器上不存在文件：" + targetFile;
                    return false;
                }
                // Only the value of the first entry, the byte length, is used; the key is ignored.
                long length = fileInfo.Values.First();
                Functions.CreatePathDirectory(Path.GetDirectoryName(localFile));
                // FileMode.Create truncates or creates the file before any data arrives, so a
                // failure part-way leaves a partial file.
                using (FileStream stream = new FileStream(localFile, FileMode.Create, FileAccess.Write))
                {
                    // Sends one request per started mebibyte, e.g. 2.5 MiB needs offsets 0, 1 MiB
                    // and 2 MiB; a length of zero sends none and leaves an empty file.
                    for (long offset = 0; offset < length; offset += PartLength)
                    {
                        byte[] part = _channel.AutoDownload(targetFile, offset, PartLength);
                        // Writes as many bytes as the part holds, so the shorter last part is
                        // handled.
                        stream.Write(part, 0, part.Length);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                errMsg = "下载文件" + targetFile + "失败：" + ex.Message;
                Trace.WriteLine(errMsg);
                // A failure closes the channel even while shared, so the next download within
                // Begin and End builds a fresh one.
                CloseChannel();
                return false;
            }
            finally
            {
                // Without Begin, the channel is closed after every file, whether the download
                // succeeded or failed.
                if (!_shared)
                {
                    CloseChannel();
                }
            }
        }
    }
}
