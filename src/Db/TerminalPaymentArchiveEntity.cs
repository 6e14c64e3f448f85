/*
 * Maps a single PrintData column of a table named PaymentsArchived.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;

namespace BankTerminalConnector.Db
{
    [Table("PaymentsArchived")]
    public class TerminalPaymentArchiveEntity
    {
        #region Properties
        public string PrintData { get; set; }
        #endregion
    }

}
