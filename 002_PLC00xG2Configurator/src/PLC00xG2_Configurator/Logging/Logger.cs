using System;
using GalaSoft.MvvmLight.Ioc;
using PlcConfigurator;
using PLC00xG2_Configurator.Messaging;

namespace PLC00xG2_Configurator.Logging
{
    /// <summary>
    /// Writes a message to the log file and shows it on the main window's status bar.
    /// </summary>
    internal static class Logger
    {
        /// <summary>
        /// Same numbers as Beldalio_LogManager.log_level.
        /// </summary>
        public enum LogLevel
        {
            Debug = 1,
            Info = 2,
            Warning = 3,
            Error = 4
        }

        public static void LogAndShowOnStatusBar(string message, LogLevel level, string source)
        {
            Beldalio_LogManager.Log(message, (Beldalio_LogManager.log_level)level, source);
            ShowOnStatusBar(message);
        }

        public static void LogAndShowException(Exception exception, LogLevel level, string source)
        {
            Beldalio_LogManager.LogException(exception, (Beldalio_LogManager.log_level)level, source);
            ShowOnStatusBar(exception.Message);
        }

        private static void ShowOnStatusBar(string message)
        {
            SimpleIoc.Default.GetInstance<MessageBroadcastManager>().StatusText = message;
        }
    }
}
