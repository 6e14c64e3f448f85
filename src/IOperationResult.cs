/*
 * Outcome of a terminal operation: a ResultType, text, error text, a success check and transaction
 * data.
 */
namespace BankTerminalConnector
{
	public interface IOperationResult
	{
		ResultType Result { get; set; }
		string Text { get; set; }

		string Error { get; set; }
		bool isSuccess();

		/// <summary>
		/// Данные транзакции
		/// </summary>
		ITransactionDataCollectable TransactionData { get; set; }
	}

}
