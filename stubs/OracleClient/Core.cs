// Stand-in for the Oracle client libraries and the Oracle server: the shared SQLite core that both
// stand-in namespaces (System.Data.OracleClient, Oracle.DataAccess.Client) forward their work to.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Transactions;
using Microsoft.Data.Sqlite;
using IsolationLevel = System.Data.IsolationLevel;

namespace OracleStandIn
{
    /// <summary>A bind parameter as the core sees it; both namespaces' OracleParameter implement it.</summary>
    internal interface IBind
    {
        string Name { get; }
        object Value { get; set; }
        bool IsOutput { get; }
    }

    internal sealed class ResultSet
    {
        public string[] Names, TypeNames;
        public Type[] Types;
        public readonly List<object[]> Rows = new List<object[]>();
    }

    internal sealed class Results
    {
        public readonly List<ResultSet> Sets = new List<ResultSet>();
        public int Changed = -1;
    }

    /// <summary>A local transaction: a SqliteTransaction that the core uses while it is pending.</summary>
    internal sealed class LocalTx
    {
        readonly Core _core;
        internal readonly SqliteTransaction Inner;
        internal readonly IsolationLevel IsolationLevel;

        internal LocalTx(Core core, SqliteTransaction inner, IsolationLevel level) { _core = core; Inner = inner; IsolationLevel = level; }

        internal bool Pending => Inner.Connection != null;
        internal void Commit() { Inner.Commit(); _core.Ended(this); }
        internal void Rollback() { Inner.Rollback(); _core.Ended(this); }
        internal void Dispose() { Inner.Dispose(); _core.Ended(this); }
    }

    /// <summary>
    /// One stand-in connection: a SQLite connection on the Data Source file, the data dictionary views
    /// for the User Id, the stored procedures kept in STANDIN_PROCEDURES and the transactions.
    /// </summary>
    internal sealed class Core : IEnlistmentNotification
    {
        internal const string ProcedureTable = "STANDIN_PROCEDURES";
        /// <summary>
        /// Only ROWNUM written as WHERE ROWNUM &lt;= n or WHERE ROWNUM &lt;= :name is rewritten,
        /// into LIMIT with the same bound. Any other use of ROWNUM reaches SQLite unchanged, unlike
        /// Oracle, where ROWNUM can be used anywhere in a query.
        /// </summary>
        static readonly Regex RowNum = new Regex(@"\bWHERE\s+ROWNUM\s*<=\s*(:\w+|\d+)", RegexOptions.IgnoreCase);

        internal string ConnectionString = "";
        SqliteConnection _db;
        LocalTx _local;
        SqliteTransaction _ambient;

        internal ConnectionState State => _db != null ? ConnectionState.Open : ConnectionState.Closed;

        internal void Open()
        {
            if (_db != null) throw new InvalidOperationException("The connection is already open.");
            var cs = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
            string file = cs.TryGetValue("Data Source", out object f) ? Convert.ToString(f) : "";
            string owner = cs.TryGetValue("User Id", out object u) ? Convert.ToString(u) : "";
            // Data Source here names a SQLite file or :memory:, not an Oracle service. A new file
            // or an in-memory database is filled from the embedded SampleSchema.sql resource, and
            // every open adds the TEMP dictionary views, so the database holds only what that
            // script and later commands put in it.
            bool fresh = file == ":memory:" || !File.Exists(file);
            var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString());
            db.Open();
            try
            {
                if (fresh)
                    using (var s = new StreamReader(typeof(Core).Assembly.GetManifestResourceStream("SampleSchema.sql")))
                        Exec(db, s.ReadToEnd());
                Exec(db, DictionaryViews.Replace("{OWNER}", "'" + owner.Replace("'", "''") + "'"));
            }
            catch { db.Dispose(); throw; }
            _db = db;
            // Like the client it stands in for, an opened connection joins the ambient transaction unless enlist=false.
            bool enlist = !cs.TryGetValue("enlist", out object e) || !"false".Equals(Convert.ToString(e), StringComparison.OrdinalIgnoreCase);
            if (enlist) Enlist(Transaction.Current);
        }

        internal void Close()
        {
            _local = null;
            _ambient = null;
            _db?.Dispose();   // rolls back whatever is still pending
            _db = null;
        }

