/*
 * Exposes a serial number and a method that tries to obtain it, reporting success as a bool.
 */
namespace BankTerminalConnector
{
    public interface ILicensable
    {
        string SerialNumber { get; set; }

        bool TryGetSerialNumber();
    }
}
