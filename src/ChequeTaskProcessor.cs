/*
 * Implements the cheque task processor hooks for the cash register's cheque, session, pay-in,
 * pay-out and X/Z report operations. Only the two cheque hooks do anything, and all they do is
 * write a log line. BeforeDoCheckAction returns a new default BeforeDoCheckActionResult, and every
 * other hook is empty.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;

namespace BankTerminalConnector {
  class ChequeTaskProcessor : IChequeTaskProcessor
  {
    /// <summary>
    /// Always reports this processor as the primary one.
    /// </summary>
    public bool IsPrimary => true;

    public void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager) {
      // Only logs; the posted result and the device are not inspected.
      Logger.Info("AfterDoCheckAction");
    }

    public void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager) {
    }

    public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager) {
    }

    public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager) {
    }

    public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager) {
    }

    public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager) {
    }

    public BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager) {
      Logger.Info("BeforeDoCheckAction");
      // A freshly constructed result with none of its members set here.
      return new BeforeDoCheckActionResult();
    }

    public void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager) {
    }

    public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager) {
    }

    /// <summary>
    /// sumToPayOut is passed by ref but never assigned, so the requested pay-out sum is left as the
    /// caller gave it.
    /// </summary>
    public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager) {
    }

    public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager) {
    }

    public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager) {
    }
  }
}
