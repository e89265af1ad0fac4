/*
 * Turns the next row of a data-space query into either a FileGroup or a PartitionScheme.
 */
using System.Data.SqlClient;

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
    public class Dataspace
    {
        public Dataspace()
        {
        }

        public static IDataspace LoadFromReader( Connection connection, SqlDataReader reader )
        {
            IDataspace ds = null;
            
            // Advances the caller's reader by one row and leaves it open. With no row left, null
            // is returned.
            if ( reader.Read() )
            {
                object dsid = reader["data_space_id"];
                object type = reader["type"];
                object name = reader["name"];

                // Rows of type FG become file groups. Any other type is treated as a partition
                // scheme and must carry a function_id.
                if ( type.ToString() == "FG" )
                {
                    ds = new FileGroup( (int)dsid, connection, name.ToString() );
                }
                else
                {
                    object ptnFunctionId = reader["function_id"];

                    ds = new PartitionScheme( connection, name.ToString(), (int)ptnFunctionId, (int)dsid, false );
                }
            }

            return ds;
        }
    }
}
