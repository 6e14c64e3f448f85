/*
 * Entity Framework context over a SQLite file, by default Terminals.db in the cash server config
 * folder, that exposes the payment and license rows; passing true makes the context dispose its
 * connection.
 */
using System.Data.Common;
using System.Data.Entity;
using System.Data.SQLite;
using System.IO;
using BankTerminalConnector.Settings;

namespace BankTerminalConnector.Db
{
    public class DatabaseContext : DbContext
    {
        public DatabaseContext()
            : base(new SQLiteConnection($@"data source={PathToDb}"), true)
        {
        }

        public DatabaseContext(string path) : base(new SQLiteConnection($@"data source={path}"), true)
        {

        }

        public DbSet<TerminalPaymentEntity> TerminalPayments { get; set; }

        public DbSet<Lic_Data> LicData { get; set; }

        /// <summary>
        /// Computed once, when the type is first used.
        /// </summary>
        public static readonly string PathToDb =
          Path.Combine(BankConnectorPlugin.pathToCashserverConfigFolder, "Terminals.db");
    }
}
