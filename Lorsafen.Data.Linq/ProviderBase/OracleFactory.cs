using System;
using System.Data.DLinq.ProviderBase;
using System.Expressions;

namespace Lorsafen.Data.Linq.ProviderBase
{
    /// <summary>
    /// Node factory for the Oracle passes. It differs from SqlFactory only where Oracle SQL has no form
    /// for what the base would build.
    /// </summary>
    internal class OracleFactory : SqlFactory
    {
        internal OracleFactory(TypeSystemProvider typeProvider)
            : base(typeProvider)
        {
        }

        /// <summary>
        /// An Exists without an operand asks whether the rows of the select it is projected from exist.
        /// The formatter has no unary Exists, so it becomes COUNT(*) over those rows, which is non-zero
        /// exactly when there are any; OracleMultiplexer puts it in a scalar subselect that serves as
        /// the Count of a client query. Every other unary is left to the base.
        /// </summary>
        internal override SqlExpression Unary(SqlNodeType nodeType, SqlExpression expression, Expression sourceExpression)
        {
            SqlExpression result;
            if (nodeType == SqlNodeType.Exists && expression == null)
            {
                result = base.Unary(SqlNodeType.Count, null, sourceExpression);
            }
            else
            {
                result = base.Unary(nodeType, expression, sourceExpression);
            }
            return result;
        }
    }
}
