namespace BankTerminalConnector
{
    /// <summary>
    /// Data of one terminal transaction; kept as the payment's custom data, so a refund can send
    /// the RRN of the payment it returns.
    /// </summary>
    public class TransactionData : ITransactionDataCollectable
    {
        public string RRN { get; set; }
        public string CreditCardNUmber { get; set; }
        public string PaymentSystemType { get; set; }
        public string ChequeNumber { get; set; }
        public string ConfirmationCode { get; set; }
    }
}
