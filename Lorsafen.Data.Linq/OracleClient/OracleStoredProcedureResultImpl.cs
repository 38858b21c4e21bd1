/*
 * Executes a stored procedure command on the context's connection and exposes its return value,
 * its output parameters and, in reader mode, its result sets. Execution is lazy: reading a
 * parameter or requesting results runs the command when no reader exists, or when the reader is
 * closed and nothing was buffered. Each GetResultsImpl call after the first moves to the next
 * result set. For multiple-result calls, enumerators are set to delay disposal and kept until
 * Reset or Dispose releases them, along with the reader, command and connection claim.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.OracleClient;
using System.Data.DLinq;
using System.Data.DLinq.Provider;
using System.Data.DLinq.ProviderBase;
using Lorsafen.Data.Linq.ProviderBase;

namespace Lorsafen.Data.Linq.OracleClient
{
    internal class OracleStoredProcedureResultImpl
    {
        OracleCommand _command;
        OracleContext _context;
        MetaFunction _function;
        bool _isScalar;
        /// <summary>
        /// Enumerators handed out for multiple results; Reset clears their delay flag before
        /// disposing each one.
        /// </summary>
        List<IDelayDisposable> _readers;

        OracleCompletingRowReader _completingReader;
        IDataReader _reader;
        /// <summary>
        /// Number of result sets handed out since the last execution; 0 means the reader is still
        /// on its first set.
        /// </summary>
        int _resultSet;

        internal OracleStoredProcedureResultImpl(OracleContext context, OracleCommand command, MetaFunction function, bool isScalar)
        {
            this._context = context;
            this._command = command;
            this._function = function;
            this._isScalar = isScalar;
            this._readers = new List<IDelayDisposable>();
        }

        internal void Dispose()
        {
            this.Reset();
        }

        /// <summary>
        /// True when nothing has run yet, or when the reader has closed and the completing reader
        /// kept no buffered rows, so running the command again is the only way to get data.
        /// </summary>
        private bool NeedToExecute
        {
            get
            {
                if (null == this._reader)
                {
                    return true;
                }
                else if (this._reader.IsClosed)
                {
                    return !this._completingReader.IsBuffered;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// A missing value or DBNull gives null; any other value goes through Convert.ToInt32,
        /// which throws if it cannot be converted or does not fit in an int.
        /// </summary>
        internal int? ReturnValue
        {
            get
            {
                object value = this.GetParameterValue("RETURN_VALUE");
                int? returnValue = null;
                if (null != value)
                {
                    returnValue = Convert.ToInt32(value);
                }
                
                return returnValue;
            }
        }

        internal void ExecuteStoredProcedure()
        {
            try
            {
                // Clears readers, the command and the result-set count left by a previous run
                // before executing again.
                this.Reset();
                OracleConnection connection =
                   (OracleConnection)this._context.ConnectionManager.UseConnection(this._context);
                // Use the connection provided by the datacontext.
                this._command.Connection = connection;
                this._command.Transaction = (OracleTransaction)this._context.LocalTransaction;
                this.LogExecution();

                // Reader mode keeps the data reader open and registers the completing reader as a
                // connection user, so the connection stays held after the finally releases the
                // context's claim.
                if (!this._isScalar)
                {
                    this._reader = this._command.ExecuteReader();
                    this._completingReader = new OracleCompletingRowReader(this._context.ConnectionManager, new DataRowReader(this._reader));
                    this._context.ConnectionManager.UseConnection(this._completingReader);
                }
                else
                {
                    // Scalar mode needs only the output parameters, which are filled in once
                    // ExecuteNonQuery returns.
                    this._command.ExecuteNonQuery();
                }
            }
            finally
            {
                this._context.ConnectionManager.ReleaseConnection(this._context);
            }
        }

        internal object GetParameterValue(int parameterIndex)
        {
            return this.GetParameterValue(this._command.Parameters[parameterIndex].ParameterName);
        }

        internal object GetParameterValue(string parameterName)
        {
            // Runs before the argument checks, so even an invalid name can trigger execution.
            this.Buffer();

            if (null == parameterName)
            {
                throw new ArgumentNullException("parameterName");
            }
            else if (0 == parameterName.Length)
            {
                throw new ArgumentException("The parameter name cannot be empty.", "parameterName");
            }

            OracleParameter p = this._command.Parameters[parameterName];

            // A parameter whose value is DBNull.Value is reported as null.
            if (null != p && DBNull.Value != p.Value)
            {
                return p.Value;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Assumes several result sets, so every enumerator returned is registered for delayed
        /// disposal.
        /// </summary>
        internal IEnumerable<T> GetResults<T>()
        {
            return this.GetResults<T>(true);
        }

        internal IEnumerable<T> GetResults<T>(bool multipleResult)
        {
            return new EnumerableStoredProcedureResults<T>(this, multipleResult);
        }

        /// <summary>
        /// The first call executes the command if needed, and each later call moves to the next
        /// result set. For example, calls for A, B and C read sets 1, 2 and 3, and a fourth call
        /// returns null when no further set exists.
        /// </summary>
        internal IEnumerator<T> GetResultsImpl<T>(bool multipleResult)
        {
            if (this.NeedToExecute)
            {
                this.ExecuteStoredProcedure();
            }
            else if (this._resultSet > 0 && !this._completingReader.NextResult())
            {
                return null;
            }
            this._resultSet++;

            // T must be mapped as one of the function's row types, otherwise
            // InvalidOperationException is thrown.
            MetaType metaType = this._function.GetMultipleResultsRowType(typeof(T));

            if (null == metaType)
            {
                throw new InvalidOperationException(string.Format("Result type '{0}' is not mapped to function '{1}'.", typeof(T), this._function.Name));
            }

            // The cast requires Translate to return an IEnumerator<T> for this metadata and
            // reader.
            IEnumerator<T> result = (IEnumerator<T>)this._context.Translate(metaType, this._completingReader);
            if (multipleResult)
            {
                // If more than one a read on a multiple-result stored proc, we need to make sure nothing happens
                // to any one reader until all of them have been read. 
                IDelayDisposable delayDispose = result as IDelayDisposable;
                delayDispose.DelayDispose = true;
                this._readers.Add(delayDispose);
            }
            return result;
        }

        /// <summary>
        /// Writes a line such as Execute stored procedure: PROC(p1=5, p2=NULL). Return-value
        /// parameters are skipped, DBNull prints as NULL, and the trailing comma and space are
        /// trimmed.
        /// </summary>
        internal void LogExecution()
        {
            if (null != this._context.Log)
            {
                StringBuilder sb = new StringBuilder();
                foreach (OracleParameter parameter in this._command.Parameters)
                {
                    if (ParameterDirection.ReturnValue != parameter.Direction)
                    {
                        sb.Append(string.Format("{0}={1}, ", parameter, (parameter.Value == DBNull.Value ? "NULL" : parameter.Value.ToString())));
                    }
                }
                string message = sb.ToString().TrimEnd(',', ' ');
                this._context.Log.WriteLine(string.Format("Execute stored procedure: {0}({1})", this._command.CommandText, message));
                this._context.Log.WriteLine();
            }
        }

        /// <summary>
        /// Releases, in order, the delayed enumerators, the data reader, the command and the
        /// completing reader's connection claim, then sets the result-set counter back to 0.
        /// </summary>
        internal void Reset()
        {
            foreach (IDelayDisposable reader in this._readers)
            {
                reader.DelayDispose = false;
                reader.Dispose();
            }
            this._readers.Clear();
            if (null != this._reader)
            {
                if (!this._reader.IsClosed)
                {
                    this._reader.Close();
                }
                this._reader.Dispose();
                this._reader = null;
            }
            if (null != this._command)
            {
                this._command.Dispose();
            }
            if (null != this._completingReader)
            {
                this._context.ConnectionManager.ReleaseConnection(this._completingReader);
                this._completingReader.Dispose();
            }
            this._resultSet = 0;
        }

        /// <summary>
        /// Used only in reader mode. It executes the command if needed, then calls CompleteUse on
        /// the completing reader only when that reader is not yet buffered.
        /// </summary>
        private void Buffer()
        {
            if (!this._isScalar)
            {
                if (this.NeedToExecute)
                {
                    this.ExecuteStoredProcedure();
                }
                // if the reader is already buffered, it doesn't need the connection anymore
                if (!(this.NeedToExecute || this._completingReader.IsBuffered))
                {
                    ((IConnectionUser)this._completingReader).CompleteUse();
                }
            }
        }
    }
}
