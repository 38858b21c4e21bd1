/*
 * Wraps a RowReader so that its rows stay readable after the connection manager takes the
 * connection back. Reads and lookups pass through to the inner reader, while every field reader
 * handed out is wrapped so it can be re-pointed later. When CompleteUse is called, a DataRowReader
 * is swapped for its buffered reader, each wrapper re-fetches its field reader from that buffer,
 * and the connection is released.
 */
namespace Lorsafen.Data.Linq.ProviderBase {
	using System.Collections.Generic;
	using System.Data.DLinq.ProviderBase;

	internal class OracleCompletingRowReader : RowReader, System.IDisposable, IConnectionUser {
		private readonly IConnectionManager _connectionManager;
		/// <summary>
		/// Created on the first GetFieldReader call and holds every wrapper handed out, so
		/// CompleteUse can rebind them all.
		/// </summary>
		private List<CompletingFieldReader> _readers;
		private RowReader _reader;

		internal OracleCompletingRowReader(IConnectionManager connectionManager, RowReader reader) {
			if (connectionManager == null) {
				throw new System.ArgumentNullException("connectionManager");
			}
			if (reader == null) {
				throw new System.ArgumentNullException("reader");
			}
			_connectionManager = connectionManager;
			_reader = reader;
		}

		public void Dispose() {
			if (_reader is System.IDisposable) {
				((System.IDisposable)_reader).Dispose();
			}
			// Clearing the reader makes any later Read throw "Reader disposed".
			_reader = null;
			_connectionManager.ReleaseConnection(this);
		}

		internal bool IsBuffered {
			get { return _reader is BufferedRowReader; }
		}

		internal override object GetBoxedValue(int index) {
			return _reader.GetBoxedValue(index);
		}

		internal override int GetFieldIndex(string name) {
			return _reader.GetFieldIndex(name);
		}

		internal override RowFieldReader<T> GetFieldReader<T>() {
			// The returned delegate calls the wrapper's Read rather than the inner field reader,
			// so delegates already handed out follow a later Reset.
			CompletingFieldReader<T> cfr = new CompletingFieldReader<T>(_reader.GetFieldReader<T>());
			if (null == _readers) {
				_readers = new List<CompletingFieldReader>();
			}
			_readers.Add(cfr);
			return new RowFieldReader<T>(cfr.Read);
		}

		internal override bool NextResult() {
			return _reader.NextResult();
		}
		internal override bool Read() {
			if (null == _reader) {
				throw new System.Exception("Reader disposed");
			}
			return _reader.Read();
		}

		void IConnectionUser.CompleteUse(){
			// Only a DataRowReader is swapped for a buffered copy; any other reader is kept and
			// the connection is simply released.
			DataRowReader drr = _reader as DataRowReader;
			if (null != drr) {
				_reader = drr.GetBufferedReader();
				if (null != _readers) {
					foreach (CompletingFieldReader cfr in _readers) {
						cfr.Reset(_reader);
					}
				}
			}
			_connectionManager.ReleaseConnection(this);
		}

		internal abstract class CompletingFieldReader {
			internal abstract void Reset(RowReader reader);
		}
		internal class CompletingFieldReader<T> : CompletingFieldReader {
			private RowFieldReader<T> _reader;

			internal CompletingFieldReader(RowFieldReader<T> reader) {
				_reader = reader;
			}

			/// <summary>
			/// Reads through the current field reader; any exception from it reaches the caller.
			/// </summary>
			internal T Read(int index) {
				return _reader(index);
			}
			internal override void Reset(RowReader reader) {
				// Takes a new field reader of the same T from the replacement reader.
				_reader = reader.GetFieldReader<T>();
			}
		}
	}
}
