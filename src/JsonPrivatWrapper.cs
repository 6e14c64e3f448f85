/*
 * Drives a payment terminal over one shared TCP connection, exchanging JSON messages framed by
 * zero bytes. Each public operation builds a PrivatModel and hands it to SendRequest, which writes
 * the request, reads until a zero byte ends the answer, and may rebuild the socket or retry. The
 * constructor parses the address, checks the link, reads terminal info and starts a licence task.
 * CheckRestrictions later reads that task and the Restrict instance. The socket, address, serial
 * number, Restrict object and licence task are the state all methods share.
 */
using BankTerminalConnector.Db;
using BankTerminalConnector.Settings.Models;
using FiscalPlugin;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace BankTerminalConnector
{
    public partial class JsonPrivatWrapper : ITerminalWrapper, ILicensable, ISupportExtendedReturn
    {
        /// <summary>
        /// The one connection every request uses. OpenConnection replaces it and CloseConnection
        /// may set it to null, so code paths that close it must reopen it before the next request.
        /// </summary>
        TcpClient client = new TcpClient();
        /// <summary>
        /// Default port, kept when the connection string has no colon part.
        /// </summary>
        private int port = 2000;
        private IPAddress ip;
        private IPEndPoint ipEndPoint;
        private string serialNumber;
        /// <summary>
        /// Stays null when the constructor could not reach the terminal; CheckRestrictions then
        /// starts the licence check itself.
        /// </summary>
        private Task licenseCheckTask = null;

        public Terminal Terminal { get; set; }

        public string SerialNumber
        {
            // While no serial number is stored, each read asks the terminal for its info and
            // stores the answer's Version field. A failure is only logged, so the property can
            // return null or empty, and the next read tries again.
            get
            {
                if (string.IsNullOrEmpty(serialNumber))
                {
                    try
                    {
                        var resultInfo = GetTerminalInfo();
                        this.serialNumber = ((PrivatOperationResult)resultInfo).AnswerModel.Params.Version;
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("Error obtain serial number");
                        Logger.Warn(ex.Message);
                        Logger.Warn(ex.StackTrace);
                    }
                }

                return serialNumber;
            }
            set
            {
                serialNumber = value;
            }
        }

        private FiscalPlugin.Restrict Restrict { get; set; }

        public JsonPrivatWrapper(Terminal terminal)
        {
            Terminal = terminal;
            var ipStr = terminal.ConnectionString;

            if (terminal.ConnectionString.Contains(":"))
            {
                var parameters = terminal.ConnectionString.Split(':');
                ipStr = parameters.First();
                int.TryParse(parameters.Last(), out port);
            }

            // Parsing runs outside the try block, so an invalid address makes the constructor
            // throw.
            ip = IPAddress.Parse(ipStr);
            ipEndPoint = new IPEndPoint(ip, port);

            // Connection check, terminal info, merchant list and licence start run in this order.
            // Any exception is logged and the object is still created, with the licence task left
            // null.
            try
            {
                var checkResult = CheckConnection();

                if (checkResult.isSuccess())
                {
                    var infoResult = GetTerminalInfo();
                    // The serial number is read before the success check. A status-only result has
                    // no AnswerModel, so the cast path throws and lands in the catch below.
                    this.SerialNumber = ((PrivatOperationResult)infoResult).AnswerModel.Params.Version;
                    if (infoResult.isSuccess())
                    {
                        // The merchant-list answer is discarded here.
                        GetMerchants();
                        this.Restrict = new FiscalPlugin.Restrict(this.SerialNumber, DatabaseContext.PathToDb);
                        // Restrict.Start returns the task that CheckRestrictions later inspects,
                        // with BankConnectorPlugin.SetState passed to it.
                        this.licenseCheckTask = this.Restrict.Start(BankConnectorPlugin.SetState);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex.Message);
                Logger.Warn(ex.StackTrace);
            }
        }

        /// <summary>
        /// Sends a ping and, only if it succeeds, an identify request. Both take SendRequest's
        /// close-and-reopen path, so this also rebuilds the socket. SendRequest calls this method
        /// itself to recover from a write failure.
        /// </summary>
        public IOperationResult CheckConnection()
        {
            var pingModel = PrivatModel.GetPingModel();
            var pingResult = SendRequest(pingModel);
            if (pingResult.Result != ResultType.Success)
            {
                return pingResult;
            }

            var identifyModel = PrivatModel.GetIdentityModel();
            return SendRequest(identifyModel);
        }

        public IOperationResult GetMerchants()
        {
            var model = new PrivatModel(Method.ServiceMessage, new Params { MsgType = "getMerchantList" });
            return SendRequest(model);
        }

        public IOperationResult GetTerminalInfo()
        {
            var model = new PrivatModel(Method.GetTerminalInfo);
            return SendRequest(model);
        }

        public IOperationResult GetBalance(string merchantId = null)
        {
            var model = PrivatModel.GetBalanceModel(merchantId);
            return SendRequest(model);
        }

        public IOperationResult Pay(decimal sum, string merchantId)
        {
            var model = PrivatModel.GetPayModel(sum, merchantId);
            return SendRequest(model);
        }

        public IOperationResult PrintXReport(string merchantId = null)
        {
            var model = new PrivatModel { Method = Method.Audit };
            return SendRequest(model);
        }

        public IOperationResult PrintZReport(string merchantId = null)
        {
            var model = new PrivatModel { Method = Method.Verify };
            return SendRequest(model);
        }

        public IOperationResult ReturnPay(decimal sum, string merchantId, string previousRrnTransaction)
        {
            var model = PrivatModel.GetRefundModel(sum, previousRrnTransaction, merchantId);
            return SendRequest(model);
        }

        /// <summary>
        /// Sends one request and reads until a zero byte ends the answer. Ping and identify
        /// requests reopen the socket first and reopen it again after the answer, so they always
        /// run on a fresh connection. On a "deviceBusy" answer or a connection-error description
        /// the same request is sent a second time; a second busy answer is an error.
        /// </summary>
        private IOperationResult SendRequest(PrivatModel privatModel, bool repeated = false)
        {
            // Set for ping and identify requests, whose connection is closed and reopened again
            // once the answer has been read.
            var mustClose = false;
            if (privatModel.Method == Method.PingDevice ||
                privatModel.Method == Method.ServiceMessage && (privatModel.Params?.MsgType == "identify"))
            {
                CloseConnection();
                mustClose = true;

                // When the TCP connect fails, an ICMP ping separates a host that cannot be reached
                // from one that is reachable but not answering on the port, and the error text
                // differs accordingly.
                if (!OpenConnection())
                {
                    var isWorkPing = this.IcmpPing();
                    var errorMessage = !isWorkPing ? $"Немає зв'язку {ip}" : "Немає відповіді, перевірте чи запущене касове суміщення на терміналі";
                    return new PrivatOperationResult(ResultType.NoConnection)
                    {
                        Error = errorMessage
                    };
                }
            }

            var json = PrivatModel.Serialize(privatModel);

            // A ping is framed with a zero byte on both sides; every other request gets only a
            // trailing zero (see AddDelimiters).
            var bytes = AddDelimiters(System.Text.Encoding.UTF8.GetBytes(json), privatModel.Method == Method.PingDevice);
            Logger.Info("Prepare json " + System.Text.Encoding.UTF8.GetString(bytes));

            Logger.LogBytes(bytes, "Send data: ");

            NetworkStream sendStream = null;

            try
            {
                sendStream = client.GetStream();
                // Bytes already waiting are read and dropped before writing, so a late answer to
                // an earlier request is not taken as the answer to this one.
                if (client.Available != 0)
                {
                    Logger.Warn("Clear buffer before write");
                    var clearBuffer = new byte[client.Available];
                    sendStream.Read(clearBuffer, 0, clearBuffer.Length);
                    Logger.LogBytes(clearBuffer, "Clear buffer: ");
                }

                sendStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception ex)
            {
                Logger.Warn("Write exception: " + ex.Message);
                Logger.Warn(ex.StackTrace);

                // After a write failure the request is retried only if the host answers ICMP. The
                // socket is rebuilt, CheckConnection repeats ping and identify, and the same bytes
                // are written once more. An unreachable host rethrows the original exception to
                // the caller.
                var isWorkPing = this.IcmpPing();
                if (isWorkPing)
                {
                    if (client != null && client.Connected)
                    {
                        CloseConnection();
                    }

                    if (!OpenConnection())
                    {
                        var errorMessage = !isWorkPing ? $"Немає зв'язку {ip}" : "Немає відповіді, перевірте чи запущене касове суміщення на терміналі";
                        return new PrivatOperationResult(ResultType.NoConnection)
                        {
                            Error = errorMessage
                        };
                    }

                    try
                    {
                        // A failed ping or identify ends the request with that result, and the
                        // payload is not sent.
                        var identityResult = this.CheckConnection();
                        if (!identityResult.isSuccess())
                        {
                            return identityResult;
                        }
                        sendStream = client.GetStream();
                        sendStream.Write(bytes, 0, bytes.Length);
                    }
                    catch
                    {
                        Logger.Warn("Step 2 write exception: " + ex.Message);
                        Logger.Warn(ex.StackTrace);
                        {
                            var errorMessage = !isWorkPing ? $"Немає зв'язку {ip}" : "Немає відповіді, перевірте чи запущене касове суміщення на терміналі";
                            return new PrivatOperationResult(ResultType.NoConnection)
                            {
                                Error = errorMessage
                            };
                        }
                    }


                }
                else
                {
                    throw;
                }
            }

            // A 100 ms pause when nothing is buffered yet, before the first read.
            if (client.Available == 0)
            {
                Thread.Sleep(100);
            }


            var readData = new List<byte>();

            while (true)
            {
                Logger.Info($"Availiable to read data count: {client.Available}");

                // Each pass reads up to 600 bytes into a fresh zeroed buffer, and the loop ends
                // when the last byte received is zero. An answer arriving as 600 bytes, then 150
                // bytes ending in zero, takes two passes.
                var readBytes = new byte[600];

                Logger.Info($"GetStream");
                int readCount = 0;
                try
                {
                    sendStream = client.GetStream();
                    Logger.Info($"Try read");
                    readCount = sendStream.Read(readBytes, 0, readBytes.Length);
                }
                catch (Exception ex)
                {
                    Logger.Info("Read exception: " + ex.Message);
                    Logger.Info(ex.StackTrace);
                }

                // A read of zero bytes, or an exception (which leaves readCount at 0), is reported
                // as a timeout.
                if (readCount == 0)
                {
                    return new PrivatOperationResult(ResultType.Timeout)
                    {
                        Error = "Немає відповіді"
                    };
                }
                // The whole 600-byte buffer is appended, not just readCount bytes. Its unused tail
                // is zero and is removed below along with the delimiters.
                readData.AddRange(readBytes);

                Logger.Info($"Read count = {readCount}");
                var readChunk = new byte[readCount];
                Buffer.BlockCopy(readBytes, 0, readChunk, 0, readCount);
                Logger.LogBytes(readChunk, "Read data: ");
                var jsonResult = System.Text.Encoding.UTF8.GetString(readChunk);
                Logger.Info("Read json: " + jsonResult);
                if (readBytes[readCount - 1] == 0)
                {
                    break;
                }
                Logger.Info("No delimiter available, continue read");
            }

            PrivatModel result = null;

            // Dropping every zero byte strips the leading and trailing delimiters and the buffer
            // padding before the text is parsed.
            var answerJson = System.Text.Encoding.UTF8.GetString(readData.Where(x => x != 0).ToArray());
            var deserialized = PrivatModel.TryDeserializeJson(answerJson, out result);

            // Reopening here leaves a live connection for whatever request follows a ping or
            // identify.
            if (mustClose)
            {
                CloseConnection();
                OpenConnection();
            }

            if (deserialized)
            {
                // The retry runs the whole method again after a 100 ms pause, so a ping or
                // identify request also gets a fresh connection.
                if (result.Params?.MsgType == "deviceBusy")
                {
                    if (repeated)
                    {
                        return new PrivatOperationResult(ResultType.ResponseError) { Error = "Термінал зайнятий" };
                    }
                    Thread.Sleep(100);
                    Logger.Info("Device Busy Second request");
                    return SendRequest(privatModel, true);
                }
                // The connection-error retry is also limited to one, because the second call
                // passes repeated as true.
                if (!repeated && !string.IsNullOrEmpty(result.ErrorDescription) && result.ErrorDescription.Contains("Помилка з'єднання"))
                {
                    Logger.Info("Connection error, second request");
                    return SendRequest(privatModel, true);
                }
                Logger.Info("Success deserialize json");
                // A bank-side error flag in the answer becomes BankError inside
                // PrivatOperationResult, not here.
                return new PrivatOperationResult(result);
            }
            else
            {
                Logger.Info("Can`t: deserialize json " + answerJson);
                // Text that cannot be parsed ends with ResponseError and no error message.
                return new PrivatOperationResult(ResultType.ResponseError);
            }
        }

        /// <summary>
        /// Always discards the current client and connects a new one. A connect exception is logged
        /// and reported as false.
        /// </summary>
        private bool OpenConnection()
        {
            try
            {
                Logger.Warn($"Open connection {ip} {port}");
                this.client?.Close();
                this.client = new TcpClient();
                this.client.Connect(ipEndPoint);

                if (!client.Connected)
                {
                    Logger.Warn($"Connection failed {ip} {port}");
                    return false;
                }

                // Builds the 12-byte keep-alive structure of three 4-byte unsigned values: enabled
                // flag 1, 15000 ms idle time before the first probe, and 15000 ms between probes.
                int size = Marshal.SizeOf((uint)0);
                byte[] inOptionValues = new byte[size * 3];
                Buffer.BlockCopy(BitConverter.GetBytes(1u), 0, inOptionValues, 0, size);
                Buffer.BlockCopy(BitConverter.GetBytes(15000u), 0, inOptionValues, size, size);
                Buffer.BlockCopy(BitConverter.GetBytes(15000u), 0, inOptionValues, size * 2, size);

                client.Client.IOControl(IOControlCode.KeepAliveValues, inOptionValues, null);


                // A write that cannot complete within 10 seconds fails; no receive timeout is set
                // here.
                client.SendTimeout = 10000;



                Logger.Warn($"Success connection {ip} {port}");
                return true;
            }
            catch (Exception e)
            {
                Logger.Warn($"Can`t connection to {ip}");
                Logger.Warn(e.Message);
                Logger.Warn(e.StackTrace);
                return false;
            }
        }

        private void CloseConnection()
        {
            Logger.Warn($"Close connection {ip} {port}");
            // Acts only on a connected client. A client that is already disconnected is left in
            // place, and OpenConnection replaces it later.
            if (client != null && client.Connected)
            {
                client.Close();
                client.Dispose();
                client = null;
            }
        }

        private bool IcmpPing()
        {

            Logger.Warn($"Send icmp packet {ip} {port}");
            // Sends one ICMP echo with a 1000 ms timeout; only an IPStatus.Success reply counts as
            // reachable.
            using var ping = new System.Net.NetworkInformation.Ping();
            var timeout = 1000;

            var result = ping.Send(ip, timeout);

            Logger.Warn($"Icmp status: {result.Status}");
            return result.Status == System.Net.NetworkInformation.IPStatus.Success;
        }

        /// <summary>
        /// Adds a trailing zero byte and, when needFirst is set, a leading one as well. 10 JSON
        /// bytes become 11, or 12 for a ping.
        /// </summary>
        private static byte[] AddDelimiters(byte[] bytes, bool needFirst = false)
        {
            var length = bytes.Length;
            length += 1;
            if (needFirst)
            {
                length += 1;
            }
            var result = new byte[length];

            if (needFirst)
            {
                result[0] = 0;
            }

            Buffer.BlockCopy(bytes, 0, result, needFirst ? 1 : 0, bytes.Length);
            result[length - 1] = 0;
            return result;
        }

        /// <summary>
        /// Reports only whether the terminal answered an info request; the serial number itself is
        /// not stored here.
        /// </summary>
        public bool TryGetSerialNumber()
        {
            var resultInfo = this.GetTerminalInfo();
            if (resultInfo.isSuccess())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Throws PaymentActionFailedException unless the licence is actual. First it starts the
        /// licence task if the constructor did not, then refuses while that task is still running.
        /// If the licence is not actual, it runs one more check synchronously and refuses if it
        /// still fails.
        /// </summary>
        public void CheckRestrictions()
        {
            if (this.licenseCheckTask == null)
            {
                Logger.Info("Task for check licence is null, start additional check");
                // Reading SerialNumber already queries the terminal when it is empty. The check
                // continues only if a second info request here succeeds.
                if (string.IsNullOrEmpty(this.SerialNumber) && !TryGetSerialNumber())
                {
                    Logger.Warn("Не можливо отримати серійний номер банківського терміналу");
                    throw new Resto.Front.Api.Exceptions.PaymentActionFailedException("Не можливо отримати серійний номер банківського терміналу");
                }

                Logger.Info("Task for check licence is null, start additional check");
                if (this.Restrict == null)
                {
                    this.Restrict = new Restrict(this.SerialNumber, DatabaseContext.PathToDb);
                }
                this.licenseCheckTask = this.Restrict.Start(BankConnectorPlugin.SetState);
            }

            // A running task is not awaited; the caller gets an exception asking to retry later.
            if (!this.licenseCheckTask.IsCompleted)
            {
                Logger.Warn("Запит ліцензії у процесі, потрібно зачекати 1 хвилину і спробувати повторно");
                throw new Resto.Front.Api.Exceptions.PaymentActionFailedException("Запит ліцензії у процесі, потрібно зачекати 1 хвилину і спробувати повторно");
            }

            if (!this.Restrict.LicenceIsActual())
            {
                // Blocks the calling thread until the new licence task finishes.
                this.Restrict.Start(BankConnectorPlugin.SetState).Wait();
                if (!this.Restrict.LicenceIsActual())
                {
                    Logger.Warn("Немає ліцензії для терміналу з серійним номером: " + this.SerialNumber);
                    throw new Resto.Front.Api.Exceptions.PaymentActionFailedException("Немає ліцензії для терміналу з серійним номером: " + this.SerialNumber);
                }
            }
        }
    }
}