        static void Exec(SqliteConnection db, string sql)
        {
            using (var cmd = db.CreateCommand()) { cmd.CommandText = sql; cmd.ExecuteNonQuery(); }
        }

        SqliteConnection Db => _db ?? throw new InvalidOperationException("The connection is not open.");

        // ---- transactions ----

        internal LocalTx Begin(IsolationLevel level)
        {
            // Every level but ReadUncommitted opens a SQLite Serializable transaction, while the
            // LocalTx still reports the level that was asked for. A ReadCommitted transaction here
            // therefore behaves as Serializable, unlike Oracle.
            var sqliteLevel = level == IsolationLevel.ReadUncommitted ? level : IsolationLevel.Serializable;
            return _local = new LocalTx(this, Db.BeginTransaction(sqliteLevel), level);
        }

        internal void Ended(LocalTx tx) { if (_local == tx) _local = null; }

        /// <summary>The transaction of commands that carry none of their own: the enlisted one, else the pending local one.</summary>
        SqliteTransaction Current => _ambient ?? (_local != null && _local.Pending ? _local.Inner : null);

        /// <summary>Begins a SQLite transaction now and ends it with the ambient transaction's outcome.</summary>
        internal void Enlist(Transaction transaction)
        {
            if (transaction == null) return;
            if (_ambient != null) throw new InvalidOperationException("The connection is already enlisted in a transaction.");
            _ambient = Db.BeginTransaction();
            transaction.EnlistVolatile(this, EnlistmentOptions.None);
        }

        void EndAmbient(bool commit)
        {
            SqliteTransaction tx = _ambient;
            _ambient = null;
            try { if (tx?.Connection != null) { if (commit) tx.Commit(); else tx.Rollback(); } }
            catch (Exception) { }
            finally { tx?.Dispose(); }
        }

        void IEnlistmentNotification.Prepare(PreparingEnlistment e) => e.Prepared();
        void IEnlistmentNotification.Commit(Enlistment e) { EndAmbient(true); e.Done(); }
        void IEnlistmentNotification.Rollback(Enlistment e) { EndAmbient(false); e.Done(); }
        void IEnlistmentNotification.InDoubt(Enlistment e) { EndAmbient(false); e.Done(); }

        // ---- commands ----

        internal static IBind Find(List<IBind> list, string name) =>
            list.FirstOrDefault(p => string.Equals(Bare(p.Name), Bare(name), StringComparison.OrdinalIgnoreCase));

        static string Bare(string name) => (name ?? "").TrimStart(':', '@');

