// Stand-in for a PrivatBank card terminal in cash-register mode (JSON over TCP); not the bank's software.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TerminalServers
{
    /// <summary>
    /// Requests are UTF-8 JSON ended by a zero byte (empty ones skipped); answers are JSON plus a
    /// zero byte. Each connection is served on its own thread until the client closes it.
    /// </summary>
    public sealed class PrivatTerminalServer : IDisposable
    {
        public const string DefaultSerialNumber = "PB-STUB-0001";
        public const string TerminalId = "PBSTUB01";

        // The fixed fields of an approved Purchase or Refund answer.
        private const string Approved = "{'captureReference':'','cardExpiryDate':2812,'cardHolderName':'STUB/CARDHOLDER',"
            + "'hstFld63Sf89':'','issuerName':'MASTERCARD','pan':'537541******1234','posConditionCode':'00','posEntryMode':'071',"
            + "'responseCode':'0000','rrnExt':'','terminalId':'" + TerminalId + "','track1':'','signVerif':'N','trnStatus':'1',"
            + "'adv':'','adv2p':'','bankAcquirer':'ПриватБанк','paymentSystem':'MasterCard','subMerchant':''}";

        private readonly TcpListener listener;
        private readonly string serialNumber;
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private readonly List<string> requests = new List<string>();
        private readonly Random random = new Random();
        private long rrn = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond % 1000000000000L;
        private int invoice;
        private volatile bool stopped;

        /// <summary>
        /// While set, every request gets the answer of a terminal busy with another operation.
        /// </summary>
        public volatile bool Busy;

        private PrivatTerminalServer(int port, string serialNumber)
        {
            this.serialNumber = serialNumber;
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public static PrivatTerminalServer Start(int port, string serialNumber = DefaultSerialNumber)
        {
            var server = new PrivatTerminalServer(port, serialNumber);
            server.listener.Start();
            new Thread(server.AcceptLoop) { IsBackground = true }.Start();
            return server;
        }

        /// <summary>
        /// Request texts so far, oldest first.
        /// </summary>
        public string[] GetRequests()
        {
            lock (requests)
            {
                return requests.ToArray();
            }
        }

        public void Stop()
        {
            stopped = true;
            listener.Stop();
            lock (clients)
            {
                clients.ForEach(c => c.Close());
                clients.Clear();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void AcceptLoop()
        {
            while (!stopped)
            {
                try
                {
                    var client = listener.AcceptTcpClient();
                    lock (clients)
                    {
                        clients.Add(client);
                    }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
                catch (Exception)
                {
                    Thread.Sleep(10);
                }
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                var stream = client.GetStream();
                var message = new MemoryStream();
                var buffer = new byte[4096];
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (var i = 0; i < count; i++)
                    {
                        if (buffer[i] != 0)
                        {
                            message.WriteByte(buffer[i]);
                        }
                        else if (message.Length > 0)
                        {
                            var answer = Encoding.UTF8.GetBytes(Answer(Encoding.UTF8.GetString(message.ToArray())) + "\0");
                            message.SetLength(0);
                            stream.Write(answer, 0, answer.Length);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Client gone or server stopped.
            }
            finally
            {
                lock (clients)
                {
                    clients.Remove(client);
                }
                client.Close();
            }
        }

        private string Answer(string json)
        {
            lock (requests)
            {
                requests.Add(json);
            }
            Program.Log("privat <- " + json);
            if (Busy)
            {
                return "{\"method\":\"ServiceMessage\",\"step\":0,\"params\":{\"msgType\":\"deviceBusy\"},\"error\":false,\"errorDescription\":\"\"}";
            }
            var answer = new JObject();
            var result = new JObject();
            string error;
            try
            {
                var request = JObject.Parse(json);
                answer["method"] = request["method"];
                answer["step"] = request["step"] ?? 0;
                error = Handle((string)request["method"], request["params"] as JObject ?? new JObject(), result);
            }
            catch (Exception)
            {
                error = "Невірний запит";
            }
            answer["params"] = result;
            answer["error"] = error != null;
            answer["errorDescription"] = error ?? "";
            var text = answer.ToString(Formatting.None);
            Program.Log("privat -> " + text);
            return text;
        }

        /// <summary>
        /// Fills the answer's params; returns the error description, or null on success.
        /// </summary>
        private string Handle(string method, JObject parameters, JObject result)
        {
            switch (method)
            {
                case "PingDevice":
                    result["code"] = "00";
                    result["responseCode"] = "0000";
                    return null;
                case "ServiceMessage":
                    var msgType = (string)parameters["msgType"];
                    result["msgType"] = msgType;
                    if (msgType == "identify")
                    {
                        result["result"] = true;
                        return null;
                    }
                    if (msgType == "getMerchantList")
                    {
                        result["merchantList"] = new JObject { ["0"] = "Merchant 0" };
                        return null;
                    }
                    return "Невідомий тип повідомлення";
                case "GetTerminalInfo":
                    result["version"] = serialNumber;
                    result["terminalId"] = TerminalId;
                    result["responseCode"] = "0000";
                    return null;
                case "Purchase":
                case "Refund":
                    return Operation(method == "Refund", parameters, result);
                case "Audit":
                case "Verify":
                    result["receipt"] = (method == "Audit" ? "X-ЗВІТ" : "Z-ЗВІТ") + "\nТЕРМІНАЛ: " + TerminalId + "\nОПЕРАЦІЙ: " + invoice;
                    result["responseCode"] = "0000";
                    return null;
                default:
                    return "Невідомий метод";
            }
        }

        private string Operation(bool refund, JObject parameters, JObject result)
        {
            decimal amount;
            var amountText = (string)parameters["amount"];
            if (!decimal.TryParse(amountText, NumberStyles.Float, CultureInfo.InvariantCulture, out amount) || amount <= 0)
            {
                result["responseCode"] = "1000";
                return "Некоректна сума";
            }
            if (refund && string.IsNullOrEmpty((string)parameters["rrn"]))
            {
                result["responseCode"] = "1000";
                return "Не вказано RRN операції";
            }

            var now = DateTime.Now;
            var newRrn = (Interlocked.Increment(ref rrn) % 1000000000000L).ToString("D12");
            string approvalCode;
            lock (random)
            {
                approvalCode = random.Next(1000000).ToString("D6");
            }
            // Every Purchase here, and every Refund that names an rrn, is approved at once with
            // the same fixed card fields and a random approval code, whereas a real terminal waits
            // for a card to be presented and can decline it.
            result.Merge(JObject.Parse(Approved));
            result["amount"] = parameters["amount"];
            result["approvalCode"] = approvalCode;
            result["date"] = now.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            result["discount"] = parameters["discount"] ?? "";
            result["invoiceNumber"] = Interlocked.Increment(ref invoice).ToString();
            result["merchant"] = (string)parameters["merchantId"] ?? "0";
            result["processingCode"] = refund ? "200000" : "000000";
            result["receipt"] = "ПриватБанк\nТЕРМІНАЛ: " + TerminalId + (refund ? "\nПОВЕРНЕННЯ" : "\nОПЛАТА") + "\nСУМА: "
                + amount.ToString("0.00", CultureInfo.InvariantCulture) + "\nЕПЗ: " + result["pan"] + "\nRRN: " + newRrn + "\nКОД АВТ.: " + approvalCode;
            result["rrn"] = newRrn;
            result["time"] = now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            result["txnType"] = refund ? "refund" : "purchase";
            return null;
        }
    }
}
