/*
 * Holds the ordered boundary values of a partition function as Boundary items. The collection is
 * either filled from sys.partition_range_values for one function id when constructed, or built up
 * in memory with the add, insert and remove methods. The == and != operators compare two
 * collections value by value in list order.
 */
using System;
using System.Data.SqlClient;
using System.Collections;

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
	/// <summary>
	/// Summary description for BoundaryCollection.
	/// </summary>
	public class BoundaryCollection : CollectionBase, IBoundaryCollection
	{
		//work
		private Connection m_connection;

		//constants
		private const string s_functionIDParamName="@FunctionID";
		static string s_sqlQuery;

		static BoundaryCollection()
		{
			// The placeholder is filled with the parameter name, so the SQL text holds
			// @FunctionID, which the loading constructor binds. There is no ORDER BY, so rows
			// arrive in whatever order the server returns them.
			s_sqlQuery=String.Format(
				@"SELECT sprv.value 
 FROM sys.partition_functions AS spf 
INNER JOIN sys.partition_range_values sprv ON sprv.function_id=spf.function_id
WHERE
(spf.function_id={0})
",
				s_functionIDParamName
				);
		}
		/// <summary>
		/// Two collections are equal when their counts match and each position's Value matches by
		/// object.Equals. For example, [10,20] equals [10,20] but not [20,10]. Two null references
		/// are equal, and null against a non-null collection is not.
		/// </summary>
		public static bool operator ==(BoundaryCollection coll1,BoundaryCollection coll2)
		{
			if(object.ReferenceEquals(coll1,coll2)) return true;
			if(object.ReferenceEquals(coll1,null) || object.ReferenceEquals(coll2,null)) return false;
			if(coll1.Count!=coll2.Count) return false;
			for(int i=0;i<coll1.Count;i++)
			{
				object v1=((IBoundary)coll1.List[i]).Value;
				object v2=((IBoundary)coll2.List[i]).Value;
				if(!object.Equals(v1,v2)) return false;
			}
			return true;
		}
		public static bool operator !=(BoundaryCollection coll1,BoundaryCollection coll2)
		{
			return !(coll1==coll2);
		}

		public override int GetHashCode()
		{
			return base.GetHashCode ();
		}

		public override bool Equals(object obj)
		{
			return (BoundaryCollection)obj==this;
		}

		public BoundaryCollection(Connection connection)
		{
			m_connection=connection;
		}

		public BoundaryCollection(Connection connection,int function_id)
		{

			m_connection=connection;

			//prepare
			SqlDataReader reader=null;
			// The connection is opened before the try block, so the finally block closes it
			// whether the query succeeds or throws.
			connection.Open();
			try
			{
				//prepare quert command
                SqlCommand comm = new SqlCommand(s_sqlQuery, connection.ConnectionObject);
				//add function id parameter
				comm.Parameters.AddWithValue (s_functionIDParamName,function_id);
				//execute query
				reader=comm.ExecuteReader();
				//fill collection
				while(reader.Read())
				{
					// Each row's first column is wrapped as a Boundary exactly as the reader
					// returns it.
					object val=reader.GetValue(0);
					Boundary b=new Boundary (val);
					List.Add(b);
				}
			}
			finally
			{
				//release resources
				if(reader!=null)
					reader.Close();
				connection.Close();
			}
		}

		public IBoundary AddBoundaryValue(object val)
		{
			Boundary b=new Boundary(val);
			List.Add(b);
			return b;
		}

		public IBoundary InsertBoundaryValue(int index,object val)
		{
			Boundary b=new Boundary(val);
			List.Insert(index,b);
			return b;
		}

		/// <summary>
		/// Matches by boundary Value, not by reference. Only the first entry with an equal Value is
		/// removed, and nothing happens if none matches.
		/// </summary>
		public void Remove(object o)
		{
			IBoundary i;
			for(int n=0;n<List.Count;n++)
			{
				i=List[n] as IBoundary;
				IBoundary bound=o as IBoundary;
				if(i.Value.Equals(bound.Value))
				{
					List.RemoveAt(n);
					return;
				}
			}
		}
	}
}
