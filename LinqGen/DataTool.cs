/*
 * Reads Oracle table metadata and classifies column data types. GetAllTables opens a connection
 * from the LinqGenConnectionString setting, runs the table-listing query for the configured owner
 * and hands back an open reader. IsNumericType judges a type name by its prefix.
 */
using System;
using System.Configuration;
using System.Data;
using LinqGen.Resources;
using Oracle.DataAccess.Client;

namespace LinqGen
{
    sealed class DataTool
    {
        /// <summary>
        /// Read once, when the class is first used; a missing DatabaseOwner setting leaves this
        /// null, which GetAllTables treats as an empty owner.
        /// </summary>
        private static string owner = ConfigurationManager.AppSettings["DatabaseOwner"];

        public static IDataReader GetAllTables()
        {
            var conn = new OracleConnection(ConfigurationManager.ConnectionStrings["LinqGenConnectionString"].ConnectionString);
            try
            {
                conn.Open();
                // The owner fills the query's first format slot, with each single quote doubled so
                // it stays inside a quoted SQL literal.
                string query = string.Format(OracleQueries.SelectAllTables, (owner ?? string.Empty).Replace("'", "''"));
                using (var cmd = new OracleCommand(query, conn))
                {
                    // CloseConnection ties the connection to the returned reader, so the caller
                    // must close or dispose the reader to release the connection.
                    return cmd.ExecuteReader(CommandBehavior.CloseConnection);
                }
            }
            catch
            {
                // On failure no reader exists to close the connection, so it is closed here before
                // the exception is rethrown unchanged.
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                throw;
            }
        }

        /// <summary>
        /// Works by exclusion: any type not starting with a listed prefix counts as numeric.
        /// "NUMBER(10,2)" and "FLOAT" give true, while "TIMESTAMP(6)" matches "TIME" and "LONG RAW"
        /// matches "LONG", so both give false.
        /// </summary>
        public static bool IsNumericType(string dataType)
        {
            return !dataType.StartsWith("VARCHAR", StringComparison.InvariantCultureIgnoreCase) &&
                   !dataType.StartsWith("NVARCHAR", StringComparison.InvariantCultureIgnoreCase) &&
                   !dataType.StartsWith("CHAR", StringComparison.InvariantCultureIgnoreCase) &&
                   !dataType.StartsWith("NCHAR", StringComparison.InvariantCultureIgnoreCase) &&
                   !dataType.StartsWith("CLOB", StringComparison.InvariantCultureIgnoreCase) &&
                   !dataType.StartsWith("NCLOB", StringComparison.InvariantCultureIgnoreCase) &&
                   !dataType.StartsWith("BLOB", StringComparison.InvariantCultureIgnoreCase) &&
                   !dataType.StartsWith("BFILE", StringComparison.InvariantCultureIgnoreCase) &&
                   !dataType.StartsWith("RAW", StringComparison.InvariantCultureIgnoreCase) &&
                   !dataType.StartsWith("LONG", StringComparison.InvariantCultureIgnoreCase) &&
                   !dataType.StartsWith("ROWID", StringComparison.InvariantCultureIgnoreCase) &&
                   !dataType.StartsWith("DATE", StringComparison.InvariantCultureIgnoreCase) &&
                   !dataType.StartsWith("TIME", StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
