/*
 * Implements a native messaging host that answers JSON requests by signing text with a certificate
 * the user picks from the Windows current-user store. Messages reach ProcessReceivedMessage
 * through the Host base class. A request whose "action" is the string "sign" calls
 * SearchCretificateWithSelectionModal, which shows a selection dialog. The chosen certificate's
 * RSA private key then signs the "data" text, and the reply is a CryptoSignature wrapped with
 * StatusCode 200. Any other request is sent back unchanged, and failures come back as a
 * notification object. Verify checks a signature against a certificate file, and the static
 * routines and GetAllCertificateByStore work with and log the certificate stores.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NativeMessaging;
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using System.Reflection;
using log4net;
using log4net.Config;
namespace GalroVio.Model
{
    class MyHost : Host
    {
        private readonly static ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly bool SendConfirmationReceipt;
        private readonly string ManifestPath;
        private const string RegKeyBaseLocation = @"SOFTWARE\Google\Chrome\NativeMessagingHosts\";

        /// <summary>
        /// Overrides the base Host name; the constructor also uses it as the prefix of the manifest
        /// file name.
        /// </summary>
        public override string Hostname => @"com.lanvovex.galrovio";

        public MyHost(bool sendConfirmationReceipt) : base(USE_STDOUT: true)
        {
            SendConfirmationReceipt = sendConfirmationReceipt;
            // Resolves the manifest next to the loaded assembly, as "<load
            // directory>\<Hostname>-manifest.json".
            ManifestPath = Path.Combine(NativeMessaging.Utils.AssemblyLoadDirectory(), this.Hostname + "-manifest.json");
        }

        /// <summary>
        /// Returns true only when signed, Base64-decoded, is a valid RSA PKCS#1 v1.5 signature over
        /// the UTF-8 bytes of jsonString hashed with SHA-512. The check uses the public key of the
        /// certificate loaded from CertData, which the X509Certificate2(string) constructor reads
        /// as a file name. Any exception, such as a missing file, invalid Base64 or a certificate
        /// without an RSA key (null key, then a null dereference), is logged and yields false.
        /// </summary>
        public bool Verify(string CertData, string jsonString, string signed)
        {
            bool result = false;
            try
            {
                logger.Debug("Verify() => Started....");
                X509Certificate2 certificate = new X509Certificate2(CertData);
                RSA rsa = certificate.GetRSAPublicKey();
                result = rsa.VerifyData(Encoding.UTF8.GetBytes(jsonString), Convert.FromBase64String(signed), HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Verify Error : {0} ", ex);
            }
            return result;
        }
        /// <summary>
        /// Public entry that runs the protected handler, including the replies it sends through
        /// SendMessage, for code outside the class hierarchy.
        /// </summary>
        public void MyProcessReceivedMessage(JObject data)
        {
            ProcessReceivedMessage(data);
        }
        protected override void ProcessReceivedMessage(JObject data)
        {
            try
            {
                logger.Debug("ProcessReceivedMessage() => Started....");
                logger.DebugFormat("data = {0}", data);
                CryptoSignature cryptoSignature = new CryptoSignature();
                // Reading "data" first means a message without a "data" key throws here, before
                // the action is checked, and ends in the catch block's notification even when it
                // is not a sign request.
                cryptoSignature.data = data["data"].Value<string>();
                // Preset to "SHA256", which is the name HashAlgorithmName.ToString returns and the
                // hash the sign branch uses.
                cryptoSignature.algorithm = HashAlgorithmName.SHA256.ToString();
                logger.DebugFormat("cryptoSignature = {0}", cryptoSignature);
                // Requires a JSON string exactly equal to "sign", so a number or "Sign" falls to
                // the echo branch. A missing "action" key makes the .Type access throw on null.
                bool isSignAction = data["action"].Type == JTokenType.String && data["action"].Value<string>() == "sign";
                logger.DebugFormat("checking data['action'] == sign  => {0}", isSignAction ? "True" : "False");
                if (isSignAction)
                {
                    // When nothing was selected, the dialog method returns an empty certificate,
                    // and the key and export steps below then throw into the catch block.
                    X509Certificate2 certificate = new X509Certificate2(SearchCretificateWithSelectionModal());
                    logger.DebugFormat("certificate from user choice => {0}", certificate);
                    string dataToSign = data["data"].Value<string>();
                    logger.DebugFormat("dataToSign => {0}", dataToSign);
                    byte[] bytes = Encoding.UTF8.GetBytes(dataToSign);
                    logger.DebugFormat("bytes => {0}", JsonConvert.SerializeObject(bytes));
                    // Returns null when the certificate has no RSA private key, so SignData below
                    // then throws and the catch block reports it.
                    RSA rsa = certificate.GetRSAPrivateKey();
                    logger.DebugFormat("RSAPrivateKey => {0}", rsa);
                    // PKCS#1 v1.5 over the SHA-256 hash of the UTF-8 bytes; for "abc" the signed
                    // input is the three bytes 97 98 99.
                    byte[] signature = rsa.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    cryptoSignature.algorithm = HashAlgorithmName.SHA256.ToString();
                    cryptoSignature.IsVerify = false;
                    cryptoSignature.signature = Convert.ToBase64String(signature);
                    // X509ContentType.Cert exports only the DER-encoded public certificate, so the
                    // reply carries no private key.
                    byte[] rawCertificate = certificate.Export(X509ContentType.Cert);
                    cryptoSignature.certificate = Convert.ToBase64String(rawCertificate);
                    // Reply shape is {"StatusCode":200,"data":{...}}, where the CryptoSignature id
                    // fields stay 0 and CreatedDate keeps DateTime's default.
                    JObject response = new JObject();
                    response["StatusCode"] = 200;
                    response["data"] = JObject.FromObject(cryptoSignature);
                    SendMessage(response);
                }
                else
                {
                    // Non-sign messages are echoed back as received.
                    SendMessage(data);
                }
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("ProcessReceivedMessage Error : {0} ", ex);
                // The failure reply has no StatusCode. It carries title, content and the exception
                // serialized to a JSON string in Data.
                JObject myjson = JObject.FromObject(new
                {
                    title = "notification",
                    content = "Fetal",
                    Data = JsonConvert.SerializeObject(ex)
                });
                SendMessage(myjson);
            }
        }

        /// <summary>
        /// Standalone signing round trip over a fixed JSON string. It picks a certificate through
        /// the same kind of dialog, signs with its RSA private key and runs a check with the public
        /// key rebuilt from the raw certificate bytes.
        /// </summary>
        static public void GetCertificate()
        {
            string signedData = "";

            using (X509Store store = new X509Store(StoreLocation.CurrentUser))
            {
                // MaxAllowed opens the store with the highest access the process is granted.
                store.Open(OpenFlags.MaxAllowed);

                string dataToSign = "{\"wpd_id\" : 123}";

                // The issuer filter with validOnly true is narrowed again in the dialog call to
                // certificates valid at DateTime.Now.
                X509Certificate2Collection certificates = store.Certificates.Find(X509FindType.FindByIssuerName, "ComSign Professionals CA", true);
                if (certificates.Count > 0)
                {
                    X509Certificate2Collection sel = X509Certificate2UI.SelectFromCollection(certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false),
                             "Certificate Select", "Select a certificate from the following list to get information on that certificate",
                             X509SelectionFlag.SingleSelection);
                    var result = sel.GetEnumerator();
                    while (result.MoveNext())
                    {

                        X509Certificate2  cert = result.Current;
                        RSA rsa = cert.GetRSAPrivateKey();
                      
                        // Selected certificates without an RSA private key are skipped.
                        if (rsa != null)
                        {
                            signedData = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(dataToSign), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                            var  dataObject = new {
                                data = dataToSign,
                                signature = signedData,
                                cert = Convert.ToBase64String(cert.GetRawCertData()),
                                hashAlgorithmName = "SHA512"
                            };
                       
                       
                            X509Certificate2 cert2;
                            // Rebuilt from the raw DER bytes, the same bytes placed Base64-encoded
                            // in the cert field, so the check sees only the public certificate.
                            cert2 = new X509Certificate2(cert.GetRawCertData());

                            bool  res = cert2.GetRSAPublicKey().VerifyData(Encoding.UTF8.GetBytes(dataToSign), Convert.FromBase64String(signedData), HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);



                        }
                    }
                }
            }
        }

        /// <summary>
        /// Console variant of the same dialog flow: it signs the contents of MyStream with SHA-256,
        /// writes the signature bytes back through MyWriter as UTF-8 text and waits on
        /// Console.ReadLine.
        /// </summary>
        static public void OLD_GetCertificate()
        {
            string signedData = "";
            string dataToSign ="TESTDATA";

            using (X509Store store = new X509Store(StoreLocation.CurrentUser))
            {
                using (Stream MyStream = new MemoryStream())
                {
                    using (StreamWriter MyWriter = new StreamWriter(MyStream))
                    {
                        store.Open(OpenFlags.ReadOnly);

                        MyWriter.Write("TESTDATA");

                        X509Certificate2Collection certificates = store.Certificates.Find(X509FindType.FindByIssuerName, "ComSign Professionals CA", true);
                        if (certificates.Count > 0)
                        {
                            X509Certificate2Collection sel = X509Certificate2UI.SelectFromCollection(certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false),
                                     "Certificate Select", "Select a certificate from the following list to get information on that certificate",
                                     X509SelectionFlag.SingleSelection);
                            var result = sel.GetEnumerator();
                            while (result.MoveNext())
                            {

                                X509Certificate2 cert = result.Current;
                                Console.WriteLine(cert.GetRSAPrivateKey() as RSACryptoServiceProvider);

                                RSA rsa = cert.GetRSAPrivateKey();
                                if (rsa != null)
                                {

                                    byte[] signature = rsa.SignData(MyStream, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                                    signedData = Encoding.UTF8.GetString(signature);
                                    MyWriter.WriteLine(signedData);

                                    Console.ReadLine();
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns the certificate the user picks from the current-user personal store ("My", the
        /// default for this X509Store constructor), limited to the issuer named in the code. It
        /// never returns null: no match, a cancelled dialog or any exception all give an empty
        /// X509Certificate2.
        /// </summary>
        public X509Certificate2 SearchCretificateWithSelectionModal()
        {
            X509Certificate2 selectedCert = new X509Certificate2();
            try
            {
                logger.Debug("Opening Store At Location => StoreLocation.CurrentUser");
                using (X509Store store = new X509Store(StoreLocation.CurrentUser))
                {
                    using (Stream MyStream = new MemoryStream())
                    {
                        using (StreamWriter MyWriter = new StreamWriter(MyStream))
                        {
                            store.Open(OpenFlags.ReadOnly);
                            // validOnly true drops certificates that fail validation before the
                            // Count check decides whether to show the dialog.
                            X509Certificate2Collection certificates = store.Certificates.Find(X509FindType.FindByIssuerName, "ComSign Professionals CA", true);
                            if (certificates.Count > 0)
                            {
                                // SingleSelection lets the user pick one certificate; a cancelled
                                // dialog yields an empty collection.
                                X509Certificate2Collection sel = X509Certificate2UI.SelectFromCollection(certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false),
                                         "Certificate Select", "Select a certificate from the following list to get information on that certificate",
                                         X509SelectionFlag.SingleSelection);
                                var result = sel.GetEnumerator();
                                // Returns on the first element, so at most one certificate comes
                                // back. On an empty selection the loop body never runs and the
                                // empty placeholder reaches the return below.
                                while (result.MoveNext())
                                {
                                    selectedCert = result.Current;
                                    logger.DebugFormat("User selection => {0}", selectedCert);
                                    logger.DebugFormat("User selection x509.GetRSAPrivateKey() => {0}", selectedCert.GetRSAPrivateKey());
                                    return selectedCert;
                                }
                            }
                            else
                            {
                                logger.ErrorFormat("Error : !!!!! No Certificate Found !!!!!");
                            }
                        }
                    }
                }
                return selectedCert;
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Error : SearchCretificateWithSelectionModal() \nException => {0}\nInner => {1} ", ex.Message, ex.InnerException);
                // Returns an empty certificate instead of throwing. ProcessReceivedMessage then
                // fails when it uses it and reports through its own catch block.
                return new X509Certificate2();
            }
        }
        /// <summary>
        /// Logs, for every combination of StoreLocation and StoreName, whether the store exists and
        /// how many certificates it holds.
        /// </summary>
        public void GetAllCertificateByStore()
        {
            StoreLocation[] locations = (StoreLocation[])Enum.GetValues(typeof(StoreLocation));
            foreach (StoreLocation location in locations)
            {
                StoreName[] names = (StoreName[])Enum.GetValues(typeof(StoreName));
                foreach (StoreName name in names)
                {
                    X509Store store = new X509Store(name, location);

                    try
                    {
                        // OpenExistingOnly makes a missing store throw CryptographicException
                        // instead of creating it, which produces the "No" line.
                        store.Open(OpenFlags.OpenExistingOnly);
                        // Count is right-aligned in four columns, so 12 certificates in the
                        // current user's My store log "Yes      12  My, CurrentUser".
                        logger.InfoFormat("Yes    {0,4}  {1}, {2}", store.Certificates.Count, store.Name, store.Location);
                    }
                    catch (CryptographicException)
                    {
                        logger.InfoFormat("No           {0}, {1}", store.Name, store.Location);
                    }
                }
            }
        }

    }
}
