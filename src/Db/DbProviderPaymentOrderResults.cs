/*
 * Stores and reads terminal payment records through a fresh DatabaseContext per call, so no entity
 * stays tracked between calls. Orders, payments and records are matched by Guid text from
 * Guid.ToString(), the same format the TerminalPaymentEntity constructor writes. The create and
 * edit methods catch exceptions, log the whole inner-exception chain through LogException and
 * return without rethrowing; the read methods let exceptions propagate.
 */
namespace BankTerminalConnector.Db
{
    using System;
    using System.Linq;

    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Payments;

    public class DbProviderPaymentOrderResults : IPaymentOrderResultsProvider
    {
        /// <summary>
        /// Loads the record by key, lets the callback change it while it is tracked, then saves
        /// those changes. A missing record skips the callback, and any failure, including one
        /// thrown by the callback, is only logged.
        /// </summary>
        public void EditPaymentEntity(Guid entityId, Action<TerminalPaymentEntity> actionWithPaymentEntity)
        {
            try
            {
                using (var dataBaseContext = new DatabaseContext())
                {
                    var paymentResultEntity = dataBaseContext.TerminalPayments.Find(entityId.ToString());
                    if (paymentResultEntity != null)
                    {
                        actionWithPaymentEntity(paymentResultEntity);
                    }
                    dataBaseContext.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                this.LogException(ex);
            }
        }

        public PaymentOnTerminalStatus PaymentResult(IOrder order, IPaymentItem paymentItem)
        {
            using(var context = new DatabaseContext())
            {
                var payment = context.TerminalPayments.FirstOrDefault(p => p.paymentId == paymentItem.Id.ToString() && p.orderId == order.Id.ToString());

                // With no matching row the result is NoOperation, so callers cannot tell a missing
                // record from one stored as NoOperation.
                return payment == null ? PaymentOnTerminalStatus.NoOperation : payment.resultType;
            }
        }

        public Guid CreatePaymentEntity(TerminalPaymentEntity paymentOrderResultEntity)
        {
            try
            {
                using (var dataBaseContext = new DatabaseContext())
                {
                    var entity = dataBaseContext.TerminalPayments.Add(paymentOrderResultEntity);
                    dataBaseContext.SaveChanges();
                    // Add returns the same instance, so Id is the caller's own value; on any
                    // failure the method returns Guid.Empty instead.
                    return Guid.Parse(entity.Id);
                }
            }
            catch (Exception ex)
            {
                this.LogException(ex);
                return Guid.Empty;
            }
        }

        public bool PaymentExist(Guid entityId)
        {
            using (var dataBaseContext = new DatabaseContext())
            {
                return dataBaseContext.TerminalPayments.Find(entityId.ToString()) != null;
            }
        }

        /// <summary>
        /// Returns null when nothing matches; the entity comes back detached, so changing it saves
        /// nothing unless EditPaymentEntity is used.
        /// </summary>
        public TerminalPaymentEntity TryGetTerminalEntity(Guid orderId, Guid paymentId)
        {
            using (var dataBasecontext = new DatabaseContext())
            {
                return dataBasecontext.TerminalPayments.FirstOrDefault(p => p.orderId == orderId.ToString() && p.paymentId == paymentId.ToString());
            }
        }

        private void LogException(Exception ex)
        {
            Logger.Info(ex.Message + " " + ex.StackTrace);
            if (ex.Data != null && ex.Data.Count > 0)
            {
                foreach (var item in ex.Data.Values)
                {
                    Logger.Info($"Data {item} {ex.Data.Values}");
                }
            }

            if (ex.InnerException != null)
            {
                this.LogException(ex.InnerException);
            }
        }
    }
}
