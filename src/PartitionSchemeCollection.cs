using System;
using System.Collections;
using System.Data.SqlClient;

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
	/// <summary>
	/// Summary description for PartitionSchemeCollection.
	/// </summary>
	public class PartitionSchemeCollection:CollectionBase,IPartitionSchemeCollection
	{
		//work
		private Connection m_connection;

		//constants
		private const string s_schemaParamName="@SchemaName";

		//SQL queries
		static string s_sqlSelectSchemas;

		static PartitionSchemeCollection()
		{
			s_sqlSelectSchemas=String.Format("select * from sys.partition_schemes where name={0}",s_schemaParamName);
		}
		
		public PartitionSchemeCollection(Connection connection)
		{
			m_connection=connection;
		}

		/// <summary>
		/// Adds new partition scheme 
		/// </summary>
		/// <param name="name">Scheme name</param>
		/// <param name="function_id">Function id</param>
		/// <param name="data_space_id">
		/// Filegroup id for default partition. A partition scheme must have at least one default partition
		/// </param>
		public IPartitionScheme Add(string name,int function_id,int data_space_id,bool isAllToSame)
		{
			PartitionScheme scheme=new PartitionScheme (m_connection,name,function_id,data_space_id,isAllToSame);
			List.Add(scheme);
			return scheme;

		}

		public IPartitionScheme Add (string name,IPartitionFunction function,bool isAllToSame)
		{
			PartitionScheme ps=new PartitionScheme (m_connection,name,function,isAllToSame);
			List.Add(ps);
			return ps;
		}

		public IPartitionScheme Insert (int index,string name,IPartitionFunction function,bool isAllToSame)
		{
			PartitionScheme ps=new PartitionScheme (m_connection,name,function,isAllToSame);
			List.Insert(index,ps);
			return ps;
		}

		/// <summary>
		/// Generates unique name on database for specified object name and name type
		/// </summary>
		/// <param name="objectName">Object Name [PS_ObjectName]</param>
		/// <param name="typeName">String for concatenation [PS_ObjectName_OBJECTTYPE_index]</param>
		/// <returns>[PS_ObjectName_OBJECTTYPE_index]</returns>
		public static string GenerateName(Connection connection, string objectName, string typeName,IList prohibitedNames)
		{
			
			SqlDataReader reader=null;
			// One connection stays open for all existence probes and is closed in finally.
			connection.Open();
			bool useGuid=false;
			string pschemeName;
			try
			{
				int i=1;
				while(true)
				{
					// Candidates are numbered from 1. For objectName "Orders" and typeName "P",
					// the first try is "PS_Orders_P_1", then "PS_Orders_P_2", and so on. A name is
					// skipped if it is in prohibitedNames or already used by a scheme in the
					// database.
					pschemeName="PS_"+objectName+"_"+typeName+"_"+i;
					if(!prohibitedNames.Contains (pschemeName))
					{
                        SqlCommand comm = new SqlCommand(s_sqlSelectSchemas, connection.ConnectionObject);
						comm.Parameters.AddWithValue (s_schemaParamName,pschemeName);
						reader=comm.ExecuteReader();
						if(reader.Read ())
						{
							//scheme with name exists
							reader.Close();
						}
						else
						{
							reader.Close();

							// 128 characters is the SQL Server identifier limit. A longer free
							// name is replaced by a GUID string.
							if(pschemeName.Length<=128)
							{
								//name generated
								break;
							}
							else
							{
								//generate logical using Guid
								useGuid=true;
								break;
							}

						}
					}
					i++;
				}

			}
			finally
			{
				//release resources
				if(reader!=null)
					reader.Close();
				connection.Close();
			}

			if(useGuid)
			{
				//use Guid as name
				pschemeName=System.Guid.NewGuid().ToString();
			}

			// Generated names are recorded so a later call sharing this list will not hand out the
			// same name before the scheme is created. GUID names are not recorded.
			if(!useGuid)
			{
				prohibitedNames.Add(pschemeName);
			}
			return pschemeName;

		}
		public static string GenerateName (Connection connection,string objectName, string typeName)
		{
			// A fresh list means only names already in the database are avoided.
			return GenerateName(connection,objectName,typeName,new ArrayList ());
		}


		public string GenerateName (string objectName,string typeName)
		{
			return GenerateName (m_connection,objectName,typeName);
		}



	}
}
