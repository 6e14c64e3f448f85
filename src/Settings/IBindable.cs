/*
 * Exposes a binding sign held as a string.
 */
namespace BankTerminalConnector.Settings
{
    public interface IBindable
    {
        string BindingSign { get; set; }
    }
}
