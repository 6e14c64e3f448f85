/*
 * Implements the bank-terminal payment processor for the front, in one of two modes chosen by
 * BankConnectorPlugin.BackgroundPayments. In background mode, OnPaymentAdded swaps the cashier's
 * payment item for an external placeholder and queues the terminal charge on
 * TerminalsPaymentQueue. The two callbacks registered in the constructor then close the order on
 * success, or remove the placeholder on failure. In foreground mode, Pay charges the terminal
 * synchronously, records the outcome through paymentOrderResultsProvider, and stores the RRN,
 * transaction data and receipt text on the payment context. ReturnPayment later reads these back,
 * using GetRRN on the rollback text when no RRN is held in the custom data.
 */
using System;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using System.Threading.Tasks;
using System.Threading;
using System.Linq;
using BankTerminalConnector.Settings.Models;
using BankTerminalConnector.Settings;
using BankTerminalConnector.Db;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace BankTerminalConnector
{
    class BankPaymentProcessor : IPaymentProcessor
    {
        /// <summary>
        /// Registers two callbacks with TerminalsPaymentQueue. Each receives only the order id of a
        /// queued terminal payment.
        /// </summary>
        public BankPaymentProcessor()
        {
            TerminalsPaymentQueue.RegisterAfterSuccessPaymentAction((orderId) =>
            {
                // Read before the try so the catch can show order.Number; an exception from this
                // lookup itself is not caught by the callback.
                var order = PluginContext.Operations.GetOrderById(orderId);
                try
                {
                    Logger.Info("Payment success provided");
                    Logger.Info($"Try close order {orderId} in Syrve");
                    // The order is closed only when it still has at least one payment item;
                    // otherwise a warning is shown and the order stays open.
                    if (order.Payments.Count() > 0)
                    {
                        // The lambda receives no cashier, so a service user is authenticated by
                        // PIN to close the order.
                        var user = PluginContext.Operations.AuthenticateByPin("<SERVICE_USER_PIN>");
                        PluginContext.Operations.PayOrder(user, order, null);
                        PluginContext.Operations.AddNotificationMessage($"Замовлення {order.Number} оплачене і закрите", "Банківський термінал", null);
                        Logger.Info($"Order {orderId} closed in Syrve");
                    }
                    else
                    {
                        PluginContext.Operations.AddWarningMessage($"Замовлення {order.Number} було оплачене на терміналі, але не було оплачене у програмі", "Банківський термінал", null);
                        Logger.Info($"Order {orderId} not closed in Syrve, payment not found");
                    }
                }
                catch (Exception e)
                {
                    // The exception is logged and turned into a warning, and the callback returns
                    // normally.
                    Logger.Warn(e.Message ?? "");
                    PluginContext.Operations.AddWarningMessage($"Замовлення {order.Number} було оплачене на терміналі, але не було закрите у програмі", "Банківський термінал", null);
                }
            });
            TerminalsPaymentQueue.RegisterAfterFailedPaymentAction((orderId) =>
            {
                var order = PluginContext.Operations.GetOrderById(orderId);
                try
                {
                    Logger.Info("Payment failed on terminal");
                    Logger.Info("Try delete External Payment Item");
                    // Uses the plugin's payment-item predicate; if no item matches, nothing is
                    // deleted but the same warning is still shown.
                    IPaymentItem paymentItem = order.Payments.FirstOrDefault(BankConnectorPlugin.IsRequiredPaymentItemFunc());
                    if (paymentItem != null)
                    {
                        // A freshly fetched order is passed here rather than the one read at the
                        // start of the callback.
                        PluginContext.Operations.DeleteExternalPaymentItem(paymentItem, PluginContext.Operations.GetOrderById(orderId), BankConnectorPlugin.GetFrontCredentials());
                    }
                    PluginContext.Operations.AddWarningMessage($"Замовлення {order.Number} не було оплачене на терміналі, платіж видалено", "Банківський термінал", null);
                }
                catch (Exception e)
                {
                    // Shows the same message as the try block, so the user sees it whether or not
                    // the deletion succeeded.
                    PluginContext.Operations.AddWarningMessage($"Замовлення {order.Number} не було оплачене на терміналі, платіж видалено", "Банківський термінал", null);
                    Logger.Warn(e.Message ?? "");
                }
            });
        }

        private static BindingType bindingTypePaymentToTerminal;

        #region IPaymentProcessor
        public string PaymentSystemKey { get { return "Bank terminals"; } }

        public string PaymentSystemName { get { return "Банківські термінали"; } }

        /// <summary>
        /// Silent payment is refused for every sum, order and payment type.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            Logger.Info("CollectData");
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws PaymentActionFailedException when no terminal is configured, no handler is found,
        /// or an unqueued terminal fails its connection check. In those cases the order does not
        /// reach the queue.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Outstanding sum is the order total minus all payment items on the order as passed
            // in: a total of 500 with items summing to 300 gives 200.
            decimal amount = order.ResultSum - order.Payments.Select(p => p.Sum).Sum();

            Logger.Info("On Payment Added");
            // In foreground mode with more than one terminal configured, nothing is done here;
            // terminal selection is left to Pay.
            if (!BankConnectorPlugin.BackgroundPayments && TerminalSettingsHandler.GetSettings().Terminals.Count() > 1)
            {
                Logger.Info($"Skip terminal ping");
                return;
            }
            if (BankConnectorPlugin.BackgroundPayments)
            {
                // The cashier's item is removed here and replaced further down by an external item
                // of the type returned by GetPaymentTypeForUse.
                operationService.DeletePaymentItem(paymentItem, order, operationService.AuthenticateByPin("<SERVICE_USER_PIN>"));
                // Re-read after the deletion, so the external-item lookup below sees the current
                // payments.
                var orderForPaymentInternal = PluginContext.Operations.TryGetOrderById(order.Id);
                var pos = PluginContext.Operations.NeedToSplitOrderBeforePayment(order).PointOfSale.Name;
                // The terminal key is the point-of-sale name when binding is ByCashRegister,
                // otherwise the payment type name; Pay and ReturnPayment choose the key the same
                // way.
                var terminalAndMerchant = TerminalSelector.GetTerminalAndMerchant(TerminalSettingsHandler.TerminalBindingFlag == BindingType.ByCashRegister ? pos : paymentItem.Type.Name, 1);
                if (terminalAndMerchant.Item1 == null)
                {
                    throw new PaymentActionFailedException("Не налаштовано банківських терміналів");
                }
                ITerminalWrapper terminal = TerminalWrapperFactory.GetTerminalHandler(terminalAndMerchant.Item1);
                if (terminal == null)
                {
                    throw new PaymentActionFailedException("Не знайдено банківський термінал");
                }
                // The connection ping runs only when the terminal has no queue yet; a terminal
                // that already has queued work is accepted without it.
                if (!TerminalsPaymentQueue.HasQueue(terminal) && !terminal.CheckConnection().isSuccess())
                {
                    Logger.Warn("Bank terminal has no answer");
                    throw new PaymentActionFailedException("Банківський термінал недоступний");
                }
                // Any earlier external item is removed first, so only one placeholder exists per
                // order, and its sum is charged with this one.
                var otherExternalPaymentItem = orderForPaymentInternal.Payments.FirstOrDefault(paym => paym.IsExternal);
                if (otherExternalPaymentItem != null)
                {
                    operationService.DeleteExternalPaymentItem(otherExternalPaymentItem, orderForPaymentInternal, operationService.AuthenticateByPin("<SERVICE_USER_PIN>"));
                    orderForPaymentInternal = PluginContext.Operations.TryGetOrderById(order.Id);
                    // Example: a total of 500 with only an earlier external item of 150 gives 350
                    // outstanding, then 500 after the add-back, so the new placeholder carries
                    // 500.
                    amount += otherExternalPaymentItem.Sum;
                }
                var tmpBankTerminalPaymentItem = operationService.AddExternalPaymentItem(amount, printCheque: true, null, null, operationService.TryGetPaymentTypeById(BankConnectorPlugin.GetPaymentTypeForUse().Id), orderForPaymentInternal, operationService.AuthenticateByPin("<SERVICE_USER_PIN>"));
                orderForPaymentInternal = PluginContext.Operations.TryGetOrderById(order.Id);
                var resultsProvider = BankConnectorPlugin.paymentOrderResultsProvider;
                // The entity is keyed by the order and the cashier's original item id, and
                // paymentId holds the placeholder's id, which links the deleted item to the added
                // one.
                var paymentEntity = new TerminalPaymentEntity(order.Id, paymentItem.Id, amount) {resultType = PaymentOnTerminalStatus.InProcess, paymentId = tmpBankTerminalPaymentItem.Id.ToString()};
                resultsProvider.CreatePaymentEntity(paymentEntity);
                // Merchant id is null when the selector returns no merchant; PaymentId ties the
                // queued charge to the placeholder item.
                var terminalPaymentItem = new TerminalPaymentItem(amount, terminal, order.Id, terminalAndMerchant.Item2?.Id) { PaymentId = tmpBankTerminalPaymentItem.Id };
                // The charge runs later from the queue, which also holds the success and failure
                // callbacks registered in the constructor.
                TerminalsPaymentQueue.AddPaymentTask(terminal, terminalPaymentItem, operationService, viewManager);
            }
            else
            {
                // In foreground mode only a connection ping is done, and only when the terminal
                // can be chosen without asking the user; a failed ping is logged.
                var pos = PluginContext.Operations.NeedToSplitOrderBeforePayment(order).PointOfSale.Name;
                Logger.Info("Замовлення на касу: " + pos);
                // When the user would have to pick a terminal, no ping is made here.
                if (!TerminalSelector.NeedManualTerminalSelection(TerminalSettingsHandler.TerminalBindingFlag == BindingType.ByCashRegister ? pos : paymentItem.Type.Name))
                {
                    var terminalAndMerchant = TerminalSelector.GetTerminalAndMerchant(TerminalSettingsHandler.TerminalBindingFlag == BindingType.ByCashRegister ? pos : paymentItem.Type.Name, 1);
                    // A missing handler yields a null result, which the check below logs as no
                    // answer.
                    var connectionResult = TerminalWrapperFactory.GetTerminalHandler(terminalAndMerchant.Item1)?.CheckConnection();
                    if (connectionResult?.isSuccess() != true)
                    {
                        Logger.Warn("Bank terminal has no answer " + connectionResult?.Error);
                    }
                }
            }
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            Logger.Info("On External Payment Deleting");
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The lock check runs before the mode check, so a locked order is refused in both modes.
        /// In background mode Pay returns at once, because OnPaymentAdded already queued the
        /// charge.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info("BeforeDoCheque");
            if (OrderLockBeforeCloseProvider.IsLock(order.Id))
            {
                PluginContext.Log.Info("Lock payment");
                throw new PaymentActionFailedException("Оплаата на терміналі не завершена");
            }
            if (BankConnectorPlugin.BackgroundPayments)
            {
                return;
            }
            Logger.Info($"Pay {sum} order: {order.Number} ({order.Id}) {context.GetCustomData()}");
            // выбор и проверка конфигураций
            var terminalAndMerchant = TerminalSelector.GetTerminalAndMerchant(TerminalSettingsHandler.TerminalBindingFlag == BindingType.ByCashRegister ? pointOfSale.Name : paymentItem.Type.Name, 1, viewManager);
            if (terminalAndMerchant.Item1 == null)
            {
                throw new PaymentActionFailedException("Не налаштовано банківських терміналів");
            }
            ITerminalWrapper terminal = TerminalWrapperFactory.GetTerminalHandler(terminalAndMerchant.Item1);
            if (terminal == null)
            {
                throw new PaymentActionFailedException("Не знайдено банківський термінал");
            }
            terminal.CheckRestrictions();
            var merchant = terminalAndMerchant.Item2;
            // добавление записи в бд для возврата результата оплаты
            var oprId = BankConnectorPlugin.paymentOrderResultsProvider.CreatePaymentEntity(new BankTerminalConnector.Db.TerminalPaymentEntity(order.Id, paymentItem.Id, sum) { resultType = PaymentOnTerminalStatus.InProcess , transactionId = transactionId.ToString(), paymentId = paymentItem.Id.ToString() });
            var result = terminal.Pay(sum, merchant?.Id);
            BankConnectorPlugin.paymentOrderResultsProvider.EditPaymentEntity(oprId, x =>
            {
                x.resultType = result.isSuccess() ? PaymentOnTerminalStatus.Success : PaymentOnTerminalStatus.Failed;
                x.PrintData = result.Text;
            });
            if (!result.isSuccess())
            {
                Logger.Info("Pay error " + result.Error);
                throw new PaymentActionFailedException(result.Error);
            }
            // The RRN and transaction data stored here are what ReturnPayment reads first; the
            // rollback text set below is its fallback for finding the RRN.
            context.SetInfoForReports(result.TransactionData?.RRN, result.TransactionData?.PaymentSystemType);
            Logger.Info("Set info for reports error");
            context.SetCustomData((TransactionData)result.TransactionData);
            Logger.Info("Set object TransactionData as Custom data to payment");
            context.SetRollbackData(result.Text);
            Logger.Info($"Set {result.Text} as Rollback data");
            BankConnectorPlugin.SetReceipt(order.Id, BankConnectorPlugin.GetXElementAfterCheque(result.Text));
        }

        private static Dictionary<Guid, Task<IOperationResult>> paymentOperationTasksList = new Dictionary<Guid, Task<IOperationResult>>();

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// orderId must have a value; the first line reads orderId.Value and throws when it is
        /// null.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            Logger.Info($"Refund {sum} order {orderId.Value} {context.GetCustomData()}");
            // A one-shot flag: it is cleared here, so only the next refund skips the terminal and
            // later refunds go through it.
            if (BankConnectorPlugin.nextRefundWithoutRequest)
            {
                Logger.Info($"Refund {sum} order {orderId.Value} without request");
                BankConnectorPlugin.nextRefundWithoutRequest = false;
                return;
            }
            string rrn = null;
            // The RRN comes from the stored TransactionData. If that is null or reading it throws,
            // it is parsed from the rollback text instead, and may still be null when passed to
            // ReturnPay.
            try
            {
                rrn = context.GetCustomData<TransactionData>().RRN;
                if (rrn == null)
                {
                    rrn = GetRRN(context.GetRollbackData());
                }
            }
            catch (Exception)
            {
                rrn = GetRRN(context.GetRollbackData());
            }
            IOrder order = PluginContext.Operations.GetOrderById(orderId.Value);
            // выбор и проверка конфигураций
            var terminalAndMerchant = TerminalSelector.GetTerminalAndMerchant(TerminalSettingsHandler.TerminalBindingFlag == BindingType.ByCashRegister ? pointOfSale.Name : PluginContext.Operations.GetPaymentTypeById(paymentTypeId).Name, 1, viewManager);
            if (terminalAndMerchant.Item1 == null)
            {
                throw new PaymentActionFailedException("Не налаштовано банківських терміналів");
            }
            ITerminalWrapper terminal = TerminalWrapperFactory.GetTerminalHandler(terminalAndMerchant.Item1);
            if (terminal == null)
            {
                throw new PaymentActionFailedException("Не знайдено банківський термінал");
            }
            var merchant = terminalAndMerchant.Item2;
            var result = terminal.ReturnPay(sum, merchant?.Id, previousRrnTransaction: rrn);
            if (!result.isSuccess())
            {
                throw new PaymentActionFailedException(result.Error);
            }
            BankConnectorPlugin.SetReceipt(order.Id, BankConnectorPlugin.GetXElementAfterCheque(result.Text));
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            throw new NotSupportedException();
        }
        #endregion

        /// <summary>
        /// Returns null for null or whitespace input, or when nothing matches. Examples:
        /// "rrn:123456789012" gives "123456789012", because matching ignores case; "EXTERNAL RRN
        /// 123456789012" gives null.
        /// </summary>
        public static string GetRRN(string inputString)
        {
            if (string.IsNullOrWhiteSpace(inputString))
            {
                return null;
            }
            // The match accepts labels "КОД ТРАНЗ" or "КОД ТРАНЗ.АКЦІЇ", "RRN" or "R", each a whole
            // word followed by exactly 12 word characters. It skips a label preceded by "EXTERNAL ".
            // The regex has one capture group, so the last group is the code.
            var rrnMatch = Regex.Match(inputString, @"(?<!EXTERNAL\s)\b(?:КОД ТРАНЗ\.?(?:АКЦІЇ)?|RRN|R\b):?\s?(\w{12})", RegexOptions.IgnoreCase);
            if (!rrnMatch.Success)
            {
                return null;
            }
            return rrnMatch.Groups[rrnMatch.Groups.Count - 1].Value;
        }
    }
}
