/*
 * Checks which RRN BankPaymentProcessor.ReturnPayment sends in a refund request to a
 * Privat-protocol terminal server listening on loopback. The settings are reset to a single
 * PrivatJson terminal at that address, and the wrapper factory is then initialised. A payment
 * context whose custom data holds TransactionData supplies its RRN first; without custom data, the
 * RRN is read from the rollback slip text. The server's request log is searched for the last
 * Refund request to see what was actually sent.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using BankTerminalConnector.Settings;
using BankTerminalConnector.Settings.Models;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;
using TerminalServers;
using Xunit;

namespace BankTerminalConnector.Tests
{
    /// <summary>
    /// Which RRN a refund sends to the PrivatBank stand-in: the payment's custom data first, else
    /// the one on the payment's slip.
    /// </summary>
    public class RefundTests
    {
        public RefundTests()
        {
            TestContext.Init();
        }

        /// <summary>
        /// Custom data is kept as a JSON string, so a value set through SetCustomData comes back
        /// through the typed getter. With nothing set, the typed getter returns the default, which
        /// is null for a class.
        /// </summary>
        private sealed class PaymentData : IPaymentDataContext
        {
            public string Custom;
            public string Rollback;
            public string GetCustomData() => Custom;
            public T GetCustomData<T>() => Custom == null ? default(T) : JsonConvert.DeserializeObject<T>(Custom);
            public void SetCustomData<T>(T data) => Custom = JsonConvert.SerializeObject(data);
            public string GetRollbackData() => Rollback;
            public void SetRollbackData(string data) => Rollback = data;
            public void SetInfoForReports(string transactionId, string paymentSystemType) { }
        }

        /// <summary>
        /// Gives ReturnPayment a point of sale with a fixed till name.
        /// </summary>
        private sealed class Point : IPointOfSale
        {
            public string Name => "Каса 1";
        }

        /// <summary>
        /// The till's operations that a refund uses: the order by its id.
        /// </summary>
        private sealed class Operations : IOperationService
        {
            /// <summary>
            /// Both lookups build a new FakeOrder with the requested id. Every other member throws
            /// NotSupportedException if called.
            /// </summary>
            public IOrder GetOrderById(Guid orderId) => new FakeOrder(orderId);
            public IOrder TryGetOrderById(Guid orderId) => new FakeOrder(orderId);
            public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor) => throw new NotSupportedException();
            public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor chequeTaskProcessor) => throw new NotSupportedException();
            public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback) => throw new NotSupportedException();
            public (Guid buttonId, IDisposable subscription) AddButtonToPaymentScreen(string caption, bool isChecked, bool isEnabled, Action<(IOrder order, IOperationService operationService, IViewManager viewManager, (Guid buttonId, string caption, bool isChecked, string iconGeometry) state)> callback, string iconGeometry) => throw new NotSupportedException();
            public ICredentials AuthenticateByPin(string pin) => throw new NotSupportedException();
            public IReadOnlyList<IPaymentType> GetPaymentTypes() => throw new NotSupportedException();
            public IPaymentType GetPaymentTypeById(Guid paymentTypeId) => throw new NotSupportedException();
            public IPaymentType TryGetPaymentTypeById(Guid paymentTypeId) => throw new NotSupportedException();
            public IRestaurant GetHostRestaurant() => throw new NotSupportedException();
            public IReadOnlyList<IOrder> SplitOrderBetweenCashRegisters(ICredentials credentials, IOrder order) => throw new NotSupportedException();
            public (bool needToSplit, IPointOfSale PointOfSale) NeedToSplitOrderBeforePayment(IOrder order) => throw new NotSupportedException();
            public IPaymentItem AddExternalPaymentItem(decimal sum, bool printCheque, string additionalData, string chequeAdditionalInfo, IPaymentType paymentType, IOrder order, ICredentials credentials) => throw new NotSupportedException();
            public void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials) => throw new NotSupportedException();
            public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials) => throw new NotSupportedException();
            public void PayOrder(ICredentials credentials, IOrder order, IPaymentType paymentType = null) => throw new NotSupportedException();
            public void AddNotificationMessage(string message, string sender, TimeSpan? duration = null) => throw new NotSupportedException();
            public void AddWarningMessage(string message, string sender, TimeSpan? duration = null) => throw new NotSupportedException();
        }

        [Fact]
        public void RrnComesFromCustomDataElseFromTheSlip()
        {
            // A free port is taken so the server can listen without clashing with other listeners.
            int port = TestContext.FreePort();
            using (var server = PrivatTerminalServer.Start(port))
            {
                // Set before any refund so the processor has operations to use.
                PluginContext.Operations = new Operations();
                var terminals = TerminalSettingsHandler.GetSettings().Terminals;
                // The shared settings list is cleared and refilled, leaving exactly one terminal
                // to be chosen.
                terminals.Clear();
                // The terminal uses the host:port connection form with the PrivatJson protocol and
                // an empty, non-null merchant collection.
                terminals.Add(new Terminal { ConnectionString = "127.0.0.1:" + port, ConnectionProtocol = TerminalConnectionProtocol.PrivatJson, Merchants = new ObservableCollection<Merchant>() });
                // Initialised only after the terminal list is in place.
                TerminalWrapperFactory.InitTerminalFactory();
                var processor = new BankPaymentProcessor();
                // Takes the most recent request containing "Refund", so each assertion sees only
                // the refund just made.
                string LastRefund() => server.GetRequests().Last(r => r.Contains("Refund"));

                // Both sources hold different RRNs, 111111111111 in custom data and 222222222222
                // on the slip, so the request shows which source was used.
                var paid = new PaymentData { Rollback = "RRN: 222222222222" };
                paid.SetCustomData(new TransactionData { RRN = "111111111111" });
                processor.ReturnPayment(10m, Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), new Point(), null, null, null, paid);
                // The RRN in custom data takes precedence over the one on the slip.
                Assert.Contains("\"rrn\":\"111111111111\"", LastRefund());

                // Without custom data, the RRN is read from the slip's "RRN:" row, even when
                // another row comes before it.
                processor.ReturnPayment(10m, Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), new Point(), null, null, null, new PaymentData { Rollback = "ЕПЗ: 4111\r\nRRN: 222222222222" });
                Assert.Contains("\"rrn\":\"222222222222\"", LastRefund());
            }
        }
    }
}
