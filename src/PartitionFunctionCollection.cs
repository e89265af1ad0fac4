/*
 * Holds partition function definitions that share one connection and produces names for new
 * functions. Generated names are unused both in sys.partition_functions and in a caller-supplied
 * list. The public Add creates an entry with function id -1, while the internal Add takes an
 * explicit id. Both build a PartitionFunction bound to the collection's connection. The naming
 * methods open the connection, probe candidate names one query at a time and close it again.
 */
using System;
using System.Collections;
using System.Data.SqlClient;

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
    public class PartitionFunctionCollection : System.Collections.CollectionBase, IPartitionFunctionCollection
	{
        private const string s_partitionFunctionParamName = "@PartitionFunctionName";
        private Connection m_connection;

        static string s_sqlSelectPartitionFunctions;

        #region constructors
        public PartitionFunctionCollection(Connection connection)
		{
            m_connection = connection;		
		}
        
        static PartitionFunctionCollection()
        {
            
            // Built once per type. The query selects a partition function whose name equals the
            // single parameter, so any returned row means the name is taken.
            s_sqlSelectPartitionFunctions = string.Format(@"select * from sys.partition_functions where name={0}",
                s_partitionFunctionParamName);
        }
        #endregion

        #region Add method

        internal IPartitionFunction Add( int function_id, string name, PartitionFunctionTypes type,
             string boundary_type,
             string boundary_collation,
             int boundary_length,
             int boundary_precision,
             int boundary_scale,
             int boundary_system_type_id )
        {
            IPartitionFunction item = new PartitionFunction( m_connection, function_id, name, type, 
                boundary_type, boundary_collation, boundary_length, boundary_precision, 
                boundary_scale, boundary_system_type_id);
            
            ((IList)this).Add( item );

            return item;
        }

        public IPartitionFunction Add( string name, PartitionFunctionTypes type,
             string boundary_type,
             string boundary_collation,
             int boundary_length,
             int boundary_precision,
             int boundary_scale,
             int boundary_system_type_id )
        {
            return Add( -1, name, type, boundary_type, boundary_collation, boundary_length,
                boundary_precision, boundary_scale, boundary_system_type_id );
        }
        #endregion
        #region GenerateName methods
        /// <summary>
        /// Uses the collection's connection and a fresh list, so only names already in the database
        /// are avoided.
        /// </summary>
        public string GenerateName(string tableName, string typeName)
        {
            return GenerateName( m_connection, tableName, typeName );
        }

        /// <summary>
        /// Generates the name for partition function
        /// </summary>
        /// <param name="connection">connection to use</param>
        /// <param name="tableName">Table name</param>
        /// <param name="typeName">Type name</param>
        /// <returns>The name</returns>
        public static string GenerateName(Connection connection, string tableName, string typeName, IList prohibitedNames)
        {
            // Candidates follow PF_, table name, type name and a counter from 1, joined by
            // underscores. For example, table Sales and type int give PF_Sales_int_1, or
            // PF_Sales_int_2 when the first is prohibited or already defined.
            SqlDataReader reader = null;
            connection.Open();

            bool isGUID = false;
            string newName;
            try
            {
                int i = 1;
                
                while ( true )
                {
                    newName = "PF_" + tableName + "_" + typeName + "_" + i; 
                    
                    // Names in the list are skipped without querying; only the others cost a round
                    // trip.
                    if ( !prohibitedNames.Contains( newName ) )
                    {
                        SqlCommand cmd = new SqlCommand(s_sqlSelectPartitionFunctions, connection.ConnectionObject);
                        cmd.Parameters.AddWithValue( s_partitionFunctionParamName, newName );
                        reader = cmd.ExecuteReader();

                        if ( reader.Read() )
                        {
                            reader.Close();
                        }
                        else
                        {
                            reader.Close();
                            // A free name longer than 128 characters, the SQL Server identifier
                            // limit, is dropped for a new GUID string. That string is neither
                            // checked against the database nor added to prohibitedNames.
                            if ( newName.Length > 128 )
                                isGUID = true;
                            break;
                        }
                    }

                    i++;
                }
            }
            finally
            {
                if ( reader != null )
                    reader.Close();
                connection.Close();
            }

            if ( isGUID )
                newName = Guid.NewGuid().ToString();

            // Adding the chosen name lets several calls sharing one list hand out distinct names
            // before any of them is created.
            if ( !isGUID )
                prohibitedNames.Add( newName );

            return newName;
        }

        public static string GenerateName(Connection connection, string tableName, string typeName)
        {
            return GenerateName( connection, tableName, typeName, new ArrayList() );
        }
        #endregion
	}
}
