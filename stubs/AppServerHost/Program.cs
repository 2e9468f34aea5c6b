// Stand-in for the app server, which cannot be had here. It hosts the download service
// and the patch-information service that the client sync asks at login, over the install
// root of its own registry (MONO_REGISTRY_PATH), until Enter or Ctrl+C stops it.
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using peldavik.U8.IntelInstall.Patchsync.Common;
using peldavik.U8.IntelInstall.Patchsync.Service;
using UFIDA.U8.Framework.MultiDownloadService;

namespace AppServerHost
{
    static class Program
    {
        static void Main()
        {
            ServiceEndpoint download = ServiceCallSrv.CreateDownloadFactory("localhost").Endpoint;
            ServiceEndpoint patchInfo = new GetAppServerPatchFileInfoSrvClient("localhost").Endpoint;
            Open(typeof(MultiFileDownloader), typeof(IMultiDownloadServiceCode), download);
            Open(typeof(PatchFileInfoService), typeof(IGetAppServerPatchFileInfoSrv), patchInfo);
            Console.WriteLine("install root: " + PathInfo.ProductPath);
            Console.WriteLine("serving " + download.Address.Uri + " and " + patchInfo.Address.Uri + "; Enter or Ctrl+C stops");
            if (Console.ReadLine() == null)
            {
                // No console to read from: run until the process is ended.
                Thread.Sleep(Timeout.Infinite);
            }
            // Closing the hosts would wait for the sessions of clients that never close their channel.
            Environment.Exit(0);
        }

        static void Open(Type service, Type contract, ServiceEndpoint endpoint)
        {
            ServiceHost host = new ServiceHost(service);
            host.AddServiceEndpoint(contract, endpoint.Binding, endpoint.Address.Uri);
            host.Description.Behaviors.Find<ServiceDebugBehavior>().IncludeExceptionDetailInFaults = true;
            host.Open();
        }
    }
}
