/*
 * Translates a query expression tree into a tree of SQL nodes for an Oracle back end. ConvertOuter
 * or ConvertInner enter VisitInner, which dispatches on node type; sequence operator calls go
 * through VisitMethodCall and VisitSequenceOperatorCall to per-operator visitors that build
 * selects, joins, unions and sub-selects with the SqlFactory. Lambda parameters are bound to SQL
 * nodes in _map before each lambda body is visited, so a body must be visited only after its
 * parameter is mapped. _outerNode marks the top-level node, letting aggregates, quantifiers and
 * First return a whole select instead of a sub-select, and _dominatingExpression is the source
 * expression that new nodes are tagged with. Insert, update and delete commands become SQL
 * statements, optionally followed by a ref cursor that returns the affected rows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Data.DLinq;
using System.Data.DLinq.Provider;
using System.Data.DLinq.ProviderBase;
using System.Expressions;
using System.Reflection;
using System.Query;
using System.Data.DLinq.Expressions;

namespace Lorsafen.Data.Linq.ProviderBase
{
    /// <summary>
    /// An instance keeps its state between calls: parameter bindings in _map, group registrations
    /// in _gmap, plus the current dominating expression and the outer-node flag. Every conversion
    /// run through one instance therefore sees the bindings left by earlier visits.
    /// </summary>
    internal class OracleQueryConverter
    {
        private readonly SqlEval _evalBuilder;
        /// <summary>
        /// Maps a grouping node built by VisitGroupBy to the grouped select it came from.
        /// VisitAggregate looks entries up through FindGroupSelect, so that an aggregate over a
        /// group can become an extra column of that select instead of a correlated sub-query.
        /// </summary>
        private readonly Dictionary<SqlNode, SqlSelect> _gmap;
        /// <summary>
        /// Binds each lambda parameter to the SQL node that stands for it. Visitors write an entry
        /// just before visiting a lambda body, and VisitParameter reads it back; entries are
        /// overwritten, not removed, when a parameter object is reused.
        /// </summary>
        private readonly Dictionary<ParameterExpression, SqlNode> _map;
        private readonly DataServices _services;
        private readonly SqlFactory _sql;
        private readonly Translator _translator;
        private readonly TypeSystemProvider _typeProvider;
        /// <summary>
        /// Passed to the translator when default queries and projections are built. It is true by
        /// default and is set to false only for the length of VisitUpdate.
        /// </summary>
        private bool _allowDeferred;
        /// <summary>
        /// Source expression that new SQL nodes are tagged with. VisitInner swaps it for the
        /// duration of each visit and restores it in a finally block, so a nested visit cannot leak
        /// its choice to its parent.
        /// </summary>
        private Expression _dominatingExpression;
        /// <summary>
        /// True only while the node handed to ConvertOuter is being dispatched; Visit clears it for
        /// every nested visit and restores it afterwards.
        /// </summary>
        private bool _outerNode;

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Visitor Pattern")]
        internal OracleQueryConverter(DataServices services, SqlEval evalBuilder,
            TypeSystemProvider typeProvider, Translator translator, SqlFactory sql)
        {
            this._services = services;
            this._evalBuilder = evalBuilder;
            this._translator = translator;
            this._sql = sql;
            this._typeProvider = typeProvider;
            this._map = new Dictionary<ParameterExpression, SqlNode>();
            this._gmap = new Dictionary<SqlNode, SqlSelect>();
            // Deferred loading is allowed until VisitUpdate turns it off for its own translation.
            this._allowDeferred = true;
        }

        /// <summary>
        /// Converts a nested expression, using the given expression as the starting dominating
        /// expression. The outer flag is cleared while visiting and put back afterwards, so callers
        /// already inside an outer conversion keep their own setting; the dominating expression is
        /// not restored on return.
        /// </summary>
        internal SqlNode ConvertInner(Expression node, Expression dominantExpression)
        {
            this._dominatingExpression = dominantExpression;
            bool savedIsOuterMostSelect = this._outerNode;
            this._outerNode = false;

            // VisitInner is called directly rather than Visit, because the flag was already
            // cleared above.
            SqlNode converted = this.VisitInner(node);

            this._outerNode = savedIsOuterMostSelect;
            return converted;
        }

        /// <summary>
        /// Entry point for a whole query. The node is its own dominating expression and _outerNode
        /// is set so the top operator can produce a full select; the flag is left true after the
        /// call returns.
        /// </summary>
        internal SqlNode ConvertOuter(Expression node)
        {
            this._dominatingExpression = node;
            this._outerNode = true;
            SqlNode n = this.VisitInner(node);

            // Only scalar results get wrapped here; an outermost Count, Any or First already
            // returns a SqlSelect from its visitor. A projected constant or member access, for
            // example, arrives here as a SqlExpression and gets a select with no FROM source.
            SqlExpression sqlExpr = n as SqlExpression;
            if (sqlExpr != null)
            {
                // for queries that return scalars, need to build a proper select
                n = new SqlSelect(sqlExpr, null, this._dominatingExpression);
            }

            return n;
        }

        /// <summary>
        /// Decides whether a conversion from t1 to t2 can be left out of the SQL. Nullable wrappers
        /// are stripped first; then assignable types, runtime-only types and types with the same
        /// provider type are accepted; otherwise a widening table keyed on TypeCode decides. For
        /// example Int32 to Int64 returns true, Int32 to Single returns false, and Int64 to Int32
        /// returns false.
        /// </summary>
        private bool CanIgnoreConversion(Type t1, Type t2)
        {
            // Stripping nullability means int? to int compares Int32 with Int32, which is
            // assignable, so the cast is ignored.
            t1 = TypeSystem.GetNonNullableType(t1);
            t2 = TypeSystem.GetNonNullableType(t2);

            if (t2.IsAssignableFrom(t1))
                return true;

            // A runtime-only type on either side cannot be converted in SQL, so the conversion is
            // dropped instead of being emitted.
            if (this._typeProvider.From(t1).IsRuntimeOnlyType ||
                this._typeProvider.From(t2).IsRuntimeOnlyType)
                return true;

            ProviderType from1 = this._typeProvider.From(t1);
            ProviderType from2 = this._typeProvider.From(t2);
            // Different CLR types that map to the same provider type need no SQL conversion.
            if (from1 == from2)
                return true;

            TypeCode c1 = Type.GetTypeCode(t1);
            TypeCode c2 = Type.GetTypeCode(t2);
            // Each case lists the target codes that hold every value of the source code; a target
            // missing from a list falls through to return false.
            switch (c1)
            {
                case TypeCode.SByte:
                    switch (c2)
                    {
                        case TypeCode.SByte:
                        case TypeCode.Int16:
                        case TypeCode.Int32:
                        case TypeCode.Int64:
                        case TypeCode.Single:
                        case TypeCode.Double:
                        case TypeCode.Decimal:
                            return true;
                    }
                    break;
                case TypeCode.Byte:
                    switch (c2)
                    {
                        case TypeCode.Byte:
                        case TypeCode.Int16:
                        case TypeCode.UInt16:
                        case TypeCode.Int32:
                        case TypeCode.UInt32:
                        case TypeCode.Int64:
                        case TypeCode.UInt64:
                        case TypeCode.Single:
                        case TypeCode.Double:
                        case TypeCode.Decimal:
                            return true;
                    }
                    break;
                case TypeCode.Int16:
                    switch (c2)
                    {
                        case TypeCode.Int16:
                        case TypeCode.Int32:
                        case TypeCode.Int64:
                        case TypeCode.Single:
                        case TypeCode.Double:
                        case TypeCode.Decimal:
                            return true;
                    }
                    break;
                case TypeCode.UInt16:
                    switch (c2)
                    {
                        case TypeCode.UInt16:
                        case TypeCode.Int32:
                        case TypeCode.UInt32:
                        case TypeCode.Int64:
                        case TypeCode.UInt64:
                        case TypeCode.Single:
                        case TypeCode.Double:
                        case TypeCode.Decimal:
                            return true;
                    }
                    break;
                // Int32 may widen to Double but not to Single, since the list omits Single.
                case TypeCode.Int32:
                    switch (c2)
                    {
                        case TypeCode.Int32:
                        case TypeCode.Int64:
                        case TypeCode.Double:
                        case TypeCode.Decimal:
                            return true;
                    }
                    break;
                case TypeCode.UInt32:
                    switch (c2)
                    {
                        case TypeCode.UInt32:
                        case TypeCode.Int64:
                        case TypeCode.UInt64:
                        case TypeCode.Double:
                        case TypeCode.Decimal:
                            return true;
                    }
                    break;
                case TypeCode.Int64:
                    switch (c2)
                    {
                        case TypeCode.Int64:
                        case TypeCode.Double:
                        case TypeCode.Decimal:
                            return true;
                    }
                    break;
                // UInt64 is accepted only for itself, so a conversion to Decimal or Double is
                // emitted.
                case TypeCode.UInt64:
                    switch (c2)
                    {
                        case TypeCode.UInt64:
                            return true;
                    }
                    break;
                // Single, Double and Decimal share one list, so Single to Single is false here; it
                // is normally caught earlier by the assignability check.
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    switch (c2)
                    {
                        case TypeCode.Double:
                        case TypeCode.Decimal:
                            return true;
                    }
                    break;
                // Codes outside the table, such as String, Boolean, Char or DateTime, are ignored
                // only when both types are identical.
                default:
                    return t1 == t2;
            }
            return false;
        }

        /// <summary>
        /// Returns the node unchanged when it is not an expression, when the target is object, or
        /// when CanIgnoreConversion accepts the pair; otherwise wraps it in a convert node typed
        /// with the target's provider type. Selects and other non-expression nodes therefore pass
        /// through untouched.
        /// </summary>
        private SqlNode ChangeType(SqlNode node, Type type)
        {
            SqlExpression n = node as SqlExpression;
            if (n == null || type == typeof(object) || this.CanIgnoreConversion(n.ClrType, type))
                return node;
            return this._sql.UnaryConvert(type, this._typeProvider.From(type), n, n.SourceExpression);
        }

        /// <summary>
        /// Picks the expression that new nodes should be attributed to. A method call (a sequence
        /// operator) wins over a non-call; when both or neither are calls, the newer one wins.
        /// Tracing: last = Where(...), next = x.Price gives last; last = x.Price, next = Count(...)
        /// gives next; a null next keeps last.
        /// </summary>
        private static Expression ChooseBestDominatingExpression(Expression last, Expression next)
        {
            if (last != null)
            {
                if (next == null)
                    return last;

                if (next is MethodCallExpression)
                    // If we are a sequence operation, we become the dominator
                    return next;

                if (last is MethodCallExpression)
                    // Last was a sequence operation, it's better than the next
                    return last;
            }

            // Default to the next one
            return next;
        }

        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "1"), SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Big switch statement")]
        private SqlSelect CoerceToSequence(SqlNode node)
        {
            SqlSelect result = node as SqlSelect;
            if (result != null)
            {
                return result;
            }

            // Unwrapping lets a sub-query produced for a nested query be used directly as a
            // sequence source instead of as a value.
            if (node.NodeType == SqlNodeType.Multiset || node.NodeType == SqlNodeType.Element)
            {
                return ((SqlSubSelect)node).Select;
            }
            else if (node.NodeType == SqlNodeType.ArrayConstructor)
            {
                throw new Exception("Constructed array sequences not supported yet.");
            }
            
            // This cast throws InvalidCastException for nodes that are neither selects nor
            // expressions, such as a statement.
            SqlExpression scalar = (SqlExpression)node;
            // Need to create new select
            SqlAlias alias = new SqlAlias(scalar);
            SqlAliasRef aliasRef = new SqlAliasRef(alias);
            return new SqlSelect(aliasRef, alias, this._dominatingExpression);
        }

        /// <summary>
        /// Removes every cast layer, not just one, so a chain of casts around a member access
        /// reduces to the member access itself; a null input returns null.
        /// </summary>
        private static Expression Decast(Expression exp)
        {
            // When a nullable is cast to non-nullable, we want to remove the cast because it is only
            // needed for the compilation.
            while (exp != null && exp.NodeType == ExpressionType.Cast)
                exp = ((UnaryExpression)exp).Operand;
            return exp;
        }

        /// <summary>
        /// Builds an evaluator for the SQL expression and runs it at conversion time; Take and Skip
        /// use it to turn their count into a fixed value.
        /// </summary>
        private object Eval(SqlExpression expr)
        {
            return this._evalBuilder.Visit(expr).Eval();
        }

        /// <summary>
        /// Walks through alias references, member accesses and select projections until it reaches
        /// a node registered by VisitGroupBy, and returns the grouped select stored for it. If the
        /// walk ends at an unregistered node it returns null, since TryGetValue leaves the out
        /// value null.
        /// </summary>
        private SqlSelect FindGroupSelect(SqlNode exp)
        {
            switch (exp.NodeType)
            {
                case SqlNodeType.AliasRef:
                    return this.FindGroupSelect(((SqlAliasRef)exp).Alias.Node);
                case SqlNodeType.Member:
                    return this.FindGroupSelect(((SqlMember)exp).Expression);
                case SqlNodeType.Select:
                    return this.FindGroupSelect(((SqlSelect)exp).Selection);
            }
            SqlSelect sel;
            this._gmap.TryGetValue(exp, out sel);
            return sel;
        }

        /// <summary>
        /// Builds an aggregate node of the given kind, typed from the caller's return type; a null
        /// operand is passed through and is how a plain COUNT is expressed.
        /// </summary>
        private SqlExpression GetAggregate(SqlNodeType aggType, Type clrType, SqlExpression exp)
        {
            ProviderType returnProviderType = this._typeProvider.From(clrType);

            return new SqlUnary(aggType, clrType, returnProviderType, exp, this._dominatingExpression);
        }

        /// <summary>
        /// Visits each call argument in order and pairs it with the mapped function parameter at
        /// the same position. A call with more arguments than mapped parameters throws
        /// IndexOutOfRangeException from the array access.
        /// </summary>
        private List<SqlExpression> GetFunctionParameters(MethodCallExpression mce, MetaFunction function)
        {
            List<SqlExpression> results = new List<SqlExpression>(mce.Parameters.Count);
            MetaParameter[] parameters = function.GetParameters().ToArray();
            int index = 0;
            foreach (Expression arg in mce.Parameters)
            {
                SqlExpression sqlarg = this.VisitExpression(arg);
                MetaParameter param = parameters[index++];
                // A declared database type on the parameter overrides the SQL type, but only for
                // simple typed argument expressions; other argument shapes keep the type they were
                // given.
                if (!string.IsNullOrEmpty(param.DBType))
                {
                    SqlSimpleTypeExpression sqlSimpleParameter = sqlarg as SqlSimpleTypeExpression;
                    if (sqlSimpleParameter != null)
                    {
                        ProviderType sqlType = this._typeProvider.Parse(param.DBType);
                        sqlSimpleParameter.SetSqlType(sqlType);
                    }
                }
                results.Add(sqlarg);
            }

            return results;
        }

        /// <summary>
        /// A simple source is a select with no grouping, Top or Distinct whose FROM is an alias of
        /// a table, possibly through further nested selects that are themselves simple. For example
        /// a Where over a table yields select-from-alias(table), which returns that table; a
        /// Distinct on any level returns null.
        /// </summary>
        private SqlTable GetSimpleSource(SqlSelect sel)
        {
            // this looks for a special source pattern that is referred to as a 'simple source'
            if (sel.GroupBy.Count > 0 || sel.Top != null || sel.IsDistinct)
                return null;
            SqlAlias alias = sel.From as SqlAlias;
            if (alias == null)
                return null;

            SqlTable table = alias.Node as SqlTable;
            if (table != null)
                return table;

            SqlSelect sel2 = alias.Node as SqlSelect;
            if (sel2 == null)
                return null;

            return this.GetSimpleSource(sel2);
        }

        /// <summary>
        /// Returns the table only when the sequence is a constant holding an ITable; any other
        /// shape, including a constant of another type, gives null.
        /// </summary>
        private static ITable GetTable(Expression sequence)
        {
            ConstantExpression cex = sequence as ConstantExpression;
            if (cex != null)
            {
                return cex.Value as ITable;
            }
            return null;
        }

        private static bool IsConstNull(ConstantExpression expr)
        {
            return expr.Value == null;
        }

        private bool IsSimpleSource(SqlSelect sel)
        {
            return this.GetSimpleSource(sel) != null;
        }

        /// <summary>
        /// Wraps the select in a new outer select when it already has a non-alias projection or any
        /// Where, OrderBy, GroupBy, Having or Top; otherwise returns it unchanged. Callers then add
        /// their own clause to the result without changing the meaning of clauses already present;
        /// for example Take(5).Where(p) filters the five rows instead of the whole table.
        /// </summary>
        private SqlSelect LockSelect(SqlSelect sel)
        {
            if (sel.Selection.NodeType != SqlNodeType.AliasRef ||
            sel.Where != null || sel.OrderBy.Count > 0 || sel.GroupBy.Count > 0
            || sel.Having != null || sel.Top != null)
            {
                SqlAlias alias = new SqlAlias(sel);
                SqlAliasRef aref = new SqlAliasRef(alias);
                // The new select projects the alias reference, so its Selection is always an alias
                // reference; VisitOfType relies on that.
                return new SqlSelect(aref, alias, this._dominatingExpression);
            }
            return sel;
        }

        /// <summary>
        /// Looks up the mapping for the table's row type and lets the translator build its default
        /// query over it.
        /// </summary>
        private SqlNode TranslateConstantTable(ITable table)
        {
            MetaTable mt = _services.Model.GetTable(table.RowType);
            return _translator.BuildDefaultQuery(mt.RowType, this._dominatingExpression, _allowDeferred);
        }

        /// <summary>
        /// Builds the call node from the visited arguments, aliases it as a FROM source and
        /// projects every persistent data member of the function's row type with the default
        /// projection, so the call reads like a table.
        /// </summary>
        private SqlNode TranslateTableValuedFunction(MethodCallExpression mce, MetaFunction function)
        {
            List<SqlExpression> parameters = GetFunctionParameters(mce, function);

            SqlTableValuedFunctionCall stvf =
                _sql.TableValuedFunctionCall(function.RowType, mce.Method.ReturnType, function.MappedName, parameters, mce);
            SqlAlias alias = new SqlAlias(stvf);
            SqlAliasRef aref = new SqlAliasRef(alias);
            SqlNew projection = _translator.BuildDefaultProjection(aref, function.RowType,
                function.RowType.GetPersistentDataMembers(), _allowDeferred, mce);
            return new SqlSelect(projection, alias, mce);
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Big switch statement"), SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Exception is rethrown"), SuppressMessage("Microsoft.Design", "CA2200:RethrowToPreserveStackDetails")]
        internal SqlNode Visit(Expression node)
        {
            bool savedIsOuterMostSelect = this._outerNode;
            this._outerNode = false;

            SqlNode result = this.VisitInner(node);

            this._outerNode = savedIsOuterMostSelect;
            return result;
        }

        /// <summary>
        /// Translates Count, LongCount, Sum, Min, Max and Average in three ways: as a whole select
        /// when outermost, as an extra column on an existing group select when the sequence is a
        /// registered group, and otherwise as a scalar sub-select. The lambda parameter is bound to
        /// an alias of the source before its body is visited.
        /// </summary>
        private SqlNode VisitAggregate(Expression sequence, LambdaExpression lambda, SqlNodeType aggType, Type returnType)
        {
            // For Count and LongCount, a lambda is a filter and not the expression that is
            // aggregated.
            bool isCount = aggType == SqlNodeType.Count || aggType == SqlNodeType.LongCount;
            // Visit restores _outerNode after this call, so the outer check below still refers to
            // this aggregate node.
            var n = this.Visit(sequence);
            SqlSelect sel = this.CoerceToSequence(n);
            SqlAlias alias = new SqlAlias(sel);
            SqlAliasRef aref = new SqlAliasRef(alias);
            if (lambda != null)
            {
                this._map[lambda.Parameters[0]] = aref;
            }

            // Outermost case. For Count(x => x.Active) the predicate becomes the WHERE and the
            // aggregate gets a null operand; for Sum(x => x.Price) the body is the aggregated
            // value; for Sum() with no lambda the row reference itself is aggregated; for Count()
            // both stay null.
            if (this._outerNode)
            {
                SqlExpression where = lambda != null ? this.VisitExpression(lambda.Body) : null;
                SqlExpression filter = null;
                if (isCount && where != null)
                {
                    filter = where;
                    where = null;
                }
                else if (where == null && !isCount)
                {
                    where = aref;
                }
                SqlSelect select = new SqlSelect(this.GetAggregate(aggType, returnType, where), alias, this._dominatingExpression);
                select.Where = filter;
                // Ordering kept from the source would have no effect on a single aggregate value,
                // so it is turned off.
                select.OrderingType = SqlOrderingType.NoOrder; // remove useless ordering 
                return select; // return multiset
            }

            // Count with a predicate skips the group path, since the predicate would have to
            // become a filter rather than the aggregated value.
            if (!isCount || lambda == null)
            {
                SqlSelect groupSelect = this.FindGroupSelect(n);
                // The group path applies only when the group select reads from an alias over
                // another select, which is the shape VisitGroupBy produces.
                if (groupSelect != null && groupSelect.From is SqlAlias && ((SqlAlias)groupSelect.From).Node.NodeType == SqlNodeType.Select)
                {
                    SqlExpression where = null;
                    if (lambda != null)
                    {
                        // The lambda is rebound from the alias built above to the group's own
                        // source alias, so its body refers to columns of the grouped rows.
                        var groupAlias = (SqlAlias)groupSelect.From;
                        var groupAliasRef = new SqlAliasRef(groupAlias);
                        this._map[lambda.Parameters[0]] = groupAliasRef;
                        where = this.VisitExpression(lambda.Body);
                    }
                    SqlExpression newAgg = this.GetAggregate(aggType, returnType, where);
                    // The aggregate is added as a new column of the group select and referenced by
                    // column, so the group query computes it beside its key.
                    SqlColumn col = new SqlColumn(newAgg.ClrType, newAgg.SqlType, null, newAgg, this._dominatingExpression);
                    groupSelect.Row.Columns.Add(col);
                    return new SqlColumnRef(col);
                }
            }

            // Fallback: a correlated scalar sub-select over the alias. For Count the lambda body
            // is the WHERE; for the others it is the aggregated value.
            SqlExpression lambdaBody = lambda != null ? this.VisitExpression(lambda.Body) : null;
            SqlSelect subselect = new SqlSelect(this.GetAggregate(aggType, returnType, isCount ? null : lambdaBody), alias, this._dominatingExpression);
            subselect.Where = isCount ? lambdaBody : null;
            return this._sql.SubSelect(SqlNodeType.ScalarSubSelect, subselect);
        }

        /// <summary>
        /// Translates an "as" conversion into a Treat node. A select operand is first wrapped as a
        /// multiset sub-select so it can be treated as a value; any other non-expression node
        /// throws.
        /// </summary>
        private SqlNode VisitAs(UnaryExpression asExpression)
        {
            SqlNode operand = this.Visit(asExpression.Operand);
            var se = operand as SqlExpression;
            if (se == null)
            {
                var sel = operand as SqlSelect;
                if (sel != null)
                {
                    var subSelect = this._sql.SubSelect(SqlNodeType.Multiset, sel);
                    return new SqlUnary(SqlNodeType.Treat, asExpression.Type, this._typeProvider.From(asExpression.Type), subSelect, asExpression);
                }
                throw new Exception("Did not expect 'as' operator here '" + asExpression + "'.");
            }
            return new SqlUnary(SqlNodeType.Treat, asExpression.Type, this._typeProvider.From(asExpression.Type), se, asExpression);
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        private SqlNode VisitBinary(BinaryExpression binary)
        {
            SqlExpression left = this.VisitExpression(binary.Left);
            SqlExpression right = this.VisitExpression(binary.Right);

            SqlExpression power;
            SqlExpression resultExpr;

            switch (binary.NodeType)
            {
                case ExpressionType.Add:
                case ExpressionType.AddChecked:
                    resultExpr = this._sql.Binary(SqlNodeType.Add, left, right);
                    break;
                // And and AndAlso both become a logical And, while BitwiseAnd has its own node; Or
                // and OrElse likewise both map to Or.
                case ExpressionType.And:
                case ExpressionType.AndAlso:
                    resultExpr = this._sql.Binary(SqlNodeType.And, left, right);
                    break;
                case ExpressionType.BitwiseAnd:
                    resultExpr = this._sql.Binary(SqlNodeType.BitAnd, left, right);
                    break;
                case ExpressionType.BitwiseOr:
                    resultExpr = this._sql.Binary(SqlNodeType.BitOr, left, right);
                    break;
                case ExpressionType.BitwiseXor:
                    resultExpr = this._sql.Binary(SqlNodeType.BitXor, left, right);
                    break;
                case ExpressionType.Coalesce:
                    resultExpr = this._sql.Binary(SqlNodeType.Coalesce, left, right);
                    break;
                case ExpressionType.Divide:
                    resultExpr = this._sql.Binary(SqlNodeType.Div, left, right);
                    break;
                case ExpressionType.EQ:
                    resultExpr = this._sql.Binary(SqlNodeType.EQ, left, right);
                    break;
                case ExpressionType.GE:
                    resultExpr = this._sql.Binary(SqlNodeType.GE, left, right);
                    break;
                case ExpressionType.GT:
                    resultExpr = this._sql.Binary(SqlNodeType.GT, left, right);
                    break;
                case ExpressionType.LE:
                    resultExpr = this._sql.Binary(SqlNodeType.LE, left, right);
                    break;
                case ExpressionType.LShift:
                    // A left shift becomes multiplication by POWER(2, right); for x << 3 this
                    // builds x * POWER(2, 3), which is x * 8. The function result takes the right
                    // operand's CLR type.
                    power = this._sql.FunctionCall(right.ClrType, "POWER", new SqlExpression[] { this._sql.Literal(2, right.SourceExpression), right }, right.SourceExpression);
                    resultExpr = this._sql.Multiply(left, power);
                    break;
                case ExpressionType.LT:
                    resultExpr = this._sql.Binary(SqlNodeType.LT, left, right);
                    break;
                case ExpressionType.Modulo:
                    resultExpr = this._sql.Binary(SqlNodeType.Mod, left, right);
                    break;
                case ExpressionType.Multiply:
                case ExpressionType.MultiplyChecked:
                    resultExpr = this._sql.Binary(SqlNodeType.Mul, left, right);
                    break;
                case ExpressionType.NE:
                    resultExpr = this._sql.Binary(SqlNodeType.NE, left, right);
                    break;
                case ExpressionType.Or:
                case ExpressionType.OrElse:
                    resultExpr = this._sql.Binary(SqlNodeType.Or, left, right);
                    break;
                case ExpressionType.RShift:
                    // A right shift becomes division by POWER(2, right); for x >> 2 this builds x
                    // / POWER(2, 2), which is x / 4.
                    power = this._sql.FunctionCall(right.ClrType, "POWER", new SqlExpression[] { this._sql.Literal(2, right.SourceExpression), right }, right.SourceExpression);
                    resultExpr = this._sql.Divide(left, power);
                    break;
                case ExpressionType.Subtract:
                case ExpressionType.SubtractChecked:
                    resultExpr = this._sql.Binary(SqlNodeType.Sub, left, right);
                    break;
                default:
                    throw new Exception("Binary operator not recognized");
            }
            return resultExpr;
        }

        /// <summary>
        /// Cast, Convert and ConvertChecked all end here and differ only in the source node kind.
        /// </summary>
        private SqlNode VisitCast(UnaryExpression cast)
        {
            return this.VisitChangeType(cast.Operand, cast.Type);
        }

        /// <summary>
        /// Visits the operand and lets ChangeType decide whether the conversion survives into SQL.
        /// </summary>
        private SqlNode VisitChangeType(Expression expression, Type type)
        {
            var operand = this.Visit(expression);
            return this.ChangeType(operand, type);
        }

        /// <summary>
        /// Both sources are coerced to selects and combined by a union node that passes true as its
        /// third argument, where VisitUnion passes false; that flag is the only difference between
        /// the two operators here.
        /// </summary>
        private SqlNode VisitConcat(Expression source1, Expression source2)
        {
            SqlSelect sel1 = this.VisitSequence(source1);
            SqlSelect sel2 = this.VisitSequence(source2);
            SqlUnion union = new SqlUnion(sel1, sel2, true);
            SqlAlias alias = new SqlAlias(union);
            SqlAliasRef aref = new SqlAliasRef(alias);
            return new SqlSelect(aref, alias, this._dominatingExpression);
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "single switch statement")]
        private SqlExpression VisitConditional(ConditionalExpression cond)
        {
            var whens = new List<SqlWhen>(1);
            Expression ex = cond;
            while (ex.NodeType == ExpressionType.Conditional)
            {
                cond = (ConditionalExpression)ex;
                whens.Add(new SqlWhen(this.VisitExpression(cond.Test), this.VisitExpression(cond.IfTrue)));
                ex = cond.IfFalse;
            }
            SqlExpression @else = this.VisitExpression(ex);
            return this._sql.SearchedCase(whens.ToArray(), @else, this._dominatingExpression);
        }

        /// <summary>
        /// Checks in a fixed order: a table constant becomes its default query, an embedded
        /// queryable is translated from its expression tree, a null becomes a typed NULL literal, a
        /// bool becomes a literal, and any other value becomes a client parameter.
        /// </summary>
        private SqlNode VisitConstant(ConstantExpression cons)
        {
            var table = cons.Value as ITable;
            if (table != null)
            {
                return this.TranslateConstantTable(table);
            }

            // This is the CSQL case: a query expression was cast to an IQueryable
            var q = cons.Value as IQueryable;
            if (q != null)
            {
                return this.Visit(q.Expression);
            }

            Type clrType = cons.Type;
            // The null literal still carries the constant's static type, so later type checks see
            // a typed NULL.
            if (IsConstNull(cons))
            {
                return new SqlLiteral(clrType, this._typeProvider.From(clrType), null, this._dominatingExpression);
            }

            // Bool constants are emitted as literals, while every other value is passed as a
            // parameter wrapped in a Value node.
            if (clrType == typeof (bool))
            {
                return this._sql.Literal(cons.Value, this._dominatingExpression);
            }

            var val = new SqlClientParameter(clrType, this._typeProvider.From(clrType), cons.Value, this._dominatingExpression);
            return this._sql.Unary(SqlNodeType.Value, val, this._dominatingExpression);
        }

        /// <summary>
        /// Rewrites Contains(sequence, value) as Any(sequence, p =&gt; p == value) and translates
        /// that. For ids.Contains(x.Id) the value x.Id is placed inside the new lambda, so it is
        /// visited with the current bindings.
        /// </summary>
        private SqlNode VisitContains(Expression sequence, Expression value)
        {
            ParameterExpression p = Expression.Parameter(value.Type, "p");

            var pred = Expression.EQ(p, value);
            LambdaExpression predicateFunction = QueryExpression.Lambda(pred, p);
            return this.VisitQuantifier(sequence, predicateFunction, true);
        }

        /// <summary>
        /// Produces one row with a null element when the source is empty. The source is aliased and
        /// projected through an optional value built from a constant test column; a single-row
        /// select of NULL is then left-outer-joined to it, so the outer side always has one row
        /// even when the source has none.
        /// </summary>
        private SqlSelect VisitDefaultIfEmpty(Expression sequence)
        {
            var sequenceSelect = this.VisitSequence(sequence);
            var sequenceSelectAlias = new SqlAlias(sequenceSelect);
            var sequenceSelectAliasRef = new SqlAliasRef(sequenceSelectAlias);

            var columnQuery = new SqlOptionalValue(new SqlColumn("test", new SqlLiteral(typeof(int?), this._typeProvider.From(typeof(int)), 1, this._dominatingExpression)), sequenceSelectAliasRef);
            var sequenceSelectNull = new SqlSelect(columnQuery, sequenceSelectAlias, this._dominatingExpression);
            var sequenceSelectNullAlias = new SqlAlias(sequenceSelectNull);
            var sequenceSelectNullAliasRef = new SqlAliasRef(sequenceSelectNullAlias);

            // if the entire dataset is empty we need null items - make a blank item.
            var dummy = this._sql.Literal(null, this._dominatingExpression);
            var emptyNull = new SqlSelect(dummy, null, this._dominatingExpression);
            var emptyNullAlias = new SqlAlias(emptyNull);

            // and leftouter to it.
            var join = new SqlJoin(SqlJoinType.LeftOuter, emptyNullAlias, sequenceSelectNullAlias, null, this._dominatingExpression);
            return new SqlSelect(sequenceSelectNullAliasRef, join, this._dominatingExpression);
        }

        /// <summary>
        /// Converts the target sequence and accepts it only if it reduces to a simple source, so
        /// the delete has exactly one table to act on; grouped, Top, distinct or non-table sources
        /// throw.
        /// </summary>
        private SqlStatement VisitDelete(DeleteCommand qd)
        {
            var sel = this.VisitSequence(qd.Sequence);

            Type type = TypeSystem.GetElementType(qd.Sequence.Type);
            if (!this.IsSimpleSource(sel))
            {
                throw new Exception("Cannot delete types of " + type);
            }

            return new SqlDelete(sel, qd);
        }

        /// <summary>
        /// The select is locked first, so Distinct applies to the result of any earlier Where, Top
        /// or ordering instead of being merged into that select.
        /// </summary>
        private SqlSelect VisitDistinct(Expression sequence)
        {
            var sel = this.LockSelect(this.VisitSequence(sequence));
            sel.IsDistinct = true;
            return sel;
        }

        /// <summary>
        /// Rewrites Except as source1.Where(a =&gt; !source2.Any(b =&gt; a == b)).Distinct() and
        /// translates that, so the result has no duplicates and keeps only source1 rows without an
        /// equal in source2.
        /// </summary>
        private SqlNode VisitExcept(Expression source1, Expression source2)
        {
            Type elemType = TypeSystem.GetElementType(source1.Type);
            ParameterExpression param = Expression.Parameter(elemType, "a");
            ParameterExpression param2 = Expression.Parameter(elemType, "b");
            Expression equal = Expression.EQ(param, param2);
            Expression notAny = Expression.Not(QueryExpression.Any(source2, QueryExpression.Lambda(equal, param2)));
            Expression expr = QueryExpression.Where(source1, QueryExpression.Lambda(notAny, param));
            expr = QueryExpression.Distinct(expr);
            return this.Visit(expr);
        }

        /// <summary>
        /// Visits a node that must be used as a value. Null passes through, a select becomes a
        /// multiset sub-select, and any other non-expression node throws.
        /// </summary>
        private SqlExpression VisitExpression(Expression exp)
        {
            var sqlNode = this.Visit(exp);
            if (sqlNode == null)
            {
                return null;
            }
            var sqlExp = sqlNode as SqlExpression;
            if (sqlExp == null)
            {
                var sqlSel = sqlNode as SqlSelect;
                if (sqlSel == null)
                {
                    throw new Exception("Unexpected node type: " + sqlNode);
                }
                return this._sql.SubSelect(SqlNodeType.Multiset, sqlSel);
            }
            return sqlExp;
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        private SqlNode VisitFirst(Expression sequence, LambdaExpression lambda, bool isFirst)
        {
            SqlSelect select = this.LockSelect(this.VisitSequence(sequence));
            if (lambda != null)
            {
                // The parameter is bound to the selection rather than to a new alias, because the
                // WHERE is added to this same select.
                this._map[lambda.Parameters[0]] = select.Selection;
                select.Where = this.VisitExpression(lambda.Body);
            }
            if (isFirst)
            {
                select.Top = this._sql.Literal(1, this._dominatingExpression);
            }
            if (this._outerNode)
            {
                return select;
            }
            SqlNodeType type = this._typeProvider.From(select.Selection.ClrType).IsRuntimeOnlyType ? SqlNodeType.Element : SqlNodeType.ScalarSubSelect;
            return this._sql.SubSelect(type, select);
        }

        /// <summary>
        /// The delegate runs once at conversion time, and its result is translated as if it had
        /// been a constant.
        /// </summary>
        private SqlNode VisitFunclet(FuncletExpression func)
        {
            return this.VisitConstant(Expression.Constant(func.Funclet.Invoke()));
        }

        /// <summary>
        /// Builds a grouping as a select over key and elements. The key lambda is visited twice:
        /// once against the grouped source A for the GROUP BY, and once against a duplicate B. The
        /// elements are a multiset sub-select from B where A's key equals B's key, and the result
        /// binds a grouping node of key and elements over the grouped select.
        /// </summary>
        private SqlNode VisitGroupBy(Expression sequence, LambdaExpression keyLambda, LambdaExpression elemLambda)
        {
            var groupingSelect = this.VisitSequence(sequence);
            groupingSelect = this.LockSelect(groupingSelect);
            SqlAlias groupingSelectAlias = new SqlAlias(groupingSelect);
            SqlAliasRef groupingSelectAliasRef = new SqlAliasRef(groupingSelectAlias);
            this._map[keyLambda.Parameters[0]] = groupingSelectAliasRef; // A[key]
            var keySelectCol = this.VisitExpression(keyLambda.Body);

            // deep copy for groupingSelectClone
            SqlDuplicator duplicator = new SqlDuplicator();
            // A separate copy is needed so that the element sub-query reads its own instance of
            // the source, correlated to A only by the key comparison.
            var groupingSelectClone = (SqlSelect)duplicator.Duplicate(groupingSelect);
            SqlAlias groupingSelectAliasClone = new SqlAlias(groupingSelectClone); // B            
            SqlAliasRef groupingSelectAliasRefClone = new SqlAliasRef(groupingSelectAliasClone);
            this._map[keyLambda.Parameters[0]] = groupingSelectAliasRefClone; // B[key]
            var keySelectColClone = this.VisitExpression(keyLambda.Body);

            SqlExpression elem;
            if (elemLambda != null)
            {
                this._map[elemLambda.Parameters[0]] = groupingSelectAliasRefClone; // B for project
                elem = this.VisitExpression(elemLambda.Body);
            }
            else
            {
                elem = groupingSelectAliasRefClone;
            }

            // Wrapping the key lets the same node serve both as the GROUP BY item and, through the
            // reference, as the grouping key and the left side of the element filter.
            var deferred = new SqlSubExpression(keySelectCol);
            var deferredRef = new SqlSubExpressionRef(deferred);
            SqlSelect elemSelect = new SqlSelect(elem, groupingSelectAliasClone, this._dominatingExpression);
            elemSelect.Where = this._sql.Binary(SqlNodeType.EQ, deferredRef, keySelectColClone);
            var elemSelectMS = this._sql.SubSelect(SqlNodeType.Multiset, elemSelect);
            SqlSelect r = new SqlSelect(groupingSelectAliasRef, groupingSelectAlias, this._dominatingExpression);
            r.GroupBy.Add(deferred);
            // return SQL grouping.

            SqlAlias groupingSelectAliasRefGroupAlias = new SqlAlias(r);

            // Example: grouping orders by an int key with no element selector gives IGrouping<int,
            // Order>, taking the key and element types from the converted nodes.
            Type groupingType = typeof(IGrouping<,>).MakeGenericType(new Type[] { deferredRef.ClrType, elem.ClrType });

            var grp = new SqlGrouping(groupingType, this._typeProvider.From(groupingType), deferredRef, elemSelectMS, this._dominatingExpression);
            var bind = new SqlSelect(grp, groupingSelectAliasRefGroupAlias, this._dominatingExpression);
            // The group is registered for aggregate folding only when the elements are the raw
            // rows; with an element selector no entry is added, and aggregates over it use a
            // scalar sub-select.
            if (elem == groupingSelectAliasRefClone)
            {
                this._gmap[grp] = r;
            }
            return bind;
        }

        /// <summary>
        /// Translates GroupJoin as a select over the outer source whose second lambda argument is a
        /// multiset sub-select of inner rows whose key equals the outer key. The result selector is
        /// visited with both bindings, so each outer row carries its matching inner rows.
        /// </summary>
        private SqlSelect VisitGroupJoin(Expression outerSequence, Expression innerSequence, LambdaExpression outerKeySelector, LambdaExpression innerKeySelector, LambdaExpression resultSelector)
        {
            var outerSelect = this.VisitSequence(outerSequence);
            var innerSelect = this.VisitSequence(innerSequence);
            var outerAlias = new SqlAlias(outerSelect);
            var outerAliasRef = new SqlAliasRef(outerAlias);
            var innerAlias = new SqlAlias(innerSelect);
            var innerAliasRef = new SqlAliasRef(innerAlias);
            // map for ref 
            this._map[outerKeySelector.Parameters[0]] = outerAliasRef;
            var outerKeyExpr = this.VisitExpression(outerKeySelector.Body);
            // now map for projection
            this._map[innerKeySelector.Parameters[0]] = innerAliasRef;
            var innerKeyExpr = this.VisitExpression(innerKeySelector.Body);
            var condition = this._sql.Binary(SqlNodeType.EQ, outerKeyExpr, innerKeyExpr);
            // build up projection
            var projection = new SqlSelect(innerAliasRef, innerAlias, this._dominatingExpression);
            projection.Where = condition;
            var projectionSubSelect = this._sql.SubSelect(SqlNodeType.Multiset, projection);
            this._map[resultSelector.Parameters[0]] = outerAliasRef;
            this._map[resultSelector.Parameters[1]] = projectionSubSelect;
            var resultExpr = this.VisitExpression(resultSelector.Body);
            return new SqlSelect(resultExpr, outerAlias, this._dominatingExpression);
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        private SqlIncludeMember VisitIncludeItem(Expression root, Expression exp)
        {
            exp = Decast(exp);
            var mc = exp as MethodCallExpression;
            if (mc == null)
            {
                return this.VisitIncludeMember(root, exp, null); // without property name
            }
            else
            {
                if (!mc.Method.IsStatic || mc.Method.Name != "Including" ||
                    mc.Method.DeclaringType != typeof(DataQueryExtensions))
                {
                    throw new IncludeException();
                }
                var q = this.VisitIncludeMember(root, mc.Parameters[0], null);
                // The nested lambdas' members are added to the include list of the member returned
                // for the path, which is the member nearest the root.
                this.VisitIncludeList(((NewArrayExpression)mc.Parameters[1]).Expressions, q.Includes);
                return q;
            }
        }

        /// <summary>
        /// Each entry must be a lambda; its body, with casts removed, is resolved against that
        /// lambda's own parameter as the root.
        /// </summary>
        private void VisitIncludeList(IEnumerable<Expression> incs, ICollection<SqlIncludeMember> list)
        {
            foreach (var e in incs)
            {
                var ex = (LambdaExpression)e;
                var body = Decast(ex.Body);
                list.Add(VisitIncludeItem(ex.Parameters[0], body));
            }
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        private SqlIncludeMember VisitIncludeMember(Expression root, Expression exp, SqlIncludeMember outer)
        {
            exp = Decast(exp);
            var memberExp = exp as MemberExpression;
            if (memberExp == null)
            {
                throw new IncludeException();
            }
            var mem = new SqlIncludeMember(memberExp.Member, this._dominatingExpression);
            if (outer != null)
            {
                mem.Includes.Add(outer);
            }
            exp = Decast(memberExp.Expression);
            // The root is matched by reference, so the chain must end at the same parameter object
            // passed in as root.
            if (exp != root)
            {
                return this.VisitIncludeMember(root, exp, mem);
            }
            else
            {
                return mem;
            }
        }

        /// <summary>
        /// Aliases the source and projects it through an including node whose list of member paths
        /// comes from the include lambdas.
        /// </summary>
        private SqlNode VisitIncluding(Expression sequence, IEnumerable<Expression> expressions)
        {
            SqlSelect sel = this.VisitSequence(sequence);

            SqlAlias alias = new SqlAlias(sel);
            SqlAliasRef aref = new SqlAliasRef(alias);
            SqlIncluding r = this._sql.Including(aref, this._dominatingExpression);
            VisitIncludeList(expressions, r.Includes);

            return new SqlSelect(r, alias, this._dominatingExpression);
        }

        /// <summary>
        /// Central dispatcher. The dominating expression is chosen for this node and restored in
        /// the finally block, even if a visitor throws; a null node returns null, which callers
        /// such as VisitExpression and VisitMethodCall rely on for absent objects.
        /// </summary>
        private SqlNode VisitInner(Expression node)
        {
            if (node == null)
                return null;

            Expression saveDominatingExpression = this._dominatingExpression;
            this._dominatingExpression = ChooseBestDominatingExpression(this._dominatingExpression, node);

            try
            {
                switch (node.NodeType)
                {
                    case ExpressionType.Add:
                    case ExpressionType.AddChecked:
                    case ExpressionType.And:
                    case ExpressionType.AndAlso:
                    case ExpressionType.BitwiseAnd:
                    case ExpressionType.BitwiseOr:
                    case ExpressionType.BitwiseXor:
                    case ExpressionType.Coalesce:
                    case ExpressionType.Divide:
                    case ExpressionType.EQ:
                    case ExpressionType.GE:
                    case ExpressionType.GT:
                    case ExpressionType.LE:
                    case ExpressionType.LShift:
                    case ExpressionType.LT:
                    case ExpressionType.Modulo:
                    case ExpressionType.Multiply:
                    case ExpressionType.MultiplyChecked:
                    case ExpressionType.NE:
                    case ExpressionType.Or:
                    case ExpressionType.OrElse:
                    case ExpressionType.RShift:
                    case ExpressionType.Subtract:
                    case ExpressionType.SubtractChecked:
                        return this.VisitBinary((BinaryExpression)node);
                    case ExpressionType.As:
                        return this.VisitAs((UnaryExpression)node);
                    case ExpressionType.BitwiseNot:
                    case ExpressionType.Negate:
                    case ExpressionType.Not:
                        return this.VisitUnary((UnaryExpression)node);
                    case ExpressionType.Cast:
                    case ExpressionType.Convert:
                    case ExpressionType.ConvertChecked:
                        return this.VisitCast((UnaryExpression)node);
                    case ExpressionType.Conditional:
                        return this.VisitConditional((ConditionalExpression)node);
                    case ExpressionType.Constant:
                        return this.VisitConstant((ConstantExpression)node);
                    case ExpressionType.Funclet:
                        return this.VisitFunclet((FuncletExpression)node);
                    case ExpressionType.Invoke:
                        return this.VisitInvocation((InvocationExpression)node);
                    case ExpressionType.Is:
                        return this.VisitTypeBinary((TypeBinaryExpression)node);
                    case ExpressionType.MemberAccess:
                        return this.VisitMemberAccess((MemberExpression)node);
                    case ExpressionType.MemberInit:
                        return this.VisitMemberInit((MemberInitExpression)node);
                    case ExpressionType.MethodCall:
                    case ExpressionType.MethodCallVirtual:
                        return this.VisitMethodCall((MethodCallExpression)node);
                    case ExpressionType.New:
                        return this.VisitNew((NewExpression)node);
                    case ExpressionType.NewArrayInit:
                        return this.VisitNewArrayInit((NewArrayExpression)node);
                    case ExpressionType.Parameter:
                        return this.VisitParameter((ParameterExpression)node);
                    case ExpressionType.Quote:
                        // A quoted lambda is translated through its operand, so the lambda itself
                        // is transparent here.
                        return this.Visit(((UnaryExpression)node).Operand);
                    case ExpressionType.Delete:
                        return this.VisitDelete((DeleteCommand)node);
                    case ExpressionType.Insert:
                        return this.VisitInsert((InsertCommand)node);
                    case ExpressionType.Update:
                        return this.VisitUpdate((UpdateCommand)node);
                    case ExpressionType.UserQuery:
                        return this.VisitUserQuery((UserQueryExpression)node);
                    case ExpressionType.Known:
                        // A known expression carries an already built SQL node, which is returned
                        // without further conversion.
                        return ((KnownExpression)node).Node;
                    default:
                        throw new Exception("Unrecognized expression node: " + node.NodeType);
                }
            }
            finally
            {
                this._dominatingExpression = saveDominatingExpression;
            }
        }

        /// <summary>
        /// Builds an insert from a MemberInit with no constructor arguments into a table constant;
        /// other shapes throw. Each bound value is converted to the mapped member's default
        /// provider type if its type family differs. When a result lambda is given, the insert is
        /// wrapped in a block with a ref cursor that reselects the inserted row.
        /// </summary>
        private SqlStatement VisitInsert(InsertCommand qi)
        {
            ITable table = GetTable(qi.Sequence);
            if (table == null)
            {
                throw new Exception("Insert source must be a table");
            }

            MetaTable mt = _services.Model.GetTable(table.RowType);
            MetaType rt = mt.RowType.GetInheritanceType(qi.Item.Type);
            SqlTable st = _sql.Table(mt, mt.RowType, this._dominatingExpression);
            
            MemberInitExpression miExpr = qi.Item as MemberInitExpression;
            if (miExpr == null)
            {
                throw new Exception("Inserted item must be a MemberInitExpresion");
            }
            if (miExpr.NewExpression.Args.Count != 0)
            {
                throw new Exception("Inserted item must not have constructor args");
            }

            SqlNew sn;
            List<SqlMemberAssign> bindings = new List<SqlMemberAssign>(miExpr.Bindings.Count);
            foreach (Binding b in miExpr.Bindings)
            {
                MemberAssignment ma = b as MemberAssignment;
                if (ma == null)
                {
                    throw new InvalidOperationException(string.Format("Unhandled binding type: {0}", b.BindingType));
                }
                SqlExpression expr = VisitExpression(ma.Expression);
                MetaDataMember mm = rt.GetDataMember(ma.Member);
                ProviderType mmType = _sql.Default(mm);
                if (!mmType.IsSameTypeFamily(expr.SqlType))
                {
                    // The conversion keeps the value's CLR type but changes its SQL type to the
                    // member's default, so for example a numeric value bound to a character column
                    // is converted in SQL.
                    expr = _sql.UnaryConvert(expr.ClrType, mmType, expr, expr.SourceExpression);
                }
                bindings.Add(new SqlMemberAssign(ma.Member, expr));
            }
            sn = _sql.New(rt, miExpr.NewExpression.Constructor, null, bindings, qi);

            SqlInsert ins = new SqlInsert(st, sn, qi);

            if (qi.Result == null)
            {
                return ins;
            }

            SqlBlock sb = new SqlBlock(this._dominatingExpression);
            sb.Statements.Add(ins);

            // The cursor is returned through an output parameter of the provider's cursor type.
            OracleRefCursor rc = new OracleRefCursor(this._dominatingExpression);
            rc.Parameter = new SqlParameter(typeof(object), _typeProvider.Parse("cursor"), "p", this._dominatingExpression);
            SqlAlias alias = new SqlAlias(st);
            SqlAliasRef aliasRef = new SqlAliasRef(alias);
            LambdaExpression result = qi.Result;
            // Add is used here instead of the indexer, so this throws ArgumentException if the
            // result lambda's parameter is already bound.
            this._map.Add(result.Parameters[0], aliasRef);
            SqlExpression proj = this.VisitExpression(result.Body);

            SqlExpression where;
            if (rt.AutoGenMember != null)
            {
                rc.Locals.Columns.Add(new SqlColumn(typeof(decimal), _typeProvider.Parse("number"), "IDENTITY", null, this._dominatingExpression));
                where = this._sql.Binary(SqlNodeType.EQ,
                    this._sql.Member(aliasRef, rt.AutoGenMember.Member),
                    (SqlExpression)ChangeType(
                        new SqlVariable(typeof(decimal), this._typeProvider.From(typeof(decimal)), "IDENTITY", qi),
                        rt.AutoGenMember.MemberType
                        )
                    );
                // The sequence name is taken as the last space-separated word of the member's
                // database type; a DBType of "A B" gives "B", and a type with no spaces gives the
                // whole string.
                string[] typeNames = rt.AutoGenMember.DBType.Split(' ');
                string cmdText = string.Format("SELECT {0}.CURRVAL INTO {1} FROM DUAL; ",
                    typeNames[typeNames.Length - 1],
                    "IDENTITY");
                rc.UserQuery = new SqlUserQuery(cmdText, null, null, this._dominatingExpression);
            }
            else {
                where = this._sql.Binary(SqlNodeType.EQ, aliasRef, ins.Expression);
            }
            SqlSelect sel = new SqlSelect(proj, alias, qi);
            sel.Where = where;
            rc.Select = sel;
            sb.Statements.Add(rc);
            return sb;
        }

        /// <summary>
        /// Rewrites Intersect as source1.Where(a =&gt; source2.Any(b =&gt; a == b)).Distinct() and
        /// translates that, keeping each source1 row that has an equal in source2, without
        /// duplicates.
        /// </summary>
        private SqlNode VisitIntersect(Expression source1, Expression source2)
        {
            Type elemType = TypeSystem.GetElementType(source1.Type);
            ParameterExpression param = Expression.Parameter(elemType, "a");
            ParameterExpression param2 = Expression.Parameter(elemType, "b");
            Expression equal = Expression.EQ(param, param2);
            Expression any = QueryExpression.Any(source2, QueryExpression.Lambda(equal, param2));
            Expression expr = QueryExpression.Where(source1, QueryExpression.Lambda(any, param));
            expr = QueryExpression.Distinct(expr);
            return this.Visit(expr);
        }

        /// <summary>
        /// Inlines an invoked lambda: each parameter is bound to its visited argument, then the
        /// body is translated in place. VisitInner is used for the body, so it keeps the current
        /// outer flag.
        /// </summary>
        private SqlNode VisitInvocation(InvocationExpression invoke)
        {
            for (int i = 0, n = invoke.Args.Count; i < n; i++)
            {
                this._map[invoke.Expression.Parameters[i]] = this.Visit(invoke.Args[i]);
            }
            return this.VisitInner(invoke.Expression.Body);
        }

        /// <summary>
        /// Translates Join as a cross join of both aliased sources with the key equality as WHERE
        /// and the result selector as projection. All three lambdas are bound before any body is
        /// visited, in outer, inner, result order.
        /// </summary>
        private SqlSelect VisitJoin(Expression outerSequence, Expression innerSequence, LambdaExpression outerKeySelector, LambdaExpression innerKeySelector, LambdaExpression resultSelector)
        {
            SqlSelect outerSelect = this.VisitSequence(outerSequence);
            SqlSelect innerSelect = this.VisitSequence(innerSequence);
            SqlAlias outerAlias = new SqlAlias(outerSelect);
            SqlAliasRef outerAliasRef = new SqlAliasRef(outerAlias);
            SqlAlias innerAlias = new SqlAlias(innerSelect);
            SqlAliasRef innerAliasRef = new SqlAliasRef(innerAlias);
            this._map[outerKeySelector.Parameters[0]] = outerAliasRef;
            SqlExpression outerKeyExpr = this.VisitExpression(outerKeySelector.Body);
            this._map[innerKeySelector.Parameters[0]] = innerAliasRef;
            SqlExpression innerKeyExpr = this.VisitExpression(innerKeySelector.Body);
            this._map[resultSelector.Parameters[0]] = outerAliasRef;
            this._map[resultSelector.Parameters[1]] = innerAliasRef;
            SqlExpression proj = this.VisitExpression(resultSelector.Body);
            //A[A.A == B.B]                  
            SqlExpression condition = this._sql.Binary(SqlNodeType.EQ, outerKeyExpr, innerKeyExpr);
            SqlJoin join = new SqlJoin(SqlJoinType.Cross, outerAlias, innerAlias, null, this._dominatingExpression);
            SqlSelect result = new SqlSelect(proj, join, this._dominatingExpression);
            result.Where = condition;
            return result;
        }

        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0")]
        private SqlNode VisitMemberAccess(MemberExpression ma)
        {
            if (ma.Member.Name == "Count" && TypeSystem.IsSequenceType(ma.Expression.Type))
            {
                return this.VisitAggregate(ma.Expression, null, SqlNodeType.Count, typeof(decimal));
            }
            var expression = this.VisitExpression(ma.Expression);
            return this._sql.Member(expression, ma.Member);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0")]
        private SqlExpression VisitMemberInit(MemberInitExpression init)
        {
            MetaTable mt = this._services.Model.GetTable(init.Type);
            // A type with no table mapping is resolved as an unmapped type, so anonymous and
            // projection types still get metadata.
            MetaType rt = mt != null ? mt.RowType.GetInheritanceType(init.Type) : _services.Model.GetUnmappedType(init.Type);
            SqlExpression[] args = null;
            NewExpression bnew = init.NewExpression;
            if (bnew.Type == typeof(decimal) && bnew.Args.Count == 1)
            {
                return this.VisitCast(Expression.Cast(bnew.Args[0], typeof(decimal))) as SqlExpression;
            }
            else {
                if (bnew.Args.Count > 0)
                {
                    args = new SqlExpression[bnew.Args.Count];
                    for (int i = 0, n = args.Length; i < n; i++)
                    {
                        args[i] = this.VisitExpression(bnew.Args[i]);
                    }
                }
                int count = init.Bindings.Count;
                SqlMemberAssign[] cba = new SqlMemberAssign[count];
                int[] iMap = new int[cba.Length];
                for (int i = 0; i < count; i++)
                {
                    MemberAssignment ma = init.Bindings[i] as MemberAssignment;
                    if (ma == null)
                    {
                        throw new InvalidOperationException(string.Format("Unhandled binding type: {0}", init.Bindings[i].BindingType));
                    }
                    SqlExpression e = this.VisitExpression(ma.Expression);
                    cba[i] = new SqlMemberAssign(ma.Member, e);
                    iMap[i] = rt.GetDataMember(ma.Member).Ordinal;
                }
                // Array.Sort reorders cba by the iMap keys: bindings with ordinals 3, 1, 2 end up
                // in the order of ordinals 1, 2, 3.
                Array.Sort(iMap, cba, 0, cba.Length);
                return this._sql.New(rt, bnew.Constructor, args, cba, this._dominatingExpression);
            }
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Huge switch statement"), SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Exception is rethrown"), SuppressMessage("Microsoft.Design", "CA2200:RethrowToPreserveStackDetails")]
        private SqlNode VisitMethodCall(MethodCallExpression mc)
        {
            Type declType = mc.Method.DeclaringType;
            SqlNode methCon;
            if (mc.Method.IsStatic)
            {
                if (declType == typeof(Sequence) || declType == typeof(Queryable) || declType == typeof(DataQueryExtensions))
                {
                    methCon = this.VisitSequenceOperatorCall(mc);
                    if (methCon != null)
                    {
                        return methCon;
                    }
                }
                else if ((declType == typeof(DBConvert) || declType == typeof(Convert)) && mc.Method.Name == "ChangeType")
                {
                    var tc = mc.Parameters[1] as ConstantExpression;
                    if (tc != null && tc.Value != null)
                    {
                        // Only a constant type can be used, since the conversion target must be
                        // known at conversion time; otherwise the call falls through to a plain
                        // method call.
                        return this.VisitChangeType(mc.Parameters[0], (Type)tc.Value);
                    }
                }
            }
            else
            {
                if (typeof(DataContext).IsAssignableFrom(mc.Method.DeclaringType) || typeof(Schema).IsAssignableFrom(mc.Method.DeclaringType))
                {
                    // This will be a call on the DataContext or Schema to a user defined function
                    MetaFunction function = this._services.Model.GetFunction(mc.Method);
                    if (function != null) {
                        // A generic method mapped as a function throws InvalidOperationException
                        // before its kind is examined.
                        if (mc.Method.IsGenericMethod) {
                            throw new InvalidOperationException(
                                string.Format("Invalid use of generic method '{0}' as user defined function.", mc.Method.Name));
                        }

                        if (function.FunctionType == MetaFunctionType.TableValuedFunction)
                        {
                            return TranslateTableValuedFunction(mc, function);
                        }
                        if (function.FunctionType == MetaFunctionType.Function)
                        {
                            List<SqlExpression> parameters = GetFunctionParameters(mc, function);
                            return this._sql.FunctionCall(mc.Method.ReturnType, function.MappedName, parameters, mc);
                        }
                    }
                }
            }
            // For a static method the object is null, and VisitExpression returns null for it
            // without failing.
            SqlExpression obj = this.VisitExpression(mc.Object);
            SqlExpression[] args = new SqlExpression[mc.Parameters.Count];
            for (int i = 0, n = args.Length; i < n; i++)
            {
                args[i] = this.VisitExpression(mc.Parameters[i]);
            }
            return this._sql.MethodCall(mc.Method, obj, args, this._dominatingExpression);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0")]
        private SqlExpression VisitNew(NewExpression qn)
        {
            MetaTable mt = this._services.Model.GetTable(qn.Type);
            MetaType rt = mt != null ? mt.RowType.GetInheritanceType(qn.Type) : _services.Model.GetUnmappedType(qn.Type);
            SqlExpression[] args = null;
            if (qn.Type == typeof(decimal) && qn.Args.Count == 1)
            {
                return this.VisitCast(Expression.Cast(qn.Args[0], typeof(decimal))) as SqlExpression;
            }
            if (qn.Args.Count > 0)
            {
                args = new SqlExpression[qn.Args.Count];
                for (int i = 0, n = qn.Args.Count; i < n; i++)
                {
                    args[i] = this.VisitExpression(qn.Args[i]);
                }
            }
            return this._sql.New(rt, qn.Constructor, args, null, this._dominatingExpression);
        }

        /// <summary>
        /// Each element is visited as a value, and the array type supplies the provider type of the
        /// client array node.
        /// </summary>
        private SqlExpression VisitNewArrayInit(NewArrayExpression arr)
        {
            SqlExpression[] exprs = new SqlExpression[arr.Expressions.Count];
            for (int i = 0, n = exprs.Length; i < n; i++)
            {
                exprs[i] = this.VisitExpression(arr.Expressions[i]);
            }
            return new SqlClientArray(
                arr.Type, this._typeProvider.From(arr.Type), exprs, this._dominatingExpression
            );
        }

        /// <summary>
        /// Keeps rows whose value can be treated as the requested type. The projection is replaced
        /// by a Treat node, the select is locked again, and an IS NOT NULL test on the new
        /// projection is added to its WHERE.
        /// </summary>
        private SqlSelect VisitOfType(Expression sequence, Type ofType)
        {
            SqlSelect sel = this.LockSelect(this.VisitSequence(sequence));
            // This cast holds because LockSelect returns either the original select with an
            // alias-reference projection or a new select that projects an alias reference.
            SqlAliasRef aref = (SqlAliasRef)sel.Selection;

            sel.Selection = new SqlUnary(SqlNodeType.Treat, ofType, this._typeProvider.From(ofType), aref, this._dominatingExpression);
            // The projection is now a Treat node rather than an alias reference, so this lock
            // always wraps, and the IS NOT NULL filter applies to the treated value.
            sel = this.LockSelect(sel);
            aref = (SqlAliasRef)sel.Selection;
            sel.Where = this._sql.AndAccumulate(sel.Where, this._sql.Unary(SqlNodeType.IsNotNull, aref, this._dominatingExpression));
            return sel;
        }

        /// <summary>
        /// Starts a new ordering. The select is wrapped when its projection is not an alias
        /// reference or when it already has an ordering, so a second OrderBy sorts the outer select
        /// instead of appending to the earlier keys. Unlike LockSelect, an existing WHERE does not
        /// force a wrap.
        /// </summary>
        private SqlSelect VisitOrderBy(Expression sequence, LambdaExpression expression, SqlOrderType orderType)
        {
            SqlSelect sel = this.VisitSequence(sequence);
            if (sel.Selection.NodeType != SqlNodeType.AliasRef || sel.OrderBy.Count > 0)
            {
                SqlAlias alias = new SqlAlias(sel);
                SqlAliasRef selAliasRef = new SqlAliasRef(alias);
                sel = new SqlSelect(selAliasRef, alias, this._dominatingExpression);
            }

            this._map[expression.Parameters[0]] = sel.Selection;
            SqlExpression orderExpr = this.VisitExpression(expression.Body);
            sel.OrderBy.Add(new SqlOrderExpression(orderType, orderExpr));
            return sel;
        }

        /// <summary>
        /// The parameter must already be bound by the visitor of its lambda; an unbound parameter
        /// throws KeyNotFoundException.
        /// </summary>
        private SqlNode VisitParameter(ParameterExpression parameter)
        {
            return this._map[parameter];
        }

        /// <summary>
        /// Translates Any and All. An inner Any becomes EXISTS over the filtered source. An
        /// outermost Any becomes a select that counts a Top-1 filtered sub-query and converts the
        /// count to bool, giving 0 or 1. All becomes NOT EXISTS over rows where the predicate is
        /// false.
        /// </summary>
        private SqlNode VisitQuantifier(Expression sequence, LambdaExpression lambda, bool isAny)
        {
            SqlSelect sel = this.VisitSequence(sequence);
            SqlAlias alias = new SqlAlias(sel);
            SqlAliasRef selAliasRef = new SqlAliasRef(alias);

            if (lambda != null)
            {
                this._map[lambda.Parameters[0]] = selAliasRef;
            }

            SqlExpression where = lambda != null ? this.VisitExpression(lambda.Body) : null;

            if (isAny)
            {
                // The outermost case needs a select returning a value, since EXISTS alone is not a
                // result row.
                if (this._outerNode)
                {
                        // If we are in the outermost select (i.e. source is a query), return a query select
                        SqlSelect selection = new SqlSelect(selAliasRef, alias, this._dominatingExpression);
                        selection.Top = this._sql.Literal(1, this._dominatingExpression);
                        selection.Where = where;
                        selection.OrderingType = SqlOrderingType.NoOrder; // remove useless ordering 

                        var selectionAlias = new SqlAlias(selection);
                        SqlUnary convert = this._sql.UnaryConvert(typeof(bool), 
                            this._typeProvider.From(typeof(bool)), 
                            this.GetAggregate(SqlNodeType.Count, typeof(decimal), null), 
                            this._dominatingExpression);
                        return new SqlSelect(convert, selectionAlias, this._dominatingExpression);
            }
                else
                {
                    // Otherwise return a sub-query
                    var selection = new SqlSelect(selAliasRef, alias, this._dominatingExpression);
                    selection.Where = where;
                    selection.OrderingType = SqlOrderingType.NoOrder; // remove useless ordering 
                    return this._sql.SubSelect(SqlNodeType.Exists, selection);
                }
            }
            else
            {
                // For All(x => x > 0) this builds NOT EXISTS(select where NOT (x > 0)), which is
                // true for an empty source; the dispatcher only reaches here with a lambda.
                var selection = new SqlSelect(selAliasRef, alias, this._dominatingExpression);
                var exists = this._sql.SubSelect(SqlNodeType.Exists, selection);
                selection.Where = this._sql.Unary(SqlNodeType.Not, where, this._dominatingExpression);
                return this._sql.Unary(SqlNodeType.Not, exists, this._dominatingExpression);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0")]
        private SqlSelect VisitSelect(Expression sequence, LambdaExpression selector)
        {
            SqlSelect sel = this.VisitSequence(sequence);
            SqlAlias alias = new SqlAlias(sel);
            SqlAliasRef aliasRef = new SqlAliasRef(alias);
            this._map[selector.Parameters[0]] = aliasRef;
            SqlNode e = this.Visit(selector.Body);
            var selectSql = e as SqlSelect;
            if (selectSql == null)
            {
                var sqlExpr = e as SqlExpression;
                if (sqlExpr == null)
                {
                    throw new Exception("Bad projection in Select()");
                }
                else
                {
                    return new SqlSelect(sqlExpr, alias, this._dominatingExpression);
                }
            }

            return new SqlSelect(this._sql.SubSelect(SqlNodeType.Multiset, selectSql), alias, this._dominatingExpression);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0"), SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "1")]
        private SqlSelect VisitSelectMany(Expression sequence, LambdaExpression lambda)
        {
            SqlSelect sel = this.VisitSequence(sequence);
            SqlAlias sourceAlias = new SqlAlias(sel);
            SqlAliasRef aref = new SqlAliasRef(sourceAlias);
            this._map[lambda.Parameters[0]] = aref;
            var n = this.Visit(lambda.Body);
            if (n.NodeType == SqlNodeType.Element || n.NodeType == SqlNodeType.Multiset)
            {
                n = ((SqlSubSelect)n).Select;
            }

            var alias = new SqlAlias(n);
            var aliasRef = new SqlAliasRef(alias);
            var join = new SqlJoin(SqlJoinType.CrossApply, sourceAlias, alias, null, this._dominatingExpression);

            return new SqlSelect(aliasRef, join, this._dominatingExpression);
        }

        /// <summary>
        /// Every sequence operator reads its source through here, so any converted node becomes a
        /// select.
        /// </summary>
        private SqlSelect VisitSequence(Expression exp)
        {
            return this.CoerceToSequence(this.Visit(exp));
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private SqlNode VisitSequenceOperatorCall(MethodCallExpression mc)
        {
            Type declType = mc.Method.DeclaringType;
            if (declType != typeof(Sequence) && declType != typeof(Queryable) && declType != typeof(DataQueryExtensions))
            {
                throw new InvalidOperationException("VisitSequenceOperatorCall can only be called for Sequence, Querayble or DLinq.DataQueryExtensions");
            }
            switch (mc.Method.Name)
            {
                case "Select":
                    if (mc.Parameters.Count == 2 && mc.Parameters[1] is LambdaExpression && ((LambdaExpression)mc.Parameters[1]).Parameters.Count == 1)
                        return this.VisitSelect(mc.Parameters[0], (LambdaExpression)mc.Parameters[1]);
                    break;

                case "SelectMany":
                    if (mc.Parameters.Count == 2 && mc.Parameters[1] is LambdaExpression && ((LambdaExpression)mc.Parameters[1]).Parameters.Count == 1)
                        return this.VisitSelectMany(mc.Parameters[0], (LambdaExpression)mc.Parameters[1]);
                    break;

                case "Join":
                    if (mc.Parameters.Count == 5
                        && mc.Parameters[2] is LambdaExpression && ((LambdaExpression)mc.Parameters[2]).Parameters.Count == 1
                        && mc.Parameters[3] is LambdaExpression && ((LambdaExpression)mc.Parameters[3]).Parameters.Count == 1
                        && mc.Parameters[4] is LambdaExpression && ((LambdaExpression)mc.Parameters[4]).Parameters.Count == 2)
                        return this.VisitJoin(mc.Parameters[0], mc.Parameters[1], (LambdaExpression)mc.Parameters[2], (LambdaExpression)mc.Parameters[3], (LambdaExpression)mc.Parameters[4]);
                    break;

                case "GroupJoin":
                    if (mc.Parameters.Count == 5
                        && mc.Parameters[2] is LambdaExpression && ((LambdaExpression)mc.Parameters[2]).Parameters.Count == 1
                        && mc.Parameters[3] is LambdaExpression && ((LambdaExpression)mc.Parameters[3]).Parameters.Count == 1
                        && mc.Parameters[4] is LambdaExpression && ((LambdaExpression)mc.Parameters[4]).Parameters.Count == 2)
                        return this.VisitGroupJoin(mc.Parameters[0], mc.Parameters[1], (LambdaExpression)mc.Parameters[2], (LambdaExpression)mc.Parameters[3], (LambdaExpression)mc.Parameters[4]);
                    break;

                case "DefaultIfEmpty":
                    if (mc.Parameters.Count == 1)
                        return this.VisitDefaultIfEmpty(mc.Parameters[0]);
                    break;

                case "OfType":
                    if (mc.Parameters.Count == 1)
                    {
                        Type type = mc.Method.GetGenericArguments()[0];
                        return this.VisitOfType(mc.Parameters[0], type);
                    }
                    break;

                case "Where":
                    if (mc.Parameters.Count == 2 && mc.Parameters[1] is LambdaExpression && ((LambdaExpression)mc.Parameters[1]).Parameters.Count == 1)
                        return this.VisitWhere(mc.Parameters[0], (LambdaExpression)mc.Parameters[1]);
                    break;

                // First and FirstOrDefault translate identically, as do Single and
                // SingleOrDefault; only the First pair limits the result to one row.
                case "First":
                case "FirstOrDefault":
                    if (mc.Parameters.Count == 1)
                        return this.VisitFirst(mc.Parameters[0], null, true);
                    if (mc.Parameters.Count == 2 && mc.Parameters[1] is LambdaExpression && ((LambdaExpression)mc.Parameters[1]).Parameters.Count == 1)
                        return this.VisitFirst(mc.Parameters[0], (LambdaExpression)mc.Parameters[1], true);
                    break;

                case "Single":
                case "SingleOrDefault":
                    if (mc.Parameters.Count == 1)
                        return this.VisitFirst(mc.Parameters[0], null, false);
                    if (mc.Parameters.Count == 2 && mc.Parameters[1] is LambdaExpression && ((LambdaExpression)mc.Parameters[1]).Parameters.Count == 1)
                        return this.VisitFirst(mc.Parameters[0], (LambdaExpression)mc.Parameters[1], false);
                    break;

                case "Distinct":
                    if (mc.Parameters.Count == 1)
                        return this.VisitDistinct(mc.Parameters[0]);
                    break;

                case "Concat":
                    if (mc.Parameters.Count == 2)
                        return this.VisitConcat(mc.Parameters[0], mc.Parameters[1]);
                    break;

                case "Union":
                    if (mc.Parameters.Count == 2)
                        return this.VisitUnion(mc.Parameters[0], mc.Parameters[1]);
                    break;

                case "Intersect":
                    if (mc.Parameters.Count == 2)
                        return this.VisitIntersect(mc.Parameters[0], mc.Parameters[1]);
                    break;

                case "Except":
                    if (mc.Parameters.Count == 2)
                        return this.VisitExcept(mc.Parameters[0], mc.Parameters[1]);
                    break;

                case "Any":
                    if (mc.Parameters.Count == 1)
                        return this.VisitQuantifier(mc.Parameters[0], null, true);
                    if (mc.Parameters.Count == 2 && mc.Parameters[1] is LambdaExpression && ((LambdaExpression)mc.Parameters[1]).Parameters.Count == 1)
                        return this.VisitQuantifier(mc.Parameters[0], (LambdaExpression)mc.Parameters[1], true);
                    break;

                case "All":
                    if (mc.Parameters.Count == 2 && mc.Parameters[1] is LambdaExpression && ((LambdaExpression)mc.Parameters[1]).Parameters.Count == 1)
                        return this.VisitQuantifier(mc.Parameters[0], (LambdaExpression)mc.Parameters[1], false);
                    break;

                case "Count":
                    if (mc.Parameters.Count == 1)
                        return this.VisitAggregate(mc.Parameters[0], null, SqlNodeType.Count, mc.Type);
                    if (mc.Parameters.Count == 2 && mc.Parameters[1] is LambdaExpression && ((LambdaExpression)mc.Parameters[1]).Parameters.Count == 1)
                        return this.VisitAggregate(mc.Parameters[0], (LambdaExpression)mc.Parameters[1], SqlNodeType.Count, mc.Type);
                    break;

                case "LongCount":
                    if (mc.Parameters.Count == 1)
                        return this.VisitAggregate(mc.Parameters[0], null, SqlNodeType.LongCount, mc.Type);
                    if (mc.Parameters.Count == 2 && mc.Parameters[1] is LambdaExpression && ((LambdaExpression)mc.Parameters[1]).Parameters.Count == 1)
                        return this.VisitAggregate(mc.Parameters[0], (LambdaExpression)mc.Parameters[1], SqlNodeType.LongCount, mc.Type);
                    break;

                case "Sum":
                    if (mc.Parameters.Count == 1)
                        return this.VisitAggregate(mc.Parameters[0], null, SqlNodeType.Sum, mc.Type);
                    if (mc.Parameters.Count == 2 && mc.Parameters[1] is LambdaExpression && ((LambdaExpression)mc.Parameters[1]).Parameters.Count == 1)
                        return this.VisitAggregate(mc.Parameters[0], (LambdaExpression)mc.Parameters[1], SqlNodeType.Sum, mc.Type);
                    break;

                case "Min":
                    if (mc.Parameters.Count == 1)
                        return this.VisitAggregate(mc.Parameters[0], null, SqlNodeType.Min, mc.Type);
                    if (mc.Parameters.Count == 2 && mc.Parameters[1] is LambdaExpression && ((LambdaExpression)mc.Parameters[1]).Parameters.Count == 1)
                        return this.VisitAggregate(mc.Parameters[0], (LambdaExpression)mc.Parameters[1], SqlNodeType.Min, mc.Type);
                    break;

                case "Max":
                    if (mc.Parameters.Count == 1)
                        return this.VisitAggregate(mc.Parameters[0], null, SqlNodeType.Max, mc.Type);
                    if (mc.Parameters.Count == 2 && mc.Parameters[1] is LambdaExpression && ((LambdaExpression)mc.Parameters[1]).Parameters.Count == 1)
                        return this.VisitAggregate(mc.Parameters[0], (LambdaExpression)mc.Parameters[1], SqlNodeType.Max, mc.Type);
                    break;

                case "Average":
                    if (mc.Parameters.Count == 1)
                        return this.VisitAggregate(mc.Parameters[0], null, SqlNodeType.Avg, mc.Type);
                    if (mc.Parameters.Count == 2 && mc.Parameters[1] is LambdaExpression && ((LambdaExpression)mc.Parameters[1]).Parameters.Count == 1)
                        return this.VisitAggregate(mc.Parameters[0], (LambdaExpression)mc.Parameters[1], SqlNodeType.Avg, mc.Type);
                    break;

                case "GroupBy":
                    if (mc.Parameters.Count == 2 && mc.Parameters[1] is LambdaExpression && ((LambdaExpression)mc.Parameters[1]).Parameters.Count == 1)
                        return this.VisitGroupBy(mc.Parameters[0], (LambdaExpression)mc.Parameters[1], null);
                    if (mc.Parameters.Count == 3
                        && mc.Parameters[1] is LambdaExpression && ((LambdaExpression)mc.Parameters[1]).Parameters.Count == 1
                        && mc.Parameters[2] is LambdaExpression && ((LambdaExpression)mc.Parameters[2]).Parameters.Count == 1)
                        return this.VisitGroupBy(mc.Parameters[0], (LambdaExpression)mc.Parameters[1], (LambdaExpression)mc.Parameters[2]);
                    break;

                case "OrderBy":
                    if (mc.Parameters.Count == 2 && mc.Parameters[1] is LambdaExpression && ((LambdaExpression)mc.Parameters[1]).Parameters.Count == 1)
                        return this.VisitOrderBy(mc.Parameters[0], (LambdaExpression)mc.Parameters[1], SqlOrderType.Ascending);
                    break;

                case "OrderByDescending":
                    if (mc.Parameters.Count == 2 && mc.Parameters[1] is LambdaExpression && ((LambdaExpression)mc.Parameters[1]).Parameters.Count == 1)
                        return this.VisitOrderBy(mc.Parameters[0], (LambdaExpression)mc.Parameters[1], SqlOrderType.Descending);
                    break;

                case "ThenBy":
                    if (mc.Parameters.Count == 2 && mc.Parameters[1] is LambdaExpression && ((LambdaExpression)mc.Parameters[1]).Parameters.Count == 1)
                        return this.VisitThenBy(mc.Parameters[0], (LambdaExpression)mc.Parameters[1], SqlOrderType.Ascending);
                    break;

                case "ThenByDescending":
                    if (mc.Parameters.Count == 2 && mc.Parameters[1] is LambdaExpression && ((LambdaExpression)mc.Parameters[1]).Parameters.Count == 1)
                        return this.VisitThenBy(mc.Parameters[0], (LambdaExpression)mc.Parameters[1], SqlOrderType.Descending);
                    break;

                case "Take":
                    if (mc.Parameters.Count == 2)
                        return this.VisitTake(mc.Parameters[0], mc.Parameters[1]);
                    break;

                case "Skip":
                    if (mc.Parameters.Count == 2)
                        return this.VisitSkip(mc.Parameters[0], mc.Parameters[1]);
                    break;

                case "Including":
                    if (mc.Parameters.Count == 2 && mc.Parameters[1] is NewArrayExpression)
                        return this.VisitIncluding(mc.Parameters[0], ((NewArrayExpression)mc.Parameters[1]).Expressions);
                    break;

                case "Contains":
                    if (mc.Parameters.Count == 2)
                        return this.VisitContains(mc.Parameters[0], mc.Parameters[1]);
                    break;

                // These materializing operators have no SQL meaning, so their source is translated
                // directly.
                case "ToList":
                case "ToSequence":
                case "ToArray":
                    if (mc.Parameters.Count == 1)
                        return this.Visit(mc.Parameters[0]);
                    break;
            }
            throw new InvalidOperationException(string.Format("The query operator '{0}' is not supported by DLinq", mc.Method.Name));
        }

        /// <summary>
        /// The count is evaluated at conversion time. For a positive count the result keeps each
        /// row of the locked source that has no equal row among the first count rows of a duplicate
        /// of that source; Skip(10) keeps rows not in the first 10. A count of zero or less returns
        /// the locked source unchanged.
        /// </summary>
        private SqlSelect VisitSkip(Expression sequence, Expression count)
        {
            SqlSelect sel = this.LockSelect(this.VisitSequence(sequence));
            SqlExpression skip = this.VisitExpression(count);
            SqlAlias alias = new SqlAlias(sel);
            SqlAliasRef aliasRef = new SqlAliasRef(alias);
            SqlDuplicator duplicator = new SqlDuplicator();
            // A duplicate is taken so the Top-limited copy does not change the select that is read
            // in the outer query.
            SqlSelect skipSel = (SqlSelect)duplicator.Duplicate(sel);
            // Convert.ToInt32 throws if the evaluated value cannot be converted to an int.
            int skipCount = Convert.ToInt32(this.Eval(skip));
            if (skipCount > 0)
            {
                skipSel.Top = this._sql.Literal(skipCount, this._dominatingExpression);
                SqlAlias skipAlias = new SqlAlias(skipSel);
                SqlAliasRef skipAliasRef = new SqlAliasRef(skipAlias);
                SqlSelect skipped = new SqlSelect(skipAliasRef, skipAlias, this._dominatingExpression);
                skipped.Where = this._sql.Binary(SqlNodeType.EQ, aliasRef, skipAliasRef);
                SqlSubSelect exists = this._sql.SubSelect(SqlNodeType.Exists, skipped);
                SqlSelect result = new SqlSelect(aliasRef, alias, this._dominatingExpression);
                result.Where = this._sql.Unary(SqlNodeType.Not, exists, this._dominatingExpression);
                return result;
            }
            return sel;
        }

        /// <summary>
        /// The count is evaluated at conversion time and set as a literal Top on the locked select,
        /// so Take(n) limits whatever clauses the source already had.
        /// </summary>
        private SqlSelect VisitTake(Expression sequence, Expression count)
        {
            SqlSelect sel = this.LockSelect(this.VisitSequence(sequence));
            sel.Top = this._sql.Literal(this.Eval(this.VisitExpression(count)), this._dominatingExpression);
            return sel;
        }

        /// <summary>
        /// Adds a secondary key without wrapping, so it extends the ordering set by the preceding
        /// OrderBy on the same select.
        /// </summary>
        private SqlSelect VisitThenBy(Expression sequence, LambdaExpression expression, SqlOrderType orderType)
        {
            SqlSelect sel = this.VisitSequence(sequence);
            this._map[expression.Parameters[0]] = sel.Selection;
            SqlExpression orderExpr = this.VisitExpression(expression.Body);
            sel.OrderBy.Add(new SqlOrderExpression(orderType, orderExpr));
            return sel;
        }

        /// <summary>
        /// An "is" test becomes IS NOT NULL over a Treat of the operand, so a value that cannot be
        /// treated as the type yields NULL and the test fails.
        /// </summary>
        private SqlNode VisitTypeBinary(TypeBinaryExpression typeBinary)
        {
            SqlExpression expr = this.VisitExpression(typeBinary.Expression);
            if (typeBinary.NodeType == ExpressionType.Is)
            {
                Type nodeType = typeBinary.TypeOperand;
                return this._sql.Unary(SqlNodeType.IsNotNull, new SqlUnary(
                    SqlNodeType.Treat, nodeType,
                    this._typeProvider.From(nodeType), expr, this._dominatingExpression), this._dominatingExpression);
            }
            throw new Exception("Type Binary operator not recognized");
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Single switch statement")]
        private SqlNode VisitUnary(UnaryExpression u)
        {
            // The operand is visited first, so a failing operand throws before the operator is
            // examined; unhandled operators return null.
            SqlExpression expr = this.VisitExpression(u.Operand);

            switch (u.NodeType)
            {
                case ExpressionType.As:
                    return this._sql.Unary(SqlNodeType.Treat, expr, this._dominatingExpression);
                case ExpressionType.Quote:
                    return null;
                case ExpressionType.Negate:
                    return this._sql.Unary(SqlNodeType.Negate, expr, this._dominatingExpression);
                case ExpressionType.Not:
                    return this._sql.Unary(SqlNodeType.Not, expr, this._dominatingExpression);
                case ExpressionType.BitwiseNot:
                    return this._sql.Unary(SqlNodeType.BitNot, expr, this._dominatingExpression);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Translated like Concat, but with false as the union flag.
        /// </summary>
        private SqlNode VisitUnion(Expression source1, Expression source2)
        {
            SqlSelect sel1 = this.VisitSequence(source1);
            SqlSelect sel2 = this.VisitSequence(source2);
            SqlUnion union = new SqlUnion(sel1, sel2, false);
            SqlAlias alias = new SqlAlias(union);
            SqlAliasRef aref = new SqlAliasRef(alias);
            return new SqlSelect(aref, alias, this._dominatingExpression);
        }

        /// <summary>
        /// Deferred loading is turned off while the update is built and restored in the finally
        /// block even if translation throws. A Check lambda is applied as an extra Where on the
        /// target sequence. Each assignment targets a member of the selection, with its value
        /// visited as an expression.
        /// </summary>
        private SqlStatement VisitUpdate(UpdateCommand qu)
        {
            bool allowDeferred = this._allowDeferred;
            this._allowDeferred = false;
            try
            {
                Expression updateQuerySeq = qu.Sequence;
                if (qu.Check != null)
                {
                    updateQuerySeq = QueryExpression.Where(updateQuerySeq, qu.Check);
                }

                var sel = this.VisitSequence(updateQuerySeq);
                var bindings = new List<SqlAssign>(qu.Assignments.Count);
                foreach (var assignment in qu.Assignments)
                {
                    var assign = new SqlMemberAssign(assignment.Member, this.VisitExpression(assignment.Expression));
                    SqlMember lval = this._sql.Member(sel.Selection, assign.Member);
                    var sqlAssign = new SqlAssign(lval, assign.Expression, qu);
                    bindings.Add(sqlAssign);
                }

                SqlStatement u = new SqlUpdate(sel, bindings, qu);
                if (qu.Result == null)
                {
                    return u;
                }

                // When a result is requested, the update is followed in a block by a ref cursor
                // over the original sequence; the Check filter is not applied to that cursor
                // select.
                var dominatingExpression = qu.Sequence;
                var select = this.VisitSequence(dominatingExpression);
                var rc = new OracleRefCursor(dominatingExpression);
                rc.Select = this.VisitSequence(dominatingExpression);
                rc.Parameter = new SqlParameter(typeof(object), _typeProvider.Parse("cursor"), "p", dominatingExpression);
                var block = new SqlBlock(qu);
                block.Statements.Add(u);
                block.Statements.Add(rc);
                return block;
            }
            finally
            {
                this._allowDeferred = allowDeferred;
            }
        }

        /// <summary>
        /// Visits each argument as a value and wraps the query text in a user-query node. For a
        /// non-void result type, the element type's metadata drives a default projection from the
        /// returned row, using persistent members for entities and all data members otherwise.
        /// </summary>
        private SqlUserQuery VisitUserQuery(UserQueryExpression qt)
        {
            SqlExpression[] exprs = new SqlExpression[qt.Args.Count];
            for (int i = 0, n = exprs.Length; i < n; i++)
            {
                exprs[i] = this.VisitExpression(qt.Args[i]);
            }
            SqlUserQuery result = new SqlUserQuery(qt.Query, null, exprs, this._dominatingExpression);
            if (qt.Type != typeof(void))
            {
                Type itemType = TypeSystem.GetElementType(qt.Type);
                MetaTable mt = _services.Model.GetTable(itemType);
                MetaType rt = mt != null ? mt.RowType.GetInheritanceType(itemType) : _services.Model.GetUnmappedType(itemType);
                SqlUserRow row = new SqlUserRow(rt, this._typeProvider.GetApplicationType(1), result, this._dominatingExpression);
                result.Projection = _translator.BuildDefaultProjection(row, rt, rt.IsEntity ? rt.GetPersistentDataMembers() : rt.GetDataMembers(), _allowDeferred, qt);
            }
            return result;
        }

        /// <summary>
        /// The select is locked first, so a second Where filters the result of the first in an
        /// outer select instead of replacing its WHERE. The parameter is bound to the selection,
        /// which after locking refers to the source rows.
        /// </summary>
        private SqlSelect VisitWhere(Expression sequence, LambdaExpression predicate)
        {
            SqlSelect sel = this.LockSelect(this.VisitSequence(sequence));
            this._map[predicate.Parameters[0]] = sel.Selection;
            sel.Where = this.VisitExpression(predicate.Body);
            return sel;
        }

        /// <summary>
        /// Thrown when an include path is not a chain of member accesses ending at the lambda
        /// parameter, or when a method other than DataQueryExtensions.Including appears in an
        /// include list.
        /// </summary>
        private class IncludeException : Exception
        {
            internal IncludeException()
                : base("Including expression must refer to an immediate property")
            {
            }
        }
    }
}
