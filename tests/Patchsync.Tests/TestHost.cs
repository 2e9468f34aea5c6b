/*
 * Builds the tests' fixtures under a per-process temp folder: install roots, patch file lists,
 * SQLite databases opened for each call, and child processes run with a chosen Mono registry
 * folder. The static constructor registers Root in this process's registry, while other roots are
 * registered by running a csharp script in a child process. AppServer prepares a server root,
 * records its first patch through the setup host, then starts the server host and waits until it
 * reports serving; Dispose stops it. Tests run one at a time because they share Root and the
 * registry.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Patchsync.Tests
{
    // Install roots, registries, databases and child processes for the tests.
    static class TestHost
    {
        public const string InstallKey = @"SOFTWARE\Selsaro\WF\V8.700\Install";
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The process id keeps several test processes apart, and every root, registry folder and
        /// script lives under this folder.
        /// </summary>
        public static readonly string Base = Path.Combine(Path.GetTempPath(), "patchsync-tests-" + Process.GetCurrentProcess().Id);
        // The install root of this test process (its own registry, MONO_REGISTRY_PATH).
        public static readonly string Root = Path.Combine(Base, "root");

        static TestHost()
        {
            // The root is stored as the key's default value, named by the empty string.
            Registry.LocalMachine.CreateSubKey(InstallKey + @"\CurrentInstPath").SetValue("", Root);
        }

        // Empties this process's install root and forgets its last sync.
        public static string ResetRoot(params string[] folders)
        {
            // Deletes recursively, then recreates the requested folders plus SmartClient, so
            // ResetRoot("Admin") yields Root/Admin and Root/SmartClient; passing false lets the
            // SmartGuid delete do nothing when no sync has written it.
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            foreach (string folder in folders.Concat(new[] { "SmartClient" })) Directory.CreateDirectory(Path.Combine(Root, folder));
            Registry.LocalMachine.DeleteSubKeyTree(InstallKey + @"\SmartGuid", false);
            return Root;
        }

        public static string NewRoot(string name, string registry, params string[] folders)
        {
            string root = Path.Combine(Base, name);
            foreach (string folder in folders) Directory.CreateDirectory(Path.Combine(root, folder));
            // The root is registered in the given registry folder, not in this process's, so only
            // children started with that folder see it.
            SetRegistry(registry, InstallKey + @"\CurrentInstPath", "", root);
            return root;
        }

        public static string FileInfo(string patch, string file, string folder, string type, string extra = "")
        {
            // Example: FileInfo(p, "A.dll", "bin", "NET") gives cPath="target\bin\A.dll", with
            // cFileName and cFileID both A.dll; extra is inserted as raw attributes before the
            // closing tag.
            return string.Format("<fileinfo cFileName=\"{0}\" cFileID=\"{0}\" cPath=\"target\\{1}\\{0}\" cType=\"{2}\" cDeployType=\"client\" cFilesuffix=\"\" "
                + "cProgID=\"\" cVersion=\"U8V13.0\" cFileVersion=\"1.0\" cPatchName=\"{3}\" {4}/>", file, folder, type, patch, extra);
        }

        public static void WritePatch(string root, string patch, params string[] fileInfos)
        {
            string dir = Path.Combine(root, "3rdPrograms", "UFFileInformation");
            Directory.CreateDirectory(dir);
            // The list is written as <patch>.xml under 3rdPrograms\UFFileInformation, with the
            // fileinfo elements wrapped in SourceFileConfig and Fileinfos.
            File.WriteAllText(Path.Combine(dir, patch + ".xml"), "<SourceFileConfig><Fileinfos>" + string.Concat(fileInfos) + "</Fileinfos></SourceFileConfig>");
        }

        public static void Sql(string database, params string[] statements)
        {
            // Opening creates the database file if it is missing. Each statement runs on its own
            // with no transaction, so one that throws leaves the earlier ones applied.
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + database + ";Version=3;"))
            {
                connection.Open();
                foreach (string sql in statements)
                {
                    using (SQLiteCommand command = new SQLiteCommand(sql, connection)) command.ExecuteNonQuery();
                }
            }
        }

        public static DataTable Query(string database, string sql)
        {
            DataTable table = new DataTable();
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + database + ";Version=3;"))
            using (SQLiteDataAdapter adapter = new SQLiteDataAdapter(sql, connection))
            {
                adapter.Fill(table);
            }
            return table;
        }

        public static string[] Column(string database, string sql)
        {
            // Each row becomes its values joined by '|', e.g. (target\a.dll, 12-5, true) becomes
            // "target\a.dll|12-5|true".
            return Query(database, sql).Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)).ToArray();
        }

        // How many of this process's file handles are open on files whose path matches pattern (Linux's /proc).
        public static int OpenHandles(string pattern)
        {
            // find lists the fd links whose targets match. No shell runs, so the pattern reaches
            // find unexpanded, and each output line counts as one handle.
            ProcessStartInfo info = new ProcessStartInfo("find", "/proc/" + Process.GetCurrentProcess().Id + "/fd -lname " + pattern);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info))
            {
                return process.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
            }
        }

        public static ProcessStartInfo StartInfo(string exe, string registry, params string[] args)
        {
            // Each argument is wrapped in quotes so one holding a space, like "pass word", stays
            // one argument.
            ProcessStartInfo info = new ProcessStartInfo(exe, string.Join(" ", args.Select(a => "\"" + a + "\"")));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return info;
        }

        // Runs a program under the given registry; returns its exit code and output.
        public static int Run(out string output, string exe, string registry, params string[] args)
        {
            using (Process process = Process.Start(StartInfo(exe, registry, args)))
            {
                // The output is read to the end before waiting, so a child that fills the pipe
                // cannot block while the test waits for it to exit.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public static void SetRegistry(string registry, string key, string name, string value)
        {
            // Each call gets a fresh script, run by Mono's csharp interpreter under the given
            // registry folder. Base is created here because this can run before anything else has
            // made it.
            string script = Path.Combine(Base, Guid.NewGuid() + ".cs");
            Directory.CreateDirectory(Base);
            File.WriteAllText(script, string.Format("Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"{0}\").SetValue(\"{1}\", \"{2}\");", key, name, value));
            string output;
            Assert.Equal(0, Run(out output, "csharp", registry, script));
        }

        public static string GetRegistry(string registry, string key, string name)
        {
            string script = Path.Combine(Base, Guid.NewGuid() + ".cs");
            File.WriteAllText(script, string.Format("Console.Write(Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@\"{0}\").GetValue(\"{1}\"));", key, name));
            string output;
            Run(out output, "csharp", registry, script);
            return output;
        }
    }

    // The app server stand-in over a root on which the setup stand-in recorded patch 1.
    public class AppServer : IDisposable
    {
        /// <summary>
        /// The constructor records Patch1. Patch2's file list is also written, but it is recorded
        /// only when a test calls Setup for it.
        /// </summary>
        public const string Patch1 = "SP-870-12-5-001";
        public const string Patch2 = "SP-870-12-6-002";
        /// <summary>
        /// Counts the servers made in this process, so each one gets its own registry folder and
        /// root.
        /// </summary>
        static int count;
        public readonly string Registry;
        public readonly string Root;
        Process process;

        public AppServer()
        {
            count++;
            Registry = Path.Combine(TestHost.Base, "server-registry" + count);
            Root = TestHost.NewRoot("server" + count, Registry, "Admin", "SmartClient", "bin", "U8SL");
            TestHost.Sql(Path.Combine(Root, "SmartClient", "InstallFiles.db"), "create table InstallFilePath(cPath,cType,cDeployType)",
                "create table RegistryFiles(cPath,cType,cDeployType,cProgName,cProgInterfaceClassID,cInterfaceName)");
            TestHost.Sql(Path.Combine(Root, "SmartClient", "InstalledState.db"), "create table InstalledFiles(cPath,bState)",
                @"insert into InstalledFiles values('target\bin\A.dll',1)", @"insert into InstalledFiles values('target\bin\D.dll',1)");
            File.WriteAllText(Path.Combine(Root, "bin", "A.dll"), "A from the server");
            File.WriteAllText(Path.Combine(Root, "bin", "D.dll"), "D from the server");
            File.WriteAllText(Path.Combine(Root, "U8SL", "B.txt"), "0123456789");
            File.Copy(Path.Combine(TestHost.Bin, "UnableInterceptFilesSync.exe"), Path.Combine(Root, "SmartClient", "UnableInterceptFilesSync.exe"));
            File.Copy(Path.Combine(TestHost.Bin, "UnableInterceptFilesSync.exe.config"), Path.Combine(Root, "SmartClient", "UnableInterceptFilesSync.exe.config"));
            File.WriteAllText(Path.Combine(Root, "SmartClient", "peldavik.U8.SmartClient.Handle.dll"), "");
            // A is not interceptable, B is a plain new file, C a new COM class with a changed interface.
            TestHost.WritePatch(Root, Patch1, TestHost.FileInfo(Patch1, "A.dll", "bin", "NET"), TestHost.FileInfo(Patch1, "B.txt", "U8SL", "FILE"),
                TestHost.FileInfo(Patch1, "C.dll", "bin", "COM", "cProgInterfaceClassID=\"{C}\" cProgName=\"C.Prog\""));
            TestHost.WritePatch(Root, Patch2, TestHost.FileInfo(Patch2, "D.dll", "bin", "NET"));
            // Records Patch1 through the four setup entry points, in order, before the server
            // starts.
            Setup(Patch1, "ProgramGetFilinfo", "GetAllIncreaseFileInfo", "GetAllInterFaceChangeFileInfo", "ProgramGetSmartClientFilinfo");
            Start();
        }

        public void Setup(string patch, params string[] entryPoints)
        {
            string output;
            foreach (string entryPoint in entryPoints)
            {
                // Each entry point runs as its own SetupHost process under the server's registry,
                // in the given order, and must exit with 0.
                Assert.Equal(0, TestHost.Run(out output, Path.Combine(TestHost.Bin, "SetupHost.exe"), Registry, entryPoint, patch));
            }
        }

        public void Start()
        {
            ProcessStartInfo info = TestHost.StartInfo(Path.Combine(TestHost.Bin, "AppServerHost.exe"), Registry);
            info.RedirectStandardInput = true;
            process = Process.Start(info);
            string line;
            // Blocks until the server prints a line starting with serving; if its output ends
            // first, line is null and the assert fails.
            while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("serving")) { }
            Assert.NotNull(line);
        }

        public void Dispose()
        {
            // A blank line on standard input stops the server, and the step is skipped if the
            // process has already exited.
            if (process != null && !process.HasExited)
            {
                process.StandardInput.WriteLine();
                process.WaitForExit();
            }
        }
    }
}
