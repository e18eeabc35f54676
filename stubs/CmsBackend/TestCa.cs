// Stand-in for the CMS back-end web service: the test certificate authorities behind submitCSR / getCsrStatus.
// One self-signed CA per CA name ("authca", "ccca"), made at the first start in a process, kept in memory only.
// A CSR is checked (PKCS#10, its signature) and answered with an X.509 certificate for the CSR's subject and key,
// signed by that CA.
// BouncyCastle is used because Mono lacks CertificateRequest.
using System;
using System.Collections.Generic;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace CmsBackend
{
    public sealed class TestCa
    {
        private static readonly SecureRandom Random = new SecureRandom();
        private readonly Dictionary<string, AsymmetricCipherKeyPair> _keys = new Dictionary<string, AsymmetricCipherKeyPair>();
        private readonly Dictionary<string, X509Certificate> _certs = new Dictionary<string, X509Certificate>();

        public TestCa(params string[] caNames)
        {
            foreach (var name in caNames)
            {
                var gen = new RsaKeyPairGenerator();
                gen.Init(new KeyGenerationParameters(Random, 2048));
                var key = gen.GenerateKeyPair();
                var dn = new X509Name("CN=" + name + ",OU=CMS back-end stand-in,O=garradex test");
                var cg = new X509V3CertificateGenerator();
                cg.SetSerialNumber(NewSerial());
                cg.SetIssuerDN(dn);
                cg.SetSubjectDN(dn);
                cg.SetNotBefore(DateTime.UtcNow.AddDays(-1));
                cg.SetNotAfter(DateTime.UtcNow.AddYears(10));
                cg.SetPublicKey(key.Public);
                cg.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
                cg.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.KeyCertSign | KeyUsage.CrlSign));
                cg.AddExtension(X509Extensions.SubjectKeyIdentifier, false, new SubjectKeyIdentifierStructure(key.Public));
                _keys[name] = key;
                _certs[name] = cg.Generate(new Asn1SignatureFactory("SHA256WITHRSA", key.Private, Random));
            }
        }

        public bool Knows(string caName) => caName != null && _keys.ContainsKey(caName);

        /// <summary>Checks a PKCS#10 request (DER) and issues its certificate; throws ArgumentException when it is not valid.</summary>
        public X509Certificate Issue(string caName, byte[] csrDer)
        {
            Pkcs10CertificationRequest csr;
            try
            {
                csr = new Pkcs10CertificationRequest(csrDer);
            }
            catch (Exception e)
            {
                throw new ArgumentException("CSR is not a PKCS#10 request: " + e.Message);
            }
            if (!csr.Verify())
                throw new ArgumentException("CSR signature does not verify");

            var info = csr.GetCertificationRequestInfo();
            var publicKey = csr.GetPublicKey();
            var ca = _certs[caName];
            var auth = caName == "authca";
            var cg = new X509V3CertificateGenerator();
            cg.SetSerialNumber(NewSerial());
            cg.SetIssuerDN(ca.SubjectDN);
            cg.SetSubjectDN(info.Subject);
            cg.SetNotBefore(DateTime.UtcNow.AddMinutes(-5));
            cg.SetNotAfter(DateTime.UtcNow.AddYears(2));
            cg.SetPublicKey(publicKey);
            cg.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(false));
            cg.AddExtension(X509Extensions.KeyUsage, true, auth
                ? new KeyUsage(KeyUsage.DigitalSignature)
                : new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.NonRepudiation | KeyUsage.KeyEncipherment));
            if (auth)
                cg.AddExtension(X509Extensions.ExtendedKeyUsage, false,
                    new ExtendedKeyUsage(KeyPurposeID.id_kp_clientAuth, KeyPurposeID.id_kp_smartcardlogon));
            cg.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifierStructure(ca));
            cg.AddExtension(X509Extensions.SubjectKeyIdentifier, false, new SubjectKeyIdentifierStructure(publicKey));
            return cg.Generate(new Asn1SignatureFactory("SHA256WITHRSA", _keys[caName].Private, Random));
        }

        private static BigInteger NewSerial()
        {
            // 63 random bits, so that the DER integer never needs a leading zero byte
            return new BigInteger(63, Random).Add(BigInteger.One);
        }
    }
}
