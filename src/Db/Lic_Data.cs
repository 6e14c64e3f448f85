/*
 * Entity for a row of the LicenseData table, which DbCreator creates with matching columns; Id is
 * the text primary key.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BankTerminalConnector.Db
{
    [Table("LicenseData")]
    public class Lic_Data
    {
        [Key]
        public string Id { get; set; }

        public string SerialNumber { get; set; }

        public string Cert { get; set; }

        public DateTime CreatedDate { get; set; }

        public DateTime ExchangeDate { get; set; }

        public string Signature { get; set; }
    }
}
