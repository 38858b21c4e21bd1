// Part of the stand-in for the 2006 LINQ preview and its database layer (System.Data.DLinq),
// written from the provider's calls in Lorsafen.Data.Linq. The mapping model, read from
// the attributes of System.Data.DLinq on entity classes and on the context's methods.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;

namespace System.Data.DLinq.Provider {
    public enum MetaFunctionType {
        Function,
        TableValuedFunction,
        StoredProcedure
    }

    /// <summary>The mapping of one context type: tables of [Table] classes, unmapped types, [StoredProcedure] methods.</summary>
    public sealed class MetaModel {
        private readonly Type _contextType;
        private readonly object _lock = new object();
        private readonly Dictionary<Type, MetaTable> _tables = new Dictionary<Type, MetaTable>();
        private readonly Dictionary<Type, MetaType> _types = new Dictionary<Type, MetaType>();
        private readonly Dictionary<Type, MetaType> _derived = new Dictionary<Type, MetaType>();
        private readonly Dictionary<MethodInfo, MetaFunction> _functions = new Dictionary<MethodInfo, MetaFunction>();

        internal MetaModel(Type contextType) {
            _contextType = contextType;
        }

        /// <summary>The table of rowType (or of the base class carrying [Table]); null if unmapped.</summary>
        public MetaTable GetTable(Type rowType) {
            if (rowType == null) throw new ArgumentNullException("rowType");
            lock (_lock) {
                MetaTable table;
                if (_tables.TryGetValue(rowType, out table)) return table;
                Type root = null;
                for (Type t = rowType; t != null && t != typeof(object); t = t.BaseType) {
                    if (Attribute.IsDefined(t, typeof(TableAttribute), false)) root = t;
                }
                if (root != null && root != rowType) {
                    table = GetTable(root);
                }
                else if (root != null) {
                    TableAttribute ta = (TableAttribute)Attribute.GetCustomAttribute(root, typeof(TableAttribute), false);
                    table = new MetaTable(this, string.IsNullOrEmpty(ta.Name) ? root.Name : ta.Name);
                    table.RowType = new MetaType(this, table, root);
                }
                _tables[rowType] = table;
                return table;
            }
        }

        /// <summary>A non-entity MetaType whose data members are the type's public fields and properties.</summary>
        public MetaType GetUnmappedType(Type type) {
            if (type == null) throw new ArgumentNullException("type");
            lock (_lock) {
                MetaType mt;
                if (!_types.TryGetValue(type, out mt)) {
                    mt = new MetaType(this, null, type);
                    _types.Add(type, mt);
                }
                return mt;
            }
        }

        /// <summary>The function mapped by a [StoredProcedure] method; null if unmapped.</summary>
        public MetaFunction GetFunction(MethodInfo method) {
            if (method == null) throw new ArgumentNullException("method");
            lock (_lock) {
                MetaFunction f;
                if (!_functions.TryGetValue(method, out f)) {
                    StoredProcedureAttribute sp = (StoredProcedureAttribute)Attribute.GetCustomAttribute(method, typeof(StoredProcedureAttribute), true);
                    f = sp == null ? null : new MetaFunction(this, method, sp);
                    _functions.Add(method, f);
                }
                return f;
            }
        }

        /// <summary>The entity type of a mapped class, else its unmapped type.</summary>
        internal MetaType GetMetaType(Type type) {
            MetaTable table = GetTable(type);
            return table != null ? table.RowType.GetInheritanceType(type) : GetUnmappedType(type);
        }

        internal MetaType GetDerivedType(MetaTable table, Type type) {
            lock (_lock) {
                MetaType mt;
                if (!_derived.TryGetValue(type, out mt)) {
                    mt = new MetaType(this, table, type);
                    _derived.Add(type, mt);
                }
                return mt;
            }
        }
    }

    public sealed class MetaTable {
        private readonly MetaModel _model;
        private readonly string _tableName;

        internal MetaTable(MetaModel model, string tableName) {
            _model = model;
            _tableName = tableName;
        }

        public MetaModel Model { get { return _model; } }
        public string TableName { get { return _tableName; } }
        /// <summary>The type of the class carrying [Table].</summary>
        public MetaType RowType { get; internal set; }
    }

