/*
 * Runs SQLite writes against the shared connection string inside transactions, either as a
 * one-shot batch or through a DatabaseTransaction object that the caller drives. ExecuteBatch runs
 * every command in order on its own connection and commits only after the last one succeeds.
 * DatabaseTransaction keeps one connection and transaction open for its lifetime: callers run
 * Execute or Scalar as often as needed, call Commit, then dispose, and disposing without Commit
 * rolls back.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace eZajednica.Data
{
    public static class DatabaseExtensions
    {
        public static void ExecuteBatch(params (string Sql, SqliteParameter[] Parameters)[] commands)
            => commands.ExecuteBatch();

        /// <summary>
        /// If any command throws, Commit is never reached and disposing the transaction discards
        /// every earlier command in the batch; an empty sequence just commits an empty transaction.
        /// </summary>
        public static void ExecuteBatch(this
            IEnumerable<(string Sql, SqliteParameter[] Parameters)> commands)
        {
            using var connection = new SqliteConnection(Database.ConnectionString);
            connection.Open();

            using var tx = connection.BeginTransaction();

            foreach (var cmdInfo in commands)
            {
                using var cmd = new SqliteCommand(cmdInfo.Sql, connection, tx);
                cmd.Parameters.AddRange(cmdInfo.Parameters);
                cmd.ExecuteNonQuery();
            }

            tx.Commit();
        }
    }

    public sealed class DatabaseTransaction : IDisposable
    {
        /// <summary>
        /// Set only after Commit returns, so Dispose knows whether a rollback is still needed.
        /// </summary>
        private bool committed;

        public SqliteConnection Connection { get; }
        public SqliteTransaction Transaction { get; }

        public DatabaseTransaction()
        {
            Connection = new SqliteConnection(Database.ConnectionString);
            Connection.Open();

            Transaction = Connection.BeginTransaction();
        }

        public long Execute(string sql, params SqliteParameter[] parameters)
        {
            using var cmd = new SqliteCommand(sql, Connection, Transaction);
            cmd.Parameters.AddRange(parameters);
            cmd.ExecuteNonQuery();

            // last_insert_rowid is per connection, so it reads the id produced by this
            // transaction's insert; after a non-insert statement it returns the previous insert's
            // rowid, or 0 if there was none.
            using var idCmd = new SqliteCommand(
                "SELECT last_insert_rowid();",
                Connection,
                Transaction);

            return Convert.ToInt64(idCmd.ExecuteScalar() ?? 0L);
        }

        public object? Scalar(string sql, params SqliteParameter[] parameters)
        {
            using var cmd = new SqliteCommand(sql, Connection, Transaction);
            cmd.Parameters.AddRange(parameters);

            return cmd.ExecuteScalar();
        }

        public void Commit()
        {
            Transaction.Commit();
            committed = true;
        }

        public void Dispose()
        {
            // Rollback errors are swallowed so that the transaction and connection are still
            // disposed.
            if (!committed)
            {
                try
                {
                    Transaction.Rollback();
                }
                catch
                {
                }
            }

            Transaction.Dispose();
            Connection.Dispose();
        }
    }
}
