/*
 * Tests the Sales stored procedure wrappers against the database from NewDatabase. There a
 * procedure is a row in STANDIN_PROCEDURES that holds its SQL, and Exec inserts that row or more
 * data through a separate connection. The context's log is then read to count how many times each
 * procedure ran.
 */
using System;
using System.Collections.Generic;
using System.Data.DLinq;
using System.Data.OracleClient;
using System.IO;
using System.Reflection;
using Xunit;

namespace Tests
{
    public class StoredProcedureTests
    {
        // Runs SQL on the stand-in database of connectionString (creating it with the sample schema).
        private static void Exec(string connectionString, string sql)
        {
            // The connection is closed in finally, even when the command throws.
            var connection = new OracleConnection { ConnectionString = connectionString };
            connection.Open();
            try { OracleCommand c = connection.CreateCommand(); c.CommandText = sql; c.ExecuteNonQuery(); }
            finally { connection.Close(); }
        }

        private static int Count(string text, string part)
        {
            // k matches split the text into k+1 pieces: "aXbXc" split on "X" gives three pieces,
            // so the count is 2; text without a match counts 0.
            return text.Split(new[] { part }, StringSplitOptions.None).Length - 1;
        }

        [Fact]
        public void IntFormRunsAtOnceAndReadsReturnValueAndRefParameter()
        {
            string cs = Sales.NewDatabase();
            // Result columns named RETURN_VALUE and P_TOTAL give the return value and the new ref
            // value; :P_TOTAL reads the value passed in.
            Exec(cs, "INSERT INTO STANDIN_PROCEDURES VALUES ('ORDER_TOTAL', 'SELECT COUNT(*) AS RETURN_VALUE, :P_TOTAL + SUM(AMOUNT) AS P_TOTAL FROM T_ORDER WHERE CUSTOMER_ID = :P_CUSTOMER_ID;')");
            var db = new Sales(cs);
            var log = new StringWriter();
            db.Log = log;
            decimal total = 1000m;

            // Customer 2 has two orders, so the count returned is 2, and total becomes 1000 +
            // 80.20 + 999.99 = 2080.19.
            Assert.Equal(2, db.OrderTotal(2m, ref total));
            Assert.Equal(1000m + 80.20m + 999.99m, total);
            // The log shows P_TOTAL as it was passed in (1000), not the value read back.
            Assert.Contains("Execute stored procedure: ORDER_TOTAL(P_CUSTOMER_ID=2, P_TOTAL=1000)", log.ToString());
        }

        [Fact]
        public void SequenceFormRunsEachTimeItIsEnumerated()
        {
            string cs = Sales.NewDatabase();
            var db = new Sales(cs);
            var log = new StringWriter();
            db.Log = log;
            IEnumerable<Order> orders = db.GetOrders(2m);
            // Calling GetOrders alone runs nothing: the log has no entry yet.
            Assert.Equal(0, Count(log.ToString(), "Execute stored procedure: GET_ORDERS(P_CUSTOMER_ID=2)"));

            var first = new List<decimal>();
            foreach (Order o in orders) first.Add(o.OrderId);
            // This row is inserted between the two enumerations, so only the second run can see
            // order 106.
            Exec(cs, "INSERT INTO T_ORDER VALUES (106, 2, 10, '2024-04-01 00:00:00')");
            var second = new List<Order>(orders);

            Assert.Equal(new[] { 103m, 105m }, first.ToArray());
            Assert.Equal(new[] { 103m, 105m, 106m }, second.ConvertAll(o => o.OrderId).ToArray());
            Assert.Equal(999.99m, second[1].Amount);
            // Two enumerations give two log entries, one for each run.
            Assert.Equal(2, Count(log.ToString(), "Execute stored procedure: GET_ORDERS(P_CUSTOMER_ID=2)"));
        }

        [Fact]
        public void MultipleResultReadsOneSetAfterAnother()
        {
            string cs = Sales.NewDatabase();
            Exec(cs, "INSERT INTO STANDIN_PROCEDURES VALUES ('CUSTOMER_AND_ORDERS', 'SELECT * FROM T_CUSTOMER WHERE CUSTOMER_ID = :P_CUSTOMER_ID; "
                + "SELECT ORDER_ID, CUSTOMER_ID, AMOUNT, ORDERED FROM T_ORDER WHERE CUSTOMER_ID = :P_CUSTOMER_ID ORDER BY ORDER_ID;')");
            var db = new Sales(cs);
            // Disposing the result ends the reading; the sets are read in the order the procedure
            // returns them, customers first, then orders.
            using (StoredProcedureMultipleResult result = db.CustomerAndOrders(1m))
            {
                // Assert.Single fails unless there is exactly one customer, and returns it.
                Customer customer = Assert.Single(new List<Customer>(result.GetResults<Customer>()));
                var orders = new List<Order>(result.GetResults<Order>());

                Assert.Equal("Alice Martin", customer.Name);
                Assert.Equal(5000m, customer.CreditLimit);
                Assert.Equal(new[] { 101m, 102m, 104m }, orders.ConvertAll(o => o.OrderId).ToArray());
                Assert.Equal(new DateTime(2024, 2, 3), orders[1].Ordered);
            }
        }

        [Fact]
        public void WrongArgumentsAndUnmappedMethodsAreRefused()
        {
            var db = new Sales(Sales.NewDatabase());
            MethodInfo getOrders = typeof(Sales).GetMethod("GetOrders");

            // Two arguments for the single parameter, and an int where a decimal is declared, are
            // both refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => db.Oracle.ExecuteStoredProcedure(getOrders, 1m, 2m));
            Assert.Throws<ArgumentException>(() => db.Oracle.ExecuteStoredProcedure(getOrders, 1));
            // NewDatabase has no StoredProcedure attribute, so it is refused with
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => db.Oracle.ExecuteStoredProcedure(typeof(Sales).GetMethod("NewDatabase")));
        }
    }
}
