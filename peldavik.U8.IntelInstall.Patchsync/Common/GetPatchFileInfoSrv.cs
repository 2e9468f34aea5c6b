/*
 * Builds the two views of patch files the client compares. One is the list already synced on this
 * client, read from the PatchInstalledFiles table as path to patch version. The other is a table
 * shaped like the server's InstallAllFileList, filled from third-party file-info XML on the
 * client. The second method also writes each client path into a dictionary the caller passes in.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Xml;

namespace peldavik.U8.IntelInstall.Patchsync.Common
{
    public static class GetPatchFileInfoSrv
    {
        // 第三方补丁文件信息中的属性，与服务端InstallAllFileList的列同名
        static readonly string[] FileInfoColumns = { "cFileName", "cFileID", "cPath", "cType", "cDeployType", "cFilesuffix", "cProgID",
            "cProgInterfaceClassID", "cProgName", "cInterfaceName", "cVersion", "cFileVersion", "cPatchName" };

        // 客户端已同步的补丁文件：路径 -> 补丁版本
        public static Dictionary<string, string> GetClientPatchFilesInfoDic()
        {
            DataTable table = new DataTable();
            // Needs InitDataSource to have run and the PatchInstalledFiles table to exist, for
            // example through DataAccess.CreatePatchInstalledFilesTable.
            using (SQLiteConnection connection = DataAccess.Open(DataAccess.PatchSyncDataSource))
            using (SQLiteDataAdapter adapter = new SQLiteDataAdapter("select cPath,cPatchVersion from PatchInstalledFiles", connection))
            {
                adapter.Fill(table);
            }
            // Paths compare case-insensitively, and only the first row for a path is kept.
            return Functions.ConvertDataRowsToDic(table.Select(), "cPath", "cPatchVersion");
        }

        // 客户端第三方补丁文件信息，均为无法拦截的文件
        public static DataTable GetPatchFilesInfoFromClient(Dictionary<string, string> dicFromClient)
        {
            // Columns added by name alone are string-typed, and the table has the same name as the
            // server's list.
            DataTable table = new DataTable("InstallAllFileList");
            foreach (string column in FileInfoColumns)
            {
                table.Columns.Add(column);
            }
            table.Columns.Add("cIsNotIntercept");
            table.Columns.Add("bFromClient");

            string dir = Functions.GetU8InstallPath() + @"\3rdPrograms\UFFileInformation";
            if (!Directory.Exists(dir))
            {
                // Returns an empty table that still has all its columns, and leaves the caller's
                // dictionary unchanged.
                return table;
            }
            foreach (string file in Directory.GetFiles(dir, "*.xml"))
            {
                XmlDocument xmldoc = new XmlDocument();
                // A file that is not well-formed XML throws out of the whole method.
                xmldoc.Load(file);
                foreach (XmlNode node in xmldoc.SelectNodes("SourceFileConfig/Fileinfos/fileinfo"))
                {
                    DataRow row = table.NewRow();
                    foreach (string column in FileInfoColumns)
                    {
                        XmlAttribute attribute = node.Attributes[column];
                        // A missing attribute becomes an empty string, e.g. a fileinfo with only
                        // cFileName and cPath leaves the other eleven columns empty.
                        row[column] = attribute == null ? string.Empty : attribute.Value;
                    }
                    row["cIsNotIntercept"] = "true";
                    row["bFromClient"] = "true";
                    table.Rows.Add(row);
                    // The key is lowercased and the value is empty; the indexer overwrites a
                    // repeated path instead of throwing.
                    dicFromClient[row["cPath"].ToString().ToLower()] = string.Empty;
                }
            }
            return table;
        }
    }
}
