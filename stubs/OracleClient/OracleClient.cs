// Stand-in for Oracle's System.Data.OracleClient client library (and the Oracle server behind it),
// replacing them with SQLite through Microsoft.Data.Sqlite. Only the members the provider calls.
using System.Collections;
using System.Collections.Generic;
using System.Transactions;
using OracleStandIn;

namespace System.Data.OracleClient
{
    public enum OracleType
    {
        BFile = 1, Blob = 2, Char = 3, Clob = 4, Cursor = 5, DateTime = 6, IntervalDayToSecond = 7, IntervalYearToMonth = 8,
        LongRaw = 9, LongVarChar = 10, NChar = 11, NClob = 12, Number = 13, NVarChar = 14, Raw = 15, RowId = 16,
        Timestamp = 18, TimestampLocal = 19, TimestampWithTZ = 20, VarChar = 22, Byte = 23, UInt16 = 24, UInt32 = 25,
        SByte = 26, Int16 = 27, Int32 = 28, Float = 29, Double = 30,
    }

    public delegate void OracleInfoMessageEventHandler(object sender, OracleInfoMessageEventArgs e);

    public sealed class OracleInfoMessageEventArgs : EventArgs
    {
        internal OracleInfoMessageEventArgs(string source, string message) { Source = source; Message = message; }
        public string Source { get; }
        public string Message { get; }
    }

    public sealed class OracleConnection : IDbConnection
    {
        internal readonly Core Core = new Core();

        public string ConnectionString { get => Core.ConnectionString; set => Core.ConnectionString = value ?? ""; }
        public ConnectionState State => Core.State;
        // The stand-in server sends no informational messages.
#pragma warning disable 67
        public event OracleInfoMessageEventHandler InfoMessage;
#pragma warning restore 67

        public void Open() => Core.Open();
        public void Close() => Core.Close();
        public void Dispose() => Core.Close();
        public void EnlistTransaction(Transaction transaction) => Core.Enlist(transaction);
        public OracleTransaction BeginTransaction() => new OracleTransaction(this, Core.Begin(IsolationLevel.Unspecified));
        public OracleTransaction BeginTransaction(IsolationLevel il) => new OracleTransaction(this, Core.Begin(il));
        public OracleCommand CreateCommand() => new OracleCommand { Connection = this };

        IDbTransaction IDbConnection.BeginTransaction() => BeginTransaction();
        IDbTransaction IDbConnection.BeginTransaction(IsolationLevel il) => BeginTransaction(il);
        /// <summary>
        /// Through the IDbConnection interface this stub throws NotSupportedException, whereas the
        /// library's connection returns a new OracleCommand bound to it.
        /// </summary>
        IDbCommand IDbConnection.CreateCommand() => throw new NotSupportedException();
        void IDbConnection.ChangeDatabase(string databaseName) => throw new NotSupportedException();
        int IDbConnection.ConnectionTimeout => 0;
        string IDbConnection.Database => "";
    }

    public sealed class OracleTransaction : IDbTransaction
    {
        internal readonly LocalTx Tx;
        internal OracleTransaction(OracleConnection connection, LocalTx tx) { Connection = connection; Tx = tx; }

        public OracleConnection Connection { get; }
        public void Commit() => Tx.Commit();
        public void Rollback() => Tx.Rollback();
        public void Dispose() => Tx.Dispose();

        IDbConnection IDbTransaction.Connection => Connection;
        IsolationLevel IDbTransaction.IsolationLevel => Tx.IsolationLevel;
    }

    public sealed class OracleCommand : IDisposable
    {
        public string CommandText { get; set; }
        public CommandType CommandType { get; set; } = CommandType.Text;
        public OracleConnection Connection { get; set; }
        public OracleTransaction Transaction { get; set; }
        public OracleParameterCollection Parameters { get; } = new OracleParameterCollection();

        public OracleParameter CreateParameter() => new OracleParameter();
        public int ExecuteNonQuery() => Run().Changed;
        public IDataReader ExecuteReader() => new BufferedReader(Run(), null);
        /// <summary>
        /// Disposing does nothing here, unlike the library's command, which releases its resources.
        /// </summary>
        public void Dispose() { }

        Results Run()
        {
            if (Connection == null) throw new InvalidOperationException("The command has no connection.");
            return Connection.Core.Run(CommandText, CommandType == CommandType.StoredProcedure, Parameters.List, Transaction?.Tx);
        }
    }

    public sealed class OracleParameter : IBind
    {
        public OracleParameter() { }
        public OracleParameter(string parameterName, OracleType oracleType) { ParameterName = parameterName; OracleType = oracleType; }

        public string ParameterName { get; set; }
        public ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public OracleType OracleType { get; set; }
        public int Size { get; set; }
        public object Value { get; set; }
        public override string ToString() => ParameterName;

        string IBind.Name => ParameterName;
        object IBind.Value { get => Value; set => Value = value; }
        bool IBind.IsOutput => Direction != ParameterDirection.Input;
    }

    public sealed class OracleParameterCollection : IEnumerable
    {
        internal readonly List<IBind> List = new List<IBind>();

        public OracleParameter Add(OracleParameter value) { List.Add(value); return value; }
        /// <summary>
        /// An index outside the list throws ArgumentOutOfRangeException here, and the name indexer
        /// below returns null for an unknown name, whereas the library's collection throws
        /// IndexOutOfRangeException in both cases.
        /// </summary>
        public OracleParameter this[int index] => (OracleParameter)List[index];
        /// <summary>Null when no parameter has that name (compared case-insensitively, leading ':' ignored).</summary>
        public OracleParameter this[string parameterName] => (OracleParameter)Core.Find(List, parameterName);
        public IEnumerator GetEnumerator() => List.GetEnumerator();
    }
}
