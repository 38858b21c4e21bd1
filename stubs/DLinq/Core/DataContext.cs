// Part of the stand-in for the 2006 LINQ preview and its database layer (System.Data.DLinq),
// written from the provider's calls in Lorsafen.Data.Linq. The host's part users touch:
// the data context, its tables, the provider interface and the mapping attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.DLinq.Provider;
using System.Expressions;
using System.IO;
using System.Query;
using System.Reflection;

namespace System.Data.DLinq {
    /// <summary>What a query provider implements; DataContext forwards its members to it.</summary>
    public interface IDBContext {
        void Initialize(DataServices dataServices, object connection);
        IEnumerator Execute(Expression query);
        int ExecuteNonQuery(Expression query);
        string GetQueryText(Expression query);
        IEnumerator Translate(Type elementType, IDataReader reader);
        StoredProcedureResult ExecuteStoredProcedure(MethodInfo methodInfo, params object[] parameters);
        TextWriter Log { get; set; }
        IDbConnection Connection { get; }
        IDbTransaction LocalTransaction { get; set; }
    }

    public interface ITable : IQueryable {
        Type RowType { get; }
    }

    /// <summary>
    /// Base of the user's context. The subclass names its provider with [Provider(typeof(...))]
    /// and declares Table&lt;T&gt; fields, which the constructor fills.
    /// </summary>
    public class DataContext {
        private readonly IDBContext _provider;
        private readonly DataServices _services;

        /// <summary>connection: a connection string, or a connection or transaction object of the provider's client.</summary>
        public DataContext(object connection) {
            Type contextType = GetType();
            ProviderAttribute pa = (ProviderAttribute)Attribute.GetCustomAttribute(contextType, typeof(ProviderAttribute), true);
            if (pa == null || pa.Type == null) {
                throw new InvalidOperationException("The data context " + contextType.Name + " names no provider with a Provider attribute.");
            }
            _services = new DataServices(new MetaModel(contextType));
            _provider = (IDBContext)Activator.CreateInstance(pa.Type);
            _provider.Initialize(_services, connection);
            for (Type t = contextType; t != typeof(DataContext); t = t.BaseType) {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                    if (f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(Table<>)) {
                        f.SetValue(this, Activator.CreateInstance(f.FieldType, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { this }, null));
                    }
                }
            }
        }

        /// <summary>The provider, for its own members (events, counters...).</summary>
        public IDBContext Provider { get { return _provider; } }

        internal DataServices Services { get { return _services; } }

        public IEnumerator Execute(Expression query) { return _provider.Execute(query); }
        public int ExecuteNonQuery(Expression query) { return _provider.ExecuteNonQuery(query); }
        public string GetQueryText(Expression query) { return _provider.GetQueryText(query); }
        public IEnumerator Translate(Type elementType, IDataReader reader) { return _provider.Translate(elementType, reader); }
        public TextWriter Log { get { return _provider.Log; } set { _provider.Log = value; } }
        public IDbConnection Connection { get { return _provider.Connection; } }
        public IDbTransaction LocalTransaction { get { return _provider.LocalTransaction; } set { _provider.LocalTransaction = value; } }

        /// <summary>For the subclass's [StoredProcedure] methods: ExecuteStoredProcedure((MethodInfo)MethodBase.GetCurrentMethod(), args).</summary>
        protected StoredProcedureResult ExecuteStoredProcedure(MethodInfo methodInfo, params object[] parameters) {
            return _provider.ExecuteStoredProcedure(methodInfo, parameters);
        }
    }

    /// <summary>A mapped table of the context. Its Expression is a constant holding the table; enumerating runs it through the provider.</summary>
    public sealed class Table<T> : ITable, IEnumerable<T> {
        private readonly DataContext _context;
        private readonly ConstantExpression _expression;

        internal Table(DataContext context) {
            _context = context;
            _expression = Expression.Constant(this);
        }

        public Type RowType { get { return typeof(T); } }

        public Expression Expression { get { return _expression; } }

        public IEnumerator<T> GetEnumerator() {
            return (IEnumerator<T>)_context.Execute(_expression);
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
    }

    /// <summary>Names the provider (an IDBContext with a parameterless constructor) of a DataContext subclass.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ProviderAttribute : Attribute {
        private readonly Type _type;

        public ProviderAttribute(Type type) {
            _type = type;
        }

        public Type Type { get { return _type; } }
    }

    /// <summary>Maps an entity class to a table; Name defaults to the class name.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TableAttribute : Attribute {
        public string Name { get; set; }
    }

    /// <summary>Maps a field or property to a column; Name defaults to the member name. Id marks the key, AutoGen a value the database makes.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class ColumnAttribute : Attribute {
        public string Name { get; set; }
        public string DBType { get; set; }
        public bool Id { get; set; }
        public bool AutoGen { get; set; }
    }

    /// <summary>Maps a method of the context to a stored procedure; Name defaults to the method name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class StoredProcedureAttribute : Attribute {
        public string Name { get; set; }
    }

    /// <summary>Maps a parameter of a stored procedure method; Name defaults to the parameter name.</summary>
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class ParameterAttribute : Attribute {
        public string Name { get; set; }
        public string DBType { get; set; }
    }

    /// <summary>A row type a method's (multiple) result can hold, one attribute per type.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class ResultTypeAttribute : Attribute {
        private readonly Type _type;

        public ResultTypeAttribute(Type type) {
            _type = type;
        }

        public Type Type { get { return _type; } }
    }
}
