// Stand-in for the client helper that the server hands out in its SmartClient folder, which
// cannot be had here. The client sync downloads it and starts it with "modifyclientenvironment" and
// the login values; this one prints what it was given and ends with 0.
using System;

namespace UnableInterceptFilesSync
{
    static class Program
    {
        static int Main(string[] args)
        {
            Console.WriteLine("UnableInterceptFilesSync " + string.Join(" | ", args));
            return 0;
        }
    }
}
