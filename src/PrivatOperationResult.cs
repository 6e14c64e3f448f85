/*
 * Wraps either a bare status for requests that got no usable answer, or a parsed terminal answer
 * whose error flag chooses between BankError and Success. For purchase answers with an RRN it also
 * builds receipt lines from PrintTemplateHelper's format strings and a TransactionData record.
 */
using Resto.Front.Api.Data.Orders;
using System;
using System.Text;

namespace BankTerminalConnector
{
    public class PrivatOperationResult : IOperationResult
    {
        public PrivatOperationResult(ResultType result)
        {
            Result = result;
        }

        /// <summary>
        /// A null model throws ArgumentNullException. model.Error is read through .Value, so an
        /// answer whose error flag is unset throws InvalidOperationException.
        /// </summary>
        public PrivatOperationResult(PrivatModel model)
        {
            Logger.Info("Create PrivatOperationResult");
            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }
            AnswerModel = model;
            Result = model.Error.Value ? ResultType.BankError : ResultType.Success;
            Error = model.Error.Value ? model.ErrorDescription : null;
            // Receipt text and transaction data are filled only for Purchase answers carrying a
            // non-empty RRN; refunds and other methods leave both null.
            if (model.Params != null && model.Method == Method.Purchase
                && !string.IsNullOrEmpty(model.Params.Rrn))
            {
                Text = CreateAfterChequeString(model.Params);
                this.TransactionData = new TransactionData()
                {
                    RRN = model.Params.Rrn,
                    ChequeNumber = model.Params.InvoiceNumber,
                    ConfirmationCode = model.Params.ApprovalCode,
                    PaymentSystemType = model.Params.IssuerName
                };
            }
        }

        /// <summary>
        /// Writes one line per field; for example, an RRN of "123" gives "RRN: 123". The commission
        /// is always 0 and the operation line is fixed, whatever the answer contains.
        /// </summary>
        public static string CreateAfterChequeString(Params data)
        {
            var stringBuilder = new StringBuilder();

            stringBuilder.AppendLine(string.Format(PrintTemplateHelper.bankTemplate, data.BankAcquirer));
            stringBuilder.AppendLine(string.Format(PrintTemplateHelper.terminalTemplate, data.TerminalId));
            stringBuilder.AppendLine(string.Format(PrintTemplateHelper.comissionTemplate, "0"));
            stringBuilder.AppendLine(PrintTemplateHelper.operationTemplate);
            stringBuilder.AppendLine(string.Format(PrintTemplateHelper.cardTemplate, data.Pan));
            stringBuilder.AppendLine(string.Format(PrintTemplateHelper.cardTypeTemplate, data.PaymentSystem));
            stringBuilder.AppendLine(string.Format(PrintTemplateHelper.rrnTemplate, data.Rrn));
            stringBuilder.AppendLine(string.Format(PrintTemplateHelper.authCodeTemplate, data.ApprovalCode));


            return stringBuilder.ToString();
        }

        public ResultType Result { get; set; }
        public string Text { get; set; }
        public string Error { get; set; }
        public PrivatModel AnswerModel { get; set; }

        /// <summary>
        /// Only Success counts; any other ResultType, such as Timeout or BankError, returns false.
        /// </summary>
        public bool isSuccess()
        {
            if (Result != ResultType.Success)
            {
                return false;
            }

            return true;
        }
        public ITransactionDataCollectable TransactionData { get; set; }
    }
    public static class PrintTemplateHelper
    {
        public static string bankTemplate = "ЕКВАЙЕР: {0}";
        public static string terminalTemplate = "ТЕРМІНАЛ: {0}";
        public static string comissionTemplate = "КОМІСІЯ: {0} грн";
        public static string operationTemplate = "ВИД ОПЕРАЦІЇ: Оплата";
        public static string operationTemplateFormat = "ВИД ОПЕРАЦІЇ: {0}";
        public static string cardTemplate = "ЕПЗ: {0}";
        public static string cardTypeTemplate = "ПС: {0}";
        public static string rrnTemplate = "RRN: {0}";
        public static string authCodeTemplate = "КОД. АВТ: {0}";
    }
}
