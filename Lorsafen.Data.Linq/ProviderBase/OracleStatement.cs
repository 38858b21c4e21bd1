/*
 * Declares an abstract SqlStatement base for Oracle nodes and an OracleNodeType enumeration with
 * RefCursor as its only member.
 */
namespace Lorsafen.Data.Linq.ProviderBase
{
    using System.Data.DLinq.ProviderBase;
    using System.Expressions;

    internal abstract class OracleStatement : SqlStatement
    {
        internal OracleStatement(OracleNodeType nodeType, Expression sourceExpression) : base(SqlNodeType.RefCursor, sourceExpression)
        {
        }
    }

    internal enum OracleNodeType
    {
        /// <summary>
        /// Set explicitly to zero, which is also the enum's default value.
        /// </summary>
        RefCursor = 0
    }
}
