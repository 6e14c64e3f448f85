namespace BankTerminalConnector.Terminals
{
    /// <summary>
    /// Result of one request to a terminal through Printec's POS API.
    /// </summary>
    public class PrintecOperationResult : IOperationResult
    {
        public PrintecOperationResult(ResultType result)
        {
            Result = result;
        }

        public ResultType Result { get; set; }
        public string Text { get; set; }
        public string Error { get; set; }
        public ITransactionDataCollectable TransactionData { get; set; }

        public bool isSuccess()
        {
            return Result == ResultType.Success;
        }
    }
}
