#region Using Directives

using System.Collections;

#endregion

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
	/// <summary>
	/// Creates FileGroup objects.
	/// </summary>
	public class FileGroupCollection : CollectionBase, IFileGroupCollection
	{
		/// <summary>
		/// This one connection is handed to every FileGroup this collection creates.
		/// </summary>
		private Connection m_connection;
		
		/// <summary>
		/// Ctor.
		/// </summary>
		/// <param name="connection">DB connection object.</param>
		public FileGroupCollection(Connection connection) 
		{
			m_connection = connection;
		}
		
		/// <summary>
		/// Returns a new FileGroup object.
		/// </summary>
		/// <param name="dataspace_id">IFileGroup.DataSpaceID value.</param>
		/// <param name="name">IFileGroup.Name value.</param>
		/// <returns>The new object.</returns>
		public IFileGroup Add( int dataspace_id, string name ) 
		{
			// Use this overload when the data space ID is already known.
			FileGroup fileGroup = new FileGroup( dataspace_id, m_connection, name );
			// Items are appended, so the list keeps the order of the Add calls.
			this.List.Add( fileGroup );
			return fileGroup;
		}		
		public IFileGroup Add( string name )
		{
			// No data space ID is passed here.
			FileGroup fileGroup = new FileGroup( m_connection, name );
			this.List.Add( fileGroup );
			return fileGroup;
		}		
		/// <summary>
		/// Inserts a new IFileGroup object at the given position.
		/// </summary>
		/// <param name="index">Position to be inserted at.</param>
		/// <param name="name">IFileGroup.Name value.</param>
		/// <returns>The new object.</returns>
		public IFileGroup Insert( int index, string name ) 
		{
			FileGroup fileGroup = new FileGroup( m_connection, name );
			// The index must be from zero to Count; Count appends, and anything else throws
			// ArgumentOutOfRangeException, leaving the list unchanged.
			this.List.Insert( index, fileGroup );
			return fileGroup;
		}
		
		/// <summary>
		/// Inserts a new IFileGroup object at the given position.
		/// </summary>
		/// <param name="index">Position to be inserted at.</param>
		/// <param name="dataspace_id">IFileGroup.DataSpaceID value.</param>
		/// <param name="name">IFileGroup.Name value.</param>
		/// <returns>The new object.</returns>
		public IFileGroup Insert( int index, int dataspace_id, string name ) 
		{
			FileGroup fileGroup = new FileGroup( dataspace_id, m_connection, name );
			// The index follows the same rules as the name-only Insert.
			this.List.Insert( index, fileGroup );
			return fileGroup;
		}		
	}
}
