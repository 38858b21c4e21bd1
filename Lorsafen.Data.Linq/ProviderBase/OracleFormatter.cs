/*
 * Turns a tree of SqlNode objects into Oracle SQL text by walking it with the nested Visitor,
 * which appends to one shared StringBuilder. OracleFormatter only forwards to a single Visitor
 * instance, so successive calls share its state. Format resets the builder, the query list and the
 * column-to-alias map, but the generated-name map keeps growing across calls. Each Visit override
 * writes its node's keyword text and recurses into children in output order. VisitSelect and
 * VisitCursor temporarily swap the builder so they can build a clause out of order and splice it
 * in. A query set yields one string per query and any other node yields one string, indented four
 * spaces per _depth level.
 */
#pragma warning disable 1591

namespace Lorsafen.Data.Linq.ProviderBase {
	using System;
	using System.Collections.Generic;
	using System.Text;
	using System.Data.DLinq.ProviderBase;

	internal class OracleFormatter : DbFormatter {
		/// <summary>
		/// Both Format overloads use this one visitor, so its dictionaries, builder and depth
		/// persist from one call to the next.
		/// </summary>
		private readonly Visitor _visitor = new Visitor();
		public OracleFormatter() {
		}
		internal override string[] Format(SqlNode node) {
			return _visitor.Format(node);
		}
		internal override string[] Format(SqlNode node, bool showProjection) {
			return _visitor.Format(node, showProjection);
		}

		internal class Visitor : SqlVisitor {
			/// <summary>
			/// Maps a column that has no alias of its own to the alias being visited when the
			/// column was defined. VisitColumn and VisitRow fill it, and VisitColumnRef reads it
			/// later to qualify references; Format clears it.
			/// </summary>
			private readonly Dictionary<SqlColumn, SqlAlias> _aliases;
			private readonly Dictionary<SqlNode, string> _names;
			/// <summary>
			/// One entry per query of a SqlQuerySet; when it is still empty after visiting, Format
			/// returns the whole builder text as the single result.
			/// </summary>
			private readonly List<string> _queries;
			/// <summary>
			/// Sources whose alias must not be written, filled only while VisitDelete or
			/// VisitUpdate visits its target so that the table name appears bare.
			/// </summary>
			private readonly List<SqlSource> _suppressedAliases;
			/// <summary>
			/// Current output target; VisitSelect swaps it to render FROM separately and
			/// VisitCursor replaces it to put DECLARE first.
			/// </summary>
			private StringBuilder _builder;
			/// <summary>
			/// Innermost alias being visited; VisitColumn and VisitRow record it for unaliased
			/// columns, and VisitAlias restores the outer one on exit.
			/// </summary>
			private SqlAlias _currentAlias;
			/// <summary>
			/// Indentation level; NewLine writes four spaces for each level.
			/// </summary>
			private int _depth;
			/// <summary>
			/// When true, client-side nodes (groupings, optional values, parameters, expression
			/// sets, the selection of a select with no columns) are written out instead of throwing
			/// or being reduced.
			/// </summary>
			private bool _showProjection;
			internal Visitor() {
				_queries = new List<string>();
				_suppressedAliases = new List<SqlSource>();
				_names = new Dictionary<SqlNode, string>();
				_aliases = new Dictionary<SqlColumn, SqlAlias>();
			}
			/// <summary>
			/// Writes the type without the size option, unlike the casts, which pass EmitSize;
			/// VisitCursor uses it for DECLARE lists.
			/// </summary>
			private void FormatType(ProviderType type) {
				this._builder.Append(type.ToQueryString());
			}

			/// <summary>
			/// Writes the aliased source followed by its alias name. The name is the explicit one,
			/// or a cached "A" plus number. A select is wrapped in parentheses one depth deeper. An
			/// alias whose name equals its table's name is not repeated: alias EMP over table EMP
			/// writes "EMP", while an unnamed alias over EMP writes "EMP A0".
			/// </summary>
			internal override SqlAlias VisitAlias(SqlAlias alias) {
				// Saved so that nested aliases can restore the outer alias at the end; otherwise
				// columns seen after a subquery would be tied to the subquery's alias.
				SqlAlias last = this._currentAlias;
				this._currentAlias = alias;
				bool isSelect = alias.Node is SqlSelect;
				int savedDepth = _depth;
				string name = null;
				string tableName = string.Empty;
				SqlTable table = alias.Node as SqlTable;
				if (table != null) {
					tableName = table.Name;
				}
				if (alias.Name == null) {
					if (!this._names.TryGetValue(alias, out name)) {
						name = "A" + this._names.Count;
						this._names[alias] = name;
					}
				}
				else {
					name = alias.Name;
				}
				if (isSelect) {
					this._depth++;
					this._builder.Append("(");
					this.NewLine();
				}
				Visit(alias.Node);
				if (isSelect) {
					this.NewLine();
					this._builder.Append(")");
					// Depth is restored to the saved value rather than decremented, so the nested
					// visit cannot leave indentation changed.
					_depth = savedDepth;
				}
				if (!this._suppressedAliases.Contains(alias) && name != null && tableName != name) {
					this._builder.Append(" ");
					this.WriteName(name);
				}
				this._currentAlias = last;
				return alias;
			}

			/// <summary>
			/// Uses the same naming rule and the same _names cache as VisitAlias, so a reference
			/// and its alias get the same generated name whichever is visited first. The name is
			/// appended directly, without WriteName's null fallback.
			/// </summary>
			internal override SqlExpression VisitAliasRef(SqlAliasRef reference) {
				string name = null;
				if (null == reference.Alias.Name) {
					if (!this._names.TryGetValue(reference.Alias, out name)) {
						name = "A" + this._names.Count;
						this._names[reference.Alias] = name;
					}
				}
				else {
					name = reference.Alias.Name;
				}
				this._builder.Append(name);
				return reference;
			}

