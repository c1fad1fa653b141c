/*
 * Enrolls a client-authentication certificate for an identity and puts it in the current user's
 * personal store. Main first calls GetWebTicket, which trades a phone number and PIN for a SAML
 * web ticket. That ticket's proof key is derived by ComputeCombinedKey from client and server
 * entropy, and the ticket then secures a channel to the certificate provisioning service.
 * MakeCertRequest builds a fresh key pair and a PKCS#10 request and leaves the key in the static
 * field pri. Main later exports that key and binds it to the returned certificate, so
 * MakeCertRequest must run before that step. The thumbprint is printed on success, and each
 * failure prints a message and makes Main return -1.
 */
using System;
using System.IdentityModel;
using System.IdentityModel.Tokens;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.ServiceModel.Security.Tokens;
using System.Xml;
using CERTENROLLLib;
using Melnoro.CertUtil.ServiceReference1;
using Melnoro.CertUtil.ServiceReference2;

namespace Melnoro.CertUtil
{
    class Program
    {
        /// <summary>
        /// Key object set only by MakeCertRequest and read by Main once the service has answered.
        /// </summary>
        private static CX509PrivateKey pri;

        /// <summary>
        /// Sets up a 2048-bit exchange key in the key container named after identity. With open
        /// true it opens an existing container, otherwise it creates a new key. Failures surface as
        /// exceptions, which MakeCertRequest relies on to tell whether a container already exists.
        /// </summary>
        private static CX509PrivateKey CreatePK(string identity, bool open)
        {
            CX509PrivateKey privateKey = new CX509PrivateKeyClass();
            CCspInformation ci = new CCspInformationClass();
            CCspInformations cis = new CCspInformationsClass();
            // Pinning the key to this one CSP keeps it in a CSP key container, the same kind of
            // store Main later reaches through RSACryptoServiceProvider.
            ci.InitializeFromName("Microsoft Enhanced Cryptographic Provider v1.0");
            cis.Add(ci);
            privateKey.ContainerName = identity;
            privateKey.Length = 2048;
            privateKey.KeySpec = X509KeySpec.XCN_AT_KEYEXCHANGE;
            privateKey.KeyUsage = (X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_KEY_AGREEMENT_FLAG |
                X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_PLAINTEXT_DECRYPTION_FLAG |
                X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_DECRYPT_FLAG |
                X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_SILENT_KEY_ACCESS_FLAG |
                X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_SIGNING_FLAG |
                X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_KEY_IMPORT_FLAG |
                X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_KEY_EXPORT_FLAG |
                X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_USAGES_FLAG |
                X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_ALL_USAGES);
            // Export has to be allowed here, or pri.Export in Main cannot produce the key blob.
            privateKey.ExportPolicy = X509PrivateKeyExportFlags.XCN_NCRYPT_ALLOW_EXPORT_FLAG;
            privateKey.CspInformations = cis;
            if (open)
            {
                privateKey.Open();
            }
            else
            {
                privateKey.Create();
            }
            return privateKey;
        }

