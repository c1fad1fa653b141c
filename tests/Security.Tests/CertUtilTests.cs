/*
 * Tests the certificate enrolment code at several levels. Whole-program runs check exit codes and
 * printed output when the web ticket cannot be had. Reflection reaches the combined-key and
 * certificate-request helpers of both enrolment types and compares them against a reference P_SHA1
 * and parsed PKCS#10 requests. Two more tests check the two request forms: the hand-written
 * WS-Trust body is written and read back, and the generated client message is captured before it
 * is sent.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Security.Tokens;
using System.Xml;
using Melnoro.CertUtil;
using Melnoro.CertUtil.ServiceReference1;
using CERTENROLLLib;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Xunit;

namespace Melnoro.Tests
{
    public class CertUtilTests
    {
        /// <summary>
        /// The trust namespace without a trailing slash, as RequestSecurityToken writes it; the
        /// generated types need this value with a slash appended.
        /// </summary>
        private const string Trust = "http://docs.oasis-open.org/ws-sx/ws-trust/200512";

        /// <summary>Program (001) and CertUtil (002) hold the same enrolment.</summary>
        public static readonly object[][] Enrolments = { new object[] { typeof(Program) }, new object[] { typeof(Melnoro.CertUtil.CertUtil) } };

        /// <summary>
        /// With all five arguments the run gets as far as the web ticket, fails there and prints
        /// only the failure line; the exit code -1 shows up as 255 because a process exit status
        /// keeps only its low byte.
        /// </summary>
        [Fact]
        public void CertUtilReportsTheWebTicketFailureAndExitsMinusOne()
        {
            Tuple<int, string> run = Mono.Run("CertUtil.exe localhost dev1 alice@example.com 1001 1234");

            Assert.Equal(255, run.Item1);
            Assert.Equal("Failed to get WebTicket", run.Item2.Trim());
        }

        /// <summary>
        /// With four arguments the run stops before any network step and prints nothing at all, yet
        /// still exits with -1, seen as 255.
        /// </summary>
        [Fact]
        public void CertUtilWithFewerThanFiveArgumentsExitsMinusOneSilently()
        {
            Tuple<int, string> run = Mono.Run("CertUtil.exe localhost dev1 alice@example.com 1001");

            Assert.Equal(255, run.Item1);
            Assert.Equal("", run.Item2);
        }

        /// <summary>
        /// Through LS the same failure is printed first, followed by the enrolment log, which
        /// carries the text of an InvalidOperationException.
        /// </summary>
        [Fact]
        public void LSGetCertPrintsTheEnrolmentLog()
        {
            Tuple<int, string> run = Mono.Run("LS.exe /getcert localhost dev1 alice@example.com 1001 1234");

            Assert.StartsWith("Failed to get WebTicket" + Environment.NewLine, run.Item2);
            Assert.Contains("System.InvalidOperationException", run.Item2);
        }

        /// <summary>
        /// GetCertInternal counts the command switch as an argument, so five entries are one too
        /// few.
        /// </summary>
        [Fact]
        public void GetCertInternalWithFewerThanSixArgumentsClearsTheLogAndFails()
        {
            // Something is put into the shared static log first, so the empty log afterwards
            // proves the call cleared it even though it failed.
            Melnoro.CertUtil.CertUtil.log.Append("an earlier run");

            Assert.Equal(-1, Melnoro.CertUtil.CertUtil.GetCertInternal(new[] { "/getcert", "localhost", "dev1", "alice@example.com", "1001" }));
            Assert.Equal("", Melnoro.CertUtil.CertUtil.log.ToString());
        }

        /// <summary>
        /// Reference P_SHA1 to check against. A(1) is the HMAC of the seed, each later A is the
        /// HMAC of the previous one, and each round appends HMAC(A + seed). For 32 bytes, two
        /// 20-byte rounds give 40 bytes, which are cut to 32.
        /// </summary>
        private static byte[] PSha1(byte[] secret, byte[] seed, int length)
        {
            HMACSHA1 hmac = new HMACSHA1(secret);
            byte[] a = seed, output = new byte[0];
            while (output.Length < length)
            {
                a = hmac.ComputeHash(a);
                output = output.Concat(hmac.ComputeHash(a.Concat(seed).ToArray())).ToArray();
            }
            return output.Take(length).ToArray();
        }

        /// <summary>
        /// Resolves the public static ComputeCombinedKey of the given type. It unwraps
        /// TargetInvocationException so that Assert.Throws sees the exception the method itself
        /// threw.
        /// </summary>
        private static Func<byte[], byte[], int, byte[]> CombinedKey(Type enrolment)
        {
            MethodInfo method = enrolment.GetMethod("ComputeCombinedKey");
            return (requestor, issuer, keySize) =>
            {
                try
                {
                    return (byte[])method.Invoke(null, new object[] { requestor, issuer, keySize });
                }
                catch (TargetInvocationException e)
                {
                    throw e.InnerException;
                }
            };
        }

        /// <summary>
        /// The key size is in bits and the result length is the size divided by 8, rounded down:
        /// 256 gives 32 bytes, 100 gives 12, 4096 gives 512 and 64 gives 8.
        /// </summary>
        [Theory]
        [MemberData(nameof(Enrolments))]
        public void ComputeCombinedKeyIsPSha1OfTheRequestorKeyAndTheIssuerSeed(Type enrolment)
        {
            Func<byte[], byte[], int, byte[]> combine = CombinedKey(enrolment);
            byte[] requestor = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
            byte[] issuer = Enumerable.Range(100, 16).Select(i => (byte)i).ToArray();

            Assert.Equal(PSha1(requestor, issuer, 32), combine(requestor, issuer, 256));
            Assert.Equal(PSha1(requestor, issuer, 12), combine(requestor, issuer, 100));
            // Swapping the arguments swaps the HMAC key and the seed, which shows the first
            // argument is the HMAC secret.
            Assert.Equal(PSha1(issuer, requestor, 512), combine(issuer, requestor, 4096));
            Assert.Equal(8, combine(requestor, issuer, 64).Length);
        }

        /// <summary>
        /// The accepted key sizes run from 64 to 4096 bits inclusive. A null on either side is
        /// reported against the entropy parameter, with the same exception type as the size checks.
        /// </summary>
        [Theory]
        [MemberData(nameof(Enrolments))]
        public void ComputeCombinedKeyRefusesSizesOutOfRangeAndMissingEntropy(Type enrolment)
        {
            Func<byte[], byte[], int, byte[]> combine = CombinedKey(enrolment);
            byte[] entropy = new byte[32];

            Assert.Equal("keySize", Assert.Throws<ArgumentOutOfRangeException>(() => combine(entropy, entropy, 63)).ParamName);
            Assert.Equal("keySize", Assert.Throws<ArgumentOutOfRangeException>(() => combine(entropy, entropy, 4097)).ParamName);
            Assert.Equal("entropy", Assert.Throws<ArgumentOutOfRangeException>(() => combine(null, entropy, 256)).ParamName);
            Assert.Equal("entropy", Assert.Throws<ArgumentOutOfRangeException>(() => combine(entropy, null, 256)).ParamName);
        }

        /// <summary>
        /// Program and CertUtil differ only in how the identity is put into the subject alternative
        /// name: as an RFC 822 name or as a DNS name.
        /// </summary>
        [Theory]
        [InlineData(typeof(Program), GeneralName.Rfc822Name)]
        [InlineData(typeof(Melnoro.CertUtil.CertUtil), GeneralName.DnsName)]
        public void MakeCertRequestSignsARequestForTheIdentityWithANewKeyEachTime(Type enrolment, int alternativeNameType)
        {
            string identity = "u" + Guid.NewGuid().ToString("N") + "@example.com";
            MethodInfo make = enrolment.GetMethod("MakeCertRequest", BindingFlags.NonPublic | BindingFlags.Static);
            // The static pri field holds the key of the most recent request, so it has to be
            // exported before the second request replaces it.
            FieldInfo pri = enrolment.GetField("pri", BindingFlags.NonPublic | BindingFlags.Static);
            Func<Pkcs10CertificationRequest> request = () =>
                new Pkcs10CertificationRequest(Convert.FromBase64String((string)make.Invoke(null, new object[] { identity })));
            try
            {
                Pkcs10CertificationRequest first = request();
                RSACryptoServiceProvider exported = new RSACryptoServiceProvider();
                // The private blob is imported into an RSA provider only to read its modulus,
                // which is then compared with the public key inside the first request.
                exported.ImportCspBlob(Convert.FromBase64String(((CX509PrivateKey)pri.GetValue(null)).Export("PRIVATEBLOB", EncodingType.XCN_CRYPT_STRING_BASE64)));
                Pkcs10CertificationRequest second = request();

                // The request must carry a valid self-signature, a CN subject equal to the
                // identity, exactly one extended key usage and exactly one alternative name.
                Assert.True(first.Verify());
                Assert.Equal("CN=" + identity, first.GetCertificationRequestInfo().Subject.ToString());
                X509Extensions extensions = first.GetRequestedExtensions();
                Assert.Equal("1.3.6.1.5.5.7.3.2", ExtendedKeyUsage.FromExtensions(extensions).GetAllUsages().Single().Id);
                GeneralName name = GeneralNames.FromExtensions(extensions, X509Extensions.SubjectAlternativeName).GetNames().Single();
                Assert.Equal(alternativeNameType, name.TagNo);
                Assert.Equal(identity, name.Name.ToString());
                BigInteger modulus = ((RsaKeyParameters)first.GetPublicKey()).Modulus;
                Assert.Equal(modulus, new BigInteger(1, exported.ExportParameters(false).Modulus));
                // A different modulus in the second request shows a fresh key pair is made on
                // every call.
                Assert.NotEqual(modulus, ((RsaKeyParameters)second.GetPublicKey()).Modulus);
            }
            finally
            {
                ((CX509PrivateKey)pri.GetValue(null)).Delete();
            }
        }

        /// <summary>
        /// Builds the request with a null computed key algorithm to check that the element is left
        /// out. It wraps the request in a SOAP 1.1 message and reads the body back as XML.
        /// </summary>
        [Fact]
        public void RequestSecurityTokenWritesTheWSTrustRequest()
        {
            byte[] nonce = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
            RequestSecurityToken rst = new RequestSecurityToken("dev1",
                "http://docs.oasis-open.org/wss/oasis-wss-saml-token-profile-1.1#SAMLV1.1",
                "http://schemas.xmlsoap.org/ws/2005/02/trust/Issue", 256, Trust + "/SymmetricKey", null,
                new BinarySecretSecurityToken(nonce), new EndpointAddress("https://localhost/CertProv/CertProvisioningService.svc"));
            Message message = Message.CreateMessage(MessageVersion.Soap11, Trust + "/RST/Issue", rst);
            XmlDocument body = new XmlDocument();
            body.Load(message.GetReaderAtBodyContents());
            XmlNamespaceManager ns = new XmlNamespaceManager(body.NameTable);
            ns.AddNamespace("t", Trust);
            ns.AddNamespace("wsp", "http://schemas.xmlsoap.org/ws/2004/09/policy");
            ns.AddNamespace("a", "http://www.w3.org/2005/08/addressing");
            // The null-conditional returns null for an absent node, which is what the last
            // assertion relies on.
            Func<string, string> text = path => body.SelectSingleNode("/t:RequestSecurityToken/" + path, ns)?.InnerText;

            Assert.Equal("dev1", body.DocumentElement.GetAttribute("Context"));
            Assert.Equal("http://docs.oasis-open.org/wss/oasis-wss-saml-token-profile-1.1#SAMLV1.1", text("t:TokenType"));
            Assert.Equal("http://schemas.xmlsoap.org/ws/2005/02/trust/Issue", text("t:RequestType"));
            Assert.Equal("256", text("t:KeySize"));
            Assert.Equal(Trust + "/SymmetricKey", text("t:KeyType"));
            Assert.Equal(Convert.ToBase64String(nonce), text("t:Entropy/t:BinarySecret[@Type='" + Trust + "/Nonce']"));
            Assert.Equal("https://localhost/CertProv/CertProvisioningService.svc", text("wsp:AppliesTo/a:EndpointReference/a:Address"));
            Assert.Null(text("t:ComputedKeyAlgorithm"));
        }

        /// <summary>Keeps the request that the client hands to the channel, and sends nothing.</summary>
        private class RequestCapture : IClientMessageInspector, IEndpointBehavior
        {
            /// <summary>
            /// Filled with the whole outgoing envelope as text just before it would be sent.
            /// </summary>
            public string Request;

            public object BeforeSendRequest(ref Message request, IClientChannel channel)
            {
                Request = request.ToString();
                // Throwing here stops the call before anything reaches the transport, so the
                // endpoint address is never contacted.
                throw new OperationCanceledException();
            }

            public void AfterReceiveReply(ref Message reply, object correlationState) { }
            public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection parameters) { }
            /// <summary>
            /// Hooks this inspector into the client runtime once the behavior is added to the
            /// endpoint; the other behavior members do nothing.
            /// </summary>
            public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime runtime) { runtime.MessageInspectors.Add(this); }
            public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher dispatcher) { }
            public void Validate(ServiceEndpoint endpoint) { }
        }

        /// <summary>
        /// The generated types use the trust namespace with a trailing slash, so the namespace
        /// manager maps the prefix to that form.
        /// </summary>
        [Fact]
        public void GetAndPublishCertRequestIsSerialisedInTheServiceNamespaces()
        {
            CertProvisioningServiceClient client = new CertProvisioningServiceClient(new BasicHttpBinding(), new EndpointAddress("http://127.0.0.1:9/"));
            RequestCapture capture = new RequestCapture();
            client.Endpoint.Behaviors.Add(capture);
            GetAndPublishCertType request = new GetAndPublishCertType
            {
                Entity = "alice@example.com",
                DeviceId = "dev1",
                RequestSecurityToken1 = new RequestSecurityTokenType
                {
                    RequestType = RequestTypeEnum1.httpdocsoasisopenorgwssxwstrust200512Issue,
                    TokenType = TokenTypeEnum1.httpdocsoasisopenorgwss200401oasis200401wssx509tokenprofile10X509v3,
                    BinarySecurityToken = new BinarySecurityTokenType
                    {
                        EncodingType = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd#Base64Binary",
                        ValueType = "http://schemas.microsoft.com/OCS/AuthWebServices.xsd#PKCS10",
                        Id = "c0ffee00-0000-4000-8000-000000000001",
                        Value = "TUlJQg=="
                    }
                }
            };

            // The call throws out of the inspector, and by then the capture already holds the
            // serialised request.
            Assert.Throws<OperationCanceledException>(() => client.GetAndPublishCert(request));
            XmlDocument envelope = new XmlDocument();
            envelope.LoadXml(capture.Request);
            XmlNamespaceManager ns = new XmlNamespaceManager(envelope.NameTable);
            ns.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            ns.AddNamespace("o", "http://schemas.microsoft.com/OCS/AuthWebServices/");
            ns.AddNamespace("t", Trust + "/");
            ns.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
            ns.AddNamespace("wsu", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");
            Func<string, XmlNode> node = path => envelope.SelectSingleNode("/s:Envelope/s:Body/o:GetAndPublishCert/" + path, ns);

            Assert.Equal("alice@example.com", node("o:Entity").InnerText);
            Assert.Equal("dev1", node("o:DeviceId").InnerText);
            Assert.Equal("http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3", node("t:RequestSecurityToken/t:TokenType").InnerText);
            Assert.Equal(Trust + "/Issue", node("t:RequestSecurityToken/t:RequestType").InnerText);
            XmlNode token = node("t:RequestSecurityToken/wsse:BinarySecurityToken");
            Assert.Equal("TUlJQg==", token.InnerText);
            // Id is qualified in the utility namespace while ValueType and EncodingType are
            // unqualified attributes, following the generated serialisation attributes.
            Assert.Equal("c0ffee00-0000-4000-8000-000000000001", token.Attributes["Id", ns.LookupNamespace("wsu")].Value);
            Assert.Equal("http://schemas.microsoft.com/OCS/AuthWebServices.xsd#PKCS10", token.Attributes["ValueType"].Value);
            Assert.Equal(request.RequestSecurityToken1.BinarySecurityToken.EncodingType, token.Attributes["EncodingType"].Value);
        }
    }
}
