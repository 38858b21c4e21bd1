/*
 * Builds query expression trees by hand over the Sales context and checks the Oracle SQL text it
 * produces and the values bound to its parameters. Every test composes lambdas over the one
 * parameter c with Field, Lambda and CityIs. Sql normalizes line endings before the exact
 * comparison, and Values runs the same translation to list the bound values by parameter number.
 */
using System;
using System.Data.DLinq.ProviderBase;
using System.Expressions;
using System.Linq;
using System.Query;
using Xunit;

namespace Tests
{
    public class QueryTextTests
    {
        /// <summary>
        /// Outer SQL names each column by its field name (CUSTOMER_ID AS CustomerId), and a nested
        /// select's outer level reads those aliases.
        /// </summary>
        private const string CustomerColumns = "A0.CUSTOMER_ID AS CustomerId, A0.NAME AS Name, A0.CITY AS City, A0.CREDIT_LIMIT AS CreditLimit, A0.CREATED AS Created";

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own database file.
        /// </summary>
        private readonly Sales _db = new Sales(Sales.NewDatabase());
        /// <summary>
        /// Lambda always binds this c, so Field only builds bodies for lambdas over Customer.
        /// </summary>
        private readonly ParameterExpression _c = Expression.Parameter(typeof(Customer), "c");

        private Expression Customers { get { return _db.Customers.Expression; } }

        private Expression Field(string name)
        {
            return Expression.Field(_c, typeof(Customer).GetField(name));
        }

        private LambdaExpression Lambda(Expression body)
        {
            return QueryExpression.Lambda(body, _c);
        }

        private Expression CityIs(string city)
        {
            return Expression.EQ(Field("City"), Expression.Constant(city));
        }

        private string Sql(Expression query)
        {
            // CRLF becomes "\n" so the expected strings can be written with "\n" alone.
            return _db.GetQueryText(query).Replace("\r\n", "\n");
        }

        // The values bound to :p0, :p1 ... in that order.
        private object[] Values(Expression query)
        {
            // Substring(2) drops ":p", so the parameters sort by number: ":p10" sorts after ":p2",
            // not before it as text would; Eval then gives each parameter's value.
            return _db.Oracle.BuildQuery(query, new SqlNodeAnnotations()).Queries[0].Parameters
                .OrderBy(p => int.Parse(p.Parameter.Name.Substring(2))).Select(p => p.Expression.Eval()).ToArray();
        }

        [Fact]
        public void WhereOrderByTakeGivesOracleSql()
        {
            // Take wraps the ordered select in an outer SELECT * … WHERE ROWNUM <= 5, because
            // Oracle numbers rows before ORDER BY; the take count is written inline, while the
            // city is bound as :p0.
            Expression query = QueryExpression.Take(
                QueryExpression.OrderBy(QueryExpression.Where(Customers, Lambda(CityIs("Lyon"))), Lambda(Field("Name"))),
                Expression.Constant(5));
            Assert.Equal("SELECT * FROM  ( SELECT " + CustomerColumns + "\nFROM T_CUSTOMER A0\nWHERE A0.CITY = :p0\n"
                + "ORDER BY A0.NAME) WHERE ROWNUM <= 5 ", Sql(query));
        }

        [Fact]
        public void ParametersAreNumberedInTextOrderAcrossNestedSelects()
        {
            // A Where over a Where becomes a derived table: the inner one is aliased A1 and reads
            // the table's columns, and the outer one is A0 and reads the inner aliases.
            Expression inner = QueryExpression.Where(Customers, Lambda(CityIs("Lyon")));
            Expression predicate = Expression.AndAlso(Expression.EQ(Field("Name"), Expression.Constant("Bob")),
                Expression.OrElse(Expression.GT(Field("CustomerId"), Expression.Constant(7m)), CityIs("Zurich")));
            Expression query = QueryExpression.Where(inner, Lambda(predicate));
            Assert.Equal("SELECT A0.CustomerId, A0.Name, A0.City, A0.CreditLimit, A0.Created\nFROM (\n"
                + "    SELECT " + CustomerColumns.Replace("A0.", "A1.") + "\n    FROM T_CUSTOMER A1\n    WHERE A1.CITY = :p0\n    ) A0\n"
                + "WHERE (A0.Name = :p1) AND ((A0.CustomerId > :p2) OR (A0.City = :p3))", Sql(query));
            // Numbering follows the text: the inner "Lyon" is :p0 although its Where is the inner
            // expression, then Bob, 7 and Zurich as they appear in the outer predicate.
            Assert.Equal(new object[] { "Lyon", "Bob", 7m, "Zurich" }, Values(query));
        }

        [Fact]
        public void RowNumLimitsANestedSelectInsideItsParentheses()
        {
            // Under Count, the inner select keeps only the CUSTOMER_ID column, and its ROWNUM
            // wrapper stays inside the derived table's parentheses.
            Expression firstThree = QueryExpression.Take(QueryExpression.OrderBy(Customers, Lambda(Field("Name"))), Expression.Constant(3));
            Assert.Equal("SELECT COUNT(*) AS C0\nFROM (\n    SELECT * FROM  ( SELECT A1.CUSTOMER_ID AS CustomerId\n    FROM T_CUSTOMER A1\n"
                + "    ORDER BY A1.NAME) WHERE ROWNUM <= 3 \n    ) A0", Sql(QueryExpression.Count(firstThree)));
        }

