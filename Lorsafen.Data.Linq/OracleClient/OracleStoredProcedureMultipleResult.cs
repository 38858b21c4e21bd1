using System.Collections;
using System.Collections.Generic;
using System.Data.OracleClient;
using System.Data.DLinq.Provider;
using System.Data.DLinq;
using System.Data.DLinq.ProviderBase;

namespace Lorsafen.Data.Linq.OracleClient
{
    /// <summary>
    /// This class is used to access multiple results returned from an Oracle stored procedure.
    /// </summary>
    internal class OracleStoredProcedureMultipleResult : StoredProcedureMultipleResult
    {
        OracleStoredProcedureResultImpl _result;

        /// <summary>
        /// Constructs an instance of OracleStoredProcedureMultipleResult.
        /// </summary>
        /// <param name="context">The OracleContext used to execute the call.</param>
        /// <param name="command">The OracleCommand used to execute the call.</param>
        /// <param name="function">The function being invoked.</param>
        internal OracleStoredProcedureMultipleResult(OracleContext context, OracleCommand command, MetaFunction function)
        {
            // isScalar is false, so the call runs through ExecuteReader on first access and its
            // result sets can be read one after another.
            this._result = new OracleStoredProcedureResultImpl(context, command, function, false);
        }

        /// <summary>
        /// Value set when call returns.
        /// </summary>
        public override int? ReturnValue { get { return this._result.ReturnValue; } }

        /// <summary>
        /// Releases the readers and the command used by the call.
        /// </summary>
        public override void Dispose()
        {
            this._result.Dispose();
        }

        /// <summary>
        /// Retrieves the value of a stored procedure parameter by ordinal.
        /// </summary>
        /// <param name="parameterIndex">The index of the parameter.</param>
        /// <returns>The value of the parameter.</returns>
        public override object GetParameterValue(int parameterIndex)
        {
            return this._result.GetParameterValue(parameterIndex);
        }

        /// <summary>
        /// Enumerates the results of the stored procedure call.
        /// </summary>
        /// <typeparam name="T">The type of object being enumerated.</typeparam>
        /// <returns>The enumerator.</returns>
        public override System.Collections.Generic.IEnumerable<T> GetResults<T>()
        {
            // Each enumeration of a returned sequence moves on to the next result set of the call.
            // Its enumerator is delay-disposed until this object is disposed.
            return this._result.GetResults<T>();
        }
    }
}