        /// <summary>Runs a command (SQL text, or the body of a stored procedure) and buffers its result sets.</summary>
        internal Results Run(string text, bool procedure, List<IBind> parameters, LocalTx tx)
        {
            // A stored procedure in this stub is SQL text kept in STANDIN_PROCEDURES and run as
            // one batch, not PL/SQL. Its output parameters get values only through SetOutputs,
            // from a result set whose columns all name them.
            string sql = procedure ? ProcedureBody(text) : text;
            using (var cmd = Db.CreateCommand())
            {
                cmd.CommandText = RowNum.Replace(sql ?? "", "LIMIT $1");
                cmd.Transaction = tx != null ? tx.Inner : Current;
                // Parameters always bind by name, with a leading ':' or '@' dropped and case
                // ignored. ODP.NET binds by position unless BindByName is set, so here the order
                // of the parameters has no effect.
                foreach (IBind p in parameters)
                    cmd.Parameters.AddWithValue(":" + Bare(p.Name), ToDb(p.Value));
                var results = new Results();
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    do
                    {
                        if (r.FieldCount == 0) continue;
                        ResultSet set = Buffer(r);
                        if (!(procedure && SetOutputs(set, parameters))) results.Sets.Add(set);
                    } while (r.NextResult());
                    results.Changed = r.RecordsAffected;
                }
                return results;
            }
        }

        string ProcedureBody(string name)
        {
            using (var cmd = Db.CreateCommand())
            {
                cmd.Transaction = Current;
                cmd.CommandText = "SELECT BODY FROM " + ProcedureTable + " WHERE upper(NAME) = upper($name)";
                cmd.Parameters.AddWithValue("$name", (name ?? "").Trim());
                return cmd.ExecuteScalar() as string
                    ?? throw new InvalidOperationException("Stored procedure '" + name + "' does not exist.");
            }
        }

        /// <summary>A result whose columns all name output, input-output or return-value parameters sets them.</summary>
        static bool SetOutputs(ResultSet set, List<IBind> parameters)
        {
            IBind[] targets = set.Names.Select(n => parameters.FirstOrDefault(p =>
                p.IsOutput && string.Equals(Bare(p.Name), n, StringComparison.OrdinalIgnoreCase))).ToArray();
            if (targets.Length == 0 || targets.Any(t => t == null)) return false;
            for (int i = 0; i < targets.Length; i++)
                targets[i].Value = set.Rows.Count > 0 ? set.Rows[0][i] : DBNull.Value;
            return true;
        }

        /// <summary>DateTime binds as 'yyyy-MM-dd HH:mm:ss' text, decimal as INTEGER or REAL so that comparisons are numeric.</summary>
        static object ToDb(object value)
        {
            switch (value)
            {
                case null: return DBNull.Value;
                // Dates are stored as text with whole seconds, so fractional seconds are dropped,
                // which an Oracle TIMESTAMP keeps.
                case DateTime d: return d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                // A decimal with a fraction, or outside the long range, is bound as double. Digits
                // beyond what a double holds are lost, unlike Oracle NUMBER, which keeps up to 38
                // digits.
                case decimal m: return m == decimal.Truncate(m) && m >= long.MinValue && m <= long.MaxValue ? (object)(long)m : (double)m;
                default: return value;
            }
        }

        // ---- reading ----

        static ResultSet Buffer(SqliteDataReader r)
        {
            int n = r.FieldCount;
            var set = new ResultSet { Names = new string[n], TypeNames = new string[n], Types = new Type[n] };
            for (int i = 0; i < n; i++) { set.Names[i] = r.GetName(i); set.TypeNames[i] = r.GetDataTypeName(i).ToUpperInvariant(); }
            while (r.Read())
            {
                var row = new object[n];
                r.GetValues(row);
                set.Rows.Add(row);
            }
            // Column types come from the declared type name and from the values read, not from
            // Oracle types. If any value fails to convert, the column keeps SQLite's values and
            // reports their one shared type, or object when they differ. An expression column
            // holding integers or reals is reported as decimal.
            for (int i = 0; i < n; i++) set.Types[i] = ConvertColumn(set.Rows, i, Kind(set.TypeNames[i]));
            return set;
        }

        /// <summary>The .NET type of a declared (or, for expressions, SQLite's value) type name; null when kept as is.</summary>
        static Type Kind(string typeName)
        {
            string t = typeName;
            if (t.Contains("CHAR") || t.Contains("CLOB") || t.Contains("TEXT") || t == "ROWID" || t == "LONG") return typeof(string);
            if (t.StartsWith("DATE") || t.StartsWith("TIMESTAMP")) return typeof(DateTime);
            if (t.Contains("NUM") || t.Contains("INT") || t.Contains("DEC") || t.Contains("FLOAT") || t.Contains("REAL") || t.Contains("DOUB"))
                return typeof(decimal);
            return null;
        }

        /// <summary>Converts column i to kind; if a value does not convert, the column keeps SQLite's values.</summary>
        static Type ConvertColumn(List<object[]> rows, int i, Type kind)
        {
            object first = rows.Select(row => row[i]).FirstOrDefault(v => !(v is DBNull));
            if (kind == null && (first is long || first is double)) kind = typeof(decimal);   // numbers of expressions, like NUMBER
            if (kind != null)
            {
                var converted = new object[rows.Count];
                bool ok = true;
                for (int k = 0; ok && k < rows.Count; k++) ok = TryConvert(rows[k][i], kind, out converted[k]);
                if (ok)
                {
                    for (int k = 0; k < rows.Count; k++) rows[k][i] = converted[k];
                    return kind;
                }
            }
            Type type = null;
            foreach (object[] row in rows)
            {
                if (row[i] is DBNull) continue;
                if (type == null) type = row[i].GetType();
                else if (type != row[i].GetType()) return typeof(object);
            }
            return type ?? typeof(object);
        }

        static bool TryConvert(object value, Type kind, out object result)
        {
            result = value;
            if (value is DBNull) return true;
            try
            {
                result = kind == typeof(DateTime) && value is string s
                    ? DateTime.Parse(s, CultureInfo.InvariantCulture)
                    : System.Convert.ChangeType(value, kind, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception) { return false; }
        }

        // ---- data dictionary: TEMP views over the SQLite schema, OWNER being the connection's User Id ----

        const string Tables = "main.sqlite_master m WHERE m.type = 'table' AND substr(m.name, 1, 7) <> 'sqlite_' AND upper(m.name) <> '" + ProcedureTable + "'";

        /// <summary>
        /// These views report every table as owned by the connection's User Id and make up
        /// constraint names as PK_table and FK_table_id. They carry only the columns listed here,
        /// far fewer than Oracle's views of the same names.
        /// </summary>
        static readonly string DictionaryViews = @"
CREATE TEMP VIEW ALL_TABLES AS SELECT {OWNER} AS OWNER, m.name AS TABLE_NAME FROM " + Tables + @";
CREATE TEMP VIEW ALL_TAB_COLUMNS AS
SELECT {OWNER} AS OWNER, TABLE_NAME, COLUMN_NAME, DATA_TYPE,
  CASE WHEN DATA_TYPE LIKE '%CHAR%' OR DATA_TYPE = 'RAW' THEN CAST(ARGS AS INTEGER) WHEN DATA_TYPE = 'NUMBER' THEN 22 WHEN DATA_TYPE = 'DATE' THEN 7 END AS DATA_LENGTH,
  CASE WHEN DATA_TYPE IN ('NUMBER', 'NUMERIC', 'DECIMAL') AND ARGS IS NOT NULL
       THEN CAST(CASE WHEN instr(ARGS, ',') > 0 THEN substr(ARGS, 1, instr(ARGS, ',') - 1) ELSE ARGS END AS INTEGER) END AS DATA_PRECISION,
  CASE WHEN DATA_TYPE IN ('NUMBER', 'NUMERIC', 'DECIMAL') AND ARGS IS NOT NULL
       THEN CASE WHEN instr(ARGS, ',') > 0 THEN CAST(substr(ARGS, instr(ARGS, ',') + 1) AS INTEGER) ELSE 0 END END AS DATA_SCALE,
  NULLABLE, COLUMN_ID
FROM (SELECT TABLE_NAME, COLUMN_NAME, NULLABLE, COLUMN_ID,
        CASE WHEN P > 0 THEN trim(substr(T, 1, P - 1)) ELSE T END AS DATA_TYPE,
        CASE WHEN P > 0 THEN trim(substr(T, P + 1, instr(T, ')') - P - 1)) END AS ARGS
      FROM (SELECT m.name AS TABLE_NAME, c.name AS COLUMN_NAME, upper(trim(c.type)) AS T, instr(c.type, '(') AS P,
              CASE WHEN c.""notnull"" OR c.pk > 0 THEN 'N' ELSE 'Y' END AS NULLABLE, c.cid + 1 AS COLUMN_ID
            FROM " + Tables.Replace(" WHERE ", ", pragma_table_info(m.name) c WHERE ") + @"));
CREATE TEMP VIEW ALL_CONSTRAINTS AS
SELECT {OWNER} AS OWNER, 'PK_' || m.name AS CONSTRAINT_NAME, 'P' AS CONSTRAINT_TYPE, m.name AS TABLE_NAME
FROM " + Tables + @" AND EXISTS (SELECT 1 FROM pragma_table_info(m.name) c WHERE c.pk > 0)
UNION ALL
SELECT DISTINCT {OWNER}, 'FK_' || m.name || '_' || f.id, 'R', m.name FROM " + Tables.Replace(" WHERE ", ", pragma_foreign_key_list(m.name) f WHERE ") + @";
CREATE TEMP VIEW ALL_CONS_COLUMNS AS
SELECT {OWNER} AS OWNER, 'PK_' || m.name AS CONSTRAINT_NAME, m.name AS TABLE_NAME, c.name AS COLUMN_NAME, c.pk AS POSITION
FROM " + Tables.Replace(" WHERE ", ", pragma_table_info(m.name) c WHERE ") + @" AND c.pk > 0
UNION ALL
SELECT {OWNER}, 'FK_' || m.name || '_' || f.id, m.name, f.""from"", f.seq + 1
FROM " + Tables.Replace(" WHERE ", ", pragma_foreign_key_list(m.name) f WHERE ") + @";";
    }

    /// <summary>The data reader handed out by ExecuteReader: the buffered result sets, read with NextResult.</summary>
    internal sealed class BufferedReader : DbDataReader
    {
        readonly Results _results;
        readonly Core _closeWith;
        int _set, _row = -1;
        bool _closed;

        internal BufferedReader(Results results, Core closeWith) { _results = results; _closeWith = closeWith; }

        ResultSet Set => _set < _results.Sets.Count ? _results.Sets[_set] : null;
        object[] Row => _row >= 0 && Set != null && _row < Set.Rows.Count ? Set.Rows[_row] : throw new InvalidOperationException("No current row.");

        public override bool Read() => Set != null && ++_row < Set.Rows.Count;
        public override bool NextResult() { _row = -1; return ++_set < _results.Sets.Count; }
        public override void Close() { if (!_closed) { _closed = true; _closeWith?.Close(); } }
        public override bool IsClosed => _closed;
        public override int Depth => 0;
        public override int RecordsAffected => _results.Changed;
        public override bool HasRows => Set != null && Set.Rows.Count > 0;
        public override int FieldCount => Set?.Names.Length ?? 0;
        public override string GetName(int ordinal) => Set.Names[ordinal];
        public override string GetDataTypeName(int ordinal) => Set.TypeNames[ordinal];
        public override Type GetFieldType(int ordinal) => Set.Types[ordinal];
        public override int GetOrdinal(string name)
        {
            int i = Array.FindIndex(Set?.Names ?? new string[0], n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            return i >= 0 ? i : throw new IndexOutOfRangeException(name);
        }

        public override object GetValue(int ordinal) => Row[ordinal];
        public override int GetValues(object[] values)
        {
            int n = Math.Min(values.Length, FieldCount);
            Array.Copy(Row, values, n);
            return n;
        }
        public override bool IsDBNull(int ordinal) => Row[ordinal] is DBNull;
        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));

        T Get<T>(int ordinal) => (T)System.Convert.ChangeType(Row[ordinal], typeof(T), CultureInfo.InvariantCulture);
        public override bool GetBoolean(int ordinal) => Get<bool>(ordinal);
        public override byte GetByte(int ordinal) => Get<byte>(ordinal);
        public override char GetChar(int ordinal) => Get<char>(ordinal);
        public override DateTime GetDateTime(int ordinal) => Get<DateTime>(ordinal);
        public override decimal GetDecimal(int ordinal) => Get<decimal>(ordinal);
        public override double GetDouble(int ordinal) => Get<double>(ordinal);
        public override float GetFloat(int ordinal) => Get<float>(ordinal);
        public override short GetInt16(int ordinal) => Get<short>(ordinal);
        public override int GetInt32(int ordinal) => Get<int>(ordinal);
        public override long GetInt64(int ordinal) => Get<long>(ordinal);
        public override string GetString(int ordinal) => Get<string>(ordinal);
        public override Guid GetGuid(int ordinal) => Row[ordinal] is Guid g ? g : Guid.Parse(GetString(ordinal));
        public override long GetBytes(int ordinal, long offset, byte[] buffer, int bufferOffset, int length) =>
            Copy((byte[])Row[ordinal], offset, buffer, bufferOffset, length);
        public override long GetChars(int ordinal, long offset, char[] buffer, int bufferOffset, int length) =>
            Copy(GetString(ordinal).ToCharArray(), offset, buffer, bufferOffset, length);
        static long Copy<T>(T[] data, long offset, T[] buffer, int bufferOffset, int length)
        {
            if (buffer == null) return data.Length;
            int n = (int)Math.Max(0, Math.Min(length, data.Length - offset));
            Array.Copy(data, offset, buffer, bufferOffset, n);
            return n;
        }
        public override System.Collections.IEnumerator GetEnumerator() => new DbEnumerator(this);
    }
}
