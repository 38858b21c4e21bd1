/*
 * Runs translated Oracle queries for a data context and returns their rows as typed results. The
 * constructors size a reader array with one slot per query. GetReader runs a query the first time
 * its index is requested and caches the reader it gets back. ExecuteQuery wraps reader 0 in a
 * nested enumerable whose enumerator turns the current row into a T through the result reader. For
 * First, FirstOrDefault, Single and SingleOrDefault calls it reduces the result to a one-element
 * array straight away. Every command uses the context's connection and local transaction, logs its
 * text and increments the context's query count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.OracleClient;
using System.Data.DLinq;
using System.Data.DLinq.Provider;
using System.Data.DLinq.ProviderBase;
using System.Query;
using System.Expressions;
using Lorsafen.Data.Linq.ProviderBase;

namespace Lorsafen.Data.Linq.OracleClient
{
    internal class OracleQuerySession<T> : OracleQuerySession
    {
        OracleContext _context;
        /// <summary>
        /// One entry per SQL statement; its length sets the size of _readers in the main
        /// constructor.
        /// </summary>
        QueryInfo[] _queries;
        Expression _query;
        /// <summary>
        /// Readers indexed like _queries; a null slot means that query has not been executed yet.
        /// </summary>
        RowReader[] _readers;
        ResultReader<T> _resultReader;

        /// <summary>
        /// Wraps a row reader that is already open and has no query text, so _queries is empty and
        /// GetReader(0) must find the reader already cached.
        /// </summary>
        internal OracleQuerySession(OracleContext context, ResultReader<T> resultReader, RowReader reader) :
            this(context, null, new QueryInfo[0], resultReader) 
        {
            // Replaces the zero-length array built by the chained constructor, so that slot 0
            // exists and holds the given reader.
            _readers = new RowReader[] { reader };
        }

        /// <summary>
        /// Adopts a data reader that already holds the first query's results, so GetReader(0)
        /// returns it instead of running the command.
        /// </summary>
        internal OracleQuerySession(OracleContext context, QueryInfo[] queries, ResultReader<T> resultReader, IDataReader reader) :
            this(context, null, queries, resultReader)
        {
            // Wrapped the same way ExecuteReader wraps its own readers, but no separate connection
            // use is registered for this reader here.
            _readers[0] = new OracleCompletingRowReader(_context.ConnectionManager, new DataRowReader(reader));
        }

        /// <summary>
        /// Main constructor; the expression is read only by ExecuteQuery to detect First- and
        /// Single-style calls, and it is null in the other two constructors.
        /// </summary>
        internal OracleQuerySession(OracleContext context, Expression query, QueryInfo[] queries, ResultReader<T> resultReader)
        {
            this._context = context;
            this._query = query;
            this._queries = queries;
            this._resultReader = resultReader;
            this._readers = new RowReader[this._queries.Length];
        }

        /// <summary>
        /// Executes only the first statement and returns the affected row count; the finally block
        /// releases the context's connection claim even when execution throws.
        /// </summary>
        internal override int ExecuteNonQuery()
        {
            QueryInfo query = this._queries[0];
            OracleConnection connection =
                (OracleConnection)this._context.ConnectionManager.UseConnection(this._context);
            OracleCommand command = connection.CreateCommand();
            command.CommandText = query.CommandText;
            command.Transaction = (OracleTransaction)this._context.LocalTransaction;
            AssignParameters(command, query.Parameters);

            if (null != this._context.Log)
            {
                this._context.Log.WriteLine(query.CommandText);
                this._context.Log.WriteLine();
            }
            
			Console.WriteLine(query.CommandText);
            
            // Incremented before execution, so a command that fails still counts.
            this._context.QueryCount++;

            try
            {
                return command.ExecuteNonQuery();
            }
            finally
            {
                this._context.ConnectionManager.ReleaseConnection(this._context);
            }
        }

        internal override IEnumerator ExecuteQuery()
        {
            string method = null;
            // GetReader(0) is called here, so the first query runs now if it has not run already.
            IEnumerable<T> enumerable = new OracleQueryEnumerable(this, this.GetReader(0), this._resultReader);
            MethodCallExpression mcs = this._query as MethodCallExpression;
            // Only methods declared on Queryable or Sequence are considered; any other top-level
            // call, or a null query, leaves the lazy sequence unchanged.
            if ((mcs != null && (typeof(Queryable) == mcs.Method.DeclaringType || typeof(Sequence) == mcs.Method.DeclaringType))
                 && (null != (method = mcs.Method.Name)))
            {
                if ("First" == method)
                {
                    // Reads eagerly and stores the single element in an array, so an empty result
                    // fails here rather than during enumeration.
                    enumerable = new T[] { Sequence.First<T>(enumerable) };
                }
                else if ("FirstOrDefault" == method)
                {
                    // With no rows, the stored element is default(T), for example null when T is a
                    // class.
                    enumerable = new T[] { Sequence.FirstOrDefault<T>(enumerable) };
                }
                else if ("Single" == method)
                {
                    // Single and SingleOrDefault also check for a second row, so they read past
                    // the first one.
                    enumerable = new T[] { Sequence.Single<T>(enumerable) };
                }
                else if ("SingleOrDefault" == method)
                {
                    enumerable = new T[] { Sequence.SingleOrDefault<T>(enumerable) };
                }
            }

            // We need to return the enumerator here instead of using 
            // yield return because we need to maintain state that is 
            // stored in the deferred query and readers after this method 
            // returns. 
            //
            // using yield return would lost that state.

            return enumerable.GetEnumerator();
        }

        /// <summary>
        /// The first call for an index executes that query, and later calls return the same reader,
        /// which may already be partly consumed.
        /// </summary>
        internal override RowReader GetReader(int index)
        {
            if (null == this._readers[index])
            {
                this._readers[index] = this.ExecuteReader(index);
            }
            return this._readers[index];
        }

        /// <summary>
        /// Adds one command parameter per query parameter. Cursor-typed parameters are output-only
        /// and get no value. Every other parameter evaluates its expression at this point, so the
        /// value is the one current when the command is built.
        /// </summary>
        static void AssignParameters(OracleCommand command, IEnumerable<SqlParameterInfo> parameters)
        {
            foreach (SqlParameterInfo info in parameters)
            {
                // The cast requires each parameter's SQL type to be an OracleProviderType.
                OracleProviderType type = (OracleProviderType)info.Parameter.SqlType;
                OracleParameter parameter = command.CreateParameter();
                parameter.ParameterName = info.Parameter.Name;
                parameter.OracleType = type.OracleType;
                if (OracleType.Cursor == parameter.OracleType)
                {
                    parameter.Direction = ParameterDirection.Output;
                }
                else
                {
                    object value = info.Expression.Eval();
                    parameter.Value = OracleProviderType.GetParameterData(type.OracleType, value);
                }

                command.Parameters.Add(parameter);
            }
        }

        /// <summary>
        /// Disposes each cached reader that implements IDisposable; slots never executed are null
        /// and fail the as test, so they are skipped.
        /// </summary>
        private void DisposeAll()
        {
            foreach (RowReader reader in _readers)
            {
                IDisposable d = reader as IDisposable;
                if (null != d)
                {
                    d.Dispose();
                }
            }
        }

        /// <summary>
        /// Executes the query at this index and returns its rows in a completing reader; the reader
        /// is registered as a connection user before the finally releases the context's own claim.
        /// </summary>
        private RowReader ExecuteReader(int index)
        {
            QueryInfo query = this._queries[index];
            OracleConnection connection = (OracleConnection)this._context.ConnectionManager.UseConnection(this._context);
            try
            {
                OracleCommand command = connection.CreateCommand();
                command.CommandText = query.CommandText;
                command.Transaction = (OracleTransaction)this._context.LocalTransaction;
                AssignParameters(command, query.Parameters);

                if (null != this._context.Log)
                {
                    this._context.Log.WriteLine(query.CommandText);
                    this._context.Log.WriteLine();
                }
                
                System.Console.WriteLine(query.CommandText);

                this._context.QueryCount++;

                OracleCompletingRowReader reader = new OracleCompletingRowReader(this._context.ConnectionManager, new DataRowReader(command.ExecuteReader()));
                // We need to maintain the connection until the reader is fully acccessed, or
                // until the remainder of the buffered result has been read. After that, the
                // connection can be released.
                this._context.ConnectionManager.UseConnection(reader);
                return reader;
            }
            finally
            {
                // Releases only the context's claim; the claim registered for the reader above is
                // not released here.
                this._context.ConnectionManager.ReleaseConnection(this._context);
            }
        }

        /// <summary>
        /// Each GetEnumerator call returns a new enumerator, but they all share one reader, so a
        /// second enumeration continues from wherever the first stopped.
        /// </summary>
        class OracleQueryEnumerable : IEnumerable<T>
        {
            RowReader _reader;
            ResultReader<T> _resultReader;
            OracleQuerySession<T> _session;

            internal OracleQueryEnumerable(OracleQuerySession<T> session, RowReader reader, ResultReader<T> resultReader)
            {
                this._session = session;
                this._reader = reader;
                this._resultReader = resultReader;
            }

            public IEnumerator<T> GetEnumerator()
            {
                return new OracleQueryEnumerator(this);
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            /// <summary>
            /// MoveNext advances the shared reader, and the row is converted to a T only when
            /// Current is first read at that position.
            /// </summary>
            private class OracleQueryEnumerator : IEnumerator<T>, IDelayDisposable
            {
                OracleQueryEnumerable _enumerable;
                T _current;
                /// <summary>
                /// When set, Dispose leaves the session's readers open, so that one enumerator
                /// finishing does not close readers still in use.
                /// </summary>
                bool _delayDispose;
                /// <summary>
                /// Cleared on each MoveNext, so a row is converted at most once and repeated reads
                /// of Current return the cached object.
                /// </summary>
                bool _hasValue;

                internal OracleQueryEnumerator(OracleQueryEnumerable enumerable)
                {
                    this._enumerable = enumerable;
                }
                public bool DelayDispose
                {
                    get { return this._delayDispose; }
                    set { this._delayDispose = value; }
                }
                /// <summary>
                /// Disposes every reader of the session, not just this enumerator's, unless
                /// disposal is delayed.
                /// </summary>
                public void Dispose()
                {
                    if (!this._delayDispose)
                    {
                        this._enumerable._session.DisposeAll();
                    }
                }
                public T Current
                {
                    get
                    {
                        if (!_hasValue)
                        {
                            _current = this._enumerable._resultReader.Read(this._enumerable._session, this._enumerable._reader);
                            _hasValue = true;
                        }
                        return _current;
                    }
                }
                object IEnumerator.Current
                {
                    get { return this.Current; }
                }
                public bool MoveNext()
                {
                    _hasValue = false;
                    return this._enumerable._reader.Read();
                }
                /// <summary>
                /// Does nothing, so an enumerator cannot be rewound.
                /// </summary>
                void IEnumerator.Reset()
                {
                }
            }
        }
    }
}
