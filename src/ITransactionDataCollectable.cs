/*
 * Holds a transaction's RRN, card number and payment system type as strings.
 */
namespace BankTerminalConnector
{
    public interface ITransactionDataCollectable
    {
        string RRN { get; set; }
        string CreditCardNUmber { get; set; }
        string PaymentSystemType { get; set; }
    }
}
