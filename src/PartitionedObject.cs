/*
 * Wraps a partitioned table or index, passing its partition properties through to the parent and
 * computing the objects partitioned in line with it. AlignedObjects builds a new collection on
 * every read. For a table, it gathers matching indexes and other tables on the same function's
 * schemes. For an index, it gathers the tables on those schemes plus what each of them reports as
 * aligned. The parent must be an ITable or an IIndex, since any other type is handled as an index.
 */
using System;

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
    public class PartitionedObject : IPartitionedObject
    {
        private Connection m_connection;
        private int m_object_id;
        private IPartitionedObject m_parent;

        public PartitionedObject(IPartitionedObject parent, Connection connection, int object_id)
        {
            m_connection = connection;
            m_object_id = object_id;
            m_parent = parent;
        }

        #region IPartitionedObject Members
        public bool IsPartitioned
        { 
            get { return m_parent.IsPartitioned;} 
            // The setter discards the value; the flag always comes from the parent.
            set{}
        }

        public IColumn PartitionedColumn
        {
            get { return m_parent.PartitionedColumn; }
        }

        public IPartitionCollection Partitions
        {
            get { return m_parent.Partitions; }
        }

        public IPartitionScheme PartitionScheme
        {
            get { return m_parent.PartitionScheme; }
            set { m_parent.PartitionScheme = value; }
        }

        public IDataspace Dataspace
        {
            get{ return m_parent.Dataspace; }
        }
        public IPartitionedObjectCollection AlignedObjects
        {
            get
            {
                PartitionedObjectCollection ret = new PartitionedObjectCollection( m_connection );

                // An unpartitioned parent yields an empty collection.
                if ( !IsPartitioned )
                    return ret;

                if (m_parent is ITable) //Table
                {
                    #region Table
                    ITable tbl = m_parent as ITable;

                    //add all indexes
                    foreach (IIndex idx in tbl.Indexes)
                    {
                        // An index counts as aligned when it is partitioned, its scheme's function
                        // has the same name as the table's, and it is partitioned on a column of
                        // the same name.
                        if (idx.IsPartitioned &&
                            idx.PartitionScheme.Function.Name.Equals(tbl.PartitionScheme.Function.Name) &&
                            idx.PartitionedColumn.Name.Equals(tbl.PartitionedColumn.Name))
                        {
                            ret.Add(idx);
                        }
                    }

                    //add all the other aligned tables and indexes;
                    foreach (IPartitionScheme ptnScheme in tbl.PartitionScheme.Function.Schemes)
                    {
                        foreach (ITable alignedTable in ptnScheme.Tables)
                        {
                            // Every table on any scheme of the same function is included except
                            // the parent itself, matched by name and schema.
                            if (!alignedTable.Name.Equals(tbl.Name) ||
                                !alignedTable.Schema.Equals(tbl.Schema))
                                ret.Add(alignedTable);
                        }
                    }

                    #endregion
                    #region Index
                }
                else //Index
                {
                    IIndex idx = m_parent as IIndex;

                    foreach (IPartitionScheme ptnScheme in idx.PartitionScheme.Function.Schemes)
                    {
                        foreach (ITable tbl in ptnScheme.Tables)
                        {
                            ret.Add(tbl);
                            // Each table's own aligned objects are added too, leaving out only the
                            // parent index, matched by index name and owning object name.
                            foreach (IPartitionedObject obj in tbl.AlignedObjects)
                            {
                                IIndex objIdx = obj as IIndex;

                                if (objIdx == null ||
                                    !objIdx.Name.Equals(idx.Name) ||
                                    !objIdx.Parent.Name.Equals(idx.Parent.Name))
                                    ret.Add(obj);
                            }
                        }
                    }

                    #endregion
                }

                return ret; 
            }
        }
        #endregion

        #region IBase Members

        /// <summary>
        /// Nothing is cached here, so there is nothing to reset.
        /// </summary>
        public void Refresh()
        {

        }
        #endregion
    }
}