			/// <summary>
			/// Writes one "SET lvalue = rvalue"; VisitUpdate writes its own single SET and visits
			/// each assignment's sides directly, so a list of assignments carries one SET keyword.
			/// </summary>
			internal override SqlStatement VisitAssign(SqlAssign assign) {
				this._builder.Append("SET ");
				this.Visit(assign.LValue);
				this._builder.Append(" = ");
				this.Visit(assign.RValue);
				return assign;
			}

			/// <summary>
			/// COALESCE is written as a two-argument function; every other binary operator is
			/// written infix, with VisitWithParens choosing the parentheses. Add(Add(x, y), z)
			/// gives "x + y + z", but Add(Multiply(x, y), z) gives "(x * y) + z".
			/// </summary>
			internal override SqlExpression VisitBinaryOperator(SqlBinary binary) {
				if (SqlNodeType.Coalesce == binary.NodeType) {
					this._builder.Append("COALESCE(");
					this.Visit(binary.Left);
					this._builder.Append(",");
					this.Visit(binary.Right);
					this._builder.Append(")");
				}
				else {
					this.VisitWithParens(binary.Left, binary);
					this._builder.Append(" ");
					this._builder.Append(this.GetOperator(binary.NodeType));
					this._builder.Append(" ");
					this.VisitWithParens(binary.Right, binary);
				}
				return binary;
			}

			/// <summary>
			/// Wraps a non-empty block as an anonymous PL/SQL block, e.g. statements S1 and S2 give
			/// "BEGIN S1; S2; END;". An empty block writes only "; ".
			/// </summary>
			internal override SqlBlock VisitBlock(SqlBlock block) {
                if (block.Statements.Count > 0)
                    this._builder.Append("BEGIN ");
                for (int i = 0, n = block.Statements.Count; i < n; i++) {
					if (i > 0)
						this._builder.Append("; ");
					this.Visit(block.Statements[i]);
				}
				this._builder.Append("; ");
                if (block.Statements.Count > 0)
				    this._builder.Append("END;");
				return block;
			}

			internal override SqlExpression VisitCast(SqlUnary cast) {
				this._builder.Append("CAST(");
				this.Visit(cast.Operand);
				this._builder.Append(" AS ");
				// EmitSize makes the type string carry its size, e.g. a length or precision, which
				// a CAST target needs.
				this._builder.Append(cast.SqlType.ToQueryString(QueryFormatOptions.EmitSize));
				this._builder.Append(")");
				return cast;
			}

			/// <summary>
			/// Writes a C#-like array text, not SQL; it is text only for display of client-side
			/// values.
			/// </summary>
			internal override SqlExpression VisitClientArray(SqlClientArray array) {
				this._builder.Append("new [] {");
				for (int i = 0, n = array.Expressions.Count; i < n; i++) {
					if (i > 0)
						this._builder.Append(", ");
					this.Visit(array.Expressions[i]);
				}
				this._builder.Append("}");
				return array;
			}

			/// <summary>
			/// Uses two depth levels, one for the "(CASE" line and one for the WHEN lines; both are
			/// undone before returning, so the depth ends unchanged.
			/// </summary>
			internal override SqlExpression VisitClientCase(SqlClientCase client) {
			    this._depth++;
                NewLine();
                this._builder.Append("(CASE");
                this._depth++;
				if (null != client.Expression) {
					this._builder.Append(" ");
					this.Visit(client.Expression);
				}
				for (int i = 0, n = client.Whens.Count; i < n; i++) {
					SqlClientWhen when = client.Whens[i];
					// Only the final entry can become ELSE, and only when its Match is null; every
					// other entry is written as WHEN ... THEN.
					if (i == n - 1 && null == when.Match) {
                        NewLine();
						this._builder.Append(" ELSE ");
						this.Visit(when.Value);
					}
					else {
                        NewLine();
						this._builder.Append(" WHEN ");
						this.Visit(when.Match);
						this._builder.Append(" THEN ");
						this.Visit(when.Value);
					}
				}
                _depth--;
                NewLine();
                this._builder.Append(" END ");
                _depth--;
				return client;
			}
			/// <summary>
			/// Without a Count expression this writes a placeholder "query(index)" naming the
			/// client query by position; with a Count, only that count expression is written.
			/// </summary>
			internal override SqlExpression VisitClientCollection(SqlClientQuery query) {
				if (null == query.Count) {
					this._builder.Append("query(");
					this._builder.Append(query.Index);
					this._builder.Append(")");
					return query;
				}
				else {
					this.Visit(query.Count);
					return query;
				}
			}
			internal override SqlExpression VisitClientElement(SqlClientQuery query) {
				return this.VisitClientCollection(query);
			}
			internal override SqlExpression VisitClientExpression(SqlUnary expression) {
				string name = null;
				if (!this._names.TryGetValue(expression, out name)) {
					name = "@P" + this._names.Count;
					this._names.Add(expression, name);
				}
				this._builder.Append(name);
				return expression;
			}
			internal override SqlExpression VisitClientParameter(SqlClientParameter parameter) {
				// In projection mode the parameter is accepted but nothing is written.
				if (!this._showProjection)
					throw new NotImplementedException("ClientParameter");
				return parameter;
			}
			internal override SqlExpression VisitClientQuery(SqlClientQuery query) {
				this.Visit(query.Count);
				return query;
			}
			/// <summary>
			/// The alias is recorded before the expression is visited, so later column references
			/// to this column can be qualified even when the column carries no alias.
			/// </summary>
			internal override SqlExpression VisitColumn(SqlColumn column) {
                this._builder.Append("Column(");
				if (null == column.Alias && !this._aliases.ContainsKey(column))
					this._aliases.Add(column, this._currentAlias);
				this.Visit(column.Expression);
                this._builder.Append(")");
				return column;
			}
			/// <summary>
			/// The qualifier comes from the column's own alias, or else from the alias recorded in
			/// _aliases when the column was defined. The column part is its Name, else a name
			/// inferred from its expression, else a cached "C" plus number. Example: an unnamed
			/// column whose expression refers to column ID, recorded under unnamed alias A0, is
			/// written "A0.ID".
			/// </summary>
			internal override SqlExpression VisitColumnRef(SqlColumnRef cref) {
				string expressionName = null;
				SqlColumn column = cref.Column;
				SqlAlias alias = column.Alias;
				if (alias == null)
					this._aliases.TryGetValue(column, out alias);
				if (alias != null) {
					if (alias.Name == null) {
						if (!this._names.TryGetValue(alias, out expressionName)) {
							expressionName = "A" + this._names.Count;
							this._names[alias] = expressionName;
						}
					}
					else {
						expressionName = alias.Name;
					}
				}
				// The qualifier is dropped when the column's own alias is a suppressed UPDATE or
				// DELETE target, or when no non-empty name was found.
				if (!this._suppressedAliases.Contains(column.Alias) && (expressionName != null) && expressionName.Length != 0) {
					this.WriteName(expressionName);
					this._builder.Append(".");
				}
				string columnName = column.Name;
				string expressionRefName = this.InferName(column.Expression, null);
				if (columnName == null)
					columnName = expressionRefName;
				if (columnName == null) {
					if (!this._names.TryGetValue(column, out columnName)) {
						columnName = "C" + this._names.Count;
						this._names[column] = columnName;
					}
				}
				this.WriteName(columnName);
				return cref;
			}
			/// <summary>
			/// Requires an OracleRefCursor: for any other SqlCursor the as-casts yield null and
			/// reading UserQuery throws NullReferenceException. The output is an optional DECLARE
			/// list, then any user query text, then "OPEN parameter FOR select".
			/// </summary>
			internal override SqlStatement VisitCursor(SqlCursor cursor) {
				if (cursor.Locals.Columns.Count > 0) {
					StringBuilder saved = this._builder;
					// The builder is replaced and not restored: the new one holds the DECLARE list
					// followed by the earlier text, so declarations come first. A builder holding
					// "X" with one local v1 of type NUMBER becomes "DECLARE v1 NUMBER;X".
					this._builder = new StringBuilder();
					this._builder.Append("DECLARE ");
					for (int i = 0, n = cursor.Locals.Columns.Count; i < n; i++) {
						if (i > 0)
							this._builder.Append(", ");
						SqlColumn column = cursor.Locals.Columns[i];
						this._builder.Append(column.Name);
						this._builder.Append(" ");
						this.FormatType(column.SqlType);
					}
					this._builder.Append(";");
					this._builder.Append(saved.ToString());
				}

			    if (null != (cursor as OracleRefCursor).UserQuery)
			        this._builder.Append((cursor as OracleRefCursor).UserQuery.QueryText);

				this._builder.Append("OPEN ");
			    VisitParameter((cursor as OracleRefCursor).Parameter);
				this._builder.Append(" FOR ");
				this.Visit(cursor.Select);
				return cursor;
			}

