/*
 * Request body that CashAcceptor serializes with Json.NET, giving JSON such as {"amount":12.5}.
 */
namespace BankTerminalConnector.Terminals
{
    public class CashAcceptorModel
    {
        public decimal amount { get; set; }
    }
}
