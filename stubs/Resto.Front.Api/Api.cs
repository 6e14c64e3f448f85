// Stand-in for the Syrve POS (iikoFront) plug-in API (Resto.Front.Api): only the types and members
// the plug-in calls. The till implements the interfaces; stubs/FrontHost does that here.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>
    /// The till's services, set by the till before it creates the plug-in.
    /// </summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static ILog Log { get; set; }
        public static IIntegrationService Integration { get; set; }
    }

    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void InfoFormat(string format, params object[] args);
        void WarnFormat(string format, params object[] args);
    }

    public interface IIntegrationService
    {
        string GetConfigsDirectoryPath();
        string GetApplicationVersion();
    }

    /// <summary>
    /// A till notification that takes handlers; a handler that throws cancels the till's action.
    /// </summary>
    public interface INotification<T>
    {
        IDisposable Subscribe(Action<T> handler);
    }

    /// <summary>
    /// A till notification whose handlers return a value to the till.
    /// </summary>
    public interface INotification<T, TResult>
    {
        IDisposable Subscribe(Func<T, TResult> handler);
    }

    public interface INotificationService
    {
        INotification<(IOrder order, IUser user, IOperationService operationService, IViewManager viewManager)> BeforeOrderBill { get; }
        INotification<(IOrder order, IOperationService operationService, IViewManager viewManager)> BeforeDoCheque { get; }
        INotification<Guid, CashCheque> CashChequePrinting { get; }
        INotification<(IReceiptPrinter receiptPrinter, IViewManager viewManager)> CafeSessionClosing { get; }
    }

    public interface IOperationService
    {
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);
        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor chequeTaskProcessor);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback);
        (Guid buttonId, IDisposable subscription) AddButtonToPaymentScreen(string caption, bool isChecked, bool isEnabled,
            Action<(IOrder order, IOperationService operationService, IViewManager viewManager, (Guid buttonId, string caption, bool isChecked, string iconGeometry) state)> callback,
            string iconGeometry);

        ICredentials AuthenticateByPin(string pin);
        IOrder GetOrderById(Guid orderId);
        IOrder TryGetOrderById(Guid orderId);
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        IPaymentType GetPaymentTypeById(Guid paymentTypeId);
        IPaymentType TryGetPaymentTypeById(Guid paymentTypeId);
        IRestaurant GetHostRestaurant();
        IReadOnlyList<IOrder> SplitOrderBetweenCashRegisters(ICredentials credentials, IOrder order);
        (bool needToSplit, IPointOfSale PointOfSale) NeedToSplitOrderBeforePayment(IOrder order);
        IPaymentItem AddExternalPaymentItem(decimal sum, bool printCheque, string additionalData, string chequeAdditionalInfo,
            IPaymentType paymentType, IOrder order, ICredentials credentials);
        void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void PayOrder(ICredentials credentials, IOrder order, IPaymentType paymentType = null);
        void AddNotificationMessage(string message, string sender, TimeSpan? duration = null);
        void AddWarningMessage(string message, string sender, TimeSpan? duration = null);
    }

    /// <summary>
    /// A receipt printer of the till; the plug-in only hands it on.
    /// </summary>
    public interface IReceiptPrinter
    {
    }

    /// <summary>
    /// Data the till keeps with one payment: custom data, rollback data and report info.
    /// </summary>
    public interface IPaymentDataContext
    {
        string GetCustomData();
        T GetCustomData<T>();
        void SetCustomData<T>(T data);
        string GetRollbackData();
        void SetRollbackData(string data);
        void SetInfoForReports(string transactionId, string paymentSystemType);
    }

    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Exceptions
{
    /// <summary>
    /// Thrown by a payment processor to refuse a payment operation; the till shows its message.
    /// </summary>
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message)
        {
        }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        bool ShowYesNoPopup(string title, string message);
        void ShowOkPopup(string title, string message);
        void ShowErrorPopup(string message);
        int ShowChooserPopup(string title, IReadOnlyList<string> items, int selectedIndex = -1);
    }
}

namespace Resto.Front.Api.Data.Cheques
{
    /// <summary>
    /// Extra receipt content a plug-in returns when a cash cheque is printed.
    /// </summary>
    public class CashCheque
    {
        /// <summary>
        /// Only the part printed after the cheque is modelled, while the real class also carries
        /// content for other places on the receipt.
        /// </summary>
        public System.Xml.Linq.XElement AfterCheque { get; set; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    /// <summary>
    /// Only four members are declared, while the real order exposes much more, such as its items
    /// and status, so plug-in code that reads those cannot compile against this interface.
    /// </summary>
    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentItem
    {
        Guid Id { get; }
        decimal Sum { get; }
        bool IsExternal { get; }
        IPaymentType Type { get; }
    }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        bool CanBeExternalProcessed { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale
    {
        string Name { get; }
    }

    public interface IRestaurant
    {
        string CompanyName { get; }
        int? CrmId { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    /// <summary>
    /// The real user interface has members such as the user's name; here it has none, so a plug-in
    /// cannot read who the cashier is.
    /// </summary>
    public interface IUser
    {
    }

    public interface ICredentials
    {
    }
}