			internal override SqlStatement VisitDelete(SqlDelete delete) {
				this._builder.Append("DELETE FROM ");
				// Suppressing the target keeps its alias from being written after the table name.
				// It is removed afterwards so that later statements are unaffected.
				this._suppressedAliases.Add(delete.Select.From);
				this.Visit(delete.Select.From);
				if (null != delete.Select.Where) {
					this._builder.Append(" WHERE ");
					this.Visit(delete.Select.Where);
				}
				this._suppressedAliases.Remove(delete.Select.From);
				return delete;
			}

			/// <summary>
			/// Saves the depth and restores it after the nested select, the same pattern as EXISTS,
			/// MULTISET and scalar subselects.
			/// </summary>
			internal override SqlExpression VisitElement(SqlSubSelect element) {
				int savedDepth = _depth;
				this._depth++;
                this._builder.Append("ELEMENT(");
                NewLine();
                this.Visit(element.Select);
                NewLine();
                this._builder.Append(")");
                _depth = savedDepth;
				return element;
			}
			internal override SqlExpression VisitExists(SqlSubSelect element) {
                int savedDepth = _depth;
                this._depth++;
                this._builder.Append("EXISTS ( ");
                NewLine();
                this.Visit(element.Select);
                NewLine();
                this._builder.Append(" ) ");
                _depth = savedDepth;
                return element;
			}

			/// <summary>
			/// Outside projection mode only the first expression is written, so the set must hold
			/// at least one.
			/// </summary>
			internal override SqlExpression VisitExprSet(SqlExprSet set) {
				if (this._showProjection) {
					this._builder.Append("ES ( ");
					for (int i = 0, n = set.Expressions.Count; i < n; i++) {
						if (i > 0)
							this._builder.Append(", ");
						this.Visit(set.Expressions[i]);
					}
					this._builder.Append(" ) ");
					return set;
				}
				this.Visit(set.Expressions[0]);
				return set;
			}
			/// <summary>
			/// Writes the name followed by the comma-separated arguments inside " ( " and " ) ".
			/// </summary>
			internal override SqlExpression VisitFunctionCall(SqlFunctionCall function) {
				this._builder.Append(function.Name);
				this._builder.Append(" ( ");
				for (int i = 0, n = function.Arguments.Count; i < n; i++) {
					if (i > 0)
						this._builder.Append(", ");
					this.Visit(function.Arguments[i]);
				}
				this._builder.Append(" ) ");
				return function;
			}
			/// <summary>
			/// Groupings have no SQL form here; they are only written in projection mode.
			/// </summary>
			internal override SqlExpression VisitGrouping(SqlGrouping grouping) {
				if (!this._showProjection)
					throw new NotImplementedException("Grouping");
				this._builder.Append("Group ( ");
				this.Visit(grouping.Key);
				this._builder.Append(", ");
				this.Visit(grouping.Group);
				this._builder.Append(" ) ");
				return grouping;
			}
			/// <summary>
			/// Writes only the inner expression.
			/// </summary>
			internal override SqlExpression VisitIncluding(SqlIncluding including) {
				this.Visit(including.Expression);
				return including;
			}

