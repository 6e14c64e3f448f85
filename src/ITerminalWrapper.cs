using BankTerminalConnector.Settings.Models;

namespace BankTerminalConnector
{
	/// <summary>
	/// Интерфейс описывающий методы для работы с терминалом.
	/// </summary>
	public interface ITerminalWrapper : ILicensable
	{
		/// <summary>
		/// Настройки одного терминала.
		/// </summary>
		Terminal Terminal { get; set; }

		#region Интерфейс работы с клиентом

		/// <summary>
		/// Совершить оплату.
		/// </summary>
		/// <param name="sum">Сумма.</param>
		/// <param name="merchantId">Идентификатор кассы.</param>
		/// <returns></returns>
		IOperationResult Pay(decimal sum, string merchantId);

		/// <summary>
		/// Вернуть оплату.
		/// </summary>
		/// <param name="sum">Сумма.</param>
		/// <param name="merchantId">Идентификатор магазина.</param>
		/// <param name="previousRrnTransaction">RRN транзакции на оплату, которую возвращаем.</param>
		/// <returns></returns>
		IOperationResult ReturnPay(decimal sum, string merchantId, string previousRrnTransaction);

		#endregion
		#region Интерфейс работы с операциями

		/// <summary>
		/// Распечатать X-отчёт.
		/// </summary>
		/// <param name="merchantId">Идентификатор кассы.</param>
		/// <returns></returns>
		IOperationResult PrintXReport(string merchantId = null);

		/// <summary>
		/// Распечатать Z-отчёт.
		/// </summary>
		/// <param name="merchantId">Идентификатор кассы.</param>
		/// <returns></returns>
		IOperationResult PrintZReport(string merchantId = null);

		/// <summary>
		/// Проверить баланс терминала.
		/// </summary>
		/// <param name="merchantId">Идентификатор кассы.</param>
		/// <returns></returns>
		IOperationResult GetBalance(string merchantId = null);

		/// <summary>
		/// Проверить соединение с терминалом.
		/// </summary>
		/// <returns></returns>
		IOperationResult CheckConnection();

		#endregion

        /// <summary>
        /// Throws PaymentActionFailedException when an operation must not run, for example while a
        /// licence check is still in progress or no licence is found; implementations may do
        /// nothing.
        /// </summary>
        void CheckRestrictions();
	}
}
