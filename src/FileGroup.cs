/*
 * Represents a file group that either exists in the database, with a data space id, or is new,
 * with id -1, and generates the ALTER DATABASE script that creates it with its files. For existing
 * groups, the file list is loaded from sys.database_files on first access to Files and cached
 * until Refresh clears it. New groups start with an empty list that callers fill. GetScriptInt
 * emits one statement per step, each followed by Common.STR_GO, and can record each statement as
 * an operation.
 */
using System;
using System.Data.SqlClient;

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
    public class FileGroup : IFileGroup
    {
        /// <summary>
        /// -1 marks a group not yet in the database. IsNew and the Files loader both rely on it.
        /// </summary>
        private int m_dataspace_id;
        private Connection m_connection;
        private string m_name;
        private IFileCollection m_files;

        #region constructors
        public FileGroup(Connection connection, string name): 
            this(-1, connection, name)
        {}

        public FileGroup(int dataspace_id, Connection connection, string name)
        {
            m_dataspace_id = dataspace_id;
            m_connection = connection;
            m_name = name;
        }
        #endregion

        #region IDataspace Members

        public string Name
        {
            get{ return m_name; }
            set 
            {
                // Renaming is allowed only while the group is new. Existing groups throw.
                if ( !this.IsNew )
                    throw new ApplicationException( Common.ERR_NEW_ONLY );
                 
                m_name = value;
            }
        }

        public bool IsNew
        {
            get { return m_dataspace_id == -1;}
        }

        public IFileCollection Files
        {
            get
            {
                // Loaded once and cached. Refresh sets the field back to null to force a reload.
                if ( m_files == null )
                {
                    m_files = new FileCollection();
                    if ( !this.IsNew )
                    {
                        string sql = string.Format(
                            @"select name, physical_name, 
is_percent_growth, growth, size, max_size from sys.database_files
where data_space_id={0}", m_dataspace_id);

                        m_connection.Open();
                        SqlCommand cmdFiles = null;
                        SqlDataReader rFiles = null;
                        try
                        {
                            cmdFiles = new SqlCommand(sql, m_connection.ConnectionObject);
                            rFiles = cmdFiles.ExecuteReader();
                            while (rFiles.Read())
                            {
                                string fileName = rFiles["name"].ToString();
                                string physicalName = rFiles["physical_name"].ToString();
                                // The is_percent_growth bit chooses between the Percent and
                                // Kilobyte growth types.
                                bool isPercentGrowth = (bool)rFiles["is_percent_growth"];
                                FileGrowthTypes fileGrowthType;
                                if (isPercentGrowth)
                                    fileGrowthType = FileGrowthTypes.Percent;
                                else
                                    fileGrowthType = FileGrowthTypes.Kilobyte;

                                // The growth, size and max_size values are unboxed as int and
                                // stored unchanged.
                                int fileGrowth = (int)rFiles["growth"];
                                int fileSize = (int)rFiles["size"];
                                int maxFileSize = (int)rFiles["max_size"];

                                m_files.Add(fileName, physicalName, fileGrowthType, fileGrowth, fileSize, maxFileSize);
                            }
                        }
                        finally
                        {
                            if (rFiles != null)
                                rFiles.Close();
                            m_connection.Close();
                        }
                    }
                }
                return m_files;
            }
        }

        public string Script(IDatabase database)
        {
            return this.GetScriptInt( database, false, null );
        }

        /// <summary>
        /// Records the ADD FILEGROUP statement and then each ADD FILE statement in script order,
        /// without separators and with a null object name. An empty file list throws only after the
        /// first statement has already been appended and recorded.
        /// </summary>
        internal string GetScriptInt( IDatabase database, bool m_generateMessages, IOperationCollection operations)
        {
            string scriptPart = string.Format("ALTER DATABASE {0} ADD FILEGROUP {1}",
                Common.EscapeName(database.Name), Common.EscapeName(this.Name));

            string script = scriptPart;

            if (operations != null)
                operations.Add(null, OperationTypes.AddFilegroup, scriptPart);

            script += Common.STR_GO;

            if (this.Files.Count == 0)
                throw new ApplicationException("The filegroup is empty.");

            string sizeText = string.Empty;
            foreach (IFile file in Files)
            {
                scriptPart = string.Empty;

                // A zero size or maximum size leaves that clause out, while FILEGROWTH is always
                // written. For example, FileSize 1024, MaximumFileSize 0 and a 10 percent growth
                // give SIZE = 1024KB followed by FILEGROWTH=10%.
                string strFileSize = file.FileSize == 0 ? string.Empty : string.Format(",\r\n SIZE = {0}KB" , file.FileSize);
                string strMaxFileSize = file.MaximumFileSize == 0 ? string.Empty : string.Format(",\r\n MAXSIZE = {0}KB", file.MaximumFileSize);
                string strFileGrowth = string.Format(",\r\n FILEGROWTH={0}{1}",file.FileGrowth, (file.FileGrowthType==FileGrowthTypes.Kilobyte ? "KB" : "%"));  

                sizeText = string.Concat(strFileSize, strMaxFileSize, strFileGrowth);
            
                scriptPart = string.Format(@"ALTER DATABASE {0} ADD FILE
 (NAME = N'{1}',
 FILENAME = N'{2}'{3})
 TO FILEGROUP {4}", 
                    Common.EscapeName(database.Name), 
                    EscapeLiteral(file.Name),
                    EscapeLiteral(file.Location),
                    sizeText,
                    Common.EscapeName(this.Name)
                        );

                script += scriptPart;
            
                if (operations != null)
                    operations.Add(null, OperationTypes.AddFileGroupFile, scriptPart);

                script += Common.STR_GO;
            }

            return script;
        }

        /// <summary>
        /// Doubles single quotes so names and paths fit inside the N'...' literals; for example,
        /// a'b.ndf becomes a''b.ndf. Null stays null and formats as nothing.
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            if (value == null)
                return null;
            return value.Replace("'", "''");
        }

        #endregion

        #region IBase Members

        /// <summary>
        /// New groups keep their in-memory file list, since there is nothing in the database to
        /// reload it from.
        /// </summary>
        public void Refresh()
        {
            if ( this.IsNew )
                return;

            m_files = null;
        }
        #endregion
    }
}
