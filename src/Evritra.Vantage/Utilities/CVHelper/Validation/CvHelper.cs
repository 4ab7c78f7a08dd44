/*
 * Decides whether a file or an XML document comes from the maker. For an Authenticode-signed file
 * and for signed XML alike, the signature is first checked against the content with the
 * certificate it carries. IsMakerCertificate then builds a chain from that signer, helped by the
 * other certificates in the signature, and requires the signer's subject to name the maker.
 * CheckFileHash compares a file's SHA-256 with an expected hex string, and ShouldBypassCV reads a
 * registry switch. Each public method catches exceptions and answers false.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Evritra.VantageService.Utilities.RegistryUtil;
using Mono.Security;
using Mono.Security.Authenticode;

namespace Evritra.Vantage.Utilities.CVHelper.Validation
{
    /// <summary>
    /// Code and content validation: Authenticode-signed files and signed XML are trusted when the
    /// signature holds, its certificate chains to a root this machine trusts, and the signer is the maker.
    /// </summary>
    public static class CvHelper
    {
        private const string Maker = "Evritra";
        private const int UntrustedChain = 6;
        private const string ServiceKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Evritra\VantageService";

        public static bool CheckFileHash(string filePath, string hash)
        {
            try
            {
                if (string.IsNullOrEmpty(hash) || !File.Exists(filePath))
                {
                    return false;
                }
                using (var sha = SHA256.Create())
                using (var stream = File.OpenRead(filePath))
                {
                    // ToString gives dash-separated uppercase hex, so bytes AB 01 become "AB-01"
                    // and then "AB01". The 64-character result is matched against the trimmed hash
                    // without regard to case.
                    var actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
                    return string.Equals(actual, hash.Trim(), StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool IsAssemblyTrusted(string filePath, out string errorHint)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    errorHint = "file not found: " + filePath;
                    return false;
                }

                // the deformatter's reason 6 is only its own verdict on the chain, which is judged below
                var signature = new AuthenticodeDeformatter(filePath);
                // Reason 0 passes, and reason 6 goes on to the checks below. Any other reason, or
                // no signing certificate, rejects the file.
                if (signature.SigningCertificate == null || (signature.Reason != 0 && signature.Reason != UntrustedChain))
                {
                    errorHint = $"no valid Authenticode signature (reason {signature.Reason}): {filePath}";
                    return false;
                }

                // Mono also answers reason 6 for a signature that does not verify (it sets the certificate first)
                var signer = new PKCS7.SignedData(new PKCS7.ContentInfo(signature.Signature).Content).SignerInfo;
                // The authenticated attributes are gathered into a new ASN.1 node and hashed in
                // that encoding with the signer's algorithm. The signer's RSA signature is then
                // checked against this digest with the signing certificate's key, so a signature
                // that does not verify is rejected even when the deformatter let it through.
                var attributes = new ASN1(0x31);
                signer.AuthenticatedAttributes.Cast<ASN1>().ToList().ForEach(attribute => attributes.Add(attribute));
                var digest = HashAlgorithm.Create(new Oid(signer.HashName).FriendlyName).ComputeHash(attributes.GetBytes());
                if (!((RSACryptoServiceProvider)signature.SigningCertificate.RSA).VerifyHash(digest, signer.HashName, signer.Signature))
                {
                    errorHint = "the Authenticode signature does not verify: " + filePath;
                    return false;
                }

                // Certificates embedded in the signature are added as extra candidates, so
                // intermediates need not be installed on this machine; the root still has to be
                // one the machine trusts.
                var extra = new X509Certificate2Collection();
                foreach (Mono.Security.X509.X509Certificate certificate in signature.Certificates)
                {
                    extra.Add(new X509Certificate2(certificate.RawData));
                }
                return IsMakerCertificate(new X509Certificate2(signature.SigningCertificate.RawData), extra, out errorHint);
            }
            catch (Exception e)
            {
                errorHint = e.Message;
                return false;
            }
        }

        public static bool IsXmlStringTrusted(string xml, out string error)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(xml))
                {
                    error = "empty document";
                    return false;
                }

                // Whitespace is kept because it is part of the signed content, and dropping it
                // would change the digest. A null resolver keeps the load from fetching external
                // resources.
                var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
                document.LoadXml(xml);
                var signatures = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
                // Exactly one signature is allowed, and it must be a direct child of the root
                // element; a second or nested one rejects the document.
                if (signatures.Count != 1 || signatures[0].ParentNode != document.DocumentElement)
                {
                    error = "the document has no enveloped signature";
                    return false;
                }

                var signedXml = new SignedXml(document);
                signedXml.LoadXml((XmlElement)signatures[0]);
                var references = signedXml.SignedInfo.References.Cast<Reference>().ToList();
                // An empty URI refers to the whole document, so only a single reference of that
                // kind is accepted; any other set of references is refused.
                if (references.Count != 1 || references[0].Uri != string.Empty)
                {
                    error = "the signature does not cover the whole document";
                    return false;
                }

                var certificates = signedXml.KeyInfo.OfType<KeyInfoX509Data>()
                    .SelectMany(data => data.Certificates.Cast<X509Certificate>())
                    .Select(certificate => new X509Certificate2(certificate)).ToList();
                if (certificates.Count == 0)
                {
                    error = "the signature carries no certificate";
                    return false;
                }

                // The first certificate in KeyInfo is taken as the signer. Passing true checks
                // only the signature value with its key, and the certificate itself is judged by
                // IsMakerCertificate.
                var signer = certificates[0];
                if (!signedXml.CheckSignature(signer, true))
                {
                    error = "the signature does not match the document";
                    return false;
                }

                var extra = new X509Certificate2Collection();
                certificates.ForEach(certificate => extra.Add(certificate));
                return IsMakerCertificate(signer, extra, out error);
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }
        }

        /// <summary>
        /// The developer switch that stops validation-bound updates: the service key's BypassCV value set to 1.
        /// </summary>
        public static bool ShouldBypassCV()
        {
            try
            {
                // Only the exact string "1" turns the switch on; any other value, or an exception,
                // keeps validation in force.
                return new RegistryHelper().QueryValue(ServiceKey, "BypassCV", true) == "1";
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool IsMakerCertificate(X509Certificate2 signer, X509Certificate2Collection extra, out string error)
        {
            using (var chain = new X509Chain())
            {
                // Revocation is not checked, so the chain comes from the signature's certificates
                // and the machine's stores alone. When Build fails, the status text of each chain
                // element problem is joined into the error.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.ExtraStore.AddRange(extra);
                if (!chain.Build(signer))
                {
                    error = "the certificate of " + signer.Subject + " does not chain to a trusted root: " +
                            string.Join(", ", chain.ChainStatus.Select(status => status.StatusInformation));
                    return false;
                }
            }

            // The maker's name may stand anywhere in the subject, and case is ignored, so a
            // subject containing "O=EVRITRA" passes.
            if (signer.Subject.IndexOf(Maker, StringComparison.OrdinalIgnoreCase) < 0)
            {
                error = "the signer is not " + Maker + ": " + signer.Subject;
                return false;
            }

            error = null;
            return true;
        }
    }
}
