/*
 * Routes the program's messages into log4net through one static logger. The four helpers feed
 * Write, which picks the log4net method by LOGTYPE. The first UpdateLogFileLocation call builds a
 * pattern layout and a file appender and registers them with the assembly's repository through
 * BasicConfigurator. Later calls only point that same appender at a new file. The lock keeps two
 * first calls from each building their own appender.
 */
using System;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace ucplugin.logging
{
    /// <summary>
    /// The program's log, handed on to log4net. Until UpdateLogFileLocation names a file, messages
    /// go nowhere.
    /// </summary>
    public static class Log
    {
        public enum LOGTYPE
        {
            Info,
            Warn,
            Error,
            Debug
        }

        /// <summary>
        /// One logger named after this class serves every message; which file it reaches depends
        /// only on the appender below.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(typeof(Log));
        private static readonly object appenderLock = new object();
        /// <summary>
        /// Null until the first successful UpdateLogFileLocation; shared by all calls and only
        /// touched under appenderLock.
        /// </summary>
        private static FileAppender appender;

        /// <summary>
        /// Moves the log to the given file; the first call sets up the file appender.
        /// </summary>
        public static void UpdateLogFileLocation(string path)
        {
            try
            {
                lock (appenderLock)
                {
                    if (appender == null)
                    {
                        PatternLayout layout = new PatternLayout("%date [%thread] %-5level %message%newline");
                        layout.ActivateOptions();
                        appender = new FileAppender();
                        appender.Layout = layout;
                        appender.AppendToFile = true;
                        appender.File = path;
                        // log4net's FileAppender opens its file in ActivateOptions, so the
                        // settings above must all be in place before this call.
                        appender.ActivateOptions();
                        BasicConfigurator.Configure(LogManager.GetRepository(typeof(Log).Assembly), appender);
                    }
                    else
                    {
                        appender.File = path;
                        // Setting File alone opens nothing; ActivateOptions makes the appender
                        // switch to the newly named file.
                        appender.ActivateOptions();
                    }
                }
            }
            catch (Exception e)
            {
                // A failure to set up or move the log goes to standard error and is not thrown, so
                // callers carry on even without a log.
                Console.Error.WriteLine("[Log::UpdateLogFileLocation] - " + e.Message);
            }
        }

        public static void Write(string message, LOGTYPE type)
        {
            switch (type)
            {
                case LOGTYPE.Warn:
                    logger.Warn(message);
                    break;
                case LOGTYPE.Error:
                    logger.Error(message);
                    break;
                case LOGTYPE.Debug:
                    logger.Debug(message);
                    break;
                // Info and any other LOGTYPE value end up here.
                default:
                    logger.Info(message);
                    break;
            }
        }

        public static void Info(string message)
        {
            Write(message, LOGTYPE.Info);
        }

        public static void Warning(string message)
        {
            Write(message, LOGTYPE.Warn);
        }

        public static void Error(string message)
        {
            Write(message, LOGTYPE.Error);
        }

        public static void Debug(string message)
        {
            Write(message, LOGTYPE.Debug);
        }
    }
}
