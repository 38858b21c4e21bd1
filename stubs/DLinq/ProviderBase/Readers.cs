// Part of the stand-in for DLinq's provider base (System.Data.DLinq.ProviderBase), written from the
// provider's calls in Lorsafen.Data.Linq. Reading rows into objects, and connection use.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.DLinq.Provider;
using System.Reflection;

namespace System.Data.DLinq.ProviderBase {
    /// <summary>Hands out the connection; a user holds it until it is released.</summary>
    internal interface IConnectionManager {
        IDbConnection UseConnection(IConnectionUser user);
        void ReleaseConnection(IConnectionUser user);
    }

    /// <summary>Asked to finish with the connection (buffer what it still needs) when another user wants it.</summary>
    internal interface IConnectionUser {
        void CompleteUse();
    }

    internal delegate T RowFieldReader<T>(int index);

    /// <summary>Rows of one result: moves from row to row and reads fields by index (DBNull is read as null).</summary>
    internal abstract class RowReader {
        internal abstract object GetBoxedValue(int index);
        /// <summary>The index of the field with that name (case is ignored); -1 if there is none.</summary>
        internal abstract int GetFieldIndex(string name);
        internal abstract RowFieldReader<T> GetFieldReader<T>();
        internal abstract bool NextResult();
        internal abstract bool Read();
    }

    /// <summary>A RowReader over an open data reader; disposing it closes the data reader.</summary>
    internal class DataRowReader : RowReader, IDisposable {
        private readonly IDataReader _reader;
        private bool _onRow;

        internal DataRowReader(IDataReader reader) {
            if (reader == null) throw new ArgumentNullException("reader");
            _reader = reader;
        }

        internal override object GetBoxedValue(int index) {
            object value = _reader.GetValue(index);
            return value is DBNull ? null : value;
        }

