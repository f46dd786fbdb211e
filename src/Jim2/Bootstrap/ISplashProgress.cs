/*
 * WCF contract for reporting a progress percentage and diagnostic messages that carry zero, one or
 * two extra objects; ISplashForm extends it.
 */
using System.ServiceModel;

namespace Dorvibex.Jim2.Bootstrap
{
    [ServiceContract]
    public interface ISplashProgress
    {
        [OperationContract]
        void SetProgressPcnt(int iPcnt);
        [OperationContract]
        void LogDiagnosticMessage(string sMessage);
        [OperationContract]
        void LogDiagnosticMessage1(string sMessage, object o);
        [OperationContract]
        void LogDiagnosticMessage2(string sMessage, object o1,object o2);
    }
}
