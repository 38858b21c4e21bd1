// Part of the stand-in for DLinq's provider base (System.Data.DLinq.ProviderBase), written from the
// provider's calls in Lorsafen.Data.Linq. Default queries and projections of mapped types.
using System;
using System.Collections.Generic;
using System.Data.DLinq.Provider;
using System.Expressions;
using System.Reflection;

namespace System.Data.DLinq.ProviderBase {
    internal class Translator {
        private readonly DataServices _services;
        private readonly SqlFactory _sql;
        private readonly TypeSystemProvider _typeProvider;

        internal Translator(DataServices services, SqlFactory factory, TypeSystemProvider typeProvider) {
            _services = services;
            _sql = factory;
            _typeProvider = typeProvider;
        }

        /// <summary>
        /// SELECT [alias ref] FROM [table] [alias]: a select over an alias of the type's table whose
        /// selection is the alias reference itself, so that Where, OrderBy, Take … on a table extend this
        /// select (LockSelect wraps only when the selection is not an alias ref). SqlBinder expands a
        /// reference to a table's alias into BuildDefaultProjection over it, bound to the table's columns.
        /// </summary>
        internal SqlNode BuildDefaultQuery(MetaType rowType, Expression source, bool allowDeferred) {
            SqlTable table = _sql.Table(rowType.Table, rowType, source);
            SqlAlias alias = new SqlAlias(table);
            return new SqlSelect(new SqlAliasRef(alias), alias, source);
        }

        /// <summary>
        /// new T { M1 = item.M1, … } for the given members, in their order: a SqlNew (parameterless
        /// constructor, no args) whose member assignments are SqlMember over item.
        /// </summary>
        internal SqlNew BuildDefaultProjection(SqlExpression item, MetaType type, IEnumerable<MetaDataMember> members, bool allowDeferred, Expression source) {
            List<SqlMemberAssign> bindings = new List<SqlMemberAssign>();
            foreach (MetaDataMember m in members) {
                bindings.Add(new SqlMemberAssign(m.Member, _sql.Member(item, m.Member)));
            }
            return _sql.New(type, type.Type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null), null, bindings, source);
        }
    }
}
