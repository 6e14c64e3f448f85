/*
 * Contract for storing and querying terminal payment records, keyed by record Guid or by order and
 * payment Guids; DbProviderPaymentOrderResults implements it over SQLite.
 */
namespace BankTerminalConnector.Db
{
    using System;

    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Payments;

    public interface IPaymentOrderResultsProvider
    {
        Guid CreatePaymentEntity(TerminalPaymentEntity paymentOrderResultEntity);

        void EditPaymentEntity(Guid entityId, Action<TerminalPaymentEntity> actionWithPaymentEntity);

        TerminalPaymentEntity TryGetTerminalEntity(Guid orderId, Guid paymentId);

        PaymentOnTerminalStatus PaymentResult(IOrder order, IPaymentItem paymentItem);

        bool PaymentExist(Guid entityId);
    }
}
