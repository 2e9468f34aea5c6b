// Stand-in for the server's setup program, which cannot be had here. The real setup calls
// AddAllPatchFileInfos while it installs or removes a patch; this one calls the entry point it is named.
// Usage: SetupHost.exe <entry point> <patch name>
using System;
using UFIDA.U8.Setup.SetPatchInfoToSqlLite;

namespace SetupHost
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: SetupHost.exe <ProgramGetFilinfo|GetAllIncreaseFileInfo|GetAllInterFaceChangeFileInfo|ProgramGetSmartClientFilinfo|UninstallAllFileInfoByPathName> <patch name>");
                return 2;
            }
            AddAllPatchFileInfos setup = new AddAllPatchFileInfos();
            switch (args[0])
            {
                case "ProgramGetFilinfo": setup.ProgramGetFilinfo(args[1]); break;
                case "GetAllIncreaseFileInfo": setup.GetAllIncreaseFileInfo(args[1]); break;
                case "GetAllInterFaceChangeFileInfo": setup.GetAllInterFaceChangeFileInfo(args[1]); break;
                case "ProgramGetSmartClientFilinfo": setup.ProgramGetSmartClientFilinfo(args[1]); break;
                case "UninstallAllFileInfoByPathName": setup.UninstallAllFileInfoByPathName(args[1]); break;
                default:
                    Console.Error.WriteLine("unknown entry point: " + args[0]);
                    return 2;
            }
            return 0;
        }
    }
}
