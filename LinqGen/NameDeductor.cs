/*
 * Turns Oracle table, column and parameter names into C# identifiers and procedure names. A table
 * name first loses a configured dictionary or table prefix, then is Pascal-cased for a class name
 * or appended to the package prefix for a procedure name. Column names are Pascal-cased directly,
 * and each call re-reads its prefixes from application settings.
 */
using System;
using System.Configuration;
using System.Text;

namespace LinqGen
{
    public static class NameDeductor
    {
        public static bool IsDictionaryTable(string tableName)
        {
            string dictionaryPrefix = ConfigurationManager.AppSettings["DictionaryTablePrefix"];
            // Unlike ExtractEntityNameFromTableName, this match is case-sensitive and uses the
            // current culture.
            return tableName.StartsWith(dictionaryPrefix);
        }

        public static string MapColumnNameToField(string columnName)
        {
            return ToPascalCase(columnName);
        }

        public static string MapTableNameToClass(string tableName)
        {
            return ToPascalCase(ExtractEntityNameFromTableName(tableName));
        }

        public static string MapTableNameToProcedureName(string tableName)
        {
            string prefix = ConfigurationManager.AppSettings["PackagePrefix"];
            string result = prefix + ExtractEntityNameFromTableName(tableName);
            // Keeps the name within 30 characters, so a prefix and entity name totalling 34
            // characters lose their last four.
            if (result.Length > 30)
            {
                result = result.Substring(0, 30);
            }
            return result;
        }

        public static string ExtractEntityNameFromTableName(string tableName)
        {
            string dictionaryPrefix = ConfigurationManager.AppSettings["DictionaryTablePrefix"];
            string result;
            // The dictionary prefix is tried before the table prefix, and both ignore case. With
            // prefixes "D_" and "T_", "D_STATUS" gives "STATUS", "T_ORDER" gives "ORDER", and
            // "ORDER" is returned unchanged.
            if (tableName.StartsWith(dictionaryPrefix, StringComparison.InvariantCultureIgnoreCase))
            {
                result = tableName.Substring(dictionaryPrefix.Length);
            }
            else
            {
                string prefix = ConfigurationManager.AppSettings["TablePrefix"];
                if (tableName.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase))
                {
                    result = tableName.Substring(prefix.Length);
                }
                else
                {
                    result = tableName;
                }
            }
            return result;
        }

        public static string ExtractFieldsNameFromParameterName(string parameterName)
        {
            // Drops a fixed five-character lead; a name shorter than five characters throws
            // ArgumentOutOfRangeException.
            return parameterName.Substring(5);
        }

        internal static string ToPascalCase(string text)
        {
            // Lowercases the whole name and capitalises the first letter. It then deletes each
            // underscore and capitalises the letter that moves into its place, so "ORDER_LINE_ID"
            // becomes "OrderLineId". A trailing underscore is simply removed, since ToUpperCase
            // ignores an index past the end.
            var sb = new StringBuilder(text.ToLower());
            if (text.Length > 0)
            {
                ToUpperCase(sb, 0);
                for (int i = 1; i < sb.Length; i++)
                {
                    char next = sb[i];
                    if (next == '_')
                    {
                        sb.Remove(i, 1);
                        ToUpperCase(sb, i);
                    }
                }
            }
            return sb.ToString();
        }

        internal static string ToCamelCase(string text)
        {
            // Follows the same steps as ToPascalCase, but the first letter stays lower, so
            // "ORDER_LINE_ID" becomes "orderLineId".
            var sb = new StringBuilder(text.ToLower());
            if (text.Length > 0)
            {
                ToLowerCase(sb, 0);
                for (int i = 1; i < sb.Length; i++)
                {
                    char next = sb[i];
                    if (next == '_')
                    {
                        sb.Remove(i, 1);
                        ToUpperCase(sb, i);
                    }
                }
            }
            return sb.ToString();
        }

        private static void ToLowerCase(StringBuilder sb, int i)
        {
            if (i < sb.Length)
            {
                sb.Replace(sb[i], sb[i].ToString().ToLower()[0], i, 1);
            }
        }

        private static void ToUpperCase(StringBuilder sb, int i)
        {
            if (i < sb.Length)
            {
                // Limiting Replace to the one-character range at i changes only that position,
                // even when the same character occurs elsewhere in the builder.
                sb.Replace(sb[i], sb[i].ToString().ToUpper()[0], i, 1);
            }
        }
    }
}
