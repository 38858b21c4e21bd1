/*
 * Tests the Oracle provider's type mapping, its select flattening and its literal formatting
 * directly, without opening a database. Types are built from CLR types or parsed from Oracle type
 * names, and then read back, compared or written as SQL.
 */
using System;
using System.Data.DLinq.ProviderBase;
using System.Globalization;
using Lorsafen.Data.Linq.OracleClient;
using Lorsafen.Data.Linq.ProviderBase;
using Xunit;

namespace Tests
{
    public class ProviderBaseTests
    {
        [Fact]
        public void ClrTypesMapToOracleTypesThatReadBackAsThemselves()
        {
            TimeSpan span = TimeSpan.FromMinutes(90);
            byte[] bytes = { 0, 255 };
            // TimeSpan maps to INTERVAL DAY TO SECOND and byte[] to Blob, and each reads back as
            // the CLR type it came from.
            OracleProviderType interval = OracleProviderType.From(typeof(TimeSpan));
            OracleProviderType blob = OracleProviderType.From(typeof(byte[]));
            Assert.Equal(typeof(TimeSpan), interval.GetClosestRuntimeType());
            Assert.Equal(span, OracleProviderType.GetParameterData(interval.OracleType, span));
            Assert.Equal("INTERVAL DAY TO SECOND", interval.ToQueryString());
            Assert.Equal(typeof(byte[]), blob.GetClosestRuntimeType());
            // Assert.Same shows the byte array is handed on as the same instance, not a copy.
            Assert.Same(bytes, OracleProviderType.GetParameterData(blob.OracleType, bytes));
            Assert.Equal("Blob", blob.ToQueryString());
            Assert.Equal("Raw(16)", OracleProviderType.From(typeof(Guid)).ToQueryString());
            Assert.Equal(typeof(sbyte), OracleProviderType.From(typeof(sbyte)).GetClosestRuntimeType());
            // LOB columns take part in type coercion, and outrank a string.
            OracleProviderType text = OracleProviderType.From(typeof(string));
            // A positive result means the left type wins coercion, so a CLOB or BLOB beside a
            // string is not narrowed to the string type.
            Assert.True(OracleProviderType.Parse("CLOB").ComparePrecedenceTo(text) > 0);
            Assert.True(blob.ComparePrecedenceTo(text) > 0);
        }

        [Fact]
        public void FlatteningAnOptionalValueReplacesItsPartsWithColumnReferences()
        {
            var types = new OracleTypeSystemProvider();
            // The marker is the HasValue part, typed int?, and the string literal is the value
            // part.
            var marker = new SqlLiteral(typeof(int?), types.From(typeof(int)), 1, null);
            var value = new SqlLiteral(typeof(string), types.From(typeof(string)), "x", null);
            var select = new SqlSelect(new SqlOptionalValue(marker, value), null, null);
            // Flatten changes the select in place: each part becomes a column of the row, and the
            // optional value keeps column references whose columns hold the original literals.
            new OracleFlattener().Flatten(select);
            var optional = (SqlOptionalValue)select.Selection;
            Assert.Equal(2, select.Row.Columns.Count);
            Assert.Same(marker, ((SqlColumnRef)optional.HasValue).Column.Expression);
            Assert.Same(value, ((SqlColumnRef)optional.Value).Column.Expression);
        }

        [Fact]
        public void NumberLiteralsKeepTheirPointInAnyCulture()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // fr-FR writes decimals with a comma, so culture-sensitive formatting would give "1,5"
            // here, not "1.5".
            CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
            try
            {
                Assert.Equal("1.5", new OracleFormatter().Format(new SqlLiteral(typeof(decimal), OracleProviderType.From(typeof(decimal)), 1.5m, null))[0]);
            }
            finally
            {
                // Restored in finally so that a failed assertion does not leave later tests
                // running under fr-FR.
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
