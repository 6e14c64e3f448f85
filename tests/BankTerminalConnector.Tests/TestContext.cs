using System;
using System.IO;
using System.Runtime.CompilerServices;
using BankTerminalConnector.Db;
using Resto.Front.Api;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BankTerminalConnector.Tests
{
    /// <summary>
    /// The till's log and config folder for tests that call the plug-in's classes in this process;
    /// the plug-in reads its config folder once, so all of them share one.
    /// </summary>
    internal sealed class TestContext : ILog, IIntegrationService
    {
        public static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "btc-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Sets the context up once; call it before the plug-in's classes are used, and not in a
        /// method that names them: Mono runs their static initializers when it compiles that method.
        /// </summary>
        public static void Init()
        {
            if (PluginContext.Integration != null)
            {
                return;
            }
            Directory.CreateDirectory(ConfigFolder);
            var context = new TestContext();
            PluginContext.Log = context;
            PluginContext.Integration = context;
            Logger.SetInfoLogProvider(Console.WriteLine);
            Logger.SetWarnLogProvider(Console.WriteLine);
            Logger.SetErrorLogProvider(Console.WriteLine);
            Settings.TerminalSettingsHandler.InitSettings(ConfigFolder);
        }

        /// <summary>
        /// Gives the plug-in an empty Terminals.db with its tables.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void FreshDatabase()
        {
            File.Delete(DatabaseContext.PathToDb);
            DbCreator.InitilizeDB(DatabaseContext.PathToDb);
        }

        public static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Info(string message) => Console.WriteLine(message);
        public void Warn(string message) => Console.WriteLine(message);
        public void Error(string message) => Console.WriteLine(message);
        public void InfoFormat(string format, params object[] args) => Console.WriteLine(format, args);
        public void WarnFormat(string format, params object[] args) => Console.WriteLine(format, args);
        public string GetConfigsDirectoryPath() => ConfigFolder;
        public string GetApplicationVersion() => "8.9.0.0";
    }
}
