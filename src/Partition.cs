/*
 * Represents one partition, identified by a data-space id and a partition number, with its row
 * count fixed at construction. Its left and right boundaries and its filegroup are queried only on
 * first access and then cached. Each lookup opens and closes the shared connection. Refresh drops
 * both caches so that the next access queries again.
 */
using System.Collections;
using System.Data.SqlClient;

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
	/// <summary>
	/// Summary description for Partition.
	/// </summary>
	public class Partition:IPartition
	{
		//work
		private Connection m_connection;

		int m_dataSpaceID;

		int m_number=-1;
		long m_id=-1;
		long m_rows=-1;
		IBoundary m_leftBoundary;
		IBoundary m_rightBoundary;
		IFileGroup m_Filegroup;
		bool m_BoundariesLoaded;

		public Partition(Connection connection,int dataSpaceID,long  partitionID,int number,long rows)
		{
			m_connection=connection;
			m_dataSpaceID=dataSpaceID;
			m_id=partitionID;
			m_number=number;
			m_rows=rows;
		}

		/// <summary>
		/// Loads values of boundaries
		/// </summary>
		protected void LoadBoundaries ()
		{
			//prepare
			SqlDataReader reader=null;
			m_connection.Open();
			try
			{
				// Selects the range values whose boundary_id equals Number or Number-1, sorted by
				// value. For partition 3 this returns boundaries 2 and 3, giving the lower edge
				// first and the upper edge second.
				string query=
@"select prv.value from sys.partition_range_values prv, sys.partition_schemes ps 
where ps.function_id=prv.function_id and ps.data_space_id=@DataspaceID
	and (prv.boundary_id=@Number or prv.boundary_id=@Number-1)
	order by prv.value";
                SqlCommand comm = new SqlCommand(query, m_connection.ConnectionObject);
				comm.Parameters.AddWithValue("@DataspaceID",m_dataSpaceID);
				comm.Parameters.AddWithValue("@Number",Number);

				reader=comm.ExecuteReader();
				ArrayList list=new ArrayList ();
				// At most two rows are read, one for each edge.
				for (int i = 0; i < 2; i++)
				{
					if(reader.Read())
					{
						object value=reader["value"];
						list.Add(new Boundary(value));
					}
				}
				
				// With no rows, both edges are set to the same Boundary instance holding null.
				if(list.Count==0)
				{
					//nil boundaries
					m_leftBoundary=m_rightBoundary=new Boundary(null);
				}
				else if(list.Count==2)
				{
					//2 boundaries
					m_leftBoundary=(IBoundary)list[0];
					m_rightBoundary=(IBoundary)list[1];
				}
				else
				{
					//1 boundary
					if(Number==1)
					{
						//first partition
						m_leftBoundary=new Boundary(null);
						// With a single row, partition 1 can only have matched boundary_id 1,
						// which is its upper edge.
						m_rightBoundary=(IBoundary)list[0];
					}
					else
					{
						//last partition
						m_leftBoundary=(IBoundary)list[0];
						// Any other number with a single row is treated as the last partition,
						// whose row is boundary Number-1, its lower edge.
						m_rightBoundary=new Boundary (null);
					}
				}
			}
			finally
			{
				//release resources
				if(reader!=null)
					reader.Close();
				m_connection.Close();
			}


			// The flag is set only after a load finishes, so if the query throws, the next access
			// tries again.
			m_BoundariesLoaded=true;
		}
		#region Implementation of IPartition

		/// <summary>
		/// Partition number
		/// </summary>
		public int Number
		{
			get{return m_number;}
		}

		/// <summary>
		/// Partition ID
		/// </summary>
		public long PartitionID
		{
			get{return m_id;}
		}

		/// <summary>
		/// Row count
		/// </summary>
		public long Rows
		{
			get{return m_rows;}
		}

		/// <summary>
		/// Left boundary
		/// </summary>
		public IBoundary LeftBoundary
		{
			get{
				if(!m_BoundariesLoaded)
					LoadBoundaries ();
				return m_leftBoundary;
			}
		}

		/// <summary>
		/// Right boundary
		/// </summary>
		public IBoundary RightBoundary
		{
			get{
				if(!m_BoundariesLoaded)
					LoadBoundaries ();
				return  m_rightBoundary;
			}
		}

		public IFileGroup FileGroup
		{
			get
			{
				// If the query finds no row, m_Filegroup stays null, and every later access
				// queries the database again.
				if(m_Filegroup==null)
				{
					SqlDataReader reader=null;
					try
					{
						m_connection.Open();

						//find  
						string query=@"select ds.name,
    ds.data_space_id  
	from sys.data_spaces ds
		, sys.destination_data_spaces dds
	where 
		dds.partition_scheme_id=@DataSpaceID
		and ds.type='FG'
		and ds.data_space_id=dds.data_space_id
		and dds.destination_id=@PartitionNumber";
                SqlCommand comm = new SqlCommand(query, m_connection.ConnectionObject);
						comm.Parameters.AddWithValue("@DataSpaceID",m_dataSpaceID);
						comm.Parameters.AddWithValue("@PartitionNumber",m_number);
						reader=comm.ExecuteReader();

						//fill
						if(reader.Read())
						{
							object name=reader["name"];
							object id=reader["data_space_id"];
							
							// The data_space_id column is unboxed straight to int. The name is
							// turned into a string with ToString.
							m_Filegroup=new FileGroup ((int)id,m_connection,name.ToString());
						}

						reader.Close();
					}
					finally
					{
						// The reader is usually already closed at this point. This check covers
						// the case where an exception was thrown before that close ran.
						if(reader!=null && !reader.IsClosed)
							reader.Close();

						m_connection.Close();

					}
				}

				return m_Filegroup;
			}
		}
		#endregion

		#region Implementation os IBase

		/// <summary>
		/// Only the lazily loaded values are reset. Number, PartitionID and Rows keep their
		/// constructor values.
		/// </summary>
		public void Refresh()
		{
			m_BoundariesLoaded=false;
			m_Filegroup=null;
		}

		#endregion
	}
}
