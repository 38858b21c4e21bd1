/*
 * Checks that a Sales context can be built from a connection string, an OracleConnection or an
 * OracleTransaction, and that it refuses other arguments and an OracleContext used before
 * initialization.
 */
using System;
using System.Data;
using System.Data.OracleClient;
using Lorsafen.Data.Linq.OracleClient;
using Xunit;

namespace Tests
{
    public class ContextTests
    {
        [Fact]
        public void OpensFromAStringAConnectionOrATransaction()
        {
            string cs = Sales.NewDatabase();
            var fromString = new Sales(cs);
            // Built from a string, the context's connection carries enlist=false, yet a string
            // that sets enlist=true keeps it.
            Assert.Contains("enlist=false", fromString.Connection.ConnectionString);
            Assert.Null(fromString.LocalTransaction);
            Assert.Contains("enlist=true", new Sales(cs + ";enlist=true").Connection.ConnectionString);

            var conn = new OracleConnection();
            conn.ConnectionString = cs;
            Assert.Same(conn, new Sales(conn).Connection);

            // The connection is opened before the transaction is begun on it, and the context then
            // takes both the transaction and its connection.
            conn.Open();
            OracleTransaction tx = conn.BeginTransaction();
            var fromTransaction = new Sales(tx);
            Assert.Same(conn, fromTransaction.Connection);
            Assert.Same(tx, fromTransaction.LocalTransaction);
            tx.Rollback();
            conn.Close();
        }

        [Fact]
        public void RefusesOtherConnectionsAndUseBeforeInitialize()
        {
            Assert.Throws<ArgumentNullException>(() => new Sales(42));
            Assert.Throws<ArgumentNullException>(() => new Sales(null));
            var context = new OracleContext();
            Assert.Equal("OracleContext is not initialized", Assert.Throws<Exception>(() => context.Log).Message);
            Assert.Throws<Exception>(() => context.GetQueryText(null));
        }
    }
}
