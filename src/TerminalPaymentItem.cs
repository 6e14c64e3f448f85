/*
 * Wraps one terminal payment for an order as a Task that is created but not started. When started,
 * the task locks the order and asks the terminal wrapper to charge a sum. The three constructors
 * differ only in where the sum comes from and whether the task first waits out a delay.
 * TerminalsPaymentQueue starts these tasks, and its completion handler releases the order lock.
 */
using BankTerminalConnector.Db;
using BankTerminalConnector.Settings;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.UI;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace BankTerminalConnector {
  public class TerminalPaymentItem {
    public ITerminalWrapper TerminalWrapper;
    public Task<IOperationResult> PaymentTask;
    public Guid OrderId;
    /// <summary>
    /// No constructor here sets it. AfterTerminalPaymentOperation looks up the stored payment
    /// entity by OrderId together with this value.
    /// </summary>
    public Guid PaymentId;
    public decimal Sum;
    public string Merchant;

    public TerminalPaymentItem(decimal sum, ITerminalWrapper terminalWrapper, Guid orderId, string merchant = null) {
      this.Sum = sum;
      this.TerminalWrapper = terminalWrapper;
      this.Merchant = merchant;
      this.OrderId = orderId;

      // Left unstarted, so the lock and the Pay call happen only when the queue starts it.
      var task = new Task<IOperationResult>(() => {
        Logger.Info(string.Format("Start payment task order {0}", orderId));
        // The lock is taken before Pay, so IsLock reports the order while the terminal works.
        // AfterTerminalPaymentOperation releases it.
        OrderLockBeforeCloseProvider.AddLock(orderId);
        return terminalWrapper.Pay(sum, merchant);
      });
      this.PaymentTask = task;
    }

    public TerminalPaymentItem(decimal sum, ITerminalWrapper terminalWrapper, Guid orderId, string merchant = null, int delayTask = 0) {
      this.Sum = sum;
      this.TerminalWrapper = terminalWrapper;
      this.Merchant = merchant;
      this.OrderId = orderId;

      var task = new Task<IOperationResult>(() => {
        Logger.Info(string.Format("Start payment task order {0} with delay {1}", orderId, delayTask));       
        // delayTask is in milliseconds and the wait blocks the task's thread; the lock is taken
        // only afterwards, e.g. 2000 leaves the order unlocked for the first two seconds.
        if (delayTask != 0)
        {
          Task.Delay(delayTask).Wait();
        }
        OrderLockBeforeCloseProvider.AddLock(orderId);
        return terminalWrapper.Pay(sum, merchant);
      });
      this.PaymentTask = task;
    }

    public TerminalPaymentItem(IPaymentItem payItem, ITerminalWrapper terminalWrapper, Guid orderId, string merchant = null, int delayTask = 0) {
      this.Sum = payItem.Sum;
      this.TerminalWrapper = terminalWrapper;
      this.Merchant = merchant;
      this.OrderId = orderId;

      var task = new Task<IOperationResult>(() => {
        Logger.Info(string.Format("Start payment task order {0} with delay {1}", orderId, delayTask));
        if (delayTask != 0)
        {
          Task.Delay(delayTask).Wait();
        }
        OrderLockBeforeCloseProvider.AddLock(orderId);
        // payItem.Sum is read when the task runs, while Sum keeps the value seen at construction.
        return terminalWrapper.Pay(payItem.Sum, merchant);
      });
      this.PaymentTask = task;
    }
  }
}
