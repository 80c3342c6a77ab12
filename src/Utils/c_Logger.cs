/*
 * Wraps a log4net logger named "FileLogger" behind one lazily created instance. Callers obtain it
 * through GetInstance, since the constructor is protected, then call serverLogMessage, which maps
 * the level enum onto the matching log4net method.
 */
using log4net;
using System.Web;

namespace WeldaRio.Utils
{
    public class c_Logger
    {

        private static c_Logger _instance;
        private ILog logger;

        /// <summary>
        /// ServerLog levels
        /// </summary>
        public enum eLoggingLevel
        {
            _0_Debug,
            _1_Info,
            _2_Warn,
            _3_Error,
            _4_Fatal,
        }

        /// <summary>
        /// log a message into the logfile
        /// </summary>
        /// <param name="stMessage"> message text</param>
        /// <param name="eLevel"> message level</param>
        public void serverLogMessage(string stMessage, eLoggingLevel eLevel)
        {
            // An enum value outside the five listed, such as (eLoggingLevel)7, matches no case and
            // logs nothing.
            switch (eLevel)
            {
                case eLoggingLevel._0_Debug:
                    logger.Debug(stMessage);
                    break;
                case eLoggingLevel._1_Info:
                    logger.Info(stMessage);
                    break;
                case eLoggingLevel._2_Warn:
                    logger.Warn(stMessage);
                    break;
                case eLoggingLevel._3_Error:
                    logger.Error(stMessage);
                    break;
                case eLoggingLevel._4_Fatal:
                    logger.Fatal(stMessage);
                    break;
            }
        }

        protected c_Logger()
        {
            logger = LogManager.GetLogger("FileLogger");
            // Loads log4net settings from the application's configuration file after the named
            // logger is fetched.
            log4net.Config.XmlConfigurator.Configure();
        }

        public static c_Logger GetInstance()
        {
            // The first call creates the instance, and later calls return that same object.
            if (_instance == null)
                _instance = new c_Logger();
            return _instance;
        }
    }
}
