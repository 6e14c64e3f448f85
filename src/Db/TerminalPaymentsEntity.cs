/*
 * Defines one TerminalPayments row and the status kept in its resultType column as an INTEGER.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;

namespace BankTerminalConnector.Db
{
    public enum PaymentOnTerminalStatus
    {
        /// <summary>
        /// An entity whose resultType was never set reads as InProcess, since 0 is the enum's
        /// default value.
        /// </summary>
        InProcess = 0,
        Success = 1,
        Failed = 2,
        NoOperation = 3,
    }

    [Table("TerminalPayments")]
    public class TerminalPaymentEntity
    {
        #region Properties


        [Key] public string Id { get; set; }

        public string orderId { get; set; }

        public string transactionId { get; set; }

        public string paymentId { get; set; }

        public decimal sum { get; set; }
        public PaymentOnTerminalStatus resultType { get; set; }


        public DateTime DateTime { get; set; }

        public string TerminalTransactionPreId { get; set; }

        public string TerminalId { get; set; }

        public string PrintData { get; set; }
        #endregion

        #region Contructors
        public TerminalPaymentEntity()
        {

        }

        /// <summary>
        /// Gives the record a new Guid key, stores both Guids as default-format text that the
        /// lookups compare against, and stamps local time; resultType stays InProcess and the
        /// terminal fields stay null.
        /// </summary>
        public TerminalPaymentEntity(Guid orderId, Guid paymentId, decimal sum)
        {
            this.Id = System.Guid.NewGuid().ToString();
            this.orderId = orderId.ToString();
            this.sum = sum;
            DateTime = DateTime.Now;
            this.paymentId = paymentId.ToString();
        }

        #endregion
    }
}
