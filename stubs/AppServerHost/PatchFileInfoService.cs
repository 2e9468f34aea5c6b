// Part of the app server stand-in: the app server's side of the client sync's patch-information
// contract, answered from the patch list that AddAllPatchFileInfos records under the install root.
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using peldavik.U8.IntelInstall.Patchsync.Common;
using peldavik.U8.IntelInstall.Patchsync.Service;
using UFIDA.U8.Setup.SetPatchInfoToSqlLite;

namespace AppServerHost
{
    public class PatchFileInfoService : IGetAppServerPatchFileInfoSrv
    {
        // InstallAllFileList as DataSet XML; empty when no patch is recorded
        public string GetServerPatchFilesInfo()
        {
            string database = AddAllPatchFileInfos.GetU8softroot() + @"\Admin\MyPatchFileInfo.db";
            AddAllPatchFileInfos patchInfos = new AddAllPatchFileInfos();
            if (!File.Exists(database) || !patchInfos.IsTableExist("InstallAllFileList"))
            {
                return string.Empty;
            }
            DataSet ds = new DataSet();
            using (SQLiteConnection connection = patchInfos.connectToDatabase(database))
            using (SQLiteDataAdapter adapter = new SQLiteDataAdapter("select * from InstallAllFileList order by cPatchVersion desc, cPath, ID", connection))
            {
                adapter.Fill(ds, "InstallAllFileList");
            }
            return ds.Tables[0].Rows.Count == 0 ? string.Empty : ds.GetXml();
        }

        // <guid of the patch list>(####)<1 when a file rename waits for a restart, else 0>
        public string GetAppServerPatchGuid()
        {
            byte[] hash;
            using (MD5 md5 = MD5.Create())
            {
                hash = md5.ComputeHash(Encoding.UTF8.GetBytes(GetServerPatchFilesInfo()));
            }
            object pending = Functions.GetRegistryValue(@"SYSTEM\CurrentControlSet\Control\Session Manager", "PendingFileRenameOperations");
            return new Guid(hash) + "(####)" + (pending == null ? "0" : "1");
        }
    }
}