        internal override int GetFieldIndex(string name) {
            for (int i = 0, n = _reader.FieldCount; i < n; i++) {
                if (string.Equals(_reader.GetName(i), name, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        internal override RowFieldReader<T> GetFieldReader<T>() {
            return delegate(int index) { return RowValues.To<T>(GetBoxedValue(index)); };
        }

        internal override bool NextResult() {
            _onRow = false;
            return _reader.NextResult();
        }

        internal override bool Read() {
            _onRow = _reader.Read();
            return _onRow;
        }

        /// <summary>
        /// The current row, the rest of the current result and the results after it read into memory, and
        /// the data reader closed, so the connection can go. The copy stands where this reader stood.
        /// </summary>
        internal RowReader GetBufferedReader() {
            List<string[]> names = new List<string[]>();
            List<List<object[]>> rows = new List<List<object[]>>();
            bool onRow = _onRow;
            if (!_reader.IsClosed) {
                do {
                    string[] n = new string[_reader.FieldCount];
                    for (int i = 0; i < n.Length; i++) n[i] = _reader.GetName(i);
                    List<object[]> set = new List<object[]>();
                    for (bool has = _onRow || _reader.Read(); has; has = _reader.Read()) {
                        object[] row = new object[n.Length];
                        for (int i = 0; i < n.Length; i++) row[i] = GetBoxedValue(i);
                        set.Add(row);
                    }
                    _onRow = false;
                    names.Add(n);
                    rows.Add(set);
                } while (_reader.NextResult());
            }
            Dispose();
            return new BufferedRowReader(names, rows, onRow);
        }

        public void Dispose() {
            _reader.Dispose();
        }
    }

    /// <summary>Rows held in memory (what DataRowReader.GetBufferedReader returns), one list per result.</summary>
    internal class BufferedRowReader : RowReader {
        private readonly List<string[]> _names;
        private readonly List<List<object[]>> _rows;
        private int _result;
        private int _row;

        /// <summary>onRow: the reader starts on the first row held (the row the data reader was on).</summary>
        internal BufferedRowReader(List<string[]> names, List<List<object[]>> rows, bool onRow) {
            _names = names;
            _rows = rows;
            _row = onRow ? 0 : -1;
        }

        internal override object GetBoxedValue(int index) {
            if (_result >= _rows.Count || _row < 0 || _row >= _rows[_result].Count) throw new InvalidOperationException("No current row.");
            return _rows[_result][_row][index];
        }

        internal override int GetFieldIndex(string name) {
            if (_result >= _names.Count) return -1;
            string[] names = _names[_result];
            for (int i = 0; i < names.Length; i++) {
                if (string.Equals(names[i], name, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        internal override RowFieldReader<T> GetFieldReader<T>() {
            return delegate(int index) { return RowValues.To<T>(GetBoxedValue(index)); };
        }

        internal override bool NextResult() {
            _row = -1;
            if (_result < _rows.Count) _result++;
            return _result < _rows.Count;
        }

        internal override bool Read() {
            if (_result >= _rows.Count) return false;
            if (_row < _rows[_result].Count) _row++;
            return _row < _rows[_result].Count;
        }
    }

    /// <summary>The readers of one executed request, by query index.</summary>
    internal abstract class ReadSession {
        internal abstract RowReader GetReader(int index);
    }

    internal abstract class ResultReader {
    }

    /// <summary>Builds one T from the current row of reader (follow-up queries come from session).</summary>
    internal class ResultReader<T> : ResultReader {
        private readonly ValueReader _root;

        internal ResultReader(ValueReader root) {
            _root = root;
        }

        internal virtual T Read(ReadSession session, RowReader reader) {
            return RowValues.To<T>(_root.Read(session, reader));
        }
    }

    /// <summary>One part of a materializer: a value of the current row.</summary>
    internal abstract class ValueReader {
        internal abstract object Read(ReadSession session, RowReader reader);
    }

    /// <summary>
    /// Builds the ResultReader for a final selection (after the whole pipeline). A SqlColumnRef reads the
    /// field at its column's index in the select's row (SqlColumn.Ordinal). A member of a SqlUserRow reads
    /// the field named as the member's column.
    /// </summary>
    internal class ReaderBuilder {
        private readonly DataServices _services;
        private readonly IMaterializationEventRaiser _raiser;

        internal ReaderBuilder(DataServices services, IMaterializationEventRaiser raiser, SqlEval eval, Translator translator) {
            _services = services;
            _raiser = raiser;
        }

        /// <summary>Returns a ResultReader&lt;elementType&gt;.</summary>
        internal ResultReader BuildReaderForType(SqlExpression selection, Type elementType) {
            ValueReader root = Build(selection, elementType);
            return (ResultReader)Activator.CreateInstance(typeof(ResultReader<>).MakeGenericType(elementType),
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { root }, null);
        }

        internal ResultReader BuildReader(SqlExpression projection) {
            return BuildReaderForType(projection, projection.ClrType);
        }

        /// <summary>A reader of e's value as type.</summary>
        private ValueReader Build(SqlExpression e, Type type) {
            switch (e.NodeType) {
                case SqlNodeType.ColumnRef:
                case SqlNodeType.Column: {
                    SqlColumn column = e as SqlColumn ?? ((SqlColumnRef)e).Column;
                    return new FieldValue(column.Ordinal, null, type);
                }
                case SqlNodeType.Member: {
                    SqlMember m = (SqlMember)e;
                    SqlUserRow row = m.Expression as SqlUserRow;
                    if (row == null) break;
                    MetaDataMember dm = row.RowType.GetDataMember(m.Member);
                    return new FieldValue(-1, dm != null ? dm.MappedName : m.Member.Name, type);
                }
                case SqlNodeType.New:
                    return BuildNew((SqlNew)e);
                case SqlNodeType.Literal:
                    return new ConstantValue(RowValues.ChangeType(((SqlLiteral)e).Value, type));
                case SqlNodeType.ClientParameter:
                    return new ConstantValue(RowValues.ChangeType(((SqlClientParameter)e).Value, type));
                case SqlNodeType.Nop:
                    return new ConstantValue(null);
                case SqlNodeType.Value:
                case SqlNodeType.Convert:
                case SqlNodeType.Cast:
                    return Build(((SqlUnary)e).Operand, type);
            }
            throw new NotSupportedException("The reader cannot read a " + e.NodeType + " of the selection.");
        }

        private ValueReader BuildNew(SqlNew sn) {
            ParameterInfo[] ps = sn.Constructor != null ? sn.Constructor.GetParameters() : new ParameterInfo[0];
            ValueReader[] args = new ValueReader[sn.Args.Count];
            for (int i = 0; i < args.Length; i++) {
                args[i] = Build(sn.Args[i], i < ps.Length ? ps[i].ParameterType : sn.Args[i].ClrType);
            }
            MetaType entity = sn.MetaType != null && sn.MetaType.IsEntity ? sn.MetaType : null;
            MemberInfo[] members = new MemberInfo[sn.Members.Count];
            ValueReader[] values = new ValueReader[members.Length];
            for (int i = 0; i < members.Length; i++) {
                members[i] = sn.Members[i].Member;
                PropertyInfo pi = members[i] as PropertyInfo;
                values[i] = Build(sn.Members[i].Expression, pi != null ? pi.PropertyType : ((FieldInfo)members[i]).FieldType);
            }
            return new NewValue(this, sn.ClrType, sn.Constructor, args, members, values, entity);
        }

        /// <summary>A field by index, or by name (looked up once per reader); a missing named field is Missing.</summary>
        private class FieldValue : ValueReader {
            private readonly string _name;
            private readonly Type _type;
            private int _index;
            private RowReader _reader;

            internal FieldValue(int index, string name, Type type) {
                _index = index;
                _name = name;
                _type = type;
            }

            internal override object Read(ReadSession session, RowReader reader) {
                if (_name != null && reader != _reader) {
                    _index = reader.GetFieldIndex(_name);
                    _reader = reader;
                }
                return _index < 0 ? Missing : RowValues.ChangeType(reader.GetBoxedValue(_index), _type);
            }
        }

        internal static readonly object Missing = new object();

        private class ConstantValue : ValueReader {
            private readonly object _value;

            internal ConstantValue(object value) {
                _value = value;
            }

            internal override object Read(ReadSession session, RowReader reader) {
                return _value;
            }
        }

        /// <summary>
        /// new T(args) { members }. An entity raises EntityMaterializing before its members are set, and
        /// EntityMaterialized with the object returned: the one of the identity cache with the same key,
        /// if there is one, else this one, now cached.
        /// </summary>
        private class NewValue : ValueReader {
            private readonly ReaderBuilder _builder;
            private readonly Type _type;
            private readonly ConstructorInfo _ctor;
            private readonly ValueReader[] _args;
            private readonly MemberInfo[] _members;
            private readonly ValueReader[] _values;
            private readonly MetaType _entity;

            internal NewValue(ReaderBuilder builder, Type type, ConstructorInfo ctor, ValueReader[] args, MemberInfo[] members, ValueReader[] values, MetaType entity) {
                _builder = builder;
                _type = type;
                _ctor = ctor;
                _args = args;
                _members = members;
                _values = values;
                _entity = entity;
            }

            internal override object Read(ReadSession session, RowReader reader) {
                object[] args = new object[_args.Length];
                for (int i = 0; i < args.Length; i++) {
                    args[i] = _args[i].Read(session, reader);
                    if (args[i] == Missing) args[i] = null;
                }
                object instance = _ctor != null ? _ctor.Invoke(args) : Activator.CreateInstance(_type, true);
                if (_entity != null) _builder._raiser.RaiseEntityMaterializing(new MaterializationEventArgs(instance));
                for (int i = 0; i < _members.Length; i++) {
                    object value = _values[i].Read(session, reader);
                    if (value == Missing) continue;
                    FieldInfo fi = _members[i] as FieldInfo;
                    if (fi != null) fi.SetValue(instance, value); else ((PropertyInfo)_members[i]).SetValue(instance, value, null);
                }
                if (_entity == null) return instance;
                instance = _builder._services.InsertLookupCachedObject(_entity, instance);
                _builder._raiser.RaiseEntityMaterialized(new MaterializationEventArgs(instance));
                return instance;
            }
        }
    }

    /// <summary>Database values as CLR values: DBNull is null, the rest converted by DBConvert.</summary>
    internal static class RowValues {
        internal static object ChangeType(object value, Type type) {
            if (value == null || value is DBNull) return null;
            if (type == null || type.IsInstanceOfType(value)) return value;
            return DBConvert.ChangeType(value, type);
        }

        /// <summary>Null (and ReaderBuilder.Missing) give default(T).</summary>
        internal static T To<T>(object value) {
            if (value == ReaderBuilder.Missing) return default(T);
            value = ChangeType(value, typeof(T));
            return value == null ? default(T) : (T)value;
        }
    }
}
