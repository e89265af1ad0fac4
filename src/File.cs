/*
 * Holds one database file's settings as read-only values: name, location, size, maximum size,
 * growth amount and growth type, all fixed by the constructor.
 */
using System.Data.SqlClient;

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
    public class File : IFile
    {
        public File(string name, string location, FileGrowthTypes fileGrowthType, long fileGrowth, long fileSize, long maximumFileSize)
        {
            m_name = name;
            m_location = location;
            m_fileGrowthType = fileGrowthType;
            m_fileSize = fileSize;
            m_maximumFileSize = maximumFileSize;
            m_fileGrowth = fileGrowth;
            // Every instance is marked new here and nothing in the class clears the flag, so IsNew
            // is always true.
            m_isNew = true;
        }

        #region IFile Members

        public bool IsNew
        {
            get { return m_isNew; }
        }

        public string Name
        {
            get { return m_name; }
        }

        public string Location
        {
            get { return m_location; }
        }

        public long FileSize
        {
            get { return m_fileSize; }
        }

        public double FileSizeInMB
        {
            get
            {
                // Divides the stored size by 1024.0, so a FileSize of 2048 yields 2.0.
                double result = m_fileSize / 1024.0;
                return result;
            }
        }

        public long MaximumFileSize
        {
            get { return m_maximumFileSize; } 
        }

        public long FileGrowth
        {
            get { return m_fileGrowth; } 
        }

        public FileGrowthTypes FileGrowthType
        {
            get { return m_fileGrowthType; }
        }

        #endregion

        #region IFile Members


        /// <summary>
        /// Does nothing; there is no loaded state to reload.
        /// </summary>
        public void Refresh()
        {
        }

        #endregion

        long m_fileSize;
        long m_maximumFileSize;
        long m_fileGrowth;
        FileGrowthTypes m_fileGrowthType;

        string m_name = string.Empty;
        string m_location = string.Empty;
        bool m_isNew = true;
    }
}
