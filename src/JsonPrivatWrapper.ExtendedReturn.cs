namespace BankTerminalConnector
{
    public partial class JsonPrivatWrapper
    {
        /// <summary>
        /// Refund of any earlier transaction: sends the RRN of the transaction being returned.
        /// </summary>
        public IOperationResult ExtendedReturnPay(decimal sum, string merchantId, TransactionData previousTransactionData)
        {
            return ReturnPay(sum, merchantId, previousTransactionData?.RRN);
        }
    }
}
