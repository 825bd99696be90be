/*
 * Holds a person's name, id and the data to encrypt, and ToString serializes the whole object to
 * JSON.
 */
using System;

using Newtonsoft.Json;

namespace GalroVio.Model
{
    public class UserIdentifier
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string id { get; set; }
        public string DataToEncrypt { get; set; }
        public string EncryptedData { get; set; }
        public UserIdentifier()
        {
            // Placeholder values; EncryptedData stays null until set.
            this.FirstName = "Jane";
            this.LastName = "Sample";
            this.id = "000000000";
            this.DataToEncrypt = "";
            this.EncryptedData = null;
        }
        /// <summary>
        /// Rejects null or empty input with an ArgumentException but otherwise ignores the
        /// argument, leaving every property null.
        /// </summary>
        public UserIdentifier(string incomig)
        {
            if (String.IsNullOrEmpty(incomig))
            {
                throw new ArgumentException("message", nameof(incomig));
            }
        }
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
