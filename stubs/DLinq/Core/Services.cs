// Part of the stand-in for the 2006 LINQ preview and its database layer (System.Data.DLinq),
// written from the provider's calls in Lorsafen.Data.Linq. Services the provider calls:
// model and identity cache, type helpers, results of stored procedures, events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.DLinq.Expressions;
using System.Data.DLinq.Provider;
using System.Expressions;
using System.Globalization;
using System.Query;

namespace System.Data.DLinq {
    /// <summary>The mapping model and the identity cache of one context, handed to its provider.</summary>
    public class DataServices {
        private readonly MetaModel _model;
        private readonly Dictionary<object, Dictionary<object, object>> _cache = new Dictionary<object, Dictionary<object, object>>();

        internal DataServices(MetaModel model) {
            _model = model;
        }

        public MetaModel Model { get { return _model; } }

        /// <summary>
        /// For First/FirstOrDefault/Single/SingleOrDefault of a table (with a predicate, or after one
        /// Where) whose predicate is p.Key == constant over all identity members: the cached entity
        /// with those key values, else null.
        /// </summary>
        public object GetCachedObject(Expression query) {
            MethodCallExpression mc = query as MethodCallExpression;
            if (mc == null || (mc.Method.DeclaringType != typeof(Sequence) && mc.Method.DeclaringType != typeof(Queryable))) return null;
            string name = mc.Method.Name;
            if (name != "First" && name != "FirstOrDefault" && name != "Single" && name != "SingleOrDefault") return null;
            Expression source = mc.Parameters[0];
            LambdaExpression predicate = null;
            if (mc.Parameters.Count == 2) {
                predicate = mc.Parameters[1] as LambdaExpression;
            }
            else if (mc.Parameters.Count == 1) {
                MethodCallExpression where = source as MethodCallExpression;
                if (where != null && where.Method.Name == "Where" && where.Parameters.Count == 2
                    && (where.Method.DeclaringType == typeof(Sequence) || where.Method.DeclaringType == typeof(Queryable))) {
                    source = where.Parameters[0];
                    predicate = where.Parameters[1] as LambdaExpression;
                }
            }
            ConstantExpression c = source as ConstantExpression;
            ITable table = c != null ? c.Value as ITable : null;
            if (table == null || predicate == null || predicate.Parameters.Count != 1) return null;
            MetaTable mt = _model.GetTable(table.RowType);
            if (mt == null) return null;
            MetaType type = mt.RowType;
            ReadOnlyCollection<MetaDataMember> ids = type.IdentityMembers;
            if (ids.Count == 0) return null;

            object[] values = new object[ids.Count];
            bool[] seen = new bool[ids.Count];
            if (!MatchKey(predicate.Body, predicate.Parameters[0], ids, values, seen)) return null;
            foreach (bool s in seen) {
                if (!s) return null;
            }
            lock (_cache) {
                Dictionary<object, object> byKey;
                object found;
                if (_cache.TryGetValue(CacheOf(type), out byKey) && byKey.TryGetValue(MakeKey(values), out found)
                    && TypeSystem.GetElementType(query.Type).IsInstanceOfType(found)) {
                    return found;
                }
            }
            return null;
        }

        /// <summary>The cached instance with the same identity-member values as instance; else instance, now cached.</summary>
        internal object InsertLookupCachedObject(MetaType type, object instance) {
            if (instance == null || type == null || !type.IsEntity || type.IdentityMembers.Count == 0) return instance;
            object[] values = new object[type.IdentityMembers.Count];
            for (int i = 0; i < values.Length; i++) {
                values[i] = type.IdentityMembers[i].GetValue(instance);
                if (values[i] == null) return instance;
            }
            object key = MakeKey(values);
            lock (_cache) {
                Dictionary<object, object> byKey;
                object cacheKey = CacheOf(type);
                if (!_cache.TryGetValue(cacheKey, out byKey)) {
                    byKey = new Dictionary<object, object>();
                    _cache.Add(cacheKey, byKey);
                }
                object found;
                if (byKey.TryGetValue(key, out found)) return found;
                byKey.Add(key, instance);
                return instance;
            }
        }

        private static object CacheOf(MetaType type) {
            return type.Table != null ? (object)type.Table : type;
        }

        private static object MakeKey(object[] values) {
            return values.Length == 1 ? values[0] : new CompositeKey(values);
        }

        /// <summary>Body is a conjunction of p.Id == constant (either order, casts ignored), one term per identity member.</summary>
        private static bool MatchKey(Expression body, ParameterExpression p, ReadOnlyCollection<MetaDataMember> ids, object[] values, bool[] seen) {
            body = StripCasts(body);
            if (body.NodeType == ExpressionType.AndAlso || body.NodeType == ExpressionType.And) {
                BinaryExpression and = (BinaryExpression)body;
                return MatchKey(and.Left, p, ids, values, seen) && MatchKey(and.Right, p, ids, values, seen);
            }
            if (body.NodeType != ExpressionType.EQ) return false;
            BinaryExpression eq = (BinaryExpression)body;
            MemberExpression m = StripCasts(eq.Left) as MemberExpression;
            Expression other = eq.Right;
            if (m == null) {
                m = StripCasts(eq.Right) as MemberExpression;
                other = eq.Left;
            }
            if (m == null || StripCasts(m.Expression) != p) return false;
            object value;
            if (!TryGetConstant(StripCasts(other), out value) || value == null) return false;
            for (int i = 0; i < ids.Count; i++) {
                if (!MetaType.SameMember(ids[i].Member, m.Member)) continue;
                if (seen[i]) return false;
                Type t = TypeSystem.GetNonNullableType(ids[i].MemberType);
                if (!t.IsInstanceOfType(value)) {
                    try {
                        value = DBConvert.ChangeType(value, t);
                    }
                    catch (Exception) {
                        return false;
                    }
                }
                values[i] = value;
                seen[i] = true;
                return true;
            }
            return false;
        }