    public sealed class MetaType {
        private readonly MetaModel _model;
        private readonly MetaTable _table;
        private readonly Type _type;
        private readonly ReadOnlyCollection<MetaDataMember> _dataMembers;
        private readonly ReadOnlyCollection<MetaDataMember> _identityMembers;
        private readonly MetaDataMember _autoGenMember;

        internal MetaType(MetaModel model, MetaTable table, Type type) {
            _model = model;
            _table = table;
            _type = type;
            List<MetaDataMember> members = new List<MetaDataMember>();
            List<MetaDataMember> ids = new List<MetaDataMember>();
            if (table != null) {
                // Entity: the [Column] fields and properties, base classes first, private ones included.
                List<Type> chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType) chain.Insert(0, t);
                const BindingFlags declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                foreach (Type t in chain) {
                    AddMembers(members, t.GetFields(declared), true);
                    AddMembers(members, t.GetProperties(declared), true);
                }
            }
            else {
                AddMembers(members, type.GetFields(BindingFlags.Instance | BindingFlags.Public), false);
                AddMembers(members, type.GetProperties(BindingFlags.Instance | BindingFlags.Public), false);
            }
            foreach (MetaDataMember m in members) {
                if (m.IsIdentity) ids.Add(m);
                if (m.IsAutoGen && _autoGenMember == null) _autoGenMember = m;
            }
            _dataMembers = members.AsReadOnly();
            _identityMembers = ids.AsReadOnly();
        }

        private void AddMembers(List<MetaDataMember> members, MemberInfo[] candidates, bool columnsOnly) {
            foreach (MemberInfo mi in candidates) {
                PropertyInfo pi = mi as PropertyInfo;
                if (pi != null && pi.GetIndexParameters().Length > 0) continue;
                ColumnAttribute ca = (ColumnAttribute)Attribute.GetCustomAttribute(mi, typeof(ColumnAttribute), true);
                if (columnsOnly && ca == null) continue;
                members.Add(new MetaDataMember(this, mi, members.Count, ca));
            }
        }

        public MetaModel Model { get { return _model; } }
        /// <summary>The table; null for an unmapped type.</summary>
        public MetaTable Table { get { return _table; } }
        public Type Type { get { return _type; } }
        public bool IsEntity { get { return _table != null; } }
        /// <summary>The Id columns, in member order.</summary>
        public ReadOnlyCollection<MetaDataMember> IdentityMembers { get { return _identityMembers; } }
        /// <summary>The first AutoGen column; null if none.</summary>
        public MetaDataMember AutoGenMember { get { return _autoGenMember; } }

        public ReadOnlyCollection<MetaDataMember> GetDataMembers() {
            return _dataMembers;
        }

        /// <summary>The mapped columns; every data member is one here (there are no associations).</summary>
        public ReadOnlyCollection<MetaDataMember> GetPersistentDataMembers() {
            return _dataMembers;
        }

        /// <summary>The data member for a field or property of the type; null if none.</summary>
        public MetaDataMember GetDataMember(MemberInfo member) {
            foreach (MetaDataMember m in _dataMembers) {
                if (SameMember(m.Member, member)) return m;
            }
            return null;
        }

        /// <summary>The type of the same table for type (this type or a subclass); null otherwise.</summary>
        public MetaType GetInheritanceType(Type type) {
            if (type == _type) return this;
            if (_table != null && _table.RowType.Type.IsAssignableFrom(type)) {
                return type == _table.RowType.Type ? _table.RowType : _model.GetDerivedType(_table, type);
            }
            return null;
        }

        /// <summary>Members are the same when they are equal or share the metadata token (one seen through a subclass).</summary>
        internal static bool SameMember(MemberInfo a, MemberInfo b) {
            return a == b || (a != null && b != null && a.MetadataToken == b.MetadataToken && a.Module == b.Module);
        }

