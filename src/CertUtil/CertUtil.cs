/*
 * Obtains a certificate from a certificate provisioning web service and installs it, with its
 * private key, in the current user's personal store. GetCertInternal drives the flow. GetWebTicket
 * trades a phone number and PIN for a SAML token whose proof key comes from ComputeCombinedKey.
 * MakeCertRequest then builds a PKCS#10 request around a fresh RSA key, and the service's answer
 * is paired with that key and stored. MakeCertRequest leaves the key in the static pri field,
 * which GetCertInternal later exports, so the request must be made before the certificate is
 * stored. Progress and errors go through Log and LogException into the static log buffer and to
 * IPC.
 */
using System;
using System.ServiceModel.Channels;
using System.ServiceModel;
using System.ServiceModel.Security.Tokens;
using System.Security.Cryptography;
using Melnoro.MediaGateway.Interop;
using System.Text;
using System.ServiceModel.Security;
using System.IdentityModel.Tokens;
using System.Xml;
using System.Globalization;
using CERTENROLLLib;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;


namespace Melnoro.CertUtil
{
    class CertUtil
    {
        /// <summary>
        /// Collects the messages of the current GetCertInternal run, which clears it at the start;
        /// it is public, so the text can be read outside this class after the call returns.
        /// </summary>
        public static StringBuilder log = new StringBuilder();
        /// <summary>
        /// Shared source of the client entropy bytes sent with each web ticket request.
        /// </summary>
        private static RNGCryptoServiceProvider random = new RNGCryptoServiceProvider();
        /// <summary>
        /// Key pair set by MakeCertRequest and used again by GetCertInternal to export the private
        /// key; it is null when key creation failed.
        /// </summary>
        private static CX509PrivateKey pri = null;

        /// <summary>
        /// Configures a 2048-bit exchange key in the container named by identity on a named CSP.
        /// With open true it attaches to an existing container; otherwise it creates a new key.
        /// Either call throws when that is not possible.
        /// </summary>
        private static CX509PrivateKey CreatePK(string identity, bool open)
        {
            CX509PrivateKey pri = new CX509PrivateKeyClass();
            CCspInformation CI = new CCspInformationClass();
            CCspInformations CIs = new CCspInformationsClass();
            CI.InitializeFromName("Microsoft Enhanced Cryptographic Provider v1.0");
            CIs.Add(CI);
            pri.ContainerName = identity;
            pri.Length = 2048;
            pri.KeySpec = X509KeySpec.XCN_AT_KEYEXCHANGE;
            pri.KeyUsage = X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_ALL_USAGES;
            // Export must be allowed because GetCertInternal exports the private key as a blob
            // once the certificate arrives.
            pri.ExportPolicy = X509PrivateKeyExportFlags.XCN_NCRYPT_ALLOW_EXPORT_FLAG;
            pri.CspInformations = CIs;
            if (open)
                pri.Open();
            else
                pri.Create();
            return pri;
        }

        private static string MakeCertRequest(string identity)
        {
            CX509CertificateRequestPkcs10 req = new CX509CertificateRequestPkcs10Class();
            CX500DistinguishedName reqDN = new CX500DistinguishedNameClass();

            try
            {
                // Opening succeeds only when a container with this name already exists; that old
                // key is deleted so a fresh one can be created under the same name.
                pri = CreatePK(identity, true);
                if (pri != null)
                    pri.Delete();
                pri = CreatePK(identity, false);
            }
            catch (Exception ex)
            {
                // When opening, deleting or the first create throws, one more create is tried;
                // both exceptions are logged only if that attempt fails too.
                pri = null;
                try
                {
                    pri = CreatePK(identity, false);
                }
                catch (Exception ex1)
                {
                    LogException(ex, "PK failed");
                    LogException(ex1, "=========");
                }
            }

            if (pri == null)
            {
                Log("PK failed");
                return null;
            }

            // The subject and the DNS alternative name both carry the identity, e.g. identity
            // host1 gives CN=host1 and DNS name host1.
            reqDN.Encode("CN=" + identity, X500NameFlags.XCN_CERT_NAME_STR_NONE);

            // Initializing from pri puts that key's public half into the request. SuppressDefaults
            // keeps the request to the subject and the extensions added below.
            req.InitializeFromPrivateKey(X509CertificateEnrollmentContext.ContextUser, pri, "");
            req.SuppressDefaults = true;
            req.Subject = reqDN;

            CX509ExtensionEnhancedKeyUsage eku = new CX509ExtensionEnhancedKeyUsageClass();
            CObjectId oid = new CObjectIdClass();

            // The request carries a single enhanced key usage OID.
            oid.InitializeFromValue("1.3.6.1.5.5.7.3.2");

            CObjectIds oids = new CObjectIdsClass();

            oids.Add(oid);
            eku.InitializeEncode(oids);

            CX509ExtensionAlternativeNames altName = new CX509ExtensionAlternativeNamesClass();
            CAlternativeName sName = new CAlternativeNameClass();
            sName.InitializeFromString(AlternativeNameType.XCN_CERT_ALT_NAME_DNS_NAME, identity);

            CAlternativeNames Names = new CAlternativeNamesClass();
            Names.Add(sName);
            altName.InitializeEncode(Names);

            req.X509Extensions.Add((CX509Extension)eku);
            req.X509Extensions.Add((CX509Extension)altName);
            // Encode must run after all extensions are added; the result is base64 text, which
            // GetCertInternal sends unchanged.
            req.Encode();
            return req.get_RawData(EncodingType.XCN_CRYPT_STRING_BASE64);
        }

