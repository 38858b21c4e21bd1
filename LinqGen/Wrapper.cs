/*
 * Maps Oracle column type names to the .NET types used in generated code. The constructor fills a
 * lookup table once. GetDotNetType then normalises a column's type name and resolves it, deciding
 * NUMBER by whether the column has decimal places.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LinqGen
{
    public class Wrapper
    {
        /// <summary>
        /// Keys are bare upper-case Oracle type names without any length or precision, compared
        /// with the default case-sensitive string comparer.
        /// </summary>
        private Dictionary<string, Type> _wrappers;

        public Wrapper()
        {
            _wrappers = new Dictionary<string, Type>();
            LoadDictionary();
        }

        private void LoadDictionary()
        {
            _wrappers["BFILE"] = typeof(byte[]);
            _wrappers["BLOB"] = typeof(byte[]);
            _wrappers["CHAR"] = typeof(string);
            _wrappers["CLOB"] = typeof(string);
            _wrappers["DATE"] = typeof(DateTime);
            _wrappers["FLOAT"] = typeof(decimal);
            _wrappers["INTEGER"] = typeof(int);
            _wrappers["INTERVAL YEAR TO MONTH"] = typeof(int);
            _wrappers["INTERVAL DAY TO SECOND"] = typeof(TimeSpan);
            _wrappers["LONG"] = typeof(string);
            _wrappers["LONG RAW"] = typeof(byte[]);
            _wrappers["NCHAR"] = typeof(string);
            _wrappers["NCLOB"] = typeof(string);
            _wrappers["NUMBER"] = typeof(decimal);
            _wrappers["NVARCHAR"] = typeof(string);
            _wrappers["NVARCHAR2"] = typeof(string);
            _wrappers["RAW"] = typeof(byte[]);
            _wrappers["ROWID"] = typeof(string);
            _wrappers["TIMESTAMP"] = typeof(DateTime);
            _wrappers["TIMESTAMP WITH LOCAL TIME ZONE"] = typeof(DateTime);
            _wrappers["TIMESTAMP WITH TIME ZONE"] = typeof(DateTime);
            _wrappers["UNSIGNED INTEGER"] = typeof(decimal);
            _wrappers["VARCHAR2"] = typeof(string);
        }

        public Type GetDotNetType(string dataType, bool isPk, bool isFk, bool hasDecimalPlaces)
        {
            // Every length or precision in parentheses is dropped before lookup, so "VARCHAR2(50)"
            // becomes "VARCHAR2" and "INTERVAL DAY(2) TO SECOND(6)" becomes "INTERVAL DAY TO
            // SECOND". The lookup is case-sensitive, and a name absent from the map throws
            // KeyNotFoundException.
            string typeName = Regex.Replace(dataType, @"\([^)]*\)", string.Empty);
            Type result;

            // NUMBER is settled before the table is consulted. "NUMBER(10,2)" with decimal places
            // yields double, and any other NUMBER yields decimal, so the table's own NUMBER entry
            // is never used here.
            if (typeName.Equals("NUMBER") && hasDecimalPlaces)
            {
                result = typeof(double);
            }
            else if (typeName.Equals("NUMBER") && !hasDecimalPlaces)
            {
                result = typeof(decimal);
            }
            else
            {
                // Every other name is resolved from the table. A timestamp variant such as
                // "TIMESTAMP(6) WITH TIME ZONE" matches its entry once the precision has been
                // stripped.
                result = _wrappers[typeName];
            }
            return result;
        }
    }
}
