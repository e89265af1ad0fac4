/*
 * Collects View objects that share one Connection. FillFromQuery loads them from any query through
 * the virtual Add, so subclasses decide which view type gets created.
 */
using System.Data.SqlClient;

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
	/// <summary>
	/// Summary description for ViewCollection.
	/// </summary>
	public class ViewCollection:System.Collections.CollectionBase,IViewCollection
	{
		protected Connection m_connection;
		public ViewCollection(Connection connection)
		{
			m_connection=connection;
		}

		/// <summary>
		/// The query must return name, object_id and schema_name columns, which are cast to string,
		/// int and string. The same coll passed in is filled and returned.
		/// </summary>
		public static ViewCollection FillFromQuery(Connection connection,string query,ViewCollection coll)
		{
			//prepare
			SqlDataReader reader=null;
			connection.Open();
			try
			{
                SqlCommand comm = new SqlCommand(query, connection.ConnectionObject);

				reader=comm.ExecuteReader();
				while(reader.Read())
				{
					//read data
					object name=reader["name"];
					object objectID=reader["object_id"];
					object owner=reader["schema_name"];
					
					//add
					coll.Add((int)objectID,(string)name,(string)owner);
				}

			}
			finally
			{
				//release resources
				if(reader!=null)
					reader.Close();
				connection.Close();
			}
			return coll;
		}
		#region Implementation of IViewCollection

		public virtual IView Add(int object_id,string name,string owner)
		{
			View view=new View (m_connection,object_id,name,owner);
			List.Add(view);
			return view;
		}

		/// <summary>
		/// Adds an already built view as it is, without creating a new one.
		/// </summary>
		public IView Add(IView view)
		{
			List.Add(view);
			return view;
		}

		#endregion
	}
}