        /// <summary>
        /// Derives keySize bits from the two entropies with the HMAC-SHA1 P_SHA-1 expansion.
        /// requestorEntropy is the HMAC key and issuerEntropy the seed; A(i) = HMAC(A(i-1)),
        /// starting from the seed, and each block HMAC(A(i) + seed) is appended until the buffer is
        /// full. With keySize 256 the buffer is 32 bytes, so two 20-byte blocks run and the second
        /// is cut to 12 bytes.
        /// </summary>
        public static byte[] ComputeCombinedKey(byte[] requestorEntropy, byte[] issuerEntropy, int keySize)
        {
            // keySize is in bits and must be 64 to 4096; a value not divisible by 8 drops the
            // remainder bits. Null entropies are rejected with an out-of-range exception rather
            // than a null-argument one.
            if ((keySize < 64) || (keySize > 4096))
            {
                throw new ArgumentOutOfRangeException("keySize");
            }
            if ((issuerEntropy == null) || (requestorEntropy == null))
            {
                throw new ArgumentOutOfRangeException("entropy");
            }
            KeyedHashAlgorithm algorithm = new HMACSHA1(requestorEntropy, true);
            byte[] buffer = new byte[keySize / 8];
            byte[] src = issuerEntropy;
            // dst holds one hash followed by the seed; its size stays fixed because every SHA-1
            // hash is 20 bytes.
            byte[] dst = new byte[(algorithm.HashSize / 8) + src.Length];
            int index = 0;
            while (index < buffer.Length)
            {
                algorithm.Initialize();
                // src becomes the next A(i), so each round chains on the previous hash rather than
                // on the seed.
                src = algorithm.ComputeHash(src);
                src.CopyTo(dst, 0);
                issuerEntropy.CopyTo(dst, src.Length);
                algorithm.Initialize();
                byte[] hash = algorithm.ComputeHash(dst);
                for (int i = 0; i < hash.Length; i++)
                {
                    // Stops mid-block once the buffer is full, which trims the last block.
                    if (index >= buffer.Length)
                    {
                        break;
                    }
                    buffer[index++] = hash[i];
                }
            }
            return buffer;
        }

