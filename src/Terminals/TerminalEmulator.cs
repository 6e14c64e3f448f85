/*
 * Emulates a bank terminal behind ITerminalWrapper. Construction starts a license check for the
 * fixed serial number through Restrict and keeps its task; CheckRestrictions then throws
 * PaymentActionFailedException while that task runs, or when no current license is found even
 * after one blocking re-check. Pay and CheckConnection block for a random 0 to 999 ms before
 * answering, and Pay returns a fixed sample receipt built by CreateAfterChequeString. Balance,
 * report and refund calls answer Success at once and ignore their arguments.
 */
namespace BankTerminalConnector.Terminals
{
    using System;
    using System.Threading.Tasks;

    using BankTerminalConnector.Db;
    using BankTerminalConnector.Settings.Models;

    using FiscalPlugin;

    using Resto.Front.Api;
    using Resto.Front.Api.Data.Device;

    using System.Text;

    /// <summary>
    /// Эмулятор Приват терминала
    /// </summary>
    public class TerminalEmulator : ITerminalWrapper
    {
        /// <summary>
        /// Settings given to the constructor; this class only stores them.
        /// </summary>
        public Settings.Models.Terminal Terminal { get; set; }

        /// <summary>
        /// The serial number is fixed: the setter logs the attempt and discards the value.
        /// </summary>
        public string SerialNumber
        {
            get => "SQKY-13678";
            set
            {
                Logger.Info("Try set terminal serial");
            }
        }

        private Restrict Restrict { get; set; }
        private Random random = new Random();
        /// <summary>
        /// Task of the license check started in the constructor; CheckRestrictions reads its
        /// completion state.
        /// </summary>
        private Task licenseCheckTask;

        public TerminalEmulator(Settings.Models.Terminal settings)
        {
            this.Terminal = settings;

            // Restrict receives the serial and the SQLite path, and its check runs as a task that
            // is given BankConnectorPlugin.SetState.
            this.Restrict = new Restrict(SerialNumber, DatabaseContext.PathToDb);
            this.licenseCheckTask = this.Restrict.Start(BankConnectorPlugin.SetState);
        }

        /// <summary>
        /// Проверить соединение с терминалом
        /// </summary>
        /// <returns></returns>
        public IOperationResult CheckConnection()
        {
            // Blocks the calling thread for 0 to 999 ms, because Next(1000) never returns 1000.
            Task.Delay(random.Next(1000)).Wait();
            if (random.Next(5) <= 4)
            {
                return new PrivatOperationResult(ResultType.Success);
            }

            return new PrivatOperationResult(ResultType.ResponseError);
        }

        public void CheckRestrictions()
        {
            // Fallback when no check task exists: a Restrict is created if needed and a new check
            // is started before the state checks below.
            if (this.licenseCheckTask == null)
            {
                Logger.Info("Task for check licence is null, start additional check");

                if (string.IsNullOrEmpty(SerialNumber) && !TryGetSerialNumber())
                {
                    Logger.Warn("Не можливо отримати серійний номер банківського терміналу");
                    throw new Resto.Front.Api.Exceptions.PaymentActionFailedException("Не можливо отримати серійний номер банківського терміналу");
                }

                if (this.Restrict == null)
                {
                    this.Restrict = new Restrict(SerialNumber, DatabaseContext.PathToDb);
                }

                this.licenseCheckTask = Restrict.Start(BankConnectorPlugin.SetState);
            }

            // A check that is still running stops the operation; nothing here waits for it, so the
            // caller has to retry later.
            if (!this.licenseCheckTask.IsCompleted)
            {
                throw new Resto.Front.Api.Exceptions.PaymentActionFailedException(
                    "Запит ліцензії у процесі, потрібно зачекати 1 хвилину і спробувати повторно");
            }

            // When the license is not current, a second check runs synchronously: Wait blocks
            // until it ends, and a faulted check rethrows here wrapped in AggregateException. This
            // check does not replace the stored licenseCheckTask.
            if (!this.Restrict.LicenceIsActual())
            {
#pragma warning disable
                Restrict.Start(BankConnectorPlugin.SetState).Wait();
#pragma warning restore
                // Throws only if the license is still not current after that second check.
                if (!this.Restrict.LicenceIsActual())
                {
                    Logger.Warn($"Немає ліцензії для терміналу з серійним номером: {SerialNumber}");
                    throw new Resto.Front.Api.Exceptions.PaymentActionFailedException(
                        $"Немає ліцензії для терміналу з серійним номером: {SerialNumber}");
                }
            }
        }

