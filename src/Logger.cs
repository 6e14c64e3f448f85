/*
 * Routes log text through three replaceable delegates, one per level, so the same static calls can
 * write to trace output or to a host logger. SetLoggerProvider swaps all three at once to an
 * ILogger. SyrveLogger is an ILogger that forwards each level to the Resto.Front.Api plugin log.
 */
using System;

namespace BankTerminalConnector
{
    public static class Logger
    {
        /// <summary>
        /// Until a provider is set, info goes to the trace listeners, and warnings and errors go
        /// to Info.
        /// </summary>
        private static Action<string> infoLogProvider { get; set; } = (text) => System.Diagnostics.Trace.WriteLine(text);

        /// <summary>
        /// Replacing only the info provider also redirects warnings and errors, since both defaults
        /// call Info when invoked.
        /// </summary>
        private static Action<string> errorLogProvider { get; set; } = (text) => Info(text);

        private static Action<string> warnLogProvider { get; set; } = (text) => Info(text);

        public static void Info(string message)
        {
            infoLogProvider.Invoke(message);
        }

        public static void Warn(string message)
        {
            warnLogProvider.Invoke(message);
        }

        public static void Error(string message)
        {
            errorLogProvider.Invoke(message);
        }


        public static void SetInfoLogProvider(Action<string> logAction)
        {
            infoLogProvider = logAction;
        }

        public static void SetErrorLogProvider(Action<string> logAction)
        {
            errorLogProvider = logAction;

        }

        public static void SetWarnLogProvider(Action<string> logAction)
        {
            warnLogProvider = logAction;

        }

        /// <summary>
        /// Unlike the single setters, this replaces all three levels, so warnings and errors no
        /// longer pass through Info.
        /// </summary>
        public static void SetLoggerProvider(ILogger logger)
        {
            errorLogProvider = logger.Error;
            warnLogProvider = logger.Warn;
            infoLogProvider = logger.Info;
        }

        /// <summary>
        /// Hex dump with spaces at info level: bytes 0x7B 0x00 are written as "7B 00" after the
        /// prefix.
        /// </summary>
        public static void LogBytes(byte[] data, string prefix)
        {
            var res = BitConverter.ToString(data).Replace("-", " ");
            Info(prefix + res);
        }
    }

    class SyrveLogger : ILogger
    {
        private static SyrveLogger Instance;

        public void Error(string message)
        {
            Resto.Front.Api.PluginContext.Log.Error(message);
        }

        public void Info(string message)
        {
            Resto.Front.Api.PluginContext.Log.Info(message);
        }

        public void Warn(string message)
        {
            Resto.Front.Api.PluginContext.Log.Warn(message);
        }

        /// <summary>
        /// Creates the shared instance on the first call and returns that same instance afterwards.
        /// </summary>
        public ILogger GetLogger()
        {
            if (Instance == null)
                Instance = new SyrveLogger();
            return Instance;
        }

        public void SetLoggerTypeAndInit(ILogger logger)
        {
        }
    }

}
