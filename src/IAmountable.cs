/*
 * Exposes an amount held as a string.
 */
namespace BankTerminalConnector
{
    public interface IAmountable
    {
        string Amount { get; set; }
    }
}