        /// <summary>
        /// Проверить баланс терминала
        /// </summary>
        /// <returns></returns>
        public IOperationResult GetBalance(string merchantId = null)
        {
            return new PrivatOperationResult(ResultType.Success);
        }

        /// <summary>
        /// Оплатить
        /// </summary>
        /// <param name="sum"></param>
        /// <returns></returns>
        public IOperationResult Pay(decimal sum, string merchantId)
        {
            // Same random 0 to 999 ms delay as CheckConnection; the outcome value drawn next is
            // logged.
            Task.Delay(random.Next(1000)).Wait();
            var result = random.Next(5);
            Logger.Info($"Random {result}");
            if (result <= 4)
            {
                // Pay's results use PrintecOperationResult, while the other methods return
                // PrivatOperationResult; on success Text holds the sample receipt.
                return new PrintecOperationResult(ResultType.Success) { Text = CreateAfterChequeString() };
            }

            return new PrintecOperationResult(ResultType.ResponseError) { Error = "Немає зв'язку, Емуляція обриву" };
        }

        /// <summary>
        /// Распечатать X-отчет
        /// </summary>
        /// <returns></returns>
        public IOperationResult PrintXReport(string merchantId = null)
        {
            return new PrivatOperationResult(ResultType.Success);
        }

        /// <summary>
        /// Распечатать Z-отчет
        /// </summary>
        /// <returns></returns>
        public IOperationResult PrintZReport(string merchantId = null)
        {
            return new PrivatOperationResult(ResultType.Success);
        }

        /// <summary>
        /// Вернуть оплату
        /// </summary>
        /// <param name="sum"></param>
        /// <param name="previousRrnTransaction"></param>
        /// <returns></returns>
        public IOperationResult ReturnPay(decimal sum, string merchantId, string previousRrnTransaction)
        {
            // Succeeds without delay and without checking the sum or previousRrnTransaction.
            return new PrivatOperationResult(ResultType.Success);
        }

        /// <summary>
        /// Создает чек
        /// </summary>
        /// <returns></returns>
        public static string CreateAfterChequeString()
        {
            // Every value is fixed, so each call returns the same text: eight lines, each a
            // PrintTemplateHelper format filled with one value and ended by AppendLine's newline.
            StringBuilder builder = new StringBuilder();

            builder.AppendLine(string.Format(PrintTemplateHelper.bankTemplate, "Райффайзен Банк"));
            builder.AppendLine(string.Format(PrintTemplateHelper.terminalTemplate, "D0176552"));
            builder.AppendLine(string.Format(PrintTemplateHelper.comissionTemplate, "0"));
            builder.AppendLine(string.Format(PrintTemplateHelper.operationTemplateFormat, "ОПЛАТА"));
            builder.AppendLine(string.Format(PrintTemplateHelper.cardTemplate, "540409**********"));
            builder.AppendLine(string.Format(PrintTemplateHelper.cardTypeTemplate, "MASTERCARD"));
            builder.AppendLine(string.Format(PrintTemplateHelper.rrnTemplate, "505812012106"));
            builder.AppendLine(string.Format(PrintTemplateHelper.authCodeTemplate, "775746"));

            return builder.ToString();
        }

        public bool TryGetSerialNumber()
        {
            // Always succeeds, since the serial number is a constant.
            return true;
        }
    }
}
