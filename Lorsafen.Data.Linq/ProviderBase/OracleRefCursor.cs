/*
 * Represents a SqlCursor node built from a source expression and paired with a SqlParameter and a
 * SqlUserQuery.
 */
namespace Lorsafen.Data.Linq.ProviderBase
{
    using System;
    using System.Data.DLinq.ProviderBase;
    using System.Expressions;

    internal class OracleRefCursor : SqlCursor
    {
        private SqlParameter _parameter;
        private SqlUserQuery _query;

        /// <summary>
        /// Only the source expression is passed in, so Parameter and UserQuery stay null until
        /// their setters run, and readers must assign both first.
        /// </summary>
        internal OracleRefCursor(Expression sourceExpression)
            : base(sourceExpression)
        {
        }

        public SqlParameter Parameter
        {
            get
            {
                return this._parameter;
            }
            set
            {
                // Because null is rejected here, the field can't be cleared back to null once it
                // has been set.
                if (null == value)
                {
                    throw new ArgumentNullException("Parameter");
                }
                this._parameter = value;
            }
        }

        public SqlUserQuery UserQuery
        {
            get
            {
                return this._query;
            }
            set
            {
                if (null == value)
                {
                    throw new ArgumentNullException("UserQuery");
                }
                this._query = value;
            }
        }
    }
}