			/// <summary>
			/// Column names and value expressions are both taken from Row.Columns in the same
			/// order, so they line up by position. Columns ID and NAME give "INSERT INTO T ( ID,
			/// NAME ) VALUES ( 1, 'x' ) ".
			/// </summary>
			internal override SqlStatement VisitInsert(SqlInsert insert) {
				this._builder.Append("INSERT INTO ");
				this.Visit(insert.Table);
				this._builder.Append(" ( ");
				for (int i = 0, n = insert.Row.Columns.Count; i < n; i++) {
					if (i > 0)
						this._builder.Append(", ");
					this._builder.Append(insert.Row.Columns[i].Name);
				}
				this._builder.Append(" ) VALUES ( ");
				for (int i = 0, n = insert.Row.Columns.Count; i < n; i++) {
					if (i > 0)
						this._builder.Append(", ");
					this.Visit(insert.Row.Columns[i].Expression);
				}
				this._builder.Append(" ) ");
				return insert;
			}
			/// <summary>
			/// Writes the left side, a new line, the join keyword, then the right side. The switch
			/// covers five join types; for any other type no keyword is written. If a type in
			/// RequiresOnCondition has no condition, " ON 1=1 " is written so that the join stays
			/// well-formed.
			/// </summary>
			internal override SqlSource VisitJoin(SqlJoin join) {
				this.Visit(join.Left);
				this.NewLine();
				switch (join.JoinType) {
					case SqlJoinType.Cross: {
						this._builder.Append("CROSS JOIN ");
						break;
					}
					case SqlJoinType.FullOuter: {
						this._builder.Append("FULL OUTER JOIN ");
						break;
					}
					case SqlJoinType.Inner: {
						this._builder.Append("INNER JOIN ");
						break;
					}
					case SqlJoinType.LeftOuter: {
						this._builder.Append("LEFT OUTER JOIN ");
						break;
					}
					case SqlJoinType.RightOuter: {
						this._builder.Append("RIGHT OUTER JOIN ");
						break;
					}
				}
				SqlJoin right = join.Right as SqlJoin;
				// The right side of a cross join is visited directly even when it is itself a
				// join; other nested joins go through VisitJoinSource.
				if ((null == right) || (SqlJoinType.Cross == join.JoinType)) {
					this.Visit(join.Right);
				}
				else {
					this.VisitJoinSource(join.Right);
				}
				if (null != join.Condition) {
					this._builder.Append(" ON ");
					this.Visit(join.Condition);
				}
				else if (this.RequiresOnCondition(join.JoinType)) {
					this._builder.Append(" ON 1=1 ");
				}
				return join;
			}
			/// <summary>
			/// Only the matched expression may get parentheses; the pattern and escape are written
			/// as they are.
			/// </summary>
			internal override SqlExpression VisitLike(SqlLike like) {
				this.VisitWithParens(like.Expression, like);
				this._builder.Append(" LIKE ");
				this.Visit(like.Pattern);
				if (null != like.Escape) {
					this._builder.Append(" ESCAPE ");
					this.Visit(like.Escape);
				}
				return like;
			}
			
