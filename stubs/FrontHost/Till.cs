// Stand-in for the Syrve POS (iikoFront) till, not the till's code: the in-memory orders and payment
// types, and the services the till hands to a plug-in (operations, notifications, views, log).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;

// The cashier, the receipt printer and the cash register: the plug-in only hands them on.
class Dummy : IUser, ICredentials, IReceiptPrinter, ICashRegisterInfo
{
}

class Pos : IPointOfSale
{
    public string Name { get; set; }
}

class Restaurant : IRestaurant
{
    /// <summary>
    /// The restaurant name and CRM id are fixed values here, while the real till reports the
    /// restaurant it runs in.
    /// </summary>
    public string CompanyName => "Test restaurant";
    public int? CrmId => 1;
}

class PayType : IPaymentType
{
    public Guid Id { get; } = Guid.NewGuid();
    public string Name { get; set; }
    public bool CanBeExternalProcessed { get; set; }
    public string SystemKey { get; set; }
}

class Context : IPaymentDataContext
{
    string custom, rollback;

    public string GetCustomData() => custom;
    public T GetCustomData<T>() => custom == null ? default(T) : JsonConvert.DeserializeObject<T>(custom);
    public void SetCustomData<T>(T data) => custom = JsonConvert.SerializeObject(data);
    public string GetRollbackData() => rollback;
    public void SetRollbackData(string data) => rollback = data;
    public void SetInfoForReports(string transactionId, string paymentSystemType) =>
        Io.Say($"REPORT transaction {transactionId}, payment system {paymentSystemType}");
}

class Payment : IPaymentItem
{
    public Guid Id { get; } = Guid.NewGuid();
    public decimal Sum { get; set; }
    public bool IsExternal { get; set; }
    public IPaymentType Type { get; set; }
    public Context Context { get; } = new Context();
}

class Order
{
    public int Number;
    public Guid Id = Guid.NewGuid();
    public decimal Sum;
    public Pos Pos;
    public List<Payment> Payments = new List<Payment>();
    public bool Closed;
}

// What the plug-in gets: an immutable copy of an order taken at one moment.
class Snapshot : IOrder
{
    public Snapshot(Order o)
    {
        (Id, Number, ResultSum, Payments) = (o.Id, o.Number, o.Sum, o.Payments.ToList<IPaymentItem>());
    }

    public Guid Id { get; }
    public int Number { get; }
    public decimal ResultSum { get; }
    public IReadOnlyList<IPaymentItem> Payments { get; }
}

class Disposer : IDisposable
{
    Action action;

    public Disposer(Action action) => this.action = action;

    public void Dispose()
    {
        action?.Invoke();
        action = null;
    }
}

// A notification: its handlers are called in order, and an exception from one (the refusal)
// goes to the caller.
class Notification<T> : INotification<T>
{
    readonly List<Action<T>> handlers = new List<Action<T>>();

    public IDisposable Subscribe(Action<T> handler) => Till.Add(handlers, handler);

    public void Raise(T arg) => Till.Copy(handlers).ForEach(h => h(arg));
}

class Notification<T, TResult> : INotification<T, TResult>
{
    readonly List<Func<T, TResult>> handlers = new List<Func<T, TResult>>();

    public IDisposable Subscribe(Func<T, TResult> handler) => Till.Add(handlers, handler);

    public List<TResult> Raise(T arg) => Till.Copy(handlers).Select(h => h(arg)).ToList();
}

class Notifications : INotificationService
{
    public INotification<(IOrder order, IUser user, IOperationService operationService, IViewManager viewManager)> BeforeOrderBill { get; } =
        new Notification<(IOrder, IUser, IOperationService, IViewManager)>();
    public INotification<(IOrder order, IOperationService operationService, IViewManager viewManager)> BeforeDoCheque { get; } =
        new Notification<(IOrder, IOperationService, IViewManager)>();
    public INotification<Guid, CashCheque> CashChequePrinting { get; } = new Notification<Guid, CashCheque>();
    public INotification<(IReceiptPrinter receiptPrinter, IViewManager viewManager)> CafeSessionClosing { get; } =
        new Notification<(IReceiptPrinter, IViewManager)>();

    public static void Raise<T>(INotification<T> n, T arg) => ((Notification<T>)n).Raise(arg);
    public static List<TResult> Raise<T, TResult>(INotification<T, TResult> n, T arg) => ((Notification<T, TResult>)n).Raise(arg);
}

