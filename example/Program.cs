/*
 * Maps the T_CUSTOMER and T_ORDER tables onto field classes and runs hand-built query trees
 * through Sales, a DataContext whose provider is OracleContext. Main builds each query over
 * db.Orders.Expression, hands it to Execute and walks the returned enumerator. Single reads only
 * the first element. The new order's id comes from the last-order query, so that query must run
 * before the insert.
 */
using System;
using System.Collections;
using System.Data.DLinq;
using System.Data.DLinq.Expressions;
using System.Expressions;
using System.Query;
using System.Reflection;
using Lorsafen.Data.Linq.OracleClient;

namespace Example
{
    [Table(Name = "T_CUSTOMER")]
    public class Customer
    {
        [Column(Name = "CUSTOMER_ID", DBType = "NUMBER", Id = true)]
        public decimal CustomerId;
        [Column(Name = "NAME", DBType = "VARCHAR2")]
        public string Name;
        [Column(Name = "CITY", DBType = "VARCHAR2")]
        public string City;
    }

    [Table(Name = "T_ORDER")]
    public class Order
    {
        [Column(Name = "ORDER_ID", DBType = "NUMBER", Id = true)]
        public decimal OrderId;
        [Column(Name = "CUSTOMER_ID", DBType = "NUMBER")]
        public decimal CustomerId;
        [Column(Name = "AMOUNT", DBType = "NUMBER")]
        public decimal Amount;
        [Column(Name = "ORDERED", DBType = "DATE")]
        public DateTime Ordered;
    }

    /// <summary>The sample schema of the Oracle stand-in, served by the Oracle provider.</summary>
    [Provider(typeof(OracleContext))]
    public class Sales : DataContext
    {
        public Table<Customer> Customers;
        public Table<Order> Orders;

        public Sales(string connection) : base(connection)
        {
        }

        [StoredProcedure(Name = "COUNT_ORDERS")]
        public int CountOrders([Parameter(Name = "P_CUSTOMER_ID")] decimal customerId)
        {
            // Passes this method's own MethodInfo, whose attributes carry the procedure and
            // parameter names, followed by the argument in parameter order.
            return ExecuteStoredProcedure((MethodInfo)MethodBase.GetCurrentMethod(), customerId).ReturnValue.Value;
        }
    }

    static class Program
    {
        static void Main()
        {
            var db = new Sales("Data Source=sample.db;User Id=SALES");
            db.Log = Console.Out;
            ParameterExpression o = Expression.Parameter(typeof(Order), "o");
            // Builds the access o.<name>; each name must be a public field of Order.
            Func<string, Expression> member = name => Expression.Field(o, typeof(Order).GetField(name));

            Console.WriteLine("Orders over 100:");
            IEnumerator orders = db.Execute(QueryExpression.Where(db.Orders.Expression,
                QueryExpression.Lambda(Expression.GT(member("Amount"), Expression.Constant(100m)), o)));
            while (orders.MoveNext())
            {
                var order = (Order)orders.Current;
                Console.WriteLine("  {0} customer {1} amount {2}", order.OrderId, order.CustomerId, order.Amount);
            }

            // Sorting by OrderId descending and taking First yields the highest id. For example,
            // ids 1 to 7 give order 7, so the insert below uses id 8.
            Order last = (Order)Single(db, QueryExpression.First(QueryExpression.OrderByDescending(db.Orders.Expression,
                QueryExpression.Lambda(member("OrderId"), o))));
            Console.WriteLine("Last order: {0} on {1:d}", last.OrderId, last.Ordered);

            var item = Expression.MemberInit(Expression.New(typeof(Order)),
                Expression.Bind(typeof(Order).GetField("OrderId"), Expression.Constant(last.OrderId + 1)),
                Expression.Bind(typeof(Order).GetField("CustomerId"), Expression.Constant(3m)),
                Expression.Bind(typeof(Order).GetField("Amount"), Expression.Constant(42.5m)),
                Expression.Bind(typeof(Order).GetField("Ordered"), Expression.Constant(DateTime.Today)));
            // The null result lambda makes the command's type void; ExecuteNonQuery returns a
            // count that is printed.
            Console.WriteLine("Inserted rows: {0}", db.ExecuteNonQuery(new InsertCommand(db.Orders.Expression, item, null)));

            Console.WriteLine("Order count: {0}", Single(db, QueryExpression.Count(db.Orders.Expression)));
            Console.WriteLine("Orders of customer 3 (stored procedure): {0}", db.CountOrders(3m));
        }

        /// <summary>
        /// Advances once and returns Current. This suits First and Count, which each produce one
        /// value.
        /// </summary>
        private static object Single(Sales db, Expression query)
        {
            IEnumerator e = db.Execute(query);
            e.MoveNext();
            return e.Current;
        }
    }
}
