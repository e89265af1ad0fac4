/*
 * Holds Index objects in the CollectionBase list. Load runs a caller-supplied query whose columns
 * must match the names read below (Table's index query produces them) and turns each row into an
 * Index, while the Add overloads append either a fresh Index on the collection's connection or one
 * the caller already has.
 */
using System;
using System.Collections;
using System.Data.SqlClient;

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
	public class IndexCollection : CollectionBase, IIndexCollection
	{
		private Connection m_connection;

		public IndexCollection(Connection connection)
		{
			m_connection = connection;		
		}

		internal static IndexCollection Load(Connection connection, string qry)
		{
			IndexCollection retval = new IndexCollection(connection);
			SqlDataReader reader = null;
			connection.Open();
			try
			{
				// The command joins the connection's current transaction when there is one;
				// ADO.NET rejects a command without its transaction on a connection that has a
				// pending local transaction.
				SqlCommand command = new SqlCommand(qry, connection.ConnectionObject, connection.CurrentTransaction!=null?connection.CurrentTransaction.TransactionObject:null);
				reader = command.ExecuteReader();
				while(reader.Read())
				{
					object object_id = reader["object_id"];
					object index_id = reader["index_id"];
					object name = reader["name"];
					object schema_name = reader["schema_name"];
					object isClustered = reader["is_clustered"];
					object isPartitioned = reader["is_partitioned"];
					object dataspaceName = reader["dataspace_name"];
					// The column holds is_disabled; it is negated in the constructor call so Index
					// receives an enabled flag.
					object isEnabled = reader["is_disabled"];
					object parentName = reader["table_name"];

					object isUnique = reader["is_unique"];
					object isPadded = reader["is_padded"];
					object ignoreDupKey = reader["ignore_dup_key"];
					object fillFactor = reader["fill_factor"];
					object type = reader["index_type"];

					// Flags arrive as bit and unbox as bool; fill_factor and the index type are
					// tinyint, so they unbox as byte before widening to int or IndexTypes. A NULL
					// or differently typed column throws InvalidCastException here.
					Index index =  new Index(connection, (int)object_id, (int)index_id,
						(string)name, (string)schema_name, (bool)isClustered,
						(bool)isPartitioned, (string)dataspaceName, !(bool)isEnabled,
						(string)parentName, (bool)isUnique, (bool)isPadded, (bool)ignoreDupKey,
						 (int)((byte)fillFactor), (IndexTypes)((byte)type));
					retval.Add(index);
				}
				
			}
			finally
			{
				if(reader != null)
					reader.Close();
				connection.Close();
			}
			return retval;
		}
		/// <summary>
		/// Creates an empty Index bound to the connection this collection was built with.
		/// </summary>
		public IIndex Add()
		{
			Index index = new Index(m_connection);
			List.Add(index);
			return index;
		}
		public IIndex Add(IIndex index)
		{
			List.Add(index);
			return index;
		}
	}
}