        private static bool TryGetConstant(Expression e, out object value) {
            value = null;
            ConstantExpression c = e as ConstantExpression;
            if (c != null) {
                value = c.Value;
                return true;
            }
            FuncletExpression f = e as FuncletExpression;
            if (f != null) {
                value = f.Funclet.Invoke();
                return true;
            }
            return false;
        }

        private static Expression StripCasts(Expression e) {
            while (e != null && (e.NodeType == ExpressionType.Cast || e.NodeType == ExpressionType.Convert)) {
                e = ((UnaryExpression)e).Operand;
            }
            return e;
        }

        private sealed class CompositeKey {
            private readonly object[] _values;

            internal CompositeKey(object[] values) {
                _values = values;
            }

            public override bool Equals(object obj) {
                CompositeKey other = obj as CompositeKey;
                if (other == null || other._values.Length != _values.Length) return false;
                for (int i = 0; i < _values.Length; i++) {
                    if (!object.Equals(_values[i], other._values[i])) return false;
                }
                return true;
            }

            public override int GetHashCode() {
                int h = 17;
                foreach (object v in _values) {
                    h = h * 31 + (v == null ? 0 : v.GetHashCode());
                }
                return h;
            }
        }
    }

    /// <summary>Type helpers for sequences and nullables.</summary>
    public static class TypeSystem {
        /// <summary>T of an IEnumerable&lt;T&gt; type; string, byte[] and other non-sequences return themselves.</summary>
        public static Type GetElementType(Type seqType) {
            Type ienum = FindIEnumerable(seqType);
            return ienum == null ? seqType : ienum.GetGenericArguments()[0];
        }

        public static bool IsSequenceType(Type type) {
            return FindIEnumerable(type) != null;
        }

        public static bool IsNullableType(Type type) {
            return type != null && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>);
        }

        public static Type GetNonNullableType(Type type) {
            return IsNullableType(type) ? type.GetGenericArguments()[0] : type;
        }

        private static Type FindIEnumerable(Type type) {
            if (type == null || type == typeof(string) || type == typeof(byte[]) || type == typeof(Binary)) return null;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>)) return type;
            foreach (Type i in type.GetInterfaces()) {
                if (i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>)) return i;
            }
            return null;
        }
    }

    /// <summary>Conversion of database values to CLR types.</summary>
    public static class DBConvert {
        public static object ChangeType(object value, Type conversionType) {
            if (conversionType == null) throw new ArgumentNullException("conversionType");
            if (value == null || value is DBNull) {
                if (conversionType.IsValueType && !TypeSystem.IsNullableType(conversionType)) {
                    throw new InvalidCastException("Cannot convert null to " + conversionType);
                }
                return null;
            }
            Type type = TypeSystem.GetNonNullableType(conversionType);
            if (type.IsInstanceOfType(value)) return value;
            if (type.IsEnum) {
                return value is string ? Enum.Parse(type, (string)value, true) : Enum.ToObject(type, value);
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Binary column values; the provider maps the type like byte[].</summary>
    public sealed class Binary {
    }

    /// <summary>Base of user classes whose methods map to database functions.</summary>
    public class Schema {
    }

    /// <summary>Declares Including, an eager-loading hint the provider reads from query trees; in memory it returns its source.</summary>
    public static class DataQueryExtensions {
        public static T Including<T>(T source, params Delegate[] includes) {
            return source;
        }
    }

    [Flags]
    public enum OptimizationFlags {
        EliminateJoins = 1,
        SimplifyCaseStatements = 2,
        All = EliminateJoins | SimplifyCaseStatements
    }

    public class MaterializationEventArgs : EventArgs {
        private readonly object _instance;

        public MaterializationEventArgs(object instance) {
            _instance = instance;
        }

        public object Instance { get { return _instance; } }
    }

    public interface IMaterializationEventRaiser {
        void RaiseEntityMaterialized(MaterializationEventArgs args);
        void RaiseEntityMaterializing(MaterializationEventArgs args);
    }

    /// <summary>Result of a stored procedure call: its return value and output parameters.</summary>
    public abstract class StoredProcedureResult {
        public abstract int? ReturnValue { get; }

        public abstract object GetParameterValue(int parameterIndex);
    }

    /// <summary>Result of a procedure returning one set of rows.</summary>
    public abstract class StoredProcedureResult<T> : StoredProcedureResult, IEnumerable<T> {
        public abstract IEnumerator<T> GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
    }

    /// <summary>Result of a procedure returning several sets; each GetResults call reads the next set.</summary>
    public abstract class StoredProcedureMultipleResult : StoredProcedureResult, IDisposable {
        public abstract IEnumerable<T> GetResults<T>();

        public abstract void Dispose();
    }
}
