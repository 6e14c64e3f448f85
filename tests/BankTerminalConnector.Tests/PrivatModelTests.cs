/*
 * Checks PrivatModel's JSON in both directions: the purchase request it writes for a sum, and the
 * answers it reads into a PrivatOperationResult. A success answer must give slip rows and
 * TransactionData fields. An error answer must give a bank error with the bank's description and
 * no transaction data. Text that is not JSON must make parsing fail without throwing.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace BankTerminalConnector.Tests
{
    public class PrivatModelTests
    {
        public PrivatModelTests()
        {
            TestContext.Init();
        }

        [Fact]
        public void PurchaseRequestAndAnswer()
        {
            // Both sides are parsed into JObjects and compared with DeepEquals, so key order and
            // whitespace do not matter. 12.5m must appear as the string "12.50", and a null
            // merchant as "0".
            var request = JObject.Parse(PrivatModel.Serialize(PrivatModel.GetPayModel(12.5m, null)));
            Assert.True(JToken.DeepEquals(JObject.Parse("{'method':'Purchase','step':0,'params':{'amount':'12.50','discount':'','merchantId':'0'}}"), request), request.ToString());

            Assert.True(PrivatModel.TryDeserializeJson("{'method':'Purchase','step':0,'error':false,'errorDescription':'','params':{'amount':'12.50','approvalCode':'654321','cardExpiryDate':2812,"
                + "'invoiceNumber':'17','issuerName':'VISA','pan':'4111******1111','rrn':'412345678901','terminalId':'T1','bankAcquirer':'ПриватБанк','paymentSystem':'Visa','time':'2026-12-14T10:00:00'}}", out var answer));
            var result = new PrivatOperationResult(answer);

            Assert.True(result.isSuccess());
            Assert.Null(result.Error);
            Assert.Contains("RRN: 412345678901", result.Text);
            Assert.Contains("ЕКВАЙЕР: ПриватБанк", result.Text);
            var data = (TransactionData)result.TransactionData;
            // The answer's rrn, invoiceNumber, approvalCode and issuerName map, in that order, to
            // RRN, ChequeNumber, ConfirmationCode and PaymentSystemType.
            Assert.Equal(("412345678901", "17", "654321", "VISA"), (data.RRN, data.ChequeNumber, data.ConfirmationCode, data.PaymentSystemType));
        }

        [Fact]
        public void ErrorAnswerIsABankError()
        {
            // The error flag decides the outcome. errorDescription becomes Error, even though
            // params still carry a responseCode.
            Assert.True(PrivatModel.TryDeserializeJson("{'method':'Purchase','step':0,'error':true,'errorDescription':'Недостатньо коштів','params':{'responseCode':'1001'}}", out var answer));
            var result = new PrivatOperationResult(answer);

            Assert.Equal(ResultType.BankError, result.Result);
            Assert.Equal("Недостатньо коштів", result.Error);
            Assert.Null(result.TransactionData);
            // A malformed string makes TryDeserializeJson return false rather than throw.
            Assert.False(PrivatModel.TryDeserializeJson("{not json", out _));
        }
    }
}
