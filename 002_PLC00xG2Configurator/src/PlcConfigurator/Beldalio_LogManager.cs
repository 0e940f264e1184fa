/*
 * Sets up NLog once with a daily-rolling UTF-8 file target behind a bounded asynchronous queue,
 * then writes plain messages and formatted exception reports through one shared class logger.
 * Configure installs that target, and a lock plus a flag make repeated or concurrent calls do
 * nothing after the first. Both logging methods convert the local log_level enum through
 * ToNLogLevel. Target names, file paths, layouts and format templates all come from GetString by
 * numeric id.
 */
using NLog;
using NLog.Config;
using NLog.Targets;
using NLog.Targets.Wrappers;
using System;

namespace PlcConfigurator
{
    internal class Beldalio_LogManager
    {
        private static Logger _logger;
        private static LogLevel _minLevel;
        /// <summary>
        /// Lock object and flag that together make Configure run its setup at most once per
        /// process.
        /// </summary>
        private static object _syncRoot;
        private static bool _configured;

        static Beldalio_LogManager()
        {
            Beldalio_LogManager._logger = LogManager.GetCurrentClassLogger();
            Beldalio_LogManager._minLevel = LogLevel.Debug;
            Beldalio_LogManager._syncRoot = new object();
            Beldalio_LogManager._configured = false;
        }

        public static void Configure()
        {
            // The flag is read and set inside the lock, so two threads calling at once cannot both
            // build and assign a configuration.
            lock (Beldalio_LogManager._syncRoot)
            {
                if (Beldalio_LogManager._configured)
                {
                    return;
                }

                LoggingConfiguration loggingConfiguration = new LoggingConfiguration();
                FileTarget fileTarget = new FileTarget();
                fileTarget.Name = GetString(5658);
                fileTarget.FileName = GetString(5670);
                fileTarget.Layout = GetString(5848);
                fileTarget.ArchiveFileName = GetString(5948);
                // Archives roll each day; with Rolling numbering and MaxArchiveFiles of 3, only
                // the three newest archives are kept.
                fileTarget.ArchiveEvery = FileArchivePeriod.Day;
                fileTarget.ArchiveNumbering = ArchiveNumberingMode.Rolling;
                fileTarget.MaxArchiveFiles = 3;
                fileTarget.Encoding = System.Text.Encoding.UTF8;
                AsyncTargetWrapper asyncTargetWrapper = new AsyncTargetWrapper();
                asyncTargetWrapper.WrappedTarget = fileTarget;
                // Up to 5000 events can wait for the background writer; once the queue is full,
                // new events are discarded instead of blocking the calling thread.
                asyncTargetWrapper.QueueLimit = 5000;
                asyncTargetWrapper.OverflowAction = AsyncTargetWrapperOverflowAction.Discard;
                loggingConfiguration.AddTarget(GetString(6168), asyncTargetWrapper);
                // The rule's minimum is _minLevel, set to Debug in the static constructor, so
                // Trace events are not written by this rule.
                LoggingRule item = new LoggingRule(GetString(6190), Beldalio_LogManager._minLevel, asyncTargetWrapper);
                loggingConfiguration.LoggingRules.Add(item);
                // Assigning the whole configuration at the end applies the target and rule
                // together.
                LogManager.Configuration = loggingConfiguration;
                Beldalio_LogManager._configured = true;
            }
        }

        /// <summary>
        /// The is checks also match subclasses of these types, and a null argument matches none of
        /// them, so it returns false.
        /// </summary>
        public static bool IsCriticalException(object exception)
        {
            if (exception is AppDomainUnloadedException)
            {
                return true;
            }
            if (exception is BadImageFormatException)
            {
                return true;
            }
            if (exception is CannotUnloadAppDomainException)
            {
                return true;
            }
            if (exception is InvalidProgramException)
            {
                return true;
            }
            if (exception is OutOfMemoryException)
            {
                return true;
            }
            return false;
        }

        public static void Log(object message, Beldalio_LogManager.log_level level, string source = "")
        {
            LogLevel nlogLevel = ToNLogLevel(level);
            // With a non-empty source the message is formatted into a string first, so any object
            // works; with an empty source the message must already be a string or null, or the
            // cast below throws.
            if (!string.IsNullOrEmpty(source))
            {
                message = string.Format(GetString(6196), source, message);
            }
            Beldalio_LogManager._logger.Log(nlogLevel, (string)message);
        }

        public static void LogException(object error, Beldalio_LogManager.log_level level, string source = "")
        {
            // The argument must be an Exception; any other type makes this cast throw.
            Exception exception = (Exception)error;
            LogLevel nlogLevel = ToNLogLevel(level);
            string details = string.Concat(new object[]
            {
                GetString(6216), exception.TargetSite, Environment.NewLine,
                GetString(6276), exception.Message, Environment.NewLine,
                GetString(6298), exception.StackTrace, Environment.NewLine
            });
            string innerDetails = "";
            // Only the first level of inner exception is reported; deeper nested exceptions are
            // left out.
            if (exception.InnerException != null)
            {
                innerDetails = string.Concat(new string[]
                {
                    GetString(6324), exception.InnerException.Message, Environment.NewLine,
                    GetString(6298), exception.InnerException.StackTrace
                });
            }
            string text;
            // Uses one of two templates, one of which also takes the source, so the same details
            // can be reported with or without a source name.
            if (string.IsNullOrEmpty(source))
            {
                text = string.Format(GetString(6400), details, innerDetails);
            }
            else
            {
                text = string.Format(GetString(6374), source, details, innerDetails);
            }
            Beldalio_LogManager._logger.Log(nlogLevel, text);
        }

        private static LogLevel ToNLogLevel(Beldalio_LogManager.log_level level)
        {
            switch (level)
            {
                case Beldalio_LogManager.log_level.log_trace:
                    return LogLevel.Trace;
                case Beldalio_LogManager.log_level.log_debug:
                    return LogLevel.Debug;
                case Beldalio_LogManager.log_level.log_info:
                    return LogLevel.Info;
                case Beldalio_LogManager.log_level.log_warning:
                    return LogLevel.Warn;
                case Beldalio_LogManager.log_level.Error:
                    return LogLevel.Error;
                case Beldalio_LogManager.log_level.log_fatal:
                    return LogLevel.Fatal;
                // Any value outside the declared members, for example (log_level)9, is logged as
                // Fatal.
                default:
                    return LogLevel.Fatal;
            }
        }

        /// <summary>
        /// Looks up a string resource by numeric id; every literal used for targets, layouts and
        /// formats in this class comes through here.
        /// </summary>
        private static string GetString(int id)
        {
            return (string)MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(id);
        }

        public enum log_level
        {
            log_trace = 0,
            log_debug = 1,
            log_info = 2,
            log_warning = 3,
            Error = 4,
            log_fatal = 5,
        }
    }
}
