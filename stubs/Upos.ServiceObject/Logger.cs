// Stand-in for the Upos.ServiceObject framework that the service object is built on.
using log4net;
using log4net.Config;

namespace Upos.ServiceObject
{
    public static class Logger
    {
        private static readonly object Sync = new object();
        private static bool _configured;

        /// <summary>
        /// The first call configures log4net to write to the console.
        /// </summary>
        public static ILog Create(string name)
        {
            lock (Sync)
            {
                if (!_configured)
                {
                    BasicConfigurator.Configure();
                    _configured = true;
                }
            }
            return LogManager.GetLogger(typeof(Logger).Assembly, name);
        }
    }
}
