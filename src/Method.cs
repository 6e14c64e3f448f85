namespace BankTerminalConnector
{
	/// <summary>
	/// Наборы методов протокола.
	/// </summary>
	public enum Method
	{
		/// <summary>
		/// Numeric values identify protocol methods; do not renumber them.
		/// </summary>
		PingDevice = 0,
		ServiceMessage = 1,
		Purchase = 2,
		Refund = 3,
		Withdrawal = 4,
		WithdrawalPartly = 5,
		CheckConnection = 6,
		ReadCardBank = 7,
		ReadCardDiscount = 8,
		GetTerminalInfo = 9,
		GetBalance = 10,
		ServiceRefund = 11,


		ServicePbP = 12,  //PbP -Plain Buffer Protocol отдельные серверные запросы(для возврата платежа)
		ServiceRefPbP = 13,  //PbP -Plain Buffer Protocol отдельные серверные запросы(для возврата платежа)

		ServiceGeneric = 14, //служебное сообщение GMI транзакции


		Audit = 15,
		Verify = 16 //служебное сообщение GMI транзакции


	}
}
