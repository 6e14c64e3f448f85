/*
 * Drives PosApiWrapper, on a serial port name, through a payment, a declined payment and a refund,
 * and checks that a terminal with no port reports no connection. The payment's RRN is passed to
 * the refund, so the steps of the first test must run in this order.
 */
using BankTerminalConnector.Settings.Models;
using BankTerminalConnector.Terminals;
using Xunit;

namespace BankTerminalConnector.Tests
{
    /// <summary>
    /// Printec's POS API through the CardPay stand-in.
    /// </summary>
    public class PosApiWrapperTests
    {
        public PosApiWrapperTests()
        {
            TestContext.Init();
        }

        [Fact]
        public void PaymentDeclineAndRefund()
        {
            // The serial number is already available after construction, before any operation has
            // run.
            var wrapper = new PosApiWrapper(new Terminal { ConnectionString = "COM7" });
            Assert.Equal("PRT00001", wrapper.SerialNumber);

            var payment = wrapper.Pay(12.5m, null);
            Assert.True(payment.isSuccess(), payment.Error);
            string rrn = payment.TransactionData.RRN;
            Assert.Matches("^[0-9]{12}$", rrn);
            // GetRRN must read the same twelve digits back from the slip text, because a refund
            // can take its RRN from the slip.
            Assert.Equal(rrn, BankPaymentProcessor.GetRRN(payment.Text));
            Assert.Contains("ВИД ОПЕРАЦІЇ: Оплата", payment.Text);

            // The terminal declines a zero sum. This gives a BankError result with the decline
            // text, not an exception.
            var decline = wrapper.Pay(0m, null);
            Assert.Equal(ResultType.BankError, decline.Result);
            Assert.Equal("Невірна сума", decline.Error);

            var refund = wrapper.ReturnPay(12.5m, null, rrn);
            Assert.True(refund.isSuccess(), refund.Error);
            // The refund gets its own RRN; it does not echo back the RRN of the payment it refers
            // to.
            Assert.NotEqual(rrn, refund.TransactionData.RRN);
            Assert.Contains("ВИД ОПЕРАЦІЇ: Повернення", refund.Text);
        }

        [Fact]
        public void NoPortNoConnection()
        {
            // An empty connection string leaves no port to open, so both the connection check and
            // a payment return NoConnection.
            var wrapper = new PosApiWrapper(new Terminal { ConnectionString = "" });
            Assert.Equal(ResultType.NoConnection, wrapper.CheckConnection().Result);
            Assert.Equal(ResultType.NoConnection, wrapper.Pay(1m, null).Result);
        }
    }
}
