/*
 * Data shapes for a signing exchange: a request with a list of hash strings, a certificate serial
 * number and an algorithm name, and a response that reports success, an error text and items that
 * pair a hash with its signed value.
 */
using System.Collections.Generic;

namespace RenlaTor.Models
{
    public class SignRequest
    {
        public List<string> HashData { get; set; }
        public string SerialNumber { get; set; }
        /// <summary>
        /// The SHA256 default holds only when the property is left unset; an explicit null
        /// assignment replaces it.
        /// </summary>
        public string Algorithm { get; set; } = "SHA256";
    }

    public class SignedItem
    {
        public string Hash { get; set; }
        public string Signed { get; set; }
    }

    public class SignResponse
    {
        public bool Success { get; set; }
        public List<SignedItem> SignedData { get; set; }
        public string Error { get; set; }
    }
}
