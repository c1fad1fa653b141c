/*
 * Builds the WS-Trust issue request that travels as the body of a WCF message. The constructor
 * keeps the fields the base class does not hold. OnWriteBodyContents runs when the message body is
 * serialised and writes the elements in a fixed order. Entropy and AppliesTo are written as nested
 * structures rather than plain text.
 */
using System.Globalization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security.Tokens;
using System.Xml;

namespace Melnoro.CertUtil
{
    /// <summary>
    /// The WS-Trust RequestSecurityToken body that GetWebTicket sends to the web ticket service:
    /// Context, TokenType, RequestType, KeySize, KeyType, the requestor's Entropy as a BinarySecret
    /// nonce and AppliesTo. A null computed key algorithm, entropy or AppliesTo is left out.
    /// </summary>
    public class RequestSecurityToken : RequestSecurityTokenBase
    {
        /// <summary>
        /// Has no trailing slash, unlike the namespace the generated request types use, so the two
        /// request forms land in different XML namespaces.
        /// </summary>
        private const string TrustNamespace = "http://docs.oasis-open.org/ws-sx/ws-trust/200512";
        private const string PolicyNamespace = "http://schemas.xmlsoap.org/ws/2004/09/policy";
        private string m_requestType;
        private string m_keyType;
        private string m_computedKeyAlgorithm;
        private BinarySecretSecurityToken m_requestorEntropy;

        public RequestSecurityToken(string context, string tokenType, string requestType, int keySize, string keyType,
            string computedKeyAlgorithm, BinarySecretSecurityToken requestorEntropy, EndpointAddress appliesTo)
            : base(context, tokenType, keySize, appliesTo)
        {
            m_requestType = requestType;
            m_keyType = keyType;
            m_computedKeyAlgorithm = computedKeyAlgorithm;
            m_requestorEntropy = requestorEntropy;
        }

        protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
        {
            // Context is written as an attribute of the root element, not as a child element like
            // the other fields.
            writer.WriteStartElement("t", "RequestSecurityToken", TrustNamespace);
            writer.WriteAttributeString("Context", Context);
            writer.WriteElementString("t", "TokenType", TrustNamespace, TokenType);
            writer.WriteElementString("t", "RequestType", TrustNamespace, m_requestType);
            // Formatted with the invariant culture so the element always holds plain digits
            // whatever the thread culture; a key size of 256 is written as 256.
            writer.WriteElementString("t", "KeySize", TrustNamespace, KeySize.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("t", "KeyType", TrustNamespace, m_keyType);
            if (m_computedKeyAlgorithm != null)
            {
                writer.WriteElementString("t", "ComputedKeyAlgorithm", TrustNamespace, m_computedKeyAlgorithm);
            }
            if (m_requestorEntropy != null)
            {
                // The raw bytes of the entropy token are written base64-encoded inside
                // BinarySecret, which is itself wrapped in Entropy.
                byte[] nonce = m_requestorEntropy.GetKeyBytes();
                writer.WriteStartElement("t", "Entropy", TrustNamespace);
                writer.WriteStartElement("t", "BinarySecret", TrustNamespace);
                // The Type value is the trust namespace with the Nonce suffix appended.
                writer.WriteAttributeString("Type", TrustNamespace + "/Nonce");
                writer.WriteBase64(nonce, 0, nonce.Length);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            if (AppliesTo != null)
            {
                writer.WriteStartElement("wsp", "AppliesTo", PolicyNamespace);
                // The address is written as a WS-Addressing 1.0 EndpointReference inside
                // AppliesTo, so its Address child is in the addressing namespace rather than the
                // policy namespace.
                AppliesTo.WriteTo(AddressingVersion.WSAddressing10, writer);
                writer.WriteEndElement();
            }
            // Closes the root element opened first; every nested start above has its own end, so
            // the writer is balanced on return.
            writer.WriteEndElement();
        }
    }
}
