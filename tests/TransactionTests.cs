/*
 * Checks that inserts made through the Sales context follow a local transaction or an ambient
 * TransactionScope. Insert issues an InsertCommand for one order, and Count reads the number of
 * orders through a Count query. The sample database already has five orders, so six at the end
 * means exactly one insert was kept.
 */
using System;
using System.Collections;
using System.Data.DLinq.Expressions;
using System.Data.OracleClient;
using System.Expressions;
using System.Query;
using System.Transactions;
using Xunit;

namespace Tests
{
    public class TransactionTests
    {
        private static int Insert(Sales db, decimal id)
        {
            // Only OrderId and CustomerId are set; the other fields stay at their defaults.
            var item = Expression.MemberInit(Expression.New(typeof(Order)),
                Expression.Bind(typeof(Order).GetField("OrderId"), Expression.Constant(id)),
                Expression.Bind(typeof(Order).GetField("CustomerId"), Expression.Constant(1m)));
            return db.ExecuteNonQuery(new InsertCommand(db.Orders.Expression, item, null));
        }

        private static int Count(Sales db)
        {
            // Execute returns an enumerator, so MoveNext must run before Current holds the single
            // count.
            IEnumerator e = db.Execute(QueryExpression.Count(db.Orders.Expression));
            e.MoveNext();
            return (int)e.Current;
        }

        [Fact]
        public void LocalTransactionCommitsOrRollsBack()
        {
            var conn = new OracleConnection { ConnectionString = Sales.NewDatabase() };
            conn.Open();
            // The context is built from the transaction, so it uses that transaction's connection
            // and sets LocalTransaction.
            var db = new Sales(conn.BeginTransaction());
            Insert(db, 201m);
            ((OracleTransaction)db.LocalTransaction).Commit();
            // After the commit, a new transaction on the same connection is set for the second
            // insert.
            db.LocalTransaction = conn.BeginTransaction();
            Insert(db, 202m);
            db.LocalTransaction.Rollback();
            // Cleared so the count below runs outside any transaction.
            db.LocalTransaction = null;
            // Five sample orders plus 201; 202 was rolled back.
            Assert.Equal(6, Count(db));
        }

        [Fact]
        public void LocalTransactionOfAnotherConnectionIsRefused()
        {
            var db = new Sales(Sales.NewDatabase());
            var other = new OracleConnection { ConnectionString = Sales.NewDatabase() };
            other.Open();
            // Assert.Throws checks the exact type, so the refusal is a plain Exception with this
            // message.
            Assert.Equal("Transaction does not match connection", Assert.Throws<Exception>(() => db.LocalTransaction = other.BeginTransaction()).Message);
        }

        // A context opened from a string carries enlist=false, so the manager enlists the connection
        // itself; a connection without it is enlisted by the client when the manager opens it.
        [Theory]
        [InlineData(true, false)]
        [InlineData(false, false)]
        [InlineData(false, true)]
        public void AmbientTransactionCommitsOrRollsBack(bool localTransactionsOnly, bool fromConnection)
        {
            string cs = Sales.NewDatabase();
            var db = fromConnection ? new Sales(new OracleConnection { ConnectionString = cs }) : new Sales(cs);
            // Each InlineData row runs once with and once without LocalTransactionsOnly, with the
            // context built from a string or from a connection.
            db.Oracle.LocalTransactionsOnly = localTransactionsOnly;
            var log = new System.IO.StringWriter();
            db.Log = log;
            var outcomes = new ArrayList();
            // Records the final status of each ambient transaction in the order it completes.
            db.Oracle.TransactionCompleted += (s, e) => outcomes.Add(e.Transaction.TransactionInformation.Status);
            using (var scope = new TransactionScope())
            {
                Insert(db, 201m);
                // Complete makes the first scope commit; the second scope is disposed without it,
                // so it aborts.
                scope.Complete();
            }
            using (new TransactionScope())
            {
                Insert(db, 202m);
            }
            // Only 201 is kept, so five sample orders plus one.
            Assert.Equal(6, Count(db));
            Assert.Equal(new object[] { TransactionStatus.Committed, TransactionStatus.Aborted }, outcomes.ToArray());
            // Only the promotable shim of LocalTransactionsOnly runs a local transaction of its own.
            Assert.Equal(localTransactionsOnly, log.ToString().Contains("Commit Local Transaction") && log.ToString().Contains("Rollback Local Transaction"));
        }
    }
}