			/// <summary>
			/// Uses the expansion when one exists; otherwise lists the link's expressions.
			/// </summary>
			internal override SqlNode VisitLink(SqlLink link) {
				if (null != link.Expansion) {
					this._builder.Append("LINK(");
					this.Visit(link.Expansion);
					this._builder.Append(")");
					return link;
				}
				this._builder.Append("LINK(");
				for (int i = 0, n = link.Expressions.Count; i < n; i++) {
					if (i > 0)
						this._builder.Append(", ");
					this.Visit(link.Expressions[i]);
				}
				this._builder.Append(")");
				return link;
			}
			/// <summary>
			/// When the type check passes, the value is cast to bool and written as the predicate
			/// "1=1" or "1=0". A non-bool value there makes the cast throw InvalidCastException.
			/// Every other literal goes through FormatValue, where a bool becomes "1" or "0".
			/// </summary>
			internal override SqlExpression VisitLiteral(SqlLiteral literal) {
                if (literal.SqlType.IsApplicationTypeOf(0))
                {
                    if ((bool)literal.Value)
                    {
                        _builder.Append("1=1");
                        return literal;
                    }
                    else
                    {
                        _builder.Append("1=0");
                        return literal;
                    }
                }
                FormatValue(literal.Value);
                return literal;
			}
			/// <summary>
			/// Writes member access as "expression.Member".
			/// </summary>
			internal override SqlNode VisitMember(SqlMember member) {
				this.Visit(member.Expression);
				this._builder.Append(".");
				this._builder.Append(member.Member.Name);
				return member;
			}
			internal override SqlMemberAssign VisitMemberAssign(SqlMemberAssign member) {
				throw new NotImplementedException("MemberAssign");
			}
			/// <summary>
			/// A static method is prefixed with its declaring type's text and an instance method
			/// with its visited target object, then the name and arguments follow.
			/// </summary>
			internal override SqlExpression VisitMethodCall(SqlMethodCall method) {
                if (method.Method.IsStatic)
                    _builder.Append(method.Method.DeclaringType);
                else
                    this.Visit(method.Object);
                this._builder.Append(".");
                this._builder.Append(method.Method.Name);
				this._builder.Append("(");
				for (int i = 0, n = method.Arguments.Count; i < n; i++) {
					if (i > 0)
						this._builder.Append(", ");
					this.Visit(method.Arguments[i]);
				}
				this._builder.Append(")");
				return method;
			}
			internal override SqlExpression VisitMultiset(SqlSubSelect select) {
                int savedDepth = _depth;
                this._depth++;
                this._builder.Append("MULTISET(");
                NewLine();
                this.Visit(select.Select);
                NewLine();
                this._builder.Append(")");
                _depth = savedDepth;
				return select;
			}
			/// <summary>
			/// A member name is written only when it differs from the name inferred from its
			/// expression. Member Id from column Id writes just the column, while member Key from
			/// column Id writes "Key = " before it.
			/// </summary>
			internal override SqlExpression VisitNew(SqlNew creator) {
                this._builder.Append("new ");
				this._builder.Append(creator.ClrType.Name);
				this._builder.Append("{ ");
				for (int i = 0, n = creator.Members.Count; i < n; i++) {
					SqlMemberAssign ma = creator.Members[i];
					if (i > 0)
						this._builder.Append(", ");
					string name = this.InferName(ma.Expression, null);
					if (name != ma.Member.Name){
						this._builder.Append(ma.Member.Name);
						this._builder.Append(" = ");
					}
					this.Visit(ma.Expression);
				}
				this._builder.Append("}");
				return creator;
			}
			/// <summary>
			/// Optional values are only written in projection mode, as opt(hasValue, value).
			/// </summary>
			internal override SqlExpression VisitOptionalValue(SqlOptionalValue value) {
				if (this._showProjection) {
					this._builder.Append("opt(");
					this.Visit(value.HasValue);
					this._builder.Append(", ");
					this.Visit(value.Value);
					this._builder.Append(")");
					return value;
				}
				else
					throw new NotImplementedException("OptionalValue");
			}
			/// <summary>
			/// Writes the parameter name exactly as stored; VisitCursor also uses it for the OPEN
			/// target.
			/// </summary>
			internal override SqlExpression VisitParameter(SqlParameter p) {
                this._builder.Append(p.Name);
				return p;
			}
			/// <summary>
			/// The builder is emptied before each query and its text captured afterwards, so each
			/// query becomes its own string in _queries. Anything written before the set is
			/// discarded.
			/// </summary>
			internal override SqlQuerySet VisitQuerySet(SqlQuerySet set) {
				for (int i = 0, n = set.Queries.Count; i < n; i++) {
					this._builder.Length = 0;
					this.Visit(set.Queries[i]);
					this._queries.Add(this._builder.ToString());
				}
				return set;
			}
			/// <summary>
			/// For each column it records the current alias, writes the expression, and adds "AS
			/// name" only when the output name differs from the inferred one. A column referring to
			/// ID with no Name writes just the reference; an unnamed literal column writes e.g. "5
			/// AS C3".
			/// </summary>
			internal override SqlRow VisitRow(SqlRow row) {
				for (int i = 0, n = row.Columns.Count; i < n; i++) {
					SqlColumn c = row.Columns[i];
					if (null == c.Alias && !this._aliases.ContainsKey(c))
						this._aliases.Add(c, this._currentAlias);
					if (i > 0)
						this._builder.Append(", ");
					Visit(c.Expression);
					string nameAs = c.Name;
					string nameFrom = this.InferName(c.Expression, null);
					if (null == nameAs)
						nameAs = nameFrom;
					// An unnamed column reuses its cached generated name, so the select list and
					// later column references agree.
					if (nameAs == null && !this._names.TryGetValue(c, out nameAs)) {
						nameAs = "C" + this._names.Count;
						this._names[c] = nameAs;
					}
					if ((nameAs != nameFrom) && !string.IsNullOrEmpty(nameAs)) {
						this._builder.Append(" AS ");
						this.WriteName(nameAs);
					}
				}
				return row;
			}
			internal override SqlExpression VisitScalarSubSelect(SqlSubSelect select) {
                int savedDepth = _depth;
                this._depth++;
                this._builder.Append("(");
                NewLine();
                this.Visit(select.Select);
                NewLine();
                this._builder.Append(")");
                _depth = savedDepth;
				return select;
			}
			/// <summary>
			/// Uses the same two-level indentation as VisitClientCase, and ends with "END)".
			/// </summary>
			internal override SqlExpression VisitSearchedCase(SqlSearchedCase searchedCase) {
                this._depth++;
                NewLine();
                this._builder.Append("(CASE ");
                this._depth++;
                for (int i = 0, n = searchedCase.Whens.Count; i < n; i++) {
					SqlWhen when = searchedCase.Whens[i];
					NewLine();
					this._builder.Append("WHEN ");
					this.Visit(when.Match);
					this._builder.Append(" THEN ");
					this.Visit(when.Value);
				}
				if (null != searchedCase.Else) {
					NewLine();
					this._builder.Append(" ELSE ");
					this.Visit(searchedCase.Else);
				}
                _depth--;
                NewLine();
                this._builder.Append(" END)");
                _depth--;
				return searchedCase;
			}
			/// <summary>
			/// FROM is rendered into a separate builder first and spliced in after the select list.
			/// This way its aliases get their generated numbers before the select list refers to
			/// them.
			/// </summary>
			internal override SqlSelect VisitSelect(SqlSelect select) {
				string from = null;
				// Where this select's text starts in the builder, which may already hold the
				// enclosing statement.
				int start = this._builder.Length;
				if (null != select.From) {
					StringBuilder save = this._builder;
					this._builder = new StringBuilder();
					// A FROM made only of cross-joined tables is written as a comma list, e.g.
					// "EMP A0, DEPT A1", instead of CROSS JOIN keywords.
					if (this.IsSimpleCrossJoinList(select.From)) {
						this.VisitCrossJoinList(select.From);
					} else {
						this.Visit(select.From);
					}
					from = this._builder.ToString();
					this._builder = save;
				}
				this._builder.Append("SELECT ");
				if (select.IsDistinct) {
					this._builder.Append("DISTINCT ");
				}
				// The select list is the explicit columns when there are any, the selection
				// expression in projection mode, and "*" otherwise.
				if (select.Row.Columns.Count > 0) {
					this.VisitRow(select.Row);
				}
				else if (this._showProjection) {
					this.Visit(select.Selection);
				}
				else
					this._builder.Append("*");
				if (null != from) {
					this.NewLine();
					this._builder.Append("FROM ");
					this._builder.Append(from);
				}
				if (null != select.Where) {
					this.NewLine();
					this._builder.Append("WHERE ");
					this.Visit(select.Where);
				}
				if (select.GroupBy.Count > 0) {
					this.NewLine();
					this._builder.Append("GROUP BY ");
					for (int i = 0, n = select.GroupBy.Count; i < n; i++) {
						SqlExpression exp = select.GroupBy[i];
						if (i > 0)
							this._builder.Append(", ");
						this.Visit(exp);
					}
					if (null != select.Having) {
						this.NewLine();
						this._builder.Append("HAVING ");
						this.Visit(select.Having);
					}
				}
				// ORDER BY is omitted when the select has no order expressions or its ordering
				// type is Never.
				if ((select.OrderBy.Count > 0) && (SqlOrderingType.Never != select.OrderingType)) {
					this.NewLine();
					this._builder.Append("ORDER BY ");
					for (int i = 0, n = select.OrderBy.Count; i < n; i++) {
						SqlOrderExpression exp = select.OrderBy[i];
						if (i > 0)
							this._builder.Append(", ");
						this.Visit(exp.Expression);
						if (SqlOrderType.Descending == exp.OrderType)
							this._builder.Append(" DESC");
					}
				}
				if (select.Top != null) {
					// Limit the result set - emulate SqlServer's Select TOP functionality
					string queryToLimit = "SELECT * FROM ";
					// The wrapper goes where this select starts, and its parenthesis after
					// "SELECT * FROM " (14 characters), giving "SELECT * FROM ( inner) WHERE
					// ROWNUM <= n" at top level as well as inside an alias or a subquery.
					int pos = start + queryToLimit.Length;
					// Oracle assigns ROWNUM before ORDER BY at the same query level, so wrapping
					// the whole select applies the limit to already ordered rows. Example: start 0
					// and Top 10 turn "SELECT A0.ID FROM EMP A0" into "SELECT * FROM  ( SELECT
					// A0.ID FROM EMP A0) WHERE ROWNUM <= 10 ".
					this._builder.Insert(start, queryToLimit).Insert(pos, " ( ").Append(") WHERE ROWNUM <= ");
					// Do this last so that any parameters are correctly numbered being inserted before it.
					this.Visit(select.Top);
					this._builder.Append(" ");
				}
				return select;
			}
			/// <summary>
			/// Simple CASE nodes are not rendered; formatting one throws NotImplementedException.
			/// </summary>
			internal override SqlExpression VisitSimpleCase(SqlSimpleCase simpleCase) {
				throw new NotImplementedException("SearchedCase");
			}
			/// <summary>
			/// Writes only the table name; any alias after it is written by VisitAlias.
			/// </summary>
			internal override SqlTable VisitTable(SqlTable table) {
				string name = table.Name;
				this._builder.Append(name);
				return table;
			}
			internal override SqlExpression VisitTableValuedFunctionCall(SqlTableValuedFunctionCall function) {
				throw new NotImplementedException("TableValuedFunctionCall");
			}
			
