namespace Melnoro.CertUtil.ServiceReference2 {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://schemas.microsoft.com/OCS/AuthWebServices/", ConfigurationName="ServiceReference2.WebTicketService")]
    public interface WebTicketService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://docs.oasis-open.org/ws-sx/ws-trust/200512/RST/Issue", ReplyAction="http://docs.oasis-open.org/ws-sx/ws-trust/200512/RSTRC/IssueFinal")]
        System.ServiceModel.Channels.Message IssueToken(System.ServiceModel.Channels.Message request);
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class WebTicketServiceClient : System.ServiceModel.ClientBase<Melnoro.CertUtil.ServiceReference2.WebTicketService>, Melnoro.CertUtil.ServiceReference2.WebTicketService {
        
        public WebTicketServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public System.ServiceModel.Channels.Message IssueToken(System.ServiceModel.Channels.Message request) {
            return base.Channel.IssueToken(request);
        }
    }
}
