// Stand-in for the Utils class of the NativeMessaging library, which NuGet does not serve here.
using System.IO;
using System.Reflection;

namespace NativeMessaging
{
    public static class Utils
    {
        public static string AssemblyLoadDirectory()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }
    }
}
