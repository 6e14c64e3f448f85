/*
 * Creates the TerminalPayments and LicenseData tables in the SQLite file at
 * DatabaseContext.PathToDb, with the columns the entity classes map. Both statements use IF NOT
 * EXISTS, so repeated calls leave existing tables and their rows untouched, and an existing table
 * with different columns is not altered.
 */
using System.Data.SQLite;


namespace BankTerminalConnector.Db
{
    class DbCreator
    {
        public static void InitilizeDB(string pathToDb)
        {
            using (var connection = new SQLiteConnection("Data Source=" + DatabaseContext.PathToDb + "; Version=3;"))
            {
                var intitializeDb = @"CREATE TABLE IF NOT EXISTS ""TerminalPayments"" (
""Id""	TEXT,
""orderId""	TEXT,
""transactionId""	TEXT,
""paymentId""	TEXT,
""TerminalTransactionPreId""	TEXT,
""sum""	REAL,
""DateTime""	DATETIME,
""resultType""	INTEGER,
""TerminalId""	TEXT,
""PrintData""	TEXT,
PRIMARY KEY(""Id""));";

                var initializeLicenseTable = @"CREATE TABLE IF NOT EXISTS ""LicenseData"" (
""Id""	TEXT,
""SerialNumber""	TEXT,
""Cert""	TEXT,
""Signature""	TEXT,
""CreatedDate""	DATETIME,
""ExchangeDate""	DATETIME,
PRIMARY KEY(""Id""));";

                var command = new SQLiteCommand(intitializeDb, connection);

                // Open must come before both ExecuteNonQuery calls, because the two commands share
                // this connection.
                connection.Open();

                command.ExecuteNonQuery();

                var licenceTableCommand = new SQLiteCommand(initializeLicenseTable, connection);
                licenceTableCommand.ExecuteNonQuery();

                connection.Close();
            }
        }
    }
}
