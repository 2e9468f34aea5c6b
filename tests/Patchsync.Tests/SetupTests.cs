/*
 * Runs the patch setup entry points on this process's install root and checks the rows they leave
 * in Admin\MyPatchFileInfo.db. Install prepares the setup and installed-state databases and a
 * four-file patch list, then records the patch. The uninstall test stacks two patches, with and
 * without a keep-list file, to see which rows survive. xUnit makes a new instance for each test,
 * so the field initializers empty the root before every test.
 */
using System.IO;
using UFIDA.U8.Setup.SetPatchInfoToSqlLite;
using Xunit;

namespace Patchsync.Tests
{
    // AddAllPatchFileInfos as the server's setup calls it, on this process's install root.
    public class SetupTests
    {
        /// <summary>
        /// The expected rows give this patch version 12-5 and Hy version 12-6, the middle parts of
        /// their names.
        /// </summary>
        const string Patch = "SP-870-12-5-001";
        const string Hy = "HY-870-12-6-001";
        readonly string root = TestHost.ResetRoot("Admin");
        readonly AddAllPatchFileInfos setup = new AddAllPatchFileInfos();

        string Database
        {
            get { return Path.Combine(root, "Admin", "MyPatchFileInfo.db"); }
        }

        void Install(string patch)
        {
            // Only B.txt is listed as an installed client file, and the expected rows mark A.dll
            // and C.dll new but not B.txt. The if-not-exists clauses let Install run again on the
            // same root.
            TestHost.Sql(Path.Combine(root, "SmartClient", "InstallFiles.db"), "create table if not exists InstallFilePath(cPath,cType,cDeployType)",
                "create table if not exists RegistryFiles(cPath,cType,cDeployType,cProgName,cProgInterfaceClassID,cInterfaceName)",
                @"insert into InstallFilePath values('target\U8SL\B.txt','FILE','client')");
            TestHost.Sql(Path.Combine(root, "SmartClient", "InstalledState.db"), "create table if not exists InstalledFiles(cPath,bState)",
                @"insert into InstalledFiles values('target\bin\A.dll',1)", @"insert into InstalledFiles values('target\bin\C.dll',0)");
            TestHost.WritePatch(root, patch, TestHost.FileInfo(patch, "A.dll", "bin", "NET"), TestHost.FileInfo(patch, "B.txt", "U8SL", "FILE"),
                TestHost.FileInfo(patch, "C.dll", "bin", "COM", "cProgInterfaceClassID=\"{C}\" cProgName=\"C.Prog\""),
                TestHost.FileInfo(patch, "R.resources", "bin", "FILE"));
            // These are the same four entry points, in the same order, that AppServer's
            // constructor runs for its first patch.
            setup.ProgramGetFilinfo(patch);
            setup.GetAllIncreaseFileInfo(patch);
            setup.GetAllInterFaceChangeFileInfo(patch);
            setup.ProgramGetSmartClientFilinfo(patch);
        }

        [Fact]
        public void InstallRecordsThePatchFilesWithTheirFlagsOnce()
        {
            Install(Patch);
            // The checks against the setup and installed-state databases leave no connection open.
            Assert.Equal(0, TestHost.OpenHandles("*SmartClient/Install*.db"));
            // Running it again must not add rows: four are expected, one for each file.
            setup.ProgramGetFilinfo(Patch);
            Assert.Equal(new[] { "A.dll|12-5|1018|True|False|True", "B.txt|12-5|1018|False|False|False", "C.dll|12-5|1018|True|True|False", "R.resources|12-5|1018|False|False|False" },
                TestHost.Column(Database, "select cFileName,cPatchVersion,cVersionID,cIsNewAdd,cIsInerfaceChange,cIsNotIntercept from InstallAllFileList order by cFileName"));
        }

        [Fact]
        public void UninstallRemovesThePatchRowsButAnHyPatchKeepsItsKeepList()
        {
            Install(Patch);
            Install(Hy);
            setup.UninstallAllFileInfoByPathName(Hy);
            setup.UninstallAllFileInfoByPathName(Patch);
            // After both uninstalls, only the four rows recorded for Hy remain.
            Assert.Equal(new[] { Hy, Hy, Hy, Hy }, TestHost.Column(Database, "select cPatchName from InstallAllFileList"));

            Directory.CreateDirectory(Path.Combine(root, "HY", "Client", "HY_COMMON"));
            File.WriteAllText(Path.Combine(root, "HY", "Client", "HY_COMMON", "Hy_SmartClientCommon.xml"), "<root><keepafterrun><file cfile=\"C.dll\"/></keepafterrun></root>");
            // While another patch holds C.dll's lowest version, the HY patch's C.dll row stays as it is.
            Install(Patch);
            setup.UninstallAllFileInfoByPathName(Hy);
            Assert.Equal(new[] { "C.dll|12-6" }, TestHost.Column(Database, "select cFileName,cPatchVersion from InstallAllFileList where cPatchName like 'HY-%'"));
            setup.UninstallAllFileInfoByPathName(Patch);
            setup.UninstallAllFileInfoByPathName(Hy);
            // Once Patch is gone, uninstalling Hy leaves a single C.dll row, at version 11-5.
            Assert.Equal(new[] { "C.dll|11-5" }, TestHost.Column(Database, "select cFileName,cPatchVersion from InstallAllFileList"));
        }

        [Theory]
        [InlineData("license.rtf", true)]
        [InlineData(@"bin\license.rtf", false)]
        [InlineData(@"bin\Form.U8XAml", true)]
        [InlineData(@"bin\Other.resources", true)]
        [InlineData(@"bin\Resources.zh-CN.resources", false)]
        [InlineData(@"x\FileManager\UFFileManagerServices\Accessories\a.cs", false)]
        [InlineData(@"x\FileManager\UFFileManagerServices\Accessories\a.txt", true)]
        public void FilesThatAreNeverCountedAsNew(string path, bool excluded)
        {
            // By these cases, license.rtf at the top level, a .U8XAml file and Other.resources are
            // excluded, while license.rtf under bin and a zh-CN resources file are not. Under the
            // Accessories folder a .txt file is excluded and a .cs file is not.
            Assert.Equal(excluded, setup.IsInNotAddFileContains(path));
        }
    }
}
