/*
 * Plain data shapes for certificate lookup: a request that names a certificate by serial number,
 * and a flat record of one certificate's subject, issuer, validity window, key and algorithm
 * details, and its encoded content as text.
 */
using System;

namespace RenlaTor.Models
{
    public class GetCertificateRequest
    {
        public string SerialNumber { get; set; }
    }

    public class CertificateInfo
    {
        public string Subject { get; set; }
        public string Issuer { get; set; }
        public string SerialNumber { get; set; }
        public string Thumbprint { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime ValidUntil { get; set; }
        public string FriendlyName { get; set; }
        /// <summary>
        /// Only a flag; the record itself carries no key material, just whether the described
        /// certificate has a private key.
        /// </summary>
        public bool HasPrivateKey { get; set; }
        public string KeyAlgorithm { get; set; }
        public string SignatureAlgorithm { get; set; }
        public string CertificateBase64 { get; set; }
    }
}
