/*
 * Declares an abstract read session whose subclasses run a query returning an enumerator, or a
 * non-query returning an int.
 */
using System.Collections;
using System.Data.DLinq.ProviderBase;

namespace Lorsafen.Data.Linq.OracleClient
{
    internal abstract class OracleQuerySession : ReadSession
    {
        internal abstract System.Collections.IEnumerator ExecuteQuery();
        internal abstract int ExecuteNonQuery();
    }
}
