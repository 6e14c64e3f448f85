/*
 * Runs JsonPrivatWrapper and CashAcceptor against servers listening on loopback ports. The Privat
 * test covers a payment, a refund using that payment's TransactionData, X and Z reports, a
 * declined zero sum, and then a busy server. It checks that the refund request carries the
 * payment's RRN, and that a busy terminal is asked twice before the wrapper gives up. The acceptor
 * test checks a payment and a refund with the right bearer token, and a 401 response error with a
 * wrong one.
 */
using BankTerminalConnector.Settings.Models;
using BankTerminalConnector.Terminals;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using TerminalServers;
using Xunit;

namespace BankTerminalConnector.Tests
{
    /// <summary>
    /// The terminal wrappers against the stand-in terminal and banknote acceptor on loopback.
    /// </summary>
    public class TerminalServerTests
    {
        public TerminalServerTests()
        {
            TestContext.Init();
        }

        [Fact]
        public void PrivatPaymentRefundReportsAndError()
        {
            int port = TestContext.FreePort();
            using (var server = PrivatTerminalServer.Start(port))
            {
                var wrapper = new JsonPrivatWrapper(new Terminal { ConnectionString = "127.0.0.1:" + port });
                // The serial number is available right after construction and equals the server's
                // default.
                Assert.Equal(PrivatTerminalServer.DefaultSerialNumber, wrapper.SerialNumber);

                var payment = wrapper.Pay(12.5m, null);
                Assert.True(payment.isSuccess(), payment.Error);
                string rrn = payment.TransactionData.RRN;
                Assert.Contains("RRN: " + rrn, payment.Text);

                var refund = wrapper.ExtendedReturnPay(12.5m, null, (TransactionData)payment.TransactionData);
                Assert.True(refund.isSuccess(), refund.Error);
                // The last logged request is the refund, and its JSON must carry the payment's
                // RRN.
                Assert.Contains("\"rrn\":\"" + rrn + "\"", server.GetRequests()[server.GetRequests().Length - 1]);

                Assert.True(wrapper.PrintXReport().isSuccess());
                Assert.True(wrapper.PrintZReport().isSuccess());

                var error = wrapper.Pay(0m, null);
                Assert.Equal(ResultType.BankError, error.Result);
                Assert.False(string.IsNullOrEmpty(error.Error));

                // From here on the server reports itself busy. The request count is taken first so
                // that only the new Purchase requests are counted.
                server.Busy = true;
                int asked = server.GetRequests().Length;
                var busy = Task.Run(() => wrapper.Pay(12.5m, null));
                // The payment runs on a task with a 10-second limit, so a wrapper that keeps
                // retrying fails the test instead of hanging it.
                Assert.True(busy.Wait(10000), "a busy terminal is asked again and again");
                Assert.Equal((ResultType.ResponseError, "Термінал зайнятий"), (busy.Result.Result, busy.Result.Error));
                // Exactly two Purchase requests reach the busy server before the wrapper returns a
                // response error.
                Assert.Equal(2, server.GetRequests().Skip(asked).Count(r => r.Contains("Purchase")));
            }
        }

        [Fact]
        public void CashAcceptorPaymentRefundAndWrongToken()
        {
            int port = TestContext.FreePort();
            using (CashAcceptorServer.Start(port, "Bearer s3cret"))
            {
                // TLS 1.2 is set first. The check after the constructor shows that creating a
                // CashAcceptor leaves this process-wide setting unchanged.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var acceptor = new CashAcceptor(new Terminal { ConnectionString = "http://127.0.0.1:" + port, Token = "Bearer s3cret" });
                Assert.Equal(SecurityProtocolType.Tls12, ServicePointManager.SecurityProtocol);
                Assert.True(acceptor.Pay(20m, null).isSuccess());
                Assert.True(acceptor.ReturnPay(20m, null, null).isSuccess());

                // Same server with a different token: the payment fails as a response error whose
                // text includes 401.
                var stranger = new CashAcceptor(new Terminal { ConnectionString = "http://127.0.0.1:" + port, Token = "Bearer wrong" });
                var refused = stranger.Pay(20m, null);
                Assert.Equal(ResultType.ResponseError, refused.Result);
                Assert.Contains("401", refused.Error);
            }
        }
    }
}
