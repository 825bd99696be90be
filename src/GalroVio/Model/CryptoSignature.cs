/*
 * Data carrier that JObject.FromObject serializes into the sign reply, with the property names,
 * lowercase ones included, used as the JSON keys.
 */
using System;
using Newtonsoft.Json;

namespace GalroVio.Model
{
    public class CryptoSignature
    {
        public decimal CryptoSignatureId { get; set; }
        public int UD_ID { get; set; }
        public string algorithm { get; set; }
        public string data { get; set; }
        public string signature { get; set; }
        public DateTime CreatedDate { get; set; }
        public string certificate { get; set; }
        /// <summary>
        /// Null until set; the sign reply sets it to false.
        /// </summary>
        public bool? IsVerify { get; set; }
    public CryptoSignature()
        {
            IsVerify = null;
        }
    }
}
