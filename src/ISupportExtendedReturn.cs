namespace BankTerminalConnector
{
    /// <summary>
    /// Тип для возврата на любую сумму не только последней транзакции 
    /// </summary>
    public interface ISupportExtendedReturn
    {
        /// <summary>
        /// Возврат оплаты с полными данными предварительной транзакции
        /// </summary>
        /// <param name="sum">Сумма</param>
        /// <param name="merchantId">Идентификатор магазина</param>
        /// <param name="previousTransactionData">Данные транакции для возврата</param>
        /// <returns></returns>
        IOperationResult ExtendedReturnPay(decimal sum, string merchantId, TransactionData previousTransactionData);
    }
}
