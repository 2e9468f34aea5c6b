/*
 * Shows a borderless progress window that brings the client's local patch records into line with
 * the application server, then moves downloaded files into place. Loading the form starts a
 * background worker, which calls the public SyncPatchFiles. That method merges the server's XML
 * file list with the client's own list. The private overload then downloads the files that cannot
 * be intercepted into the temp directory, queues SQL for two local data sources, runs that SQL and
 * finally writes the server's patch guid to the registry. Status text reaches the label through
 * Invoke and progress through ReportProgress, since the work runs off the UI thread. When the
 * worker ends, a failure closes the form with DialogResult.No and the message in ErrMsg; otherwise
 * the FormClosed handler runs the copy step and sets Yes or No from its outcome.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Windows.Forms;
using peldavik.U8.IntelInstall.Patchsync.Common;
using SkinSE;
using System.Xml;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using peldavik.U8.IntelInstall.Patchsync.Service;

namespace peldavik.U8.IntelInstall.Patchsync
{
    public partial class FrmPatchsync : Form
    {
        /// <summary>
        /// The account, user, password, date and language values are kept only to be passed to
        /// CopyUnableInterceptFilesToRightPath in FrmPatchsync_FormClosed.
        /// </summary>
        string _strAccId;
        string _strUserID;
        string _strPassword;
        string _strDateTime;
        /// <summary>
        /// App server name, used both by the sync in the worker and by the copy step after closing.
        /// </summary>
        string _strAppServer;
        string _strLanguage;
        /// <summary>
        /// Holds the failure message returned by ErrMsg; it stays empty after a fully successful
        /// run.
        /// </summary>
        string _errMsg = string.Empty;
        /// <summary>
        /// Service client that the sync asks for the server's patch file list as XML.
        /// </summary>
        GetAppServerPatchFileInfoSrvClient _client;
        /// <summary>
        /// Server patch guid, written to the registry only as the last step of a successful sync.
        /// </summary>
        string _strAppServerPatchGuid;
        public FrmPatchsync(string strAccId, string strUserID, string strPassword, string strDateTime, string strAppServer, string strLanguage, GetAppServerPatchFileInfoSrvClient client, string strAppServerPatchGuid)
        {
            InitializeComponent();
            _strAccId = strAccId;
            _strUserID = strUserID;
            _strPassword = strPassword;
            _strDateTime = strDateTime;
            _strAppServer = strAppServer;
            _strLanguage = strLanguage;
            _client = client;
            _strAppServerPatchGuid = strAppServerPatchGuid;
        }

        /// <summary>
        /// Meant to be read after the form closes: it is set from the worker's result when the sync
        /// fails, or from the copy step when that fails.
        /// </summary>
        public string ErrMsg
        {
            get { return _errMsg; }
        }

        /// <summary>
        /// Applies the skin, then starts the worker; RunWorkerAsync returns at once, so the form
        /// can show while DoWork runs.
        /// </summary>
        private void FrmPatchsync_Load(object sender, EventArgs e)
        {
            SkinSE_Net se = new SkinSE_Net();
            se.Init_NET(this, 1);
            backgroundWorker1.RunWorkerAsync();
        }

        // 提示信息由窗体线程设置，后台线程不能直接操作控件
        private void SetSyncInfo(string strInfo)
        {
            // Invoke waits until the UI thread has set the label, so status texts appear in the
            // order the worker sends them.
            Invoke(new Action(() => lblSyncInfo.Text = strInfo));
        }

        /// <summary>
        /// Called from the worker thread; ReportProgress works only because WorkerReportsProgress
        /// is set in the designer, and the value arrives in backgroundWorker1_ProgressChanged.
        /// </summary>
        private void ShowSyncInfoAndReportProgress(string strInfo, int percent)
        {
            SetSyncInfo(strInfo);
            backgroundWorker1.ReportProgress(percent);
        }

        // 转义SQL文本中的单引号
        private static string SqlText(object value)
        {
            // Doubles each single quote so the value can sit inside a quoted SQL literal, e.g.
            // O'Neil becomes O''Neil; a null value becomes an empty string through
            // Convert.ToString.
            return Convert.ToString(value).Replace("'", "''");
        }

        // 判断文件路径是否位于指定目录之下
        private static bool IsPathUnderDirectory(string baseDir, string filePath)
        {
            // The root gets exactly one trailing separator, so a sibling such as C:\Temp2\a.dll
            // does not count as under C:\Temp; an empty baseDir falls back to the root of the
            // current drive.
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? @"\" : baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Both paths are expanded first, so a name like ..\..\x.dll that climbs out of the
            // directory fails the prefix test; the comparison ignores case.
            return Path.GetFullPath(filePath).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Entry point run by the worker: every exception inside, including those from the private
        /// overload, is caught and turned into false plus its message.
        /// </summary>
        public bool SyncPatchFiles(string strAppServer, string strAppServerPatchGuid, out string errMsg)
        {
            errMsg = string.Empty;
            try
            {
                // Progress moves through 15, 20 and 25 during table creation, then 30 and 35
                // around the service call; the private overload continues from 40 up to 100.
                DataAccess.InitDataSource();
                Trace.WriteLine("如果不存在，创建表PatchInstalledFiles");
                ShowSyncInfoAndReportProgress("如果不存在，创建表PatchInstalledFiles", 15);
                DataAccess.CreatePatchInstalledFilesTable();


                Trace.WriteLine("如果不存在，创建表NewOrInterfaceChangeFiles");
                ShowSyncInfoAndReportProgress("如果不存在，创建表NewOrInterfaceChangeFiles", 20);
                DataAccess.CreateNewOrInterfaceChangeFilesTable();

                Trace.WriteLine("如果不存在，创建表NewOrInterfaceChangeRegistryFiles");
                ShowSyncInfoAndReportProgress("如果不存在，创建表NewOrInterfaceChangeRegistryFiles", 25);
                DataAccess.CreateNewOrInterfaceChangeRegistryFilesTable();
                // 首先调用服务从服务端获取所有的插件和路径及版本信息与本地的进行比较，得出要下载和处理的文件信息
                ShowSyncInfoAndReportProgress("开始调用wcf服务从服务端获取补丁文件信息", 30);
                // 从服务端获取各个文件的补丁信息
                Trace.WriteLine("开始调用wcf服务从服务端获取补丁文件信息");
                // Blocking service call made on the worker thread; an empty reply becomes an empty
                // DataSet below.
                string strServerPatchFilesInfo = _client.GetServerPatchFilesInfo();

                Trace.WriteLine("调用wcf服务从服务端获取补丁文件信息结束");
                ShowSyncInfoAndReportProgress("服务从服务端获取补丁文件信息结束", 35);

                // 将服务端的补丁文件信息转换为DataSet
                DataSet fileInfoDs = null;
                if (string.IsNullOrEmpty(strServerPatchFilesInfo))
                {
                    fileInfoDs = new DataSet();
                }
                else
                {
                    fileInfoDs = Functions.GetDataSetFromXml(strServerPatchFilesInfo);
                }

                // Case-insensitive dictionary passed to the client-side query; the loops below
                // look up paths among its keys and mark matched entries with the value "used".
                Dictionary<string, string> dicFromClient = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                DataTable clientPatchInfo = GetPatchFileInfoSrv.GetPatchFilesInfoFromClient(dicFromClient);
                if (clientPatchInfo != null)
                {
                    // With no server table, the client table itself becomes the file table and
                    // gains the version and flag columns the later code reads, all left empty.
                    if (fileInfoDs.Tables.Count == 0)
                    {
                        clientPatchInfo.Columns.Add("cPatchVersion");
                        clientPatchInfo.Columns.Add("cIsInerfaceChange");
                        clientPatchInfo.Columns.Add("cIsNewAdd");
                        fileInfoDs.Tables.Add(clientPatchInfo);
                    }
                    else
                    {
                        // 服务端返回的补丁同步文件信息
                        DataTable dtSync = fileInfoDs.Tables[0];
                        // Every server row gets "false" in the loop below. SyncUnloadPatch treats
                        // only rows whose bFromClient is "false" as the server's file list.
                        dtSync.Columns.Add("bFromClient");
                        string strPath = string.Empty;
                        // 检查服务端补丁文件同步信息表里的pach是否有时客户端的文件
                        foreach (DataRow rowNonIntercept in dtSync.Rows)
                        {
                            // A server file that the client list also holds is marked as not
                            // interceptable, so it takes the download path, and its client entry
                            // is flagged so it is not appended again.
                            strPath = rowNonIntercept["cPath"].ToString();
                            rowNonIntercept["bFromClient"] = "false";
                            if (dicFromClient.ContainsKey(strPath))
                            {
                                rowNonIntercept["cIsNotIntercept"] = "true";
                                dicFromClient[strPath] = "used";
                            }
                        }

                        // 无服务端补丁文件同步信息中的客户端文件插入到服务端补丁文件同步信息中
                        DataRow newRow;
                        // Unmatched client rows are appended by copying each column by name, so
                        // dtSync needs every column of the client table; the lower-cased lookup
                        // still matches because the dictionary ignores case.
                        foreach (DataRow row in clientPatchInfo.Rows)
                        {
                            // 如果第三方客户端补丁文件信息中的文件，在服务端补丁文件同步信息中不存在那么就复制到服务端补丁文件同步信息中
                            strPath = row["cPath"].ToString().ToLower();
                            // 已经使用的客户端补丁文件这里就跳过，不用再次添加了。
                            if (dicFromClient.ContainsKey(strPath) && (dicFromClient[strPath] == "used"))
                            {
                                continue;
                            }
                            newRow = dtSync.NewRow();
                            foreach (DataColumn dc in clientPatchInfo.Columns)
                            {
                                newRow[dc.ColumnName] = row[dc];
                            }
                            dtSync.Rows.Add(newRow);
                        }
                    }
                }
                // Only the first table is passed on; if neither the server XML nor the client
                // query supplied a table, this index throws and the catch below reports it.
                bool fResult = SyncPatchFiles(strAppServer, fileInfoDs.Tables[0], strAppServerPatchGuid, out errMsg);
                if (!fResult)
                {
                    return false;
                }
                return fResult;
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Each step appends SQL to the two lists instead of writing at once, so an early false
        /// return leaves all queued changes unwritten.
        /// </summary>
        private bool SyncPatchFiles(string strAppServer, DataTable fileInfoData, string strAppServerPatchGuid, out string errMsg)
        {
            errMsg = string.Empty;
            Trace.WriteLine("获取客户端补丁文件信息字典");
            // 获取客户端补丁文件信息字典
            Dictionary<string, string> clientPatchFileInfos = GetPatchFileInfoSrv.GetClientPatchFilesInfoDic();

            // Statements for the patch sync data source and for the installed state data source,
            // run in that order near the end.
            List<string> lstPatchSyncLastExecuteSql = new List<string>();
            List<string> lstInstalledStateLastExecuteSql = new List<string>();

            // 调用服务端服务同步无法拦截的文件到客户端临时目录
            ShowSyncInfoAndReportProgress("处理无法拦截的文件", 40);
            // Downloads come first; a download that exhausts its attempts ends the sync before
            // interceptable files are looked at.
            if (!SyncUnableInterceptPatchFiles(strAppServer, fileInfoData, clientPatchFileInfos, lstPatchSyncLastExecuteSql, out errMsg))
            {
                return false;
            }
            // Interceptable files are recorded only on a smart client; elsewhere the download pass
            // has already taken every row.
            if (Functions.IsSmartClient())
            {
                // 处理可以拦截的文件
                Trace.WriteLine("开始处理可以拦截的文件");
                ShowSyncInfoAndReportProgress("开始处理可以拦截的文件", 50);
                // 构造可以被拦截的文件数据源
                DataRow[] rows = fileInfoData.Select("cIsNotIntercept<>'true'");
                if (rows.Count() == 0)
                {
                    Trace.WriteLine("补丁同步时没有可以拦截的文件需要处理。");
                }
                else
                {
                    string strPath = string.Empty;
                    string strPatchVersion = string.Empty;
                    string strType;
                    // 用于存储是否存在相同路径，如果存在相同路径那么就跳过
                    Dictionary<string, string> dicPath = new Dictionary<string, string>();
                    // 无论是第一次同步还是增量同步
                    // 都将NewOrInterfaceChangeRegistryFiles中的数据清除掉后重新插入
                    lstPatchSyncLastExecuteSql.Add("DELETE FROM NewOrInterfaceChangeRegistryFiles;");

                    // Types that need registry entries; their rows also go into
                    // NewOrInterfaceChangeRegistryFiles. The type is trimmed and upper-cased
                    // first, so " net " matches NET.
                    List<string> lstType = new List<string>();
                    lstType.Add("COM");
                    lstType.Add("COMPLUS");
                    lstType.Add("NET");
                    lstType.Add("NETREGASM");
                    lstType.Add("NETBOTH");
                    lstType.Add("REGSERVER");
                    lstType.Add("REGSVR32");
                    lstType.Add("NOTUNINSTALLCOM");
                    // dicPath keeps only the first row per path for the PatchInstalledFiles and
                    // NewOrInterfaceChangeFiles statements; it uses the default comparer, so paths
                    // that differ in case count as distinct.
                    foreach (DataRow fileInfo in rows)
                    {
                        strPath = fileInfo["cPath"].ToString();
                        strPatchVersion = fileInfo["cPatchVersion"].ToString();
                        Trace.WriteLine("处理文件：" + strPath + "版本：" + strPatchVersion);
                        // 如果客户端存在，并且版本相同则跳过
                        if (clientPatchFileInfos.ContainsKey(strPath) && clientPatchFileInfos[strPath] == strPatchVersion)
                        {
                            Trace.WriteLine("文件：" + strPath + "客户端已经存在相同版本");
                            continue;
                        }

                        // The case-insensitive delete before each insert removes any earlier
                        // record for the same path, whatever its case, so one row per path
                        // remains.
                        if (!dicPath.ContainsKey(strPath))
                        {
                            // 客户端不存在或版本不同那么就覆盖
                            lstPatchSyncLastExecuteSql.Add(string.Format("Delete from PatchInstalledFiles where cPath='{0}' COLLATE NOCASE;", SqlText(strPath)));
                            lstPatchSyncLastExecuteSql.Add(string.Format("Insert into PatchInstalledFiles(cPath,cPatchVersion,cIsNotIntercept) values('{0}','{1}','{2}');", SqlText(strPath), SqlText(strPatchVersion), SqlText(fileInfo["cIsNotIntercept"])));
                            // 已安装里的也设置为未安装状态
                            lstInstalledStateLastExecuteSql.Add(string.Format("Delete from InstalledFiles where cPath='{0}' COLLATE NOCASE;", SqlText(strPath)));
                        }

                        // Only new or interface-changed files enter the change tables; a plain
                        // version change updates PatchInstalledFiles alone. Flags must equal the
                        // exact text "true".
                        if (fileInfo["cIsNewAdd"].ToString() == "true" || fileInfo["cIsInerfaceChange"].ToString() == "true")
                        {
                            strType = fileInfo["cType"].ToString().Trim().ToUpper();
                            if (!lstType.Contains(strType))
                            {
                                if (!dicPath.ContainsKey(strPath))
                                {
                                    lstPatchSyncLastExecuteSql.Add(string.Format("DELETE FROM NewOrInterfaceChangeFiles where cPath='{0}' COLLATE NOCASE;", SqlText(strPath)));
                                    lstPatchSyncLastExecuteSql.Add(string.Format("INSERT INTO NewOrInterfaceChangeFiles "
                                    + "(cFileName,cPath,cType,cDeployType,cVersion,cFilesuffix,cFileVersion) VALUES"
                                    + "('{0}','{1}','{2}','{3}','{4}','{5}','{6}');",
                                    SqlText(fileInfo["cFileName"]), SqlText(fileInfo["cPath"]), SqlText(fileInfo["cType"]), SqlText(fileInfo["cDeployType"]),
                                    SqlText(fileInfo["cVersion"]), SqlText(fileInfo["cFilesuffix"]), SqlText(fileInfo["cFileVersion"])));
                                }
                            }
                            else
                            {
                                if (!dicPath.ContainsKey(strPath))
                                {
                                    lstPatchSyncLastExecuteSql.Add(string.Format("DELETE FROM NewOrInterfaceChangeFiles where cPath='{0}' COLLATE NOCASE;", SqlText(strPath)));
                                    lstPatchSyncLastExecuteSql.Add(string.Format("INSERT INTO NewOrInterfaceChangeFiles "
                                    + "(cFileName,cPath,cType,cDeployType,cVersion,cFilesuffix,cFileVersion) VALUES"
                                    + "('{0}','{1}','{2}','{3}','{4}','{5}','{6}');",
                                    SqlText(fileInfo["cFileName"]), SqlText(fileInfo["cPath"]), SqlText(fileInfo["cType"]), SqlText(fileInfo["cDeployType"]),
                                    SqlText(fileInfo["cVersion"]), SqlText(fileInfo["cFilesuffix"]), SqlText(fileInfo["cFileVersion"])));
                                }

                                // Unlike the statements above, this insert is not guarded by
                                // dicPath, so each qualifying row adds an entry; e.g. two rows for
                                // one path with different ProgIDs give two registry entries.
                                lstPatchSyncLastExecuteSql.Add(string.Format("INSERT INTO NewOrInterfaceChangeRegistryFiles "
                                + "(cFileName,cPath,cType,cDeployType,cProgID,cProgInterfaceClassID,"
                                + "cProgName,cInterfaceName,cVersion,cVersionID,cFilesuffix,cFileVersion) VALUES"
                                + "('{0}','{1}','{2}','{3}','{4}','{5}',"
                                + "'{6}','{7}','{8}','{9}','{10}','{11}');",
                                SqlText(fileInfo["cFileName"]), SqlText(fileInfo["cPath"]), SqlText(fileInfo["cType"]), SqlText(fileInfo["cDeployType"]), SqlText(fileInfo["cProgID"]), SqlText(fileInfo["cProgInterfaceClassID"]),
                                SqlText(fileInfo["cProgName"]), SqlText(fileInfo["cInterfaceName"]), SqlText(fileInfo["cVersion"]), SqlText(fileInfo["cVersionID"]), SqlText(fileInfo["cFilesuffix"]), SqlText(fileInfo["cFileVersion"])));
                            }
                        }
                        // The path is marked only after all its statements are queued, so the
                        // first row of a path can emit inserts for both change tables.
                        if (!dicPath.ContainsKey(strPath))
                        {
                            dicPath.Add(strPath, "");
                        }
                    }

                    Trace.WriteLine("可以拦截的文件处理结束");
                }
            }

            // 处理服务端卸载了补丁的情况
            ShowSyncInfoAndReportProgress("开始处理服务端卸载了补丁的情况", 60);
            Trace.WriteLine("开始处理服务端卸载了补丁的情况");
            // Runs for every client type and compares against the client version map read at the
            // start of this method.
            SyncUnloadPatch(fileInfoData, clientPatchFileInfos, lstPatchSyncLastExecuteSql, lstInstalledStateLastExecuteSql);
            Trace.WriteLine("服务端卸载补丁的情况处理结束");

            // 完成补丁同步并更新本地补丁数据
            ShowSyncInfoAndReportProgress("服务端卸载补丁的情况处理结束，开始更新客户端补丁同步数据", 70);
            Trace.WriteLine("开始更新客户端补丁同步数据");
            if (lstPatchSyncLastExecuteSql.Count > 0)
            {
                // If this batch fails, the method returns before the installed state batch and the
                // registry write.
                if (!DataAccess.Excute(DataAccess.PatchSyncDataSource, lstPatchSyncLastExecuteSql))
                {
                    return false;
                }
            }
            Trace.WriteLine("结束更新客户端补丁同步数据");

            ShowSyncInfoAndReportProgress("结束更新客户端补丁同步数据，开始更新已安装文件数据", 80);
            Trace.WriteLine("开始更新已安装文件数据");
            // InstalledFiles statements run only on a smart client, which is also the only case in
            // which the interceptable pass queued them.
            if (lstInstalledStateLastExecuteSql.Count > 0 && Functions.IsSmartClient())
            {
                if (!DataAccess.Excute(DataAccess.InstalledStateDataSource, lstInstalledStateLastExecuteSql))
                {
                    return false;
                }
            }
            Trace.WriteLine("结束更新已安装文件数据");
            // 完成同步最后把guid写入，否则会导致同步了一半下次再同步时就会跳过同步
            ShowSyncInfoAndReportProgress("结束更新已安装文件数据，将服务端补丁guid及应用服务器名写入到客户注册表中", 90);
            Trace.WriteLine("将服务端补丁guid同步写入到客户注册表中");

            // Stores strAppServerPatchGuid as the SmartClient value under this key; on failure the
            // registry call's message becomes the sync error.
            if (!ServiceCallSrv.WriteRegistry("SOFTWARE\\Selsaro\\WF\\V8.700\\Install\\SmartGuid", "SmartClient", strAppServerPatchGuid, out errMsg))
            {
                Trace.WriteLine("写入注册表guid错误:" + errMsg);
                return false;
            }
            ShowSyncInfoAndReportProgress("将服务端补丁guid同步写入到客户注册表中结束", 100);
            return true;
        }

        // 同步客户端的补丁文件，对于同步服务端没有的但客户端存在的文件均删掉其记录
        private void SyncUnloadPatch(DataTable fileInfoData, Dictionary<string, string> clientPatchFileInfos, List<string> lstPatchSyncLastExecuteSql, List<string> lstInstalledStateLastExecuteSql)
        {
            // 获取服务端补丁文件信息
            Dictionary<string, string> serverPatchFileInfos = Functions.ConvertDataRowsToDic(fileInfoData.Select("bFromClient='false'"), "cPath", "cPatchVersion");
            // Each client path missing from the server map is queued for removal, e.g. a
            // target\x.dll recorded locally but absent from the server list loses its
            // PatchInstalledFiles row, and on a smart client its InstalledFiles row too.
            foreach (string path in clientPatchFileInfos.Keys)
            {
                if (!serverPatchFileInfos.ContainsKey(path))
                {
                    // 补丁文件同步信息需要立即删掉
                    lstPatchSyncLastExecuteSql.Add(string.Format("Delete from PatchInstalledFiles where cPath='{0}' COLLATE NOCASE;", SqlText(path)));
                    if (Functions.IsSmartClient())
                    {
                        // 已安装文件立即删掉
                        lstInstalledStateLastExecuteSql.Add(string.Format("Delete from InstalledFiles where cPath='{0}' COLLATE NOCASE;", SqlText(path)));
                    }
                }
            }
        }

        /// <summary>
        /// Downloads the rows that are not intercepted, queues their PatchInstalledFiles statements
        /// and saves the downloaded rows as PatchFilesInfo.xml in the temp directory; it returns
        /// false only when a download exhausts its attempts.
        /// </summary>
        private bool SyncUnableInterceptPatchFiles(string strAppServer, DataTable fileInfoData, Dictionary<string, string> clientPatchFileInfos, List<string> lstPatchSyncLastExecuteSql, out string errMsg)
        {
            errMsg = string.Empty;
            Trace.WriteLine("SyncUnableInterceptPatchFiles begin");
            SetSyncInfo("SyncUnableInterceptPatchFiles begin");
            // 构造无法被拦截的文件数据源
            DataRow[] rows;
            // On a smart client only rows marked not interceptable are downloaded; on any other
            // client every row is.
            if (Functions.IsSmartClient())
            {
                rows = fileInfoData.Select("cIsNotIntercept='true'");
            }
            else
            {
                rows = fileInfoData.Select("1=1");
            }
            List<DataRow> lstRow = new List<DataRow>();
            Trace.WriteLine("服务端无法拦截的文件个数：" + rows.Count().ToString());
            SetSyncInfo("服务端无法拦截的文件个数：" + rows.Count().ToString());
            if (rows.Count() > 0)
            {
                // Lower-case paths that this pass never downloads; each row path is lower-cased
                // before the check.
                List<string> lstExclude = new List<string>();
                lstExclude.Add(@"target\smartclient\installedstate.db");
                lstExclude.Add(@"target\smartclient\peldavik.u8.smartclient.handle.dll");
                lstExclude.Add(@"target\smartclient\unableinterceptfilessync.exe");

                string strPath = string.Empty;
                string strClientFile = string.Empty;
                string strPatchVersion = string.Empty;
                // The temp directory is created up front, and files land under it in the same
                // relative layout as on the server.
                string strTmpPath = Functions.TempDir;
                Functions.CreatePathDirectory(strTmpPath);
                string strFileName = string.Empty;
                // 用于存储是否存在相同路径，如果存在相同路径那么就跳过
                Dictionary<string, string> dicPath = new Dictionary<string, string>();

                // 把文件同步到temp目录，而且只下载无法拦截的文件
                Trace.WriteLine("开始下载无法拦截的文件到临时目录");
                SetSyncInfo("开始下载无法拦截的文件到临时目录");
                // Begin and End bracket all downloads; End is called both on the failure return
                // and after the loop.
                ServiceCallSrv.Begin();
                foreach (DataRow fileInfo in rows)
                {
                    strPath = fileInfo["cPath"].ToString().ToLower();
                    if (lstExclude.Contains(strPath))
                    {
                        continue;
                    }
                    Trace.WriteLine("strServerFilePath:" + strPath);
                    SetSyncInfo("strServerFilePath:" + strPath);

                    // Duplicates are dropped after the exclusion check but before the version
                    // check, so only the first row of a path decides whether it is downloaded.
                    if (dicPath.ContainsKey(strPath))
                    {
                        continue;
                    }
                    dicPath.Add(strPath, "");
                    Trace.WriteLine("strServerFilePath1:" + strPath);
                    strPatchVersion = fileInfo["cPatchVersion"].ToString();
                    if (clientPatchFileInfos.ContainsKey(strPath) && (clientPatchFileInfos[strPath] == strPatchVersion))
                    {
                        continue;
                    }
                    // Builds the relative client path: target\smartclient\sub\a.dll becomes
                    // smartclient\sub\ plus cFileName, and with temp dir C:\T the local file is
                    // C:\T\smartclient\sub\ plus cFileName. Replace drops every target\ in the
                    // path, not only a leading one.
                    strClientFile = strPath.Replace(@"target\", "");
                    strClientFile = Path.GetDirectoryName(strClientFile) + @"\" + fileInfo["cFileName"].ToString();
                    Trace.WriteLine("strServerFilePath2:" + strPath);
                    strFileName = strTmpPath + @"\" + strClientFile;
                    strFileName = Path.GetDirectoryName(strFileName) + @"\" + fileInfo["cFileName"].ToString();
                    // A file name that resolves outside the temp directory is skipped, with no
                    // download and no queued record.
                    if (!IsPathUnderDirectory(strTmpPath, strFileName))
                    {
                        Trace.WriteLine("文件路径不在临时目录下，跳过：" + strFileName);
                        continue;
                    }
                    // cur runs from 0 to 3, which allows at most four attempts. After four
                    // failures cur is 4 and the sync fails, so the guid stays and the next login
                    // downloads the file again.
                    int cur = 0;
                    do
                    {
                        if (ServiceCallSrv.DownloadFileFromU8AppServer(strAppServer, strClientFile, strFileName, false, out errMsg))
                        {
                            break;
                        }
                        cur++;
                    } while (cur <= 3);
                    if (cur > 3)
                    {
                        Trace.WriteLine("redownload:" + errMsg);
                        ServiceCallSrv.End();
                        return false;
                    }
                    else
                    {
                        // 编写脚本也就是把补丁文件信息更新插入到补丁文件清单中
                        lstPatchSyncLastExecuteSql.Add(string.Format("Delete from PatchInstalledFiles where cPath='{0}'  COLLATE NOCASE;", SqlText(strPath)));
                        lstPatchSyncLastExecuteSql.Add(string.Format("Insert into PatchInstalledFiles(cPath,cPatchVersion,cIsNotIntercept) values('{0}','{1}','{2}');", SqlText(strPath), SqlText(strPatchVersion), SqlText(fileInfo["cIsNotIntercept"])));
                    }
                    // Only rows downloaded in this run are kept, so the XML lists just the files
                    // fetched now, not those skipped for an equal version.
                    lstRow.Add(fileInfo);
                }
                ServiceCallSrv.End();
                Trace.WriteLine("下载无法拦截的文件到临时目录结束");

                // 把文件同步信息保存到temp目录
                if (lstRow.Count == 0)
                {
                    // Nothing new was fetched, so no XML file is written and the call still counts
                    // as success.
                    Trace.WriteLine("下载无法拦截的文件到临时目录后，发现没有需要同步的文件");
                    return true;
                }
                Trace.WriteLine("把补丁文件信息保存到临时目录");
                string strPatchFilesInfoPath = strTmpPath + @"\PatchFilesInfo.xml";
                DataSet ds = new DataSet();
                // CopyToDataTable builds a new table with the source table's columns, filled with
                // copies of the kept rows.
                DataTable fileInfoDt = lstRow.CopyToDataTable<DataRow>();
                ds.Tables.Add(fileInfoDt);
                // A failure while writing the file is traced and thrown on, so the sync fails.
                ConvertDataSetToXMLFile(ds, strPatchFilesInfoPath);
                Functions.WriteLog();
            }
            return true;
        }

        /// <summary>
        /// Renders the DataSet to XML in memory, then writes the file as a declaration line
        /// followed by the trimmed XML text; any existing file at xmlFile is overwritten.
        /// </summary>
        public void ConvertDataSetToXMLFile(DataSet xmlDS, string xmlFile)
        {
            MemoryStream memoryStream = null;
            XmlTextWriter xmlWriter = null;
            try
            {
                memoryStream = new MemoryStream();
                xmlWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
                xmlDS.WriteXml(xmlWriter);
                int count = (int)memoryStream.Length;
                byte[] arr = new byte[count];
                // The whole stream is read back from position 0 into one byte array and decoded as
                // UTF-8.
                memoryStream.Seek(0, SeekOrigin.Begin);
                memoryStream.Read(arr, 0, count);
                UTF8Encoding utf = new UTF8Encoding();
                using (StreamWriter writer = new StreamWriter(xmlFile))
                {
                    writer.WriteLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");
                    writer.WriteLine(utf.GetString(arr).Trim());
                    writer.Close();
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("将DataSet转换为xml文件异常:" + ex.Message.ToString());
                throw;
            }
            finally
            {
                // The writer is closed on every path, including after the rethrow.
                if (xmlWriter != null)
                {
                    xmlWriter.Close();
                }
            }
        }

        /// <summary>
        /// Runs on the worker thread; because the public SyncPatchFiles catches its own exceptions,
        /// both paths set e.Result.
        /// </summary>
        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            string errMsg = string.Empty;
            if (!SyncPatchFiles(_strAppServer, _strAppServerPatchGuid, out errMsg))
            {
                // Resets the bar to 0 on failure before the form closes.
                backgroundWorker1.ReportProgress(0);
                e.Result = new Result { ErrMsg = errMsg, IsSuccess = false };
                return;
            }
            e.Result = new Result { IsSuccess = true };
        }

        private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Runs on the UI thread, where touching the bar is allowed; every value reported here
            // lies between 0 and 100.
            progressBar1.Value = e.ProgressPercentage;
        }

        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs on the UI thread after DoWork; Close raises FormClosed, which does the copy
            // step only when DialogResult is not No.
            Result result = e.Result as Result;
            if (!result.IsSuccess)
            {
                DialogResult = DialogResult.No;
                _errMsg = result.ErrMsg;
            }
            Close();
        }

        private void FrmPatchsync_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Reached after a successful sync, or any close that did not set No;
            // CopyUnableInterceptFilesToRightPath gets the stored login values, and its failure
            // turns the result into No with its message.
            if (DialogResult != DialogResult.No)
            {
                string strErrMsg = string.Empty;
                if (!Functions.CopyUnableInterceptFilesToRightPath(_strAccId, _strUserID, _strPassword, _strDateTime, _strAppServer, _strLanguage, IntPtr.Zero, out strErrMsg))
                {
                    _errMsg = strErrMsg;
                    DialogResult = DialogResult.No;
                    return;
                }
                DialogResult = DialogResult.Yes;
            }
        }
    }
}
