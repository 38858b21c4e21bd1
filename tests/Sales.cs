/*
 * Mapped entity classes and the Sales data context shared by all the tests. The Provider attribute
 * makes OracleContext the provider, and Oracle exposes it with that type. Each stored procedure
 * wrapper passes its own MethodInfo and arguments to ExecuteStoredProcedure, where the attributes
 * supply the procedure and parameter names. NewDatabase gives every caller a database file of its
 * own.
 */
using System;
using System.Collections.Generic;
using System.Data.DLinq;
using System.IO;
using System.Reflection;
using Lorsafen.Data.Linq.OracleClient;

namespace Tests
{
    /// <summary>
    /// Column Name is the database column, and the field name becomes the alias the query text uses
    /// for it.
    /// </summary>
    [Table(Name = "T_CUSTOMER")]
    public class Customer
    {
        [Column(Name = "CUSTOMER_ID", DBType = "NUMBER", Id = true)]
        public decimal CustomerId;
        [Column(Name = "NAME", DBType = "VARCHAR2")]
        public string Name;
        [Column(Name = "CITY", DBType = "VARCHAR2")]
        public string City;
        /// <summary>
        /// Nullable, so the credit limit can read back as null.
        /// </summary>
        [Column(Name = "CREDIT_LIMIT", DBType = "NUMBER")]
        public decimal? CreditLimit;
        [Column(Name = "CREATED", DBType = "DATE")]
        public DateTime Created;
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

    [Provider(typeof(OracleContext))]
    public class Sales : DataContext
    {
        public Table<Customer> Customers;
        public Table<Order> Orders;

        public Sales(object connection) : base(connection)
        {
        }

        /// <summary>
        /// This cast only holds because the Provider attribute on Sales names OracleContext.
        /// </summary>
        public OracleContext Oracle { get { return (OracleContext)Provider; } }

        // Stored procedures: ORDER_TOTAL and CUSTOMER_AND_ORDERS are inserted by the tests that call them.
        [StoredProcedure(Name = "ORDER_TOTAL")]
        public int OrderTotal([Parameter(Name = "P_CUSTOMER_ID")] decimal customerId, [Parameter(Name = "P_TOTAL")] ref decimal total)
        {
            // GetCurrentMethod passes this very method, so its attributes name the procedure;
            // total goes in as a value and is copied back below from the result.
            StoredProcedureResult r = ExecuteStoredProcedure((MethodInfo)MethodBase.GetCurrentMethod(), customerId, total);
            total = (decimal)r.GetParameterValue(2);   // the provider's parameters: RETURN_VALUE, P_CUSTOMER_ID, P_TOTAL
            return r.ReturnValue.Value;
        }

        [StoredProcedure(Name = "GET_ORDERS")]
        public IEnumerable<Order> GetOrders([Parameter(Name = "P_CUSTOMER_ID")] decimal customerId)
        {
            // The result is cast to the wrapper's return type; the tests show the sequence runs
            // the procedure again on each enumeration.
            return (IEnumerable<Order>)ExecuteStoredProcedure((MethodInfo)MethodBase.GetCurrentMethod(), customerId);
        }

        [StoredProcedure(Name = "CUSTOMER_AND_ORDERS"), ResultType(typeof(Customer)), ResultType(typeof(Order))]
        public StoredProcedureMultipleResult CustomerAndOrders([Parameter(Name = "P_CUSTOMER_ID")] decimal customerId)
        {
            // The two ResultType attributes list, in order, the row types of the result sets the
            // procedure returns.
            return (StoredProcedureMultipleResult)ExecuteStoredProcedure((MethodInfo)MethodBase.GetCurrentMethod(), customerId);
        }

        // A new stand-in database file: the stand-in gives it the sample schema on first open.
        public static string NewDatabase()
        {
            // A new GUID file name per call keeps each test's rows and inserted procedures apart.
            return "Data Source=" + Path.Combine(Path.GetTempPath(), "sales-" + Guid.NewGuid().ToString("N") + ".db") + ";User Id=SALES";
        }
    }
}
