/*
 * WCF contract for checking whether a client build is installed and for uploading a new one:
 * NewVersion returns a token, then StartNewFile, WriteFile and CloseFile repeat for each file
 * before VersionDone.
 */
using System;
using System.ServiceModel;

namespace Dorvibex.Jim2.Bootstrap
{
    [ServiceContract]
    public interface ILocalClientVersionMgr
    {
        [OperationContract]
        void Ping();
        [OperationContract]
        bool IsVersionInstalled(int iBuild,long lFileSize,out string sExePath);
        [OperationContract]
        int NewVersion(int iBuild);
        [OperationContract]
        bool StartNewFile(int iToken, string sName, DateTime dtModified);
        [OperationContract]
        void WriteFile(int iToken, byte[] abData, int iLen);
        [OperationContract]
        void CloseFile(int iToken, DateTime dtModified);
        [OperationContract]
        void VersionDone(int iToken);
    }
}
