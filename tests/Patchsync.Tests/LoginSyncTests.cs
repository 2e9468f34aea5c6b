using System.IO;
using Xunit;

namespace Patchsync.Tests
{
    // The login stand-in syncs a smart client against the app server stand-in.
    public class LoginSyncTests
    {
        readonly string registry = Path.Combine(TestHost.Base, "client-registry");

        string Login(int exitCode)
        {
            string output;
            int code = TestHost.Run(out output, Path.Combine(TestHost.Bin, "LoginHost.exe"), registry, "001", "demo", "pass word", "2026-12-14", "localhost", "zh-CN");
            Assert.True(code == exitCode, output);
            // The login's channels closed as it ended; Mono's net.tcp listener may lose a connection opened right then (shared/MONO.md).
            System.Threading.Thread.Sleep(200);
            return output;
        }

        [Fact]
        public void SyncsNewPatchesOnceAndOnlyWhatChanged()
        {
            string client = TestHost.NewRoot("client", registry, "SmartClient");
            string db = Path.Combine(client, "SmartClient", "PatchInstalledInfos.db");
            string installedState = Path.Combine(client, "SmartClient", "InstalledState.db");
            TestHost.Sql(installedState, "create table InstalledFiles(cPath,bState)", @"insert into InstalledFiles values('target\bin\C.dll',1)",
                @"insert into InstalledFiles values('target\U8SL\B.txt',1)", @"insert into InstalledFiles values('target\bin\E.dll',1)");
            using (AppServer server = new AppServer())
            {
                Login(0);
                Assert.Equal("A from the server", File.ReadAllText(Path.Combine(client, "bin", "A.dll")));
                Assert.False(File.Exists(Path.Combine(client, "bin", "C.dll")));
                Assert.False(Directory.Exists(Path.Combine(client, "SmartClient", "PatchTemp")));
                Assert.Equal(new[] { @"target\bin\a.dll|12-5|true", @"target\bin\C.dll|12-5|false", @"target\U8SL\B.txt|12-5|false" },
                    TestHost.Column(db, "select * from PatchInstalledFiles order by cPath collate nocase"));
                Assert.Equal(new[] { "B.txt", "C.dll" }, TestHost.Column(db, "select cFileName from NewOrInterfaceChangeFiles order by cFileName"));
                Assert.Equal(new[] { "C.dll|C.Prog|{C}" }, TestHost.Column(db, "select cFileName,cProgName,cProgInterfaceClassID from NewOrInterfaceChangeRegistryFiles"));
                Assert.Equal(new[] { @"target\bin\E.dll" }, TestHost.Column(installedState, "select cPath from InstalledFiles"));
                string guid = new peldavik.U8.IntelInstall.Patchsync.Service.GetAppServerPatchFileInfoSrvClient("localhost").GetAppServerPatchGuid();
                Assert.Equal(guid, TestHost.GetRegistry(registry, TestHost.InstallKey + @"\SmartGuid", "SmartClient"));

                // Nothing changed on the server: nothing is downloaded.
                File.WriteAllText(Path.Combine(client, "bin", "A.dll"), "kept");
                Login(0);
                Assert.Equal("kept", File.ReadAllText(Path.Combine(client, "bin", "A.dll")));

                // A second patch: only its file is downloaded, the rows of unchanged files stay.
                server.Setup(AppServer.Patch2, "ProgramGetFilinfo", "ProgramGetSmartClientFilinfo");
                // While the server lacks D.dll the sync fails, so the next login still fetches it.
                string serverD = Path.Combine(server.Root, "bin", "D.dll");
                File.Move(serverD, serverD + ".away");
                Assert.Contains("D.dll", Login(1));
                File.Move(serverD + ".away", serverD);
                Login(0);
                Assert.Equal("kept", File.ReadAllText(Path.Combine(client, "bin", "A.dll")));
                Assert.Equal("D from the server", File.ReadAllText(Path.Combine(client, "bin", "D.dll")));
                Assert.Equal(new[] { @"target\bin\a.dll", @"target\bin\C.dll", @"target\bin\d.dll", @"target\U8SL\B.txt" },
                    TestHost.Column(db, "select cPath from PatchInstalledFiles order by cPath collate nocase"));

                // A patch removed but the server not restarted: the login is refused.
                server.Setup(AppServer.Patch2, "UninstallAllFileInfoByPathName");
                TestHost.SetRegistry(server.Registry, @"SYSTEM\CurrentControlSet\Control\Session Manager", "PendingFileRenameOperations", "x");
                Assert.Contains("PendingFileRenameOperations", Login(1));

                // The error for a missing file comes last: after a fault, Mono's listener may lose the next connection.
                var service = peldavik.U8.IntelInstall.Patchsync.Common.ServiceCallSrv.CreateDownloadFactory("localhost").CreateChannel();
                Assert.Contains("指定的文件不存在", Assert.ThrowsAny<System.ServiceModel.FaultException>(() => service.Download("missing.txt")).Message);
            }
            // No server answers.
            Assert.Matches("errmsg: .+", Login(1));
        }
    }
}
