/*
 * Exposes a response code held as a string.
 */
namespace BankTerminalConnector
{
    public interface IErrorable
    {
        string ResponseCode { get; set; }
    }
}
