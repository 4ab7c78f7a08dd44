/*
 * Creates an RSA certificate authority on first use, adds it to the current user's Root store and
 * removes it again when the process exits. Leaf certificates are issued under that CA, or under a
 * second CA that is never added to any store, and are bundled with their keys as signers. SignFile
 * and SignXml then attach a signer's certificate and its issuer to an Authenticode signature or to
 * an enveloped XML signature, so the code that checks them can build the chain.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using Mono.Security.Authenticode;
using Mono.Security.X509;
using Mono.Security.X509.Extensions;
using SystemX509 = System.Security.Cryptography.X509Certificates;

namespace Evritra.VantageService.Tests.Support
{
    /// <summary>
    /// A test CA "Evritra Test", trusted in the current user's store for the test run, and a signer it
    /// issues to the maker; an untrusted CA signs what must be refused.
    /// </summary>
    public static class TestSigning
    {
        /// <summary>
        /// Certificate and Issuer hold DER bytes, and Key is the private key matching Certificate.
        /// </summary>
        public sealed class Signer
        {
            public byte[] Certificate;
            public byte[] Issuer;
            public RSA Key;
        }

        /// <summary>
        /// Being lazy, the trusted root enters the store only when Maker or Stranger is first read,
        /// and only once per process.
        /// </summary>
        private static readonly Lazy<Tuple<byte[], RSA>> TrustedCa = new Lazy<Tuple<byte[], RSA>>(() =>
        {
            var ca = CreateCa("CN=Evritra Test", out var caKey);
            var root = new SystemX509.X509Certificate2(ca);
            var store = new SystemX509.X509Store(SystemX509.StoreName.Root, SystemX509.StoreLocation.CurrentUser);
            store.Open(SystemX509.OpenFlags.ReadWrite);
            store.Add(root);
            store.Close();
            // Reopens the same store object at exit, so the root does not outlive the test run.
            AppDomain.CurrentDomain.ProcessExit += (sender, args) =>
            {
                store.Open(SystemX509.OpenFlags.ReadWrite);
                store.Remove(root);
                store.Close();
            };
            return Tuple.Create(ca, caKey);
        });

        /// <summary>
        /// The maker's certificate is issued once and then shared, so every client signed through
        /// Maker carries the same certificate.
        /// </summary>
        private static readonly Lazy<Signer> TrustedSigner = new Lazy<Signer>(() => Issue(TrustedCa.Value.Item1, TrustedCa.Value.Item2, "CN=Vantage Test Signing, O=Evritra"));

        /// <summary>The maker's signer under the trusted test CA.</summary>
        public static Signer Maker => TrustedSigner.Value;

        /// <summary>A signer under the trusted test CA that does not name the maker.</summary>
        public static Signer Stranger => Issue(TrustedCa.Value.Item1, TrustedCa.Value.Item2, "CN=Vantage Test Signing, O=Other Vendor");

        /// <summary>A signer naming the maker under a CA that nobody trusts.</summary>
        public static Signer Untrusted { get; } = Issue(CreateCa("CN=Evritra Untrusted Test", out var key), key, "CN=Vantage Test Signing, O=Evritra");

        public static void SignFile(string path, Signer signer)
        {
            // Both the leaf and its issuer go into the signature, so the chain can reach the
            // trusted root without a network lookup.
            var formatter = new AuthenticodeFormatter { RSA = signer.Key, Hash = "SHA256" };
            formatter.Certificates.Add(new X509Certificate(signer.Certificate));
            formatter.Certificates.Add(new X509Certificate(signer.Issuer));
            // Sign returns false rather than throwing, so a failure is turned into an exception
            // here.
            if (!formatter.Sign(path))
            {
                throw new IOException("signing failed: " + path);
            }
        }

        /// <summary>The document with the signer's enveloped XML signature, its certificates in KeyInfo.</summary>
        public static string SignXml(string xml, Signer signer)
        {
            // Whitespace is preserved so that the digest covers the text exactly as the reader
            // will load it.
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(xml);
            var signedXml = new SignedXml(document) { SigningKey = signer.Key };
            signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
            // An empty URI references the whole document, and the enveloped transform leaves the
            // Signature element out of the digest.
            var reference = new Reference(string.Empty) { DigestMethod = SignedXml.XmlDsigSHA256Url };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            var certificates = new KeyInfoX509Data(new SystemX509.X509Certificate2(signer.Certificate));
            certificates.AddCertificate(new SystemX509.X509Certificate2(signer.Issuer));
            signedXml.KeyInfo.AddClause(certificates);
            signedXml.ComputeSignature();
            // The signature is appended to the root element, which the enveloped transform
            // expects.
            document.DocumentElement.AppendChild(document.ImportNode(signedXml.GetXml(), true));
            return document.OuterXml;
        }

        private static byte[] CreateCa(string name, out RSA key)
        {
            key = RSA.Create(2048);
            var builder = NewBuilder(name, name, key);
            // Marks the certificate as a CA so that leaves it signs can chain to it; because
            // issuer and subject are the same name, it is self-signed.
            builder.Extensions.Add(new BasicConstraintsExtension { CertificateAuthority = true });
            return builder.Sign(key);
        }

        private static Signer Issue(byte[] ca, RSA caKey, string subject)
        {
            var key = RSA.Create(2048);
            // The leaf's issuer name is read back from the CA certificate, so it matches the CA's
            // subject exactly.
            var issuer = new X509Certificate(ca).SubjectName;
            return new Signer { Certificate = NewBuilder(issuer, subject, key).Sign(caKey), Issuer = ca, Key = key };
        }

        private static X509CertificateBuilder NewBuilder(string issuer, string subject, RSA key)
        {
            // The validity runs from a day before now to a year after, which keeps small clock
            // differences from making new certificates not yet valid; a GUID gives each
            // certificate its own serial number.
            return new X509CertificateBuilder(3)
            {
                SerialNumber = Guid.NewGuid().ToByteArray(),
                IssuerName = issuer,
                SubjectName = subject,
                NotBefore = DateTime.UtcNow.AddDays(-1),
                NotAfter = DateTime.UtcNow.AddYears(1),
                SubjectPublicKey = key,
                Hash = "SHA256"
            };
        }
    }
}
