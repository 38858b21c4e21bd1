/*
 * Runs insert, update and delete commands built as expression trees over the Sales context's
 * Customers table, checking the counts they return, the SQL they log, the rows they leave, the
 * refusal of a source that is not a plain table and the PL/SQL text of an insert that reads a
 * value back. Helpers M, L, Is and Set build field access, lambdas, equality tests and field
 * bindings over the shared parameter C, and Insert combines them into one new customer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.DLinq.Expressions;
using System.Expressions;
using System.IO;
using System.Query;
using Xunit;

namespace Tests
{
    public class CommandTests
    {
        /// <summary>
        /// M and L share this one instance, so each lambda's body refers to the parameter the
        /// lambda declares.
        /// </summary>
        private static readonly ParameterExpression C = Expression.Parameter(typeof(Customer), "c");

        private static Expression M(string member) { return Expression.Field(C, typeof(Customer).GetField(member)); }
        private static LambdaExpression L(Expression body) { return QueryExpression.Lambda(body, C); }
        private static Expression Is(string member, object value) { return Expression.EQ(M(member), Expression.Constant(value)); }
        private static MemberAssignment Set(string member, object value) { return Expression.Bind(typeof(Customer).GetField(member), Expression.Constant(value)); }

        private static InsertCommand Insert(Sales db, decimal id, string name, LambdaExpression result)
        {
            Expression item = Expression.MemberInit(Expression.New(typeof(Customer)),
                Set("CustomerId", id), Set("Name", name), Set("City", "Oslo"), Set("Created", new DateTime(2024, 5, 6)));
            return new InsertCommand(db.Customers.Expression, item, result);
        }

        [Fact]
        public void InsertUpdateAndDeleteChangeRowsAndReturnTheirCount()
        {
            var db = new Sales(Sales.NewDatabase());
            var log = new StringWriter();
            db.Log = log;
            Assert.Equal(1, db.ExecuteNonQuery(Insert(db, 4m, "Dan", null)));
            Assert.Equal(1, db.ExecuteNonQuery(Insert(db, 5m, "Eve", null)));
            // Both new rows are in Oslo; the Check keeps Dan's alone.
            Expression oslo = QueryExpression.Where(db.Customers.Expression, L(Is("City", "Oslo")));
            // In the logged SQL both filters are ANDed into the WHERE clause, and their constants
            // take :p0 and :p1 before the new city takes :p2, although SET comes first in the
            // text.
            Assert.Equal(1, db.ExecuteNonQuery(new UpdateCommand(oslo, L(Is("Name", "Dan")), new[] { Set("City", "Bergen") }, null)));
            Assert.Equal(1, db.ExecuteNonQuery(new DeleteCommand(QueryExpression.Where(db.Customers.Expression, L(Is("CustomerId", 5m))))));
            Assert.Contains("UPDATE T_CUSTOMER\nSET CITY = :p2\nWHERE (CITY = :p0) AND (NAME = :p1)", log.ToString().Replace("\r\n", "\n"));

            var rows = new List<Customer>();
            IEnumerator e = db.Execute(QueryExpression.OrderBy(db.Customers.Expression, L(M("CustomerId"))));
            while (e.MoveNext()) rows.Add((Customer)e.Current);
            // After adding 4 and 5 and deleting 5, the ordered ids show the fresh database started
            // with customers 1 to 3.
            Assert.Equal(new[] { 1m, 2m, 3m, 4m }, rows.ConvertAll(c => c.CustomerId).ToArray());
            Assert.Equal("Dan", rows[3].Name);
            Assert.Equal("Bergen", rows[3].City);
            Assert.Equal(new DateTime(2024, 5, 6), rows[3].Created);
        }

        [Fact]
        public void DeleteOverASourceThatIsNotASimpleTableIsRefused()
        {
            var db = new Sales(Sales.NewDatabase());
            Expression firstTwo = QueryExpression.Take(db.Customers.Expression, Expression.Constant(2));
            Exception ex = Assert.Throws<Exception>(() => db.ExecuteNonQuery(new DeleteCommand(firstTwo)));
            Assert.Equal("Cannot delete types of Tests.Customer", ex.Message);
            // A query count of zero shows the refusal comes before any SQL is sent.
            Assert.Equal(0, db.Oracle.QueryCount);
        }

        [Fact]
        public void InsertWithAResultReadsTheRowBackByItsIdentityInAPlSqlBlock()
        {
            var db = new Sales(Sales.NewDatabase());
            // The readback reuses :p0, the inserted CustomerId, to find the row, and OPEN :p4 FOR
            // returns the selected Name through a cursor bound to the next parameter number.
            Assert.Equal("BEGIN INSERT INTO T_CUSTOMER ( CUSTOMER_ID, NAME, CITY, CREATED ) VALUES ( :p0, :p1, :p2, :p3 ) ; "
                + "OPEN :p4 FOR SELECT A0.NAME\nFROM T_CUSTOMER A0\nWHERE A0.CUSTOMER_ID = :p0; END;",
                db.GetQueryText(Insert(db, 4m, "Dan", L(M("Name")))).Replace("\r\n", "\n"));
        }
    }
}
