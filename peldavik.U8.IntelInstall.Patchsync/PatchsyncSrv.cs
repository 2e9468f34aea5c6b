/*
 * Checks whether this client's patch set differs from the application server's and, if so, brings
 * the client up to date. SyncPatchFiles fetches the server's patch guid, and IsNeedSyncPatch
 * compares it with the local guid. If no sync is needed but the temp directory still holds files,
 * a registry flag decides between finishing the file copy and wiping that directory. Otherwise
 * ModifyClientEnvironment prepares the client before FrmPatchsync runs the sync. Every failure is
 * reported through the "errmsg" entry of extendInfo along with a false result.
 */
using System;
using System.Collections.Generic;
using peldavik.U8.IntelInstall.Patchsync.Common;
using System.Windows.Forms;
using System.Diagnostics;
namespace peldavik.U8.IntelInstall.Patchsync
{
    public class PatchsyncSrv
    {
        /// <summary>
        /// 修改客户端注册表项和删除最新补丁的一些文件
        /// </summary>
        /// <param name="strAccId"></param>
        /// <param name="strUserID"></param>
        /// <param name="strPassword"></param>
        /// <param name="strDateTime"></param>
        /// <param name="strAppServer"></param>
        /// <param name="strLanguage"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        private static bool ModifyClientEnvironment(string strAccId, string strUserID, string strPassword, string strDateTime, string strAppServer, string strLanguage, out string errMsg)
        {
            // The login arguments are joined into one command line and then Base64-encoded, so
            // they travel to the helper executable as a single argument.
            string parameter = Functions.GetStartU8CmdLine(strAccId, strUserID, strPassword, strDateTime, strAppServer, strLanguage);
            parameter = Functions.ConvertToBase64String(parameter);

            //先杀掉以前处理无法拦截文件的进程，确保无法拦截的exe是最新的
            Functions.KillUnableInterceptFilesSync();

            Trace.WriteLine("开始同步无法拦截文件的exe");
            // The three files are fetched from the server's SmartClient folder; if the download
            // fails, errMsg already holds the reason and is passed back unchanged.
            if (!Functions.DownloadFiles(strAppServer, "SmartClient", out errMsg, "UnableInterceptFilesSync.exe", "UnableInterceptFilesSync.exe.config", "peldavik.U8.SmartClient.Handle.dll"))
            {
                return false;
            }
            Trace.WriteLine("同步无法拦截文件的exe结束");

            //客户端修改环境检查
            if (!ServiceCallSrv.StartProgram(Functions.GetU8InstallPath() + @"\SmartClient\UnableInterceptFilesSync.exe", out errMsg, "modifyclientenvironment", parameter, strAppServer, strUserID, strPassword, strDateTime, strAppServer, strLanguage))
            {
                return false;
            }

            // Success here means only that the helper program was started through ServiceCallSrv;
            // the patch files themselves are synced later by the dialog.
            return true;
        }

