using System;
using System.Data.SQLite;
using BankTerminalConnector.Db;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Xunit;

namespace BankTerminalConnector.Tests
{
    public class DbTests
    {
        private readonly DbProviderPaymentOrderResults provider = new DbProviderPaymentOrderResults();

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
            Assert.Equal(PaymentOnTerminalStatus.Success, provider.PaymentResult(new Order(orderId), new Payment(paymentId)));
            Assert.Equal(PaymentOnTerminalStatus.NoOperation, provider.PaymentResult(new Order(orderId), new Payment(Guid.NewGuid())));
        }

        [Fact]
        public void FailedSaveGivesEmptyIdAndUnknownEditChangesNothing()
        {
            var entity = new TerminalPaymentEntity(Guid.NewGuid(), Guid.NewGuid(), 5m);
            Assert.NotEqual(Guid.Empty, provider.CreatePaymentEntity(entity));
            Assert.Equal(Guid.Empty, provider.CreatePaymentEntity(entity));

            provider.EditPaymentEntity(Guid.NewGuid(), x => x.sum = 1m);

            using (var connection = new SQLiteConnection("Data Source=" + DatabaseContext.PathToDb))
            {
                connection.Open();
                var command = new SQLiteCommand("SELECT COUNT(*) || ':' || SUM(sum) FROM TerminalPayments", connection);
                Assert.Equal("1:5.0", command.ExecuteScalar());
            }
        }

        private sealed class Order : IOrder
        {
            public Order(Guid id) => Id = id;
            public Guid Id { get; }
            public int Number => 1;
            public decimal ResultSum => 0;
            public System.Collections.Generic.IReadOnlyList<IPaymentItem> Payments => new IPaymentItem[0];
        }

        private sealed class Payment : IPaymentItem
        {
            public Payment(Guid id) => Id = id;
            public Guid Id { get; }
            public decimal Sum => 0;
            public bool IsExternal => false;
            public IPaymentType Type => null;
        }
    }
}
