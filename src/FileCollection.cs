/*
 * Holds the data files of a file group, filled either from sys.database_files rows by FileGroup or
 * by callers building a new group.
 */
namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
    public class FileCollection : System.Collections.CollectionBase, IFileCollection
    {
        public FileCollection()
        {
        }

        public IFile Add(string name, string location, FileGrowthTypes fileGrowthType, long fileGrowth, 
            long fileSize, long maximumFileSize)
        {
            File file = new File(name, location, fileGrowthType, fileGrowth, fileSize, maximumFileSize);
            this.List.Add(file);
            return file;
        }
    }
}
