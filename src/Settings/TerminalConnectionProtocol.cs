using System.ComponentModel;

namespace BankTerminalConnector.Settings
{
	/// <summary>
	/// Технологии подключения терминалов, которые поддерживает плагин.
	/// </summary>
	public enum TerminalConnectionProtocol
	{
		/// <summary>
		/// Descriptions are the labels shown in settings; Emulator is 11, leaving a gap after
		/// CashAcceptor = 2.
		/// </summary>
		[Description("Verifone, Castles (POS API)")]
		Printec = 0,
		[Description("Приват JSON")]
		PrivatJson = 1,

		[Description("Приймач купюр")]
		CashAcceptor = 2,

		[Description("Емулятор")]
		Emulator = 11
	}
}