			/// <summary>
			/// The target's alias is suppressed while the statement is written. All assignments
			/// follow one SET and are separated by commas, with an optional WHERE after them.
			/// </summary>
			internal override SqlStatement VisitUpdate(SqlUpdate update) {
				this._builder.Append("UPDATE ");
				this._suppressedAliases.Add(update.Select.From);
				this.Visit(update.Select.From);
				this.NewLine();
				this._builder.Append("SET ");
				for (int i = 0, n = update.Assignments.Count; i < n; i++) {
					if (i > 0)
						this._builder.Append(", ");
					SqlAssign a = update.Assignments[i];
					this.Visit(a.LValue);
					this._builder.Append(" = ");
					this.Visit(a.RValue);
				}
				if (null != update.Select.Where) {
					this.NewLine();
					this._builder.Append("WHERE ");
					this.Visit(update.Select.Where);
				}
				this._suppressedAliases.Remove(update.Select.From);
				return update;
			}
			/// <summary>
			/// Aggregates are written as functions, with "*" when there is no operand, e.g.
			/// COUNT(*). Convert is written as a sized CAST, NOT gets a space, IS NULL and IS NOT
			/// NULL follow their operand, and Treat writes only its operand. Any other unary type
			/// throws.
			/// </summary>
			internal override SqlExpression VisitUnaryOperator(SqlUnary uo) {
				switch (uo.NodeType) {
					case SqlNodeType.Avg:
					case SqlNodeType.Max:
					case SqlNodeType.Min:
					case SqlNodeType.Count:
					case SqlNodeType.Covar:
					case SqlNodeType.Sum:
					case SqlNodeType.StDev:
					case SqlNodeType.Count_Big: {
						this._builder.Append(this.GetOperator(uo.NodeType));
						this._builder.Append("(");
						if (null == uo.Operand) {
							this._builder.Append("*");
						}
						else {
							this.Visit(uo.Operand);
						}
						this._builder.Append(")");
						return uo;
					}
					case SqlNodeType.BitNot: {
						this._builder.Append(this.GetOperator(uo.NodeType));
						this.VisitWithParens(uo.Operand, uo);
						return uo;
					}
					case SqlNodeType.Convert: {
						this._builder.Append("CAST(");
						this.Visit(uo.Operand);
						this._builder.Append(" AS ");
						this._builder.Append(uo.SqlType.ToQueryString(QueryFormatOptions.EmitSize));
						this._builder.Append(")");
						return uo;
					}
					case SqlNodeType.Negate: {
						this._builder.Append(this.GetOperator(uo.NodeType));
						this.VisitWithParens(uo.Operand, uo);
						return uo;
					}
					case SqlNodeType.Not: {
						this._builder.Append(this.GetOperator(uo.NodeType));
						this._builder.Append(" ");
						this.VisitWithParens(uo.Operand, uo);
						return uo;
					}
					case SqlNodeType.IsNotNull:
					case SqlNodeType.IsNull: {
						this.VisitWithParens(uo.Operand, uo);
						this._builder.Append(" ");
						this._builder.Append(this.GetOperator(uo.NodeType));
						return uo;
					}
					case SqlNodeType.Treat: {
						this.Visit(uo.Operand);
						return uo;
					}
				}
				throw new Exception("Unrecognized unary operator type: " + uo.NodeType);
			}
			/// <summary>
			/// The union is parenthesized, with each side and the UNION keyword on its own line one
			/// level deeper.
			/// </summary>
			internal override SqlNode VisitUnion(SqlUnion su) {
                this._builder.Append("(");
                int savedDepth = _depth;
                this._depth++;
				NewLine();
				this.Visit(su.Left);
                NewLine();
                this._builder.Append("UNION");
                if (su.All) {
					this._builder.Append(" ALL");
				}
                NewLine();
				this.Visit(su.Right);
                NewLine();
                this._builder.Append(")");
                _depth = savedDepth;
                return su;
			}
			/// <summary>
			/// Writes the variable name exactly as stored.
			/// </summary>
			internal override SqlExpression VisitVariable(SqlVariable variable) {
				this._builder.Append(variable.Name);
				return variable;
			}
			/// <summary>
			/// Doubles each single quote so that the text stays inside one SQL string literal:
			/// O'Brien becomes O''Brien. Input with no quote is returned unchanged, without
			/// building a new string.
			/// </summary>
			internal virtual string EscapeSingleQuotes(string escape) {
				if (escape.IndexOf('\'') < 0)
					return escape;
				StringBuilder builder = new StringBuilder();
				foreach (char c in escape) {
					if (('\'' == c))
						builder.Append("''");
					else
						builder.Append(c);
				}
				return builder.ToString();
			}
			/// <summary>
			/// Formats without projection mode, so client-only nodes throw instead of being
			/// written.
			/// </summary>
			internal string[] Format(SqlNode node) {
				return this.Format(node, false);
			}
			/// <summary>
			/// Returns the per-query strings if a query set filled them; otherwise the whole
			/// builder text is the single result.
			/// </summary>
			internal string[] Format(SqlNode node, bool showProjection) {
				this._builder = new StringBuilder();
				this._showProjection = showProjection;
				this._queries.Clear();
				this._aliases.Clear();
				this.Visit(node);
				if (0 == this._queries.Count) {
					this._queries.Add(this._builder.ToString());
				}
				return this._queries.ToArray();
			}
			/// <summary>
			/// Null is written as NULL. Numbers use the invariant culture, so 1.5 is written "1.5"
			/// whatever the current culture. Bools become "1" or "0", and chars, strings and
			/// DateTimes are quoted with their quotes escaped. Guids are quoted, and a Type becomes
			/// typeof(Name). Any other object appends nothing, and other type codes throw.
			/// </summary>
			internal virtual void FormatValue(object value) {
				if (null == value) {
					this._builder.Append("NULL");
					return;
				}
				// Check if the value type is a nullable type.
				// If it is, use its underlying non-nullable type.
				Type type = value.GetType();
				if (type.IsGenericType && typeof(Nullable<>) == type.GetGenericTypeDefinition()) {
					type = type.GetGenericArguments()[0];
				} 

                switch (Type.GetTypeCode(type)) {
                    case TypeCode.Object:
                        if (value is Guid) {
                            _builder.Append("'");
                            _builder.Append(value);
                            _builder.Append("'");
                            break;
                        }
                        Type t = value as Type;
                        if (null != t) {
                            this._builder.Append("typeof(");
                            this._builder.Append(t.Name);
                            this._builder.Append(")");
                        }
                        break;
                    case TypeCode.Boolean:
                        this._builder.Append((bool)value ? "1" : "0");
                        break;
                    case TypeCode.Byte:
                    case TypeCode.SByte:
                    case TypeCode.Int16:
                    case TypeCode.UInt16:
                    case TypeCode.Int32:
                    case TypeCode.UInt32:
                    case TypeCode.Int64:
                    case TypeCode.UInt64:
                    case TypeCode.Single:
                    case TypeCode.Double:
                    case TypeCode.Decimal:
                        this._builder.Append(((IFormattable)value).ToString(null, System.Globalization.CultureInfo.InvariantCulture));
                        break;
                    case TypeCode.Char:
                    case TypeCode.String:
                    case TypeCode.DateTime:
                        this._builder.Append("'");
                        this._builder.Append(EscapeSingleQuotes(value.ToString()));
                        this._builder.Append("'");
                        break;
                    default:
                        throw new Exception("Value has no literal in SQL: " + value);
                }
			}
			/// <summary>
			/// Maps node types to SQL operator or aggregate names; concatenation uses "||". Both
			/// Sub and Negate map to "-", and an unlisted type throws.
			/// </summary>
			internal virtual string GetOperator(SqlNodeType nodeType) {
				switch (nodeType) {
					case SqlNodeType.Add: {
						return "+";
					}
					case SqlNodeType.And: {
						return "AND";
					}
					case SqlNodeType.Avg: {
						return "AVG";
					}
					case SqlNodeType.BitAnd: {
						return "&";
					}
					case SqlNodeType.BitNot: {
						return "~";
					}
					case SqlNodeType.BitOr: {
						return "|";
					}
					case SqlNodeType.BitXor: {
						return "^";
					}
					case SqlNodeType.Concat: {
						return "||";
					}
					case SqlNodeType.Count: {
						return "COUNT";
					}
					case SqlNodeType.Covar: {
						return "COVAR";
					}
					case SqlNodeType.Divide: {
						return "/";
					}
					case SqlNodeType.EQ: {
						return "=";
					}
					case SqlNodeType.IsNotNull: {
						return "IS NOT NULL";
					}
					case SqlNodeType.IsNull: {
						return "IS NULL";
					}
					case SqlNodeType.LE: {
						return "<=";
					}
					case SqlNodeType.Count_Big: {
						return "COUNT_BIG";
					}
					case SqlNodeType.LT: {
						return "<";
					}
					case SqlNodeType.GE: {
						return ">=";
					}
					case SqlNodeType.GT: {
						return ">";
					}
					case SqlNodeType.Max: {
						return "MAX";
					}
					case SqlNodeType.Min: {
						return "MIN";
					}
					case SqlNodeType.Mod: {
						return "%";
					}
					case SqlNodeType.Multiply: {
						return "*";
					}
					case SqlNodeType.NE: {
						return "<>";
					}
					case SqlNodeType.Negate: {
						return "-";
					}
					case SqlNodeType.Not: {
						return "NOT";
					}
					case SqlNodeType.Or: {
						return "OR";
					}
					case SqlNodeType.StDev: {
						return "STDEV";
					}
					case SqlNodeType.Sub: {
						return "-";
					}
					case SqlNodeType.Sum: {
						return "SUM";
					}
				}
				throw new Exception("Unknown operator: " + nodeType);
			}
			/// <summary>
			/// True only when the tree is made of cross joins whose leaves are aliases over tables.
			/// Cross(EMP, Cross(DEPT, LOC)) is true; any other join type, or an alias over a
			/// subquery, makes it false.
			/// </summary>
			internal virtual bool IsSimpleCrossJoinList(SqlNode node) {
				SqlJoin join = node as SqlJoin;
				if (null != join) {
					if ((SqlJoinType.Cross == join.JoinType) && this.IsSimpleCrossJoinList(join.Left)) {
						return this.IsSimpleCrossJoinList(join.Right);
					}
				}
				else {
					SqlAlias alias = node as SqlAlias;
					if (null != alias) {
						return (alias.Node is SqlTable);
					}
				}
				return false;
			}
			/// <summary>
			/// Skips the line break while the builder is empty, so output never starts with a blank
			/// line; the indentation is still written, e.g. 8 spaces at depth 2.
			/// </summary>
			internal virtual void NewLine() {
				if (this._builder.Length > 0)
				{
					this._builder.AppendLine();
				}
				for (int i = 0; i < _depth; i++)
					this._builder.Append("    ");
			}
			/// <summary>
			/// Only these seven join types are known; any other throws InvalidOperationException.
			/// </summary>
			internal bool RequiresOnCondition(SqlJoinType joinType) {
				switch (joinType) {
					case SqlJoinType.Inner:
					case SqlJoinType.LeftOuter:
					case SqlJoinType.RightOuter:
					case SqlJoinType.FullOuter:
						return true;
					case SqlJoinType.Cross:
					case SqlJoinType.CrossApply:
					case SqlJoinType.OuterApply:
						return false;
					default:
						throw new InvalidOperationException("Unknown join type");
				}
			}
			/// <summary>
			/// Flattens the cross-join tree left to right, putting ", " between the leaves.
			/// </summary>
			internal virtual void VisitCrossJoinList(SqlNode node) {
				SqlJoin join = node as SqlJoin;
				if (null != join) {
					this.VisitCrossJoinList(join.Left);
					this._builder.Append(", ");
					this.VisitCrossJoinList(join.Right);
				}
				else {
					this.Visit(node);
				}
			}
			/// <summary>
			/// A joined collection is written after ", " one depth deeper; any other source is
			/// visited as it is.
			/// </summary>
			internal void VisitJoinSource(SqlSource source) {
				if (SqlNodeType.JoinedCollection == source.NodeType) {
                    this._depth++;
				    this._builder.Append(", ");
					this.Visit(source);
                    this._depth--;
				}
				else {
					this.Visit(source);
				}
			}
			/// <summary>
			/// Null writes nothing. Column refs, function calls, literals, members and parameters
			/// are never wrapped. The listed operators skip parentheses only under a parent of the
			/// same type, e.g. a And under an And. Everything else is wrapped, so Sub under Sub
			/// gives "(a - b) - c".
			/// </summary>
			internal virtual void VisitWithParens(SqlNode node, SqlNode outer) {
				if (null == node)
					return;
				switch (node.NodeType) {
					case SqlNodeType.ColumnRef:
					case SqlNodeType.FunctionCall:
					case SqlNodeType.Literal:
					case SqlNodeType.Member:
					case SqlNodeType.Parameter:
						this.Visit(node);
						return;
					case SqlNodeType.Add:
					case SqlNodeType.And:
					case SqlNodeType.BitAnd:
					case SqlNodeType.BitNot:
					case SqlNodeType.BitOr:
					case SqlNodeType.BitXor:
					case SqlNodeType.Multiply:
					case SqlNodeType.Not:
					case SqlNodeType.Or:
						if (outer.NodeType == node.NodeType) {
							this.Visit(node);
							return;
						}
						break;
				}
				this._builder.Append("(");
				this.Visit(node);
				this._builder.Append(")");
			}
			/// <summary>
			/// A null name is written as "???" so the output still shows where a name was missing.
			/// </summary>
			internal virtual void WriteName(string name) {
				if (name == null) {
					name = "???";
				}
				this._builder.Append(name);
			}
			/// <summary>
			/// The name comes from a column's Name, a column reference's target column, the first
			/// expression of an expression set (followed recursively), or a member's name. Any
			/// other node returns definition, which every call here passes as null.
			/// </summary>
			private string InferName(SqlExpression expression, string definition) {
				if (null == expression)
					return null;
				SqlNodeType type = expression.NodeType;
				switch (type) {
					case SqlNodeType.Column: {
						return ((SqlColumn)expression).Name;
					}
					case SqlNodeType.ColumnRef: {
						return ((SqlColumnRef)expression).Column.Name;
					}
					case SqlNodeType.ExprSet: {
						return this.InferName(((SqlExprSet)expression).Expressions[0], definition);
					}
				}
				if (SqlNodeType.Member != type)
				{
					return definition;
				}
				return ((SqlMember)expression).Member.Name;
			}
		}
	}
}
