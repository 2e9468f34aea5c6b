/*
 * Tests the download service, the patch-information service, DownloadFiles and
 * PatchsyncSrv.SyncPatchFiles against services hosted by the AppServer fixture over localhost.
 * They check byte ranges, refusal of paths that climb out of their folder, and that the patch guid
 * follows the patch list. They also check that downloads stop at the first missing file, and that
 * a sync moves leftover temp files into place and resets the copy flag.
 */
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using peldavik.U8.IntelInstall.Patchsync;
using peldavik.U8.IntelInstall.Patchsync.Common;
using peldavik.U8.IntelInstall.Patchsync.Service;
using UFIDA.U8.Framework.MultiDownloadService;
using Xunit;

namespace Patchsync.Tests
{
    // The download service and the client sync against the app server stand-in.
    public class AppServerTests : IClassFixture<AppServer>
    {
        /// <summary>
        /// xUnit builds one AppServer for all tests in this class, so state a test leaves on the
        /// server is seen by the tests that follow.
        /// </summary>
        readonly AppServer server;

        public AppServerTests(AppServer server)
        {
            this.server = server;
            // Mono's net.tcp listener may lose a connection opened right after another test closed a channel to it (shared/MONO.md).
            System.Threading.Thread.Sleep(200);
        }

        [Fact]
        public void DownloadServiceServesLengthTimesPartsAndWholeFiles()
        {
            // A fresh channel for this test, closed at its end.
            IMultiDownloadServiceCode service = ServiceCallSrv.CreateDownloadFactory("localhost").CreateChannel();
            // Single also asserts that exactly one entry comes back.
            var length = service.GetFileLength(@"\U8SL\B.txt").Single();
            // The key is three timestamps joined by '&', and the value is the length of the
            // ten-byte file "0123456789".
            Assert.Matches(@"^(\d{4}-\d\d-\d\d \d\d:\d\d:\d\d&){2}\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", length.Key);
            Assert.Equal(10, length.Value);
            // Offset 4 with length 4 returns bytes 4 to 7.
            Assert.Equal("4567", Encoding.ASCII.GetString(service.AutoDownload(@"\U8SL\B.txt", 4, 4)));
            // Only two bytes remain after offset 8, so a request for 4 returns "89".
            Assert.Equal("89", Encoding.ASCII.GetString(service.AutoDownload(@"\U8SL\B.txt", 8, 4)));
            // An offset equal to the file length returns null rather than an empty array.
            Assert.Null(service.AutoDownload(@"\U8SL\B.txt", 10, 4));
            // Download is given a bare name rather than the \U8SL\ path, and all ten bytes are
            // expected.
            Assert.Equal("0123456789", Encoding.ASCII.GetString(service.Download("B.txt")));
            Assert.Null(service.GetFileLength(@"\U8SL\missing.txt"));
            // A name that leads out of its folder is refused.
            File.WriteAllText(Path.Combine(TestHost.Base, "outside.txt"), "outside");
            // Each operation is called with a path that climbs out of its folder using "..", and
            // each must fault.
            foreach (System.Action call in new System.Action[] { () => service.Download(@"..\bin\A.dll"),
                () => service.GetFileLength(@"\..\outside.txt"), () => service.AutoDownload(@"\..\outside.txt", 0, 4) })
            {
                Assert.Contains("不在其目录之下", Assert.ThrowsAny<System.ServiceModel.FaultException>(call).Message);
            }
            ((System.ServiceModel.Channels.IChannel)service).Close();
        }

        [Fact]
        public void PatchInfoServiceAnswersListGuidAndPendingFlag()
        {
            GetAppServerPatchFileInfoSrvClient client = new GetAppServerPatchFileInfoSrvClient("localhost");
            DataTable list = Functions.GetDataSetFromXml(client.GetServerPatchFilesInfo()).Tables[0];
            // Sorted name|flag pairs show that only A.dll is marked as not interceptable.
            Assert.Equal(new[] { "A.dll|true", "B.txt|false", "C.dll|false" },
                list.Rows.Cast<DataRow>().Select(r => r["cFileName"] + "|" + r["cIsNotIntercept"]).OrderBy(s => s).ToArray());
            string guid = client.GetAppServerPatchGuid();
            // Installing Patch2 through the setup entry point changes the list, and so the guid;
            // uninstalling it must give back the first guid, so equal lists hash to equal guids.
            server.Setup(AppServer.Patch2, "ProgramGetFilinfo");
            Assert.NotEqual(guid, client.GetAppServerPatchGuid());
            server.Setup(AppServer.Patch2, "UninstallAllFileInfoByPathName");
            Assert.Equal(guid, client.GetAppServerPatchGuid());
            Assert.False(client.IsPendingFileRenameOperations());
            // The flag turns true once the value exists in the server's registry, whatever its
            // content.
            TestHost.SetRegistry(server.Registry, @"SYSTEM\CurrentControlSet\Control\Session Manager", "PendingFileRenameOperations", "x");
            Assert.True(client.IsPendingFileRenameOperations());
        }

        [Fact]
        public void DownloadsStopAtTheFirstMissingFile()
        {
            // Works in the fresh install root that TestHost.ResetRoot returns.
            string root = TestHost.ResetRoot();
            string errMsg;
            // The second of three files is missing, so the call fails, names it, keeps A.dll and
            // never fetches D.dll.
            Assert.False(Functions.DownloadFiles("localhost", "bin", out errMsg, "A.dll", "missing.dll", "D.dll"));
            Assert.Contains("missing.dll", errMsg);
            Assert.Equal("A from the server", File.ReadAllText(Path.Combine(root, "bin", "A.dll")));
            Assert.False(File.Exists(Path.Combine(root, "bin", "D.dll")));
        }

        [Fact]
        public void SyncMovesFilesLeftInTempDirWhenThePatchSetIsCurrent()
        {
            string root = TestHost.ResetRoot();
            // An empty InstalledState.db is enough, since IsSmartClient only checks that the file
            // exists.
            File.WriteAllText(Path.Combine(root, "SmartClient", "InstalledState.db"), "");
            string errMsg;
            // Storing the server's current guid makes the client's patch set match the server's.
            Assert.True(ServiceCallSrv.WriteRegistry(Functions.SmartGuidKey, "SmartClient", new GetAppServerPatchFileInfoSrvClient("localhost").GetAppServerPatchGuid(), out errMsg));
            Functions.CreatePathDirectory(Path.Combine(Functions.TempDir, "bin"));
            File.WriteAllText(Path.Combine(Functions.TempDir, "bin", "X.dll"), "x");
            // The top-level PatchFilesInfo.xml must stay out of the install root, as checked
            // below.
            File.WriteAllText(Path.Combine(Functions.TempDir, "PatchFilesInfo.xml"), "<NewDataSet />");

            var extendInfo = new System.Collections.Generic.Dictionary<string, string>();
            Assert.True(PatchsyncSrv.SyncPatchFiles("001", "demo", "", "2026-12-14", "localhost", "zh-CN", extendInfo));
            Assert.Equal("x", File.ReadAllText(Path.Combine(root, "bin", "X.dll")));
            Assert.False(File.Exists(Path.Combine(root, "PatchFilesInfo.xml")));
            Assert.False(Directory.Exists(Functions.TempDir));
            // "0" means the copy finished and the temp folder was cleared.
            Assert.Equal("0", Functions.GetRegistryValue(Functions.SmartGuidKey, "patchFileCopySuccess"));
        }
    }
}
