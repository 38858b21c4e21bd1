/*
 * Shares one Oracle connection among a bounded number of users. UseConnection opens the connection
 * when it is closed, marks it for auto-close and routes its info messages to the context log. When
 * the user list is full it evicts the oldest user, then records the caller and enlists in any
 * active ambient transaction. ReleaseConnection drops a user and closes an auto-opened connection
 * once no users, local transaction or ambient transaction remain. Enlistment relies on the
 * connection's own auto-enlistment, or on a promotable single-phase local transaction run by the
 * nested shim, or on explicit enlistment.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.DLinq.ProviderBase;
using System.Data.OracleClient;
using System.Transactions;
using IsolationLevel = System.Data.IsolationLevel;

namespace Lorsafen.Data.Linq.OracleClient
{
    internal class OracleConnectionManager: IConnectionManager, IConnectionUser
    {
        readonly OracleConnection _connection;
        readonly OracleContext _context;
        readonly OracleInfoMessageEventHandler _infoMessageHandler;
        /// <summary>
        /// Capacity of _users; once it is reached, UseConnection evicts the entry at index 0 before
        /// adding the new user.
        /// </summary>
        readonly int _maxUsers;
        readonly List<IConnectionUser> _users;

        /// <summary>
        /// True only while the connection was opened by UseConnection; ReleaseConnection closes the
        /// connection and clears this flag.
        /// </summary>
        bool _autoClose;
        /// <summary>
        /// The ambient transaction being tracked; while it is set, LocalTransaction cannot be
        /// changed and the connection will not auto-close.
        /// </summary>
        Transaction _sysTransaction;
        OracleTransaction _transaction;

        internal OracleConnectionManager(OracleContext context, OracleConnection connection, int maxUsers)
        {
            _context = context;
            _connection = connection;
            _maxUsers = maxUsers;
            // Kept in a field so the same handler is added on open and removed on close.
            _infoMessageHandler = OnInfoMessage;
            _users = new List<IConnectionUser>(maxUsers);
        }

        internal bool AutoClose { get { return _autoClose; } set { _autoClose = value; } }
        internal IDbConnection Connection { get { return _connection; } }

        private void AddInfoMessageHandler()
        {
            _connection.InfoMessage += _infoMessageHandler;
        }

        private void Enlist()
        {
            // Enlists once only: this is skipped while an ambient or local transaction is already
            // tracked, so repeated UseConnection calls do nothing here.
            if (null == _sysTransaction && null == _transaction)
            {
                Transaction sysTransaction = Transaction.Current;

                if (null != sysTransaction && TransactionStatus.Active == sysTransaction.TransactionInformation.Status)
                {
                    _sysTransaction = sysTransaction;

                    // Explicit enlistment happens only when the connection string disables
                    // auto-enlistment and either the context allows more than local transactions
                    // or the promotable single-phase enlistment was declined.
                    if (!IsAutoEnlisted()
                     && !(_context.LocalTransactionsOnly && new LocalTxShim(this).TryEnlistSinglePhase()))
                        _connection.EnlistTransaction(_sysTransaction);

                    // When the ambient transaction ends, the manager forgets it, releases itself so an
                    // auto-opened connection can close, and raises the context's TransactionCompleted;
                    // the empty try with a finally keeps the cleanup from being cut short by a thread abort.
                    sysTransaction.TransactionCompleted += delegate(object sender, TransactionEventArgs e)
                    {
                        try{}
                        finally
                        {
                            _sysTransaction = null;
                            ReleaseConnection(this);
                        }
                        _context.RaiseTransactionCompleted(e);
                    };
                }
            }
        }

        private bool IsAutoEnlisted()
        {
            DbConnectionStringBuilder connectionString = new DbConnectionStringBuilder();
            connectionString.ConnectionString = _connection.ConnectionString;

            // The connection counts as auto-enlisted unless its connection string has an enlist
            // key equal to "false", ignoring case; "Enlist=False" gives false, while "enlist=true"
            // or no key gives true.
            return !connectionString.ContainsKey("enlist")
                || 0 != string.Compare(connectionString["enlist"].ToString(), "false", StringComparison.OrdinalIgnoreCase);
        }

        internal IDbTransaction LocalTransaction
        {
            get { return _transaction; }
            set
            {
                // Assigning the current transaction again does nothing, and null clears it; a
                // change is refused while an ambient transaction is tracked or when the new
                // transaction belongs to another connection.
                if (value != _transaction)
                {
                    if (null != _sysTransaction)
                        throw new Exception("Cannot changed location transaction while a system transaction is in use.");

                    if (null != value && value.Connection != _connection)
                        throw new Exception("Transaction does not match connection");

                    _transaction = (OracleTransaction)value;
                }
            }
        }

        private void OnInfoMessage(object sender, OracleInfoMessageEventArgs args)
        {
            if (null != _context.Log)
                _context.Log.WriteLine("{0}: {1}", args.Source, args.Message);
        }

        private void RemoveInfoMessageHandler()
        {
            _connection.InfoMessage -= _infoMessageHandler;
        }

        public void ReleaseConnection(IConnectionUser user)
        {
            if (null == user)
                throw new ArgumentNullException("user");

            // Unknown users are ignored, but the close check below still runs.
            int userIndex = _users.IndexOf(user);

            if (0 <= userIndex)
                _users.RemoveAt(userIndex);

            // Closes only a connection this manager opened, with no users and no local or ambient
            // transaction left; the handler is removed even if the connection was already closed.
            if (0 == _users.Count && _autoClose && null == _transaction && null == _sysTransaction)
            {
                if (ConnectionState.Closed != _connection.State)
                    _connection.Close();

                RemoveInfoMessageHandler();

                _autoClose = false;
            }
        }

        public IDbConnection UseConnection(IConnectionUser user)
        {
            if (null == user)
                throw new ArgumentNullException("user");

            if (ConnectionState.Closed == _connection.State)
            {
                _connection.Open();
                _autoClose = true;
                AddInfoMessageHandler();
            }

            // When the list is full, the oldest user is dropped and told to finish. With maxUsers
            // 1, a second caller evicts the first. _autoClose is cleared during CompleteUse so a
            // release triggered by that user cannot close the connection the new caller needs, and
            // it is then restored.
            if (_maxUsers == _users.Count)
            {
                IConnectionUser oldestUser = _users[0];

                _users.RemoveAt(0);

                bool autoClose = _autoClose;
                _autoClose = false;
                oldestUser.CompleteUse();
                _autoClose = autoClose;
            }

            _users.Add(user);

            // Checked on every use, so an ambient transaction that began after the connection
            // opened is still picked up.
            Enlist();

            return _connection;
        }

        /// <summary>
        /// The manager passes itself to ReleaseConnection when the ambient transaction completes,
        /// and as a user it has nothing to finish.
        /// </summary>
        public void CompleteUse()
        {}

        /// <summary>
        /// Lets a local Oracle transaction stand in for the ambient one: System.Transactions calls
        /// Initialize when enlistment succeeds, then SinglePhaseCommit or Rollback, and promotion
        /// is refused.
        /// </summary>
        class LocalTxShim: IPromotableSinglePhaseNotification, ITransactionPromoter
        {
            readonly OracleConnectionManager _manager;

            internal LocalTxShim(OracleConnectionManager mgr)
            {
                _manager = mgr;
            }

            internal bool TryEnlistSinglePhase()
            {
                // A false result sends Enlist on to explicit enlistment.
                return Transaction.Current.EnlistPromotableSinglePhase(this);
            }

            /// <summary>
            /// Maps each System.Transactions level to the System.Data level of the same name; any
            /// other value becomes Unspecified.
            /// </summary>
            private static IsolationLevel Convert(System.Transactions.IsolationLevel isolation)
            {
                switch (isolation)
                {
                    case System.Transactions.IsolationLevel.Serializable: return IsolationLevel.Serializable;
                    case System.Transactions.IsolationLevel.RepeatableRead: return IsolationLevel.RepeatableRead;
                    case System.Transactions.IsolationLevel.ReadCommitted: return IsolationLevel.ReadCommitted;
                    case System.Transactions.IsolationLevel.ReadUncommitted: return IsolationLevel.ReadUncommitted;
                    case System.Transactions.IsolationLevel.Snapshot: return IsolationLevel.Snapshot;
                    case System.Transactions.IsolationLevel.Chaos: return IsolationLevel.Chaos;
                    default: return IsolationLevel.Unspecified;
                }
            }

            #region IPromotableSinglePhaseNotification Members
            void IPromotableSinglePhaseNotification.Initialize()
            {
                _manager._sysTransaction = Transaction.Current;

                IsolationLevel isolation = Convert(_manager._sysTransaction.IsolationLevel);

                if (null != _manager._context.Log)
                    _manager._context.Log.WriteLine(string.Format("Start Local Transaction ({0})", isolation));

                // Unspecified uses the provider's default BeginTransaction; otherwise the mapped
                // level is passed, so a ReadCommitted ambient transaction gives
                // BeginTransaction(ReadCommitted).
                _manager._transaction = IsolationLevel.Unspecified == isolation ? _manager._connection.BeginTransaction() : _manager._connection.BeginTransaction(isolation);
            }

            void IPromotableSinglePhaseNotification.Rollback(SinglePhaseEnlistment singlePhaseEnlistment)
            {
                // Rollback can arrive with no local transaction started; the enlistment is
                // reported aborted either way.
                if (null != _manager._transaction)
                {
                    if (null != _manager._context.Log)
                        _manager._context.Log.WriteLine("Rollback Local Transaction");

                    _manager._transaction.Rollback();
                    _manager._transaction.Dispose();
                    _manager._transaction = null;
                }
                singlePhaseEnlistment.Aborted();
            }

            void IPromotableSinglePhaseNotification.SinglePhaseCommit(SinglePhaseEnlistment singlePhaseEnlistment)
            {
                // A failed commit reports the enlistment aborted and returns without calling
                // Committed; the local transaction is disposed and cleared on both paths.
                try
                {
                    if (null != _manager._context.Log)
                        _manager._context.Log.WriteLine("Commit Local Transaction");

                    _manager._transaction.Commit();
                    _manager._transaction.Dispose();
                    _manager._transaction = null;
                }
                catch (Exception)
                {
                    singlePhaseEnlistment.Aborted();
                    _manager._transaction.Dispose();
                    _manager._transaction = null;
                    return;
                }

                singlePhaseEnlistment.Committed();
            }
            #endregion
            #region ITransactionPromoter Members
            byte[] ITransactionPromoter.Promote()
            {
                // Any attempt to make the ambient transaction distributed fails with this
                // exception.
                throw new TransactionPromotionException("Distributed transactions are not allowed.");
            }
            #endregion
        }
    }
}
