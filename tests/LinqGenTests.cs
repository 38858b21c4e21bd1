/*
 * Runs the built LinqGen tool against a freshly made SQLite file and checks the C# classes it
 * writes. RunLinqGen builds a new folder and creates sample.db there from the given schema text.
 * It then finds LinqGen.dll next to the tests' own build output, using the same configuration, and
 * runs it with dotnet in that folder. Each test then reads the files in the Generated subfolder
 * and checks their table and column attributes and their field names and types.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Tests
{
    public class LinqGenTests
    {
        // Runs the built LinqGen in a new folder holding the stand-in database sample.db, as its
        // App.config names it, and returns the folder the classes were written to.
        private static string RunLinqGen(string schema)
        {
            // A new GUID-named folder per call means two runs never share a sample.db or a
            // Generated folder.
            string dir = Path.Combine(Path.GetTempPath(), "linqgen-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            using (var conn = new SqliteConnection("Data Source=" + Path.Combine(dir, "sample.db")))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // The whole schema string is one command text, so a schema of several
                    // semicolon-separated CREATE TABLE statements goes in through one
                    // ExecuteNonQuery.
                    cmd.CommandText = schema;
                    cmd.ExecuteNonQuery();
                }
            }
            // Clearing the pools closes the pooled connection that would otherwise still hold
            // sample.db open when LinqGen opens it.
            SqliteConnection.ClearAllPools();
            string bin = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            // For a base directory such as …/bin/Debug/net10.0, the trimmed path's parent is
            // …/bin/Debug, so config becomes "Debug" and LinqGen is looked up in the same
            // configuration.
            string config = Path.GetFileName(Path.GetDirectoryName(bin));
            string exe = Path.GetFullPath(Path.Combine(bin, "..", "..", "..", "..", "LinqGen", "bin", config, "net10.0", "LinqGen.dll"));
            var start = new ProcessStartInfo("dotnet", "\"" + exe + "\"") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(start))
            {
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                // stdout and stderr together become the failure message, so a nonzero exit shows
                // what the tool printed.
                Assert.True(p.ExitCode == 0, output);
            }
            return Path.Combine(dir, "Generated");
        }

        [Fact]
        public void WritesOneMappedClassPerTable()
        {
            string output = RunLinqGen(
                "CREATE TABLE T_CUSTOMER (CUSTOMER_ID NUMBER(10) NOT NULL PRIMARY KEY, FULL_NAME VARCHAR2(50), CREDIT_LIMIT NUMBER(12,2), CREATED DATE);" +
                "CREATE TABLE T_PURCHASE_ORDER (ORDER_ID NUMBER(10) NOT NULL PRIMARY KEY, CUSTOMER_ID NUMBER(10) REFERENCES T_CUSTOMER(CUSTOMER_ID));");

            // The names are sorted ordinally because GetFiles gives no order, and the exact array
            // also proves that nothing beyond one file per table was written.
            Assert.Equal(new[] { "Customer.cs", "PurchaseOrder.cs" }, Sorted(Array.ConvertAll(Directory.GetFiles(output), f => Path.GetFileName(f))));
            string customer = File.ReadAllText(Path.Combine(output, "Customer.cs"));
            Assert.Contains("[Table(Name = \"T_CUSTOMER\")]", customer);
            Assert.Contains("public class Customer", customer);
            // Removing '\r' lets the two-line attribute-and-field check pass with either line
            // ending; NUMBER(10) maps to Decimal, while NUMBER(12,2) maps to Double.
            Assert.Contains("[Column(Name = \"CUSTOMER_ID\", DBType = \"NUMBER\", Id = true)]\n    public Decimal CustomerId;", customer.Replace("\r", ""));
            Assert.Contains("[Column(Name = \"FULL_NAME\", DBType = \"VARCHAR2\")]\n    public String FullName;", customer.Replace("\r", ""));
            Assert.Contains("public Double CreditLimit;", customer);
            Assert.Contains("public DateTime Created;", customer);
            string order = File.ReadAllText(Path.Combine(output, "PurchaseOrder.cs"));
            // The same column name as a plain foreign key gets no Id = true.
            Assert.Contains("[Column(Name = \"CUSTOMER_ID\", DBType = \"NUMBER\")]\n    public Decimal CustomerId;", order.Replace("\r", ""));
        }

        [Fact]
        public void DictionaryPrefixIsDroppedFromTheClassName()
        {
            // The D_ prefix goes the same way as T_: D_ORDER_STATUS becomes class OrderStatus,
            // while the Table attribute keeps the full table name.
            string output = RunLinqGen("CREATE TABLE D_ORDER_STATUS (CODE VARCHAR2(3) NOT NULL PRIMARY KEY);");

            string status = File.ReadAllText(Path.Combine(output, "OrderStatus.cs"));
            Assert.Contains("[Table(Name = \"D_ORDER_STATUS\")]", status);
            Assert.Contains("public String Code;", status);
        }

        private static string[] Sorted(string[] names)
        {
            // The array is sorted in place and the same instance is returned.
            Array.Sort(names, StringComparer.Ordinal);
            return names;
        }
    }
}
