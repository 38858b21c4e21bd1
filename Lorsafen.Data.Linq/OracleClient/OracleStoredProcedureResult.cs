/*
 * Adapts stored procedure calls to the two result shapes, and both delegate to an
 * OracleStoredProcedureResultImpl. The non-generic class builds it in scalar mode, so the command
 * runs without a reader and only the return value and output parameters are read. The generic
 * class builds it in reader mode and enumerates one result set of T.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data.OracleClient;
using System.Data.DLinq.Provider;
using System.Data.DLinq;

namespace Lorsafen.Data.Linq.OracleClient
{
    internal class OracleStoredProcedureResult : StoredProcedureResult
    {
        OracleStoredProcedureResultImpl _result;
        /// <summary>
        /// In scalar mode GetParameterValue never executes the command, so ExecuteStoredProcedure
        /// must be called before values are read.
        /// </summary>
        internal OracleStoredProcedureResult(OracleContext context, OracleCommand command, MetaFunction function)
        {
            this._result = new OracleStoredProcedureResultImpl(context, command, function, true);
        }

        public override int? ReturnValue 
        { 
            get { return this._result.ReturnValue; }
        }

        public void ExecuteStoredProcedure()
        {
            this._result.ExecuteStoredProcedure();
        }

        public override object GetParameterValue(int parameterIndex)
        {
            return this._result.GetParameterValue(parameterIndex);
        }
    }

    internal class OracleStoredProcedureResult<T> : StoredProcedureResult<T> 
    {
        OracleStoredProcedureResultImpl _result;
        internal OracleStoredProcedureResult(OracleContext context, OracleCommand command, MetaFunction function)
        {
            this._result = new OracleStoredProcedureResultImpl(context, command, function, false);
        }

        public void Dispose()
        {
            this._result.Dispose();
        }

        public override int? ReturnValue { get { return this._result.ReturnValue; } }

        public override System.Collections.Generic.IEnumerator<T> GetEnumerator()
        {
            // Passes false because there is only one result set, so the enumerator is not set to
            // delay disposal or tracked for Reset.
            return this._result.GetResults<T>(false).GetEnumerator();
        }

        public override object GetParameterValue(int parameterIndex)
        {
            return this._result.GetParameterValue(parameterIndex);
        }
    }
}
