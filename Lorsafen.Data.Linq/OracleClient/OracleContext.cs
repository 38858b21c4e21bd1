/*
 * Implements a LINQ data context for Oracle. It turns expression trees into Oracle SQL command
 * text plus a result reader, runs them through OracleQuerySession, maps stored procedure calls
 * onto OracleCommand parameters, and materializes rows from an existing data reader.
 * IDBContext.Initialize must run first: it stores the DataServices, builds the connection manager
 * from a connection string, connection or transaction, and creates the translator, and many
 * members check for this through CheckInitialized. BuildQuery is the shared core that Execute,
 * ExecuteNonQuery, GetQueryText and both Translate overloads pass through before handing its
 * QueryInfo array and reader to a session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.DLinq;
using System.Data.DLinq.Eval;
using System.Data.DLinq.Provider;
using System.Data.DLinq.ProviderBase;
using System.Data.DLinq.SqlClient;
using System.Data.OracleClient;
using System.Expressions;
using System.IO;
using System.Query;
using System.Reflection;
using System.Text;
using System.Transactions;
using System.Collections.ObjectModel;

using Lorsafen.Data.Linq;
using Lorsafen.Data.Linq.ProviderBase;

namespace Lorsafen.Data.Linq.OracleClient {
    /// <summary>
    /// Also passes itself as the materialization event raiser to ReaderBuilder, and as the
    /// connection user to OracleConnectionManager.
    /// </summary>
    public class OracleContext : IDBContext, IMaterializationEventRaiser, IConnectionUser  {
        public event EventHandler<MaterializationEventArgs> EntityMaterialized;
        public event EventHandler<MaterializationEventArgs> EntityMaterializing;
        public event TransactionCompletedEventHandler TransactionCompleted;

        /// <summary>
        /// Always false as constructed, so the optional validators in BuildQuery are skipped and
        /// only ExpectNoMethodCalls and ValidateNoInvalidComparison are added near the end.
        /// </summary>
        private readonly bool _checkQueries;
        private readonly SqlEval _eval;
        private readonly SqlFactory _factory;
        /// <summary>
        /// BuildQuery reads only the EliminateJoins and SimplifyCaseStatements bits of these flags.
        /// </summary>
        private readonly OptimizationFlags _optimizationFlags = OptimizationFlags.All;
        private readonly TypeSystemProvider _typeProvider;

        /// <summary>
        /// When true, Execute asks DataServices for a cached object before building any SQL.
        /// </summary>
        private bool _enableCacheLookup = true;
        private bool _localTransactionsOnly;
        private TextWriter _log;
        private OracleConnectionManager _mgr;
        /// <summary>
        /// Only stored and exposed through QueryCount; nothing in this class changes it.
        /// </summary>
        private int _queryCount;
        private DataServices _services;
        private Translator _translator;

        /// <summary>
        /// Builds only the query-independent helpers; _services, _mgr and _translator stay null
        /// until Initialize.
        /// </summary>
        public OracleContext() {
            _typeProvider = new OracleTypeSystemProvider();
            _factory = new SqlFactory(_typeProvider);
            _eval = new SqlEval(new EvalFactory());
            _checkQueries = false;
        }

        internal IConnectionManager ConnectionManager {
            get {
                return _mgr;
            }
        }

        public int QueryCount {
            get {
                return _queryCount;
            }
            set { _queryCount = value; }
        }

        internal DataServices Services {
            get {
                return _services;
            }
        }

        public bool EnableCacheLookup {
            get {
                return _enableCacheLookup;
            }
            set { _enableCacheLookup = value; }
        }

        void IConnectionUser.CompleteUse() {
        }

        /// <summary>
        /// Queries holds one entry per formatted command. Reader stays null when no reader can be
        /// built, and primaryQuery is always 0 here.
        /// </summary>
        internal struct BuildResult {
            internal ResultReader Reader;
            internal QueryInfo[] Queries;
            internal int primaryQuery;
        }

        /// <summary>
        /// Converts the LINQ expression into a SqlNode tree using _services and _translator, so
        /// Initialize must already have run; query.Type then becomes the result type for the
        /// reader.
        /// </summary>
        internal BuildResult BuildQuery(Expression query, SqlNodeAnnotations annotations) {
            SqlNode converted = new OracleQueryConverter(_services, _eval, _typeProvider, _translator, _factory).ConvertOuter(query);
            return BuildQuery(query.Type, converted, annotations);
        }

        /// <summary>
        /// Runs the tree through a fixed chain of rewriting passes, each returning a new node. The
        /// validator re-checks after most steps, and because validators accumulate, later checks
        /// include all earlier ones.
        /// </summary>
        internal BuildResult BuildQuery(Type resultType, SqlNode node, SqlNodeAnnotations annotations) {
            BuildResult result = new BuildResult();
            SqlSupersetValidator validator = new SqlSupersetValidator();
            if (_checkQueries) {
                validator.AddValidator(new ColumnTypeValidator());
                validator.AddValidator(new LiteralValidator());
                validator.AddValidator(new ClrBoolIsBitOrBooleanExpression(_typeProvider));
            }
            validator.Validate(node);

            // Method calls are rewritten into SQL forms here, before binding; the
            // ExpectNoMethodCalls check added after parameterizing depends on these converters
            // having removed them.
            node = new SqlVbMethodCallConverter(_factory, _eval).Visit(node);
            node = new OracleMethodCallConverter(_factory, _eval).Visit(node);

            // Wraps a lone SELECT in a one-query set so the later passes, the formatter and the
            // result-building branch all handle it as a set of one.
            if (node is SqlSelect) {
                SqlQuerySet qs = new SqlQuerySet( node.SourceExpression);
                qs.Queries.Add(node);
                node = qs;
                validator.Validate(node);
            }

            node = SqlStaticTreatResolver.Resolve(node, _typeProvider);

            SqlBinder binder = new SqlBinder(_translator, _typeProvider);
            // A flag is on when its bit survives the AND, for example All & EliminateJoins is
            // non-zero.
            binder.OptimizeLinkExpansions = (0 != (_optimizationFlags & OptimizationFlags.EliminateJoins));
            binder.SimplifyCaseStatements = (0 != (_optimizationFlags & OptimizationFlags.SimplifyCaseStatements));
            node = binder.Bind(node);
            validator.Validate(node);

            if (_checkQueries) {
                validator.AddValidator(new ExpectNoSubExpressions());
            }

            node = new SqlRetyper(_typeProvider).Retype(node);
            validator.Validate(node);
            node = new OracleMultiplexer(binder, _typeProvider).Multiplex(node);
            validator.Validate(node);
            node = new SqlReorderer(_typeProvider).Reorder(node);
            validator.Validate(node);
            node = SqlBooleanizer.Rationalize(node, _typeProvider);
            if (_checkQueries) {
                validator.AddValidator(new ExpectNoSubExpressions());
            }
            validator.Validate(node);
            node = new OracleFlattener().Flatten(node);
            validator.Validate(node);
            if (_checkQueries) {
                validator.AddValidator(new ExpectNoFloatingColumns());
            }

            // The same aliaser runs again after the lifting, reducing and resolving passes, so the
            // tree is re-associated after those rewrites.
            SqlAliaser aliaser = new SqlAliaser();
            node = aliaser.AssociateColumnsWithAliases(node);
            validator.Validate(node);

            node = SqlLiftWhereClauses.Lift(node, _typeProvider);
            node = SqlLiftIndependentRowExpressions.Lift(node);
            node = SqlOuterApplyReducer.Reduce(node, _factory, annotations);

            node = new SqlResolver().Resolve(node);
            validator.Validate(node);
            node = aliaser.AssociateColumnsWithAliases(node);
            validator.Validate(node);
            node = SqlCaseSimplifier.Simplify(node);
            node = SqlRemoveConstantOrderBy.Remove(node);
            node = new OracleDeflator().Deflate(node);
            validator.Validate(node);

            node = SqlCrossApplyToCrossJoin.Reduce(node, annotations);
            // Names are assigned only after every structural rewrite, so the formatter sees the
            // final aliases.
            node = new SqlNamer().AssignNames(node);
            validator.Validate(node);

            // The parameterizer collects one parameter list per query; GetParameters returns them
            // in the same order as the formatted commands.
            OracleParameterizer parameterizer = new OracleParameterizer(_eval);
            parameterizer.Parameterize(node);

            validator.AddValidator(new ExpectNoMethodCalls());
            validator.AddValidator(new ValidateNoInvalidComparison());
            validator.Validate(node);

            ReadOnlyCollection<ReadOnlyCollection<SqlParameterInfo>> parameters = parameterizer.GetParameters();
            // One command string per query, so commands[i], qs.Queries[i] and parameters[i] all
            // describe the same statement.
            string[] commands = new OracleFormatter().Format(node);

            // For a set of two selects this yields two QueryInfo entries, and node becomes the
            // first query so the reader is built from that query's selection.
            if (node is SqlQuerySet) {
                SqlQuerySet qs = (SqlQuerySet)node;
                result.Queries = new QueryInfo[commands.Length];
                for (int i = 0, n = commands.Length; i < n; i++) {
                    result.Queries[i].Query = qs.Queries[i];
                    result.Queries[i].CommandText = commands[i];
                    result.Queries[i].Parameters = parameters[i];
                }
                result.primaryQuery = 0;
                node = qs.Queries[0];
            }
            else {
                // A tree that is not a query set, such as a block or user query, yields a single
                // QueryInfo from commands[0] and parameters[0].
                result.Queries = new QueryInfo[1];
                result.Queries[0].Query = node;
                result.Queries[0].CommandText = commands[0];
                result.Queries[0].Parameters = parameters[0];
                result.primaryQuery = 0;
            }

            ReaderBuilder reader = new ReaderBuilder(_services, this, _eval, _translator);
            result.Reader = null;
            // A void result type leaves Reader null. A block uses the SELECT found through its
            // last statement, and an element type such as Customer is taken from
            // IEnumerable<Customer>.
            if (resultType != typeof(void)) {
                SqlSelect final = node as SqlSelect;
                if (final == null && node.NodeType == SqlNodeType.Block) {
                    final = GetFinalSelect(node);
                }
                if (null != final) {
                    Type rt = TypeSystem.GetElementType(resultType);
                    result.Reader = reader.BuildReaderForType(final.Selection, rt);
                    return result;
                }
                // Used when no SELECT is found, as for the synthetic user query built by
                // Translate, whose projection supplies the reader shape.
                SqlUserQuery u = node as SqlUserQuery;
                if (u != null && null != u.Projection) {
                    result.Reader = reader.BuildReader(u.Projection);
                }
            }
            return result;
        }

        private void CheckInitialized() {
            if (null == _services) {
                throw new Exception("OracleContext is not initialized");
            }
        }

        /// <summary>
        /// A string with an '=', such as "User Id=a;Password=b", is parsed; one without '=' leaves
        /// the builder empty. In both cases enlist=false is added unless already given, so the
        /// connection does not auto-enlist in an ambient System.Transactions transaction.
        /// </summary>
        private static System.Data.Common.DbConnectionStringBuilder GetConnectionStringBuilder(string connectionString) {
            System.Data.Common.DbConnectionStringBuilder builder = new System.Data.Common.DbConnectionStringBuilder();
            if (connectionString.IndexOf('=') >= 0) {
                builder.ConnectionString = connectionString;
            }
            if (!builder.ContainsKey("enlist")) {
                builder.Add("enlist", "false");
            }
            return builder;
        }

        /// <summary>
        /// Recurses into the last statement of each block, returns a SELECT as is, unwraps a ref
        /// cursor to its SELECT, and returns null for any other node type.
        /// </summary>
        private SqlSelect GetFinalSelect(SqlNode node) {
            SqlNodeType t = node.NodeType;
            if (t == SqlNodeType.Block) {
                SqlBlock block = (SqlBlock)node;
                return GetFinalSelect(block.Statements[block.Statements.Count - 1]);
            }
            else {
                if (t == SqlNodeType.Select) {
                    return (SqlSelect)node;
                }
                else {
                    if (t == SqlNodeType.RefCursor) {
                        return ((OracleRefCursor)node).Select;
                    }
                    return null;
                }
            }
        }

        internal void RaiseTransactionCompleted(TransactionEventArgs args) {
            if (TransactionCompleted != null) {
                TransactionCompleted(this, args);
            }
        }

        /// <summary>
        /// Builds a synthetic user query with empty text and a null constant expression. Its
        /// projection covers the persistent data members for entities, or all data members
        /// otherwise. BuildQuery is used here only for its reader, and the session reads rows from
        /// the given RowReader instead of running SQL.
        /// </summary>
        internal IEnumerator Translate(MetaType rowType, RowReader reader) {
            if (null == rowType) {
                throw new ArgumentNullException("rowType");
            }

            SqlNodeAnnotations annotations = new SqlNodeAnnotations();
            Expression query = Expression.Constant(null);
            SqlUserQuery select = new SqlUserQuery(string.Empty, null, null, query);
            SqlUserRow row = new SqlUserRow(rowType, _typeProvider.GetApplicationType(1), select, query);
            select.Projection =
                _translator.BuildDefaultProjection(row, rowType,
                    rowType.IsEntity ? rowType.GetPersistentDataMembers() : rowType.GetDataMembers(), true, query);
            BuildResult r = BuildQuery(typeof(IEnumerable<>).MakeGenericType(rowType.Type), select, annotations);

            Type queryResultType = typeof(OracleQuerySession<>).MakeGenericType(rowType.Type);
            // The generic session type is created by reflection through its non-public constructor
            // that takes the context, result reader and row reader.
            OracleQuerySession session = (OracleQuerySession)Activator.CreateInstance(queryResultType, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { this, r.Reader, reader }, null);
            return session.ExecuteQuery();
        }

        public IDbConnection Connection {
            get {
                CheckInitialized();
                return _mgr.Connection;
            }
        }

        public void CreateDatabase() {
            throw new Exception("The method or operation is not implemented.");
        }

        public bool DatabaseExists() {
            throw new Exception("The method or operation is not implemented.");
        }

        public void DeleteDatabase() {
            throw new Exception("The method or operation is not implemented.");
        }

        public void DetachDatabase() {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// A cache hit skips SQL entirely and returns a one-element sequence; otherwise the query
        /// is built and run through a session typed by the query's element type.
        /// </summary>
        public IEnumerator Execute(Expression query) {
            CheckInitialized();
            
            if (EnableCacheLookup) {
                object cachedObject = _services.GetCachedObject(query);
                if (null != cachedObject) {
                    // The wrapper is typed by the cached object's runtime type, not by the query's
                    // declared type.
                    Type t = typeof(SingleResult<>).MakeGenericType(cachedObject.GetType());
                    return ((IEnumerable)Activator.CreateInstance(t, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { cachedObject }, null)).GetEnumerator();
                }
            }
            SqlNodeAnnotations annotations = new SqlNodeAnnotations();
            BuildResult r = BuildQuery(query, annotations);

            Type queryResultType = typeof(OracleQuerySession<>).MakeGenericType(TypeSystem.GetElementType(query.Type));
            OracleQuerySession session = (OracleQuerySession)Activator.CreateInstance(queryResultType, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { this, query, r.Queries, r.Reader }, null);
            return session.ExecuteQuery();
        }

        /// <summary>
        /// If the query type is void the reader is null, and the cast passes null through to the
        /// session.
        /// </summary>
        public int ExecuteNonQuery(Expression query) {
            CheckInitialized();
            SqlNodeAnnotations annotations = new SqlNodeAnnotations();
            BuildResult result = BuildQuery(query, annotations);
            OracleQuerySession<int> session = new OracleQuerySession<int>(this, query, result.Queries, (ResultReader<int>)result.Reader);
            return session.ExecuteNonQuery();
        }

        /// <summary>
        /// Validates arguments and resolves the mapped function, then builds a stored-procedure
        /// command with RETURN_VALUE as the first parameter, followed by one parameter per mapped
        /// function parameter. The result wrapper is chosen from the method's return type. The
        /// connection is released in the finally block on every path, thrown exceptions included.
        /// </summary>
        public StoredProcedureResult ExecuteStoredProcedure(MethodInfo methodInfo, params object[] parameters) {
            StoredProcedureResult result;

            if (null == methodInfo) {
                throw new ArgumentNullException("methodInfo");
            }
            if (null == parameters) {
                throw new ArgumentNullException("parameters");
            }
            MetaFunction function = _services.Model.GetFunction(methodInfo);
            if (null == function) {
                throw new InvalidOperationException("The method specified is not mapped to a stored procedure");
            }
            try {
                OracleCommand command = new OracleCommand();
                command.CommandText = function.MappedName;
                command.CommandType = CommandType.StoredProcedure;
                ParameterInfo[] methodParameters = methodInfo.GetParameters();
                // The loop below walks the function's parameters and takes the method parameter
                // and value at the same position, so mapped parameters must follow the method
                // signature's order.
                if (methodParameters.Length != parameters.Length) {
                    throw new ArgumentException("Wrong number of parameters.", "parameters");
                }
                OracleParameter returnParam = new OracleParameter("RETURN_VALUE", OracleType.Number);
                returnParam.Direction = ParameterDirection.ReturnValue;
                command.Parameters.Add(returnParam);

                MetaParameter[] functionParameters = function.GetParameters().ToArray();

                for (int i = 0; i < functionParameters.Length; ++i) {
                    OracleParameter param = new OracleParameter();
                    MetaParameter functionParameter = functionParameters[i];
                    ParameterInfo methodParameter = methodParameters[i];
                    param.ParameterName = functionParameter.MappedName;
                    Type parameterType = methodParameter.ParameterType;
                    // ref and out parameters become InputOutput and are checked against their
                    // element type.
                    if (parameterType.IsByRef) {
                        parameterType = parameterType.GetElementType();
                        param.Direction = ParameterDirection.InputOutput;
                    }
                    // Nullable<T> is unwrapped because a boxed int? value reports int, so an int?
                    // parameter given 5 passes the check as int.
                    if (SqlBuilder.IsNullable(parameterType)) {
                        parameterType = parameterType.GetGenericArguments()[0];
                    }
                    object paramVal = parameters[i];
                    // Requires an exact runtime type match: an int passed for a long parameter
                    // throws, while null is always accepted.
                    if (!(paramVal == null || parameterType == paramVal.GetType())) {
                        throw new ArgumentException("One or more parameter type mismatches.", "parameters");
                    }
                    string dbType = functionParameter.DBType;
                    // An explicit DBType in the mapping takes precedence; without one the Oracle
                    // type is derived from the CLR parameter type.
                    OracleProviderType sqlType = string.IsNullOrEmpty(dbType) ? OracleProviderType.From(parameterType) : OracleProviderType.Parse(dbType);
                    param.OracleType = sqlType.OracleType;
                    param.Size = sqlType.Size;

                    Type valType = sqlType.GetClosestRuntimeType();
                    if (null != paramVal) {
                        // A value whose type differs from the provider's closest runtime type is
                        // converted with Convert.ChangeType; null becomes DBNull.Value.
                        param.Value = (parameterType != valType) ? Convert.ChangeType(paramVal, valType) : paramVal;
                    }
                    else {
                        param.Value = DBNull.Value;
                    }
                    command.Parameters.Add(param);
                }
                
                bool doPostExecute = false;
                
                //Determine generic return type
                Type resultType = methodInfo.ReturnType;
                Type finalReturnType = null;
                // A generic enumerable return type is accepted only if it can hold
                // OracleStoredProcedureResult<T>; otherwise finalReturnType stays null and the
                // method throws. Because of the else-if chain, a return type of object fails the
                // enumerable test and is served by the multiple-result wrapper.
                if (typeof(System.Collections.IEnumerable).IsAssignableFrom(resultType) && resultType.IsGenericType) {
                    Type t = resultType.GetGenericArguments()[0];
                    Type genericResultType = typeof(OracleStoredProcedureResult<>).MakeGenericType(t);
                    if (resultType.IsAssignableFrom(genericResultType)) {
                        finalReturnType = genericResultType;
                        doPostExecute = true;
                    }
                }else
                if(resultType.IsAssignableFrom(typeof(OracleStoredProcedureMultipleResult))) {
                    finalReturnType = typeof(OracleStoredProcedureMultipleResult);
                    doPostExecute = true;
                }else 
                if (resultType.IsAssignableFrom(typeof(int))) {
                    finalReturnType = typeof(OracleStoredProcedureResult);
                }
                if (null == finalReturnType) {
                    string error = String.Format("'{0}' is not a valid return type for a mapped stored procedure method.", resultType.Name);
                    throw new SystemException(error);
                }
                // Each wrapper is built by reflection through a non-public constructor taking the
                // context, command and mapped function.
                result = Activator.CreateInstance(finalReturnType,BindingFlags.Instance | BindingFlags.NonPublic,null,new object[] { this, command, function},null) as StoredProcedureResult;

                // Only the int-style result runs here; the sequence and multiple-result wrappers
                // are returned without being executed in this method.
                if (!doPostExecute) {
                    ((OracleStoredProcedureResult)result).ExecuteStoredProcedure();
                }
            }
            finally {
                _mgr.ReleaseConnection(this);
            }
            
            return result;
        }

        /// <summary>
        /// Joins the command texts with a blank line between them: for two commands A and B the
        /// result is A, two line breaks, then B.
        /// </summary>
        public string GetQueryText(Expression query) {
            CheckInitialized();
            SqlNodeAnnotations annotations = new SqlNodeAnnotations();
            BuildResult result = BuildQuery(query, annotations);
            StringBuilder builder = new StringBuilder();
            for (int i = 0, n = result.Queries.Length; i < n; i++) {
                if (i > 0) {
                    builder.AppendLine();
                    if (n > 1) {
                        builder.AppendLine();
                    }
                }
                builder.Append(result.Queries[i].CommandText);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Accepts a connection string, an OracleConnection, or an OracleTransaction whose
        /// connection is used and whose transaction becomes the manager's local transaction;
        /// anything else, including null, throws. The translator is created last, once services and
        /// the manager exist.
        /// </summary>
        void IDBContext.Initialize(DataServices dataServices, object connection) {
            if (null == dataServices) {
                throw new ArgumentNullException("dataServices");
            }

            _services = dataServices;

            OracleTransaction transaction = null;
            string connectionString = connection as string;
            if (null != connectionString) {
                System.Data.Common.DbConnectionStringBuilder builder = GetConnectionStringBuilder(connectionString);
                OracleConnection newConnection = new OracleConnection();
                newConnection.ConnectionString = builder.ConnectionString;
                _mgr = new OracleConnectionManager(this, newConnection, 1);
            }
            else {
                transaction = connection as OracleTransaction;
                if (null != transaction) {
                    connection = transaction.Connection;
                }
                OracleConnection c = connection as OracleConnection;
                if (null != c) {
                    _mgr = new OracleConnectionManager(this, c, 1);
                }
                else {
                    throw new ArgumentNullException("connection must be string, OracleConnection or OracleTransaction");
                }
            }
            if (null != transaction) {
                _mgr.LocalTransaction = transaction;
            }
            _translator = new Translator(_services, _factory, _typeProvider);
        }

        public IDbTransaction LocalTransaction {
            get {
                CheckInitialized();
                return _mgr.LocalTransaction;
            }
            set {
                CheckInitialized();
                _mgr.LocalTransaction = value;
            }
        }

        public bool LocalTransactionsOnly {
            get {
                CheckInitialized();
                return _localTransactionsOnly;
            }
            set {
                CheckInitialized();
                _localTransactionsOnly = value;
            }
        }

        public TextWriter Log {
            get {
                CheckInitialized();
                return _log;
            }
            set {
                CheckInitialized();
                _log = value;
            }
        }

        /// <summary>
        /// Finds the MetaType for the element type, using the table's inheritance type when mapped
        /// and an unmapped type otherwise. It registers a completing reader with the connection
        /// manager before handing it to the row-based Translate.
        /// </summary>
        public IEnumerator Translate(Type elementType, IDataReader reader) {
            CheckInitialized();

            MetaTable t = _services.Model.GetTable(elementType);
            MetaType mt = (t != null) ? 
                t.RowType.GetInheritanceType(elementType) : 
                _services.Model.GetUnmappedType(elementType);
            OracleCompletingRowReader completer = new OracleCompletingRowReader(this._mgr, new DataRowReader(reader));
            _mgr.UseConnection(completer);
            return this.Translate(mt, completer);
        }

        /// <summary>
        /// Both materialization events are raised with this context as sender, and only when a
        /// handler is attached.
        /// </summary>
        void IMaterializationEventRaiser.RaiseEntityMaterialized(MaterializationEventArgs args) {
            if (EntityMaterialized != null) {
                EntityMaterialized(this, args);
            }
        }

        void IMaterializationEventRaiser.RaiseEntityMaterializing(MaterializationEventArgs args) {
            if (EntityMaterializing != null) {
                EntityMaterializing(this, args);
            }
        }

        /// <summary>
        /// Wraps a single cached value as a one-element array so Execute can return it as an
        /// enumerator, like a query result.
        /// </summary>
        private class SingleResult<T> : IEnumerable<T>, IEnumerable {
            private readonly IEnumerable<T> _sequence;

            internal SingleResult(T value) {
                _sequence = new T[] { value };
            }

            IEnumerator<T> IEnumerable<T>.GetEnumerator() {
                return _sequence.GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator() {
                return _sequence.GetEnumerator();
            }
        }
    }
}
