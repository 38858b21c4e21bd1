// Part of the stand-in for DLinq's provider base (System.Data.DLinq.ProviderBase), written from the
// provider's calls in 002_LorsafenDataLinq/src. Reading rows into objects, and connection use.
using System;
using System.Data;
using System.Expressions;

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

    /// <summary>Rows of one result: moves from row to row and reads fields by index.</summary>
    internal abstract class RowReader {
        internal abstract object GetBoxedValue(int index);
        internal abstract int GetFieldIndex(string name);
        internal abstract RowFieldReader<T> GetFieldReader<T>();
        internal abstract bool NextResult();
        internal abstract bool Read();
    }

    /// <summary>A RowReader over an open data reader.</summary>
    internal class DataRowReader : RowReader {
        private readonly IDataReader _reader;

        internal DataRowReader(IDataReader reader) {
            _reader = reader;
        }

        internal override object GetBoxedValue(int index) {
            throw new NotImplementedException("DataRowReader.GetBoxedValue");
        }

        internal override int GetFieldIndex(string name) {
            throw new NotImplementedException("DataRowReader.GetFieldIndex");
        }

        internal override RowFieldReader<T> GetFieldReader<T>() {
            throw new NotImplementedException("DataRowReader.GetFieldReader");
        }

        internal override bool NextResult() {
            throw new NotImplementedException("DataRowReader.NextResult");
        }

        internal override bool Read() {
            throw new NotImplementedException("DataRowReader.Read");
        }

        /// <summary>The rest of the current result (and the results after it) read into memory, so the connection can go.</summary>
        internal RowReader GetBufferedReader() {
            throw new NotImplementedException("DataRowReader.GetBufferedReader");
        }
    }

    /// <summary>Rows held in memory (what DataRowReader.GetBufferedReader returns).</summary>
    internal class BufferedRowReader : RowReader {
        internal override object GetBoxedValue(int index) {
            throw new NotImplementedException("BufferedRowReader.GetBoxedValue");
        }

        internal override int GetFieldIndex(string name) {
            throw new NotImplementedException("BufferedRowReader.GetFieldIndex");
        }

        internal override RowFieldReader<T> GetFieldReader<T>() {
            throw new NotImplementedException("BufferedRowReader.GetFieldReader");
        }

        internal override bool NextResult() {
            throw new NotImplementedException("BufferedRowReader.NextResult");
        }

        internal override bool Read() {
            throw new NotImplementedException("BufferedRowReader.Read");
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
        internal virtual T Read(ReadSession session, RowReader reader) {
            throw new NotImplementedException("ResultReader.Read");
        }
    }

    /// <summary>Builds the ResultReader for a final selection (after the whole pipeline).</summary>
    internal class ReaderBuilder {
        private readonly DataServices _services;
        private readonly IMaterializationEventRaiser _raiser;
        private readonly SqlEval _eval;
        private readonly Translator _translator;

        internal ReaderBuilder(DataServices services, IMaterializationEventRaiser raiser, SqlEval eval, Translator translator) {
            _services = services;
            _raiser = raiser;
            _eval = eval;
            _translator = translator;
        }

        /// <summary>Must return a ResultReader&lt;elementType&gt;.</summary>
        internal ResultReader BuildReaderForType(SqlExpression selection, Type elementType) {
            return (ResultReader)Activator.CreateInstance(typeof(ResultReader<>).MakeGenericType(elementType), true);
        }

        internal ResultReader BuildReader(SqlExpression projection) {
            return BuildReaderForType(projection, projection.ClrType);
        }
    }
}
