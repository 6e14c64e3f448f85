/*
 * Connects the plug-in to card terminals through CardPay.PosApi and maps each outcome to a
 * PrintecOperationResult. A port that does not open gives NoConnection and a failed send gives
 * SendError. A final CONFIRM gives Success, DECLINE gives BankError, and any other final answer
 * gives ResponseError. Every answer that Send reads may update the cached terminal ID, which keys
 * the licence check run by Restrict. The constructor learns that ID with a balance request and
 * starts the check in the background; CheckRestrictions starts it when the constructor could not.
 * Payments and refunds also return a built slip and TransactionData, whose RRN a later refund
 * sends back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using BankTerminalConnector.Db;
using BankTerminalConnector.Settings.Models;
using CardPay;
using FiscalPlugin;
using Resto.Front.Api.Exceptions;

namespace BankTerminalConnector.Terminals
{
    /// <summary>
    /// Terminal wrapper for Verifone and Castles terminals through Printec's POS API
    /// (CardPay.PosApi). Each request is one session on the port that ConnectionString names:
    /// open, set, send, receive until the final answer, read, close.
    /// </summary>
    public class PosApiWrapper : ITerminalWrapper
    {
        /// <summary>
        /// Milliseconds passed to each posReceive call. A TIMEOUT answer only makes Send poll
        /// again, so this bounds one poll, not the whole operation.
        /// </summary>
        private const int receiveTimeout = 1000;
        /// <summary>
        /// One PosApi object is reused for every session; Send and CheckConnection open and close
        /// it each time.
        /// </summary>
        private readonly PosApi posApi = new PosApi();
        /// <summary>
        /// Filled from POS_TERMINAL_ID of any answer that Send reads, declined ones included.
        /// </summary>
        private string serialNumber;
        private Restrict Restrict { get; set; }
        /// <summary>
        /// Started once the serial number is known; CheckRestrictions refuses until this task has
        /// completed.
        /// </summary>
        private Task licenseCheckTask;

        public Terminal Terminal { get; set; }

        /// <summary>
        /// The terminal ID that the terminal reports in its answers; asked for when not known yet.
        /// </summary>
        public string SerialNumber
        {
            get
            {
                // Reading the property with no ID yet sends a BALANCE request, so this getter can
                // wait on the device.
                if (string.IsNullOrEmpty(serialNumber))
                {
                    TryGetSerialNumber();
                }
                return serialNumber;
            }
            set
            {
                serialNumber = value;
            }
        }

        public PosApiWrapper(Terminal terminal)
        {
            Terminal = terminal;
            try
            {
                // This needs a successful balance answer that carries a terminal ID. With the
                // terminal unreachable, the licence check is left to CheckRestrictions.
                if (TryGetSerialNumber())
                {
                    Restrict = new Restrict(serialNumber, DatabaseContext.PathToDb);
                    licenseCheckTask = Restrict.Start(BankConnectorPlugin.SetState);
                }
            }
            catch (Exception ex)
            {
                // Any failure here is only logged, so construction still succeeds.
                // licenseCheckTask may then stay null, and CheckRestrictions starts the check
                // later.
                Logger.Warn(ex.Message);
                Logger.Warn(ex.StackTrace);
            }
        }

        public IOperationResult CheckConnection()
        {
            // Opening the port is the whole test; nothing is sent to the terminal.
            if (!posApi.posOpen(Terminal.ConnectionString, null))
            {
                return NoConnection();
            }
            posApi.posClose();
            return new PrintecOperationResult(ResultType.Success);
        }

        public IOperationResult Pay(decimal sum, string merchantId)
        {
            // Passing an operation name makes Send build the slip text and the TransactionData.
            return Send(PosApi.Action.PAYMENT, AmountParams(sum, merchantId), "Оплата");
        }

        public IOperationResult ReturnPay(decimal sum, string merchantId, string previousRrnTransaction)
        {
            var request = AmountParams(sum, merchantId);
            // The original payment's RRN goes in POS_TRANS_CODE, the same field that Send reads
            // the RRN from in answers. A null RRN is not set at all.
            request[PosApi.POS_TRANS_CODE] = previousRrnTransaction;
            return Send(PosApi.Action.RETURN, request, "Повернення");
        }

        public IOperationResult PrintXReport(string merchantId = null)
        {
            // merchantId may be null; Send skips null values, so the parameter is then not set.
            return Send(PosApi.Action.REPORT, new Dictionary<string, string> { { PosApi.POS_REPORT, "1" }, { PosApi.POS_MERCHANT_ID, merchantId } });
        }

        public IOperationResult PrintZReport(string merchantId = null)
        {
            return Send(PosApi.Action.CLOSE_DAY, new Dictionary<string, string> { { PosApi.POS_MERCHANT_ID, merchantId } });
        }

        public IOperationResult GetBalance(string merchantId = null)
        {
            return Send(PosApi.Action.BALANCE, new Dictionary<string, string> { { PosApi.POS_MERCHANT_ID, merchantId } });
        }

        public bool TryGetSerialNumber()
        {
            // True only when the balance succeeded and some answer has given a terminal ID; Send
            // is what stores that ID.
            return GetBalance().isSuccess() && !string.IsNullOrEmpty(serialNumber);
        }

        /// <summary>
        /// The licence check of the terminal's serial number, as for the other terminals: refuses
        /// while the check runs, and when no current licence is found after one more check.
        /// </summary>
        public void CheckRestrictions()
        {
            if (licenseCheckTask == null)
            {
                // Reading SerialNumber here may itself query the terminal with a balance request.
                if (string.IsNullOrEmpty(SerialNumber))
                {
                    Logger.Warn("Не можливо отримати серійний номер банківського терміналу");
                    throw new PaymentActionFailedException("Не можливо отримати серійний номер банківського терміналу");
                }
                // Reuses a Restrict made by the constructor whose Start call failed.
                Restrict = Restrict ?? new Restrict(SerialNumber, DatabaseContext.PathToDb);
                licenseCheckTask = Restrict.Start(BankConnectorPlugin.SetState);
            }
            // While the first check runs in the background, calls are refused rather than made to
            // wait.
            if (!licenseCheckTask.IsCompleted)
            {
                throw new PaymentActionFailedException("Запит ліцензії у процесі, потрібно зачекати 1 хвилину і спробувати повторно");
            }
            if (!Restrict.LicenceIsActual())
            {
                // An outdated licence gets one more check, which blocks the caller until it ends;
                // this second task is not stored.
                Restrict.Start(BankConnectorPlugin.SetState).Wait();
                if (!Restrict.LicenceIsActual())
                {
                    Logger.Warn("Немає ліцензії для терміналу з серійним номером: " + SerialNumber);
                    throw new PaymentActionFailedException("Немає ліцензії для терміналу з серійним номером: " + SerialNumber);
                }
            }
        }

        private static Dictionary<string, string> AmountParams(decimal sum, string merchantId)
        {
            // The amount is sent in hundredths as a whole number: 150.505m × 100 = 15050.5,
            // rounded away from zero to 15051, sent as "15051". The currency is always "980".
            return new Dictionary<string, string>
            {
                { PosApi.POS_AMOUNT, decimal.Round(sum * 100, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture) },
                { PosApi.POS_CURRENCY, "980" },
                { PosApi.POS_MERCHANT_ID, merchantId }
            };
        }

        /// <summary>
        /// Sends one request in its own session. A confirmed payment or refund gives its slip and
        /// transaction data; a decline gives the terminal's reason as the error.
        /// </summary>
        private IOperationResult Send(PosApi.Action action, Dictionary<string, string> request, string operation = null)
        {
            Logger.Info($"POS API {action} on {Terminal.ConnectionString}");
            if (!posApi.posOpen(Terminal.ConnectionString, null))
            {
                return NoConnection();
            }
            try
            {
                foreach (var param in request)
                {
                    // Null values are skipped, so optional parameters such as a missing merchant
                    // id are simply not set.
                    if (param.Value != null)
                    {
                        posApi.posSet(param.Key, param.Value);
                    }
                }
                if (!posApi.posSend(action))
                {
                    // This return still passes through the finally block, so the port is closed.
                    return new PrintecOperationResult(ResultType.SendError) { Error = "Не вдалося надіслати запит на термінал" };
                }
                PosApi.Response response;
                // Intermediate answers such as MESSAGE prompts and IDENTIFIER, and timeouts, are
                // skipped. The loop ends on the first other answer, such as CONFIRM or DECLINE.
                do
                {
                    response = posApi.posReceive(receiveTimeout);
                }
                while (response == PosApi.Response.MESSAGE || response == PosApi.Response.TIMEOUT || response == PosApi.Response.IDENTIFIER);
                Logger.Info($"POS API answer {response}");

                // Read before the result is checked, so even a declined answer updates the cached
                // serial. An empty ID keeps the old one.
                string terminalId = posApi.posGet(PosApi.POS_TERMINAL_ID);
                if (!string.IsNullOrEmpty(terminalId))
                {
                    serialNumber = terminalId;
                }
                if (response != PosApi.Response.CONFIRM)
                {
                    // The error text is the terminal's POS_TRANS_STATUS, or names the final answer
                    // when that field is missing.
                    return new PrintecOperationResult(response == PosApi.Response.DECLINE ? ResultType.BankError : ResultType.ResponseError)
                    {
                        Error = posApi.posGet(PosApi.POS_TRANS_STATUS) ?? "Операцію не виконано: " + response
                    };
                }
                // Without an operation name (reports, balance), the text is whatever the terminal
                // returned in POS_PRINT.
                var result = new PrintecOperationResult(ResultType.Success) { Text = posApi.posGet(PosApi.POS_PRINT) };
                if (operation != null)
                {
                    // For payments and refunds, the POS_PRINT text is replaced by a slip built
                    // from the answer's fields.
                    result.Text = CreateAfterChequeString(operation);
                    result.TransactionData = new TransactionData
                    {
                        RRN = posApi.posGet(PosApi.POS_TRANS_CODE),
                        CreditCardNUmber = posApi.posGet(PosApi.POS_CARD_PAN),
                        ChequeNumber = posApi.posGet(PosApi.POS_TRANS_RECEIPT),
                        ConfirmationCode = posApi.posGet(PosApi.POS_TRANS_APPROVAL)
                    };
                }
                return result;
            }
            finally
            {
                // Closing in finally frees the port for the next session on every path after a
                // successful open.
                posApi.posClose();
            }
        }

        private IOperationResult NoConnection()
        {
            return new PrintecOperationResult(ResultType.NoConnection) { Error = "Немає зв'язку з терміналом " + Terminal.ConnectionString };
        }

        private string CreateAfterChequeString(string operation)
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendLine(string.Format(PrintTemplateHelper.terminalTemplate, posApi.posGet(PosApi.POS_TERMINAL_ID)));
            // The commission line is always written as 0.
            stringBuilder.AppendLine(string.Format(PrintTemplateHelper.comissionTemplate, "0"));
            stringBuilder.AppendLine(string.Format(PrintTemplateHelper.operationTemplateFormat, operation));
            stringBuilder.AppendLine(string.Format(PrintTemplateHelper.cardTemplate, posApi.posGet(PosApi.POS_CARD_PAN)));
            stringBuilder.AppendLine(string.Format(PrintTemplateHelper.rrnTemplate, posApi.posGet(PosApi.POS_TRANS_CODE)));
            stringBuilder.AppendLine(string.Format(PrintTemplateHelper.authCodeTemplate, posApi.posGet(PosApi.POS_TRANS_APPROVAL)));
            return stringBuilder.ToString();
        }
    }
}
