/*
 * Hands out log4net loggers; where they write is set by the application's log4net configuration.
 */
using log4net;

namespace Logger
{
    public static class Logger
    {
        /// <summary>
        /// The logger named after the type of obj.
        /// </summary>
        public static ILog GetLogger(object obj)
        {
            return LogManager.GetLogger(obj.GetType());
        }
    }
}