        [Fact]
        public void LengthToUpperAndStartsWithBecomeOracleFunctionsAndLike()
        {
            Expression name = Field("Name");
            Expression length = Expression.Property(name, typeof(string).GetProperty("Length"));
            // StartsWith("A") becomes LIKE with the bound value "A%", Length becomes LENGTH and
            // ToUpper becomes UPPER; here the constant 3 is bound as :p0, not written inline.
            Expression startsWith = Expression.Call(typeof(string).GetMethod("StartsWith", new[] { typeof(string) }), name, Expression.Constant("A"));
            Expression where = QueryExpression.Where(Customers, Lambda(Expression.AndAlso(Expression.GT(length, Expression.Constant(3)), startsWith)));
            Expression query = QueryExpression.Select(where, Lambda(Expression.Call(typeof(string).GetMethod("ToUpper", Type.EmptyTypes), name)));
            Assert.Equal("SELECT UPPER ( A0.NAME )  AS C0\nFROM T_CUSTOMER A0\nWHERE (LENGTH ( A0.NAME )  > :p0) AND (A0.NAME LIKE :p1)", Sql(query));
            Assert.Equal(new object[] { 3, "A%" }, Values(query));
        }

        [Fact]
        public void DateMembersReadTheirOracleFormatMasks()
        {
            // read selects one DateTime member of Created and returns the SQL, so each check
            // covers one member's translation.
            Func<string, string> read = member => Sql(QueryExpression.Select(Customers, Lambda(Expression.Property(Field("Created"), typeof(DateTime).GetProperty(member)))));
            Assert.Contains("TO_CHAR ( A0.CREATED, 'DDD' )", read("DayOfYear"));
            Assert.Contains("TO_CHAR ( A0.CREATED, 'FF3' )", read("Millisecond"));
            // TimeOfDay builds a day-to-second interval, with the FF3 milliseconds multiplied by
            // 10000, the number of ticks in a millisecond.
            Assert.Contains("(CAST(TO_CHAR ( A0.CREATED, 'FF3' )  AS Number)) * 10000) AS INTERVAL DAY TO SECOND)", read("TimeOfDay"));
        }

        [Fact]
        public void OperatorsAndConstructorsOfServerTypesTranslate()
        {
            // The subtraction operator is called as a static method with a null instance; it
            // becomes a plain "-" with the TimeSpan bound as :p0.
            Expression dayBefore = Expression.Call(typeof(DateTime).GetMethod("op_Subtraction", new[] { typeof(DateTime), typeof(TimeSpan) }), null,
                Field("Created"), Expression.Constant(TimeSpan.FromDays(1)));
            Assert.EndsWith("WHERE (A0.CREATED - :p0) > :p1", Sql(QueryExpression.Where(Customers, Lambda(Expression.GT(dayBefore, Expression.Constant(new DateTime(2023, 3, 1)))))));

            Expression dashes = Expression.New(typeof(string).GetConstructor(new[] { typeof(char), typeof(int) }), Expression.Constant('-'), Expression.Constant(3));
            // new string('-', 3) becomes RPAD(:p0, :p1, :p0): the one char constant is both the
            // start and the padding, so three dashes come back.
            Assert.StartsWith("SELECT RPAD ( :p0, :p1, :p0 )  AS C0", Sql(QueryExpression.Select(Customers, Lambda(dashes))));
        }

        [Fact]
        public void ComparisonsWithNullBecomeIsNull()
        {
            // Comparing with null gives IS NULL or IS NOT NULL, not "= :p", because an SQL
            // equality with NULL is never true; the NE case shows null on the left side works too.
            Expression noCity = Expression.EQ(Field("City"), Expression.Constant(null));
            Expression withCity = Expression.NE(Expression.Constant(null), Field("City"));
            Assert.EndsWith("WHERE (A0.CITY IS NULL) OR (A0.CITY IS NOT NULL)", Sql(QueryExpression.Where(Customers, Lambda(Expression.OrElse(noCity, withCity)))));
        }

        [Fact]
        public void OrderByOverAProjectionReadsTheDerivedTablesColumns()
        {
            // The projection has its own parameter p, and the OrderBy lambda takes n, the
            // projected string.
            ParameterExpression p = Expression.Parameter(typeof(Customer), "p");
            Expression projection = QueryExpression.Select(QueryExpression.Where(Customers, Lambda(CityIs("Lyon"))),
                QueryExpression.Lambda(Expression.Field(p, typeof(Customer).GetField("Name")), p));
            ParameterExpression n = Expression.Parameter(typeof(string), "n");
            Expression query = QueryExpression.OrderBy(projection, QueryExpression.Lambda(Expression.Call(typeof(string).GetMethod("ToUpper", Type.EmptyTypes), n), n));
            // The outer ORDER BY reads A0.NAME from the derived table and does not go back to
            // T_CUSTOMER.
            Assert.Equal("SELECT A0.NAME\nFROM (\n    SELECT A1.NAME\n    FROM T_CUSTOMER A1\n    WHERE A1.CITY = :p0\n    ) A0\n"
                + "ORDER BY UPPER ( A0.NAME ) ", Sql(query));
        }
    }
}