        /// <summary>
        /// Requests a SAML 1.1 token over WS-Trust, with phone and pin as username credentials, and
        /// returns it with a proof key derived from both sides' entropy. It returns null when a
        /// checked part of the response is missing and lets service exceptions propagate to
        /// GetCertInternal.
        /// </summary>
        private static SecurityToken GetWebTicket(string host, string context, string phone, string pin, string appliesTo)
        {
            // The binding is built from the named binding configuration; the endpoint path selects
            // the PIN variant of the service.
            System.ServiceModel.Channels.CustomBinding binding = new System.ServiceModel.Channels.CustomBinding("WebTicketServicePin");
            EndpointAddress address = new EndpointAddress("https://" + host + ":443/WebTicket/WebTicketService.svc/pin");

            ServiceReference2.WebTicketServiceClient wt = new ServiceReference2.WebTicketServiceClient(binding, address);
            if ((wt == null) || (wt.ClientCredentials == null) || (wt.ClientCredentials.UserName == null))
            {
                Log("Failed to initialize WebTicketService client");
                return null;
            }

            wt.ClientCredentials.UserName.UserName = phone;
            wt.ClientCredentials.UserName.Password = pin;


            string tokenType = "http://docs.oasis-open.org/wss/oasis-wss-saml-token-profile-1.1#SAMLV1.1";
            string requestType = "http://schemas.xmlsoap.org/ws/2005/02/trust/Issue";

            string keyType = "http://docs.oasis-open.org/ws-sx/ws-trust/200512/SymmetricKey";
            int keySize = 256;

            // Entropy is optional. If you need you can include your own entropy.

            byte[] ownEntropy = new byte[keySize / 8];
            // Non-zero random bytes fill the 32-byte client entropy, which is sent in the request
            // and kept for deriving the proof key.
            random.GetNonZeroBytes(ownEntropy);
            BinarySecretSecurityToken entropy = new BinarySecretSecurityToken(ownEntropy);

            // Create RST
            RequestSecurityToken rst = new RequestSecurityToken(context,
                                                                tokenType, requestType,
                                                                keySize,
                                                                keyType,
                                                                null, entropy,
                                                                new EndpointAddress(appliesTo)
                                                                );

            // The request object becomes the body of a SOAP 1.1 message with the WS-Trust Issue
            // action.
            System.ServiceModel.Channels.Message sendMessage = System.ServiceModel.Channels.Message.CreateMessage(
                MessageVersion.Soap11,
                "http://docs.oasis-open.org/ws-sx/ws-trust/200512/RST/Issue",
                rst);

            System.ServiceModel.Channels.Message result;
            try
            {
                result = wt.IssueToken(sendMessage);
            }
            catch
            {
                // The factory aborts the channel it made; Mono's ClientBase.Abort would try to
                // make that channel again and throw over the first exception.
                wt.ChannelFactory.Abort();
                throw;
            }

            // The client is closed only after a successful call; the failure path aborts instead.
            wt.Close();

            if (result == null)
            {
                Log("IssueToken failed");
                return null;
            }

            // Get message body
            XmlReader reader = new XmlTextReader(new System.IO.StringReader(result.ToString()));
            XmlDocument responseDoc = new XmlDocument();
            WSSecurityTokenSerializer tokenSerializer = new WSSecurityTokenSerializer();
            SecurityKeyIdentifierClause requestedAttachedReference = null;
            SecurityKeyIdentifierClause requestedUnattachedReference = null;
            BinarySecretSecurityToken issuerEntropy = null;

            // The response is scanned by element local name only, so an element with one of these
            // names is taken whatever its namespace.
            while (reader.Read())
            {
                if (reader.LocalName == "TokenType")
                {
                    // Each branch steps into the element, reads its content and consumes the end
                    // tag. Because the checks run in sequence, the node reached after one branch
                    // is tested by the following ones in the same pass.
                    reader.Read();
                    tokenType = reader.ReadContentAsString();
                    reader.ReadEndElement();
                }

                if (reader.LocalName == "RequestedSecurityToken")
                {
                    reader.Read();
                    // The token element is loaded into its own document so its root can be
                    // returned as the token XML.
                    responseDoc = new XmlDocument();
                    responseDoc.Load(reader);
                    reader.ReadEndElement();
                }

                if (reader.LocalName == "RequestedAttachedReference")
                {
                    reader.Read();
                    requestedAttachedReference = tokenSerializer.ReadKeyIdentifierClause(reader);
                    reader.ReadEndElement();
                }

                if (reader.LocalName == "RequestedUnattachedReference")
                {
                    reader.Read();
                    requestedUnattachedReference = tokenSerializer.ReadKeyIdentifierClause(reader);
                    reader.ReadEndElement();
                }

                if (reader.LocalName == "Entropy")
                {
                    reader.Read();
                    // The cast throws if the returned entropy is not a binary secret, and that
                    // exception reaches GetCertInternal.
                    issuerEntropy = (BinarySecretSecurityToken)tokenSerializer.ReadToken(reader, null);
                    reader.ReadEndElement();
                }
            }

            reader.Dispose();

            // The SAML Conditions element supplies the validity window given to the returned
            // token.
            XmlElement conditions = responseDoc.DocumentElement["Conditions", SamlConstants.Namespace];

            if (conditions == null)
            {
                Log("Conditions element not found");
                return null;
            }

            XmlAttribute notBeforeAttr = conditions.Attributes["NotBefore"];
            XmlAttribute notOnOrAfterAttr = conditions.Attributes["NotOnOrAfter"];

            if ((notBeforeAttr == null) || (notOnOrAfterAttr == null))
            {
                Log("Invalid token response");
                return null;
            }

            // Both times are parsed with the invariant culture, so the service's timestamp text
            // reads the same under any machine locale.
            DateTime validFrom = DateTime.Parse(notBeforeAttr.Value, CultureInfo.InvariantCulture);
            DateTime validTo = DateTime.Parse(notOnOrAfterAttr.Value, CultureInfo.InvariantCulture);

            // Use request and response entropies to derive the SAML 1.1 key
            BinarySecretSecurityToken proofKey = new BinarySecretSecurityToken(ComputeCombinedKey(ownEntropy, issuerEntropy.GetKeyBytes(), keySize));
            // The proof key combines our 32 random bytes with the Entropy sent back by the
            // service. The provisioning channel signs with this key, so the service must derive
            // the same bytes. The response must carry an Entropy element; otherwise GetKeyBytes
            // throws and the caller logs a web ticket failure.
            return new GenericXmlSecurityToken(responseDoc.DocumentElement, proofKey, validFrom, validTo, requestedAttachedReference, requestedUnattachedReference, null);
        }