        /// <summary>
        /// 同步最新补丁
        /// </summary>
        /// <param name="strAccId"></param>
        /// <param name="strUserID"></param>
        /// <param name="strPassword"></param>
        /// <param name="strDateTime"></param>
        /// <param name="strAppServer"></param>
        /// <param name="strLanguage"></param>
        /// <returns></returns>
        public static bool SyncPatchFiles(string strAccId, string strUserID, string strPassword, string strDateTime, string strAppServer, string strLanguage, Dictionary<string, string> extendInfo)
        {
            Trace.WriteLine("SyncPatchFiles begin");
            Trace.WriteLine("strAccId:" + strAccId);
            Trace.WriteLine("strUserID:" + strUserID);
            Trace.WriteLine("strDateTime:" + strDateTime);
            Trace.WriteLine("strAppServer:" + strAppServer);
            Trace.WriteLine("strLanguage:" + strLanguage);

            // extendInfo must not be null and must not already contain "errmsg" on entry, because
            // Dictionary.Add throws on a duplicate key.
            string errMsg = string.Empty;
            try
            {
                #region 获取服务端打完补丁后的注册表guid

                Trace.WriteLine("开始获取服务端打完补丁后的注册表guid");
                // The proxy connects to the application server over net.tcp on port 4522. The same
                // client is reused below for the pending-rename check and is also handed to the
                // dialog.
                Service.GetAppServerPatchFileInfoSrvClient client = new Service.GetAppServerPatchFileInfoSrvClient(strAppServer);

                Trace.WriteLine("GetAppServerPatchFileInfoSrvClient:START");
                string serverGuid = client.GetAppServerPatchGuid();
                Trace.WriteLine("获取服务端打完补丁后的注册表guid结束，guid=" + serverGuid);

                string tempDir = Functions.TempDir;

                // Sync is skipped only when IsNeedSyncPatch returns false. Even then, files left
                // in the temp directory mean an earlier sync did not finish cleanly.
                if (!IsNeedSyncPatch(serverGuid))
                {
                    if (Functions.IsTempDirExistFiles())
                    {
                        object val = Functions.GetRegistryValue("SOFTWARE\\Selsaro\\WF\\V8.700\\Install\\SmartGuid", "patchFileCopySuccess");
                        // A missing registry value counts as 0, the same as a copy that has not
                        // succeeded yet, so the copy step is run again.
                        int copySuccess = val == null ? 0 : Convert.ToInt32(val);
                        if (copySuccess == 0)
                        {
                            if (!Functions.CopyUnableInterceptFilesToRightPath(strAccId, strUserID, strPassword, strDateTime, strAppServer, strLanguage, IntPtr.Zero, out errMsg))
                            {
                                extendInfo.Add("errmsg", errMsg);
                                return false;
                            }
                            return true;
                        }
                        else
                        {
                            //恢复状态
                            int index = 0;
                            // The temp directory is deleted with up to three attempts, 500 ms
                            // apart: the first two failures set index to 1 and 2 and retry, and
                            // the third sets it to 3, which gives up. After a successful delete
                            // the loop breaks and execution falls through to the full sync below,
                            // rather than returning.
                            while (true)
                            {
                                try
                                {
                                    Trace.WriteLine("补丁同步环境出现了问题，尝试恢复补丁同步的初始环境开始");
                                    Trace.WriteLine("清除临时目录下及其所有文件");
                                    if (System.IO.Directory.Exists(tempDir))
                                    {
                                        System.IO.Directory.Delete(tempDir, true);
                                    }

                                    Trace.WriteLine("补丁同步环境出现了问题，尝试恢复补丁同步的初始环境结束");

                                    break;
                                }
                                catch (Exception ex)
                                {
                                    index++;
                                    if (index > 2)
                                    {
                                        // After the last failed attempt, a new random guid is
                                        // written to the SmartClient value. If that write fails,
                                        // errMsg is replaced with the manual registry step, so the
                                        // instructions built next start with whatever errMsg holds
                                        // at that point.
                                        if (!ServiceCallSrv.WriteRegistry("SOFTWARE\\Selsaro\\WF\\V8.700\\Install\\SmartGuid", "SmartClient", Guid.NewGuid().ToString(), out errMsg))
                                        {
                                            Trace.WriteLine("恢复补丁同步的初始环境,写入注册表错误:" + errMsg);
                                            errMsg = "清空注册表路径HKEY_LOCAL_MACHINE\\SOFTWARE\\Selsaro\\WF\\V8.700\\Install\\SmartGuid项SmartClient的值；\n";
                                        }
                                        errMsg = "补丁同步环境出现了问题，并且尝试恢复补丁同步的初始环境失败，请按以下步骤手工恢复：\n" + errMsg;
                                        errMsg += string.Format("删除目录{0}下所有文件；\n", tempDir);
                                        errMsg += string.Format("删除文件{0}。", Functions.GetU8InstallPath() + "\\smartclient\\PatchInstalledInfos.db");
                                        extendInfo.Add("errmsg", errMsg);
                                        Trace.WriteLine("尝试恢复补丁同步的初始环境异常：" + ex.Message + ex.StackTrace);
                                        return false;
                                    }
                                    System.Threading.Thread.Sleep(500);
                                }
                            }
                        }
                    }
                    else
                    {
                        return true;
                    }
                }

                #endregion

                #region 修改客户端注册表项和删除最新补丁的一些文件
                // This makes a second remote call and reads the part of the reply after the
                // "(####)" separator; a value of "1" means the server still has file renames
                // waiting for a reboot.
                if (client.IsPendingFileRenameOperations())
                {
                    extendInfo.Add("errmsg", "应用服务器更新了U8的补丁，但是还没有重新启动，请联系管理员重启应用服务器。\n如果重启服务器后依然无法登录，请联系管理员清空应用服务器注册表HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Session Manager: PendingFileRenameOperations的值。");
                    return false;
                }

                if (!ModifyClientEnvironment(strAccId, strUserID, strPassword, strDateTime, strAppServer, strLanguage, out errMsg))
                {
                    extendInfo.Add("errmsg", errMsg);
                    return false;
                }

                #endregion

                // The dialog is given serverGuid, the guid read at the start. Any result other
                // than DialogResult.No counts as success.
                using (FrmPatchsync frm = new FrmPatchsync(strAccId, strUserID, strPassword, strDateTime, strAppServer, strLanguage, client, serverGuid))
                {
                    var re = frm.ShowDialog();
                    if (DialogResult.No == re)
                    {
                        extendInfo.Add("errmsg", frm.ErrMsg);
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failed remote call, is reported as its message alone,
                // without the stack trace.
                extendInfo.Add("errmsg", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 服务端U8安装的补丁集和本地客户端U8安装的补丁集是否相同
        /// </summary>
        /// <returns></returns>
        static bool IsNeedSyncPatch(string appServerGuid)
        {
            //不是智能客户端
            if (!Functions.IsSmartClient() && !Functions.IsOnlyClient())
            {
                // Installations that are neither smart clients nor client-only are never synced,
                // whatever their guid.
                Trace.WriteLine("既不是智能客户端又不是传统纯客户端不需要补丁同步");
                return false;
            }

            //相同
            if (Functions.GetPatchGuid() == appServerGuid)
            {
                // The comparison is an ordinal, case-sensitive string match, so guids that differ
                // only in letter case still trigger a sync.
                Trace.WriteLine("服务端打完补丁后的guid和客户端的guid一致，不需要同步补丁");
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Pairs a success flag with an error message; it has no behavior of its own.
    /// </summary>
    class Result
    {
        public Result()
        { }
        public bool IsSuccess { get; set; }
        public string ErrMsg { get; set; }

    }
}
