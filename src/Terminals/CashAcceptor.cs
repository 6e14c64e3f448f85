using BankTerminalConnector.Settings.Models;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net;
using System.Net.Http.Headers;

namespace BankTerminalConnector.Terminals
{
    /// <summary>
    /// Terminal wrapper for a banknote acceptor reached over HTTP; only Pay and ReturnPay contact
    /// the service, every other operation returns a default result without a request.
    /// </summary>
    class CashAcceptor: ITerminalWrapper
    {
        /// <summary>
        /// Настройки одного эквайрингового терминала
        /// </summary>
        public Settings.Models.Terminal Terminal { get; set; }

        private string token = null;

        /// <summary>
        /// Fixed value used wherever the serial is needed; the setter ignores assignments.
        /// </summary>
        public string SerialNumber { get => "CashAcceptor"; set { } }

        /// <summary>
        /// A payment posts to "/sell" and a refund to "/pay"; both are appended directly to
        /// ConnectionString.
        /// </summary>
        private static string payPath = "/sell";
        private static string refundPath = "/pay";

        private string baseUriString = null;

        private HttpClient httpClient = null;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="terminal">Настройки одного терминала</param>
        public CashAcceptor(Terminal terminal)
        {
            // Expect100Continue is process-wide; TLS 1.3 is set on this wrapper's client only, so
            // other connections in the process keep their protocols.
            ServicePointManager.Expect100Continue = true;

            // The token is sent verbatim as the Authorization header value, so any scheme prefix
            // must already be part of the stored token.
            this.token = terminal.Token;
            this.Terminal = terminal;
            baseUriString = terminal.ConnectionString;

            httpClient = new HttpClient(new HttpClientHandler { SslProtocols = System.Security.Authentication.SslProtocols.Tls13 });
            httpClient.DefaultRequestHeaders.Add("Authorization", token);
            httpClient.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0");
        }

        /// <summary>
        /// Проверить соединение с терминалом
        /// </summary>
        /// <returns></returns>
        public IOperationResult CheckConnection()
        {
            // не будем делать запрос к сервису, просто ничего не делаем
            return new CashAcceptorOperationResult();
        }

        /// <summary>
        /// No licence check is done for this device type.
        /// </summary>
        public void CheckRestrictions()
        {
        }

        /// <summary>
        /// Оплатить
        /// </summary>
        /// <param name="sum">Сумма</param>
        /// <param name="merchantId">Идентификатор кассы</param>
        /// <returns></returns>
        public IOperationResult Pay(decimal sum, string merchantId)
        {
            // Only the amount is sent; merchantId is not used.
            return SendRequest(new CashAcceptorModel { amount = sum}, payPath);
        }

        /// <summary>
        /// Распечатать X-отчет
        /// </summary>
        /// <param name="merchantId">Идентификатор кассы</param>
        /// <returns></returns>
        public IOperationResult PrintXReport(string merchantId = null)
        {
            // не будем делать запрос к сервису, просто ничего не делаем
            return new CashAcceptorOperationResult();
        }

        /// <summary>
        /// Распечатать Z-отчет
        /// </summary>
        /// <param name="merchantId">Идентификатор кассы</param>
        /// <returns></returns>
        public IOperationResult PrintZReport(string merchantId = null)
        {
            // не будем делать запрос к сервису, просто ничего не делаем
            return new CashAcceptorOperationResult();
        }

        /// <summary>
        /// Вернуть оплату
        /// </summary>
        /// <param name="sum">Сумма</param>
        /// <param name="merchantId">Идентификатор магазина</param>
        /// <param name="previousRrnTransaction">RRN транзакции на оплату, которую возвращаем</param>
        /// <returns></returns>
        public IOperationResult ReturnPay(decimal sum, string merchantId, string previousRrnTransaction)
        {
            // The refund body matches a payment body; merchantId and previousRrnTransaction are
            // not sent.
            return SendRequest(new CashAcceptorModel { amount = sum }, refundPath);
        }

        public bool TryGetSerialNumber()
        {
            return true;
        }

        /// <summary>
        /// Проверить баланс терминала
        /// </summary>
        /// <param name="merchantId">Идентификатор кассы</param>
        /// <returns></returns>
        public IOperationResult GetBalance(string merchantId = null)
        {
            // Like the other stubs, Result is left at NoConnection.
            return new CashAcceptorOperationResult();
        }

        /// <summary>
        /// Posts the model as JSON and maps any exception, including a non-success status, to
        /// ResponseError; the response body is read but not returned.
        /// </summary>
        private IOperationResult SendRequest(CashAcceptorModel request, string pathUri)
        {
            string jsonRequest = null;
            HttpResponseMessage response = null;
            try
            {
                jsonRequest = JsonConvert.SerializeObject(request);

                var content = new StringContent(jsonRequest);

                Uri uri = new Uri(baseUriString + pathUri);

                Logger.Info($"Request {uri} {jsonRequest}");

                // Blocks the calling thread until the service answers or HttpClient's default
                // timeout expires.
                response = httpClient.PostAsync(uri, content).ConfigureAwait(false).GetAwaiter().GetResult();

                Logger.Warn($"Response status {response?.StatusCode}");

                // Throws on any non-2xx status, which sends control to the catch block with the
                // response still available for logging.
                response.EnsureSuccessStatusCode();

                var result = response.Content.ReadAsStringAsync().Result;

                return new CashAcceptorOperationResult()
                {
                    Result = ResultType.Success
                };
            }
            catch (Exception ex)
            {
                Logger.Warn($"Cash acceptor request error");
                Logger.Warn($"{ex.Message}, {ex.GetType().ToString()}");
                Logger.Warn($"{ex.StackTrace}");

                if (response != null)
                {
                    Logger.Info(response.ReasonPhrase);
                    Logger.Info(response?.StatusCode.ToString());
                }

                // Walks down to the innermost exception, so the returned Error holds the deepest
                // message, not the top-level one.
                while (ex.InnerException != null)
                {
                    ex = ex.InnerException;
                    Logger.Warn($"{ex.Message}");
                    Logger.Warn($"{ex.StackTrace}");
                }

                return new CashAcceptorOperationResult()
                {
                    Result = ResultType.ResponseError,
                    Error = ex.Message
                };
            }
        }
    }

    public class CashAcceptorOperationResult : IOperationResult
    {
        public ResultType Result { get; set; }
        public string Text { get; set; }
        public string Error { get; set; }
        public ITransactionDataCollectable TransactionData { get; set; }

        /// <summary>
        /// Операция совершена успешно?
        /// </summary>
        /// <returns></returns>
        public bool isSuccess()
        {
            // Only Success counts as success; every other ResultType is a failure.
            return Result == ResultType.Success;
        }
    }
}