class ViewManager : IViewManager
{
    public bool ShowYesNoPopup(string title, string message)
    {
        Io.Say($"POPUP YESNO {title}: {message}");
        // Instead of a dialog for the cashier, the answer is one line from Io.Read. Only y, yes, т
        // or так count as yes, after trimming and lowercasing, and any other line or no line
        // counts as no.
        bool yes = new[] { "y", "yes", "т", "так" }.Contains((Io.Read() ?? "").Trim().ToLowerInvariant());
        Io.Say("answer: " + (yes ? "yes" : "no"));
        return yes;
    }

    public void ShowOkPopup(string title, string message) => Io.Say($"POPUP OK {title}: {message}");

    public void ShowErrorPopup(string message) => Io.Say($"POPUP ERROR {message}");

    public int ShowChooserPopup(string title, IReadOnlyList<string> items, int selectedIndex = -1)
    {
        Io.Say($"POPUP CHOOSE {title}");
        for (int i = 0; i < items.Count; i++)
        {
            Io.Say($"  [{i}] {items[i]}");
        }
        // A line that is not an integer gives -1. Any other number is returned even if it is
        // outside the listed items, which the real chooser does not allow.
        int n = int.TryParse((Io.Read() ?? "").Trim(), out var k) ? k : -1;
        Io.Say("answer: " + n);
        return n;
    }
}

class Log : ILog
{
    public void Info(string message) => Io.Say("INFO " + message);
    public void Warn(string message) => Io.Say("WARN " + message);
    public void Error(string message) => Io.Say("ERROR " + message);
    public void InfoFormat(string format, params object[] args) => Info(string.Format(format, args));
    public void WarnFormat(string format, params object[] args) => Warn(string.Format(format, args));
}

class Integration : IIntegrationService
{
    readonly string folder;

    public Integration(string folder) => this.folder = Directory.CreateDirectory(folder).FullName;

    public string GetConfigsDirectoryPath() => folder;
    /// <summary>
    /// This fixed version string does not come from a running till.
    /// </summary>
    public string GetApplicationVersion() => "8.9.6025.0";
}

// The till's state and its operation service. The state is read and changed under Lock; no
// plug-in call is made while Lock is held.
class Till : IOperationService
{
    public static readonly object Lock = new object();
    public readonly List<Order> Orders = new List<Order>();
    public readonly List<PayType> Types = new List<PayType>
    {
        new PayType { Name = "Банковская карта", CanBeExternalProcessed = true, SystemKey = "Bank terminals" },
        new PayType { Name = "Банковская карта 2", CanBeExternalProcessed = true, SystemKey = "TestProcessor" },
        new PayType { Name = "Готівка" },
    };
    public readonly List<Pos> Points = new List<Pos> { new Pos { Name = "Каса 1" }, new Pos { Name = "Каса 2" } };
    public readonly List<IPaymentProcessor> Systems = new List<IPaymentProcessor>();
    public readonly List<IChequeTaskProcessor> ChequeProcessors = new List<IChequeTaskProcessor>();
    public readonly List<(string caption, Action<IOrder> press)> MenuButtons = new List<(string, Action<IOrder>)>();
    public readonly List<(string caption, Action<IOrder> press)> ScreenButtons = new List<(string, Action<IOrder>)>();
    public Action<Order, bool> Close;

    public static IDisposable Add<T>(List<T> list, T item)
    {
        lock (Lock)
        {
            list.Add(item);
        }
        return new Disposer(() =>
        {
            lock (Lock)
            {
                list.Remove(item);
            }
        });
    }

    public static List<T> Copy<T>(List<T> list)
    {
        lock (Lock)
        {
            return list.ToList();
        }
    }

    public Order Live(Guid id)
    {
        lock (Lock)
        {
            return Orders.FirstOrDefault(o => o.Id == id) ?? throw new InvalidOperationException($"Order {id} not found");
        }
    }

    public IOrder Snap(Order o)
    {
        lock (Lock)
        {
            return new Snapshot(o);
        }
    }

    // The registered payment system of a payment type, or null.
    public IPaymentProcessor SystemOf(IPaymentType type)
    {
        var key = Types.FirstOrDefault(t => t.Id == type.Id)?.SystemKey;
        return Copy(Systems).FirstOrDefault(s => key != null && s.PaymentSystemKey == key);
    }