        public override string ToString() {
            return _type.Name;
        }
    }

    public sealed class MetaDataMember {
        private readonly MetaType _declaringType;
        private readonly MemberInfo _member;
        private readonly int _ordinal;
        private readonly string _mappedName;
        private readonly string _dbType;
        private readonly bool _isIdentity;
        private readonly bool _isAutoGen;

        internal MetaDataMember(MetaType declaringType, MemberInfo member, int ordinal, ColumnAttribute column) {
            _declaringType = declaringType;
            _member = member;
            _ordinal = ordinal;
            _mappedName = column != null && !string.IsNullOrEmpty(column.Name) ? column.Name : member.Name;
            if (column != null) {
                _dbType = column.DBType;
                _isIdentity = column.Id;
                _isAutoGen = column.AutoGen;
            }
        }

        public MetaType DeclaringType { get { return _declaringType; } }
        /// <summary>The field or property.</summary>
        public MemberInfo Member { get { return _member; } }
        public Type MemberType { get { return _member is FieldInfo ? ((FieldInfo)_member).FieldType : ((PropertyInfo)_member).PropertyType; } }
        /// <summary>The column name; the member name when none is given.</summary>
        public string MappedName { get { return _mappedName; } }
        public string DBType { get { return _dbType; } }
        public bool IsIdentity { get { return _isIdentity; } }
        public bool IsAutoGen { get { return _isAutoGen; } }
        /// <summary>Position among the type's data members.</summary>
        public int Ordinal { get { return _ordinal; } }

        public object GetValue(object instance) {
            FieldInfo f = _member as FieldInfo;
            return f != null ? f.GetValue(instance) : ((PropertyInfo)_member).GetValue(instance, null);
        }

        public void SetValue(object instance, object value) {
            FieldInfo f = _member as FieldInfo;
            if (f != null) f.SetValue(instance, value); else ((PropertyInfo)_member).SetValue(instance, value, null);
        }

        public override string ToString() {
            return _member.Name;
        }
    }

    /// <summary>A [StoredProcedure] method of the context.</summary>
    public sealed class MetaFunction {
        private readonly MetaModel _model;
        private readonly MethodInfo _method;
        private readonly string _mappedName;
        private readonly MetaType _rowType;
        private readonly List<MetaParameter> _parameters = new List<MetaParameter>();

        internal MetaFunction(MetaModel model, MethodInfo method, StoredProcedureAttribute attribute) {
            _model = model;
            _method = method;
            _mappedName = string.IsNullOrEmpty(attribute.Name) ? method.Name : attribute.Name;
            foreach (ParameterInfo p in method.GetParameters()) {
                _parameters.Add(new MetaParameter(p));
            }
            Type rt = method.ReturnType;
            Type element = TypeSystem.GetElementType(rt);
            if (rt.IsGenericType && element != rt) {
                _rowType = model.GetMetaType(element);
            }
        }

        public MethodInfo Method { get { return _method; } }
        public string Name { get { return _method.Name; } }
        /// <summary>The procedure's name in the database.</summary>
        public string MappedName { get { return _mappedName; } }
        public MetaFunctionType FunctionType { get { return MetaFunctionType.StoredProcedure; } }
        /// <summary>The row type of a method returning a generic sequence; null otherwise.</summary>
        public MetaType RowType { get { return _rowType; } }

        /// <summary>The parameters, in the method's order.</summary>
        public List<MetaParameter> GetParameters() {
            return new List<MetaParameter>(_parameters);
        }

        /// <summary>The row type for type when the method declares [ResultType(type)] or returns a sequence of type; null otherwise.</summary>
        public MetaType GetMultipleResultsRowType(Type type) {
            foreach (ResultTypeAttribute rta in Attribute.GetCustomAttributes(_method, typeof(ResultTypeAttribute), true)) {
                if (rta.Type == type) return _model.GetMetaType(type);
            }
            if (_rowType != null && _rowType.Type == type) return _rowType;
            return null;
        }
    }

    public sealed class MetaParameter {
        private readonly string _mappedName;
        private readonly string _dbType;

        internal MetaParameter(ParameterInfo parameter) {
            ParameterAttribute pa = (ParameterAttribute)Attribute.GetCustomAttribute(parameter, typeof(ParameterAttribute), true);
            _mappedName = pa != null && !string.IsNullOrEmpty(pa.Name) ? pa.Name : parameter.Name;
            _dbType = pa != null ? pa.DBType : null;
        }

        /// <summary>The parameter's name in the database; the parameter name when none is given.</summary>
        public string MappedName { get { return _mappedName; } }
        /// <summary>The database type; null when not given.</summary>
        public string DBType { get { return _dbType; } }
    }
}
