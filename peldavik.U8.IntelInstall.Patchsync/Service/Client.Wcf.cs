using System;
using System.CodeDom.Compiler;
using System.ServiceModel;
using System.ServiceModel.Channels;
using UFSoft.U8.Framework.WCFClientConfiguration;
using System.Diagnostics;
using peldavik.U8.IntelInstall.Patchsync.Common;

namespace peldavik.U8.IntelInstall.Patchsync.Service
{
    [GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [ServiceContract(Namespace = "http://www.ufida.com.cn/", ConfigurationName = "peldavik.U8.IntelInstall.Patchsync.Service.IGetAppServerPatchFileInfoSrv")]
    public interface IGetAppServerPatchFileInfoSrv
    {
        [OperationContract(Action = "http://www.ufida.com.cn/IGetAppServerPatchFileInfoSrv/GetServerPatchFilesInfo", ReplyAction = "http://www.ufida.com.cn/IGetAppServerPatchFileInfoSrv/GetServerPatchFilesInfoResponse")]
        string GetServerPatchFilesInfo();

        [OperationContract(Action = "http://www.ufida.com.cn/IGetAppServerPatchFileInfoSrv/GetAppServerPatchGuid", ReplyAction = "http://www.ufida.com.cn/IGetAppServerPatchFileInfoSrv/GetAppServerPatchGuidResponse")]
        string GetAppServerPatchGuid();
    }

    [GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public class GetAppServerPatchFileInfoSrvClient : ClientBase<peldavik.U8.IntelInstall.Patchsync.Service.IGetAppServerPatchFileInfoSrv>
    {
        private static Binding GetBinding()
        {
            CustomBinding result = new CustomBinding();
            result.Namespace = "http://ufida.com.cn";
            result.Name = "compactBinding";
            result.SendTimeout = new TimeSpan(0, 20, 0);

            var compactMessage = new CompactMessageEncodingBindingElement();
            BinaryMessageEncodingBindingElement binary = new BinaryMessageEncodingBindingElement();
            binary.ReaderQuotas.MaxStringContentLength = Int32.MaxValue;
            binary.ReaderQuotas.MaxArrayLength = Int32.MaxValue;
            compactMessage.InnerBindingElement = binary;
            result.Elements.Add(compactMessage);

            var tcpTransport = new TcpTransportBindingElement();
            tcpTransport.TransferMode = TransferMode.Buffered;
            tcpTransport.MaxReceivedMessageSize = Int32.MaxValue;
            tcpTransport.MaxBufferSize = Int32.MaxValue;

            result.Elements.Add(tcpTransport);

            return result;
        }
        private static EndpointAddress GetEndpointAddress(string appServer)
        {
            return new EndpointAddress("net.tcp://" + appServer + ":4522/Design_Time_Addresses/Router.Contracts/RouterService/");
        }

        public GetAppServerPatchFileInfoSrvClient(string appServer)
            : base(GetBinding(), GetEndpointAddress(appServer))
        {
        }

        public string GetServerPatchFilesInfo()
        {
            return base.Channel.GetServerPatchFilesInfo();
        }

        public string GetAppServerPatchGuid()
        {
            Trace.WriteLine("GetAppServerPatchGuid: start");
            string result = base.Channel.GetAppServerPatchGuid().Split(new string[] { "(####)" }, StringSplitOptions.None)[0];
            Trace.WriteLine("GetAppServerPatchGuid: END");
            return result;
        }
        public bool IsPendingFileRenameOperations()
        {
            return base.Channel.GetAppServerPatchGuid().Split(new string[] { "(####)" }, StringSplitOptions.None)[1] == "1";
        }
    }
}