        /// <summary>
        /// Returns a base64 PKCS#10 request whose subject is CN=identity, with a
        /// client-authentication EKU and an e-mail style alternative name equal to identity.
        /// Returns null when no key object could be obtained.
        /// </summary>
        private static string MakeCertRequest(string identity)
        {
            CX509CertificateRequestPkcs10 objPkcs10 = new CX509CertificateRequestPkcs10Class();
            CX500DistinguishedName subject = new CX500DistinguishedNameClass();
            // Opening first probes for a container of this name. If it opens, its key is deleted
            // so a freshly created key replaces it. If opening throws, the key is created directly
            // in the catch below.
            try
            {
                pri = CreatePK(identity, true);
                if (pri != null)
                {
                    pri.Delete();
                }
                pri = CreatePK(identity, false);
            }
            catch (Exception)
            {
                // Also reached when the delete or the first create throws. One more create is
                // tried, and if it fails the failure is only printed.
                try
                {
                    pri = CreatePK(identity, false);
                }
                catch
                {
                    Console.WriteLine("PK failed");
                }
            }
            // Stops before building a request when no key object was obtained.
            if (pri == null)
            {
                Console.WriteLine("PK failed");
                return null;
            }
            subject.Encode("CN=" + identity, X500NameFlags.XCN_CERT_NAME_STR_NONE);
            // Ties the request to pri in the user context; the empty string names no certificate
            // template.
            objPkcs10.InitializeFromPrivateKey(X509CertificateEnrollmentContext.ContextUser, pri, "");
            // Keeps default extensions out, so the request carries only the subject and the two
            // extensions added below.
            objPkcs10.SuppressDefaults = true;
            objPkcs10.Subject = subject;
            CX509ExtensionEnhancedKeyUsage objEku = new CX509ExtensionEnhancedKeyUsageClass();
            CObjectIds ekus = new CObjectIdsClass();
            CObjectId eku = new CObjectIdClass();
            eku.InitializeFromValue("1.3.6.1.5.5.7.3.2"); // Client Authentication
            ekus.Add(eku);
            objEku.InitializeEncode(ekus);
            CX509ExtensionAlternativeNamesClass ext = new CX509ExtensionAlternativeNamesClass();
            CAlternativeName alt = new CAlternativeNameClass();
            // The RFC 822 name type puts identity into the alternative name in e-mail form.
            alt.InitializeFromString(AlternativeNameType.XCN_CERT_ALT_NAME_RFC822_NAME, identity);
            CAlternativeNames alts = new CAlternativeNamesClass();
            alts.Add(alt);
            ext.InitializeEncode(alts);
            objPkcs10.X509Extensions.Add((CX509Extension)objEku);
            objPkcs10.X509Extensions.Add((CX509Extension)ext);
            // Encode must run before get_RawData; the base64 text is what Main places in the
            // BinarySecurityToken value.
            objPkcs10.Encode();
            return objPkcs10.get_RawData(EncodingType.XCN_CRYPT_STRING_BASE64);
        }

        /// <summary>
        /// Derives keySize bits of proof key using HMAC-SHA1, with the requestor entropy as secret
        /// and the issuer entropy as seed. A(1)=HMAC(seed) and A(n)=HMAC(A(n-1)), and each output
        /// block is HMAC(A(n) followed by seed). Example: keySize 256 needs 32 bytes, so the first
        /// 20-byte block is copied whole and the second supplies its first 12 bytes.
        /// </summary>
        public static byte[] ComputeCombinedKey(byte[] requestorEntropy, byte[] issuerEntropy, int keySize)
        {
            // Accepts 64 to 4096 bits, that is 8 to 512 bytes; a size that is not a multiple of 8
            // is rounded down by the division below.
            if (keySize < 64 || keySize > 4096) throw new ArgumentOutOfRangeException("keySize");
            if (issuerEntropy == null || requestorEntropy == null)
                throw new ArgumentOutOfRangeException("entropy");

            KeyedHashAlgorithm mac = new HMACSHA1(requestorEntropy, true);
            byte[] result = new byte[keySize / 8];
            byte[] ph = issuerEntropy;
            // Buffer for A(n) followed by the seed; HashSize is 160 bits, so with 32 bytes of
            // issuer entropy it is 52 bytes.
            byte[] label = new byte[mac.HashSize / 8 + ph.Length];
            // P_SHA-1 algorithm, as defined in RFC 4346 per TLS
            for (int i = 0; i < result.Length; )
            {
                // State is reset before every hash. ph starts as the seed, so the first pass
                // yields A(1).
                mac.Initialize();
                ph = mac.ComputeHash(ph);
                ph.CopyTo(label, 0);
                issuerEntropy.CopyTo(label, ph.Length);

                mac.Initialize();
                byte[] hash = mac.ComputeHash(label);
                // Copies until either the result or the block runs out; i only advances here,
                // which is why the outer loop has no increment.
                for (int j = 0; i < result.Length && j < hash.Length; j++)
                {
                    result[i++] = hash[j];
                }
            }
            return result;
        }

