/*
 * Generates one C# entity source file per database table. Execute walks the table names from
 * DataTool.GetAllTables, names each file through NameDeductor.MapTableNameToClass, writes the text
 * from GenerateClass into the configured output folder and prints each path. For each table,
 * GenerateClass opens its own Oracle connection and reads that table's columns for the configured
 * owner. It then emits a Table-attributed class with one Column-attributed public field per
 * column, typed through the shared Wrapper.
 */
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Text;
using LinqGen.Resources;
using Oracle.DataAccess.Client;

namespace LinqGen
{
    /// <summary>
    /// Writes one entity class per table of the configured schema owner into the output folder.
    /// </summary>
    sealed class BatchGenerator
    {
        private readonly Wrapper _wrapper = new Wrapper();

        public void Execute()
        {
            string folder = ConfigurationManager.AppSettings["OutputFolder"];
            // CreateDirectory does nothing when the folder already exists, and WriteAllText below
            // overwrites any file already at a path.
            Directory.CreateDirectory(folder);
            using (IDataReader tables = DataTool.GetAllTables())
            {
                while (tables.Read())
                {
                    string tableName = tables.GetString(0);
                    // Two table names that map to the same class name give the same path, so the
                    // later table's file replaces the earlier one.
                    string path = Path.Combine(folder, NameDeductor.MapTableNameToClass(tableName) + ".cs");
                    File.WriteAllText(path, GenerateClass(tableName));
                    Console.WriteLine(path);
                }
            }
        }

        private string GenerateClass(string tableName)
        {
            var sb = new StringBuilder();
            sb.AppendLine("using System;");
            sb.AppendLine("using System.Data.DLinq;");
            sb.AppendLine();
            sb.AppendFormat("[Table(Name = \"{0}\")]", tableName).AppendLine();
            sb.AppendFormat("public class {0}", NameDeductor.MapTableNameToClass(tableName)).AppendLine();
            sb.AppendLine("{");
            // A fresh connection is opened and disposed for every table, separate from the reader
            // that Execute still holds open.
            using (var conn = new OracleConnection(ConfigurationManager.ConnectionStrings["LinqGenConnectionString"].ConnectionString))
            {
                conn.Open();
                using (var cmd = new OracleCommand(OracleQueries.SelectAllColumns, conn))
                {
                    cmd.Parameters.Add(new OracleParameter("owner", ConfigurationManager.AppSettings["DatabaseOwner"]));
                    cmd.Parameters.Add(new OracleParameter("tableName", tableName));
                    using (IDataReader columns = cmd.ExecuteReader())
                    {
                        while (columns.Read())
                        {
                            string columnName = columns.GetString(0);
                            string dataType = columns.GetString(1);
                            // Column 2 may be null; only a non-null value above zero sets the
                            // flag, so 2 gives true while null or 0 gives false.
                            bool hasDecimalPlaces = !columns.IsDBNull(2) && Convert.ToInt32(columns.GetValue(2)) > 0;
                            // Columns 3 and 4 are converted to int, and any value above zero, such
                            // as 1 or 3, marks the column as part of a primary or foreign key.
                            bool isPk = Convert.ToInt32(columns.GetValue(3)) > 0;
                            bool isFk = Convert.ToInt32(columns.GetValue(4)) > 0;
                            Type type = _wrapper.GetDotNetType(dataType, isPk, isFk, hasDecimalPlaces);
                            // Only primary key columns get the Id argument; a key column ID of
                            // type NUMBER is written as [Column(Name = "ID", DBType = "NUMBER", Id
                            // = true)].
                            sb.AppendFormat("    [Column(Name = \"{0}\", DBType = \"{1}\"{2})]", columnName, dataType, isPk ? ", Id = true" : string.Empty).AppendLine();
                            // type.Name is the short name, such as Int32 for typeof(int), which
                            // the generated using System line resolves; a generic type would
                            // appear in raw form such as Nullable`1.
                            sb.AppendFormat("    public {0} {1};", type.Name, NameDeductor.MapColumnNameToField(columnName)).AppendLine();
                        }
                    }
                }
            }
            sb.AppendLine("}");
            return sb.ToString();
        }
    }
}
