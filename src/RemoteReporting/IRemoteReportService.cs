namespace GALDARIO.Utilities.RemoteReporting {
    using System;
    

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="RemoteReporting.IRemoteReportService")]
    public interface IRemoteReportService {
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IRemoteReportService/Report")]
        void Report(System.DateTime time, string traceLevelName, string machineName, string userName, string applicationName, string applicationVersion, string thread, string className, string methodName, string message, string logContext);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IRemoteReportService/ReportTestRun")]
        void ReportTestRun(string applicationVersion, string STB, string serverMachineName, int serverNumber, string gatewayMachineName, string gatewayUserName, string testName, string result, string comment, System.DateTime startTime, System.DateTime endTime, string domain, string project, bool isQCTest);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IRemoteReportService/ReportFailedOcr")]
        void ReportFailedOcr(System.DateTime time, string traceLevelName, string machineName, string userName, string applicationName, string applicationVersion, string thread, string componentName, string methodName, string logContext, string readOcr, string expectedOcr, System.Drawing.Bitmap ocrBitmap, System.Drawing.Rectangle clip);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRemoteReportService/Ping", ReplyAction="http://tempuri.org/IRemoteReportService/PingResponse")]
        void Ping();
    }
}
