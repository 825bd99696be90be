// Stand-in for the Host class of the NativeMessaging library, which NuGet does not serve here.
// Written from this project's callers only: it speaks Chrome's native messaging protocol on stdin and stdout,
// each message a 32-bit length in native byte order followed by that many bytes of UTF-8 JSON.
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NativeMessaging
{
    public abstract class Host
    {
        private readonly Stream Input = Console.OpenStandardInput();
        private readonly Stream Output = Console.OpenStandardOutput();

        public abstract string Hostname { get; }

        // Chrome only talks over stdin and stdout, which is what the one caller asks for.
        protected Host(bool USE_STDOUT)
        {
        }

        public void Listen()
        {
            byte[] length;
            while ((length = ReadExactly(4)) != null)
            {
                byte[] message = ReadExactly(BitConverter.ToInt32(length, 0));
                if (message == null)
                {
                    return;
                }
                ProcessReceivedMessage(JObject.Parse(Encoding.UTF8.GetString(message)));
            }
        }

        public void SendMessage(JObject data)
        {
            byte[] message = Encoding.UTF8.GetBytes(data.ToString(Formatting.None));
            Output.Write(BitConverter.GetBytes(message.Length), 0, 4);
            Output.Write(message, 0, message.Length);
            Output.Flush();
        }

        protected abstract void ProcessReceivedMessage(JObject data);

        // Returns null when stdin closes before count bytes are read.
        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = Input.Read(buffer, read, count - read)) == 0)
                {
                    return null;
                }
            }
            return buffer;
        }
    }
}
