namespace Melnoro.CertUtil.ServiceReference1 {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://schemas.microsoft.com/OCS/AuthWebServices/", ConfigurationName="ServiceReference1.CertProvisioningService")]
    public interface CertProvisioningService {
        
        // CODEGEN: Generating message contract since the wrapper name (ResolveUserRequest) of message ResolveUserRequest does not match the default value (ResolveUser)
        [System.ServiceModel.OperationContractAttribute(Action="http://schemas.microsoft.com/OCS/AuthWebServices/ResolveUser", ReplyAction="http://schemas.microsoft.com/OCS/AuthWebServices/ResolveUserResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(AttributedString))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(ErrorInfoType))]
        Melnoro.CertUtil.ServiceReference1.ResolveUserResponse ResolveUser(Melnoro.CertUtil.ServiceReference1.ResolveUserRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://schemas.microsoft.com/OCS/AuthWebServices/ResolveUser", ReplyAction="http://schemas.microsoft.com/OCS/AuthWebServices/ResolveUserResponse")]
        System.Threading.Tasks.Task<Melnoro.CertUtil.ServiceReference1.ResolveUserResponse> ResolveUserAsync(Melnoro.CertUtil.ServiceReference1.ResolveUserRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (GetAndPublishCertRequest) of message GetAndPublishCertRequest does not match the default value (GetAndPublishCert)
        [System.ServiceModel.OperationContractAttribute(Action="http://schemas.microsoft.com/OCS/AuthWebServices/GetAndPublishCert", ReplyAction="http://schemas.microsoft.com/OCS/AuthWebServices/GetAndPublishCertResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(AttributedString))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(ErrorInfoType))]
        Melnoro.CertUtil.ServiceReference1.GetAndPublishCertResponse GetAndPublishCert(Melnoro.CertUtil.ServiceReference1.GetAndPublishCertRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://schemas.microsoft.com/OCS/AuthWebServices/GetAndPublishCert", ReplyAction="http://schemas.microsoft.com/OCS/AuthWebServices/GetAndPublishCertResponse")]
        System.Threading.Tasks.Task<Melnoro.CertUtil.ServiceReference1.GetAndPublishCertResponse> GetAndPublishCertAsync(Melnoro.CertUtil.ServiceReference1.GetAndPublishCertRequest request);
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class CertProvisioningServiceClient : System.ServiceModel.ClientBase<Melnoro.CertUtil.ServiceReference1.CertProvisioningService>, Melnoro.CertUtil.ServiceReference1.CertProvisioningService {
        
        public CertProvisioningServiceClient() {
        }
        
        public CertProvisioningServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public CertProvisioningServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public CertProvisioningServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public CertProvisioningServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Melnoro.CertUtil.ServiceReference1.ResolveUserResponse Melnoro.CertUtil.ServiceReference1.CertProvisioningService.ResolveUser(Melnoro.CertUtil.ServiceReference1.ResolveUserRequest request) {
            return base.Channel.ResolveUser(request);
        }
        
        public Melnoro.CertUtil.ServiceReference1.ResolveUserResponseType ResolveUser(Melnoro.CertUtil.ServiceReference1.ResolveUserType ResolveUser1) {
            Melnoro.CertUtil.ServiceReference1.ResolveUserRequest inValue = new Melnoro.CertUtil.ServiceReference1.ResolveUserRequest();
            inValue.ResolveUser = ResolveUser1;
            Melnoro.CertUtil.ServiceReference1.ResolveUserResponse retVal = ((Melnoro.CertUtil.ServiceReference1.CertProvisioningService)(this)).ResolveUser(inValue);
            return retVal.ResolveUserResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<Melnoro.CertUtil.ServiceReference1.ResolveUserResponse> Melnoro.CertUtil.ServiceReference1.CertProvisioningService.ResolveUserAsync(Melnoro.CertUtil.ServiceReference1.ResolveUserRequest request) {
            return base.Channel.ResolveUserAsync(request);
        }
        
        public System.Threading.Tasks.Task<Melnoro.CertUtil.ServiceReference1.ResolveUserResponse> ResolveUserAsync(Melnoro.CertUtil.ServiceReference1.ResolveUserType ResolveUser) {
            Melnoro.CertUtil.ServiceReference1.ResolveUserRequest inValue = new Melnoro.CertUtil.ServiceReference1.ResolveUserRequest();
            inValue.ResolveUser = ResolveUser;
            return ((Melnoro.CertUtil.ServiceReference1.CertProvisioningService)(this)).ResolveUserAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Melnoro.CertUtil.ServiceReference1.GetAndPublishCertResponse Melnoro.CertUtil.ServiceReference1.CertProvisioningService.GetAndPublishCert(Melnoro.CertUtil.ServiceReference1.GetAndPublishCertRequest request) {
            return base.Channel.GetAndPublishCert(request);
        }
        
        public Melnoro.CertUtil.ServiceReference1.GetAndPublishCertResponseType GetAndPublishCert(Melnoro.CertUtil.ServiceReference1.GetAndPublishCertType GetAndPublishCert1) {
            Melnoro.CertUtil.ServiceReference1.GetAndPublishCertRequest inValue = new Melnoro.CertUtil.ServiceReference1.GetAndPublishCertRequest();
            inValue.GetAndPublishCert = GetAndPublishCert1;
            Melnoro.CertUtil.ServiceReference1.GetAndPublishCertResponse retVal = ((Melnoro.CertUtil.ServiceReference1.CertProvisioningService)(this)).GetAndPublishCert(inValue);
            return retVal.GetAndPublishCertResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<Melnoro.CertUtil.ServiceReference1.GetAndPublishCertResponse> Melnoro.CertUtil.ServiceReference1.CertProvisioningService.GetAndPublishCertAsync(Melnoro.CertUtil.ServiceReference1.GetAndPublishCertRequest request) {
            return base.Channel.GetAndPublishCertAsync(request);
        }
        
        public System.Threading.Tasks.Task<Melnoro.CertUtil.ServiceReference1.GetAndPublishCertResponse> GetAndPublishCertAsync(Melnoro.CertUtil.ServiceReference1.GetAndPublishCertType GetAndPublishCert) {
            Melnoro.CertUtil.ServiceReference1.GetAndPublishCertRequest inValue = new Melnoro.CertUtil.ServiceReference1.GetAndPublishCertRequest();
            inValue.GetAndPublishCert = GetAndPublishCert;
            return ((Melnoro.CertUtil.ServiceReference1.CertProvisioningService)(this)).GetAndPublishCertAsync(inValue);
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://schemas.microsoft.com/OCS/AuthWebServices/", ConfigurationName="ServiceReference1.RootCertChainService")]
    public interface RootCertChainService {
        
        // CODEGEN: Generating message contract since the wrapper name (GetRootCertChainsRequest) of message GetRootCertChainsRequest does not match the default value (GetRootCertChains)
        [System.ServiceModel.OperationContractAttribute(Action="http://schemas.microsoft.com/OCS/AuthWebServices/GetRootCertChains", ReplyAction="http://schemas.microsoft.com/OCS/AuthWebServices/GetRootCertChainsResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(AttributedString))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(ErrorInfoType))]
        Melnoro.CertUtil.ServiceReference1.GetRootCertChainsResponse GetRootCertChains(Melnoro.CertUtil.ServiceReference1.GetRootCertChainsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://schemas.microsoft.com/OCS/AuthWebServices/GetRootCertChains", ReplyAction="http://schemas.microsoft.com/OCS/AuthWebServices/GetRootCertChainsResponse")]
        System.Threading.Tasks.Task<Melnoro.CertUtil.ServiceReference1.GetRootCertChainsResponse> GetRootCertChainsAsync(Melnoro.CertUtil.ServiceReference1.GetRootCertChainsRequest request);
    }

    [System.Serializable()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.18060")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.xmlsoap.org/ws/2007/03/wstte/")]
    public enum RequestTypeEnum {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("http://docs.oasis-open.org/ws-sx/ws-trust/200512/Issue")]
        httpdocsoasisopenorgwssxwstrust200512Issue,
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("http://docs.oasis-open.org/ws-sx/ws-trust/200512/Renew")]
        httpdocsoasisopenorgwssxwstrust200512Renew,
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("http://schemas.xmlsoap.org/ws/2007/03/wstte/QueryTokenStatus")]
        httpschemasxmlsoaporgws200703wstteQueryTokenStatus,
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("http://docs.oasis-open.org/ws-sx/ws-trust/200512/KET")]
        httpdocsoasisopenorgwssxwstrust200512KET,
    }

    [System.Serializable()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.18060")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.xmlsoap.org/ws/2007/03/wstte/")]
    public enum TokenTypeEnum {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3")]
        httpdocsoasisopenorgwss200401oasis200401wssx509tokenprofile10X509v3,
    }
    
    [System.Serializable()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.18060")]
    [System.Xml.Serialization.XmlTypeAttribute(TypeName="RequestTypeEnum", Namespace="http://docs.oasis-open.org/ws-sx/ws-trust/200512/")]
    public enum RequestTypeEnum1 {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("http://docs.oasis-open.org/ws-sx/ws-trust/200512/Issue")]
        httpdocsoasisopenorgwssxwstrust200512Issue,
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("http://docs.oasis-open.org/ws-sx/ws-trust/200512/Renew")]
        httpdocsoasisopenorgwssxwstrust200512Renew,
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("http://docs.oasis-open.org/ws-sx/ws-trust/200512/Cancel")]
        httpdocsoasisopenorgwssxwstrust200512Cancel,
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("http://docs.oasis-open.org/ws-sx/ws-trust/200512/STSCancel")]
        httpdocsoasisopenorgwssxwstrust200512STSCancel,
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("http://docs.oasis-open.org/ws-sx/ws-trust/200512/Validate")]
        httpdocsoasisopenorgwssxwstrust200512Validate,
    }

    [System.Serializable()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.18060")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/OCS/AuthWebServices/")]
    public enum GenericResponseCodeType {
        
        /// <remarks/>
        NoError,
        
        /// <remarks/>
        InternalError,
    }

    [System.Serializable()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.18060")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/OCS/AuthWebServices/")]
    public enum GetAndPublishCertResponseCodeType {
        
        /// <remarks/>
        NoError,
        
        /// <remarks/>
        InternalError,
        
        /// <remarks/>
        InvalidPublicKey,
        
        /// <remarks/>
        InvalidValidityPeriod,
        
        /// <remarks/>
        InvalidEKU,
        
        /// <remarks/>
        InvalidSipUri,
        
        /// <remarks/>
        InvalidCSR,
        
        /// <remarks/>
        DataStoreUnavailable,
        
        /// <remarks/>
        InvalidDeviceId,
        
        /// <remarks/>
        RequestMalformed,
        
        /// <remarks/>
        AccountDisabled,
        
        /// <remarks/>
        UserImproperlyProvisioned,
    }

    [System.Serializable()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.18060")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/OCS/AuthWebServices/")]
    public enum PublishCertResponseCodeType {
        
        /// <remarks/>
        NoError,
        
        /// <remarks/>
        InternalError,
        
        /// <remarks/>
        ExpiredCert,
        
        /// <remarks/>
        RevokedCert,
        
        /// <remarks/>
        ADMappingFailed,
        
        /// <remarks/>
        InvalidCert,
        
        /// <remarks/>
        AccountDisabled,
        
        /// <remarks/>
        InvalidSipUri,
        
        /// <remarks/>
        InvalidDeviceId,
        
        /// <remarks/>
        RequestMalformed,
    }

    [System.Serializable()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.18060")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/OCS/AuthWebServices/")]
    public enum ResolveUserResponseCodeType {
        
        /// <remarks/>
        NoError,
        
        /// <remarks/>
        InternalError,
        
        /// <remarks/>
        InvalidUCIdentifier,
    }

    [System.Serializable()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.18060")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/OCS/AuthWebServices/")]
    public enum ResponseClassType {
        
        /// <remarks/>
        Success,
        
        /// <remarks/>
        Warning,
        
        /// <remarks/>
        Error,
    }
}
