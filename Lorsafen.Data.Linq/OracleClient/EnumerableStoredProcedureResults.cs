/*
 * Wraps a stored procedure result so it can be enumerated more than once: every enumeration after
 * the first resets the shared result, then asks it for rows typed as T, passing along whether
 * multiple result sets were requested.
 */
using System.Collections;
using System.Collections.Generic;

namespace Lorsafen.Data.Linq.OracleClient
{
    internal class EnumerableStoredProcedureResults<T> :
        IEnumerable<T>
    {
        private readonly bool _multipleResults;
        private readonly OracleStoredProcedureResultImpl _result;
        private bool _hasBeenEnumerated;

        internal EnumerableStoredProcedureResults(OracleStoredProcedureResultImpl result, bool multipleResults)
        {
            _result = result;
            _multipleResults = multipleResults;
        }

        #region IEnumerable<T> Members
        public IEnumerator<T> GetEnumerator()
        {
            //  do not reset the result before the first enumeration
            if (_hasBeenEnumerated)
                _result.Reset();

            // Set before fetching, so any later GetEnumerator call resets the result even if this
            // enumeration is never consumed.
            _hasBeenEnumerated = true;

            return _result.GetResultsImpl<T>(_multipleResults);
        }
        #endregion
        #region IEnumerable Members
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion
    }
}
