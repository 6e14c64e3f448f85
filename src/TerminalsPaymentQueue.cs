/*
 * Runs terminal payments one after another for each terminal and settles each result.
 * AddPaymentTask keeps a list per terminal wrapper. The first item for a terminal starts at once,
 * and a later item is chained to start when the previous item's task ends, whatever its outcome. A
 * continuation on each task calls AfterTerminalPaymentOperation, then removes the item from its
 * list. That method releases the order lock, records success or failure on the stored payment
 * entity, calls the registered action and saves the receipt. OrderLockBeforeCloseProvider holds
 * the orders whose payment is in progress.
 */
using BankTerminalConnector.Db;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Threading.Tasks;

namespace BankTerminalConnector {
  public static class TerminalsPaymentQueue {
    /// <summary>
    /// Entries are added but never removed; a terminal whose payments have all finished keeps an
    /// empty list.
    /// </summary>
    private static Dictionary<ITerminalWrapper, List<TerminalPaymentItem>> terminalQueueDictionary = new Dictionary<ITerminalWrapper, List<TerminalPaymentItem>>();
    // Guards the dictionary and its lists, which the payment continuations change on pool threads.
    private static readonly object queueLock = new object();
    /// <summary>
    /// Replaces the handler rather than adding one, so only the last registered action runs. The
    /// default does nothing.
    /// </summary>
    public static void RegisterAfterSuccessPaymentAction(Action<Guid> action) {
      AfterSuccessPaymentAction = action;
    }
    public static void RegisterAfterFailedPaymentAction(Action<Guid> action) {
      AfterFailedPaymentAction = action;
    }
    static Action<Guid> AfterSuccessPaymentAction = (orderId) => { };
    static Action<Guid> AfterFailedPaymentAction = (orderId) => { };

    public static void AddPaymentTask(ITerminalWrapper terminal, TerminalPaymentItem paymentItem, IOperationService operationService, IViewManager viewManager = null) {
      Logger.Info("AddPaymentTask");
      lock (queueLock) {
        // For a missing key FirstOrDefault yields the default pair, with null Key and Value, which
        // the next test detects.
        var terminalInQueueFinded = terminalQueueDictionary.FirstOrDefault(x => x.Key == terminal);

        if (terminalInQueueFinded.Key == default(ITerminalWrapper) && terminalInQueueFinded.Value == default(List<TerminalPaymentItem>)) {
          terminalQueueDictionary.Add(terminal, new List<TerminalPaymentItem> { paymentItem });

          // The first payment for a terminal starts immediately, and it is already in the new
          // list.
          paymentItem.PaymentTask.Start();
          //после выполнения задачи
          paymentItem.PaymentTask.ContinueWith(x => {
            Logger.Info("AfterTerminalPaymentOperation");
            AfterTerminalPaymentOperation(x, paymentItem);

            //после выполнения удаляю задачу из очереди
            lock (queueLock) {
              // Looks the terminal up again inside the lock before removing the finished item.
              terminalInQueueFinded = terminalQueueDictionary.FirstOrDefault(y => y.Key == terminal);
              terminalInQueueFinded.Value.Remove(paymentItem);
            }
          });
          return;
        }
        else {
          //если очередь есть, запускаю следующую задачу после выполнения последней
          var lastTask = terminalInQueueFinded.Value.LastOrDefault();
          // The new item starts after the last queued task ends, faulted or not, so payments on
          // one terminal run one at a time.
          if (lastTask != null) {
            lastTask.PaymentTask.ContinueWith(x => {
              paymentItem.PaymentTask.Start();
              paymentItem.PaymentTask.ContinueWith(y => {
                AfterTerminalPaymentOperation(y, paymentItem);
                //после выполнения удаляю задачу из очереди
                lock (queueLock) terminalInQueueFinded.Value.Remove(paymentItem);
              });
            });
          }
          else {
            // An existing but empty list means earlier payments were already removed, so this one
            // starts at once.
            paymentItem.PaymentTask.Start();
            //после выполнения задачи
            paymentItem.PaymentTask.ContinueWith(x => {
              AfterTerminalPaymentOperation(x, paymentItem);

              //после выполнения удаляю задачу из очереди
              lock (queueLock) terminalInQueueFinded.Value.Remove(paymentItem);
            });
          }
        }

        // Added while still under the lock, so the next AddPaymentTask chains onto this item.
        terminalInQueueFinded.Value.Add(paymentItem);
      }
    }

    /// <summary>
    /// False when the terminal has no entry or only an empty list.
    /// </summary>
    public static bool HasQueue(ITerminalWrapper terminalWrapper) {
      List<TerminalPaymentItem> lst = null;
      lock (queueLock) {
        if (!terminalQueueDictionary.ContainsKey(terminalWrapper))
          return false;
        if (!terminalQueueDictionary.TryGetValue(terminalWrapper, out lst))
          return false;
        if (lst.Count == 0)
          return false;

        return true;
      }
    }

    public static void AfterTerminalPaymentOperation(Task<IOperationResult> x, TerminalPaymentItem paymentItem) {
      Logger.Info("Task done, start order update");
      // The lock is released before anything else, so a failure further down still leaves the
      // order unlocked.
      OrderLockBeforeCloseProvider.ReleaseLock(paymentItem.OrderId);
      // A payment that threw on the terminal is settled as a failed one.
      IOperationResult result = x.IsFaulted ? new PrivatOperationResult(ResultType.ResponseError) { Error = x.Exception.GetBaseException().Message } : x.Result;
      // The entity is found by order and payment id. When none exists, only the callbacks and the
      // receipt step run.
      var tEntity = BankConnectorPlugin.paymentOrderResultsProvider.TryGetTerminalEntity(paymentItem.OrderId, paymentItem.PaymentId);
      if (tEntity != null) {
        BankConnectorPlugin.paymentOrderResultsProvider.EditPaymentEntity(Guid.Parse(tEntity.Id), tr => {
				  // Only the success flag of the result decides the stored status; any other
				  // outcome counts as Failed.
				  tr.resultType = result.isSuccess()
                          ? PaymentOnTerminalStatus.Success
                          : PaymentOnTerminalStatus.Failed;

          tr.PrintData = result.Text;
        });
      }

      // Exactly one of the two registered actions runs for each finished payment.
      if (result.isSuccess()) {
        Logger.Info("Terminal payment success");
        AfterSuccessPaymentAction(paymentItem.OrderId);
      }
      else {
        Logger.Info("Terminal payment failed");
        AfterFailedPaymentAction(paymentItem.OrderId);
      }

      // The receipt text is converted and stored for the order whether the payment succeeded or
      // failed.
      BankConnectorPlugin.SetReceipt(paymentItem.OrderId, BankConnectorPlugin.GetXElementAfterCheque(result.Text));
    }
  }

  public static class OrderLockBeforeCloseProvider {
    /// <summary>
    /// This is a list, not a set: two AddLock calls for one order need two ReleaseLock calls before
    /// IsLock returns false.
    /// </summary>
    private static List<Guid> lockedOrders = new List<Guid>();

    public static void AddLock(Guid orderId) {
      Logger.Info($"Add lock order {orderId}");
      // Locks on the list itself, because payment tasks call these methods from pool threads.
      lock (lockedOrders) lockedOrders.Add(orderId);
    }
    public static void ReleaseLock(Guid orderId) {
      Logger.Info($"Release lock order {orderId}");
      lock (lockedOrders) lockedOrders.Remove(orderId);
    }
    public static bool IsLock(Guid orderId) {
      lock (lockedOrders) return lockedOrders.Contains(orderId);
    }
  }
}
