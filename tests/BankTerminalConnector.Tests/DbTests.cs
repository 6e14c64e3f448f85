/*
 * Checks the payment-result store against a real SQLite file. One fact saves, edits and reads back
 * a record, then asks for the result of a known and an unknown payment. The other checks, by
 * querying the table directly, that a repeated save and an edit of an unknown id leave the table
 * as it was.
 */
using System;
using System.Data.SQLite;
using BankTerminalConnector.Db;
using Xunit;

namespace BankTerminalConnector.Tests
{
    public class DbTests
    {
        private readonly DbProviderPaymentOrderResults provider = new DbProviderPaymentOrderResults();

        /// <summary>
        /// xUnit builds a new instance for every fact, so this runs before each one; the second
        /// fact's count of exactly one row needs FreshDatabase to leave no rows from earlier facts.
        /// </summary>
        public DbTests()
        {
            TestContext.Init();
            TestContext.FreshDatabase();
        }

        [Fact]
        public void RecordIsCreatedEditedAndReadBack()
        {
            Guid orderId = Guid.NewGuid(), paymentId = Guid.NewGuid();
            Guid id = provider.CreatePaymentEntity(new TerminalPaymentEntity(orderId, paymentId, 12.5m) { resultType = PaymentOnTerminalStatus.InProcess });
            Assert.NotEqual(Guid.Empty, id);

            provider.EditPaymentEntity(id, x => { x.resultType = PaymentOnTerminalStatus.Success; x.PrintData = "RRN: 123456789012"; });

            var entity = provider.TryGetTerminalEntity(orderId, paymentId);
            Assert.Equal("RRN: 123456789012", entity.PrintData);
            Assert.Equal(12.5m, entity.sum);
            Assert.Equal(PaymentOnTerminalStatus.Success, provider.PaymentResult(new FakeOrder(orderId), new FakePayment(paymentId)));
            // A payment id that was never saved for this order must give NoOperation, not an
            // error.
            Assert.Equal(PaymentOnTerminalStatus.NoOperation, provider.PaymentResult(new FakeOrder(orderId), new FakePayment(Guid.NewGuid())));
        }

        [Fact]
        public void FailedSaveGivesEmptyIdAndUnknownEditChangesNothing()
        {
            var entity = new TerminalPaymentEntity(Guid.NewGuid(), Guid.NewGuid(), 5m);
            Assert.NotEqual(Guid.Empty, provider.CreatePaymentEntity(entity));
            // Saving the same entity object a second time must fail and report that as Guid.Empty
            // instead of throwing.
            Assert.Equal(Guid.Empty, provider.CreatePaymentEntity(entity));

            provider.EditPaymentEntity(Guid.NewGuid(), x => x.sum = 1m);

            using (var connection = new SQLiteConnection("Data Source=" + DatabaseContext.PathToDb))
            {
                connection.Open();
                // One string carries both the count and the sum. "1:5.0" means exactly one row
                // remains and its sum is still 5, so neither the repeated save nor the edit of an
                // unknown id (which would have set 1) wrote anything.
                var command = new SQLiteCommand("SELECT COUNT(*) || ':' || SUM(sum) FROM TerminalPayments", connection);
                Assert.Equal("1:5.0", command.ExecuteScalar());
            }
        }
    }
}