        /// <summary>
        /// Asks the web ticket service on host for a symmetric-proof SAML 1.1 ticket for appliesTo,
        /// sending phone and PIN as user name credentials and context as the request context.
        /// Returns a GenericXmlSecurityToken keyed with the combined key, or null when the client,
        /// response or conditions are missing; service errors are rethrown.
        /// </summary>
        private static System.IdentityModel.Tokens.SecurityToken
            GetWebTicket(string host, string context, string phone, string pin, string appliesTo)
        {
            // The binding is loaded by this name from the application configuration.
            CustomBinding binding = new CustomBinding("WebTicketServicePin");
            EndpointAddress address = new EndpointAddress("https://" + host + ":443/WebTicket/WebTicketService.svc/pin");
            WebTicketServiceClient client = new WebTicketServiceClient(binding,
                address);
            if (client == null || client.ClientCredentials == null || client.ClientCredentials.UserName == null)
            {
                Console.WriteLine("Failed to initialize WebTicketService client");
                return null;
            }
            client.ClientCredentials.UserName.UserName = phone;
            client.ClientCredentials.UserName.Password = pin;
            string tokenType = "http://docs.oasis-open.org/wss/oasis-wss-saml-token-profile-1.1#SAMLV1.1";
            string requestType = "http://schemas.xmlsoap.org/ws/2005/02/trust/Issue";
            var keyType = "http://docs.oasis-open.org/ws-sx/ws-trust/200512/SymmetricKey";
            // The proof key's size in bits; our entropy is as long as the key.
            var keySize = 256;
            // Random non-zero bytes go to the service as requestor entropy and stay here as the
            // HMAC secret for ComputeCombinedKey.
            var rngCsp = new RNGCryptoServiceProvider();
            byte[] requestorEntropy = new byte[keySize / 8];
            rngCsp.GetNonZeroBytes(requestorEntropy);
            var token = new BinarySecretSecurityToken(requestorEntropy);
            // keySize goes in as bits and matches the 32 bytes of entropy.
            var rst = new RequestSecurityToken(context, tokenType, requestType,
                keySize, keyType, null, token, new EndpointAddress(appliesTo));
            // get response token
            Message requestMessage = Message.CreateMessage(MessageVersion.Soap11,
                 "http://docs.oasis-open.org/ws-sx/ws-trust/200512/RST/Issue",
                    rst);
            Message responseMessage;
            try
            {
                responseMessage = client.IssueToken(requestMessage);
            }
            catch
            {
                // The factory aborts the channel it made; Mono's ClientBase.Abort would try to
                // make that channel again and throw over the first exception.
                client.ChannelFactory.Abort();
                throw;
            }
            // Reached only when IssueToken returned, so the client is closed normally rather than
            // aborted.
            client.Close();
            if (responseMessage == null)
            {
                Console.WriteLine("IssueToken failed");
                return null;
            }
            // get issued token
            XmlReader xr = new XmlTextReader(new StringReader(responseMessage.ToString())) { DtdProcessing = DtdProcessing.Prohibit };
            XmlDocument samlToken = new XmlDocument();
            WSSecurityTokenSerializer tokenSerializer = new WSSecurityTokenSerializer();
            SecurityKeyIdentifierClause attachedRef = null;
            SecurityKeyIdentifierClause unattachedRef = null;
            BinarySecretSecurityToken issuerEntropyToken = null;
            // Each branch steps into the matched element, reads its content and consumes its end
            // tag, so the loop continues after that element.
            while (xr.Read())
            {
                if (xr.LocalName == "TokenType")
                {
                    xr.Read();
                    tokenType = xr.ReadContentAsString();
                    xr.ReadEndElement();
                }
                if (xr.LocalName == "RequestedSecurityToken")
                {
                    xr.Read();
                    samlToken = new XmlDocument();
                    samlToken.Load(xr);
                    xr.ReadEndElement();
                }
                if (xr.LocalName == "RequestedAttachedReference")
                {
                    xr.Read();
                    attachedRef = tokenSerializer.ReadKeyIdentifierClause(xr);
                    xr.ReadEndElement();
                }
                if (xr.LocalName == "RequestedUnattachedReference")
                {
                    xr.Read();
                    unattachedRef = tokenSerializer.ReadKeyIdentifierClause(xr);
                    xr.ReadEndElement();
                }
                if (xr.LocalName == "Entropy")
                {
                    xr.Read();
                    // The issuer entropy must arrive as a binary secret; its bytes become the seed
                    // for the combined key.
                    issuerEntropyToken = (BinarySecretSecurityToken)tokenSerializer.ReadToken(xr, null);
                    xr.ReadEndElement();
                }
            }
            // Conditions is looked up as a direct child of the assertion root in the SAML 1.x
            // namespace; its two attributes give the ticket's lifetime.
            XmlElement samlTokenConditions = samlToken.DocumentElement["Conditions",
                System.IdentityModel.Tokens.SamlConstants.Namespace];
            if (samlTokenConditions == null)
            {
                Console.WriteLine("Conditions element not found");
                return null;
            }
            XmlAttribute notBeforeAttribute = samlTokenConditions.Attributes["NotBefore"];
            XmlAttribute notOnOrAfterAttribute = samlTokenConditions.Attributes["NotOnOrAfter"];
            if (notBeforeAttribute == null || notOnOrAfterAttribute == null)
            {
                Console.WriteLine("Invalid token response");
                return null;
            }
            var notBefore = DateTime.Parse(notBeforeAttribute.Value, System.Globalization.CultureInfo.InvariantCulture);
            var notOnOrAfter = DateTime.Parse(notOnOrAfterAttribute.Value, System.Globalization.CultureInfo.InvariantCulture);
            // compute combined key
            var key = new BinarySecretSecurityToken(ComputeCombinedKey(requestorEntropy, issuerEntropyToken.GetKeyBytes(), keySize));
            // The assertion XML is kept as received, together with its references, so it can be
            // attached as the issued token.
            return new GenericXmlSecurityToken(samlToken.DocumentElement, key, notBefore, notOnOrAfter, attachedRef, unattachedRef, null);
        }

