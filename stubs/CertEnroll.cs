// Stand-in for CERTENROLLLib, the interop library of Windows' certificate enrolment COM objects
// (CertEnroll), which Mono does not have. It holds only the types and members that Program.cs
// and CertUtil.cs in src/CertUtil call. Keys are real RSA keys kept in the CSP key container that
// ContainerName names, and the PKCS#10 request is encoded and signed with BouncyCastle.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace CERTENROLLLib
{
    public enum EncodingType { XCN_CRYPT_STRING_BASE64 = 1 }

    public enum X500NameFlags { XCN_CERT_NAME_STR_NONE = 0 }

    public enum X509KeySpec { XCN_AT_KEYEXCHANGE = 1 }

    public enum X509CertificateEnrollmentContext { ContextUser = 1 }

    public enum AlternativeNameType { XCN_CERT_ALT_NAME_RFC822_NAME = 2, XCN_CERT_ALT_NAME_DNS_NAME = 3 }

    [Flags]
    public enum X509PrivateKeyExportFlags { XCN_NCRYPT_ALLOW_EXPORT_FLAG = 1 }

    [Flags]
    public enum X509PrivateKeyUsageFlags
    {
        XCN_NCRYPT_ALLOW_DECRYPT_FLAG = 0x1,
        XCN_NCRYPT_ALLOW_SIGNING_FLAG = 0x2,
        XCN_NCRYPT_ALLOW_KEY_AGREEMENT_FLAG = 0x4,
        XCN_NCRYPT_ALLOW_KEY_IMPORT_FLAG = 0x8,
        XCN_NCRYPT_ALLOW_KEY_EXPORT_FLAG = 0x10,
        XCN_NCRYPT_ALLOW_PLAINTEXT_DECRYPTION_FLAG = 0x20,
        XCN_NCRYPT_ALLOW_SILENT_KEY_ACCESS_FLAG = 0x40,
        XCN_NCRYPT_ALLOW_USAGES_FLAG = 0x80,
        XCN_NCRYPT_ALLOW_ALL_USAGES = 0xffffff
    }

    public class CCspInformation
    {
        public string Name { get; private set; }

        public void InitializeFromName(string strName)
        {
            Name = strName;
        }
    }

    public class CCspInformations : List<CCspInformation> { }

    /// <summary>
    /// An RSA key in the CSP key container ContainerName of the first provider in CspInformations.
    /// </summary>
    public class CX509PrivateKey
    {
        internal RSACryptoServiceProvider Key { get; private set; }
        public string ContainerName { get; set; }
        public int Length { get; set; }
        public X509KeySpec KeySpec { get; set; }
        public X509PrivateKeyUsageFlags KeyUsage { get; set; }
        public X509PrivateKeyExportFlags ExportPolicy { get; set; }
        public CCspInformations CspInformations { get; set; }

        /// <summary>
        /// Opens the key already in the container; throws CryptographicException when there is none.
        /// </summary>
        public void Open()
        {
            Key = new RSACryptoServiceProvider(Parameters(CspProviderFlags.UseExistingKey));
        }

        /// <summary>
        /// Makes a key of Length bits and keeps it in the container.
        /// </summary>
        public void Create()
        {
            Key = new RSACryptoServiceProvider(Length, Parameters(CspProviderFlags.NoFlags));
            Key.PersistKeyInCsp = true;
            // The provider makes its key on first use; this makes and stores it now.
            Key.ExportParameters(false);
        }

        /// <summary>
        /// Removes the key and its container.
        /// </summary>
        public void Delete()
        {
            Key.PersistKeyInCsp = false;
            Close();
        }

        public void Close()
        {
            Key.Dispose();
            Key = null;
        }

        /// <summary>
        /// The key as the base64 CSP blob that RSACryptoServiceProvider.ImportCspBlob reads.
        /// </summary>
        public string Export(string strExportType, EncodingType Encoding)
        {
            return Convert.ToBase64String(Key.ExportCspBlob(true));
        }

        private CspParameters Parameters(CspProviderFlags flags)
        {
            CspParameters parameters = new CspParameters(1, CspInformations?.FirstOrDefault()?.Name, ContainerName);
            parameters.KeyNumber = (int)KeySpec;
            parameters.Flags = flags;
            return parameters;
        }
    }

    public class CX500DistinguishedName
    {
        internal X509Name Name { get; private set; }

        public void Encode(string strName, X500NameFlags NameFlags)
        {
            Name = new X509Name(strName);
        }
    }

    public class CObjectId
    {
        internal string Value { get; private set; }

        public void InitializeFromValue(string strValue)
        {
            Value = strValue;
        }
    }

    public class CObjectIds : List<CObjectId> { }

    public class CAlternativeName
    {
        internal GeneralName Name { get; private set; }

        public void InitializeFromString(AlternativeNameType Type, string strValue)
        {
            Name = new GeneralName(Type == AlternativeNameType.XCN_CERT_ALT_NAME_DNS_NAME ? GeneralName.DnsName : GeneralName.Rfc822Name, strValue);
        }
    }

    public class CAlternativeNames : List<CAlternativeName> { }

    public class CX509Extension
    {
        internal DerObjectIdentifier ObjectId { get; set; }
        internal Asn1Encodable Value { get; set; }
    }

    public class CX509ExtensionEnhancedKeyUsage : CX509Extension
    {
        public void InitializeEncode(CObjectIds pValue)
        {
            ObjectId = X509Extensions.ExtendedKeyUsage;
            Value = new ExtendedKeyUsage(pValue.Select(oid => new DerObjectIdentifier(oid.Value)));
        }
    }

    public class CX509ExtensionAlternativeNames : CX509Extension
    {
        public void InitializeEncode(CAlternativeNames pValue)
        {
            ObjectId = X509Extensions.SubjectAlternativeName;
            Value = new GeneralNames(pValue.Select(name => name.Name).ToArray());
        }
    }

    /// <summary>
    /// A PKCS#10 request for the subject and the extensions added, signed with the private key.
    /// </summary>
    public class CX509CertificateRequestPkcs10
    {
        private CX509PrivateKey m_privateKey;
        private byte[] m_rawData;

        public bool SuppressDefaults { get; set; }
        public CX500DistinguishedName Subject { get; set; }
        public List<CX509Extension> X509Extensions { get; } = new List<CX509Extension>();

        public void InitializeFromPrivateKey(X509CertificateEnrollmentContext Context, CX509PrivateKey pPrivateKey, string strTemplateName)
        {
            m_privateKey = pPrivateKey;
        }

        public void Encode()
        {
            AsymmetricCipherKeyPair keyPair = DotNetUtilities.GetRsaKeyPair(m_privateKey.Key);
            X509ExtensionsGenerator extensions = new X509ExtensionsGenerator();
            foreach (CX509Extension extension in X509Extensions)
                extensions.AddExtension(extension.ObjectId, false, extension.Value);
            AttributePkcs extensionRequest = new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest,
                new DerSet(extensions.Generate()));
            m_rawData = new Pkcs10CertificationRequest(new Asn1SignatureFactory("SHA256WITHRSA", keyPair.Private),
                Subject.Name, keyPair.Public, new DerSet(extensionRequest)).GetEncoded();
        }

        public string get_RawData(EncodingType Encoding)
        {
            return Convert.ToBase64String(m_rawData);
        }
    }

    public class CCspInformationClass : CCspInformation { }
    public class CCspInformationsClass : CCspInformations { }
    public class CX509PrivateKeyClass : CX509PrivateKey { }
    public class CX500DistinguishedNameClass : CX500DistinguishedName { }
    public class CObjectIdClass : CObjectId { }
    public class CObjectIdsClass : CObjectIds { }
    public class CAlternativeNameClass : CAlternativeName { }
    public class CAlternativeNamesClass : CAlternativeNames { }
    public class CX509ExtensionEnhancedKeyUsageClass : CX509ExtensionEnhancedKeyUsage { }
    public class CX509ExtensionAlternativeNamesClass : CX509ExtensionAlternativeNames { }
    public class CX509CertificateRequestPkcs10Class : CX509CertificateRequestPkcs10 { }
}
