/*
 * Wraps a Firebird transaction. It either borrows one passed in as state, as an ATransaction or an
 * FbTransaction, or opens its own pooled connection and transaction. For its own transaction it
 * also points the database's A_SetRoot at the directory of the database file. Commit, Rollback and
 * Dispose act only on a transaction this instance opened, so a borrowed one is left for its owner
 * to finish.
 */
using ERepositoryMedicusPersistor.Properties;
using FirebirdSql.Data.FirebirdClient;
using System;
using System.IO;

namespace ERepositoryMedicusPersistor
{
	public partial class Persistor
	{
		internal class ATransaction : IDisposable
		{
			private FbTransaction _transaction;

			private FbConnection _connection;

			private bool _finished;

			/// <summary>
			/// Taken from the transaction rather than from _connection, so borrowed transactions
			/// also expose their connection.
			/// </summary>
			public FbConnection Connection => _transaction.Connection;

			private bool OwnTransaction => _connection != null;

			/// <summary>
			/// A transaction whose Connection is already null counts as ended, so Dispose will not
			/// roll it back.
			/// </summary>
			private bool Finished => _finished || _transaction.Connection == null;

			public ATransaction(string aisUrl)
				: this(aisUrl, null)
			{
			}

			internal ATransaction(string aisUrl, object state)
			{
				// Passing an ATransaction goes through the implicit operator below and shares its
				// inner FbTransaction; _connection stays null, so this instance does not own it.
				_transaction = state as ATransaction;
				if (_transaction == null)
				{
					_transaction = state as FbTransaction;
					if (_transaction == null)
					{
						_connection = Persistor.CreateConnection(aisUrl, pooling: true);
						_connection.Open();
						_transaction = _connection.BeginTransaction();
						// The root passed to A_SetRoot is the directory of the database file. A
						// database given without a directory part gives an empty string, and the
						// constructor disposes and throws.
						string directoryName = Path.GetDirectoryName(_connection.Database).Trim();
						if (string.IsNullOrEmpty(directoryName))
						{
							Dispose();
							throw new ArgumentException("Could not get repository root directory for database '" + aisUrl + "'.");
						}
						string commandText = "select A_SetRoot(@PATH) as \"RESULT\" from RDB$DATABASE";
						using (FbCommand fbCommand = CreateCommand(commandText))
						{
							fbCommand.Parameters.AddWithValue("@PATH", directoryName);
							if ((int)fbCommand.ExecuteScalar() == 0)
							{
								Dispose();
								throw new ArgumentException("Could not set repository root directory for database '" + aisUrl + "'.");
							}
						}
					}
				}
			}

			public void Commit()
			{
				if (OwnTransaction)
				{
					_transaction.Commit();
					_finished = true;
				}
			}

			public void Rollback()
			{
				if (OwnTransaction)
				{
					_transaction.Rollback();
					_finished = true;
				}
			}

			public void Dispose()
			{
				if (OwnTransaction)
				{
					// Dispose without a prior Commit or Rollback rolls back an owned transaction.
					if (!Finished)
					{
						_transaction.Rollback();
					}
					_transaction.Dispose();
					_connection.Close();
					FbConnection.ClearPool(_connection);
					_connection?.Dispose();
				}
			}

			public FbCommand CreateCommand(string sql)
			{
				return new FbCommand(sql, Connection, this);
			}

			/// <summary>
			/// A null wrapper converts to a null FbTransaction.
			/// </summary>
			public static implicit operator FbTransaction(ATransaction at)
			{
				return at?._transaction;
			}
		}
	}
}
