#region Using Directives

using System.Collections;

#endregion

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
	/// <summary>
	/// Creates Database objects.
	/// </summary>
	public class DatabaseCollection : CollectionBase, IDatabaseCollection 
	{
		private Connection m_connection;
		private IBase      m_parent;
		
		/// <summary>
		/// Ctor for DatabaseCollection.
		/// </summary>
		/// <param name="parent">The object whose children will be contained in this object.</param>
		/// <param name="connection">MS SQL connection.</param>
		public DatabaseCollection( IBase parent, Connection connection ) 
		{
			m_parent     = parent;
			m_connection = connection;
		}
		
		/// <summary>
		/// Adds a new object.
		/// </summary>
		/// <param name="name">Name of the new object.</param>
		/// <returns>The new object.</returns>
		public IDatabase Add( string name ) 
		{
			// Every database added here gets this collection's connection and parent, so they all
			// share them.
			Database item = new Database( m_connection );
						
			item.Name = name;
			// The parent is set before the item enters the list, so it is already complete when it
			// appears there.
			item.SetParent( m_parent );

			// Names are not checked, so adding the same name twice gives two items.
			this.List.Add( item );

			return item;
		}
	}
}
