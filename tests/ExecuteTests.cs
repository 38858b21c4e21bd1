/*
 * Runs query expressions over the Sales context's Customers and Orders and checks how the results
 * come back: as entities, plain values and constructor-built projections, with client-side First
 * and Single, buffering of a result left open, identity caching, field conversion failures and
 * materialization events. The helpers build field access and lambdas over the shared parameters C
 * and O, drain and dispose an enumerator into a typed list, and join customers to orders into
 * OrderLine objects. The assertions rely on the seed data of Sales.NewDatabase: three customers
 * and five orders numbered 101 to 105.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.DLinq.ProviderBase;
using System.Data.OracleClient;
using System.Expressions;
using System.IO;
using System.Query;
using Lorsafen.Data.Linq.ProviderBase;
using Xunit;

namespace Tests
{
    public class ExecuteTests
    {
        /// <summary>
        /// The join's result lambda calls this constructor, so these tests read a projection built
        /// from constructor arguments rather than field bindings.
        /// </summary>
        public class OrderLine
        {
            public OrderLine(string name, decimal amount) { Name = name; Amount = amount; }
            public string Name;
            public decimal Amount;
        }

        private static readonly ParameterExpression C = Expression.Parameter(typeof(Customer), "c");
        private static readonly ParameterExpression O = Expression.Parameter(typeof(Order), "o");

        private static Expression M(ParameterExpression p, string member)
        {
            return Expression.Field(p, p.Type.GetField(member));
        }

        private static LambdaExpression L(Expression body, ParameterExpression p)
        {
            return QueryExpression.Lambda(body, p);
        }

        /// <summary>
        /// Read continues from wherever the enumerator stands, so after a MoveNext the current item
        /// is skipped, as the buffering test relies on.
        /// </summary>
        private static List<T> Read<T>(IEnumerator e)
        {
            var list = new List<T>();
            while (e.MoveNext()) list.Add((T)e.Current);
            (e as IDisposable)?.Dispose();
            return list;
        }

        // Customers joined with the given orders on CustomerId, as one OrderLine each.
        private static Expression OrderLines(Sales db, Expression orders)
        {
            Expression line = Expression.New(typeof(OrderLine).GetConstructor(new[] { typeof(string), typeof(decimal) }), M(C, "Name"), M(O, "Amount"));
            // The result lambda takes both parameters, C then O, in the order of the join's outer
            // and inner sources.
            return QueryExpression.Join(db.Customers.Expression, orders, L(M(C, "CustomerId"), C), L(M(O, "CustomerId"), O), QueryExpression.Lambda(line, C, O));
        }

        private static Expression CustomerById(Sales db, decimal id)
        {
            return QueryExpression.First(QueryExpression.Where(db.Customers.Expression, L(Expression.EQ(M(C, "CustomerId"), Expression.Constant(id)), C)));
        }

        [Fact]
        public void WhereAndOrderByReadRowsIntoEntities()
        {
            var db = new Sales(Sales.NewDatabase());
            var log = new StringWriter();
            db.Log = log;
            // Customer 1's orders above 100, ordered by amount, are expected to be 101 then 102.
            Expression where = Expression.AndAlso(Expression.EQ(M(O, "CustomerId"), Expression.Constant(1m)), Expression.GT(M(O, "Amount"), Expression.Constant(100m)));
            Expression q = QueryExpression.OrderBy(QueryExpression.Where(db.Orders.Expression, L(where, O)), L(M(O, "Amount"), O));

            List<Order> orders = Read<Order>(db.Execute(q));

            Assert.Equal(new[] { 101m, 102m }, new[] { orders[0].OrderId, orders[1].OrderId });
            Assert.Equal(1200.75m, orders[1].Amount);
            Assert.Equal(1m, orders[1].CustomerId);
            Assert.Equal(new DateTime(2024, 2, 3), orders[1].Ordered);
            Assert.Contains("T_ORDER", log.ToString());
            // Only one query reaches the database for the whole read.
            Assert.Equal(1, db.Oracle.QueryCount);
        }

        [Fact]
        public void ProjectionsCountAndJoinReadPlainValues()
        {
            var db = new Sales(Sales.NewDatabase());
            Expression names = QueryExpression.Select(QueryExpression.OrderBy(db.Customers.Expression, L(M(C, "Name"), C)), L(M(C, "Name"), C));
            Assert.Equal(new[] { "Alice Martin", "Bob Keller", "Carla Rossi" }, Read<string>(db.Execute(names)).ToArray());

            Expression count = QueryExpression.Count(db.Orders.Expression, L(Expression.EQ(M(O, "CustomerId"), Expression.Constant(1m)), O));
            // Count yields a single int, read back as a one-element sequence.
            Assert.Equal(new[] { 3 }, Read<int>(db.Execute(count)).ToArray());

            Expression big = QueryExpression.Where(db.Orders.Expression, L(Expression.GT(M(O, "Amount"), Expression.Constant(1000m)), O));
            OrderLine only = Assert.Single(Read<OrderLine>(db.Execute(OrderLines(db, big))));
            Assert.Equal("Alice Martin", only.Name);
            Assert.Equal(1200.75m, only.Amount);
        }

        [Fact]
        public void AJoinedRowLimitedSelectKeepsItsOwnRowNumWrapper()
        {
            var db = new Sales(Sales.NewDatabase());
            // The Take applies to the orders before the join, so the two lines are the two largest
            // orders, 1200.75 and 999.99, not the first two joined rows.
            Expression topTwo = QueryExpression.Take(QueryExpression.OrderByDescending(db.Orders.Expression, L(M(O, "Amount"), O)), Expression.Constant(2));
            List<OrderLine> lines = Read<OrderLine>(db.Execute(OrderLines(db, topTwo)));
            Assert.Equal(new[] { "Alice Martin 1200.75", "Bob Keller 999.99" }, lines.ConvertAll(l => l.Name + " " + l.Amount).ToArray());
        }

        [Fact]
        public void AFieldThatCannotBeReadFailsTheRead()
        {
            string cs = Sales.NewDatabase();
            var db = new Sales(cs);
            using (var conn = new OracleConnection { ConnectionString = cs })
            {
                conn.Open();
                OracleCommand cmd = conn.CreateCommand();
                // The query returns text where a decimal is asked for, and the test expects the
                // field reader to throw FormatException rather than give a default.
                cmd.CommandText = "SELECT 'n/a' AS AMOUNT";
                var reader = new OracleCompletingRowReader(db.Oracle.ConnectionManager, new DataRowReader(cmd.ExecuteReader()));
                Assert.True(reader.Read());
                Assert.Throws<FormatException>(() => reader.GetFieldReader<decimal>()(0));
            }
        }

        [Fact]
        public void FirstAndSingleRunOnTheClient()
        {
            var db = new Sales(Sales.NewDatabase());
            Expression none = QueryExpression.FirstOrDefault(db.Customers.Expression, L(Expression.EQ(M(C, "City"), Expression.Constant("Paris")), C));
            // With no match, FirstOrDefault yields one null element instead of an empty sequence.
            Assert.Equal(new Customer[] { null }, Read<Customer>(db.Execute(none)).ToArray());

            Expression two = QueryExpression.Single(db.Orders.Expression, L(Expression.EQ(M(O, "CustomerId"), Expression.Constant(2m)), O));
            // More than one order matches, and the exception comes from Execute itself, before any
            // MoveNext.
            Assert.Throws<InvalidOperationException>(() => db.Execute(two));

            Expression one = QueryExpression.SingleOrDefault(db.Customers.Expression, L(Expression.EQ(M(C, "City"), Expression.Constant("Zurich")), C));
            Assert.Equal("Bob Keller", Read<Customer>(db.Execute(one))[0].Name);
        }

        [Fact]
        public void AnOpenResultIsBufferedWhenAnotherQueryTakesTheConnection()
        {
            var db = new Sales(Sales.NewDatabase());
            IEnumerator orders = db.Execute(db.Orders.Expression);
            // The orders result is left open after one row while the customers query runs; the
            // rest of the orders must still arrive, and the connection ends closed once both are
            // done.
            Assert.True(orders.MoveNext());
            Assert.Equal(3, Read<Customer>(db.Customers.GetEnumerator()).Count);
            Assert.Equal(101m, ((Order)orders.Current).OrderId);
            Assert.Equal(new[] { 102m, 103m, 104m, 105m }, Read<Order>(orders).ConvertAll(o => o.OrderId).ToArray());
            Assert.Equal(ConnectionState.Closed, db.Connection.State);
        }

        [Fact]
        public void FirstByKeyComesFromTheIdentityCacheUnlessLookupIsOff()
        {
            var db = new Sales(Sales.NewDatabase());
            List<Customer> all = Read<Customer>(db.Customers.GetEnumerator());
            Assert.Equal(3, all.Count);
            // The third customer's null columns come back as null fields.
            Assert.Null(all[2].City);
            Assert.Null(all[2].CreditLimit);
            Assert.Equal(1, db.Oracle.QueryCount);

            // The same instance comes back with no new query, so First on the key was answered
            // from the identity cache.
            Assert.Same(all[1], Read<Customer>(db.Execute(CustomerById(db, 2m)))[0]);
            Assert.Equal(1, db.Oracle.QueryCount);

            db.Oracle.EnableCacheLookup = false;
            // With lookup off a second query runs, yet the row read still resolves to the instance
            // already tracked.
            Assert.Same(all[1], Read<Customer>(db.Execute(CustomerById(db, 2m)))[0]);
            Assert.Equal(2, db.Oracle.QueryCount);
        }

        [Fact]
        public void TranslateReadsEntitiesFromTheCallersReader()
        {
            string cs = Sales.NewDatabase();
            var db = new Sales(cs);
            using (var conn = new OracleConnection { ConnectionString = cs })
            {
                conn.Open();
                OracleCommand cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT * FROM T_CUSTOMER ORDER BY CUSTOMER_ID";
                List<Customer> customers = Read<Customer>(db.Translate(typeof(Customer), cmd.ExecuteReader()));
                Assert.Equal(new[] { "Alice Martin", "Bob Keller", "Carla Rossi" }, customers.ConvertAll(c => c.Name).ToArray());
                Assert.Equal(5000m, customers[0].CreditLimit);
                Assert.Null(customers[2].City);
            }
            // Translate reads only the caller's reader, so the context counts no query of its own.
            Assert.Equal(0, db.Oracle.QueryCount);
        }

        [Fact]
        public void EachEntityReadRaisesMaterializingThenMaterialized()
        {
            var db = new Sales(Sales.NewDatabase());
            var events = new List<string>();
            db.Oracle.EntityMaterializing += (s, e) => events.Add("ing " + ((Order)e.Instance).OrderId);
            db.Oracle.EntityMaterialized += (s, e) => events.Add("ed " + ((Order)e.Instance).OrderId);
            Read<Order>(db.Orders.GetEnumerator());
            // Materializing comes before the members are set, Materialized after.
            Assert.Equal(10, events.Count);
            // Five orders give ten events, and each Materializing handler sees an OrderId of 0,
            // the decimal default.
            Assert.Equal(new[] { "ing 0", "ed 101", "ing 0", "ed 102" }, events.GetRange(0, 4).ToArray());
        }
    }
}
