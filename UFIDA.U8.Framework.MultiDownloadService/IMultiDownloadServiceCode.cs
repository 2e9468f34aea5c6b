/*
 * Declares the WCF operations a client uses to fetch a whole file, to ask for a file's length, or
 * to fetch one byte range of a file from the download service.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace UFIDA.U8.Framework.MultiDownloadService {
    //多文件下载服务的契约
    [ServiceContract]
    public interface IMultiDownloadServiceCode {
        [OperationContract]
        byte[] Download(string targetFile);

        [OperationContract]
        Dictionary<string, long> GetFileLength(string targetFile);

        [OperationContract]
        byte[] AutoDownload(string targetFile, long offset, long length);
    }
}
