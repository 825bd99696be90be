/*
 * Entry point that creates one MyHost with confirmation receipts off and runs its Listen loop. An
 * exception escaping Listen is logged with its message and inner exception, and then Main returns.
 */
using System;
using System.Reflection;
using GalroVio.Model;
using log4net;

namespace GalroVio
{
    public class Program
    {
        private readonly static ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        static MyHost host = new MyHost(false);
        private static void Main(string[] args)
        {
            try
            {
                logger.DebugFormat("main started ....");
                host.Listen();
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Error Main => \nError => {0}\nInner => {1}", ex.Message, ex.InnerException);
            }
        }
    }
}