        /// <summary>
        /// Expects host, device id, identity, phone and PIN in that order. Returns 0 after storing
        /// the certificate and -1 on every failure, including fewer than five arguments.
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length < 5)
            {
                return -1;
            }
            try
            {
                var host = args[0];
                var deviceid = args[1];
                var identity = args[2];
                var phone = args[3];
                var pin = args[4];
                System.IdentityModel.Tokens.SecurityToken token;
                try
                {
                    // The ticket is scoped to the provisioning service on the same host, with the
                    // device id as the request context.
                    token = GetWebTicket(host, deviceid, phone, pin,
                        "https://" + host + "/CertProv/CertProvisioningService.svc");
                }
                catch (Exception)
                {
                    Console.WriteLine("Failed to get WebTicket");
                    return -1;
                }
                if (token == null)
                {
                    Console.WriteLine("Failed to get WebTicket");
                    return -1;
                }
                // The binding is read from configuration by name, and the address targets the
                // matching proof endpoint of the service.
                var binding = new CustomBinding("CertProvisioningServiceWebTicketProof_SHA1");
                var address = new EndpointAddress("https://" + host + "/CertProv/CertProvisioningService.svc/WebTicket_Proof_SHA1");
                var client = new CertProvisioningServiceClient(binding, address);
                if (client == null || client.ChannelFactory == null)
                {
                    Console.WriteLine("Failed to ctrate CertProvision client");
                    return -1;
                }
                // Calls made through this channel carry the web ticket as their issued token.
                var channel = client.ChannelFactory.CreateChannelWithIssuedToken(token, address);
                if (channel == null)
                {
                    Console.WriteLine("Failed to create channel");
                    return -1;
                }
                string requestBody;
                try
                {
                    // Besides the request text, this call sets pri, which the export below depends
                    // on.
                    requestBody = MakeCertRequest(identity);
                }
                catch (Exception)
                {
                    Console.WriteLine("failed to make request");
                    return -1;
                }
                if (string.IsNullOrEmpty(requestBody))
                {
                    Console.WriteLine("failed to create request");
                    return -1;
                }
                // Wraps the PKCS#10 text as a base64 binary security token, with a new GUID as its
                // id.
                var reqSecToken = new BinarySecurityTokenType();
                reqSecToken.EncodingType = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd#Base64Binary";
                reqSecToken.ValueType = "http://schemas.microsoft.com/OCS/AuthWebServices.xsd#PKCS10";
                reqSecToken.Id = Guid.NewGuid().ToString();
                reqSecToken.Value = requestBody;
                var rst = new RequestSecurityTokenType();
                rst.RequestType = RequestTypeEnum1.httpdocsoasisopenorgwssxwstrust200512Issue;
                rst.TokenType = TokenTypeEnum1.httpdocsoasisopenorgwss200401oasis200401wssx509tokenprofile10X509v3;
                rst.BinarySecurityToken = reqSecToken;
                var input = new GetAndPublishCertRequest(new GetAndPublishCertType()
                {
                    Entity = identity,
                    DeviceId = deviceid,
                    RequestSecurityToken1 = rst
                });
                GetAndPublishCertResponse response;
                try
                {
                    response = channel.GetAndPublishCert(input);
                }
                catch
                {
                    client.ChannelFactory.Abort();
                    throw;
                }
                if (response == null)
                {
                    Console.WriteLine("no response");
                    return -1;
                }
                // Checks every level down to the returned token. When the service sent ErrorInfo,
                // it is printed as the response code, then the description.
                if (response.GetAndPublishCertResponse1 == null ||
                    response.GetAndPublishCertResponse1.RequestSecurityTokenResponse1 == null ||
                    response.GetAndPublishCertResponse1.RequestSecurityTokenResponse1.RequestedSecurityToken == null ||
                    response.GetAndPublishCertResponse1.RequestSecurityTokenResponse1.RequestedSecurityToken.BinarySecurityToken == null)
                {
                    if (response.GetAndPublishCertResponse1 != null &&
                        response.GetAndPublishCertResponse1.ErrorInfo != null)
                    {
                        Console.WriteLine("Error: {1} - {0}", response.GetAndPublishCertResponse1.ErrorInfo.Description,
                            response.GetAndPublishCertResponse1.ErrorInfo.ResponseCode);
                    }
                    else
                    {
                        Console.WriteLine("invalid response");
                    }
                    return -1;
                }
                var certResponse = response.GetAndPublishCertResponse1.RequestSecurityTokenResponse1.RequestedSecurityToken.BinarySecurityToken.Value;
                if (string.IsNullOrEmpty(certResponse))
                {
                    Console.WriteLine("no certificate response");
                    return -1;
                }
                // The token value is the issued certificate in base64.
                var certBytes = Convert.FromBase64String(certResponse);
                // Exports the same key the request was built from, so it belongs with the returned
                // certificate.
                var privateKeyBlob = pri.Export("PRIVATEBLOB", EncodingType.XCN_CRYPT_STRING_BASE64);
                var netCert = new X509Certificate2(certBytes);
                // Imports the key into a CSP container named after identity and attaches it, so
                // the stored certificate has a private key.
                var rsa = new RSACryptoServiceProvider(new CspParameters()
                {
                    KeyContainerName = identity
                });
                rsa.ImportCspBlob(Convert.FromBase64String(privateKeyBlob));
                netCert.PrivateKey = rsa;
                var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                // MaxAllowed opens the store with the highest access the user has.
                store.Open(OpenFlags.MaxAllowed);
                store.Add(netCert);
                store.Close();
                // The thumbprint is the only output on success.
                Console.WriteLine(netCert.Thumbprint);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                Console.WriteLine(e.StackTrace);
                if (e.InnerException != null)
                {
                    Console.WriteLine(e.InnerException.ToString());
                    Console.WriteLine(e.InnerException.StackTrace);
                }
                return -1;
            }
            return 0;
        }
    }

    /// <summary>
    /// Base for WS-Trust request body writers. It holds the context, token type, key size and
    /// applies-to address that a subclass's OnWriteBodyContents writes out. base(true) marks the
    /// body as buffered, so it can be written more than once. The parameterless constructor starts
    /// from empty strings, key size 0 and no address.
    /// </summary>
    public abstract class RequestSecurityTokenBase : BodyWriter
    {
        private string m_context;
        private string m_tokenType;
        private int m_keySize;
        private EndpointAddress m_appliesTo;

        protected RequestSecurityTokenBase()
            : this(string.Empty, string.Empty, 0, null)
        {
        }

        protected RequestSecurityTokenBase(string context, string tokenType, int keySize, EndpointAddress appliesTo)
            : base(true)
        {
            m_context = context;
            m_tokenType = tokenType;
            m_keySize = keySize;
            m_appliesTo = appliesTo;
        }

        public string Context
        {
            get
            {
                return m_context;
            }
            set
            {
                m_context = value;
            }
        }

        public string TokenType
        {
            get
            {
                return m_tokenType;
            }
            set
            {
                m_tokenType = value;
            }
        }

        public int KeySize
        {
            get
            {
                return m_keySize;
            }
            set
            {
                m_keySize = value;
            }
        }

        public EndpointAddress AppliesTo
        {
            get
            {
                return m_appliesTo;
            }
            set
            {
                m_appliesTo = value;
            }
        }
    }
}
