// Stand-in for the Upos.ServiceObject framework that the service object is built on.
using log4net;
using log4net.Config;

namespace Upos.ServiceObject
{
    public static class Logger
    {
        /// <summary>
        /// Runs before the first use and configures log4net to write to the console.
        /// </summary>
        static Logger()
        {
            BasicConfigurator.Configure();
        }

        public static ILog Create(string name)
        {
            return LogManager.GetLogger(typeof(Logger).Assembly, name);
        }
    }
}
