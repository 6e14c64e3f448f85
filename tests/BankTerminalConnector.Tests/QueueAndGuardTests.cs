/*
 * Exercises TerminalsPaymentQueue with a terminal whose payments block on a semaphore, so each
 * test decides when a payment finishes. Payments added for one terminal run one at a time, in the
 * order they were added. Each is settled through the registered success or failure callback; a
 * stored TerminalPaymentEntity gets its status and slip text, and the order's close lock is
 * released. BankConnectorPlugin.OnBeforeDoCheque is then checked to refuse closing an order that
 * is locked or has a failed record.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BankTerminalConnector.Db;
using BankTerminalConnector.Settings.Models;
using Xunit;

namespace BankTerminalConnector.Tests
{
    /// <summary>
    /// The background queue of terminal payments and the close guard that reads its records.
    /// </summary>
    public class QueueAndGuardTests
    {
        public QueueAndGuardTests()
        {
            TestContext.Init();
            // Each test gets a fresh database, so payment records written by one test cannot
            // affect lookups in another.
            TestContext.FreshDatabase();
        }

        /// <summary>
        /// Approves 100, throws as a dropped connection does for 1 and declines anything else; each
        /// payment waits until the test lets it go.
        /// </summary>
        private sealed class GatedTerminal : ITerminalWrapper
        {
            /// <summary>
            /// The semaphore starts at zero, so every Pay call blocks until the test releases a
            /// permit; releasing N permits lets N payments finish.
            /// </summary>
            public readonly SemaphoreSlim Gate = new SemaphoreSlim(0);
            /// <summary>
            /// Records each sum as its call arrives. The lock is needed because Pay may run on
            /// another thread while the test reads the list.
            /// </summary>
            public readonly List<decimal> Started = new List<decimal>();
            public Terminal Terminal { get; set; }
            public string SerialNumber { get; set; }

            public IOperationResult Pay(decimal sum, string merchantId)
            {
                lock (Started)
                {
                    Started.Add(sum);
                }
                Gate.Wait();
                if (sum == 1)
                {
                    // The exception is thrown from inside Pay, so the queue's handling of
                    // exceptions decides the outcome instead of a returned result.
                    throw new System.Net.Sockets.SocketException(10060);
                }
                // The slip text holds the sum padded to twelve digits. For example, sum 5 gives
                // "RRN: 000000000005", which shows whose result was stored.
                return new PrivatOperationResult(sum == 100 ? ResultType.Success : ResultType.BankError) { Text = "RRN: " + sum.ToString("000000000000") };
            }

            /// <summary>
            /// Only Pay is used by these tests; the other operations throw NotSupportedException if
            /// reached.
            /// </summary>
            public IOperationResult ReturnPay(decimal sum, string merchantId, string previousRrnTransaction) => throw new NotSupportedException();
            public IOperationResult PrintXReport(string merchantId = null) => throw new NotSupportedException();
            public IOperationResult PrintZReport(string merchantId = null) => throw new NotSupportedException();
            public IOperationResult GetBalance(string merchantId = null) => throw new NotSupportedException();
            public IOperationResult CheckConnection() => throw new NotSupportedException();
            public void CheckRestrictions() { }
            public bool TryGetSerialNumber() => true;
        }

        [Fact]
        public void SecondPaymentRunsAfterTheFirstAndIsSettledWithItsOwnResult()
        {
            var settled = new List<string>();
            // Each callback receives the order id and records the outcome under a lock, because
            // the callbacks may run on a thread other than the test's.
            TerminalsPaymentQueue.RegisterAfterSuccessPaymentAction(id => { lock (settled) settled.Add(id + " success"); });
            TerminalsPaymentQueue.RegisterAfterFailedPaymentAction(id => { lock (settled) settled.Add(id + " failed"); });
            var terminal = new GatedTerminal();
            Guid first = Guid.NewGuid(), second = Guid.NewGuid(), payment = Guid.NewGuid();
            // Only the second order has a stored record, so only its result can be read back from
            // the provider afterwards.
            BankConnectorPlugin.paymentOrderResultsProvider.CreatePaymentEntity(new TerminalPaymentEntity(second, payment, 5m));

            TerminalsPaymentQueue.AddPaymentTask(terminal, new TerminalPaymentItem(100m, terminal, first, null), null);
            TerminalsPaymentQueue.AddPaymentTask(terminal, new TerminalPaymentItem(5m, terminal, second, null) { PaymentId = payment }, null);
            Assert.True(TerminalsPaymentQueue.HasQueue(terminal));
            // After the pause only 100 has started. The second payment waits behind the first,
            // which is still blocked on the gate.
            Thread.Sleep(300);
            Assert.Equal(new[] { 100m }, terminal.Started);

            // Two permits cover both payments. The loop then polls every 50 ms, for up to about 5
            // s, until both payments are settled and the queue is empty.
            terminal.Gate.Release(2);
            for (int i = 0; i < 100 && (settled.Count < 2 || TerminalsPaymentQueue.HasQueue(terminal)); i++)
            {
                Thread.Sleep(50);
            }

            // Settlement follows the order in which payments were added: 100 succeeds and 5 is
            // declined.
            Assert.Equal(new[] { first + " success", second + " failed" }, settled);
            Assert.False(TerminalsPaymentQueue.HasQueue(terminal));
            var record = BankConnectorPlugin.paymentOrderResultsProvider.TryGetTerminalEntity(second, payment);
            // The record for the second order takes the Failed status and that payment's slip,
            // "RRN: 000000000005" from sum 5.
            Assert.Equal((PaymentOnTerminalStatus.Failed, "RRN: 000000000005"), (record.resultType, record.PrintData));
            // Settling the payment also removes the order's close lock.
            Assert.False(OrderLockBeforeCloseProvider.IsLock(second));
        }

        [Fact]
        public void APaymentThatThrowsIsSettledAsFailed()
        {
            var failed = new List<Guid>();
            TerminalsPaymentQueue.RegisterAfterFailedPaymentAction(id => { lock (failed) failed.Add(id); });
            var terminal = new GatedTerminal();
            Guid order = Guid.NewGuid();
            // Sum 1 makes the terminal throw once the gate is opened.
            TerminalsPaymentQueue.AddPaymentTask(terminal, new TerminalPaymentItem(1m, terminal, order, null), null);
            terminal.Gate.Release();
            for (int i = 0; i < 100 && TerminalsPaymentQueue.HasQueue(terminal); i++)
            {
                Thread.Sleep(50);
            }

            Assert.False(TerminalsPaymentQueue.HasQueue(terminal));
            // The exception does not stall the queue: the order is reported once through the
            // failed callback, and the queue empties.
            Assert.Equal(new[] { order }, failed);
        }

        [Fact]
        public void CloseIsRefusedWhileLockedOrWithAFailedRecord()
        {
            var payment = new FakePayment(Guid.NewGuid());
            var order = new FakeOrder(Guid.NewGuid(), payment);
            // With no lock and no record, the first call passes without an exception.
            BankConnectorPlugin.OnBeforeDoCheque((order, null, null));

            OrderLockBeforeCloseProvider.AddLock(order.Id);
            // While a lock is held, the guard cancels with this message. The lock is then
            // released, so the next step tests only the record.
            Assert.Equal("Оплаата на терміналі не завершена", Assert.Throws<OperationCanceledException>(() => BankConnectorPlugin.OnBeforeDoCheque((order, null, null))).Message);
            OrderLockBeforeCloseProvider.ReleaseLock(order.Id);

            // A Failed record for the order's payment is enough by itself to refuse the close.
            BankConnectorPlugin.paymentOrderResultsProvider.CreatePaymentEntity(new TerminalPaymentEntity(order.Id, payment.Id, 5m) { resultType = PaymentOnTerminalStatus.Failed });
            Assert.Throws<OperationCanceledException>(() => BankConnectorPlugin.OnBeforeDoCheque((order, null, null)));
        }
    }
}
