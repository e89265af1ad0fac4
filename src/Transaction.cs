/*
 * Wraps a SqlTransaction behind ITransaction. Commit and Rollback are forwarded unchanged, and
 * TransactionObject exposes the wrapped object for code that needs it directly.
 */
using System.Data.SqlClient;

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
	/// <summary>
	/// Summary description for Transaction.
	/// </summary>
	public class Transaction : ITransaction
	{
		private SqlTransaction m_transaction;

		public Transaction(SqlTransaction sqlTrans)
		{
			m_transaction=sqlTrans;
		}

		#region Implementation of ITransaction

		public void Commit()
		{
			m_transaction.Commit();
		}

		public void Rollback ()
		{
			m_transaction.Rollback();
		}

		#endregion

		#region Base Implementation of ITransaction

		public SqlTransaction TransactionObject
		{
			get
			{
				return m_transaction;
			}
		}

		#endregion

	}
}
