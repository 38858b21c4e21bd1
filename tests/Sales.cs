using System;
using System.Data.DLinq;
using System.IO;
using Lorsafen.Data.Linq.OracleClient;

namespace Tests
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

        public OracleContext Oracle { get { return (OracleContext)Provider; } }

        // A new stand-in database file: the stand-in gives it the sample schema on first open.
        public static string NewDatabase()
        {
            return "Data Source=" + Path.Combine(Path.GetTempPath(), "sales-" + Guid.NewGuid().ToString("N") + ".db") + ";User Id=SALES";
        }
    }
}
