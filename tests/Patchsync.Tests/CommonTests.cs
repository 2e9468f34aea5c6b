/*
 * Checks the shared helpers the login sync builds on: the all-or-none statement runner, the client
 * patch file table with its path dictionary, turning rows into a dictionary, and starting
 * programs. Tests that use files or databases first empty this process's install root, so no
 * earlier sync is left behind.
 */
using System.Collections.Generic;
using System.IO;
using peldavik.U8.IntelInstall.Patchsync.Common;
using Xunit;

namespace Patchsync.Tests
{
    // The client sync's rules that the login sync rests on.
    public class CommonTests
    {
        [Fact]
        public void ExcuteRunsAllStatementsOrNone()
        {
            TestHost.ResetRoot();
            DataAccess.InitDataSource();
            DataAccess.CreatePatchInstalledFilesTable();
            DataAccess.CreatePatchInstalledFilesTable();
            string insert = @"Insert into PatchInstalledFiles(cPath,cPatchVersion,cIsNotIntercept) values('target\a.dll','12-5','true');";
            // The second statement names a missing table, so Excute reports false, and the next
            // assert shows the first insert was not kept either.
            Assert.False(DataAccess.Excute(DataAccess.PatchSyncDataSource, new List<string> { insert, "Insert into Missing values(1);" }));
            Assert.Empty(TestHost.Column(DataAccess.PatchSyncDataSource, "select cPath from PatchInstalledFiles"));
            Assert.True(DataAccess.Excute(DataAccess.PatchSyncDataSource, new List<string> { insert }));
            // The upper-case key finds the row stored as target\a.dll, so lookups in this
            // dictionary do not depend on case.
            Assert.Equal("12-5", GetPatchFileInfoSrv.GetClientPatchFilesInfoDic()[@"TARGET\A.DLL"]);
        }

        [Fact]
        public void ClientPatchFileListIsEmptyWithoutFilesAndKeysPathsInLowerCase()
        {
            string root = TestHost.ResetRoot();
            var dicFromClient = new Dictionary<string, string>();
            var empty = GetPatchFileInfoSrv.GetPatchFilesInfoFromClient(dicFromClient);
            Assert.Empty(empty.Select("bFromClient='true'"));
            Assert.True(empty.Columns.Contains("cPatchName") && empty.Columns.Contains("cIsNotIntercept") && !empty.Columns.Contains("cPatchVersion"));

            TestHost.WritePatch(root, "HY-870-12-5-001", TestHost.FileInfo("HY-870-12-5-001", "H.dll", "HY", "NET"));
            var table = GetPatchFileInfoSrv.GetPatchFilesInfoFromClient(dicFromClient);
            // The one NET file in the written list comes back as a single client row marked not
            // interceptable, with an empty cProgName.
            Assert.Single(table.Select("bFromClient='true' and cIsNotIntercept='true' and cProgName=''"));
            // target\HY\H.dll is keyed as target\hy\h.dll.
            Assert.Equal(new[] { @"target\hy\h.dll" }, dicFromClient.Keys);
        }

        [Fact]
        public void RowsBecomeADictionaryKeyedIgnoringCaseFirstRowWinning()
        {
            var table = new System.Data.DataTable();
            table.Columns.Add("cPath");
            table.Columns.Add("cPatchVersion");
            table.Rows.Add(@"target\A.dll", "12-6");
            table.Rows.Add(@"TARGET\a.dll", "12-5");
            var dic = Functions.ConvertDataRowsToDic(table.Select(), "cPath", "cPatchVersion");
            // The upper-case and lower-case paths collapse into one key, and the first row's 12-6
            // is kept.
            Assert.Equal("12-6", Assert.Single(dic).Value);
            Assert.True(dic.ContainsKey(@"target\a.DLL"));
        }

        [Fact]
        public void StartProgramFailsOnANonZeroExitOrAMissingProgram()
        {
            string errMsg;
            // /bin/false exits with 1, and the message must include that code.
            Assert.False(ServiceCallSrv.StartProgram("/bin/false", out errMsg));
            Assert.Contains("1", errMsg);
            Assert.False(ServiceCallSrv.StartProgram(Path.Combine(TestHost.Bin, "missing.exe"), out errMsg));
            Assert.Contains("missing.exe", errMsg);
        }
    }
}
