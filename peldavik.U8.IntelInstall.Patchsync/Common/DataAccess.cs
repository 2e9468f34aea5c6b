/*
 * Points the client at two SQLite databases in the SmartClient folder of the install path and runs
 * SQL against them. InitDataSource sets both paths and must run first, since the two properties
 * are unset until then. Each helper opens its own connection and disposes it when the call ends.
 * The three table creators target only the patch-sync database. Excute applies a batch of
 * statements to either database as one all-or-nothing transaction.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;

namespace peldavik.U8.IntelInstall.Patchsync.Common
{
    public static class DataAccess
    {
        // 补丁同步库
        public static string PatchSyncDataSource { get; private set; }
        // 智能客户端已安装状态库
        public static string InstalledStateDataSource { get; private set; }

        /// <summary>
        /// Both paths are unset until this runs, so call it before CreateTable,
        /// GetPatchFileInfoSrv.GetClientPatchFilesInfoDic or any Open that passes these properties.
        /// </summary>
        public static void InitDataSource()
        {
            PatchSyncDataSource = Functions.GetU8InstallPath() + @"\SmartClient\PatchInstalledInfos.db";
            InstalledStateDataSource = Functions.GetU8InstallPath() + @"\SmartClient\InstalledState.db";
        }

        /// <summary>
        /// Returns a connection that is already open; the caller owns it and must dispose it.
        /// </summary>
        internal static SQLiteConnection Open(string dataSource)
        {
            SQLiteConnection connection = new SQLiteConnection("Data Source=" + dataSource + ";Version=3;");
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Always runs against PatchSyncDataSource, never InstalledStateDataSource.
        /// </summary>
        static void CreateTable(string sql)
        {
            using (SQLiteConnection connection = Open(PatchSyncDataSource))
            using (SQLiteCommand command = new SQLiteCommand(sql, connection))
            {
                command.ExecuteNonQuery();
            }
        }

        public static void CreatePatchInstalledFilesTable()
        {
            // IF NOT EXISTS makes repeated calls harmless, but an existing table keeps its old
            // columns even if they differ from this schema.
            CreateTable("CREATE TABLE IF NOT EXISTS PatchInstalledFiles(cPath nvarchar(500) NOT NULL, cPatchVersion nvarchar(200) NULL, cIsNotIntercept nvarchar(10) NULL)");
        }

        public static void CreateNewOrInterfaceChangeFilesTable()
        {
            CreateTable("CREATE TABLE IF NOT EXISTS NewOrInterfaceChangeFiles(cFileName nvarchar(200), cPath nvarchar(500), cType nvarchar(100), cDeployType nvarchar(100), "
                + "cVersion nvarchar(100), cFilesuffix nvarchar(100), cFileVersion nvarchar(100))");
        }

        public static void CreateNewOrInterfaceChangeRegistryFilesTable()
        {
            CreateTable("CREATE TABLE IF NOT EXISTS NewOrInterfaceChangeRegistryFiles(cFileName nvarchar(200), cPath nvarchar(500), cType nvarchar(100), cDeployType nvarchar(100), "
                + "cProgID nvarchar(100), cProgInterfaceClassID nvarchar(100), cProgName nvarchar(200), cInterfaceName nvarchar(200), "
                + "cVersion nvarchar(100), cVersionID nvarchar(100), cFilesuffix nvarchar(100), cFileVersion nvarchar(100))");
        }

        // 在一个事务中执行所有语句，出错时回滚
        public static bool Excute(string dataSource, List<string> statements)
        {
            // Open and BeginTransaction sit outside the try, so a failure there propagates to the
            // caller instead of returning false.
            using (SQLiteConnection connection = Open(dataSource))
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            {
                try
                {
                    foreach (string sql in statements)
                    {
                        // Every command is enlisted in the same transaction, so nothing is visible
                        // to other connections until Commit.
                        using (SQLiteCommand command = new SQLiteCommand(sql, connection, transaction))
                        {
                            command.ExecuteNonQuery();
                        }
                    }
                    // Reached only after every statement succeeded; an empty list commits nothing
                    // and returns true.
                    transaction.Commit();
                    return true;
                }
                catch (Exception ex)
                {
                    // Any failing statement also undoes the statements before it, so either the
                    // whole list applies or none of it does.
                    transaction.Rollback();
                    Trace.WriteLine("执行SQL异常：" + ex.Message);
                    return false;
                }
            }
        }
    }
}
