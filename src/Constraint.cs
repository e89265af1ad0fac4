/*
 * Produces a constraint name that is free both in the database and in a caller-supplied list of
 * taken names, by appending a growing counter to a base name.
 */
using System;
using System.Collections;

using System.Data;
using System.Data.SqlClient;


namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
    public class Constraint
    {
        const string s_constraintNameParamName = "@ConstraintName";
        static string s_sqlSelectConstraint;
  
        static Constraint()
        {
            // Matches any sys.objects row of the check, default, foreign key, primary key, rule or
            // unique constraint types, so a candidate is rejected if any such object already uses
            // it.
            s_sqlSelectConstraint = "select * from sys.objects where name=" + s_constraintNameParamName;
            s_sqlSelectConstraint += Environment.NewLine;
            s_sqlSelectConstraint += "and type in ('C', 'D', 'F', 'PK', 'R', 'UQ')";
        }

        public Constraint()
        {
        }

        /// <summary>
        /// Tries name_1, name_2 and so on, skipping names in prohibitedNames and names the query
        /// finds. For example, base PK_T with PK_T_1 prohibited and PK_T_2 in the database yields
        /// PK_T_3. That name is added to the list, so later calls sharing the list skip it. A free
        /// name over 128 characters is replaced by a new GUID string, which is not added to the
        /// list.
        /// </summary>
        public static string GenerateName(Connection connection, string name, IList prohibitedNames)
        {
            SqlDataReader reader = null;
            connection.Open();
            
            bool isGUID = false;
            string newName;

            try
            {
                int i = 1;
                
                while ( true )
                {
                    newName = name + "_" + i; 
                    
                    if ( !prohibitedNames.Contains( newName ) )
                    {
                        SqlCommand cmd = new SqlCommand(s_sqlSelectConstraint, connection.ConnectionObject);
                        cmd.Parameters.AddWithValue( s_constraintNameParamName, newName );
                        reader = cmd.ExecuteReader();

                        if ( reader.Read() )
                        {
                            reader.Close();
                        }
                        else
                        {
                            reader.Close();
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

            if ( !isGUID )
                prohibitedNames.Add( newName );

            return newName;
        }

        /// <summary>
        /// With a fresh list, only the database is checked.
        /// </summary>
        public static string GenerateName(Connection connection, string name)
        {
            return GenerateName( connection, name, new ArrayList() );
        }
    }
}
