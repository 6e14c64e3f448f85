/*
 * Registers bank-card payment handling with the till's plug-in API and connects the till's events
 * to bank terminals. The constructor routes logging to the plug-in log and registers the payment
 * and cheque processors. It then loads terminal settings, the database and the terminal factory,
 * subscribes to events and adds menu and payment-screen buttons, keeping every returned handle in
 * one list that Dispose releases. In background mode, billing an order splits it between cash
 * registers, adds an external payment for each part, records it as in process and queues the
 * charge on a terminal, while closing the cheque is refused for locked or failed payments. Bank
 * slip text is kept per order as XML and attached after the cash cheque when it prints.
 */
using BankTerminalConnector.Db;
using BankTerminalConnector.Settings;
using BankTerminalConnector.Settings.Models;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace BankTerminalConnector
{
    [PluginLicenseModuleId(21016318)]
    public sealed class BankConnectorPlugin : IFrontPlugin
    {
        /// <summary>
        /// Every handle returned by a registration, subscription or button goes here, so both the
        /// constructor's failure path and Dispose can release them all.
        /// </summary>
        readonly List<IDisposable> subscriptions = new List<IDisposable>();
        /// <summary>
        /// Its timer is set at the end of the constructor, and Dispose asks it to start its update
        /// process after the subscriptions are released.
        /// </summary>
        Updater updater = new Updater();

        /// <summary>
        /// Evaluated once when the class is first used, and passed to the settings handler as its
        /// configuration folder.
        /// </summary>
        public static readonly String pathToCashserverConfigFolder = PluginContext.Integration.GetConfigsDirectoryPath();
        public BankConnectorPlugin()
        {
            // The log providers are set before anything else, so a failure in any registration
            // below is still logged.
            Logger.SetInfoLogProvider(x => Resto.Front.Api.PluginContext.Log.Info(x));
            Logger.SetWarnLogProvider(x => Resto.Front.Api.PluginContext.Log.Warn(x));
            Logger.SetErrorLogProvider(x => Resto.Front.Api.PluginContext.Log.Error(x));
            try
            {
                Logger.Info("Реєструємо платіжний процесор");
                subscriptions.Add(PluginContext.Operations.RegisterPaymentSystem(new BankPaymentProcessor()));
                subscriptions.Add(PluginContext.Operations.RegisterPaymentSystem(new TestPaymentProcessor()));
                subscriptions.Add(PluginContext.Operations.RegisterChequeTaskProcessor(new ChequeTaskProcessor()));

                // Settings are loaded before anything reads them: the background-payment flag and
                // every button below call GetSettings.
                TerminalSettingsHandler.InitSettings(pathToCashserverConfigFolder);
                DbCreator.InitilizeDB(DatabaseContext.PathToDb);
                TerminalWrapperFactory.InitTerminalFactory();

                // Read once at startup. The billing and cheque handlers are subscribed only when
                // it is true, so changing the setting later does not add or remove these
                // subscriptions.
                BackgroundPayments = TerminalSettingsHandler.GetSettings().BackgroundPayment;
                if (BackgroundPayments)
                {
                    subscriptions.Add(Resto.Front.Api.PluginContext.Notifications.BeforeOrderBill.Subscribe(OnBeforeOrderBill));

                    subscriptions.Add(PluginContext.Notifications.BeforeDoCheque.Subscribe(OnBeforeDoCheque));
                }

                // Subscribed in both modes. The returned cheque, or null when no slip text is
                // stored for the order, is handed back to the notification.
                subscriptions.Add(PluginContext.Notifications.CashChequePrinting.Subscribe(delegate (Guid orderId)
                {
                    Logger.Info("CashChequePrinting");
                    return AddAfterChequeText(orderId);
                }));

                subscriptions.Add(PluginContext.Notifications.CafeSessionClosing.Subscribe(OnCafeSessionClosing));
                // In the tuple the first item is the current order and the third is the view
                // manager. Only the second item of the call's result is kept as the disposable
                // handle.
                subscriptions.Add(
                    PluginContext.Operations.AddButtonToPaymentScreen(
                        "Знайти транзакцію у оплачених",
                        false,
                        true,
                        delegate (ValueTuple<IOrder, IOperationService, IViewManager, ValueTuple<Guid, string, bool, string>> x)
                        {
                            // The slip of the order's payment that succeeded on a terminal goes on
                            // the order's receipt.
                            foreach (IPaymentItem payment in x.Item1.Payments)
                            {
                                // A payment with no stored terminal result yields null here, and
                                // the null-conditional status check then skips it.
                                TerminalPaymentEntity paymentResult = paymentOrderResultsProvider.TryGetTerminalEntity(x.Item1.Id, payment.Id);
                                if (paymentResult?.resultType == PaymentOnTerminalStatus.Success)
                                {
                                    SetReceipt(x.Item1.Id, GetXElementAfterCheque(paymentResult.PrintData));
                                    x.Item3.ShowOkPopup("Транзакцію знайдено", paymentResult.PrintData);
                                    return;
                                }
                            }
                            x.Item3.ShowErrorPopup("Оплачену транзакцію на терміналі не знайдено");
                        }, null).Item2);

                subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu("Банк Термінал - Перевірка зв'язку з терміналом",
                    delegate (ValueTuple<IViewManager, IReceiptPrinter> x)
                    {
                        IList<Terminal> terminals = TerminalSettingsHandler.GetSettings().Terminals;
                        // With no terminal configured the user is told so; with more than one
                        // terminal the user picks one, and cancelling returns -1.
                        if (terminals.Count == 0)
                        {
                            x.Item1.ShowErrorPopup("Не налаштовано банківських терміналів");
                            return;
                        }
                        // With one terminal it is used directly. Otherwise the chooser lists
                        // connection strings in the same order as the settings list, so the
                        // returned index maps straight back to it.
                        Terminal selectedTerminal = terminals[0];
                        if (terminals.Count != 1)
                        {
                            IEnumerable<String> terminalNames = terminals.Select(term => term.ConnectionString);
                            int i = x.Item1.ShowChooserPopup("Виберіть термінал", terminalNames.ToList());
                            if (i == -1)
                                return;

                            selectedTerminal = terminals[i];
                        }

                        ITerminalWrapper terminal = TerminalWrapperFactory.GetTerminalHandler(selectedTerminal);
                        Logger.Info("Check connection " + selectedTerminal.ConnectionString);
                        // A terminal with queued payment work is not probed, so the check cannot
                        // interleave with an operation already running on it.
                        if (TerminalsPaymentQueue.HasQueue(terminal))
                        {
                            Logger.Warn("Bank terminal has no answer");
                            x.Item1.ShowErrorPopup("Зараз на терміналі виконується операція, перевірка звязку неможлива");
                            return;
                        }

                        terminal.CheckRestrictions();
                        var connectionResult = terminal.CheckConnection();
                        if (connectionResult.isSuccess())
                        {
                            Logger.Info("Success connection " + selectedTerminal.ConnectionString);
                            x.Item1.ShowOkPopup("Успіх", "Зв'язок з терміналом присутній");
                        }
                        else
                        {
                            Logger.Info("Error connection " + selectedTerminal.ConnectionString + ": " + connectionResult.Error);
                            x.Item1.ShowErrorPopup("Зв'язок з терміналом відсутній");
                        }
                    }));
                // Uses the same terminal selection as the connection check, but there is no queue
                // test before the X-report is requested.
                subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu("Банк термінал - друк X-звіту",
                    delegate (ValueTuple<IViewManager, IReceiptPrinter> x)
                    {
                        IList<Terminal> terminals = TerminalSettingsHandler.GetSettings().Terminals;
                        if (terminals.Count == 0)
                        {
                            x.Item1.ShowErrorPopup("Не налаштовано банківських терміналів");
                            return;
                        }
                        Terminal selectedTerminal = terminals[0];
                        if (terminals.Count != 1)
                        {
                            IEnumerable<String> terminalNames = terminals.Select(term => term.ConnectionString);
                            int i = x.Item1.ShowChooserPopup("Виберіть термінал", terminalNames.ToList());
                            if (i == -1)
                                return;

                            selectedTerminal = terminals[i];
                        }

                        ITerminalWrapper terminal = TerminalWrapperFactory.GetTerminalHandler(selectedTerminal);
                        Logger.Info("Print x-report " + selectedTerminal.ConnectionString);
                        terminal.CheckRestrictions();
                        var connectionResult = terminal.PrintXReport(null);
                        if (connectionResult.isSuccess())
                        {
                            Logger.Info("Success connection " + selectedTerminal.ConnectionString);
                            x.Item1.ShowOkPopup("Успіх", "Зв'язок з терміналом присутній");
                        }
                        else
                        {
                            Logger.Info("Error connection " + selectedTerminal.ConnectionString + ": " + connectionResult.Error);
                            x.Item1.ShowErrorPopup("Зв'язок з терміналом відсутній");
                        }
                    }));

                subscriptions.Add(
                PluginContext.Operations.AddButtonToPluginsMenu("Банк Термінал - Наступна відміна чеку без запиту на банк термінал",
                    delegate (ValueTuple<IViewManager, IReceiptPrinter> x)
                    {
                        // The button only raises this static flag. It shows nothing and does not
                        // contact any terminal.
                        nextRefundWithoutRequest = true;
                    }));

                // Reached only when every registration above succeeded, so the updater's timer is
                // never started for a plug-in that failed to load.
                updater.SetTimer(3600000, 5000);
            }
            catch (Exception ex)
            {
                Logger.Error("Увага платіжний процесор не зареєстровано:");
                Logger.Error(ex.Message);
                Logger.Error(ex.StackTrace);
                // What was registered is released, then the exception is rethrown so the till sees
                // that the plug-in failed to load.
                foreach (IDisposable disposable in subscriptions)
                {
                    disposable?.Dispose();
                }
                throw;
            }

        }
        /// <summary>
        /// Maps an order id to the slip lines shown after its cash cheque. SetReceipt writes
        /// entries and AddAfterChequeText reads them, and this class never removes an entry.
        /// </summary>
        static Dictionary<Guid, System.Xml.Linq.XElement> OrdersTransactionData = new Dictionary<Guid, System.Xml.Linq.XElement>();
        /// <summary>
        /// Used to authenticate the operations the plug-in performs on its own, through
        /// GetFrontCredentials and the billing handler.
        /// </summary>
        public static string pin = "YOUR_PIN";
        /// <summary>
        /// Set from settings in the constructor. AddAfterChequeText and OnBeforeOrderBill also read
        /// it.
        /// </summary>
        public static bool BackgroundPayments = false;
        /// <summary>
        /// One shared store of per-payment terminal results. The billing handler creates entries in
        /// it, while the cheque check and the payment-screen button read them.
        /// </summary>
        public static IPaymentOrderResultsProvider paymentOrderResultsProvider = new DbProviderPaymentOrderResults();
        /// <summary>
        /// Sender name attached to every notification this class posts.
        /// </summary>
        public static string notificationSender = "Банківський термінал";
        /// <summary>
        /// Set to true by a plug-ins menu button.
        /// </summary>
        public static bool nextRefundWithoutRequest = false;
        /// <summary>
        /// Returns the after-cheque block for an order, or null when nothing is stored. In
        /// background mode the stored entry is first refreshed from the terminal result of the
        /// order's first external payment. If that payment has no stored result, its null slip
        /// becomes an empty element, so an empty block is returned instead of null.
        /// </summary>
        public static CashCheque AddAfterChequeText(Guid orderId)
        {
            if (BackgroundPayments)
            {
                IOrder order = PluginContext.Operations.TryGetOrderById(orderId);
                if (order != null)
                {
                    IPaymentItem payment = order.Payments.FirstOrDefault(p => p.IsExternal);
                    if (payment != null)
                    {
                        TerminalPaymentEntity paymentResult = paymentOrderResultsProvider.TryGetTerminalEntity(orderId, payment.Id);
                        SetReceipt(orderId, GetXElementAfterCheque(paymentResult?.PrintData));
                    }
                }
                else
                {
                    Logger.Warn("Не знайдено дані про оплату");
                }
            }
            // Read outside background mode too; in that case, within this class, only the
            // payment-screen button fills the dictionary.
            if (!OrdersTransactionData.ContainsKey(orderId))
            {
                Logger.Info(string.Format("Not found cheque text for order {0}", orderId));
                return null;
            }
            XElement receiptText = OrdersTransactionData[orderId];
            Logger.Info(string.Format("Found cheque text {0} for order {1}", receiptText.ToString(), orderId));
            return new CashCheque() { AfterCheque = receiptText };

        }

        /// <summary>
        /// Replaces any earlier slip for the order, so the latest call wins, for example when the
        /// payment-screen button finds the payment again.
        /// </summary>
        internal static void SetReceipt(Guid orderId, XElement cheque)
        {
            if (OrdersTransactionData.ContainsKey(orderId))
            {
                OrdersTransactionData[orderId] = cheque;
                Logger.Info("Update Receipt data in dictionary");
            }
            else
            {
                OrdersTransactionData.Add(orderId, cheque);
                Logger.Info("Set Receipt data to dictionary");
            }
        }

        /// <summary>
        /// Turns slip text into one "left" element per non-empty line, all wrapped in an outer
        /// "left". Example: "A\r\n\fB\n\nC" loses its form feed and splits into A, B and C, with
        /// the empty piece dropped, giving three children. Null or empty text gives an empty outer
        /// element.
        /// </summary>
        internal static XElement GetXElementAfterCheque(string bankCheque)
        {
            XElement res = new XElement("left");
            // "\r\n" is tried before the single "\r" and "\n", so each line end splits once.
            string[] charSeparators = new string[] { "\r\n", "\r", "\n" };
            string str = "";
            if (bankCheque != null)
            {
                str = bankCheque.Replace("\f", string.Empty);
            }
            String[] result = str.Split(charSeparators, StringSplitOptions.RemoveEmptyEntries);
            foreach (string t in result)
            {
                res.Add(new XElement("left", t));
            }
            return res;
        }

        /// <summary>
        /// Throws when the background-payment type name is empty or no payment type contains it.
        /// Otherwise it returns the first match by substring, so with a setting of "Card", a type
        /// named "Bank Card" is returned if it comes first.
        /// </summary>
        public static IPaymentType GetPaymentTypeForUse()
        {
            string payTypeName = TerminalSettingsHandler.GetSettings().PaymentNameInSyrveForBackgroundPay;
            if (string.IsNullOrEmpty(payTypeName))
            {
                throw new PaymentActionFailedException("Не вказано назви типу оплати для фонової оплати у налаштуваннях");
            }
            IPaymentType payType = PluginContext.Operations.GetPaymentTypes().FirstOrDefault(p => p.Name.Contains(payTypeName));
            if (payType == null)
            {
                throw new PaymentActionFailedException("Не знайдено такого типу оплати в Syrve");
            }
            return payType;
        }

        /// <summary>
        /// Wraps IsRequiredPaymentItemInOrderAction as a delegate, which reads the settings again
        /// on each call.
        /// </summary>
        public static Func<IPaymentItem, bool> IsRequiredPaymentItemFunc()
        {
            return x => IsRequiredPaymentItemInOrderAction(x);
        }

        /// <summary>
        /// Compares the item's payment type name exactly with the background-payment setting,
        /// unlike the substring match in GetPaymentTypeForUse. With "Card" set, an item of type
        /// "Bank Card" is not matched here.
        /// </summary>
        public static bool IsRequiredPaymentItemInOrderAction(IPaymentItem paymentItem)
        {
            string paymentNameInSyrve = TerminalSettingsHandler.GetSettings().PaymentNameInSyrveForBackgroundPay;
            if (paymentItem.Type.Name == paymentNameInSyrve)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Logs in with the shared pin on every call and caches nothing.
        /// </summary>
        public static ICredentials GetFrontCredentials()
        {
            return PluginContext.Operations.AuthenticateByPin(BankConnectorPlugin.pin);
        }

        /// <summary>
        /// Returns normally only when the order is not locked and no payment has Failed status.
        /// Otherwise an OperationCanceledException leaves the handler carrying a message for the
        /// user. It is subscribed only in background mode.
        /// </summary>
        public static void OnBeforeDoCheque((IOrder order, IOperationService operationService, IViewManager viewManager) x)
        {
            Resto.Front.Api.PluginContext.Log.Info("BeforeDoCheque");
            if (OrderLockBeforeCloseProvider.IsLock(x.order.Id))
            {
                Resto.Front.Api.PluginContext.Log.Info("Lock payment");
                throw new OperationCanceledException("Оплаата на терміналі не завершена");
            }
            // Every payment is checked, not only external ones, and the first Failed one ends the
            // handler.
            foreach (IPaymentItem payment in x.order.Payments)
            {
                var paymentResult = paymentOrderResultsProvider.PaymentResult(x.order, payment);
                if (paymentResult == PaymentOnTerminalStatus.Failed)
                {
                    Resto.Front.Api.PluginContext.Log.Info("No allowed payment");
                    throw new OperationCanceledException("Дана оплаата на терміналі не пройшла! Не можна її оплатити");
                }
            }
            Resto.Front.Api.PluginContext.Log.Info("Success close order");
        }

        /// <summary>
        /// Once the user agrees, a Z-report is requested on each configured terminal in turn. A
        /// failure on one terminal shows an error popup, and the loop goes on with the next.
        /// </summary>
        public static void OnCafeSessionClosing((IReceiptPrinter receiptPrinter, IViewManager viewManager) x)
        {
            if (x.viewManager.ShowYesNoPopup("Еквайринг", "Бажаєте закрити касову зміну на банківському терміналі? Відбудеться друк Z-звіту в автоматичному режимі."))
            {
                foreach (Terminal terminal in TerminalSettingsHandler.GetSettings().Terminals)
                {
                    ITerminalWrapper terminalWrapper = TerminalWrapperFactory.GetTerminalHandler(terminal);
                    if (terminalWrapper.PrintZReport(null).Result != ResultType.Success)
                    {
                        x.viewManager.ShowErrorPopup("Звіт на банківському терміналі не роздрукований, зробіть вручну");
                    }
                }
            }
        }

        /// <summary>
        /// Runs before a bill is printed. With a view manager the cashier is asked whether to pay
        /// by card, and the work continues on a background task so the till is not held while the
        /// order is split and the terminal is waited on; what that task throws is shown as a
        /// notification.
        /// </summary>
        public static void OnBeforeOrderBill((IOrder order, IUser user, IOperationService operationService, IViewManager viewManager) x)
        {
            Logger.Info($"BeforeOrderBill {x.order?.Number}");
            if (x.viewManager != null)
            {
                if (x.viewManager.ShowYesNoPopup("Оплатити картою", "Оплата на термінал?"))
                {
                    // Called only for its checks: a missing setting or payment type throws here,
                    // on the caller's thread, before any background work starts. Its return value
                    // is not used.
                    GetPaymentTypeForUse();
                    if (BackgroundPayments)
                    {
                        Task.Run(() =>
                        {
                            IReadOnlyList<IOrder> splitedOrders = null;
                            // Allows up to 40 split attempts, each after a 200 ms pause, so the
                            // order gets about 8 seconds to be released. The loop ends on the
                            // first split that does not throw. After the fortieth failure the task
                            // notifies the user and ends.
                            int count = 40;
                            while (count > 0)
                            {
                                System.Threading.Tasks.Task.Delay(200).Wait();
                                count--;
                                try
                                {
                                    // Each attempt authenticates again with the shared pin and
                                    // splits the order object captured when the handler was
                                    // called.
                                    splitedOrders = PluginContext.Operations.SplitOrderBetweenCashRegisters(PluginContext.Operations.AuthenticateByPin(pin), x.order);
                                    // More than one part means the order was divided between
                                    // registers, and only then is the user told.
                                    if (splitedOrders.Count() > 1)
                                    {
                                        PluginContext.Operations.AddNotificationMessage("Замовлення розділено", notificationSender);
                                    }
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    Logger.Info("Order locked by Syrve POS");
                                    Logger.Info(ex.Message);
                                    if (count == 0)
                                    {
                                        Logger.Info("Can`t split order");
                                        PluginContext.Operations.AddNotificationMessage("Замовлення не можливо оплатити, оскільки воно зараз редагується", notificationSender);
                                        return;
                                    }
                                }
                            }

                            // splitedOrders cannot be null here, because the loop is left only
                            // after a successful split or by returning. Each part is charged
                            // separately.
                            foreach (var splitedOrder in splitedOrders)
                            {
                                // The unpaid remainder of this part. Example: a result sum of 500
                                // with an external payment of 200 gives 300 here. The 200 is added
                                // back below when that payment is deleted, so 500 goes to the
                                // terminal.
                                decimal paymentSum = splitedOrder.ResultSum - splitedOrder.Payments.Select(p => p.Sum).Sum();

                                var localWorkingOrder = PluginContext.Operations.TryGetOrderById(splitedOrder.Id);
                                // The terminal and merchant are chosen by the name of the point of
                                // sale the API reports for this part. A missing terminal or
                                // wrapper, or an idle terminal that does not answer, ends the
                                // whole task, so later parts are not charged.
                                var res = TerminalSelector.GetTerminalAndMerchant(PluginContext.Operations.NeedToSplitOrderBeforePayment(splitedOrder).PointOfSale.Name, 1);
                                Terminal terminalToUse = res.terminal;
                                if (terminalToUse == null)
                                {
                                    Logger.Warn("No found bank terminal");
                                    PluginContext.Operations.AddNotificationMessage("Не налаштовано банківських терміналів", notificationSender);
                                    return;
                                }

                                ITerminalWrapper terminalWrapper = TerminalWrapperFactory.GetTerminalHandler(terminalToUse);
                                if (terminalWrapper == null)
                                {
                                    Logger.Warn("No found ready bank terminal");
                                    PluginContext.Operations.AddNotificationMessage("Не знайдено банківський термінал", notificationSender);
                                    return;
                                }
                                // A terminal with queued work is not probed; the new payment is
                                // simply queued behind that work.
                                if (!TerminalsPaymentQueue.HasQueue(terminalWrapper) && !terminalWrapper.CheckConnection().isSuccess())
                                {
                                    Logger.Warn("Bank terminal has no answer");
                                    PluginContext.Operations.AddNotificationMessage("Банківський термінал недоступний", notificationSender);
                                    return;
                                }

                                // Only one external payment is kept per part: an earlier one is
                                // deleted, its sum is charged with the new payment, and the order is
                                // fetched again so the new payment is added to its current state.
                                IPaymentItem oldExternalPayment = splitedOrder.Payments.FirstOrDefault(paym => paym.IsExternal);
                                if (oldExternalPayment != null)
                                {
                                    PluginContext.Operations.DeleteExternalPaymentItem(oldExternalPayment, localWorkingOrder, PluginContext.Operations.AuthenticateByPin(pin));
                                    localWorkingOrder = PluginContext.Operations.TryGetOrderById(splitedOrder.Id);
                                    paymentSum += oldExternalPayment.Sum;
                                }
                                IPaymentItem addedPayment = PluginContext.Operations.AddExternalPaymentItem(paymentSum, true, additionalData: null,
                                    null, GetPaymentTypeForUse(), localWorkingOrder, PluginContext.Operations.AuthenticateByPin(pin));

                                localWorkingOrder = PluginContext.Operations.TryGetOrderById(splitedOrder.Id);
                                // The payment is recorded as in process, keyed by part and payment
                                // id, before it is queued. A lookup therefore finds an entry even
                                // while the terminal is still working on it.
                                paymentOrderResultsProvider.CreatePaymentEntity(
                                    new TerminalPaymentEntity(splitedOrder.Id, addedPayment.Id, paymentSum)
                                    { resultType = PaymentOnTerminalStatus.InProcess, paymentId = addedPayment.Id.ToString() });

                                var paymentItem = new TerminalPaymentItem(paymentSum, terminalWrapper, splitedOrder.Id, res.merchant?.Id)
                                {
                                    PaymentId = addedPayment.Id
                                };
                                // The charge itself is left to the terminal's payment queue. The
                                // item carries the sum, the order part, the merchant and the id of
                                // the payment just added.
                                TerminalsPaymentQueue.AddPaymentTask(terminalWrapper, paymentItem, PluginContext.Operations);
                            }
                        }).ContinueWith(t => PluginContext.Operations.AddNotificationMessage(t.Exception.GetBaseException().Message, notificationSender), TaskContinuationOptions.OnlyOnFaulted);
                    }
                }
            }
            else
            {
                //Waiter
                Logger.Info($"Waiter bill obtain");
                Task.Run(() =>
                {
                    // Runs only when no view manager is supplied. This branch asks no question and
                    // does not check BackgroundPayments. It acts only when the order has a payment
                    // whose type name equals the waiter payment setting.
                    string waiterPaymentName = TerminalSettingsHandler.GetSettings().PaymentNameInWaiter;
                    var waiterPayment = x.order.Payments.FirstOrDefault(p => p.Type.Name == waiterPaymentName);
                    if (waiterPayment != null)
                    {
                        Logger.Info("Payment from Waiter on bill in seperate thread");
                        IOrder waiterOrder = PluginContext.Operations.TryGetOrderById(x.order.Id);
                        // An existing payment whose type can be processed externally is removed
                        // before splitting, so it is charged with the rest of each part below.
                        IPaymentItem oldExternalPayment = waiterOrder.Payments.FirstOrDefault(paym => paym.Type.CanBeExternalProcessed);
                        if (oldExternalPayment != null)
                        {
                            waiterOrder = PluginContext.Operations.TryGetOrderById(x.order.Id);
                            PluginContext.Operations.DeletePaymentItem(oldExternalPayment, PluginContext.Operations.TryGetOrderById(x.order.Id), PluginContext.Operations.AuthenticateByPin(pin));
                        }
                        waiterOrder = PluginContext.Operations.TryGetOrderById(x.order.Id);
                        // Splits the freshly fetched order. When the API returns no parts, the
                        // whole order is charged as one part.
                        var splitedOrders = PluginContext.Operations.SplitOrderBetweenCashRegisters(PluginContext.Operations.AuthenticateByPin(pin), waiterOrder);
                        Logger.Info($"Splitted orders count {splitedOrders.Count}");
                        if (splitedOrders.Count == 0)
                        {
                            splitedOrders = new List<IOrder>() { waiterOrder };
                        }
                        foreach (var splitedOrder in splitedOrders)
                        {
                            // What is still unpaid on this part is charged; the earlier external
                            // payment was already deleted, so it is not subtracted.
                            decimal paymentSum = splitedOrder.ResultSum - splitedOrder.Payments.Select(p => p.Sum).Sum();
                            IOrder localWorkingOrder = PluginContext.Operations.TryGetOrderById(splitedOrder.Id);
                            var res = TerminalSelector.GetTerminalAndMerchant(PluginContext.Operations.NeedToSplitOrderBeforePayment(splitedOrder).PointOfSale.Name, 1);
                            Terminal terminalToUse = res.terminal;
                            if (terminalToUse == null)
                            {
                                Logger.Warn("No found bank terminal");
                                PluginContext.Operations.AddNotificationMessage("Не налаштовано банківських терміналів", notificationSender);
                                return;
                            }
                            ITerminalWrapper terminalWrapper = TerminalWrapperFactory.GetTerminalHandler(terminalToUse);
                            if (terminalWrapper == null)
                            {
                                Logger.Warn("No found ready bank terminal");
                                PluginContext.Operations.AddNotificationMessage("Не знайдено банківський термінал", notificationSender);
                                return;
                            }
                            if (!TerminalsPaymentQueue.HasQueue(terminalWrapper) && !terminalWrapper.CheckConnection().isSuccess())
                            {
                                Logger.Warn("Bank terminal has no answer");
                                PluginContext.Operations.AddNotificationMessage("Банківський термінал недоступний", notificationSender);
                                return;
                            }
                            Logger.Info($"Try add payment with sum {paymentSum} to order {localWorkingOrder.Id}");
                            IPaymentItem addedPayment = PluginContext.Operations.AddExternalPaymentItem(paymentSum, true, additionalData: null,
                                null, GetPaymentTypeForUse(), localWorkingOrder, PluginContext.Operations.AuthenticateByPin(pin));

                            localWorkingOrder = PluginContext.Operations.TryGetOrderById(splitedOrder.Id);
                            paymentOrderResultsProvider.CreatePaymentEntity(
                                new TerminalPaymentEntity(splitedOrder.Id, addedPayment.Id, paymentSum)
                                { resultType = PaymentOnTerminalStatus.InProcess, paymentId = addedPayment.Id.ToString() });
                            var paymentItem = new TerminalPaymentItem(paymentSum, terminalWrapper, splitedOrder.Id, res.merchant?.Id, 3000)
                            {
                                PaymentId = addedPayment.Id
                            };
                            TerminalsPaymentQueue.AddPaymentTask(terminalWrapper, paymentItem, PluginContext.Operations);
                        }
                    }

                }).ContinueWith(t => PluginContext.Operations.AddNotificationMessage(t.Exception.GetBaseException().Message, notificationSender), TaskContinuationOptions.OnlyOnFaulted);
            }

        }

        /// <summary>
        /// Ignores the state argument and only logs the message.
        /// </summary>
        public static void SetState(State st, String message = null)
        {
            Logger.Info(message);
        }
        /// <summary>
        /// Releases every registration, button and subscription kept in the list, then starts the
        /// updater's update process.
        /// </summary>
        public void Dispose()
        {
            foreach (IDisposable disposable in this.subscriptions)
            {
                disposable?.Dispose();
            }
            updater.StartUpdateProcess();
        }
    }


}
