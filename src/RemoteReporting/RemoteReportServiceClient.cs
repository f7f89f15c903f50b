/*
 * WCF client proxy for IRemoteReportService, built on ClientBase. The constructors pick an
 * endpoint from configuration by name, optionally overriding its address, or take a binding and
 * address directly. Every operation passes its arguments unchanged to the channel that ClientBase
 * opens, so communication failures reach the caller as exceptions. Closing or aborting the client
 * is left to the caller.
 */
namespace GALDARIO.Utilities.RemoteReporting {
    using System;
    
    
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    public partial class RemoteReportServiceClient : System.ServiceModel.ClientBase<IRemoteReportService>, IRemoteReportService {
        
        /// <remarks/>
        public RemoteReportServiceClient() {
        }
        
        /// <remarks/>
        public RemoteReportServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        /// <remarks/>
        public RemoteReportServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        /// <remarks/>
        public RemoteReportServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        /// <remarks/>
        public RemoteReportServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        /// <remarks/>
        public void Report(System.DateTime time, string traceLevelName, string machineName, string userName, string applicationName, string applicationVersion, string thread, string className, string methodName, string message, string logContext) {
            // Sends one log entry; ClientBase creates the channel on first use of Channel.
            base.Channel.Report(time, traceLevelName, machineName, userName, applicationName, applicationVersion, thread, className, methodName, message, logContext);
        }
        
        /// <remarks/>
        public void ReportTestRun(string applicationVersion, string STB, string serverMachineName, int serverNumber, string gatewayMachineName, string gatewayUserName, string testName, string result, string comment, System.DateTime startTime, System.DateTime endTime, string domain, string project, bool isQCTest) {
            // Reports the outcome of a whole test run together with its start and end times.
            base.Channel.ReportTestRun(applicationVersion, STB, serverMachineName, serverNumber, gatewayMachineName, gatewayUserName, testName, result, comment, startTime, endTime, domain, project, isQCTest);
        }
        
        /// <remarks/>
        public void ReportFailedOcr(System.DateTime time, string traceLevelName, string machineName, string userName, string applicationName, string applicationVersion, string thread, string componentName, string methodName, string logContext, string readOcr, string expectedOcr, System.Drawing.Bitmap ocrBitmap, System.Drawing.Rectangle clip) {
            // Sends the bitmap and its clip rectangle along with the text that was read and the
            // text expected.
            base.Channel.ReportFailedOcr(time, traceLevelName, machineName, userName, applicationName, applicationVersion, thread, componentName, methodName, logContext, readOcr, expectedOcr, ocrBitmap, clip);
        }
        
        /// <remarks/>
        public void Ping() {
            // Carries no data; a call that returns without an exception shows the endpoint
            // answered.
            base.Channel.Ping();
        }
    }
}