        /// <summary>
        /// Keeps the message in the run log and forwards it to IPC.Log.
        /// </summary>
        private static void Log(string message)
        {
            log.AppendLine(message);
            IPC.Log(message);
        }

        private static void LogException(Exception ex)
        {
            LogException(ex, string.Empty);
        }

        /// <summary>
        /// Records the optional message, the exception's message and full text, and the same for
        /// one level of inner exception; deeper inner exceptions appear only inside ToString.
        /// </summary>
        private static void LogException(Exception ex, string message)
        {
            IPC.LogException(ex, message);
            if (!string.IsNullOrEmpty(message))
                log.AppendLine(message);
            log.AppendLine(ex.Message);
            log.AppendLine(ex.ToString());

            if (ex.InnerException != null)
            {
                log.AppendLine(ex.InnerException.Message);
                log.AppendLine(ex.InnerException.ToString());
            }
        }

        /// <summary>
        /// Runs the whole provisioning and returns 0 once the certificate is stored, or -1 on any
        /// failure, with the reason in log. args needs at least six entries: index 0 is not read,
        /// then come host, context, identity, phone and pin.
        /// </summary>
        public static int GetCertInternal(string[] args)
        {
            // Clearing first leaves log holding only this run's messages.
            log.Clear();
            int retval = -1;

            if (args.Length < 6)
                return retval;

            string host = args[1];
            string context = args[2];
            string identity = args[3];
            string phone = args[4];
            string pin = args[5];

            try
            {
                SecurityToken webTicket = null;

                try
                {
                    // The token is requested for the provisioning service address on the same host
                    // as the channel built below.
                    webTicket = GetWebTicket(host, context, phone, pin, "https://" + host + "/CertProv/CertProvisioningService.svc");
                }
                catch (Exception ex)
                {
                    LogException(ex, "Failed to get WebTicket");
                    return retval;
                }

                if (webTicket == null)
                {
                    Log("Failed to get WebTicket");
                    return retval;
                }

                System.ServiceModel.Channels.CustomBinding binding = new System.ServiceModel.Channels.CustomBinding("CertProvisioningServiceWebTicketProof_SHA1");
                EndpointAddress address = new EndpointAddress("https://" + host + "/CertProv/CertProvisioningService.svc/WebTicket_Proof_SHA1");
                ServiceReference1.CertProvisioningServiceClient cp = new ServiceReference1.CertProvisioningServiceClient(binding, address);

                if ((cp == null) || (cp.ChannelFactory == null))
                {
                    Log("Failed to ctrate CertProvision client");
                    return retval;
                }

                // The web ticket is attached as the issued token for calls on this channel.
                ServiceReference1.CertProvisioningService certprov = cp.ChannelFactory.CreateChannelWithIssuedToken(webTicket, address);

                if (certprov == null)
                {
                    cp.Close();
                    Log("Failed to create channel");
                    return retval;
                }

                string csr;

                try
                {
                    // This call also sets pri, which is exported after the certificate arrives.
                    csr = MakeCertRequest(identity);
                }
                catch (Exception ex)
                {
                    cp.Close();
                    LogException(ex, "failed to make request");
                    return retval;
                }

                if (string.IsNullOrEmpty(csr))
                {
                    cp.Close();
                    Log("failed to create request");
                    return retval;
                }


                // The base64 request travels as a binary security token typed as PKCS#10, with a
                // fresh GUID as its Id.
                ServiceReference1.BinarySecurityTokenType binSecToken =
                    new ServiceReference1.BinarySecurityTokenType();
                binSecToken.EncodingType =
                    "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd#Base64Binary";
                binSecToken.ValueType =
                    "http://schemas.microsoft.com/OCS/AuthWebServices.xsd#PKCS10";
                binSecToken.Id = Guid.NewGuid().ToString();
                binSecToken.Value = csr;

                ServiceReference1.RequestSecurityTokenType reqsectok =
                    new ServiceReference1.RequestSecurityTokenType();
                reqsectok.RequestType =
                    ServiceReference1.RequestTypeEnum1.httpdocsoasisopenorgwssxwstrust200512Issue;
                reqsectok.TokenType =
                    ServiceReference1.TokenTypeEnum1.httpdocsoasisopenorgwss200401oasis200401wssx509tokenprofile10X509v3;
                reqsectok.BinarySecurityToken = binSecToken;

                // Entity carries the identity and DeviceId the context argument.
                ServiceReference1.GetAndPublishCertRequest serviceReq =
                    new ServiceReference1.GetAndPublishCertRequest(new ServiceReference1.GetAndPublishCertType()
                    {
                        Entity = identity,
                        DeviceId = context,
                        RequestSecurityToken1 = reqsectok
                    });


                ServiceReference1.GetAndPublishCertResponse serviceResp;
                try
                {
                    serviceResp = certprov.GetAndPublishCert(serviceReq);
                }
                catch
                {
                    // Aborting the factory tears down the failed channel; the rethrow lands in the
                    // outer catch, which logs and returns -1.
                    cp.ChannelFactory.Abort();
                    throw;
                }

                if (serviceResp == null)
                {
                    cp.Close();
                    Log("no response");
                    return retval;
                }

                cp.Close();

                // Each level of the nested response is checked before the certificate is read. A
                // service ErrorInfo, when present, is logged with its response code first and its
                // description second.
                if ((serviceResp.GetAndPublishCertResponse1 == null) ||
                    (serviceResp.GetAndPublishCertResponse1.RequestSecurityTokenResponse1 == null) ||
                    (serviceResp.GetAndPublishCertResponse1.RequestSecurityTokenResponse1.RequestedSecurityToken == null) ||
                    (serviceResp.GetAndPublishCertResponse1.RequestSecurityTokenResponse1.RequestedSecurityToken.BinarySecurityToken == null))
                {
                    if ((serviceResp.GetAndPublishCertResponse1 != null) &&
                           (serviceResp.GetAndPublishCertResponse1.ErrorInfo != null)
                        )
                    {
                        Log(string.Format("Error: {1} - {0}\n", 
                            serviceResp.GetAndPublishCertResponse1.ErrorInfo.Description,
                            serviceResp.GetAndPublishCertResponse1.ErrorInfo.ResponseCode));
                    }
                    else
                        Log("invalid response");
                    return retval;
                }


                string input = serviceResp.GetAndPublishCertResponse1.RequestSecurityTokenResponse1.RequestedSecurityToken.BinarySecurityToken.Value;

                if (string.IsNullOrEmpty(input))
                {
                    Log("no certificate response");
                    return retval;
                }

                // A malformed base64 value throws here and ends in the outer catch.
                byte[] rawData = Convert.FromBase64String(input);

                // The issued certificate arrives without a private key. The key made for the
                // request is exported and imported into a CSP container so the stored certificate
                // can use it.
                string privateKeyBlob = pri.Export("PRIVATEBLOB", EncodingType.XCN_CRYPT_STRING_BASE64);

                X509Certificate2 certificate = new X509Certificate2(rawData);

                // The container takes the identity as its name, as the request key did in
                // CreatePK.
                CspParameters csp = new CspParameters();
                csp.KeyContainerName = identity;
                RSACryptoServiceProvider provider = new RSACryptoServiceProvider(csp);

                provider.ImportCspBlob(Convert.FromBase64String(privateKeyBlob));
                certificate.PrivateKey = provider;

                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                // MaxAllowed opens the current user's personal store with the highest access
                // granted.
                store.Open(OpenFlags.MaxAllowed);
                store.Add(certificate);
                store.Close();

                // The thumbprint is the last message of a successful run.
                Log(certificate.Thumbprint);

                provider.Dispose();
                certificate.Dispose();
                // Closing the request key leaves the field set until the next request replaces it.
                pri.Close();
                store.Dispose();
            }
            catch (Exception ex)
            {
                LogException(ex);
                return retval;
            }

            return 0;
        }
    }
}
