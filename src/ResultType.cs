namespace BankTerminalConnector
{
	/// <summary>
	/// Возможные результаты сеанса связи с терминалом.
	/// </summary>
	public enum ResultType
	{
		/// <summary>
		/// Нету связи с терминалом.
		/// </summary>
		NoConnection = 0,

		/// <summary>
		/// Успешно.
		/// </summary>
		Success = 1,

		/// <summary>
		/// Ошибка получения ответа.
		/// </summary>
		ResponseError = 2,

		/// <summary>
		/// Ошибка отправки данных.
		/// </summary>
		SendError = 3,

		/// <summary>
		/// Время ожидания истекло.
		/// </summary>
		Timeout = 4,

		/// <summary>
		/// Банк или терминал отклонил операцию.
		/// </summary>
		BankError = 5
	}
}
