// Stand-in for the client's login, which cannot be had here. The real login calls the client's
// patch sync before it starts the client; this one calls it with the six values it is given.
// Usage: LoginHost.exe <account> <user> <password> <date> <app server> <language>
using System;
using System.Collections.Generic;
using System.Threading;
using peldavik.U8.IntelInstall.Patchsync;

namespace LoginHost
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 6)
            {
                Console.Error.WriteLine("usage: LoginHost.exe <account> <user> <password> <date> <app server> <language>");
                return 2;
            }
            Dictionary<string, string> extendInfo = new Dictionary<string, string>();
            bool result = false;
            Thread thread = new Thread(() => result = PatchsyncSrv.SyncPatchFiles(args[0], args[1], args[2], args[3], args[4], args[5], extendInfo));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            string errMsg;
            extendInfo.TryGetValue("errmsg", out errMsg);
            Console.WriteLine("SyncPatchFiles: " + result);
            Console.WriteLine("errmsg: " + errMsg);
            return result ? 0 : 1;
        }
    }
}
