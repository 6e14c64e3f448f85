/*
 * Runs the till host as a separate Mono process per fact and talks to it through text lines. The
 * constructor gives the run a new temporary config folder, optionally writes ECR-config.json
 * there, passes that folder and an update URL to the process, and waits until it prints "# ready".
 * Standard output is gathered into one buffer on a reader thread; Do, DoUntil and WaitFor poll
 * that buffer from a remembered offset. Dispose ends the process before deleting the folder, and
 * the static helpers build the config JSON that the constructor takes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace BankTerminalConnector.Tests
{
    /// <summary>
    /// One run of the stand-in till (FrontHost.exe under Mono) with the real plug-in, in its own
    /// config folder; commands go to its input and its output is read back.
    /// </summary>
    internal sealed class FrontHostRun : IDisposable
    {
        /// <summary>
        /// Default update URL on loopback port 9; the load fact expects the update attempt at quit
        /// to report that it was not possible.
        /// </summary>
        public const string NoUpdateServer = "http://127.0.0.1:9/Update/";
        public readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "btc-host-" + Guid.NewGuid().ToString("N"));
        private readonly Process process;
        private readonly StreamWriter input;
        private readonly StringBuilder output = new StringBuilder();

        public FrontHostRun(string config = null, string updateUrl = NoUpdateServer)
        {
            Directory.CreateDirectory(ConfigFolder);
            if (config != null)
            {
                File.WriteAllText(Path.Combine(ConfigFolder, "ECR-config.json"), config);
            }
            // Both the executable path and the config folder are quoted, so spaces in the
            // temporary path stay within one argument.
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FrontHost.exe")}\" \"{ConfigFolder}\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            start.EnvironmentVariables["BANKTERMINALCONNECTOR_UPDATE_URL"] = updateUrl;
            process = Process.Start(start);
            // The handler runs on a reader thread while facts read Output, which is why the buffer
            // is locked; it is attached before BeginOutputReadLine so that no early line is
            // missed.
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            // The encoding writes no byte order mark, so the first command reaches the till with
            // no extra bytes in front; AutoFlush sends each line at once.
            input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };
            // Blocks for up to about 30 seconds until the host reports ready, then requires that
            // the plug-in load was printed before that point.
            Assert.Contains("plugin loaded", WaitFor("# ready", 0));
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        /// <summary>
        /// Sends a command and the answers to its popups; gives what the till printed for it.
        /// </summary>
        public string Do(string command, params string[] answers)
        {
            // Only output after this offset counts, so an earlier "# order done" cannot satisfy a
            // second order command; the returned text may also hold lines that background work
            // printed in the same interval.
            int from = Output.Length;
            foreach (string line in new[] { command }.Concat(answers))
            {
                input.WriteLine(line);
            }
            // The host must end each command with "# <first word> done", so Do("add 1 Банковская
            // карта") waits for "# add done".
            WaitFor("# " + command.Split(' ')[0] + " done", from);
            return Output.Substring(from);
        }

        /// <summary>
        /// Repeats the command until its output holds the text, for results of background work.
        /// </summary>
        public string DoUntil(string command, string text)
        {
            string result = "";
            // Tries at most 40 times, the first at once and the rest 500 ms apart; that is about
            // 20 seconds of pauses on top of each Do's own wait.
            for (int i = 0; i < 40 && !result.Contains(text); i++)
            {
                Thread.Sleep(i == 0 ? 0 : 500);
                result = Do(command);
            }
            Assert.True(result.Contains(text), $"'{text}' not printed; the till printed:\n{Output}");
            return result;
        }

        public string WaitFor(string text, int from = 0)
        {
            // 300 polls of 100 ms give about 30 seconds. The whole output is returned, not just
            // the part after from, so callers can use its Length as the next offset.
            for (int i = 0; i < 300; i++)
            {
                string seen = Output;
                if (seen.IndexOf(text, from, StringComparison.Ordinal) >= 0)
                {
                    return seen;
                }
                Thread.Sleep(100);
            }
            throw new Xunit.Sdk.XunitException($"'{text}' not printed; the till printed:\n{Output}");
        }

        public int Quit()
        {
            input.WriteLine("quit");
            // If the process has not exited after 20 seconds, ExitCode throws instead of returning
            // a code.
            process.WaitForExit(20000);
            return process.ExitCode;
        }

        public void Dispose()
        {
            // A run already ended by Quit is not asked again; a host that ignores quit for 20
            // seconds is killed, and only then is its folder deleted.
            if (!process.HasExited)
            {
                input.WriteLine("quit");
                if (!process.WaitForExit(20000))
                {
                    process.Kill();
                }
            }
            Directory.Delete(ConfigFolder, true);
        }

        /// <summary>
        /// An ECR-config.json bound by cash register unless a binding type is given.
        /// </summary>
        public static string Config(bool background, params string[] terminals) => ConfigWith(background, "ByCashRegister", "Банковская карта", terminals);

        /// <summary>
        /// Values go into the JSON as they are, so they must not contain quotes or backslashes.
        /// Terminal adds Token only when one is given: Terminal("Emulator", "emulator", "Каса 1")
        /// has no Token field and an empty Merchants list.
        /// </summary>
        public static string ConfigWith(bool background, string bindingType, string backgroundPaymentName, params string[] terminals) =>
            $"{{\"BindingType\":\"{bindingType}\",\"BackgroundPayment\":{(background ? "true" : "false")},\"PaymentNameInSyrveForBackgroundPay\":\"{backgroundPaymentName}\","
            + $"\"PaymentNameInWaiter\":\"Банковская карта 2\",\"Terminals\":[{string.Join(",", terminals)}]}}";

        public static string Terminal(string protocol, string connection, string binding, string token = null) =>
            $"{{\"ConnectionType\":\"Ethernet\",\"ConnectionString\":\"{connection}\",\"ConnectionProtocol\":\"{protocol}\",\"BindingSign\":\"{binding}\",\"Merchants\":[]"
            + (token == null ? "}" : $",\"Token\":\"{token}\"}}");
    }
}
