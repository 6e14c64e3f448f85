/*
 * Logging at info, warning and error levels, plus a method that returns an ILogger.
 */
namespace BankTerminalConnector
{
	public interface ILogger
	{
		void Info(string message);
		void Warn(string message);
		void Error(string message);

		ILogger GetLogger();
	}
}