    public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor) => Add(Systems, paymentProcessor);
    public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor chequeTaskProcessor) => Add(ChequeProcessors, chequeTaskProcessor);

    public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback) =>
        Add(MenuButtons, (caption, o => callback((Program.View, Program.Printer))));

    public (Guid buttonId, IDisposable subscription) AddButtonToPaymentScreen(string caption, bool isChecked, bool isEnabled,
        Action<(IOrder order, IOperationService operationService, IViewManager viewManager, (Guid buttonId, string caption, bool isChecked, string iconGeometry) state)> callback,
        string iconGeometry)
    {
        var id = Guid.NewGuid();
        // isChecked, isEnabled and iconGeometry are ignored, so the callback always gets isChecked
        // false and a null icon, where the real till keeps the button's state.
        return (id, Add(ScreenButtons, (caption, o => callback((o, this, Program.View, (id, caption, false, null))))));
    }

    /// <summary>
    /// Any pin gives credentials here, while the real till checks the pin against its users.
    /// </summary>
    public ICredentials AuthenticateByPin(string pin) => new Dummy();
    public IOrder GetOrderById(Guid orderId) => Snap(Live(orderId));

    public IOrder TryGetOrderById(Guid orderId)
    {
        lock (Lock)
        {
            return Orders.Any(o => o.Id == orderId) ? GetOrderById(orderId) : null;
        }
    }

    public IReadOnlyList<IPaymentType> GetPaymentTypes() => Types;
    public IPaymentType GetPaymentTypeById(Guid paymentTypeId) => TryGetPaymentTypeById(paymentTypeId) ?? throw new InvalidOperationException($"Payment type {paymentTypeId} not found");
    public IPaymentType TryGetPaymentTypeById(Guid paymentTypeId) => Types.FirstOrDefault(t => t.Id == paymentTypeId);
    public IRestaurant GetHostRestaurant() => new Restaurant();
    /// <summary>
    /// The order is never split: the whole order comes back as the only element, and the next
    /// method reports no split and the order's own point of sale.
    /// </summary>
    public IReadOnlyList<IOrder> SplitOrderBetweenCashRegisters(ICredentials credentials, IOrder order) => new List<IOrder> { GetOrderById(order.Id) };
    public (bool needToSplit, IPointOfSale PointOfSale) NeedToSplitOrderBeforePayment(IOrder order) => (false, Live(order.Id).Pos);

    public IPaymentItem AddExternalPaymentItem(decimal sum, bool printCheque, string additionalData, string chequeAdditionalInfo,
        IPaymentType paymentType, IOrder order, ICredentials credentials)
    {
        // printCheque, additionalData and chequeAdditionalInfo are ignored, so no cheque is
        // printed and nothing of them is kept with the payment.
        var item = new Payment { Sum = sum, IsExternal = true, Type = GetPaymentTypeById(paymentType?.Id ?? Guid.Empty) };
        lock (Lock)
        {
            var o = Live(order.Id);
            if (o.Closed)
            {
                throw new InvalidOperationException($"Order {o.Number} is closed");
            }
            o.Payments.Add(item);
            Io.Say($"till: external payment {item.Type.Name} {Io.Money(sum)} added to order {o.Number}");
        }
        return item;
    }

    public void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials) => DeletePaymentItem(paymentItem, order, credentials);

    public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials)
    {
        lock (Lock)
        {
            var o = Live(order.Id);
            if (o.Payments.RemoveAll(p => p.Id == paymentItem.Id) == 0)
            {
                throw new InvalidOperationException($"Payment {paymentItem.Id} not found in order {o.Number}");
            }
            Io.Say($"till: payment {paymentItem.Type?.Name} {Io.Money(paymentItem.Sum)} removed from order {o.Number}");
        }
    }

    /// <summary>
    /// credentials and paymentType are ignored, and the order is handed to the host's Close
    /// delegate with true, keeping the payments it already has.
    /// </summary>
    public void PayOrder(ICredentials credentials, IOrder order, IPaymentType paymentType = null) => Close(Live(order.Id), true);
    public void AddNotificationMessage(string message, string sender, TimeSpan? duration = null) => Io.Say($"NOTIFY {sender}: {message}");
    public void AddWarningMessage(string message, string sender, TimeSpan? duration = null) => Io.Say($"WARNING {sender}: {message}");
}
