// Stand-in for Oracle's Oracle.DataAccess.Client client library (and the Oracle server behind it),
// replacing them with SQLite through Microsoft.Data.Sqlite. Only the members LinqGen calls.
using System;
using System.Collections.Generic;
using System.Data;
using OracleStandIn;

namespace Oracle.DataAccess.Client
{
    public sealed class OracleConnection : IDisposable
    {
        internal readonly Core Core = new Core();

        public OracleConnection(string connectionString) { Core.ConnectionString = connectionString ?? ""; }

        public ConnectionState State => Core.State;
        public void Open() => Core.Open();
        public void Close() => Core.Close();
        public void Dispose() => Core.Close();
    }

    public sealed class OracleCommand : IDisposable
    {
        readonly string _text;
        readonly OracleConnection _connection;

        public OracleCommand(string cmdText, OracleConnection conn) { _text = cmdText; _connection = conn; }

        public OracleParameterCollection Parameters { get; } = new OracleParameterCollection();

        public IDataReader ExecuteReader() => ExecuteReader(CommandBehavior.Default);

        /// <summary>With CommandBehavior.CloseConnection, closing the reader closes the connection.</summary>
        public IDataReader ExecuteReader(CommandBehavior behavior)
        {
            Results results = _connection.Core.Run(_text, false, Parameters.List, null);
            // Of the CommandBehavior flags only CloseConnection has an effect in this stub;
            // ODP.NET also acts on others, such as SchemaOnly and SingleRow.
            return new BufferedReader(results, (behavior & CommandBehavior.CloseConnection) != 0 ? _connection.Core : null);
        }

        /// <summary>
        /// Disposing does nothing here, while ODP.NET's command releases its resources.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class OracleParameter : IBind
    {
        readonly string _name;
        object _value;

        public OracleParameter(string parameterName, object obj) { _name = parameterName; _value = obj; }

        string IBind.Name => _name;
        object IBind.Value { get => _value; set => _value = value; }
        bool IBind.IsOutput => false;
    }

    public sealed class OracleParameterCollection
    {
        internal readonly List<IBind> List = new List<IBind>();

        public OracleParameter Add(OracleParameter param) { List.Add(param); return param; }
    }
}
