/*
 * These tests run the built GalroVio.exe under mono as a child process and talk to it the way
 * Chrome would: length-framed UTF-8 JSON goes in on stdin, and framed replies are read back from
 * stdout. Each run gets its own XDG_CONFIG_HOME folder. Fresh empty folders give the host no
 * certificates. The signing tests instead share one store that a script builds once. The sign test
 * also starts xdotool to press Return in the certificate dialog, and the verify test calls MyHost
 * in-process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using GalroVio.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalroVio.Tests
{
    // Runs the built GalroVio.exe under mono the way Chrome does, through its stdin and stdout.
    public class HostTests
    {
        private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GalroVio.exe");
        /// <summary>
        /// The log4net file is read from beside the executable, so the logging test finds the
        /// host's log there.
        /// </summary>
        private static readonly string LogFile = Path.Combine(Path.GetDirectoryName(Exe), "GalroVio.log");
        /// <summary>
        /// The store is built on first use only, and every later test reuses it; the tests expect
        /// user.pem and user.pfx (password "test") inside it.
        /// </summary>
        private static readonly Lazy<string> TestStore = new Lazy<string>(() =>
        {
            string store = NewFolder();
            Start("bash", "make-test-store.sh", store).WaitForExit();
            return store;
        });

        private static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        /// <summary>
        /// Every program runs under "timeout 60", so a hung host or an unanswered dialog is killed
        /// instead of stalling the suite. Arguments are joined unquoted, so callers quote paths
        /// themselves, as Run does for Exe.
        /// </summary>
        private static Process Start(string program, string arguments, string configHome)
        {
            ProcessStartInfo start = new ProcessStartInfo("timeout", "60 " + program + " " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = configHome;
            return Process.Start(start);
        }

        /// <summary>
        /// All messages are written before any reply is read, each framed as a 4-byte native-order
        /// length followed by its bytes; {"a":1} goes out as 7 0 0 0 on a little-endian machine.
        /// </summary>
        private static List<JObject> Run(string configHome, params string[] messages)
        {
            using (Process host = Start("mono", "\"" + Exe + "\"", configHome))
            {
                Stream input = host.StandardInput.BaseStream;
                foreach (string message in messages)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(message);
                    input.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
                    input.Write(bytes, 0, bytes.Length);
                }
                // Closing stdin ends the host's read loop, which is what lets it finish and close
                // stdout.
                input.Close();
                BinaryReader output = new BinaryReader(host.StandardOutput.BaseStream);
                List<JObject> replies = new List<JObject>();
                // Reading stops once fewer than 4 bytes come back, which means stdout has reached
                // its end.
                for (byte[] length; (length = output.ReadBytes(4)).Length == 4;)
                {
                    replies.Add(JObject.Parse(Encoding.UTF8.GetString(output.ReadBytes(BitConverter.ToInt32(length, 0)))));
                }
                host.WaitForExit();
                return replies;
            }
        }

        [Fact]
        public void MessagesThatAreNotSignComeBackUnchangedInOrder()
        {
            // "Sign" with a capital S is echoed rather than signed, so only the lowercase action
            // signs. The non-ASCII text checks that lengths count UTF-8 bytes, not characters.
            List<JObject> replies = Run(NewFolder(), "{\"action\":\"echo\",\"data\":\"hello\"}", "{\"action\":\"Sign\",\"data\":\"שלום\"}");

            Assert.Equal(new[] { "{\"action\":\"echo\",\"data\":\"hello\"}", "{\"action\":\"Sign\",\"data\":\"שלום\"}" },
                replies.Select(reply => reply.ToString(Formatting.None)));
        }

        [Fact]
        public void MessageWithoutActionAnswersFetalAndTheNextIsAnswered()
        {
            // A missing action gives a "Fetal" notification carrying the exception text. The host
            // keeps serving afterwards, so the second message is still answered.
            List<JObject> replies = Run(NewFolder(), "{\"data\":\"hello\"}", "{\"action\":\"echo\",\"data\":\"next\"}");

            Assert.Equal(2, replies.Count);
            Assert.Equal("notification", (string)replies[0]["title"]);
            Assert.Equal("Fetal", (string)replies[0]["content"]);
            Assert.Contains("System.NullReferenceException", (string)replies[0]["Data"]);
            Assert.Equal("next", (string)replies[1]["data"]);
        }

        [Fact]
        public void SignAnswersSignatureOfTheDataWithTheChosenCertificate()
        {
            string store = TestStore.Value;
            // xdotool waits for the "Certificate Select" window, focuses it and presses Return,
            // which accepts the first listed certificate. It starts before Run so it is already
            // waiting when the dialog opens.
            using (Process pressOk = Start("xdotool", "search --sync --onlyvisible --name \"Certificate Select\" windowfocus --sync key Return", store))
            {
                JObject reply = Run(store, "{\"action\":\"sign\",\"data\":\"{\\\"wpd_id\\\" : 123}\"}").Single();

                Assert.Equal(200, (int)reply["StatusCode"]);
                Assert.Equal("SHA256", (string)reply["data"]["algorithm"]);
                Assert.Equal("{\"wpd_id\" : 123}", (string)reply["data"]["data"]);
                Assert.False((bool)reply["data"]["IsVerify"]);
                // The reply's base64 certificate must be user.pem itself. Its key must verify an
                // RSA PKCS#1 SHA-256 signature over the UTF-8 bytes of the data string.
                X509Certificate2 certificate = new X509Certificate2(Convert.FromBase64String((string)reply["data"]["certificate"]));
                Assert.Equal(new X509Certificate2(Path.Combine(store, "user.pem")).Thumbprint, certificate.Thumbprint);
                Assert.True(certificate.GetRSAPublicKey().VerifyData(Encoding.UTF8.GetBytes("{\"wpd_id\" : 123}"),
                    Convert.FromBase64String((string)reply["data"]["signature"]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
        }

        [Fact]
        public void SignWithoutMatchingCertificateAnswersFetalAndLogsIt()
        {
            // Deleting the log first means the assertion can only match an entry written by this
            // run.
            File.Delete(LogFile);

            JObject reply = Run(NewFolder(), "{\"action\":\"sign\",\"data\":\"hello\"}").Single();

            Assert.Equal("Fetal", (string)reply["content"]);
            Assert.Contains("ERROR GalroVio.Model.MyHost - Error : !!!!! No Certificate Found !!!!!", File.ReadAllText(LogFile));
        }

        [Fact]
        public void VerifyChecksSha512SignatureOfTheData()
        {
            // Verify is checked with SHA-512, unlike the SHA-256 that Sign uses. Changing one
            // letter of the data must make the check fail.
            string certificate = Path.Combine(TestStore.Value, "user.pem");
            RSA key = new X509Certificate2(Path.Combine(TestStore.Value, "user.pfx"), "test").GetRSAPrivateKey();
            string signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes("hello"), HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1));
            MyHost host = new MyHost(false);

            Assert.True(host.Verify(certificate, "hello", signature));
            Assert.False(host.Verify(certificate, "hellO", signature));
        }
    }
}
